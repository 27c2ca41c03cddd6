/*
 * Runs one operator cycle on a WinForms control: it shows a QR, counts pieces in a stored region
 * of the live camera image, then counts one piece per rising edge of a PLC coil read over Modbus
 * TCP, up to 30. Iniciar must run first; it loads the region, starts the camera source, the frame
 * watchdog and a background PLC connection. Camera frames arrive through Camara_NewFrame, are
 * handed to the UI thread through a single pending slot, and MostrarFrame keeps the newest raw
 * frame that TomarFotoYContar copies for counting. PlcLoop runs on its own thread and raises
 * OnPlcFlanco only while _conteoAprobado and _esperandoPlc are both set. RegistrarPieza adds one
 * piece per call and clears both flags at 30. Detener and Dispose stop the camera, the PLC and the
 * timers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using NModbus;
using BelreVex.UI;
using BelreVex.Vision;

namespace BelreVex.Operador
{
    /// <summary>
    /// Most label and image changes go through Invoke, so the public methods can be called from the
    /// PLC or camera threads as well as from the UI thread.
    /// </summary>
    public class VFControlROI : UserControl
    {
        // ══════════════════════════════════
        //  Estado
        // ══════════════════════════════════
        private BelreVex.Vision.IVisionFrameSource _camara;
        /// <summary>
        /// The control owns this bitmap. It is replaced and disposed under _frameLock on the UI
        /// thread, which is why readers take a copy while holding the lock instead of keeping a
        /// reference.
        /// </summary>
        private Bitmap _frameActual = null;          // crudo
        /// <summary>
        /// Only one pending frame is kept. A newer frame disposes an older one that has not been
        /// rendered yet, so a slow UI drops frames instead of queuing them.
        /// </summary>
        private Bitmap _pendingUiFrame = null;       // ultimo frame crudo listo para UI
        /// <summary>
        /// The region is in raw-frame pixel coordinates. A width or height of 0 means no region is
        /// set, and both the preview and the count then use the whole frame.
        /// </summary>
        private int _roiX = 0, _roiY = 0, _roiW = 0, _roiH = 0;

        // Modbus PLC
        private TcpClient   _tcp = null;
        /// <summary>
        /// This is set to null whenever the connection is dropped, and PlcLoop treats null as the
        /// signal to reconnect.
        /// </summary>
        private IModbusMaster _master = null;

        private const byte   SLAVE_ID   = 1;
        private const ushort DELTA_M_BASE = 2048;
        private const ushort M1_INDEX = 1; // M2049 = cargue de pieza de prueba
        /// <summary>
        /// 2048 + 1 = 2049, the single coil address that PlcLoop reads.
        /// </summary>
        private const ushort M1_ADDRESS = DELTA_M_BASE + M1_INDEX;
        private Thread _plcThread = null;
        /// <summary>
        /// Iniciar overrides this value when it is given a non-empty plcIp.
        /// </summary>
        private string _plcIp = Program.iptcp;
        private int _plcPort = 502;

        // Control de flujo
        private readonly object _frameLock = new object();
        /// <summary>
        /// This lock guards only the camera-to-UI handoff of _pendingUiFrame. _frameLock separately
        /// protects the frame that is kept for counting.
        /// </summary>
        private readonly object _uiFrameLock = new object();
        /// <summary>
        /// The value is 0 or 1 and is changed with Interlocked. A value of 1 means a
        /// RenderPendingFrame call is already posted, so new frames only replace the pending
        /// bitmap.
        /// </summary>
        private int _renderQueued = 0;
        private string _numeroParte = "";
        private BelreVex.Vision.ContadorPiezas _contador =
            new BelreVex.Vision.ContadorPiezas();
        /// <summary>
        /// Pieces registered from PLC edges in the current cycle, from 0 to 30. The value stays at
        /// 30 after a completed cycle until the next TomarFotoYContar resets it.
        /// </summary>
        private int _piezasRegistradas = 0;
        private int _camaraIndex = 0;
        /// <summary>
        /// This is set to true only by a successful count. It is cleared by a failed count, by the
        /// 30th piece, and by Detener.
        /// </summary>
        private bool _conteoAprobado = false; // conteo OK, esperando los 30
        private volatile bool _plcRunning = false;
        /// <summary>
        /// The PLC thread reads this flag. PlcLoop clears it on each edge it accepts, so one edge
        /// leads to at most one OnPlcFlanco until something sets the flag again.
        /// </summary>
        private volatile bool _esperandoPlc = false; // esperando que PLC mande M1
        /// <summary>
        /// This holds the coil state from the previous poll. An edge is a poll that reads true
        /// while this value is false.
        /// </summary>
        private volatile bool _m1Anterior = false;
        /// <summary>
        /// Detener and Dispose increment this counter. A ConectarPLC thread that captured an older
        /// value throws away the connection it just opened.
        /// </summary>
        private volatile int _plcGen = 0;

        // ── Events ──────────────────────────
        /// <summary> Un pulso de M1 es detectado por el PLC polling. </summary>
        public event Action OnPlcFlanco;          // M1 cargue de pieza de prueba
        /// <summary> Conteo de 30 piezas validado OK o NG. </summary>
        public event Action<bool, int, Bitmap> OnResultadoConteo;
        public bool ConteoAprobado { get { return _conteoAprobado; } }
        public int PiezasRegistradas => _piezasRegistradas;
        public bool EsperandoPlc => _esperandoPlc;

        // ── QR Vision display ──────────────────────────
        private PictureBox pbQR;
        /// <summary>
        /// RegistrarPieza raises this event on the caller's thread once the 30th piece is
        /// registered, after the UI update has run.
        /// </summary>
        public event Action OnCicloCompleto;   // para cuando termina los 30

        /// <summary>
        /// These hold the frame size used for the last region lookup. The starting value of -1
        /// makes the first frame trigger a lookup, and any later change of resolution triggers
        /// another.
        /// </summary>
        private int _lastRoiLookupFrameW = -1;
        private int _lastRoiLookupFrameH = -1;
        /// <summary>
        /// Camara_SourceError sets this flag. The next frame shown clears it and restores the
        /// labels.
        /// </summary>
        private bool _cameraFaultActive = false;

        public VFControlROI()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(20, 30, 48);
            ConstruirUI();
        }

        // ══════════════════════════════════
        //  UI
        // ══════════════════════════════════
        private PictureBox pbCam, pbResultado;
        private Label lblEstado, lblConteo, lblPLC;
        private Label lblPaso1, lblPaso2, lblPaso3; // pasos visuales

        /// <summary>
        /// Creates the controls without sizing them. Reposicionar sets all bounds later.
        /// </summary>
        private void ConstruirUI()
        {
            // QR Vision — pantalla completa blanca con QR grande
            pbQR = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Hand
            };
            // If QR generation throws, the error is swallowed and pbQR is left with no image.
            try
            {
                // Generar QR dinamico
                var qrGen = new QRCoder.QRCodeGenerator();
                var qrData = qrGen.CreateQrCode("QRVISION", QRCoder.QRCodeGenerator.ECCLevel.M);
                var qrCode = new QRCoder.QRCode(qrData);
                // Each QR module is drawn 20 pixels wide, black on white, and the final true
                // argument draws the quiet-zone margin.
                pbQR.Image = qrCode.GetGraphic(20, Color.Black, Color.White, true);
            }
            catch { }

            // lblPLC — solo indicador de estado por color
            lblPLC = new Label
            {
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.Gray,
                BackColor = Color.FromArgb(20, 30, 48),
                Text      = "PLC",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize  = false
            };

            lblEstado = new Label
            {
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(20,30,48),
                Text      = "",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize  = false
            };
            lblConteo = new Label
            {
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 200, 255),
                BackColor = Color.FromArgb(20,30,48),
                Text      = "0/30",
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize  = false
            };

            // ── Pasos visuales ROJOS→VERDES ──
            lblPaso1 = CrearLblPaso("① Escanea QRVISION");
            lblPaso2 = CrearLblPaso("② Conteo de piezas");
            lblPaso3 = CrearLblPaso("③ Esperando PLC...");

            pbCam = new PictureBox
            {
                SizeMode    = PictureBoxSizeMode.Zoom,
                BackColor   = Color.FromArgb(20, 30, 48),
                BorderStyle = BorderStyle.None
            };
            pbResultado = new PictureBox
            {
                SizeMode    = PictureBoxSizeMode.Zoom,
                BackColor   = Color.FromArgb(20, 30, 48),
                BorderStyle = BorderStyle.None
            };

            // In WinForms, controls added earlier sit higher in z-order, so pbQR, added last,
            // starts at the bottom.
            Controls.AddRange(new Control[] {
                lblPLC, lblEstado, lblConteo,
                lblPaso1, lblPaso2, lblPaso3,
                pbCam, pbResultado,
                pbQR
            });

            // After these two calls pbResultado is on top and pbCam is below it. pbQR stays
            // covered where they overlap until MostrarQR brings it forward.
            pbCam.BringToFront();
            pbResultado.BringToFront();
            // QR va al fondo — los controles lo tapan hasta que se muestre
            // Se hace visible via MostrarQR()

            Resize += (s,e) => Reposicionar();
            // Layout also runs on Load, so bounds are set even if no resize happens after the
            // handle is created.
            Load   += (s,e) => Reposicionar();
        }

        /// <summary>
        /// The three step labels share this style. They start in the same gray state that
        /// ResetPasos restores.
        /// </summary>
        private Label CrearLblPaso(string text)
        {
            return new Label
            {
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(30, 50, 80),
                ForeColor = Color.Gray,
                Text      = text,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Stacks four bands from top to bottom: the status row, the step row, the camera preview,
        /// and the result strip. For example, at 808x600 the values are w=800 and lW=266. Steps
        /// start at y=30 with pw=264, and the preview starts at y=64. botMitad=max(80,532/4)=133,
        /// padY=463, and greenH=395.
        /// </summary>
        private void Reposicionar()
        {
            // The layout is skipped at zero size, which would otherwise produce negative widths
            // and heights.
            if (Width <= 0 || Height <= 0) return;
            int w   = Width - 8;
            int y   = 4;
            int lH  = 24;
            int lW  = w / 3;

            lblPLC.SetBounds(4,         y, lW, lH);
            lblEstado.SetBounds(4 + lW,    y, lW, lH);
            // The last column takes w minus 2*lW, so the remainder of the integer division is not
            // lost. With w=800 it is 268 wide, not 266.
            lblConteo.SetBounds(4 + lW * 2, y, w - lW * 2, lH);
            y += lH + 2;

            // ── Pasos visuales ──
            int pw   = (w - 8) / 3;   // ancho de cada paso
            int ph   = 30;             // alto de cada paso
            lblPaso1.SetBounds(4,          y, pw, ph);
            lblPaso2.SetBounds(4 + pw + 4, y, pw, ph);
            lblPaso3.SetBounds(4 + (pw+4)*2, y, pw, ph);
            y += ph + 4;

            int botH = Height - y - 4;           // zona de imagenes

            // The result strip is a quarter of the remaining height, but never less than 80
            // pixels.
            int botMitad = Math.Max(80, botH / 4);   // resultado: fijo, pequeno
            int padY = Height - botMitad - 4;        // posicion del resultado (abajo)
            int greenH = padY - y - 4;                // preview ocupa HASTA arriba del resultado
            // Forzar espacio si el preview es muy pequeno
            if (greenH < 60) greenH = 60;

            pbCam.SetBounds(4, y, w, greenH);
            pbResultado.SetBounds(4, padY, w, botMitad);

            // QR: a la izquierda, centrado verticalmente sobre el preview
            int qrSz = Math.Min(greenH / 2, w / 4);
            if (qrSz < 60) qrSz = 60;
            int qrX = 8;
            int qrY = y + (greenH - qrSz) / 2;
            pbQR.SetBounds(qrX, qrY, qrSz, qrSz);

            int qrSz2 = Math.Min(greenH / 2, w / 4);
            if (qrSz2 < 60) qrSz2 = 60;
            int qrSz2X = 8;
            int qrSz2Y = y + (greenH - qrSz2) / 2;
            pbQR.SetBounds(qrSz2X, qrSz2Y, qrSz2, qrSz2);
        }

        // ── QR Vision display ──────────────────────────

        // Mostrar QR — usar BringToFront para que quede sobre todo
        public void MostrarQR()
        {
            try
            {
                // The lambda runs on the UI thread, either directly or through a blocking Invoke.
                // Any exception, such as one raised during teardown, is swallowed and the call
                // does nothing.
                var action = new Action(() => {
                    pbQR.Visible = true;
                    pbQR.BringToFront();
                });
                if (InvokeRequired) Invoke(action);
                else action();
            } catch { }
        }

        public void OcultarQR()
        {
            try
            {
                // The QR stays hidden until MostrarQR runs again, either after an NG result or
                // after a full cycle.
                var action = new Action(() => { pbQR.Visible = false; });
                if (InvokeRequired) Invoke(action);
                else action();
            } catch { }
        }

        // ══════════════════════════════════
        //  Operador escanea QRVISION
        //  → arranca camara, lee ROI, muestra QR
        // ══════════════════════════════════
        public void Iniciar(string numeroParte, int camaraIndex = 0, string plcIp = null)
        {
            // Each call starts a fresh cycle: the count and both flags are reset. _plcGen and
            // _plcRunning are not touched here.
            _numeroParte = numeroParte;
            _camaraIndex = camaraIndex;
            if (!string.IsNullOrEmpty(plcIp)) _plcIp = plcIp;
            _piezasRegistradas = 0;
            _conteoAprobado    = false;
            _esperandoPlc      = false;

            // If no frame has arrived yet, this lookup uses a 0x0 size. MostrarFrame repeats the
            // lookup once the first real frame has a different size.
            CargarROIDesdeBD(numeroParte);

            // DetectarCamaras disposes any earlier source before it starts a new one. ResetPasos
            // runs before SetPaso(1), so step 1 ends blue while steps 2 and 3 stay gray.
            var iniciar = new Action(() => {
                ActualizarLabels();
                DetectarCamaras(camaraIndex);
                IniciarWatchdogCamara();
                ConectarPLC();
                ResetPasos();
                MostrarQR();
                SetPaso(1, "① Escanea QRVISION", Color.DodgerBlue, Color.White);
            });

            // Without a handle the start is deferred to Load. Each such call adds another Load
            // handler.
            if (IsHandleCreated) iniciar();
            else Load += (s,e) => iniciar();
        }

        /// <summary>Toma foto del preview actual y cuenta las piezas.</summary>
        public bool TomarFotoYContar()
        {
            // An approved count that is still below 30 rejects another scan, so the piece counter
            // cannot be restarted in the middle of a cycle.
            if (_conteoAprobado && _piezasRegistradas < 30)
            {
                SetPaso(1, "① Ya contadas — espera PLC", Color.DarkRed, Color.White);
                return false;
            }

            // Only a completed cycle (30/30) is reset here. A failed count leaves the counter
            // untouched, since RegistrarPieza never ran for it.
            if (_piezasRegistradas >= 30)
            {
                // Reset para nuevo conteo de 30
                _piezasRegistradas = 0;
                _conteoAprobado    = false;
                ActualizarConteoLabel();
            }

            SetPaso(1, "① QRVISION recibido ✅", Color.FromArgb(0, 180, 80), Color.White);
            SetPaso(2, "② Analizando... ⏳", Color.DarkOrange, Color.White);
            Bitmap imgCrudo = null;
            // The copy is taken under _frameLock because MostrarFrame on the UI thread may dispose
            // _frameActual when the next frame arrives.
            lock (_frameLock)
            {
                if (_frameActual != null)
                    imgCrudo = new Bitmap(_frameActual);
            }
            if (imgCrudo == null)
            {
                SetPaso(2, "② Error — sin imagen", Color.DarkRed, Color.White);
                return false;
            }

            // Recortar segun ROI si esta definido
            Bitmap imgParaContar;
            // The region is clipped to the frame. For example, (600,400,200,200) on a 640x480
            // frame becomes (600,400,40,80). A region entirely outside the frame gives an empty
            // rectangle and ends the count with false.
            if (_roiW > 0 && _roiH > 0)
            {
                var roiRect = System.Drawing.Rectangle.Intersect(
                    new System.Drawing.Rectangle(_roiX, _roiY, _roiW, _roiH),
                    new System.Drawing.Rectangle(0, 0, imgCrudo.Width, imgCrudo.Height));
                if (roiRect.Width <= 0 || roiRect.Height <= 0)
                {
                    SetPaso(2, "② ROI fuera de imagen", Color.DarkRed, Color.White);
                    imgCrudo.Dispose();
                    return false;
                }
                // Clone keeps the source pixel format. The full-frame copy is disposed right away
                // because only the cropped region is counted.
                imgParaContar = imgCrudo.Clone(roiRect, imgCrudo.PixelFormat);
                imgCrudo.Dispose();
            }
            else
            {
                imgParaContar = imgCrudo;
            }

            var mat = OpenCvSharp.Extensions.BitmapConverter.ToMat(imgParaContar);
            var resultado = _contador.Contar(mat);

            // Clonar imagen ANTES del invoke para que no este en dispose
            Bitmap imgMarcada = null;
            if (resultado.ImagenMarcada != null && !resultado.ImagenMarcada.Empty())
            {
                imgMarcada = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(resultado.ImagenMarcada);
            }
            // The count passes only on an exact match with ExpectedCount, so both too few and too
            // many pieces are NG.
            bool ok = (resultado.FinalCount == _contador.ExpectedCount);

            // Invoke blocks until the delegate finishes, so the flags below are already set when
            // OnResultadoConteo fires. Any exception from the UI update is swallowed.
            try { Invoke(new Action(() => {
                if (imgMarcada != null)
                {
                    // pbResultado now owns imgMarcada. The image it replaces is disposed only
                    // after the swap.
                    var oldImg = pbResultado.Image; pbResultado.Image = imgMarcada; oldImg?.Dispose();
                }

                if (ok)
                {
                    // Setting both flags arms PlcLoop. An M1 edge is acted on only while both are
                    // true.
                    _conteoAprobado = true;
                    _esperandoPlc   = true;
                    OcultarQR();   // QR desaparece — ya cumplio su función

                    SetPaso(2, $"② OK — {resultado.FinalCount} piezas ✅", Color.FromArgb(0,180,80), Color.White);
                    SetPaso(3, "③ Esperando PLC M1...", Color.DarkOrange, Color.White);

                    lblEstado.Text      = $"✅ {resultado.FinalCount} piezas detectadas";
                    lblEstado.ForeColor = Color.FromArgb(0,220,100);
                    lblEstado.BackColor = Color.Transparent;
                }
                else
                {
                    _conteoAprobado = false;
                    _esperandoPlc   = false;

                    SetPaso(2, $"② NG — {resultado.FinalCount} piezas ❌", Color.DarkRed, Color.White);
                    SetPaso(3, "③ —", Color.FromArgb(30, 50, 80), Color.Gray);

                    lblEstado.Text      = $"❌ {resultado.FinalCount} piezas — se requieren {_contador.ExpectedCount}";
                    lblEstado.ForeColor = Color.White;
                    lblEstado.BackColor = Color.FromArgb(200, 50, 50);

                    // On NG the red message stays for 2000 ms. Then a one-shot WinForms timer,
                    // ticking on the UI thread, disposes itself, shows the QR again and asks for a
                    // new scan.
                    var timer = new System.Windows.Forms.Timer { Interval = 2000 };
                    timer.Tick += (s,e) => {
                        timer.Stop(); timer.Dispose();
                        MostrarQR();
                        SetPaso(1, "① Escanea QRVISION otra vez", Color.DodgerBlue, Color.White);
                        lblEstado.Text      = $"Modelo: {_numeroParte} | ROI: {_roiW}x{_roiH}";
                        lblEstado.ForeColor = Color.White;
                        lblEstado.BackColor = Color.Transparent;
                    };
                    timer.Start();
                }
            })); } catch {}

            // Subscribers receive the same Bitmap that pbResultado displays. It is disposed when a
            // later result or a cycle reset replaces that image.
            OnResultadoConteo?.Invoke(ok, resultado.FinalCount, imgMarcada);
            // The OpenCV results and the Mat are released after the event fires. imgParaContar
            // goes last because the Mat was built from it.
            resultado.MaskTarget?.Dispose();
            resultado.ImagenMarcada?.Dispose();
            mat.Dispose();
            imgParaContar.Dispose();
            return ok;
        }

        // ══════════════════════════════════
        //  RegistrarPieza
        //  Se llama por cada senal M1 del PLC (30 veces)
        // ══════════════════════════════════
        /// <summary>Solo cuenta +1 pieza físicamente escaneada.</summary>
        public bool RegistrarPieza()
        {
            // When no count is approved, the call returns false without counting, so edges outside
            // an armed cycle never change the total.
            if (!_conteoAprobado) return false; // no debe pasar si está bien hecho

            // Solo +1
            _piezasRegistradas++;
            ActualizarConteoLabel();

            // The 30th piece clears both flags, so PlcLoop ignores further edges, and the method
            // returns false. A return of true means the method is waiting for another edge.
            if (_piezasRegistradas >= 30)
            {
                // 30/30 — listo, esperar que operador vuelva a escanear QRVISION
                _conteoAprobado = false;
                _esperandoPlc   = false;

                try { Invoke(new Action(() => {
                    SetPaso(1, "① Ciclo completo ✅", Color.FromArgb(0,180,80), Color.White);
                    SetPaso(2, "② —",  Color.FromArgb(30,50,80), Color.Gray);
                    SetPaso(3, "③ —",  Color.FromArgb(30,50,80), Color.Gray);
                    lblEstado.Text      = "✅ 30/30 — Ciclo completo";
                    lblEstado.ForeColor = Color.FromArgb(0,220,100);
                    lblEstado.BackColor = Color.Transparent;
                })); } catch {}

                // Listeners are notified after the completion state is shown, and before the 3 s
                // reset runs.
                OnCicloCompleto?.Invoke();

                // Después de 3s, mostrar QR de nuevo para el próximo ciclo
                new Thread(() => {
                    Thread.Sleep(3000);
                    try { Invoke(new Action(() => {
                        ResetPasos();
                        MostrarQR();
                        SetPaso(1, "① Escanea QRVISION", Color.DodgerBlue, Color.White);
                        lblEstado.Text      = $"Modelo: {_numeroParte} | ROI: {_roiW}x{_roiH}";
                        lblEstado.ForeColor = Color.White;
                        lblEstado.BackColor = Color.Transparent;
                        // Limpiar resultado anterior
                        var oldImg = pbResultado.Image; pbResultado.Image = null; oldImg?.Dispose();
                    })); } catch { }
                }) { IsBackground = true }.Start();

                return false;
            }
            else
            {
                // Todavía faltan piezas — esperar siguiente señal del PLC
                _esperandoPlc = true;
                try { Invoke(new Action(() => {
                    SetPaso(3, "③ Esperando PLC M1...", Color.DarkOrange, Color.White);
                })); } catch {}
                return true;
            }
        }

        /// <summary>Reanuda la espera de M1 del PLC sin cargar una pieza nueva.</summary>
        public void ReanudarEsperaPlc()
        {
            // The wait is re-armed only in the middle of a cycle. The piece count is not changed.
            if (!_conteoAprobado || _piezasRegistradas >= 30) return;

            _esperandoPlc = true;
            try { Invoke(new Action(() =>
            {
                SetPaso(3, "③ Esperando PLC M1...", Color.DarkOrange, Color.White);
            })); } catch { }
        }

        // ══════════════════════════════════
        //  PLC Modbus
        //  Leer SOLO M1 via flanco detection.
        // ══════════════════════════════════
        private void ConectarPLC()
        {
            // Only the color of lblPLC changes, because SetLbl replaces its text with "PLC".
            SetLbl(lblPLC, "PLC: Conectando...", Color.FromArgb(0, 200, 255));
            // The generation is captured before the thread starts. If Detener runs while Connect
            // is blocking, the counter no longer matches at the check below and the new connection
            // is closed.
            int gen = _plcGen;
            new Thread(() =>
            {
                try
                {
                    try { _tcp?.Close(); } catch { }
                    _tcp = new TcpClient();
                    _tcp.Connect(_plcIp, _plcPort);
                    // The 1000 ms timeouts limit how long a stalled send or receive on the socket
                    // can block the PLC thread.
                    _tcp.ReceiveTimeout = 1000;
                    _tcp.SendTimeout    = 1000;
                    var factory = new NModbus.ModbusFactory();
                    _master = factory.CreateMaster(_tcp);
                    if (gen != _plcGen) { try { _tcp?.Close(); } catch { } _tcp = null; _master = null; return; }
                    SetLbl(lblPLC, "PLC: Conectado ✅", Color.FromArgb(0, 220, 100));
                    _plcRunning = true;
                    // A polling thread that is still alive keeps running and uses the new _master
                    // on its next iteration, so a second loop is never started.
                    if (_plcThread != null && _plcThread.IsAlive) return;
                    _plcThread = new Thread(PlcLoop) { IsBackground = true };
                    _plcThread.Start();
                }
                catch (Exception ex)
                {
                    // When the connection fails, no polling loop is started here. The exception
                    // message is passed to SetLbl, but for lblPLC only the red color is shown.
                    _master = null;
                    SetLbl(lblPLC, "PLC: Error — " + ex.Message,
                           Color.FromArgb(255, 80, 80));
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Polls every 10 ms plus the time each read takes, until _plcRunning is cleared by Detener
        /// or Dispose.
        /// </summary>
        private void PlcLoop()
        {
            int reads = 0;
            while (_plcRunning)
            {
                try
                {
                    // Reconectar si el master es null o TCP se cayó
                    if (_master == null || _tcp == null || !_tcp.Connected)
                    {
                        // This can block for more than 10 s while ReconectarPLC retries. If it
                        // gives up, the loop waits 2 s and starts over.
                        ReconectarPLC();
                        if (_master == null) { Thread.Sleep(2000); continue; }
                    }
                    // Leer SOLO M1
                    bool m1 = _master.ReadCoils(SLAVE_ID, M1_ADDRESS, 1)[0];
                    // The error counter counts consecutive failures only, so any successful read
                    // resets it.
                    reads = 0; // reset contador de errores en lectura exitosa
                    // Detectar flanco M1 = cargue de pieza de prueba
                    if (m1 && !_m1Anterior && _esperandoPlc && _conteoAprobado)
                    {
                        _esperandoPlc = false;
                        SetPaso(3, "③ M1 recibido ✅", Color.FromArgb(0,180,80), Color.White);
                        // OnPlcFlanco is raised on the PLC polling thread, not on the UI thread.
                        OnPlcFlanco?.Invoke();
                    }
                    _m1Anterior = m1;
                }
                catch
                {
                    // Error de comunicacion — contar y reconectar
                    reads++;
                    // Reconnection starts only after 5 consecutive failed reads. Fewer failures
                    // are retried on the next poll.
                    if (reads >= 5)
                    {
                        SetLbl(lblPLC, "PLC: Reconectando...",
                               Color.FromArgb(255, 80, 80));
                        ReconectarPLC();
                        reads = 0;
                    }
                }
                Thread.Sleep(10); // 10ms de poll
            }
        }

        private void ReconectarPLC()
        {
            // The old client is dropped before any retry, so PlcLoop sees _master as null until an
            // attempt succeeds.
            try { _tcp?.Close(); } catch { }
            _tcp = null; _master = null;

            // Máximo 5 intentos con 2s de espera = 10s total
            for (int i = 0; i < 5 && _plcRunning; i++)
            {
                SetLbl(lblPLC, $"PLC: Reconectando ({i+1}/5)...",
                       Color.FromArgb(255, 80, 80));
                Thread.Sleep(2000);
                try
                {
                    _tcp = new TcpClient();
                    _tcp.Connect(_plcIp, _plcPort);
                    _tcp.ReceiveTimeout = 1000;
                    _tcp.SendTimeout    = 1000;
                    var factory = new NModbus.ModbusFactory();
                    _master = factory.CreateMaster(_tcp);
                    SetLbl(lblPLC, "PLC: Reconectado ✅",
                           Color.FromArgb(0, 220, 100));
                    return;
                }
                catch
                {
                    _master = null;
                }
            }
            SetLbl(lblPLC, "PLC: Sin conexión",
                   Color.FromArgb(255, 80, 80));
        }

        // ══════════════════════════════════
        //  Camara
        // ══════════════════════════════════
        private void DetectarCamaras(int camaraIndex)
        {
            try
            {
                // Disposing the previous source first means only one source feeds Camara_NewFrame
                // at a time.
                DetenerCamara();

                var source = BelreVex.Vision.VisionFrameSourceFactory.Create(
                    Program.GetVisionSourceSettings(camaraIndex));
                source.FrameReceived += Camara_NewFrame;
                source.SourceError += Camara_SourceError;
                source.Start();

                _camara = source;
                _cameraFaultActive = false;
            }
            catch (Exception ex)
            {
                // Setup failures go to the same handler as runtime source errors, so both show in
                // lblEstado.
                Camara_SourceError(ex.Message);
            }
        }

        /// <summary>
        /// This handler takes ownership of every frame. It either disposes the frame or stores it
        /// as the pending frame for the UI.
        /// </summary>
        private void Camara_NewFrame(Bitmap frame)
        {
            if (pbCam == null || pbCam.IsDisposed || !IsHandleCreated || IsDisposed)
            {
                frame.Dispose();
                return;
            }

            // The watchdog compares this count between ticks to detect a stalled camera.
            _framesRecibidos++;
            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = frame;
            }

            // Exchange returns the previous value, so only the change from 0 to 1 posts a render.
            // At most one RenderPendingFrame is queued at any time.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
                BeginInvoke(new Action(RenderPendingFrame));
        }

        private void Camara_SourceError(string message)
        {
            // The flag stays set until MostrarFrame shows a frame, which then restores the labels.
            _cameraFaultActive = true;
            Console.WriteLine("[CAM] " + message);
            SetLbl(lblEstado, "Camara: " + message, ZenlanixColors.RED_ALERT);
        }

        private void MostrarFrame(Bitmap frame)
        {
            try
            {
                if (pbCam == null || pbCam.IsDisposed)
                {
                    frame.Dispose();
                    return;
                }

                // The frame becomes _frameActual, which is kept for counting. The preview below is
                // a separate clone, so disposing pbCam's image never touches it.
                lock (_frameLock)
                {
                    _frameActual?.Dispose();
                    _frameActual = frame;
                }

                // The region is looked up again only when the model is set and the resolution
                // changes, for example from 640x480 to 1280x720. The lookup is not repeated on
                // every frame.
                if (!string.IsNullOrWhiteSpace(_numeroParte) &&
                    (frame.Width != _lastRoiLookupFrameW || frame.Height != _lastRoiLookupFrameH))
                {
                    CargarRoiPorResolucion(_numeroParte, frame.Width, frame.Height);
                    lblEstado.Text = $"Modelo: {_numeroParte} | ROI: {_roiW}x{_roiH}";
                }

                if (_cameraFaultActive)
                {
                    _cameraFaultActive = false;
                    ActualizarLabels();
                }

                // With a zero-size preview, the frame is still stored for counting, but no preview
                // bitmap is built.
                if (pbCam.Width <= 0 || pbCam.Height <= 0)
                    return;

                Bitmap preview;
                if (_roiW > 0 && _roiH > 0)
                {
                    var rect = Rectangle.Intersect(
                        new Rectangle(_roiX, _roiY, _roiW, _roiH),
                        new Rectangle(0, 0, frame.Width, frame.Height));
                    // A region completely outside the frame shows a blank 1x1 bitmap instead of
                    // the full image.
                    preview = (rect.Width > 0 && rect.Height > 0)
                        ? frame.Clone(rect, frame.PixelFormat)
                        : new Bitmap(1, 1);
                }
                else
                {
                    preview = (Bitmap)frame.Clone();
                }

                // The previous preview is disposed only after pbCam has been given the new image.
                var oldImg = pbCam.Image;
                pbCam.Image = preview;
                oldImg?.Dispose();
            }
            catch { }
        }

        private void RenderPendingFrame()
        {
            try
            {
                // The loop drains the slot until it is empty, so frames that arrive while one is
                // drawn are picked up in the same UI pass.
                while (true)
                {
                    Bitmap frameParaMostrar = null;
                    lock (_uiFrameLock)
                    {
                        frameParaMostrar = _pendingUiFrame;
                        _pendingUiFrame = null;
                    }

                    if (frameParaMostrar == null)
                        break;

                    MostrarFrame(frameParaMostrar);
                }
            }
            finally
            {
                // The flag is reset first and the slot checked afterwards. A frame stored after
                // the last take may have seen the flag at 1 and skipped posting; this check posts
                // a render for it.
                Interlocked.Exchange(ref _renderQueued, 0);
                bool hayPendiente;
                lock (_uiFrameLock)
                {
                    hayPendiente = _pendingUiFrame != null;
                }

                if (hayPendiente && Interlocked.Exchange(ref _renderQueued, 1) == 0 && IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(RenderPendingFrame));
                }
            }
        }

        private Rectangle ZoomRect(PictureBox pb, Bitmap bmp)
        {
            float s = (float)bmp.Width / bmp.Height;
            float p = (float)pb.Width / pb.Height;
            int w, h, x, y;
            if (s > p) { w = pb.Width; h = (int)(pb.Width / s); x = 0; y = (pb.Height-h)/2; }
            else        { h = pb.Height; w = (int)(pb.Height * s); y = 0; x = (pb.Width -w)/2; }
            return new Rectangle(x, y, w, h);
        }

        private void DetenerCamara()
        {
            // The field is cleared first, so the source is released only through this local
            // reference.
            var source = _camara;
            _camara = null;

            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = null;
            }
            // The pending slot has just been emptied, so the flag goes back to 0 and the next
            // frame can post a new render.
            _renderQueued = 0;

            if (source == null)
                return;

            // Handlers are removed before Dispose, so a source stopping asynchronously cannot
            // deliver frames to this control.
            source.FrameReceived -= Camara_NewFrame;
            source.SourceError -= Camara_SourceError;
            try { source.Dispose(); } catch { }
        }

        // ══════════════════════════════════
        //  BD — cargar ROI selectivo
        // ══════════════════════════════════
        private void CargarROIDesdeBD(string modelo)
        {
            // The region is zeroed first, so a failed or empty lookup leaves the whole frame in
            // use.
            _roiX = 0;
            _roiY = 0;
            _roiW = 0;
            _roiH = 0;

            try
            {
                int frameWidth;
                int frameHeight;
                ObtenerResolucionFrameActual(out frameWidth, out frameHeight);
                CargarRoiPorResolucion(modelo, frameWidth, frameHeight);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[BD] Error cargando ROI: " + ex.Message);
            }
        }

        private void ObtenerResolucionFrameActual(out int width, out int height)
        {
            lock (_frameLock)
            {
                // With no frame stored yet, both values are 0.
                width = _frameActual?.Width ?? 0;
                height = _frameActual?.Height ?? 0;
            }
        }

        private void CargarRoiPorResolucion(string modelo, int frameWidth, int frameHeight)
        {
            // The size is recorded even when no region is found, so the same resolution is not
            // looked up again on every frame.
            _lastRoiLookupFrameW = frameWidth;
            _lastRoiLookupFrameH = frameHeight;

            // The region is looked up by both model and frame resolution. A missing entry gives no
            // region.
            var roiLoad = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
            if (roiLoad.Found)
            {
                _roiX = roiLoad.Roi.X;
                _roiY = roiLoad.Roi.Y;
                _roiW = roiLoad.Roi.Width;
                _roiH = roiLoad.Roi.Height;
            }
            else
            {
                _roiX = 0;
                _roiY = 0;
                _roiW = 0;
                _roiH = 0;
            }
        }

        private void ActualizarLabels()
        {
            // Unlike ActualizarConteoLabel, this always uses Invoke. The nested call then runs
            // inline on the UI thread.
            try { Invoke(new Action(() => {
                lblEstado.Text      = "";
                lblEstado.ForeColor = Color.White;
                ActualizarConteoLabel();
            })); } catch { }
        }

        private void ActualizarConteoLabel()
        {
            try
            {
                var action = new Action(() => lblConteo.Text = $"{_piezasRegistradas}/30");
                if (InvokeRequired) Invoke(action);
                else action();
            } catch { }
        }

        /// <summary>Actualiza el color y texto de un paso visual.</summary>
        private void SetPaso(int paso, string texto, Color fondo, Color texto_color)
        {
            try
            {
                Invoke(new Action(() => {
                    // Any step number other than 1 or 2 updates step 3.
                    var lbl = paso == 1 ? lblPaso1 : paso == 2 ? lblPaso2 : lblPaso3;
                    lbl.Text      = texto;
                    lbl.BackColor = fondo;
                    lbl.ForeColor = texto_color;
                }));
            }
            catch { }
        }

        /// <summary>Resetea los 3 pasos a gris (esperando).</summary>
        private void ResetPasos()
        {
            var grey = Color.FromArgb(30, 50, 80);
            SetPaso(1, "① Escanea QRVISION", grey, Color.Gray);
            SetPaso(2, "② Conteo de piezas",  grey, Color.Gray);
            SetPaso(3, "③ Esperando PLC...",  grey, Color.Gray);
        }

        private void SetLbl(Label lbl, string text, Color color)
        {
            try { Invoke(new Action(() => {
                // lblPLC solo muestra indicador LED, no texto
                if (lbl == lblPLC) { lbl.Text = "PLC"; lbl.ForeColor = color; }
                else { lbl.Text = text; lbl.ForeColor = color; }
            })); } catch { }
        }

        // ══════════════════════════════════
        //  Watchdog de cámara
        //  Si no llegan frames en 6s, reinicia.
        // ══════════════════════════════════
        private System.Windows.Forms.Timer _camaraWatchdog = null;
        private int   _framesRecibidos = 0;
        private int   _framesAnterior  = 0;
        private int   _sinFramesCount  = 0;

        private void IniciarWatchdogCamara()
        {
            _camaraWatchdog?.Stop();
            _camaraWatchdog?.Dispose();

            // The WinForms timer ticks on the UI thread every 3000 ms. Two ticks in a row with no
            // new frames, for example counts of 100, 100 and 100, trigger a reconnect about 6 s
            // after the last frame.
            _camaraWatchdog = new System.Windows.Forms.Timer { Interval = 3000 };
            _camaraWatchdog.Tick += (s, e) =>
            {
                if (_framesRecibidos == _framesAnterior)
                {
                    _sinFramesCount++;
                    if (_sinFramesCount >= 2) // 6s sin frames nuevos
                    {
                        _sinFramesCount = 0;
                        // The reconnect runs on the UI thread, including the 500 ms pause between
                        // stopping and restarting the source.
                        ReconectarCamara();
                    }
                }
                else
                {
                    // Any new frame resets the no-frame streak.
                    _sinFramesCount = 0;
                }
                _framesAnterior = _framesRecibidos;
            };
            _camaraWatchdog.Start();
        }

        private void ReconectarCamara()
        {
            // The same camera index is reused, so a reconnect reopens the source chosen in
            // Iniciar.
            DetenerCamara();
            Thread.Sleep(500);
            DetectarCamaras(_camaraIndex);
        }

        // ══════════════════════════════════
        //  Detener
        // ══════════════════════════════════
        /// <summary>Detiene camara y PLC, cierra la conexion y limpia la pantalla.</summary>
        public void Detener()
        {
            // Parar watchdog y PLC
            _camaraWatchdog?.Stop();
            _camaraWatchdog?.Dispose();
            _camaraWatchdog = null;

            // The generation is bumped before anything else, so a connection still being opened
            // discards itself. Clearing _plcRunning ends PlcLoop and ReconectarPLC at their next
            // check.
            _plcGen++;
            _plcRunning    = false;
            _esperandoPlc  = false;
            _conteoAprobado = false;

            // Ocultar QR
            OcultarQR();

            // Cerrar PLC
            try { _tcp?.Close(); } catch { }
            // PlcLoop may be mid-iteration when these are cleared, and its next read then fails
            // into the catch path until _plcRunning is seen as false.
            _tcp = null; _master = null;

            // Detener camara
            DetenerCamara();

            // Limpiar imagenes
            lock (_frameLock)
            {
                _frameActual?.Dispose();
                _frameActual = null;
            }

            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = null;
            }
            // The render flag is cleared along with the emptied slot, so a later Iniciar can post
            // renders again.
            _renderQueued = 0;

            // Mostrar pantalla en blanco
            try { Invoke(new Action(() => {
                ResetPasos();
                var old1 = pbCam.Image;    pbCam.Image = null;    old1?.Dispose();
                var old2 = pbResultado.Image; pbResultado.Image = null; old2?.Dispose();
                lblEstado.Text      = "Detenido";
                lblEstado.ForeColor = Color.Gray;
                lblConteo.Text      = "";
                lblPLC.Text         = "PLC: Desconectado";
                lblPLC.ForeColor    = Color.Gray;
            })); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // The teardown matches Detener without the UI updates, and it runs before base.Dispose
            // destroys the handle that Invoke and BeginInvoke need.
            if (disposing)
            {
                _camaraWatchdog?.Stop();
                _camaraWatchdog?.Dispose();
                _camaraWatchdog = null;
                // Bumping the generation makes any ConectarPLC thread that is still connecting
                // discard its client instead of starting a loop on a disposed control.
                _plcGen++;
                _plcRunning = false;
                try { _tcp?.Close(); } catch { }
                DetenerCamara();
                lock (_frameLock) { _frameActual?.Dispose(); _frameActual = null; }
                lock (_uiFrameLock) { _pendingUiFrame?.Dispose(); _pendingUiFrame = null; }
                _renderQueued = 0;
            }
            base.Dispose(disposing);
        }
    }
}
