/*
 * Runs a production vision station. It shows live frames from a USB or MJPEG source, draws the
 * model's ROI and sub-ROIs over them, and judges the letter and piece colors inside the ROI with
 * Analizar. It can also count pieces in the ROI instead. Frames pass from the source thread
 * through Camara_NewFrame into a single pending slot, then RenderPendingFrame and MostrarFrame on
 * the UI thread, which stores _frameActual; every capture path copies _frameActual to PNG bytes
 * under _frameLock. Choosing a model loads an ROI matched to the current frame size and the
 * expected colors. A color check starts from a button or from a PLC rising edge, which writes an
 * OK/NG bit back and waits for a release bit.
 */
using MySql.Data.MySqlClient;
using OpenCvSharp.Extensions;
using Sharp7;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.UI;
using BelreVex.Vision;
using QualaZa;

namespace BelreVex.Ventanas_Disyuntivas
{
    public partial class FrmVisionProduccion : BaseScaledForm
    {
        /// <summary>
        /// The active frame source. It is swapped only under _camaraLock and is null while a source
        /// is being stopped or started.
        /// </summary>
        private IVisionFrameSource _camara;
        private readonly object _camaraLock = new object();
        /// <summary>
        /// Raised on every start request and on close. A source that finishes starting is kept only
        /// if the generation it captured still equals this value, so late starts are discarded.
        /// </summary>
        private int _camaraGeneracion = 0;
        private readonly object _frameLock = new object();
        /// <summary>
        /// The last frame drawn, owned by the form. It is replaced and disposed only under
        /// _frameLock, and all captures and resolution lookups read it.
        /// </summary>
        private Bitmap _frameActual;
        /// <summary>
        /// The newest frame from the source not yet drawn. A newer frame disposes the older one, so
        /// at most one frame waits and stale frames are dropped.
        /// </summary>
        private Bitmap _pendingUiFrame;
        private readonly object _uiFrameLock = new object();
        /// <summary>
        /// 0 or 1, set through Interlocked.Exchange, so at most one RenderPendingFrame call is
        /// posted to the UI thread at a time.
        /// </summary>
        private int _renderQueued = 0;
        /// <summary>
        /// True while DetectarCamaras fills the combo, so the SelectedIndexChanged handler does not
        /// restart the camera for each change. The camera then starts once, at the end.
        /// </summary>
        private bool _cargandoComboCamaras = false;
        /// <summary>
        /// Set by a source error and cleared by the next frame drawn, which also resets the warning
        /// text in the result labels.
        /// </summary>
        private bool _cameraFaultActive = false;
        /// <summary>
        /// The frame size last used for an ROI lookup. -1 means no lookup has run yet. MostrarFrame
        /// compares each frame against these to reload the ROI when the resolution changes.
        /// </summary>
        private int _lastRoiLookupFrameW = -1;
        private int _lastRoiLookupFrameH = -1;

        // UI
        private ComboBox cmbCamaras, cmbModelos;
        /// <summary>
        /// Runs parallel to the cmbCamaras items in USB mode: combo index i selects device i.
        /// </summary>
        private List<VisionUsbCameraInfo> _camarasUsb = new List<VisionUsbCameraInfo>();
        private PictureBox pbCam;
        private PictureBox pbResultado;
        private Label lblModelo, lblRoi, lblResultado;
        /// <summary>
        /// While true, live frames are disposed on arrival, so the loaded test image stays on
        /// screen and in _frameActual.
        /// </summary>
        private bool _usarImagenPrueba = false;
        private Bitmap _imagenPrueba;
        private RadioButton rbVisionColor, rbConteoPiezas;
        private Button btnComparar;
        private Button btnSeleccionarImagen;
        private Button btnCompararImagen;
        private Button btnLimpiarImagen;
        private Label lblColorEsp;   // display solo
        /// <summary>
        /// ROI in frame pixel coordinates. A _roiW of 0 means no ROI, which keeps comparing and
        /// counting disabled.
        /// </summary>
        private int _roiX, _roiY, _roiW, _roiH;
        private string _modeloActual = "";
        private string _colorLetrasEsp = "";
        private string _colorPiezaEsp = "";
        private Thread _plcThread;
        private Button btnConectarPLC;
        private Label lblPLC;
        private Label lblCiclo;

        // Conteo piezas
        private bool _modoConteo = false;
        private Button btnTomarFoto;
        private Label lblConteoResultado;
        private Label lblConteoDetalle;
        /// <summary>
        /// Its ExpectedCount is read after each count to color the result.
        /// </summary>
        private ContadorPiezas _contadorPiezas = new ContadorPiezas();

        // PLC
        private S7Client _plcClient = new S7Client();
        /// <summary>
        /// Volatile because the UI thread and the PlcLoop thread both read and write these flags.
        /// Clearing _plcRunning ends the loop after its current pass.
        /// </summary>
        private volatile bool _plcRunning = false;
        /// <summary>
        /// Set after a verdict is written. While true, new rising edges on M20.0 start no cycle
        /// until M2.0 is seen.
        /// </summary>
        private volatile bool _esperandoM2 = false;
        /// <summary>
        /// The previous M20.0 state, used to detect a false-to-true change between polls.
        /// </summary>
        private volatile bool _m20Anterior = false;

        // Sub-ROIs
        private List<Rectangle> _subRois = new List<Rectangle>();

        /// <summary>
        /// Builds the controls in code. The Load handler opens the databases and cameras, and
        /// FormClosing stops the PLC and the camera.
        /// </summary>
        public FrmVisionProduccion()
        {
            this.Text = "Visión — Producción";
            Size = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = ZenlanixColors.BLUE_DARK;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ConstruirUI();
            Load += FrmVisionProduccion_Load;
            FormClosing += FrmVisionProduccion_FormClosing;
        }

        private void ConstruirUI()
        {
            // Top of the current control row. It moves down after each row: radio buttons, then
            // selectors and buttons, then the preview and the result panel.
            int y = 8;
            rbVisionColor = new RadioButton { Text = "🎨 Visión Color", Left = 8, Top = y, Width = 160, Height = 26, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = ZenlanixColors.CYAN, BackColor = Color.Transparent, Checked = true };
            rbConteoPiezas = new RadioButton { Text = "🔢 Conteo Piezas", Left = 170, Top = y, Width = 180, Height = 26, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = ZenlanixColors.CYAN, BackColor = Color.Transparent, Checked = false };
            // Switching the radio pair fires CheckedChanged on both buttons, so CambiarModo runs
            // twice. Each run reads rbConteoPiezas.Checked, so the final state is the same.
            rbVisionColor.CheckedChanged += (s, e) => CambiarModo();
            rbConteoPiezas.CheckedChanged += (s, e) => CambiarModo();
            y += 32;

            Label lbCam = Lbl("📷 Cámara:", 8, y, 80, 26);
            cmbCamaras = new ComboBox { Left = 90, Top = y, Width = 260, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10), BackColor = ZenlanixColors.BLUE_DARK, ForeColor = ZenlanixColors.OFF_WHITE };

            Label lbMod = Lbl("📦 Modelo:", 370, y, 80, 26);
            cmbModelos = new ComboBox { Left = 455, Top = y, Width = 300, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10), BackColor = ZenlanixColors.BLUE_DARK, ForeColor = ZenlanixColors.OFF_WHITE };

            btnComparar = Btn("🔍 Comparar", 760, y, 120, 28, ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
            btnComparar.Enabled = false;
            btnSeleccionarImagen = Btn("🖼 Imagen", 886, y, 95, 28, ZenlanixColors.BLUE_LIGHT, ZenlanixColors.WHITE);
            btnCompararImagen = Btn("Comparar Img", 986, y, 115, 28, ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
            btnCompararImagen.Enabled = false;
            // Clear and PLC sit on the radio-button row (y - 32), aligned from the client width:
            // PLC is 70 wide with an 8-pixel margin, and Clear is 65 wide, 5 pixels to its left.
            btnLimpiarImagen = Btn("Clear", ClientSize.Width - 8 - 70 - 5 - 65, y - 32, 65, 28, ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            btnLimpiarImagen.Enabled = false;
            btnConectarPLC = Btn("🔌 PLC", ClientSize.Width - 8 - 70, y - 32, 70, 28, ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            // Shares the selector row with the color buttons; CambiarModo shows one set at a time.
            btnTomarFoto = Btn("📸 Tomar Foto y Contar", 770, y, 220, 28, Color.FromArgb(0, 120, 215), Color.White);
            btnTomarFoto.Visible = false;

            y += 36;
            pbCam = new PictureBox { Left = 8, Top = y, Width = 640, Height = 480, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black, BorderStyle = BorderStyle.FixedSingle };
            // The right panel starts right of the 640-pixel preview placed at x 8, and reaches to
            // 8 pixels from the right edge.
            int rx = 656, rw = ClientSize.Width - rx - 8;
            lblModelo = Lbl("Modelo: —", rx, y, rw, 22, true, ZenlanixColors.WHITE);
            lblRoi = Lbl("ROI: sin definir", rx, y + 26, rw, 20, false, ZenlanixColors.CYAN);
            lblColorEsp = Lbl("Color esperado: —", rx, y + 52, rw, 40, false, ZenlanixColors.CYAN);
            lblPLC = Lbl("PLC: Desconectado", rx, y + 280, rw, 20, false, Color.Gray);
            lblCiclo = Lbl("Ciclo: Esperando...", rx, y + 300, rw, 20, false, ZenlanixColors.CYAN);
            // The counting labels overlap the color labels' area; CambiarModo keeps only one group
            // visible.
            lblConteoResultado = new Label { Left = rx, Top = y + 52, Width = rw, Height = 50, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = ZenlanixColors.WHITE, BackColor = Color.Transparent, Text = "", Visible = false };
            lblConteoDetalle = new Label { Left = rx, Top = y + 106, Width = rw, Height = 60, Font = new Font("Segoe UI", 10), ForeColor = ZenlanixColors.OFF_WHITE, BackColor = Color.Transparent, Text = "", Visible = false };
            lblResultado = new Label { Left = rx, Top = y + 96, Width = rw, Height = 60, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = ZenlanixColors.WHITE, BackColor = Color.Transparent, Text = "—" };
            // Square: its height equals the panel width.
            pbResultado = new PictureBox { Left = rx, Top = y + 170, Width = rw, Height = rw, SizeMode = PictureBoxSizeMode.Zoom, BackColor = ZenlanixColors.BLUE_MID, BorderStyle = BorderStyle.FixedSingle };

            Controls.AddRange(new Control[] {
                rbVisionColor, rbConteoPiezas, lbCam, cmbCamaras, lbMod, cmbModelos,
                btnComparar, btnSeleccionarImagen, btnCompararImagen, btnLimpiarImagen, btnConectarPLC, btnTomarFoto,
                pbCam, lblModelo, lblRoi, lblColorEsp, lblPLC, lblCiclo, lblConteoResultado, lblConteoDetalle, lblResultado, pbResultado
            });
            // Raises each control above anything the base form may place, in list order.
            foreach (Control c in Controls) c.BringToFront();

            cmbCamaras.SelectedIndexChanged += CmbCamaras_Changed;
            cmbModelos.SelectedIndexChanged += CmbModelos_Changed;
            btnComparar.Click += BtnComparar_Click;
            btnSeleccionarImagen.Click += BtnSeleccionarImagen_Click;
            btnCompararImagen.Click += BtnCompararImagen_Click;
            btnLimpiarImagen.Click += BtnLimpiarImagen_Click;
            btnConectarPLC.Click += BtnConectarPLC_Click;
            btnTomarFoto.Click += BtnTomarFoto_Click;
        }

        /// <summary>
        /// Shows the controls of the chosen mode, hides the other mode's, and clears the shared
        /// result image.
        /// </summary>
        private void CambiarModo()
        {
            _modoConteo = rbConteoPiezas.Checked;
            btnComparar.Visible = !_modoConteo;
            btnSeleccionarImagen.Visible = !_modoConteo;
            btnCompararImagen.Visible = !_modoConteo;
            btnLimpiarImagen.Visible = !_modoConteo;
            btnConectarPLC.Visible = !_modoConteo;
            lblColorEsp.Visible = !_modoConteo;
            lblPLC.Visible = !_modoConteo;
            lblCiclo.Visible = !_modoConteo;
            lblResultado.Visible = !_modoConteo;
            btnTomarFoto.Visible = _modoConteo;
            lblConteoResultado.Visible = _modoConteo;
            lblConteoDetalle.Visible = _modoConteo;

            // The image is detached before disposal, so the picture box never paints a disposed
            // bitmap.
            var imgAnterior = pbResultado.Image;
            pbResultado.Image = null;
            imgAnterior?.Dispose();

            if (_modoConteo)
            {
                lblConteoResultado.Text = "";
                lblConteoDetalle.Text = "Selecciona modelo y presiona 📸";
                // Counting needs an ROI, so the button stays disabled while _roiW is 0.
                btnTomarFoto.Enabled = _roiW > 0;
            }
            else
            {
                lblResultado.Text = "—"; lblResultado.ForeColor = ZenlanixColors.WHITE;
            }
        }

        private void FrmVisionProduccion_Load(object sender, EventArgs e)
        {
            // Models load before cameras start. No frame exists yet, so a model picked now looks
            // up its ROI at size 0x0, and MostrarFrame repeats the lookup once real frames arrive.
            CargarModelos();
            DetectarCamaras();
        }

        /// <summary>
        /// Fills the model combo from the local SQLite table ModeloEstacion at Program.dbPath. A
        /// failure shows a message and leaves the combo empty.
        /// </summary>
        private void CargarModelos()
        {
            try
            {
                string conn = "Data Source=" + Program.dbPath + ";Version=3;";
                using (var connection = new System.Data.SQLite.SQLiteConnection(conn))
                {
                    connection.Open();
                    using (var da = new System.Data.SQLite.SQLiteDataAdapter("SELECT modelo, modeloCliente FROM ModeloEstacion ORDER BY modelo", connection))
                    {
                        var dt = new DataTable();
                        da.Fill(dt);
                        cmbModelos.DisplayMember = "modelo";
                        cmbModelos.ValueMember = "modelo";
                        cmbModelos.DataSource = dt;
                        // Clears the selection so no model starts active; CmbModelos_Changed
                        // ignores index -1.
                        cmbModelos.SelectedIndex = -1;
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("Error cargando modelos:\n" + ex.Message); }
        }

        /// <summary>
        /// Makes the selected model active, loads its ROI, colors and sub-ROIs, and updates the
        /// counting button for the new ROI.
        /// </summary>
        private void CmbModelos_Changed(object sender, EventArgs e)
        {
            if (cmbModelos.SelectedIndex < 0) return;
            _modeloActual = (cmbModelos.SelectedValue?.ToString() ?? "");
            lblModelo.Text = "Modelo: " + _modeloActual;
            CargarDatosModelo(_modeloActual);
            CargarSubRois(_modeloActual);
            if (_modoConteo) btnTomarFoto.Enabled = _roiW > 0;
        }

        /// <summary>
        /// Resets the ROI and colors, then loads the ROI for the current frame size and the
        /// expected colors from MySQL. Any non-blank profile values then override the colors: the
        /// calibrated value first, then the expected value.
        /// </summary>
        private void CargarDatosModelo(string modelo)
        {
            _roiX = _roiY = _roiW = _roiH = 0;
            _colorLetrasEsp = _colorPiezaEsp = "";

            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    int frameWidth;
                    int frameHeight;
                    // Reads 0x0 when no frame exists yet. The recorded size then differs from the
                    // first real frame, which makes MostrarFrame repeat the lookup.
                    ObtenerResolucionFrameActual(out frameWidth, out frameHeight);
                    CargarRoiPorResolucion(modelo, frameWidth, frameHeight);

                    // Color desde MySQL
                    using (var cmd = new MySqlCommand("SELECT color FROM Modelo WHERE NombreModelo = @np LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@np", modelo);
                        using (var r = cmd.ExecuteReader())
                        {
                            // A missing row or a NULL color leaves both expected colors empty.
                            if (r.Read() && !r.IsDBNull(0))
                            {
                                string col = r.GetString(0);
                                // The expected form is "L:<letters>/P:<piece>". For example
                                // "L:Rojo/P:Negro" gives letters "Rojo" and piece "Negro". Any
                                // other count of '/' parts leaves both colors empty.
                                string[] p = col.Split('/');
                                if (p.Length == 2)
                                {
                                    _colorLetrasEsp = p[0].Replace("L:", "").Trim();
                                    _colorPiezaEsp = p[1].Replace("P:", "").Trim();
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Applied even when the database step failed. The profile alone can then supply both
            // colors, though the ROI stays 0 if the lookup threw.
            var colorProfile = VisionModelProfileStore.Get(modelo);
            if (colorProfile != null)
            {
                if (!string.IsNullOrWhiteSpace(colorProfile.ColorLetrasCalibrado))
                    _colorLetrasEsp = colorProfile.ColorLetrasCalibrado;
                else if (!string.IsNullOrWhiteSpace(colorProfile.ColorLetrasEsperado))
                    _colorLetrasEsp = colorProfile.ColorLetrasEsperado;

                if (!string.IsNullOrWhiteSpace(colorProfile.ColorPiezaCalibrado))
                    _colorPiezaEsp = colorProfile.ColorPiezaCalibrado;
                else if (!string.IsNullOrWhiteSpace(colorProfile.ColorPiezaEsperado))
                    _colorPiezaEsp = colorProfile.ColorPiezaEsperado;
            }

            // Actualizar displays
            lblRoi.Text = _roiW > 0
                ? string.Format("ROI: X={0} Y={1} W={2} H={3}", _roiX, _roiY, _roiW, _roiH)
                : "ROI: sin definir";
            lblColorEsp.Text = "Color esperado — Letras: " + _colorLetrasEsp +
                               "  Pieza: " + _colorPiezaEsp;
            // Comparing needs an ROI and a letter color. An empty piece color does not block it.
            btnComparar.Enabled = _roiW > 0 &&
                                  !string.IsNullOrEmpty(_colorLetrasEsp);
            lblResultado.Text = "—";
            lblResultado.ForeColor = ZenlanixColors.WHITE;
            pbResultado.Image = null;
        }

        private void CargarSubRois(string modelo)
        {
            // A failed load leaves the list empty, and analysis then runs without sub-ROIs. A new
            // list is filled and then assigned, so an analysis still running on the PLC or
            // Comparar thread keeps iterating the list it was given.
            var subRois = new List<Rectangle>();
            try
            {
                int frameWidth;
                int frameHeight;
                ObtenerResolucionFrameActual(out frameWidth, out frameHeight);
                // Load picks the stored set for this resolution; only its SubRois part is used
                // here.
                var subRoisLoaded = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
                subRois.AddRange(subRoisLoaded.SubRois);
            }
            catch { }
            _subRois = subRois;
        }

        /// <summary>
        /// Reads under _frameLock because MostrarFrame replaces and disposes the frame. Without a
        /// frame both values are 0.
        /// </summary>
        private void ObtenerResolucionFrameActual(out int width, out int height)
        {
            lock (_frameLock)
            {
                width = _frameActual != null ? _frameActual.Width : 0;
                height = _frameActual != null ? _frameActual.Height : 0;
            }
        }

        /// <summary>
        /// Records the size used before the lookup, so MostrarFrame reloads only when a frame's
        /// size differs. When no ROI is stored for the model at this size, all four values are 0.
        /// </summary>
        private void CargarRoiPorResolucion(string modelo, int frameWidth, int frameHeight)
        {
            _lastRoiLookupFrameW = frameWidth;
            _lastRoiLookupFrameH = frameHeight;

            var roi = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
            if (roi.Found)
            {
                _roiX = roi.Roi.X;
                _roiY = roi.Roi.Y;
                _roiW = roi.Roi.Width;
                _roiH = roi.Roi.Height;
            }
            else
            {
                _roiX = _roiY = _roiW = _roiH = 0;
            }
        }

        // ===== CAMARAS (USB=DirectShow, MJPEG=WebSocket) =====
        private void DetectarCamaras()
        {
            // Reset in finally, so an enumeration error cannot leave camera changes ignored for
            // good.
            _cargandoComboCamaras = true;
            try
            {
                // Enumerated on each call, so the combo matches the devices present now.
                _camarasUsb = DirectShowFrameSource.EnumerateDevices();
                cmbCamaras.Items.Clear();

                // In MJPEG mode the combo shows one fixed entry and is disabled, since the stream
                // URL comes from program settings and not from the combo.
                string st = Program.NormalizeVisionSourceType(Program.visionSourceType);
                if (st == "MJPEG")
                {
                    string e = string.IsNullOrWhiteSpace(Program.visionStreamUrl) ? "RTSP sin URL" : "MJPEG WebSocket";
                    cmbCamaras.Items.Add(e);
                    cmbCamaras.SelectedIndex = 0;
                    cmbCamaras.Enabled = false;
                }
                else
                {
                    // With no USB device, CrearAjustesCamaraActuales returns null, so
                    // IniciarCamaraActual starts nothing.
                    if (_camarasUsb.Count == 0)
                    {
                        cmbCamaras.Items.Add("Sin camaras USB");
                        cmbCamaras.SelectedIndex = 0;
                        cmbCamaras.Enabled = false;
                    }
                    else
                    {
                        foreach (VisionUsbCameraInfo x in _camarasUsb)
                            cmbCamaras.Items.Add(x.Name);

                        // Prefers the saved device, matched by moniker without regard to case;
                        // when it is absent, the first device is used.
                        int preferred = _camarasUsb.FindIndex(
                            c => string.Equals(c.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));
                        if (preferred < 0)
                            preferred = 0;
                        cmbCamaras.SelectedIndex = preferred;
                        cmbCamaras.Enabled = true;
                    }
                }
            }
            finally
            {
                _cargandoComboCamaras = false;
            }

            // Runs after the flag is cleared; the handler was silenced during filling, so this is
            // the only start.
            IniciarCamaraActual();
        }

        private void CmbCamaras_Changed(object sender, EventArgs e)
        {
            if (_cargandoComboCamaras)
                return;
            // A user pick restarts the source with the newly selected device.
            IniciarCamaraActual();
        }

        /// <summary>
        /// Libera la fuente actual en un hilo aparte para no bloquear la UI.
        /// </summary>
        private void DetenerCamara(Action onDone = null)
        {
            // The source is detached under the lock first, so no other code sees it while it is
            // released.
            IVisionFrameSource vieja;
            lock (_camaraLock)
            {
                vieja = _camara;
                _camara = null;
            }

            // With nothing to stop, onDone runs at once on the caller's thread; otherwise it runs
            // on the worker thread after disposal, even if disposal threw.
            if (vieja == null)
            {
                onDone?.Invoke();
                return;
            }

            new Thread(() =>
            {
                try
                {
                    try
                    {
                        // Handlers are removed before Dispose, so frames or errors raised during
                        // shutdown do not reach the form.
                        vieja.FrameReceived -= Camara_NewFrame;
                        vieja.SourceError -= Camara_SourceError;
                        vieja.Dispose();
                    }
                    catch { }
                }
                finally
                {
                    onDone?.Invoke();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called on the source's thread and takes ownership of frame: it is either disposed here
        /// or handed to the pending slot.
        /// </summary>
        private void Camara_NewFrame(Bitmap frame)
        {
            // Frames that arrive during or after closing are dropped; BeginInvoke needs a live
            // window handle.
            if (pbCam == null || pbCam.IsDisposed || !IsHandleCreated || IsDisposed)
            {
                frame.Dispose();
                return;
            }

            if (_usarImagenPrueba)
            {
                frame.Dispose();
                return;
            }

            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = frame;
            }

            // Exchange returns the old value, so only the change from 0 to 1 posts work. If three
            // frames arrive before the UI runs, the first posts RenderPendingFrame, the next two
            // replace the pending frame, and only the third is drawn.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            {
                BeginInvoke(new Action(RenderPendingFrame));
            }
        }

        /// <summary>
        /// Usa BeginInvoke, no Invoke, para no bloquear al cerrar o apagar la cámara.
        /// </summary>
        private void Camara_SourceError(string message)
        {
            _cameraFaultActive = true;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    lblResultado.Text = "\u26a0 Sin se\u00f1al de c\u00e1mara";
                    lblResultado.ForeColor = ZenlanixColors.RED_ALERT;
                    if (_modoConteo)
                    {
                        lblConteoResultado.Text = "\u26a0 Sin se\u00f1al de c\u00e1mara";
                        lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                    }
                }));
            }
            catch { }
        }

        /// <summary>Detiene la fuente actual en un hilo aparte y luego crea la nueva fuera del hilo de la UI.</summary>
        private void IniciarCamaraActual()
        {
            // Null in USB mode with no devices. Nothing is then stopped or started, and the
            // current source keeps running.
            var settings = CrearAjustesCamaraActuales();
            if (settings == null)
                return;

            int gen;
            lock (_camaraLock)
            {
                // The generation is taken before the old source stops, so a later call that
                // happens while this one is still starting makes this start stale.
                gen = ++_camaraGeneracion;
            }

            DetenerCamara(() =>
            {
                try
                {
                    IVisionFrameSource nueva = VisionFrameSourceFactory.Create(settings);
                    // Handlers are attached before Start, so the first frame and any startup error
                    // are not missed.
                    nueva.FrameReceived += Camara_NewFrame;
                    nueva.SourceError += Camara_SourceError;
                    nueva.Start();
                    bool vigente;
                    lock (_camaraLock)
                    {
                        // The check and the store share one lock with the counter, so a newer
                        // request cannot slip in between them.
                        vigente = gen == _camaraGeneracion;
                        if (vigente)
                            _camara = nueva;
                    }
                    if (!vigente)
                    {
                        // A newer selection was made meanwhile; this source is released.
                        try
                        {
                            nueva.FrameReceived -= Camara_NewFrame;
                            nueva.SourceError -= Camara_SourceError;
                            nueva.Dispose();
                        }
                        catch { }
                        return;
                    }
                    // A successful start clears the fault state; the warning label stays until the
                    // next frame is drawn.
                    _cameraFaultActive = false;
                }
                catch (Exception ex)
                {
                    Camara_SourceError(ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds settings for the configured source. MJPEG ignores the combo. For USB an
        /// out-of-range index falls back to device 0, and that index is also passed as
        /// FallbackCameraIndex.
        /// </summary>
        private VisionSourceSettings CrearAjustesCamaraActuales()
        {
            string st = Program.NormalizeVisionSourceType(Program.visionSourceType);
            if (st == "MJPEG")
            {
                return new VisionSourceSettings
                {
                    SourceType = "MJPEG",
                    StreamUrl = Program.visionStreamUrl
                };
            }

            if (_camarasUsb == null || _camarasUsb.Count == 0)
                return null;

            int idx = cmbCamaras.SelectedIndex;
            if (idx < 0 || idx >= _camarasUsb.Count)
                idx = 0;
            VisionUsbCameraInfo c = _camarasUsb[idx];
            return new VisionSourceSettings
            {
                SourceType = "USB",
                UsbMoniker = c.MonikerString,
                UsbName = c.Name,
                FallbackCameraIndex = idx
            };
        }

        /// <summary>
        /// Runs on the UI thread and takes ownership of frame as the new _frameActual. It draws the
        /// frame, fitted to the picture box, plus the ROI and sub-ROIs into a new bitmap of the
        /// box's size, then swaps it in.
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

                lock (_frameLock)
                {
                    // The old frame is disposed under the same lock that every capture holds while
                    // cloning, so no capture reads a disposed bitmap.
                    _frameActual?.Dispose();
                    _frameActual = frame;
                }

                // The ROI reloads only on a size change. A lookup done at 0x0 before the first
                // frame differs from a first 1280x720 frame, so the ROI reloads once and later
                // same-size frames skip this.
                if (!string.IsNullOrWhiteSpace(_modeloActual) &&
                    (frame.Width != _lastRoiLookupFrameW || frame.Height != _lastRoiLookupFrameH))
                {
                    CargarRoiPorResolucion(_modeloActual, frame.Width, frame.Height);
                    CargarSubRois(_modeloActual);
                    lblRoi.Text = _roiW > 0
                        ? string.Format("ROI: X={0} Y={1} W={2} H={3}", _roiX, _roiY, _roiW, _roiH)
                        : "ROI: sin definir";
                    btnComparar.Enabled = _roiW > 0 && !string.IsNullOrEmpty(_colorLetrasEsp);
                }

                // The first good frame after a fault clears the warning, in whichever mode is
                // active.
                if (_cameraFaultActive)
                {
                    _cameraFaultActive = false;
                    if (_modoConteo)
                    {
                        lblConteoResultado.Text = "";
                        lblConteoDetalle.Text = "Selecciona modelo y presiona 📸";
                    }
                    else
                    {
                        lblResultado.Text = "—";
                        lblResultado.ForeColor = ZenlanixColors.WHITE;
                    }
                }

                // The box-sized image is drawn here, not left to the control's Zoom scaling, so
                // the overlay coordinates match the letterboxed frame.
                var dst = new Bitmap(pbCam.Width, pbCam.Height);
                using (var g = Graphics.FromImage(dst))
                {
                    g.Clear(Color.Black);
                    Rectangle destRect = ObtenerRectZoom(pbCam, frame);
                    g.DrawImage(frame, destRect);

                    if (_roiW > 0)
                    {
                        // Example: a 1280x720 frame in a 640x480 box fits as 640x360 at y 60, so
                        // sx = sy = 0.5. An ROI of X 200, Y 100, W 400, H 300 is then drawn at
                        // (100, 110) with size 200x150.
                        float sx = (float)destRect.Width / frame.Width;
                        float sy = (float)destRect.Height / frame.Height;
                        Rectangle mostrarRoi = new Rectangle(
                            destRect.X + (int)(_roiX * sx), destRect.Y + (int)(_roiY * sy),
                            (int)(_roiW * sx), (int)(_roiH * sy));
                        using (var pen = new Pen(ZenlanixColors.GREEN_OK, 3))
                            g.DrawRectangle(pen, mostrarRoi);
                        // Sub-ROIs use the same scale, offset from the drawn ROI corner.
                        foreach (var sub in _subRois)
                        {
                            Rectangle subMostrar = new Rectangle(
                                mostrarRoi.X + (int)(sub.X * sx), mostrarRoi.Y + (int)(sub.Y * sy),
                                (int)(sub.Width * sx), (int)(sub.Height * sy));
                            using (var pen = new Pen(ZenlanixColors.CYAN, 2))
                                g.DrawRectangle(pen, subMostrar);
                        }
                    }
                }
                // The new image is set before the old one is disposed, so the control never holds
                // a disposed image.
                Image prev = pbCam.Image;
                pbCam.Image = dst;
                prev?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread and draws pending frames until the slot is empty. Each frame taken
        /// passes to MostrarFrame, which owns it from then on.
        /// </summary>
        private void RenderPendingFrame()
        {
            try
            {
                while (true)
                {
                    Bitmap next = null;
                    lock (_uiFrameLock)
                    {
                        next = _pendingUiFrame;
                        _pendingUiFrame = null;
                    }

                    if (next == null)
                        break;

                    MostrarFrame(next);
                }
            }
            finally
            {
                // The flag is cleared before the slot is checked again. A frame that arrived after
                // the last take, while the flag was still 1, posted nothing, so it is reposted
                // here and not left waiting for the next frame.
                Interlocked.Exchange(ref _renderQueued, 0);
                bool more;
                lock (_uiFrameLock)
                {
                    more = _pendingUiFrame != null;
                }
                if (more && Interlocked.Exchange(ref _renderQueued, 1) == 0 &&
                    IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new Action(RenderPendingFrame));
                }
            }
        }

        /// <summary>
        /// Fits bmp inside pb while keeping its aspect ratio and centring it. A portrait 480x640
        /// frame in a 640x480 box has ratio 0.75, below 1.333, so it gets height 480, width 360 and
        /// x offset 140.
        /// </summary>
        private Rectangle ObtenerRectZoom(PictureBox pb, Bitmap bmp)
        {
            float iar = (float)bmp.Width / bmp.Height;
            float par = (float)pb.Width / pb.Height;
            int w, h, x = 0, y = 0;
            if (iar > par) { w = pb.Width; h = (int)(pb.Width / iar); y = (pb.Height - h) / 2; }
            else { h = pb.Height; w = (int)(pb.Height * iar); x = (pb.Width - w) / 2; }
            return new Rectangle(x, y, w, h);
        }

        // ===== PLC =====
        private void BtnConectarPLC_Click(object sender, EventArgs e)
        {
            // Clearing the flag ends PlcLoop within about one 100 ms sleep, though a vision cycle
            // already running finishes first.
            if (_plcRunning)
            {
                _plcRunning = false;
                _plcClient.Disconnect();
                btnConectarPLC.Text = "🔌 PLC";
                btnConectarPLC.BackColor = ZenlanixColors.BLUE_MID;
                lblPLC.Text = "PLC: Desconectado";
                lblPLC.ForeColor = Color.Gray;
            }
            else if (_plcThread != null && _plcThread.IsAlive)
            {
                // The previous loop has not finished yet.
                lblPLC.Text = "PLC: Deteniendo...";
                lblPLC.ForeColor = Color.Gray;
            }
            else
            {
                // Sharp7 ConnectTo takes address, rack and slot and returns 0 on success; any
                // other code is shown in the label.
                int r = _plcClient.ConnectTo("192.168.10.10", 0, 1);
                if (r == 0)
                {
                    btnConectarPLC.Text = "🔌 OFF";
                    btnConectarPLC.BackColor = ZenlanixColors.GREEN_OK;
                    lblPLC.Text = "PLC: Conectado";
                    lblPLC.ForeColor = ZenlanixColors.GREEN_OK;
                    _plcRunning = true;
                    _plcThread = new Thread(PlcLoop) { IsBackground = true };
                    _plcThread.Start();
                }
                else
                {
                    lblPLC.Text = string.Format("PLC: Error ({0})", r);
                    lblPLC.ForeColor = ZenlanixColors.RED_ALERT;
                }
            }
        }

        /// <summary>
        /// Polls about every 100 ms on a background thread. A rising edge on M20.0 runs one vision
        /// cycle, and M2.0 then releases the wait for the next one.
        /// </summary>
        private void PlcLoop()
        {
            byte[] buffer = new byte[1];
            while (_plcRunning)
            {
                try
                {
                    bool m20 = false;
                    // M20.0 is bit 0 of merker byte 20. A failed read counts as false, which also
                    // resets the edge state.
                    if (_plcClient.ReadArea(S7Area.MK, 0, 20, 1, S7WordLength.Byte, buffer) == 0)
                        m20 = S7.GetBitAt(buffer, 0, 0);

                    // Flanco de subida M20.0
                    if (m20 && !_m20Anterior && !_esperandoM2)
                    {
                        // Invoke blocks until the label is updated; if the form is closing it
                        // throws, and the catch below reports it.
                        this.Invoke(new Action(() => {
                            lblCiclo.Text = "🔵 M20.0 detectado — analizando...";
                            lblCiclo.ForeColor = ZenlanixColors.CYAN;
                        }));
                        // The whole cycle runs synchronously on this thread, so polling pauses
                        // during capture and analysis.
                        EjecutarCicloVision();
                    }
                    // Kept after each poll, so a bit held true starts only one cycle.
                    _m20Anterior = m20;

                    // Esperando M2.0 de liberacion
                    if (_esperandoM2)
                    {
                        bool m2 = false;
                        // M2.0 is bit 0 of merker byte 2 and is read only while waiting. Seeing it
                        // set lets the next M20.0 rising edge start a cycle.
                        if (_plcClient.ReadArea(S7Area.MK, 0, 2, 1, S7WordLength.Byte, buffer) == 0)
                            m2 = S7.GetBitAt(buffer, 0, 0);
                        if (m2)
                        {
                            _esperandoM2 = false;
                            this.Invoke(new Action(() => {
                                lblCiclo.Text = "✅ M2.0 recibido — ciclo completo";
                                lblCiclo.ForeColor = ZenlanixColors.GREEN_OK;
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        this.Invoke(new Action(() => {
                            lblPLC.Text = "PLC Error: " + ex.Message;
                            lblPLC.ForeColor = ZenlanixColors.RED_ALERT;
                        }));
                    }
                    catch { }
                }
                // Each pass sleeps, including after errors, so a failing PLC is not polled in a
                // tight loop.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Captures several frames as PNG bytes on the UI thread, 200 ms apart: 2 for MJPEG and 4
        /// otherwise. It analyzes them here, writes the verdict to the PLC, then shows the result.
        /// </summary>
        private void EjecutarCicloVision()
        {
            List<byte[]> fotos = new List<byte[]>();
            int capturas = Program.NormalizeVisionSourceType(Program.visionSourceType) == "MJPEG" ? 2 : 4;
            for (int i = 0; i < capturas; i++)
            {
                if (i > 0) Thread.Sleep(200);
                byte[] fotoBytes = null;
                this.Invoke(new Action(() => {
                    // A missing frame skips this capture. If every capture is skipped, the list
                    // stays empty.
                    if (_frameActual == null) return;
                    lock (_frameLock)
                    {
                        using (var clone = new Bitmap(_frameActual))
                        using (var ms = new MemoryStream())
                        {
                            clone.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            fotoBytes = ms.ToArray();
                        }
                    }
                }));
                if (fotoBytes != null) fotos.Add(fotoBytes);
            }

            // Returns without writing a verdict or setting the wait, so the next M20.0 rising edge
            // can try again.
            if (fotos.Count == 0 || _roiW <= 0) return;

            // Analizar color
            var r = QualaZaProduccion.Analizar(
                fotos, _modeloActual, _colorLetrasEsp, _colorPiezaEsp,
                _roiX, _roiY, _roiW, _roiH, _subRois.Count > 0 ? _subRois : null);

            bool juicio = r.OK;
            // The verdict is written before the wait flag is set, so the PLC has the bit before
            // M2.0 is awaited.
            EscribirM20_1(juicio);
            _esperandoM2 = true;

            this.Invoke(new Action(() => {
                MostrarResultadoColor(r);
                lblCiclo.Text = juicio ? "✅ OK enviado al PLC — esperando M2.0..." : "❌ NG enviado al PLC — esperando M2.0...";
                lblCiclo.ForeColor = juicio ? ZenlanixColors.GREEN_OK : ZenlanixColors.RED_ALERT;
            }));
        }

        /// <summary>
        /// Reads merker byte 20, changes bit 1 (M20.1) and writes the byte back, so the other bits,
        /// M20.0 included, keep the values just read. Read and write errors are swallowed.
        /// </summary>
        private void EscribirM20_1(bool valor)
        {
            try
            {
                byte[] buffer = new byte[1];
                _plcClient.ReadArea(S7Area.MK, 0, 20, 1, S7WordLength.Byte, buffer);
                S7.SetBitAt(buffer, 0, 1, valor);
                _plcClient.WriteArea(S7Area.MK, 0, 20, 1, S7WordLength.Byte, buffer);
            }
            catch { }
        }

        /// <summary>
        /// Loads an image file as the test frame. _usarImagenPrueba is set first so live frames
        /// stop replacing it. A second copy goes to MostrarFrame, which stores it as _frameActual,
        /// so Comparar uses the test image too.
        /// </summary>
        private void BtnSeleccionarImagen_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Selecciona imagen para comparar";
                dlg.Filter = "Imagenes|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Todos los archivos|*.*";
                dlg.Multiselect = false;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    using (var src = new Bitmap(dlg.FileName))
                    {
                        _usarImagenPrueba = true;
                        _imagenPrueba?.Dispose();
                        // The kept copy is used by Comparar Img; src is disposed when the using
                        // block ends.
                        _imagenPrueba = (Bitmap)src.Clone();
                        MostrarFrame((Bitmap)_imagenPrueba.Clone());
                    }
                    lblResultado.Text = "Imagen cargada para prueba";
                    lblResultado.ForeColor = ZenlanixColors.CYAN;
                    btnLimpiarImagen.Enabled = true;
                    // Both compare buttons need an ROI and a non-blank letter color.
                    btnCompararImagen.Enabled = _roiW > 0 && !string.IsNullOrWhiteSpace(_colorLetrasEsp);
                    btnComparar.Enabled = _roiW > 0 && !string.IsNullOrWhiteSpace(_colorLetrasEsp);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo cargar la imagen:\n" + ex.Message, "Imagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Live frames resume with the next frame from the source; until then _frameActual still
        /// holds the test image.
        /// </summary>
        private void BtnLimpiarImagen_Click(object sender, EventArgs e)
        {
            _usarImagenPrueba = false;
            _imagenPrueba?.Dispose();
            _imagenPrueba = null;
            btnCompararImagen.Enabled = false;
            btnLimpiarImagen.Enabled = false;
            lblResultado.Text = "Imagen de prueba limpia";
            lblResultado.ForeColor = ZenlanixColors.CYAN;
        }

        /// <summary>
        /// Compares the loaded test image once. The ROI and sub-ROIs are reloaded for the image's
        /// resolution; if the ROI misses the image entirely, the whole image is used instead.
        /// </summary>
        private void BtnCompararImagen_Click(object sender, EventArgs e)
        {
            if (_imagenPrueba == null)
            {
                MessageBox.Show("Primero carga una imagen.", "Imagen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_roiW <= 0)
            {
                MessageBox.Show("Sin ROI definido para este modelo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnCompararImagen.Enabled = false;
            lblResultado.Text = "⏳ Comparando imagen cargada...";
            lblResultado.ForeColor = ZenlanixColors.CYAN;

            // Also replaces the form's ROI fields, so the live overlay shows this resolution's ROI
            // until a frame of another size reloads it.
            CargarRoiPorResolucion(_modeloActual, _imagenPrueba.Width, _imagenPrueba.Height);
            VisionRoiLoadResult subRoisLoaded = VisionRoiStore.Load(_modeloActual, _imagenPrueba.Width, _imagenPrueba.Height);
            _subRois = subRoisLoaded.SubRois;

            // Copies are made on the UI thread before the worker starts, so later changes to the
            // fields do not change this analysis.
            int roiX = _roiX;
            int roiY = _roiY;
            int roiW = _roiW;
            int roiH = _roiH;
            List<Rectangle> subRoisAnalisis = _subRois.Count > 0 ? _subRois : null;
            Rectangle analysisRoi = new Rectangle(_roiX, _roiY, _roiW, _roiH);
            Rectangle imageRect = new Rectangle(0, 0, _imagenPrueba.Width, _imagenPrueba.Height);
            Rectangle intersection = Rectangle.Intersect(analysisRoi, imageRect);
            // Example: an ROI at X 1500 on a 1280x720 image has an empty intersection, so the
            // analysis uses 0, 0, 1280, 720.
            if (intersection.Width <= 0 || intersection.Height <= 0)
            {
                roiX = 0;
                roiY = 0;
                roiW = _imagenPrueba.Width;
                roiH = _imagenPrueba.Height;
            }

            new Thread(() =>
            {
                byte[] fotoBytes = null;
                // The image is encoded on the UI thread because Limpiar can dispose it there; if
                // it was cleared meanwhile, fotos stays empty.
                this.Invoke(new Action(() =>
                {
                    if (_imagenPrueba == null)
                        return;

                    using (var clone = new Bitmap(_imagenPrueba))
                    using (var ms = new MemoryStream())
                    {
                        clone.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        fotoBytes = ms.ToArray();
                    }
                }));

                var fotos = new List<byte[]>();
                if (fotoBytes != null)
                    fotos.Add(fotoBytes);

                var r = QualaZaProduccion.Analizar(
                    fotos, _modeloActual, _colorLetrasEsp, _colorPiezaEsp,
                    roiX, roiY, roiW, roiH, subRoisAnalisis);

                this.Invoke(new Action(() =>
                {
                    MostrarResultadoColor(r);
                    // Re-enabled only if a test image is still loaded.
                    btnCompararImagen.Enabled = _imagenPrueba != null;
                }));
            }) { IsBackground = true }.Start();
        }

        // ===== COMPARAR COLOR =====
        private void BtnComparar_Click(object sender, EventArgs e)
        {
            // The check reads the field without the lock; the worker below checks each capture
            // again.
            if (_frameActual == null)
            {
                MessageBox.Show("No hay imagen de cámara o prueba. Usa la cámara o el botón Imagen.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_roiW <= 0)
            {
                MessageBox.Show("Sin ROI definido para este modelo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnComparar.Enabled = false;
            bool isMJPEG = Program.NormalizeVisionSourceType(Program.visionSourceType) == "MJPEG";
            // A test image is captured once because it does not change; live sources take 2
            // (MJPEG) or 4 captures.
            int capturas = _usarImagenPrueba ? 1 : (isMJPEG ? 2 : 4);
            lblResultado.Text = _usarImagenPrueba
                ? "⏳ Comparando imagen..."
                : string.Format("⏳ Capturando ({0} imágenes)...", capturas);
            lblResultado.ForeColor = ZenlanixColors.CYAN;

            new Thread(() =>
            {
                try
                {
                    var fotos = new List<byte[]>();
                    for (int i = 0; i < capturas; i++)
                    {
                        if (i > 0) Thread.Sleep(200);
                        byte[] fotoBytes = null;
                        // Each capture clones under _frameLock on the UI thread, so MostrarFrame
                        // cannot dispose the frame mid-copy.
                        this.Invoke(new Action(() =>
                        {
                            if (_frameActual == null) return;
                            lock (_frameLock)
                            {
                                using (var clone = new Bitmap(_frameActual))
                                using (var ms = new MemoryStream())
                                {
                                    clone.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    fotoBytes = ms.ToArray();
                                }
                            }
                        }));
                        if (fotoBytes != null) fotos.Add(fotoBytes);
                        // Invoke blocks until the label is set, so the closure still reads this
                        // iteration's i.
                        this.Invoke(new Action(() =>
                        {
                            lblResultado.Text = _usarImagenPrueba
                                ? "⏳ Comparando imagen..."
                                : string.Format("⏳ Captura {0}/{1}...", i + 1, capturas);
                        }));
                    }

                    // The analysis runs on the worker thread; the result is applied through
                    // Invoke.
                    var r = QualaZaProduccion.Analizar(
                        fotos, _modeloActual, _colorLetrasEsp, _colorPiezaEsp,
                        _roiX, _roiY, _roiW, _roiH, _subRois.Count > 0 ? _subRois : null);

                    this.Invoke(new Action(() => {
                        MostrarResultadoColor(r);
                        btnComparar.Enabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    this.Invoke(new Action(() => {
                        lblResultado.Text = "❌ Error:\n" + ex.Message;
                        lblResultado.ForeColor = ZenlanixColors.RED_ALERT;
                        btnComparar.Enabled = true;
                    }));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Must run on the UI thread. It shows expected against detected colors, the OK or failure
        /// text, and the marked image when one is returned.
        /// </summary>
        private void MostrarResultadoColor(QualaZaProduccion.ResultadoVision r)
        {
            btnComparar.Enabled = true;

            // Color esperado vs detectado
            lblColorEsp.Text =
                "Esperado  — Letras: " + r.ColorLetrasEsperado + "  Pieza: " + r.ColorPiezaEsperado + "\n" +
                "Detectado — Letras: " + r.ColorLetrasDetectado + "  Pieza: " + r.ColorPiezaDetectado;
            // The color line's green or red follows ColorCorrecto alone, while the verdict label
            // follows OK, so the two can differ.
            lblColorEsp.ForeColor = r.ColorCorrecto ? ZenlanixColors.GREEN_OK : ZenlanixColors.RED_ALERT;

            // OK/NG
            if (r.OK)
            {
                lblResultado.Text = "✅  OK";
                lblResultado.ForeColor = ZenlanixColors.GREEN_OK;
            }
            else
            {
                lblResultado.Text = "❌  FALLO\n" + r.MotivoFallo;
                lblResultado.ForeColor = ZenlanixColors.RED_ALERT;
            }

            if (r.ImagenMarcada != null)
            {
                // A GDI+ Bitmap built from a stream needs that stream for its lifetime. A pixel
                // copy is taken before the stream is disposed.
                using (var ms = new System.IO.MemoryStream(r.ImagenMarcada))
                {
                    var bmp = new Bitmap(ms);
                    var prev = pbResultado.Image;
                    pbResultado.Image = new Bitmap(bmp);
                    bmp.Dispose();
                    prev?.Dispose();
                }
            }
        }
        // ===== TOMAR FOTO Y CONTAR =====
        private void BtnTomarFoto_Click(object sender, EventArgs e)
        {
            if (_frameActual == null)
            {
                MessageBox.Show("No hay imagen de cámara.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_roiW <= 0)
            {
                MessageBox.Show("Sin ROI definido para este modelo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnTomarFoto.Enabled = false;
            lblConteoResultado.Text = "⏳ Analizando...";
            lblConteoResultado.ForeColor = ZenlanixColors.CYAN;
            lblConteoDetalle.Text = "";

            new Thread(() =>
            {
                try
                {
                    Bitmap foto = null;
                    this.Invoke(new Action(() =>
                    {
                        // The copy is made on the UI thread under the lock, so the worker owns an
                        // independent bitmap.
                        lock (_frameLock)
                        {
                            if (_frameActual != null)
                                foto = new Bitmap(_frameActual);
                        }
                    }));

                    if (foto == null)
                    {
                        this.Invoke(new Action(() =>
                        {
                            lblConteoResultado.Text = "❌ Sin imagen";
                            lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                            btnTomarFoto.Enabled = true;
                        }));
                        return;
                    }

                    // Clips the ROI to the frame. For example, ROI 1200, 600, 200, 200 on a
                    // 1280x720 frame becomes 1200, 600, 80, 120. An ROI fully outside gives an
                    // empty rectangle.
                    Rectangle roiSafe = Rectangle.Intersect(
                        new Rectangle(_roiX, _roiY, _roiW, _roiH),
                        new Rectangle(0, 0, foto.Width, foto.Height));

                    if (roiSafe.Width <= 0 || roiSafe.Height <= 0)
                    {
                        foto.Dispose();
                        this.Invoke(new Action(() =>
                        {
                            lblConteoResultado.Text = "❌ ROI fuera de imagen";
                            lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                            btnTomarFoto.Enabled = true;
                        }));
                        return;
                    }

                    // Each intermediate image is disposed as soon as the next step has its own
                    // copy.
                    Bitmap recorte = foto.Clone(roiSafe, foto.PixelFormat);
                    foto.Dispose();

                    var mat = OpenCvSharp.Extensions.BitmapConverter.ToMat(recorte);
                    recorte.Dispose();

                    var resultado = _contadorPiezas.Contar(mat);
                    mat.Dispose();

                    Bitmap imgMarcada = null;
                    // An empty Mat is treated like no image, and the previous result image is left
                    // in place.
                    if (resultado.ImagenMarcada != null && !resultado.ImagenMarcada.Empty())
                    {
                        using (var bmpResultado = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(resultado.ImagenMarcada))
                        {
                            // A copy is kept because bmpResultado is disposed when the using block
                            // ends.
                            imgMarcada = new Bitmap(bmpResultado);
                        }
                    }

                    // Capturar valores ANTES del Dispose de resultado
                    int rawCount = resultado.RawCount;
                    int finalCount = resultado.FinalCount;
                    int detCount = resultado.Detections.Count;
                    // Read after Contar, on this worker thread, as the target count.
                    int expected = _contadorPiezas.ExpectedCount;

                    resultado.MaskTarget?.Dispose();
                    resultado.ImagenMarcada?.Dispose();

                    this.Invoke(new Action(() =>
                    {
                        if (imgMarcada != null)
                        {
                            var prev = pbResultado.Image;
                            pbResultado.Image = imgMarcada;
                            prev?.Dispose();
                        }
                        lblConteoResultado.Text = string.Format("🔢  {0} piezas detectadas", finalCount);
                        // Green only when the final count equals the expected count exactly.
                        lblConteoResultado.ForeColor = finalCount == expected
                            ? ZenlanixColors.GREEN_OK
                            : ZenlanixColors.RED_ALERT;
                        lblConteoDetalle.Text = string.Format("Bruto: {0}  |  Final: {1}\n", rawCount, finalCount) +
                            string.Format("Detecciones: {0}  |  Esperado: {1}", detCount, expected);
                        btnTomarFoto.Enabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    try
                    {
                        this.Invoke(new Action(() =>
                        {
                            lblConteoResultado.Text = "❌ Error: " + ex.Message;
                            lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                            btnTomarFoto.Enabled = true;
                        }));
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        // ===== HELPERS UI =====
        private Label Lbl(string text, int x, int y, int w, int h, bool bold = false, Color? fore = null)
        {
            // Default label: Segoe UI 10, regular unless bold is set, and off-white text when no
            // color is given.
            return new Label { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Segoe UI", 10, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = fore ?? ZenlanixColors.OFF_WHITE, BackColor = Color.Transparent };
        }

        private Button Btn(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            // Flat button with a hand cursor, in the given colors and a bold Segoe UI 9 font.
            var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, Font = new Font("Segoe UI", 9, FontStyle.Bold), BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = ZenlanixColors.BLUE_LIGHT;
            return b;
        }

        // ===== CLEANUP =====
        private void FrmVisionProduccion_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops the PLC loop; a disconnect error is ignored so closing goes on.
            _plcRunning = false;
            try { _plcClient.Disconnect(); } catch { }
            // A source still starting sees a newer generation when it finishes and disposes itself.
            lock (_camaraLock)
            {
                _camaraGeneracion++;
            }
            // The remaining images are released after the source stops, so no new frame is stored
            // after cleanup. Each shared image is disposed under its own lock, and the render flag
            // is reset.
            DetenerCamara(() =>
            {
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
                _imagenPrueba?.Dispose();
                _imagenPrueba = null;
                _renderQueued = 0;
            });
        }
    }
}
