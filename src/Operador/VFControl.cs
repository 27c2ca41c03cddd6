/*
 * A WinForms control that runs a vision inspection cycle paced by an S7 PLC through Sharp7. A
 * background loop polls marker bit M20.0. On its rising edge it captures three camera frames and
 * passes them, with the model's ROI and expected colours, to QualaZaProduccion.Analizar. It writes
 * the verdict to M20.1, and on OK waits up to five seconds for M2.0 before raising OnM2Liberado.
 * Camera frames arrive on the source's thread and are collapsed into one pending frame that the UI
 * thread draws; during analysis they go straight to _frameActual for capture. All PLC calls share
 * _plcLock, worker threads update labels through Invoke, and Iniciar must run before anything
 * starts, with Detener or Dispose to stop.
 */
using System;
using System.Drawing;
using System.Data;
using MySql.Data.MySqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AForge.Video;
using AForge.Video.DirectShow;
using Sharp7;
using System.Collections.Generic;
using BelreVex.UI;

namespace BelreVex.Operador
{
   public class VFControl : UserControl
    {
        // ── Cámara ───────────────────────────────────────────────
        private BelreVex.Vision.IVisionFrameSource? _camara;
        /// <summary>
        /// Latest full camera frame, guarded by _frameLock and owned by this control: every writer
        /// disposes the previous bitmap before replacing it, and CapturarFoto reads it to produce
        /// PNG bytes.
        /// </summary>
        private Bitmap? _frameActual;
        /// <summary>
        /// Newest frame waiting for the UI thread, guarded by _uiFrameLock; a newer arrival
        /// disposes and replaces it, so only the most recent unseen frame is ever drawn.
        /// </summary>
        private Bitmap? _pendingUiFrame;
        /// <summary>
        /// ROI in frame pixels for the current model and resolution. A width of 0 means no ROI:
        /// EjecutarCiclo then fails the cycle as "sin foto", and MostrarFrame shows the whole
        /// frame.
        /// </summary>
        private int _roiX, _roiY, _roiW, _roiH;
        /// <summary>
        /// Sub-ROIs loaded with the ROI; passed to Analizar only when the list is non-empty, and
        /// drawn as cyan outlines over the live view.
        /// </summary>
        private List<Rectangle> _subRois = new List<Rectangle>();
        private readonly object _frameLock = new object();
        private readonly object _uiFrameLock = new object();
        /// <summary>
        /// 1 while a RenderPendingFrame call is queued on the UI thread, 0 otherwise. It is swapped
        /// with Interlocked.Exchange so at most one render call is queued at a time.
        /// </summary>
        private int _renderQueued = 0;
        /// <summary>
        /// Set by Camara_SourceError; the next displayed frame clears it and rewrites the model
        /// labels over the camera error text.
        /// </summary>
        private bool _cameraFaultActive = false;
        /// <summary>
        /// Resolution used in the last ROI lookup. Starting at -1 guarantees that the first real
        /// frame triggers CargarRoiPorResolucion in MostrarFrame.
        /// </summary>
        private int _lastRoiLookupFrameW = -1;
        private int _lastRoiLookupFrameH = -1;

        // ── Datos modelo ──────────────────────────────────────────
        private string _numeroParte  = "";
        /// <summary>
        /// Expected colours parsed from the Modelo.color column in CargarDatosModelo, then
        /// overridden per colour by a calibration profile when one exists.
        /// </summary>
        private string _colorLetrasEsp = "";
        private string _colorPiezaEsp  = "";

        // ── PLC ──────────────────────────────────────────────────
        private readonly object _plcLock = new object();
        /// <summary>
        /// TryConnectPlc replaces this instance on every connect. Every read, write and disconnect
        /// therefore takes _plcLock, so it always works on the current client.
        /// </summary>
        private S7Client _plc = CrearClientePlcConfigurado();
        /// <summary>
        /// Started by ConectarPLC after a successful connect. The loop exits once _plcRunning turns
        /// false.
        /// </summary>
        private Thread?  _plcThread;
        /// <summary>
        /// True from ConectarPLC until a failed first connect, a manual disconnect, Detener or
        /// Dispose; PlcLoop and ReconectarPLC stop when it turns false.
        /// </summary>
        private volatile bool _plcRunning  = false;
        /// <summary>
        /// 0/1 guard set with Interlocked.CompareExchange, so at most one ReconectarPLC runs at
        /// once.
        /// </summary>
        private int _reconectandoPlc = 0;
        /// <summary>
        /// True while EjecutarCiclo runs. It blocks new M20.0 edges from starting another cycle,
        /// and it makes Camara_NewFrame store frames directly for capture instead of queuing them
        /// for display.
        /// </summary>
        private volatile bool _analizando  = false;
        /// <summary>
        /// True from an OK verdict until M2.0 is read as set or TIMEOUT_M2_SEG elapses; while true,
        /// PlcLoop polls MB2 and ignores new M20.0 edges.
        /// </summary>
        private volatile bool _esperandoM2 = false;
        /// <summary>
        /// M20.0 value from the previous poll, used for rising-edge detection. ReconectarPLC resets
        /// it to false, so a bit already high after reconnection counts as a new edge.
        /// </summary>
        private volatile bool _m20Anterior = false;
        /// <summary>
        /// Seconds PlcLoop waits for M2.0 after an OK verdict before abandoning the cycle and
        /// clearing M20.1.
        /// </summary>
        private const int TIMEOUT_M2_SEG = 5;
        /// <summary>
        /// Moment the M2 wait started, written in EjecutarCiclo and compared with DateTime.Now on
        /// every PlcLoop pass.
        /// </summary>
        private DateTime _tiempoEsperaM2 = DateTime.MinValue;
        /// <summary>
        /// When true, a rising M20.0 edge is discarded and step 1 asks the operator to scan the
        /// printed label.
        /// </summary>
        private bool     _scanPendiente = false;
        public bool ScanPendiente
        {
            get => _scanPendiente;
            // Also redraws step 1 to match the new state. SetPaso goes through Invoke, so the
            // label only changes once the control has a handle; before that the exception is
            // swallowed.
            set
            {
                _scanPendiente = value;
                SetPaso(1,
                    value ? "① Escanee etiqueta impresa" : "① Esperando ciclo M20.0...",
                    value ? System.Drawing.Color.DodgerBlue : ZenlanixColors.BLUE_MID,
                    value ? System.Drawing.Color.White : System.Drawing.Color.Gray);
            }
        }
        /// <summary>
        /// Index handed to Program.GetVisionSourceSettings when the camera source is built.
        /// </summary>
        private int _camaraIndex = 0;

        /// <summary>
        /// Builds a Sharp7 client and sets four numeric parameters, each passed by ref as SetParam
        /// requires. A failure here is only logged, so a client is still returned and later
        /// connects use whatever settings it has.
        /// </summary>
        private static S7Client CrearClientePlcConfigurado()
        {
            var client = new S7Client();
            try
            {
                int sendTimeout = 2000;
                client.SetParam(3, ref sendTimeout);

                int recvTimeout = 2000;
                client.SetParam(5, ref recvTimeout);

                int connectTimeout = 2000;
                client.SetParam(4, ref connectTimeout);

                int reconnectTime = 100;
                client.SetParam(6, ref reconnectTime);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PLC] No se pudieron configurar timeouts Sharp7: {ex.Message}");
            }
            return client;
        }

        /// <summary>
        /// Under _plcLock, drops the current client, builds a freshly configured one and connects
        /// it to Program.iptcp with rack 0 and slot 1. Returns true only for result 0. If an
        /// exception escapes, it is returned in ex and result stays -1.
        /// </summary>
        private bool TryConnectPlc(out int result, out Exception? ex)
        {
            ex = null;
            result = -1;

            try
            {
                lock (_plcLock)
                {
                    try
                    {
                        // A failing disconnect of the old client is only logged, so a broken
                        // connection never prevents the new connect.
                        _plc?.Disconnect();
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine($"[PLC] Disconnect previo fallo: {ex2.Message}");
                    }

                    _plc = CrearClientePlcConfigurado();
                    result = _plc.ConnectTo(Program.iptcp, 0, 1);
                    return result == 0;
                }
            }
            catch (Exception ex3)
            {
                ex = ex3;
                return false;
            }
        }

        /// <summary>
        /// Disconnects under _plcLock so it cannot cut across a read or write in progress; errors
        /// are logged with the caller's reason and never thrown.
        /// </summary>
        private void DesconectarPlcSeguro(string motivo)
        {
            try
            {
                lock (_plcLock)
                {
                    _plc?.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PLC] Error al desconectar ({motivo}): {ex.Message}");
            }
        }

        /// <summary>
        /// Reads one byte of the merker area at address markerByte. On failure value is 0, result
        /// holds the Sharp7 code and ex any caught exception; nothing is thrown to the caller.
        /// </summary>
        private bool TryReadMarkerByte(int markerByte, out byte value, out int result, out Exception? ex)
        {
            value = 0;
            result = -1;
            ex = null;

            try
            {
                var buf = new byte[1];
                lock (_plcLock)
                {
                    result = _plc.ReadArea(S7Area.MK, 0, markerByte, 1, S7WordLength.Byte, buf);
                }

                // A non-zero Sharp7 code means the buffer was not filled, so value keeps its 0.
                if (result != 0) return false;
                value = buf[0];
                return true;
            }
            catch (Exception ex2)
            {
                ex = ex2;
                return false;
            }
        }

        /// <summary>
        /// Changes one bit of merker byte markerByte. The read and the write sit under one lock, so
        /// no other call from this control runs between them. Example: byte 0x01 with bit 1 set
        /// true is written back as 0x03.
        /// </summary>
        private bool TryWriteMarkerBit(int markerByte, int bit, bool value, out int result, out Exception? ex)
        {
            result = -1;
            ex = null;

            try
            {
                var buf = new byte[1];
                lock (_plcLock)
                {
                    // Read-modify-write evita tocar los otros bits de la marca.
                    result = _plc.ReadArea(S7Area.MK, 0, markerByte, 1, S7WordLength.Byte, buf);
                    // Returning here keeps result as the read error code and skips the write
                    // entirely.
                    if (result != 0) return false;

                    Sharp7.S7.SetBitAt(buf, 0, bit, value);
                    result = _plc.WriteArea(S7Area.MK, 0, markerByte, 1, S7WordLength.Byte, buf);
                }

                return result == 0;
            }
            catch (Exception ex2)
            {
                ex = ex2;
                return false;
            }
        }

        /// <summary>
        /// Writes one console line with the action, the Sharp7 code and, when present, the
        /// exception message.
        /// </summary>
        private void LogPlc(string accion, int result, Exception? ex)
        {
            string detalle = ex == null
                ? $"codigo {result}"
                : $"codigo {result} | {ex.Message}";
            Console.WriteLine($"[PLC] {accion} fallo: {detalle}");
        }

        // Evento que avisa al form que se leyó M2.0
        public bool EsperandoM2 => _esperandoM2;
        /// <summary>
        /// Raised on the PLC polling thread when M2.0 is read during the wait; handlers run on that
        /// thread and hold up polling until they return.
        /// </summary>
        public event Action? OnM2Liberado;
        /// <summary>
        /// Raised on the analysis thread after the result has been shown, for both OK and failed
        /// verdicts.
        /// </summary>
        public event Action<global::QualaZa.QualaZaProduccion.ResultadoVision>? OnResultado;

        // ── UI ────────────────────────────────────────────────────
        private PictureBox pbCam       = null!;
        private PictureBox pbResultado = null!;
        private Label      lblEstado   = null!;
        private Label      lblColor    = null!;
        private Label      lblPLC      = null!;
        private Label      lblCiclo    = null!;
        private ComboBox   cmbCamaras  = null!;
        private Button     btnPLC      = null!;

        // ── Pasos visibles ────────────────────────────────────────
        private Label lblPaso1 = null!;
        private Label lblPaso2 = null!;
        private Label lblPaso3 = null!;

        /// <summary>
        /// Fills the parent and builds the child controls; neither the camera nor the PLC starts
        /// until Iniciar is called.
        /// </summary>
        public VFControl()
        {
            Dock      = DockStyle.Fill;
            BackColor = ZenlanixColors.BLUE_DARK;
            ConstruirUI();
        }

        /// <summary>
        /// Creates the labels and picture boxes without positions. Reposicionar places them, so
        /// layout hooks onto both Load and Resize.
        /// </summary>
        private void ConstruirUI()
        {
            // ── PLC status bar ────────────────────────────────────
            lblPLC = new Label
            {
                Font=new System.Drawing.Font("Segoe UI",9f), ForeColor=Color.Gray,
                BackColor=Color.Transparent, Text="PLC: Conectando...",
                TextAlign=ContentAlignment.MiddleLeft
            };

            // ── Estado principal ──────────────────────────────────
            lblEstado = new Label
            {
                Font=new System.Drawing.Font("Segoe UI",10f,FontStyle.Bold),
                ForeColor=ZenlanixColors.WHITE, BackColor=Color.Transparent,
                Text="Sin modelo", TextAlign=ContentAlignment.MiddleLeft
            };

            // ── Colores ───────────────────────────────────────────
            lblColor = new Label
            {
                Font=new System.Drawing.Font("Segoe UI",9f),
                ForeColor=ZenlanixColors.OFF_WHITE, BackColor=Color.Transparent,
                Text="", TextAlign=ContentAlignment.MiddleLeft
            };

            // ── Pasos ─────────────────────────────────────────────
            lblPaso1 = new Label
            {
                Font=new System.Drawing.Font("Segoe UI",9f,FontStyle.Bold),
                BackColor=ZenlanixColors.BLUE_MID, ForeColor=Color.Gray,
                Text="① Esperando M20.0...", TextAlign=ContentAlignment.MiddleCenter,
                BorderStyle=BorderStyle.FixedSingle
            };
            lblPaso2 = new Label
            {
                Font=new System.Drawing.Font("Segoe UI",9f,FontStyle.Bold),
                BackColor=ZenlanixColors.BLUE_MID, ForeColor=Color.Gray,
                Text="② Analizando...", TextAlign=ContentAlignment.MiddleCenter,
                BorderStyle=BorderStyle.FixedSingle
            };
            lblPaso3 = new Label
            {
                Font=new System.Drawing.Font("Segoe UI",9f,FontStyle.Bold),
                BackColor=ZenlanixColors.BLUE_MID, ForeColor=Color.Gray,
                Text="③ Esperando M2.0...", TextAlign=ContentAlignment.MiddleCenter,
                BorderStyle=BorderStyle.FixedSingle
            };

            // ── PictureBox cámara ─────────────────────────────────
            pbCam = new PictureBox
            {
                SizeMode=PictureBoxSizeMode.Zoom,
                BackColor=Color.Black,
                BorderStyle=BorderStyle.None
            };

            // ── PictureBox resultado ──────────────────────────────
            pbResultado = new PictureBox
            {
                SizeMode=PictureBoxSizeMode.Zoom,
                BackColor=ZenlanixColors.BLUE_MID,
                BorderStyle=BorderStyle.FixedSingle
            };

            Controls.AddRange(new Control[] {
                lblPLC, lblEstado, lblColor,
                lblPaso1, lblPaso2, lblPaso3,
                pbCam, pbResultado
            });
            // Layout depends only on the current size, so it is recomputed on every resize and
            // once on Load.
            Resize +=(s,e)=>Reposicionar();
                       Load   +=(s,e)=>Reposicionar();
        }

       

        /// <summary>
        /// Stacks three status rows, then three equal step boxes with 4 px gaps, a fixed 100 px
        /// result strip at the bottom, and gives the camera the rest. Example: Width 608, Height
        /// 500 gives w=600 and w3=197, with steps at x 4, 205 and 406 and y 94. The camera box sits
        /// at y 134, 258 high, and the result box at y 396.
        /// </summary>
        private void Reposicionar()
        {
            // Skips layout while the control has no size yet, which would otherwise produce
            // negative widths.
            if (Width<=0 || Height<=0) return;
            int w=Width-8;
            int y=4;

            lblPLC.SetBounds(4, y, w, 24);  y+=26;
            lblEstado.SetBounds(4, y, w, 36); y+=38;
            lblColor.SetBounds(4, y, w, 24);  y+=26;

            // 3 pasos en fila
            int w3 = (w-8)/3;
            int pasoH = 36;
            lblPaso1.SetBounds(4,         y, w3, pasoH);
            lblPaso2.SetBounds(4+w3+4,    y, w3, pasoH);
            lblPaso3.SetBounds(4+(w3+4)*2,y, w3, pasoH);
            y += pasoH + 4;

            // Cámara más grande, resultado más pequeño
            int alturaRes  = 100;
            int pbResY     = Height - alturaRes - 4;
            int pbCamH     = pbResY - y - 4;
            // Keeps the camera box at least 50 px high. Example: Height 200 gives pbResY 96 and
            // pbCamH -42, which is raised to 50.
            if (pbCamH < 50) pbCamH = 50;

            pbCam.SetBounds(4, y, w, pbCamH);
            pbResultado.SetBounds(4, pbResY, w, alturaRes);
        }

        /// <summary>
        /// Marshals label changes to the UI thread with a synchronous Invoke, so the PLC and worker
        /// threads block until the UI runs it. Paso 1 and 2 pick their labels; any other value
        /// updates step 3. Exceptions, for example from a missing or disposed handle, are swallowed
        /// and the update is lost.
        /// </summary>
        private void SetPaso(int paso, string texto, Color colorFondo, Color colorTexto)
        {
            try
            {
                Invoke(new Action(() =>
                {
                    var lbl = paso==1 ? lblPaso1 : paso==2 ? lblPaso2 : lblPaso3;
                    lbl.Text      = texto;
                    lbl.BackColor = colorFondo;
                    lbl.ForeColor = colorTexto;
                }));
            }
            catch { }
        }

        /// <summary>
        /// Returns all three steps to idle. Step 1 follows ScanPendiente exactly as the property
        /// setter does.
        /// </summary>
        private void ResetPasos()
        {
            SetPaso(1, ScanPendiente ? "① Escanee etiqueta impresa" : "① Esperando ciclo M20.0...",
                ScanPendiente ? System.Drawing.Color.DodgerBlue : ZenlanixColors.BLUE_MID,
                ScanPendiente ? System.Drawing.Color.White : System.Drawing.Color.Gray);
            SetPaso(2, "② Comparacion de pieza",  ZenlanixColors.BLUE_MID, Color.Gray);
            SetPaso(3, "③ Confirmacion PLC M2.0", ZenlanixColors.BLUE_MID, Color.Gray);
        }

        // ── Iniciar ───────────────────────────────────────────────
        public void Iniciar(string numeroParte, int camaraIndex = 0)
        {
            // Model data loads before the handle check. When no frame is held yet, the ROI lookup
            // inside CargarDatosModelo uses 0x0, and the first real frame size triggers a fresh
            // lookup in MostrarFrame.
            _numeroParte = numeroParte;
            _camaraIndex = camaraIndex;
            CargarDatosModelo(numeroParte);
            // With a handle already present, everything starts now. Otherwise it waits for Load,
            // because label updates use Invoke and the frame handler uses BeginInvoke, and both
            // need a handle.
            if (IsHandleCreated)
            {
                ActualizarLabelsModelo();
                DetectarCamaras(camaraIndex);
                ConectarPLC();
                return;
            }
            Load += (s, e) => {
                ActualizarLabelsModelo();
                DetectarCamaras(camaraIndex);
                ConectarPLC();
            };
        }

        /// <summary>
        /// Kept as a single call to MostrarEstadoListo.
        /// </summary>
        private void ActualizarLabelsModelo()
        {
            MostrarEstadoListo();
        }

        /// <summary>
        /// Puts both labels back to the idle look after MostrarResultado changed their text,
        /// colours and fonts. It touches controls directly, so worker threads call it inside
        /// Invoke.
        /// </summary>
        private void MostrarEstadoListo()
        {
            if (lblEstado != null)
            {
                lblEstado.Text = $"Modelo: {_numeroParte} | Listo para ciclo";
                lblEstado.ForeColor = ZenlanixColors.WHITE;
                lblEstado.BackColor = Color.Transparent;
                lblEstado.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            }

            if (lblColor != null)
            {
                lblColor.Text = $"Esperado: Letras {_colorLetrasEsp} | Pieza {_colorPiezaEsp}";
                lblColor.ForeColor = ZenlanixColors.OFF_WHITE;
                lblColor.BackColor = Color.Transparent;
                lblColor.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
        }


        // ── PLC ───────────────────────────────────────────────────
        private void BtnPLC_Click(object? sender, EventArgs e)
        {
            // Clearing _plcRunning before disconnecting makes PlcLoop and any reconnect loop leave
            // at their next check.
            if (_plcRunning)
            {
                _plcRunning = false;
                DesconectarPlcSeguro("manual");
                SetBtnPLC("🔌 Conectar PLC", ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
                SetPlcStatus("PLC: DESCONECTADO", Color.DarkRed, Color.Yellow);
            }
            else ConectarPLC();
        }

        /// <summary>
        /// The flag is set before the connect thread starts, so a second call while connecting
        /// returns immediately. The connect runs on a background thread so its timeout never
        /// freezes the UI.
        /// </summary>
        private void ConectarPLC()
        {
            if (_plcRunning) return;
            _plcRunning = true;
            SetPlcStatus("PLC: Conectando...", Color.DarkOrange, Color.White);

            new Thread(() => {
                bool conectado = TryConnectPlc(out int result, out var ex);
                if (!conectado)
                    LogPlc("Conexion inicial", result, ex);

                if (result == 0)
                {
                    // A stop requested while connecting, through Detener or the button, closes the
                    // connection just opened and no polling loop is started.
                    if (!_plcRunning)
                    {
                        DesconectarPlcSeguro("conexion cancelada");
                        return;
                    }
                    SetPlcStatus("PLC: CONECTADO", ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
                    SetBtnPLC("🔌 Desconectar PLC", ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
                    // Background thread, so it does not keep the process alive on exit.
                    _plcThread = new Thread(PlcLoop) { IsBackground = true };
                    _plcThread.Start();
                }
                else
                {
                    // Clearing the flag lets a later ConectarPLC call try again.
                    _plcRunning = false;
                    SetPlcStatus($"PLC: ALARMA SIN CONEXION ({result})", ZenlanixColors.RED_ALERT, Color.Yellow);
                    SetBtnPLC("🔌 Conectar PLC", ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Polls about every 100 ms. It reads MB20 and starts a cycle on a rising edge of bit 0;
        /// while a confirmation is pending it reads MB2 bit 0 or times out. Five consecutive
        /// failures call ReconectarPLC on this same thread, which can pause polling for up to ten
        /// 2-second attempts.
        /// </summary>
        private void PlcLoop()
        {
            int errors = 0;
            while (_plcRunning)
            {
                try
                {
                    bool readM20 = TryReadMarkerByte(20, out byte mD2, out int lastResult, out var lastEx);
                    if (!readM20)
                    {
                        LogPlc("Lectura M20", lastResult, lastEx);
                        errors++;
                        // The counter resets on every good read, so only consecutive failures
                        // count. A failed read sleeps 500 ms and continue skips the 100 ms sleep,
                        // so five failures take about 2.5 s plus read timeouts.
                        if (errors >= 5)
                        {
                            SetPlcStatus($"PLC: ALARMA LECTURA M20 ({lastResult})", ZenlanixColors.RED_ALERT, Color.Yellow);
                            ReconectarPLC();
                            errors = 0;
                        }
                        Thread.Sleep(500);
                        continue;
                    }

                    errors = 0;
                    // Bit 0 of MB20 is M20.0, the cycle request.
                    bool m20 = (mD2 & 0x01) != 0;

                    // Acts only on a rising edge with no cycle or confirmation pending. Analysis
                    // runs on its own thread so this loop keeps polling.
                    if (m20 && !_m20Anterior && !_analizando && !_esperandoM2)
                    {
                        // A pending scan swallows the edge: _m20Anterior still becomes true below,
                        // so the PLC must drop and raise M20.0 again to start a cycle.
                        if (ScanPendiente)
                        {
                            SetPaso(1, "① Ciclo ignorado — escanee etiqueta impresa", System.Drawing.Color.DarkRed, System.Drawing.Color.White);
                        }
                        else
                        {
                            SetPaso(1, "① Ciclo M20.0 recibido", ZenlanixColors.GREEN_OK, Color.White);
                            SetPaso(2, "② Comparando pieza...", ZenlanixColors.BLUE_MID, Color.Gray);
                            SetPaso(3, "③ Esperando resultado PLC M2.0...", ZenlanixColors.BLUE_MID, Color.Gray);
                            new Thread(EjecutarCiclo) { IsBackground = true }.Start();
                        }
                    }
                    else if (m20 && !_m20Anterior && (_analizando || _esperandoM2))
                    {
                        // A busy edge is only reported. It is also consumed, so it does not start
                        // a cycle once the current one finishes.
                        SetPaso(1, "① M20.0 ignorado — ocupado", System.Drawing.Color.DarkRed, System.Drawing.Color.White);
                    }

                    // Stored after both edge checks, so a bit held high starts exactly one cycle.
                    _m20Anterior = m20;

                    if (_esperandoM2)
                    {
                        // Elapsed time since EjecutarCiclo began the wait.
                        double seg = (DateTime.Now - _tiempoEsperaM2).TotalSeconds;

                        if (seg >= TIMEOUT_M2_SEG)
                        {
                            // Timeout — reiniciar ciclo
                            Console.WriteLine("[PLC] Timeout M2 — reiniciando ciclo");
                            // The wait is cleared before M20.1 is reset, so the next M20.0 edge
                            // can start a new cycle. The UI reset is delayed 1.5 s on its own
                            // thread, keeping the timeout text visible without stalling polling.
                            _esperandoM2 = false;
                            ApagarM20_1();
                            SetPaso(3, "③ Timeout M2 ⚠", System.Drawing.Color.DarkRed, System.Drawing.Color.White);
                            new Thread(() => {
                                Thread.Sleep(1500);
                                ResetPasos();
                                try { Invoke(new Action(() => { 
                                    MostrarEstadoListo();
                                    if (pbResultado != null) {
                                        // The image is detached before disposal so the PictureBox
                                        // never paints a disposed bitmap.
                                        var img=pbResultado.Image; pbResultado.Image=null; img?.Dispose();
                                    }
                                })); } catch { }
                            }) { IsBackground = true }.Start();
                        }
                        else
                        {
                            // Bit 0 of MB2 is M2.0. A failed read here is only logged and does not
                            // count toward reconnection; the timeout still runs.
                            bool readM2 = TryReadMarkerByte(2, out byte mEB, out int m2Result, out var m2Ex);
                            if (readM2)
                            {
                                bool m2 = (mEB & 0x01) != 0;
                                if (m2)
                                {
                                    // Confirmation ends the wait like a timeout does, but it also
                                    // raises OnM2Liberado and leaves the message up for 3 s.
                                    _esperandoM2 = false;
                                    ApagarM20_1();
                                    SetPaso(3, "③ M2.0 recibido — imprimiendo etiqueta",
                                        ZenlanixColors.GREEN_OK, Color.White);
                                    OnM2Liberado?.Invoke();
                                    new Thread(() => {
                                        Thread.Sleep(3000);
                                        ResetPasos();
                                        try { Invoke(new Action(() => {
                                            MostrarEstadoListo();
                                            if (pbResultado != null) {
                                                var img=pbResultado.Image; pbResultado.Image=null; img?.Dispose();
                                            }
                                        })); } catch { }
                                    }) { IsBackground = true }.Start();
                                }
                            }
                            else
                            {
                                LogPlc("Lectura M2", m2Result, m2Ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unexpected exception counts like a failed read, but only the 100 ms sleep
                    // follows, so five come faster than five read failures.
                    Console.WriteLine("[PLC] Excepcion en loop: " + ex.Message);
                    errors++;
                    if (errors >= 5)
                    {
                        SetPlcStatus("PLC: ALARMA ERROR DE LECTURA", ZenlanixColors.RED_ALERT, Color.Yellow);
                        ReconectarPLC(); errors = 0;
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Clears only bit 1 of MB20 through read-modify-write, leaving M20.0 and the other bits
        /// unchanged.
        /// </summary>
        private void ApagarM20_1()
        {
            bool ok = TryWriteMarkerBit(20, 1, false, out int result, out var ex);
            if (!ok) LogPlc("Apagar M20.1", result, ex);
        }

        /// <summary>
        /// CompareExchange lets only the first caller in; others return at once. Up to 10 attempts
        /// 2 s apart, stopping early when _plcRunning turns false. After 10 failures control
        /// returns to PlcLoop, which tries again after five more failed reads.
        /// </summary>
        private void ReconectarPLC()
        {
            if (Interlocked.CompareExchange(ref _reconectandoPlc, 1, 0) != 0)
            {
                return;
            }

            try
            {
                DesconectarPlcSeguro("reconexion");
                // Forgets the last M20.0 value, so a bit found high after reconnecting is treated
                // as a fresh edge.
                _m20Anterior = false;
                int attempt = 0;

                while (_plcRunning && attempt < 10)
                {
                    attempt++;
                    SetPlcStatus($"PLC: ALARMA RECONECTANDO ({attempt}/10)", ZenlanixColors.RED_ALERT, Color.Yellow);
                    Thread.Sleep(2000);

                    bool reconectado = TryConnectPlc(out int result, out var ex);
                    if (reconectado)
                    {
                        SetPlcStatus("PLC: CONECTADO", ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
                        // On success PlcLoop continues with the new client that TryConnectPlc
                        // installed.
                        return;
                    }

                    LogPlc("Reconexion", result, ex);
                }

                if (_plcRunning)
                    SetPlcStatus("PLC: ALARMA SIN CONEXION", ZenlanixColors.RED_ALERT, Color.Yellow);
            }
            finally
            {
                // Released in finally, so an exception never leaves reconnection locked out.
                Interlocked.Exchange(ref _reconectandoPlc, 0);
            }
        }

        /// <summary>
        /// Sets or clears bit 1 of MB20, the verdict bit read by the PLC, without touching the
        /// other bits.
        /// </summary>
        private void EscribirM20_1(bool valor)
        {
            bool ok = TryWriteMarkerBit(20, 1, valor, out int result, out var ex);
            if (!ok)
                LogPlc($"Escribir M20.1={valor}", result, ex);
        }

        // ── Analizar ──────────────────────────────────────────────

        private void EjecutarCiclo()
        {
            // While true, Camara_NewFrame stores frames straight into _frameActual instead of the
            // display queue, so the three captures see fresh frames. The finally resets it on
            // every path, including the early return.
            _analizando = true;
            try
            {
                try
                {
                    SetPaso(2, "② Analizando... ⏳", System.Drawing.Color.DarkOrange, System.Drawing.Color.White);
                    var fotos = new List<byte[]>();

                    // Three captures 200 ms apart. A failed capture is dropped, so Analizar gets
                    // between one and three images.
                    int nCapturas=3;
                    for (int i=0;i<nCapturas;i++)
                    {
                        if (i>0) System.Threading.Thread.Sleep(200);
                        var foto=CapturarFoto();
                        if (foto!=null) fotos.Add(foto);
                    }

                    // With no image or no ROI the cycle fails at once. M20.1 stays cleared, no M2
                    // wait starts, and the steps reset after 1.5 s.
                    if (fotos.Count==0 || _roiW<=0)
                    {
                        EscribirM20_1(false); ApagarM20_1();
                        SetPaso(2, "② NG — sin foto", System.Drawing.Color.DarkRed, System.Drawing.Color.White);
                        new System.Threading.Thread(()=>{
                            System.Threading.Thread.Sleep(1500);
                            ResetPasos();
                        }){IsBackground=true}.Start();
                        return;
                    }

                    // Full frames go to Analizar with the ROI coordinates; the crop happens there.
                    // An empty sub-ROI list is passed as null.
                    var resultado = global::QualaZa.QualaZaProduccion.Analizar(
                        fotos, _numeroParte, _colorLetrasEsp, _colorPiezaEsp, _roiX, _roiY, _roiW, _roiH,
                        _subRois.Count > 0 ? _subRois : null);

                    // Invoke blocks this thread until the result is on screen; OnResultado is then
                    // raised on this analysis thread.
                    try { Invoke(new Action(() => MostrarResultado(resultado))); } catch { }
                    OnResultado?.Invoke(resultado);

                    // OK raises M20.1 and starts the M2 wait. PlcLoop clears M20.1 and resets the
                    // screen when M2.0 arrives or the wait times out.
                    if (resultado.OK)
                    {
                        EscribirM20_1(true);
                        _esperandoM2 = true;
                        _tiempoEsperaM2 = DateTime.Now;
                        SetPaso(2, "② OK ✅", ZenlanixColors.GREEN_OK, Color.White);
                        SetPaso(3, "③ Esperando confirmacion PLC M2.0...",
                            System.Drawing.Color.DarkOrange, Color.White);
                        // NO volver a ciclo aquí — espera confirmación PLC
                    }
                    else
                    {
                        // A failed verdict clears M20.1 and restores the idle screen after 3 s.
                        EscribirM20_1(false); ApagarM20_1();
                        SetPaso(2, "② FALLO ❌", ZenlanixColors.RED_ALERT, Color.White);
                        SetPaso(3, "③ —", ZenlanixColors.BLUE_MID, Color.Gray);
                        new System.Threading.Thread(() => {
                            System.Threading.Thread.Sleep(3000);
                            ResetPasos();
                            try { Invoke(new Action(() => { 
                                MostrarEstadoListo();
                                if (pbResultado != null) {
                                    var img=pbResultado.Image; pbResultado.Image=null; img?.Dispose();
                                }
                            })); } catch { }
                        }){IsBackground=true}.Start();
                    }
                }
                catch (Exception ex)
                {
                    // An exception from capture or Analizar is handled as a failed verdict, with
                    // the message shown in step 2.
                    EscribirM20_1(false); ApagarM20_1();
                    SetPaso(2, "② Error: " + ex.Message, System.Drawing.Color.DarkRed, System.Drawing.Color.White);
                    SetPaso(3, "③ —", ZenlanixColors.BLUE_MID, Color.Gray);
                    new System.Threading.Thread(() => {
                        System.Threading.Thread.Sleep(2000);
                        ResetPasos();
                    }){IsBackground=true}.Start();
                }
            }
            finally { _analizando = false; }
        }

        // ── Cámara ────────────────────────────────────────────────
        private void ConfigurarAntiFlicker(VideoCaptureDevice cam)
        {
            try
            {
                // Nothing changes when there is no source object or it does not implement
                // IAMVideoProcAmp; exceptions from Set are only logged.
                object source = cam.SourceObject;
                if (source == null) return;
                var procAmp = source as DirectShowLib.IAMVideoProcAmp;
                if (procAmp != null)
                {
                    procAmp.Set(DirectShowLib.VideoProcAmpProperty.WhiteBalance, 2, DirectShowLib.VideoProcAmpFlags.Manual);
                    Console.WriteLine("[CAM] Anti-flicker 60Hz configurado");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CAM] Anti-flicker falló: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the full current frame to PNG bytes on the UI thread through Invoke, so it cannot
        /// overlap MostrarFrame. The lock also holds off camera-thread writes. Returns null when no
        /// frame exists or Invoke fails, for example without a handle.
        /// </summary>
        private byte[]? CapturarFoto()
        {
            byte[]? r = null;
            try
            {
                Invoke(new Action(() => {
                    if (_frameActual == null) return;
                    lock (_frameLock)
                    {
                        // Clonar el frame completo (sin crop) — el crop lo hace QualaZa con ROI propia
                        using (Bitmap clone = new Bitmap(_frameActual))
                        using (var ms = new MemoryStream())
                        {
                            // PNG keeps the pixels lossless for the analysis.
                            clone.Save(ms, ImageFormat.Png);
                            r = ms.ToArray();
                        }
                    }
                }));
            }
            catch { }
            return r;
        }

        // ── Detener ───────────────────────────────────────────────
        public void Detener()
        {
            // Clearing the flags first stops PlcLoop, a pending connect and a pending M2 wait.
            // M20.1 is cleared while the connection is still open, and only then is the PLC
            // disconnected.
            _plcRunning  = false;
            _analizando  = false;
            _esperandoM2 = false;
            ApagarM20_1();
            DesconectarPlcSeguro("detener");
            DetenerCamara();
            lock (_frameLock) {
                _frameActual?.Dispose();
                _frameActual = null;
            }
            lock (_uiFrameLock) {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = null;
            }
            // Reset so a render can be queued again after restart; a render already queued finds
            // no pending frame and returns.
            _renderQueued = 0;
            // Controls are reset on the UI thread; their old images are detached before disposal
            // so they are never painted disposed.
            try { Invoke(new Action(() => {
                ResetPasos();
                if (pbCam       != null) { var img=pbCam.Image;       pbCam.Image=null;       img?.Dispose(); }
                if (pbResultado != null) { var img=pbResultado.Image; pbResultado.Image=null; img?.Dispose(); }
                if (lblEstado != null) { lblEstado.Text="Detenido"; lblEstado.ForeColor=Color.Gray; }
                if (lblColor  != null) { lblColor.Text="";          lblColor.ForeColor=Color.Gray;  }
                if (lblPLC    != null) { lblPLC.Text="PLC: Desconectado"; lblPLC.ForeColor=Color.Gray; }
            })); } catch { }
        }

        // ── Mostrar resultado ─────────────────────────────────────
        private void MostrarResultado(global::QualaZa.QualaZaProduccion.ResultadoVision r)
        {
            // Runs on the UI thread. A failure shows MotivoFallo on red, and the colour line is
            // green only when ColorCorrecto is true.
            if (lblEstado != null)
            {
                if (r.OK)
                {
                    lblEstado.Text      = "✅  OK";
                    lblEstado.ForeColor = ZenlanixColors.GREEN_OK;
                    lblEstado.BackColor = Color.Transparent;
                    lblEstado.Font      = new System.Drawing.Font("Segoe UI",14f,FontStyle.Bold);
                }
                else
                {
                    lblEstado.Text      = "❌  FALLO  —  " + r.MotivoFallo;
                    lblEstado.ForeColor = Color.White;
                    lblEstado.BackColor = ZenlanixColors.RED_ALERT;
                    lblEstado.Font      = new System.Drawing.Font("Segoe UI",12f,FontStyle.Bold);
                }
            }
            if (lblColor != null)
            {
                lblColor.Text      = $"Letras: {r.ColorLetrasDetectado}  |  Pieza: {r.ColorPiezaDetectado}";
                lblColor.ForeColor = r.ColorCorrecto
                    ? ZenlanixColors.GREEN_OK : ZenlanixColors.RED_ALERT;
                lblColor.BackColor = Color.Transparent;
                lblColor.Font      = new System.Drawing.Font("Segoe UI",11f,FontStyle.Bold);
            }
            if (r.ImagenMarcada != null && pbResultado != null)
            {
                try
                {
                    // Decodes the marked image and places a clone in pbResultado. The previous
                    // image is disposed only after the swap. A decode failure keeps the old image.
                    using (var ms = new System.IO.MemoryStream(r.ImagenMarcada))
                    {
                        var bmp = new Bitmap(ms);
                        var old = pbResultado.Image; // capturar antes de reemplazar
                        pbResultado.Image = (Bitmap)bmp.Clone();
                        bmp.Dispose();
                        old?.Dispose(); // cerrar el GDI handle anterior
                    }
                }
                catch { }
            }
        }


        /// <summary>
        /// Stops the current source, builds a new one from Program settings for this index, and
        /// subscribes before Start so no frame or error is missed. It only then stores the source
        /// in _camara. On an exception the error is shown through Camara_SourceError and _camara
        /// stays null.
        /// </summary>
        private void DetectarCamaras(int camaraIndex = 0)
        {
            try
            {
                DetenerCamara();
                var settings = Program.GetVisionSourceSettings(camaraIndex);
                var source = BelreVex.Vision.VisionFrameSourceFactory.Create(settings);
                source.FrameReceived += Camara_NewFrame;
                source.SourceError += Camara_SourceError;
                source.Start();
                _camara = source;
                _cameraFaultActive = false;
            }
            catch (Exception ex)
            {
                Camara_SourceError(ex.Message);
            }
        }

        private void CmbCamaras_Changed(object? sender, EventArgs e)
        {
            // A negative index means nothing is selected.
            int idx = cmbCamaras.SelectedIndex;
            if (idx < 0) return;
            // The restart runs in DetenerCamara's callback, after the old source is disposed,
            // possibly on that background thread.
            DetenerCamara(() => {
                try { DetectarCamaras(idx); }
                catch { }
            });
        }

        /// <summary>
        /// Clears _camara at once, then unsubscribes and disposes the old source on a background
        /// thread so a slow stop never blocks the caller. onDone runs after disposal on that
        /// thread, or synchronously when there was no source.
        /// </summary>
        private void DetenerCamara(Action? onDone = null)
        {
            var vieja = _camara;
            _camara = null;
            if (vieja == null) { onDone?.Invoke(); return; }

            new Thread(() =>
            {
                try
                {
                    try
                    {
                        vieja.FrameReceived -= Camara_NewFrame;
                        vieja.SourceError -= Camara_SourceError;
                        vieja.Dispose();
                    }
                    catch { /* liberación best-effort */ }
                }
                finally
                {
                    onDone?.Invoke();
                }
            })
            { IsBackground = true }.Start();
        }


        /// <summary>
        /// Runs on the source's thread and takes ownership of frame: every path either stores it or
        /// disposes it.
        /// </summary>
        private void Camara_NewFrame(Bitmap frame)
        {
            // Without a handle BeginInvoke cannot be used, so the frame is dropped.
            if (pbCam == null || pbCam.IsDisposed || !IsHandleCreated || IsDisposed)
            {
                frame.Dispose();
                return;
            }

            // Durante análisis guardar frame completo
            if (_analizando)
            {
                // During analysis the frame goes straight to the capture slot, and the live view
                // stops updating until the cycle ends.
                lock (_frameLock) { _frameActual?.Dispose(); _frameActual = frame; }
                return;
            }

            // Only the newest frame is kept, and an older unseen one is disposed. A slow UI thread
            // therefore drops frames instead of piling them up.
            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = frame;
            }

            // Only the caller that flips the flag from 0 to 1 queues the renderer; later frames
            // rely on that queued call picking them up.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
                BeginInvoke(new Action(RenderPendingFrame));
        }

        /// <summary>
        /// May run on any thread. SetLbl marshals the message to the UI, and the next displayed
        /// frame clears the fault and restores the labels.
        /// </summary>
        private void Camara_SourceError(string message)
        {
            _cameraFaultActive = true;
            Console.WriteLine("[CAM] " + message);
            SetLbl(lblColor, "Camara: " + message, ZenlanixColors.RED_ALERT);
        }

        /// <summary>
        /// Runs on the UI thread. The frame becomes _frameActual, which now owns it. The ROI is
        /// reloaded when the resolution changes, then the view draws either the zoomed ROI crop
        /// with sub-ROI outlines or the whole frame.
        /// </summary>
        private void MostrarFrame(Bitmap frame)
        {
            try
            {
                if (pbCam == null || pbCam.IsDisposed)
                {
                    frame.Dispose();
                    return;
                }

                lock (_frameLock) { _frameActual?.Dispose(); _frameActual = frame; }

                // Example: a 1280x720 frame after a 640x480 lookup triggers a new lookup. Nothing
                // is looked up while the model number is blank.
                if (!string.IsNullOrWhiteSpace(_numeroParte) && (frame.Width != _lastRoiLookupFrameW || frame.Height != _lastRoiLookupFrameH))
                {
                    CargarRoiPorResolucion(_numeroParte, frame.Width, frame.Height);
                    ActualizarLabelsModelo();
                }

                if (_cameraFaultActive)
                {
                    _cameraFaultActive = false;
                    ActualizarLabelsModelo();
                }

                // The frame stays stored for capture even when the view has no size to draw into.
                if (pbCam.Width <= 0 || pbCam.Height <= 0) return;

                Bitmap display;
                Image? oldImagen;

                if (_roiW > 0 && _roiH > 0)
                {
                    var roiCompleto = new Rectangle(_roiX, _roiY, _roiW, _roiH);
                    var frameRect = new Rectangle(0, 0, frame.Width, frame.Height);
                    // Intersect clips the ROI to the frame. Example: ROI (600,400,200,200) on
                    // 640x480 becomes (600,400,40,80). A ROI fully outside gives an empty
                    // rectangle and a black view.
                    var roiC = Rectangle.Intersect(roiCompleto, frameRect);

                    if (roiC.Width > 0 && roiC.Height > 0)
                    {
                        using (Bitmap recorte = frame.Clone(roiC, frame.PixelFormat))
                        {
                            display = new Bitmap(pbCam.Width, pbCam.Height);
                            using (Graphics g = Graphics.FromImage(display))
                            {
                                g.Clear(Color.Black);
                                Rectangle dest = ObtenerRectZoom(pbCam, recorte);
                                g.DrawImage(recorte, dest);

                                // Dibujar sub-ROIs escaladas al recorte (relativas a imagen completa)
                                float scaleX = (float)dest.Width  / recorte.Width;
                                float scaleY = (float)dest.Height / recorte.Height;
                                foreach (var s in _subRois)
                                {
                                    var sr = new Rectangle(
                                        dest.X + (int)(s.X * scaleX),
                                        dest.Y + (int)(s.Y * scaleY),
                                        (int)(s.Width  * scaleX),
                                        (int)(s.Height * scaleY));
                                    using (var pen = new Pen(ZenlanixColors.CYAN, 2f))
                                        g.DrawRectangle(pen, sr);
                                }
                            }
                        }
                    }
                    else
                    {
                        display = new Bitmap(pbCam.Width, pbCam.Height);
                        using (Graphics g = Graphics.FromImage(display)) g.Clear(Color.Black);
                    }
                }
                else
                {
                    display = new Bitmap(pbCam.Width, pbCam.Height);
                    using (Graphics g = Graphics.FromImage(display))
                    {
                        g.Clear(Color.Black);
                        Rectangle dest = ObtenerRectZoom(pbCam, frame);
                        g.DrawImage(frame, dest);
                    }
                }

                // The new image is assigned before the old one is disposed, so the PictureBox
                // never holds a disposed bitmap.
                oldImagen = pbCam.Image;
                pbCam.Image = display;
                oldImagen?.Dispose(); // cerrar el GDI handle anterior
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread and drains the pending slot until it is empty. The finally clears
        /// the flag and checks once more: a frame that arrived just before the reset saw the flag
        /// still 1 and did not queue, so this queues it.
        /// </summary>
        private void RenderPendingFrame()
        {
            try
            {
                while (true)
                {
                    Bitmap? frame = null;
                    lock (_uiFrameLock)
                    {
                        frame = _pendingUiFrame;
                        _pendingUiFrame = null;
                    }

                    if (frame == null)
                        break;

                    MostrarFrame(frame);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _renderQueued, 0);

                bool hayMas;
                lock (_uiFrameLock) { hayMas = _pendingUiFrame != null; }
                if (hayMas && Interlocked.Exchange(ref _renderQueued, 1) == 0 && IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(RenderPendingFrame));
            }
        }

        /// <summary>
        /// Fits the bitmap into the box, keeping its aspect and centring it. Example: 1280x720 in a
        /// 400x400 box gives imgRatio 1.78 over boxRatio 1, so w=400, h=225, y=87, and the
        /// rectangle is (0,87,400,225).
        /// </summary>
        private Rectangle ObtenerRectZoom(PictureBox pb, Bitmap bmp)
        {
            float imgRatio = (float)bmp.Width / bmp.Height;
            float boxRatio = (float)pb.Width / pb.Height;
            int w, h, x, y;
            if (imgRatio > boxRatio)
            { w = pb.Width; h = (int)(pb.Width / imgRatio); x = 0; y = (pb.Height - h) / 2; }
            else
            { h = pb.Height; w = (int)(pb.Height * imgRatio); y = 0; x = (pb.Width - w) / 2; }
            return new Rectangle(x, y, w, h);
        }

        // ── Datos modelo ──────────────────────────────────────────
        private void CargarDatosModelo(string modelo)
        {
            // Resets first so any failure, whose exceptions are swallowed below, leaves no ROI and
            // empty colours rather than the previous model's values.
            _roiX=_roiY=_roiW=_roiH=0;
            _colorLetrasEsp=_colorPiezaEsp="";
            _subRois.Clear();

            try
            {
                using (MySqlConnection con = Conexion.ObtenerConexion())
                {
                    con.Open();
                    ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                    CargarRoiPorResolucion(modelo, frameWidth, frameHeight);

                    // The model name goes in as a parameter, and only the first matching row is
                    // read.
                    using (MySqlCommand cmd = new MySqlCommand("SELECT color FROM Modelo WHERE NombreModelo=@np LIMIT 1", con))
                    {
                        cmd.Parameters.AddWithValue("@np", modelo);
                        using (MySqlDataReader r = cmd.ExecuteReader())
                        {
                            if (r.Read() && !r.IsDBNull(0))
                            {
                                string cf = r.GetString(0);
                                // Expects two parts split on '/', with "L:" and "P:" prefixes
                                // removed. Example: "L:Blanco/P:Negro" gives letters Blanco and
                                // piece Negro. Any other part count leaves both colours empty.
                                var indexColor = cf.Split('/');
                                if (indexColor.Length == 2)
                                {
                                    _colorLetrasEsp = indexColor[0].Replace("L:","").Trim();
                                    _colorPiezaEsp  = indexColor[1].Replace("P:","").Trim();
                                }
                            }
                        }
                    }

                    // Si existe perfil de calibracion, tiene prioridad sobre el color capturado de BD.
                    var f = BelreVex.Vision.VisionModelProfileStore.Get(modelo);
                    // Each colour is chosen independently: the calibrated value first, then the
                    // profile's expected value, otherwise the database value stays.
                    if (f != null)
                    {
                        if (!string.IsNullOrWhiteSpace(f.ColorLetrasCalibrado))
                            _colorLetrasEsp = f.ColorLetrasCalibrado;
                        else if (!string.IsNullOrWhiteSpace(f.ColorLetrasEsperado))
                            _colorLetrasEsp = f.ColorLetrasEsperado;

                        if (!string.IsNullOrWhiteSpace(f.ColorPiezaCalibrado))
                            _colorPiezaEsp = f.ColorPiezaCalibrado;
                        else if (!string.IsNullOrWhiteSpace(f.ColorPiezaEsperado))
                            _colorPiezaEsp = f.ColorPiezaEsperado;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports 0x0 when no frame is held.
        /// </summary>
        private void ObtenerResolucionFrameActual(out int width, out int height)
        {
            lock (_frameLock)
            {
                width = _frameActual?.Width ?? 0;
                height = _frameActual?.Height ?? 0;
            }
        }

        /// <summary>
        /// Records the resolution first, so MostrarFrame does not repeat the lookup for this size
        /// even when nothing is found. A miss zeroes the ROI, so cycles then fail as "sin foto".
        /// </summary>
        private void CargarRoiPorResolucion(string modelo, int frameWidth, int frameHeight)
        {
            _lastRoiLookupFrameW = frameWidth;
            _lastRoiLookupFrameH = frameHeight;
            _subRois.Clear();

            var res = BelreVex.Vision.VisionRoiStore.Load(modelo, frameWidth, frameHeight);
            if (res.Found)
            {
                _roiX = res.Roi.X;
                _roiY = res.Roi.Y;
                _roiW = res.Roi.Width;
                _roiH = res.Roi.Height;
                _subRois.AddRange(res.SubRois);
            }
            else
            {
                _roiX = _roiY = _roiW = _roiH = 0;
            }
        }

        // ── Helpers ───────────────────────────────────────────────
        private void SetLbl(Label lbl, string text, Color color)
        {
            // Marshals synchronously to the UI thread; a missing or disposed handle is swallowed.
            try { Invoke(new Action(() => { lbl.Text=text; lbl.ForeColor=color; })); }
            catch { }
        }

        /// <summary>
        /// Besides text and colours, it switches the label to bold and centred text, which later
        /// calls keep.
        /// </summary>
        private void SetPlcStatus(string text, Color back, Color fore)
        {
            try { Invoke(new Action(() => {
                if (lblPLC == null) return;
                lblPLC.Text=text; lblPLC.BackColor=back; lblPLC.ForeColor=fore;
                lblPLC.Font=new System.Drawing.Font("Segoe UI",9f,FontStyle.Bold);
                lblPLC.TextAlign=ContentAlignment.MiddleCenter;
            })); } catch { }
        }


        private void SetBtnPLC(string text, Color back, Color fore)
        {
            // Does nothing while btnPLC is null.
            try { Invoke(new Action(() => {
                if (btnPLC == null) return;
                btnPLC.Text=text; btnPLC.BackColor=back; btnPLC.ForeColor=fore;
            })); } catch { }
        }

        /// <summary>
        /// Same teardown as Detener, except it does not write M20.1 or reset the labels, because
        /// the controls are being disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _plcRunning=false;
                DesconectarPlcSeguro("dispose");
                DetenerCamara();
                lock (_frameLock) { _frameActual?.Dispose(); _frameActual=null; }
                lock (_uiFrameLock) { _pendingUiFrame?.Dispose(); _pendingUiFrame=null; }
                _renderQueued = 0;
            }
            base.Dispose(disposing);
        }
    }
}
