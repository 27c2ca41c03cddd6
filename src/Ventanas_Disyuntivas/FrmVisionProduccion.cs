/*
 * Shows a live camera feed with the selected model's ROI drawn on it, and judges a part either by
 * colour and defect analysis or by counting pieces. Frames arrive on the camera source's thread.
 * The newest one is kept under _frameLock with a rising sequence number for captures, and a copy
 * goes to a one-slot queue that the UI thread drains to draw the overlay. Models come from SQLite,
 * expected colours from MySQL or a local profile, and ROI plus sub-ROIs from VisionRoiStore, keyed
 * by frame resolution. A PLC thread polls M20.0, captures several snapshots, writes the verdict to
 * M20.1 and then waits for M2.0 before it accepts a new trigger. Camera changes go through a
 * generation counter so that only the latest requested source is kept running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Data;
using AForge.Video.DirectShow;
using MySql.Data.MySqlClient;
using Sharp7;
using BelreVex.Classes_Modelo_labels;
using BelreVex.UI;
using BelreVex.Vision;

namespace BelreVex.Ventanas_Disyuntivas
{
    public partial class FrmVisionProduccion : BaseScaledForm
    {
        // ── Controles ──
        private ComboBox  cmbCamaras, cmbModelos;
        private PictureBox pbCam, pbResultado;
        private Label     lblModelo, lblRoi, lblResultado;
        private RadioButton rbVisionColor, rbConteoPiezas;
        private Button    btnComparar;
        private Button    btnSeleccionarImagen;
        private Button    btnCompararImagen;
        private Button    btnLimpiarImagen;
        private Label     lblColorEsp;

        // ── PLC ──
        private Thread _plcThread;
        private Button btnConectarPLC;
        private Label  lblPLC;
        private Label  lblCiclo;

        // ── Estado ──
        private List<VisionUsbCameraInfo> _camarasUsb = new List<VisionUsbCameraInfo>();
        /// <summary>
        /// Source currently delivering frames; it is read and swapped only under _camaraLock, and
        /// it is null while stopped or between a stop and the next start.
        /// </summary>
        private IVisionFrameSource _camara;
        private readonly object _camaraLock = new object();
        /// <summary>
        /// Raised for every start request and on closing; a source that finishes starting is kept
        /// only if this value still equals the one taken when its start was requested.
        /// </summary>
        private int _camaraGeneracion = 0;
        /// <summary>
        /// Newest full camera frame, owned by this form and replaced and disposed only under
        /// _frameLock; while a test image is active it keeps the last live frame received before
        /// the image was loaded.
        /// </summary>
        private Bitmap _frameActual;
        private readonly object _frameLock = new object();
        /// <summary>
        /// Incremented with every replacement of _frameActual, so CapturarFrameProductivo can tell
        /// a fresh frame from one it has already encoded.
        /// </summary>
        private long _frameActualSequence = 0;
        /// <summary>
        /// Frames counted in the current FPS window, which starts at _fpsWindowStart in Stopwatch
        /// ticks; both are guarded by _fpsLock.
        /// </summary>
        private int _fpsFramesReceived = 0;
        private readonly object _fpsLock = new object();
        private long _fpsWindowStart = System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Single slot holding the newest copy waiting to be drawn; a copy that was never drawn is
        /// disposed when a newer one replaces it, so the UI draws only the latest frame and no
        /// backlog builds up.
        /// </summary>
        private Bitmap _pendingUiFrame;
        private readonly object _uiFrameLock = new object();
        /// <summary>
        /// 0 or 1, switched with Interlocked, so at most one RenderPendingFrame call is posted to
        /// the UI thread at a time.
        /// </summary>
        private int _renderQueued = 0;
        /// <summary>
        /// True while DetectarCamaras fills the camera combo, so CmbCamaras_Changed ignores those
        /// selections and the camera is started once, at the end.
        /// </summary>
        private bool _cargandoComboCamaras = false;
        /// <summary>
        /// Set by a source error and cleared by a successful start or by the first frame drawn
        /// afterwards, which also resets the warning labels.
        /// </summary>
        private bool _cameraFaultActive = false;
        /// <summary>
        /// Resolution last used to look up the ROI; -1 makes sure the first drawn frame triggers a
        /// lookup whenever a model is selected.
        /// </summary>
        private int _lastRoiLookupFrameW = -1;
        private int _lastRoiLookupFrameH = -1;
        /// <summary>
        /// While true, incoming camera frames are discarded and the live view keeps showing the
        /// loaded test image.
        /// </summary>
        private bool   _usarImagenPrueba = false;
        private Bitmap _imagenPrueba;
        /// <summary>
        /// Per-model profile from VisionColorProfileStore; its non-blank expected colours override
        /// the database ones, and it is passed to every analysis.
        /// </summary>
        private VisionColorProfile _perfilColorLocal;

        /// <summary>
        /// Selected model name; it stays empty until the user picks a model, and MostrarFrame skips
        /// ROI reloads while it is blank.
        /// </summary>
        private string _modeloActual = "";
        /// <summary>
        /// Main ROI in frame pixel coordinates; a width of 0 means no ROI and keeps Comparar and
        /// Tomar Foto unusable.
        /// </summary>
        private int    _roiX, _roiY, _roiW, _roiH;
        /// <summary>
        /// Expected letter and piece colours; Comparar needs the letter colour, while the piece
        /// colour may stay empty.
        /// </summary>
        private string _colorLetrasEsp = "";
        private string _colorPiezaEsp = "";
        /// <summary>
        /// Mirrors rbConteoPiezas.Checked; it decides which result labels the camera-error and
        /// recovery paths update.
        /// </summary>
        private bool _modoConteo = false;
        private Button btnTomarFoto;
        private Label lblConteoResultado;
        private Label lblConteoDetalle;

        // ── PLC ──
        private S7Client  _plcClient = new S7Client();
        /// <summary>
        /// Read by PlcLoop on every pass; clearing it ends the loop after the current iteration and
        /// its 100 ms sleep.
        /// </summary>
        private volatile bool _plcRunning = false;
        /// <summary>
        /// True from the moment a verdict is written until M2.0 is seen; while set, M20.0 edges do
        /// not start a new cycle.
        /// </summary>
        private volatile bool _esperandoM2 = false;
        /// <summary>
        /// M20.0 value from the previous poll, used to act only on a false-to-true edge.
        /// </summary>
        private volatile bool _m20Anterior = false;

        // ── Contador de piezas ──
        private ContadorPiezas _contadorPiezas = new ContadorPiezas();
        /// <summary>
        /// Sub-ROIs with coordinates relative to the main ROI's origin; the list is replaced as a
        /// whole and never changed in place.
        /// </summary>
        private List<System.Drawing.Rectangle> _subRois = new List<System.Drawing.Rectangle>();

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Builds every control before hooking Load, so models and cameras are loaded only once the
        /// form is shown and has a handle for frame callbacks to post to.
        /// </summary>
        public FrmVisionProduccion()
        {
            this.Text            = "Visión — Producción";
            this.Size            = new Size(1100, 700);
            this.StartPosition   = FormStartPosition.CenterScreen;
            this.BackColor       = ZenlanixColors.BLUE_DARK;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox     = false;

            ConstruirUI();
            this.Load         += FrmVisionProduccion_Load;
            this.FormClosing  += FrmVisionProduccion_FormClosing;
        }

        // ═══════════════════════════════════════════════
        // UI
        // ═══════════════════════════════════════════════
        private void ConstruirUI()
        {
            // Top coordinate of the current row; each row moves it down by its height plus a small
            // gap.
            int y = 8;

            // Selector modo
            rbVisionColor = new RadioButton {
                Text="🎨 Visión Color", Left=8, Top=y, Width=160, Height=26,
                Font=new Font("Segoe UI",10,FontStyle.Bold), ForeColor=ZenlanixColors.CYAN,
                BackColor=Color.Transparent, Checked=true
            };
            rbConteoPiezas = new RadioButton {
                Text="🔢 Conteo Piezas", Left=170, Top=y, Width=180, Height=26,
                Font=new Font("Segoe UI",10,FontStyle.Bold), ForeColor=ZenlanixColors.CYAN,
                BackColor=Color.Transparent, Checked=false
            };
            // Changing the selection fires CheckedChanged on both radios, so CambiarModo runs
            // twice; it reads only rbConteoPiezas.Checked and clears an already null image the
            // second time, so both runs leave the same state.
            rbVisionColor.CheckedChanged += (s,e) => CambiarModo();
            rbConteoPiezas.CheckedChanged += (s,e) => CambiarModo();
            y += 32;

            // Cámara
            var lblCam = Lbl("📷 Cámara:", 8, y, 80, 26);
            cmbCamaras = new ComboBox
            {
                Left=90, Top=y, Width=260, Height=28,
                DropDownStyle=ComboBoxStyle.DropDownList,
                Font=new Font("Segoe UI",10),
                BackColor=ZenlanixColors.BLUE_DARK,
                ForeColor=ZenlanixColors.OFF_WHITE,
            };

            // Modelo
            var lblMod = Lbl("📦 Modelo:", 370, y, 80, 26);
            cmbModelos = new ComboBox
            {
                Left=455, Top=y, Width=300, Height=28,
                DropDownStyle=ComboBoxStyle.DropDownList,
                Font=new Font("Segoe UI",10),
                BackColor=ZenlanixColors.BLUE_DARK,
                ForeColor=ZenlanixColors.OFF_WHITE,
            };

            // Starts disabled; CargarDatosModelo and MostrarFrame enable it once a model has an
            // ROI and an expected letter colour.
            btnComparar = Btn("🔍 Comparar", 760, y, 120, 28,
                              ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
            btnComparar.Enabled = false;

            // Loads a file as a test image; Comparar Img stays disabled until an image is loaded
            // and the model has an ROI and letter colour.
            btnSeleccionarImagen = Btn("🖼 Imagen", 886, y, 95, 28,
                                       ZenlanixColors.BLUE_LIGHT, ZenlanixColors.WHITE);
            btnCompararImagen = Btn("Comparar Img", 986, y, 115, 28,
                                    ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
            btnCompararImagen.Enabled = false;
            // Clear and PLC sit on the first row, right of the mode selector: past x=1100 they
            // fell outside the 1100-wide form and the PLC could not be connected.
            btnLimpiarImagen = Btn("Clear", 946, 8, 65, 28,
                                   ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            btnLimpiarImagen.Enabled = false;
            btnConectarPLC = Btn("🔌 PLC", 1016, 8, 70, 28,
                                 ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);

            // Shares the row position of Comparar but is visible only in counting mode, where
            // CambiarModo hides Comparar.
            btnTomarFoto = Btn("📸 Tomar Foto y Contar", 770, y, 220, 28,
                                Color.FromArgb(0, 120, 215), Color.White);
            btnTomarFoto.Visible = false;

            // 36 px below the selector row: the 28 px controls plus an 8 px gap.
            y += 36;

            // Vista en vivo (alineada izquierda)
            pbCam = new PictureBox
            {
                Left=8, Top=y, Width=640, Height=480,
                SizeMode=PictureBoxSizeMode.Zoom,
                BackColor=Color.Black, BorderStyle=BorderStyle.FixedSingle
            };

            // Panel derecho — mismo origen que la vista en vivo
            int colX = 656, colW = ClientSize.Width - colX - 8;
            // The right column starts 8 px after the 640 px view (8 + 640 + 8 = 656) and runs to 8
            // px from the client edge, so its width is ClientSize.Width - 664.
            lblModelo  = Lbl("Modelo: —", colX, y, colW, 22, true, ZenlanixColors.WHITE);
            lblRoi     = Lbl("ROI: sin definir", colX, y+26, colW, 20, false, ZenlanixColors.CYAN);
            // Color esperado ocupa 2 líneas — espacio suficiente
            lblColorEsp = Lbl("Color esperado: —", colX, y+52, colW, 40, false, ZenlanixColors.CYAN);
            lblPLC      = Lbl("PLC: Desconectado", colX, y+280, colW, 20, false, Color.Gray);
            lblCiclo    = Lbl("Ciclo: Esperando...", colX, y+300, colW, 20, false, ZenlanixColors.CYAN);

            // Resultado con imagen marcada (junto a la cámara)
            lblConteoResultado = new Label {
                Left=colX, Top=y+52, Width=colW, Height=50,
                Font=new Font("Segoe UI",18,FontStyle.Bold),
                ForeColor=ZenlanixColors.WHITE, BackColor=Color.Transparent,
                Text = "", Visible=false
            };
            // Counting-mode detail label; it shares the column area with lblResultado, and
            // CambiarModo shows only one of the two sets.
            lblConteoDetalle = new Label {
                Left=colX, Top=y+106, Width=colW, Height=60,
                Font=new Font("Segoe UI",10), ForeColor=ZenlanixColors.OFF_WHITE,
                BackColor=Color.Transparent, Text="", Visible=false
            };
            // Colour-mode verdict; camera errors and the PLC cycle also write here, and
            // CambiarModo hides it in counting mode.
            lblResultado = new Label {
                Left=colX, Top=y+96, Width=colW, Height=60,
                Font=new Font("Segoe UI",16,FontStyle.Bold),
                ForeColor=ZenlanixColors.WHITE, BackColor=Color.Transparent, Text="—"
            };

            // Imagen marcada junto a la cámara (cuadrada, ancho de la columna derecha)
            pbResultado = new PictureBox {
                Left=colX, Top=y+170,
                Width=colW,
                Height=colW,
                SizeMode=PictureBoxSizeMode.Zoom,
                BackColor=ZenlanixColors.BLUE_MID, BorderStyle=BorderStyle.FixedSingle
            };

            // All controls are added together; the loop that follows raises each one, so labels
            // and buttons stay above the camera PictureBox.
            Controls.AddRange(new Control[] {
                rbVisionColor, rbConteoPiezas,
                lblCam, cmbCamaras, lblMod, cmbModelos,
                btnComparar, btnSeleccionarImagen, btnCompararImagen, btnLimpiarImagen, btnConectarPLC, btnTomarFoto,
                pbCam,
                lblModelo, lblRoi, lblColorEsp, lblPLC, lblCiclo,
                lblConteoResultado, lblConteoDetalle, lblResultado, pbResultado
            });

            // Asegurar que todos los controles sean visibles encima del PictureBox de cámara
            foreach (Control c in Controls)
                c.BringToFront();

            // Handlers are attached after construction; CargarModelos still detaches its own while
            // binding, and DetectarCamaras relies on _cargandoComboCamaras.
            cmbCamaras.SelectedIndexChanged += CmbCamaras_Changed;
            cmbModelos.SelectedIndexChanged += CmbModelos_Changed;
            btnComparar.Click               += BtnComparar_Click;
            btnSeleccionarImagen.Click      += BtnSeleccionarImagen_Click;
            btnCompararImagen.Click         += BtnCompararImagen_Click;
            btnLimpiarImagen.Click          += BtnLimpiarImagen_Click;
            btnConectarPLC.Click            += BtnConectarPLC_Click;
            btnTomarFoto.Click              += BtnTomarFoto_Click;
        }

        /// <summary>
        /// Shows only the controls of the active mode; switching also drops the previous marked
        /// result so it is not read as belonging to the other mode.
        /// </summary>
        private void CambiarModo()
        {
            _modoConteo = rbConteoPiezas.Checked;

            // Conteo: ocultar controles innecesarios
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

            // Limpiar imagen de resultado anterior
            var oldImg = pbResultado.Image;
            // The image is detached before it is disposed, so the PictureBox never paints a
            // disposed bitmap.
            pbResultado.Image = null;
            oldImg?.Dispose();

            if (_modoConteo)
            {
                lblConteoResultado.Text = "";
                lblConteoDetalle.Text = "Selecciona modelo y presiona 📸";
                // Counting needs a main ROI, so the photo button follows _roiW just as
                // CmbModelos_Changed sets it.
                btnTomarFoto.Enabled = _roiW > 0;
            }
            else
            {
                lblResultado.Text = "—";
                lblResultado.ForeColor = ZenlanixColors.WHITE;
            }
        }

        /// <summary>
        /// Models are loaded with no selection, then cameras are detected and started; no ROI is
        /// drawn until the user picks a model.
        /// </summary>
        private void FrmVisionProduccion_Load(object sender, EventArgs e)
        {
            CargarModelos();
            DetectarCamaras();
        }

        // ═══════════════════════════════════════════════
        // Modelos
        // ═══════════════════════════════════════════════
        private void CargarModelos()
        {
            try
            {
                // The model list comes from the local SQLite file at Program.dbPath, sorted by
                // model name.
                string cs = $"Data Source={Program.dbPath};Version=3;";
                using var c = new System.Data.SQLite.SQLiteConnection(cs);
                c.Open();
                using var da = new System.Data.SQLite.SQLiteDataAdapter(
                    "SELECT modelo, modeloCliente FROM ModeloEstacion ORDER BY modelo", c);
                var dt = new System.Data.DataTable();
                da.Fill(dt);
                // The model name is both the text shown and SelectedValue, which
                // CmbModelos_Changed turns into _modeloActual.
                cmbModelos.DisplayMember = "modelo";
                cmbModelos.ValueMember   = "modelo";
                // Binding selects the first row and raises SelectedIndexChanged; the handler is
                // detached meanwhile, so that row's model is not loaded behind an empty combo.
                cmbModelos.SelectedIndexChanged -= CmbModelos_Changed;
                cmbModelos.DataSource    = dt;
                // Leaves the combo empty, so the user has to choose a model before anything is
                // loaded.
                cmbModelos.SelectedIndex = -1;
                cmbModelos.SelectedIndexChanged += CmbModelos_Changed;
            }
            catch (Exception ex) { MessageBox.Show("Error cargando modelos:\n" + ex.Message); }
        }

        /// <summary>
        /// Runs on each model selection; a cleared selection (-1) is ignored. The ROI and colours
        /// load first, then the sub-ROIs, so warm-up receives the current sub-ROI set.
        /// </summary>
        private void CmbModelos_Changed(object sender, EventArgs e)
        {
            if (cmbModelos.SelectedIndex < 0) return;
            // A null SelectedValue becomes an empty name, which later lookups return nothing for.
            _modeloActual = cmbModelos.SelectedValue?.ToString() ?? "";
            lblModelo.Text = "Modelo: " + _modeloActual;
            CargarDatosModelo(_modeloActual);
            CargarSubRois(_modeloActual);
            // Pre-calentar templates en background para evitar delay en Comparar
            QualaZa.QualaZaProduccion.PrecalentarModelo(_modeloActual,
                _subRois.Count > 0 ? new System.Collections.Generic.List<System.Drawing.Rectangle>(_subRois) : null);
            if (_modoConteo) btnTomarFoto.Enabled = _roiW > 0;
        }

        /// <summary>
        /// Clears ROI, colours and profile first, so a model with nothing stored never shows values
        /// left over from the previous one.
        /// </summary>
        private void CargarDatosModelo(string modelo)
        {
            _roiX = _roiY = _roiW = _roiH = 0;
            _colorLetrasEsp = _colorPiezaEsp = "";
            _perfilColorLocal = null;

            try
            {
                using var conn = Conexion.ObtenerConexion();
                conn.Open();

                int frameWidth, frameHeight;
                // With no frame yet the lookup uses 0x0; CargarRoiPorResolucion records that size,
                // so the first real frame differs and MostrarFrame repeats the lookup at its true
                // resolution.
                ObtenerResolucionFrameActual(out frameWidth, out frameHeight);
                CargarRoiPorResolucion(modelo, frameWidth, frameHeight);

                using var cmd = new MySqlCommand(
                    "SELECT color FROM Modelo WHERE NombreModelo = @np LIMIT 1", conn);
                cmd.Parameters.AddWithValue("@np", modelo);
                using var rd = cmd.ExecuteReader();
                // The colour column holds letter and piece colours as "L:name/P:name". For example
                // "L:Rojo/P:Azul" splits into two parts and yields Rojo and Azul; any other number
                // of slash-separated parts leaves both empty.
                if (rd.Read() && !rd.IsDBNull(0))
                {
                    string colorStr = rd.GetString(0);
                    var parts = colorStr.Split('/');
                    if (parts.Length == 2)
                    {
                        _colorLetrasEsp = parts[0].Replace("L:", "").Trim();
                        _colorPiezaEsp  = parts[1].Replace("P:", "").Trim();
                    }
                }
            }
            catch { }

            // Each colour is overridden on its own, and only when the profile value is not blank.
            _perfilColorLocal = VisionColorProfileStore.Get(modelo);
            if (_perfilColorLocal != null)
            {
                if (!string.IsNullOrWhiteSpace(_perfilColorLocal.ColorLetrasEsperado))
                    _colorLetrasEsp = _perfilColorLocal.ColorLetrasEsperado;
                if (!string.IsNullOrWhiteSpace(_perfilColorLocal.ColorPiezaEsperado))
                    _colorPiezaEsp = _perfilColorLocal.ColorPiezaEsperado;
            }

            lblRoi.Text = _roiW > 0
                ? $"ROI: X={_roiX} Y={_roiY} W={_roiW} H={_roiH}"
                : "ROI: sin definir";
            lblColorEsp.Text = $"Color esperado — Letras: {_colorLetrasEsp}  Pieza: {_colorPiezaEsp}";
            // Comparar needs both an ROI and an expected letter colour; the piece colour is not
            // checked.
            btnComparar.Enabled = _roiW > 0 && !string.IsNullOrEmpty(_colorLetrasEsp);
            lblResultado.Text = "—";
            lblResultado.ForeColor = ZenlanixColors.WHITE;
            pbResultado.Image = null;
        }

        /// <summary>
        /// On any lookup failure the model ends up with an empty sub-ROI list, which callers pass
        /// on as null.
        /// </summary>
        private void CargarSubRois(string modelo)
        {
            // A new list is filled and then assigned, so an analysis still running on the PLC or
            // Comparar thread keeps iterating the list it was given.
            var subRois = new List<System.Drawing.Rectangle>();
            try
            {
                int frameWidth, frameHeight;
                ObtenerResolucionFrameActual(out frameWidth, out frameHeight);
                // Looked up with the same resolution key as the main ROI, so the sub-ROIs match
                // the frame they are drawn on.
                var res = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
                subRois.AddRange(res.SubRois);
            }
            catch { }
            _subRois = subRois;
        }

        /// <summary>
        /// Reports 0x0 when no frame has arrived yet; the lock keeps width and height from two
        /// different frames.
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
        /// Records the resolution it looked up so MostrarFrame can detect a change; when nothing is
        /// stored for that size the ROI is cleared to width 0.
        /// </summary>
        private void CargarRoiPorResolucion(string modelo, int frameWidth, int frameHeight)
        {
            _lastRoiLookupFrameW = frameWidth;
            _lastRoiLookupFrameH = frameHeight;

            var roiResult = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
            if (roiResult.Found)
            {
                _roiX = roiResult.Roi.X;
                _roiY = roiResult.Roi.Y;
                _roiW = roiResult.Roi.Width;
                _roiH = roiResult.Roi.Height;
            }
            else
            {
                _roiX = _roiY = _roiW = _roiH = 0;
            }
        }

        // ═══════════════════════════════════════════════
        // Cámara
        // ═══════════════════════════════════════════════
        private void DetectarCamaras()
        {
            // Suppresses CmbCamaras_Changed while the items are rebuilt; finally resets the flag
            // even if enumeration throws, and the camera is then started exactly once below.
            _cargandoComboCamaras = true;
            try
            {
                // USB devices are enumerated in every mode, so _camarasUsb is filled even when the
                // stream source is used.
                _camarasUsb = DirectShowFrameSource.EnumerateDevices();
                cmbCamaras.Items.Clear();

                string mode = Program.NormalizeVisionSourceType(Program.visionSourceType);
                // In stream mode the combo holds a single disabled entry; its text only tells
                // whether a stream URL is configured.
                if (mode == "MJPEG")
                {
                    string label = string.IsNullOrWhiteSpace(Program.visionStreamUrl)
                        ? "RTSP sin URL"
                        : "MJPEG WebSocket";
                    cmbCamaras.Items.Add(label);
                    cmbCamaras.SelectedIndex = 0;
                    cmbCamaras.Enabled = false;
                }
                else
                {
                    if (_camarasUsb.Count == 0)
                    {
                        cmbCamaras.Items.Add("Sin camaras USB");
                        cmbCamaras.SelectedIndex = 0;
                        cmbCamaras.Enabled = false;
                    }
                    else
                    {
                        foreach (var cam in _camarasUsb)
                            cmbCamaras.Items.Add(cam.Name);

                        // Preselects the device whose moniker matches the stored one, ignoring
                        // case, and falls back to the first device when none matches.
                        int selected = _camarasUsb.FindIndex(c =>
                            string.Equals(c.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));
                        if (selected < 0) selected = 0;
                        cmbCamaras.SelectedIndex = selected;
                        cmbCamaras.Enabled = true;
                    }
                }
            }
            finally
            {
                _cargandoComboCamaras = false;
            }

            IniciarCamaraActual();
        }

        /// <summary>
        /// User selections restart the source; selections made while the combo is being filled are
        /// ignored.
        /// </summary>
        private void CmbCamaras_Changed(object sender, EventArgs e)
        {
            if (_cargandoComboCamaras) return;
            IniciarCamaraActual();
        }

        /// <summary>
        /// Takes the current source out under the lock, then unhooks and disposes it on a
        /// background thread so a slow stop does not block the UI. onDone runs after that dispose
        /// on the background thread, or at once on the caller's thread when no source was running.
        /// </summary>
        private void DetenerCamara(Action onDone = null)
        {
            IVisionFrameSource oldCamera;
            lock (_camaraLock)
            {
                oldCamera = _camara;
                _camara = null;
            }

            if (oldCamera == null)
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
                        // Handlers are removed before Dispose, so no further frames or errors from
                        // this source reach the form.
                        oldCamera.FrameReceived -= Camara_NewFrame;
                        oldCamera.SourceError -= Camara_SourceError;
                        oldCamera.Dispose();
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
        /// or becomes _frameActual. A separate copy goes to the UI, so drawing and disposing there
        /// never touch the frame used for captures.
        /// </summary>
        private void Camara_NewFrame(Bitmap frame)
        {
            // Frames that arrive while the form has no handle, or is closing, are dropped, since
            // there is nowhere to post them.
            if (pbCam == null || pbCam.IsDisposed || !this.IsHandleCreated || this.IsDisposed)
            {
                frame.Dispose();
                return;
            }

            // In test-image mode live frames are dropped, so _frameActual and the view keep their
            // current content.
            if (_usarImagenPrueba)
            {
                frame.Dispose();
                return;
            }

            RegistrarFpsRecibidos();

            Bitmap uiFrame;
            try
            {
                // If copying fails the frame is dropped without touching _frameActual or the
                // sequence.
                uiFrame = new Bitmap(frame);
            }
            catch
            {
                frame.Dispose();
                return;
            }

            lock (_frameLock)
            {
                _frameActual?.Dispose();
                _frameActual = frame;
                // A higher sequence tells a capture waiting for a fresh frame that this frame is
                // new.
                _frameActualSequence++;
            }

            lock (_uiFrameLock)
            {
                // An undrawn older copy is disposed here, so at most one copy ever waits for the
                // UI.
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = uiFrame;
            }

            // Only the frame that flips the flag from 0 to 1 posts a render; later frames just
            // replace the pending copy, which that posted render will pick up.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
                this.BeginInvoke((Action)RenderPendingFrame);
        }

        /// <summary>
        /// Flags the fault and shows a no-signal warning on the UI thread; the message text itself
        /// is not displayed. BeginInvoke throws when the form has no handle, and that is swallowed.
        /// </summary>
        private void Camara_SourceError(string message)
        {
            _cameraFaultActive = true;
            try
            {
                this.BeginInvoke((Action)(() =>
                {
                    lblResultado.Text = "⚠ Sin señal de cámara";
                    lblResultado.ForeColor = ZenlanixColors.RED_ALERT;

                    if (_modoConteo)
                    {
                        lblConteoResultado.Text = "⚠ Sin señal de cámara";
                        lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Reserves a generation before stopping the old source; the new one is created in the stop
        /// callback, which runs on the UI thread when no source was running, otherwise on the
        /// stopping thread.
        /// </summary>
        private void IniciarCamaraActual()
        {
            var desired = CrearAjustesCamaraActuales();
            if (desired == null) return;

            int gen;
            lock (_camaraLock)
            {
                gen = ++_camaraGeneracion;
            }

            // Example: a pick of camera A takes generation 5 and a quick pick of B takes 6. When
            // A's callback ends, 5 no longer equals 6, so A is disposed and B becomes _camara.
            DetenerCamara(() =>
            {
                try
                {
                    var nueva = VisionFrameSourceFactory.Create(desired);
                    nueva.FrameReceived += Camara_NewFrame;
                    nueva.SourceError += Camara_SourceError;
                    // The source is started before the generation check, so one that was
                    // superseded may deliver frames briefly before it is unhooked below.
                    nueva.Start();
                    bool vigente;
                    lock (_camaraLock)
                    {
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
                    // A successful start clears the fault flag even if no frame has arrived yet.
                    _cameraFaultActive = false;
                }
                catch (Exception ex)
                {
                    // Creation or start failures take the same path as a runtime source error.
                    Camara_SourceError(ex.Message);
                }
            });
        }

        /// <summary>
        /// Builds the settings for the configured mode; null means USB mode with no devices, in
        /// which case IniciarCamaraActual starts nothing.
        /// </summary>
        private VisionSourceSettings CrearAjustesCamaraActuales()
        {
            string mode = Program.NormalizeVisionSourceType(Program.visionSourceType);
            if (mode == "MJPEG")
            {
                return new VisionSourceSettings
                {
                    SourceType = "MJPEG",
                    StreamUrl = Program.visionStreamUrl,
                };
            }

            if (_camarasUsb == null || _camarasUsb.Count == 0)
                return null;

            int idx = cmbCamaras.SelectedIndex;
            // An out-of-range combo index falls back to the first device, and FallbackCameraIndex
            // receives that same index.
            if (idx < 0 || idx >= _camarasUsb.Count) idx = 0;
            var selected = _camarasUsb[idx];

            return new VisionSourceSettings
            {
                SourceType = "USB",
                UsbMoniker = selected.MonikerString,
                UsbName = selected.Name,
                FallbackCameraIndex = idx,
            };
        }

        /// <summary>
        /// Runs on the UI thread and owns frame, which the finally disposes. It repeats the ROI
        /// lookup when the resolution changes, clears a pending camera fault, and draws a
        /// letterboxed overlay exactly the size of pbCam.
        /// </summary>
        private void MostrarFrame(Bitmap frame)
        {
            try
            {
                if (pbCam == null || pbCam.IsDisposed)
                    return;

                // Recargar ROI si cambió la resolución del frame
                if (!string.IsNullOrWhiteSpace(_modeloActual) &&
                    (frame.Width != _lastRoiLookupFrameW || frame.Height != _lastRoiLookupFrameH))
                {
                    // Also triggered by a test image of a different size; the lookup updates the
                    // shared ROI fields that later analyses read.
                    CargarRoiPorResolucion(_modeloActual, frame.Width, frame.Height);
                    CargarSubRois(_modeloActual);
                    lblRoi.Text = _roiW > 0
                        ? $"ROI: X={_roiX} Y={_roiY} W={_roiW} H={_roiH}"
                        : "ROI: sin definir";
                    btnComparar.Enabled = _roiW > 0 && !string.IsNullOrEmpty(_colorLetrasEsp);
                }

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

                // The composite is the same size as the PictureBox, so Zoom shows it unscaled and
                // the overlay lines up with the picture.
                var marcado = new Bitmap(pbCam.Width, pbCam.Height);
                using (var g = Graphics.FromImage(marcado))
                {
                    g.Clear(Color.Black);
                    var rectZoom = ObtenerRectZoom(pbCam, frame);
                    g.DrawImage(frame, rectZoom);

                    if (_roiW > 0)
                    {
                        // Example: a 1280x720 frame in a 640x480 view gives a 640x360 rectangle at
                        // y=60 and a scale of 0.5, so an ROI at X=200, Y=100 is drawn at (100,
                        // 110).
                        float scaleX = (float)rectZoom.Width / frame.Width;
                        float scaleY = (float)rectZoom.Height / frame.Height;
                        var rr = new Rectangle(
                            rectZoom.X + (int)(_roiX * scaleX), rectZoom.Y + (int)(_roiY * scaleY),
                            (int)(_roiW * scaleX), (int)(_roiH * scaleY));
                        using var pen = new Pen(ZenlanixColors.GREEN_OK, 3);
                        g.DrawRectangle(pen, rr);

                        // Sub-ROIs (si existen, dibujar mosaico)
                        foreach (var sub in _subRois)
                        {
                            // Each sub-ROI is offset from the drawn main ROI corner, since its
                            // coordinates are relative to the main ROI.
                            var sr = new Rectangle(
                                rr.X + (int)(sub.X * scaleX),
                                rr.Y + (int)(sub.Y * scaleY),
                                (int)(sub.Width * scaleX),
                                (int)(sub.Height * scaleY));
                            using var penSub = new Pen(ZenlanixColors.CYAN, 2);
                            g.DrawRectangle(penSub, sr);
                        }
                    }
                }
                var old = pbCam.Image;
                pbCam.Image = marcado;
                // The previous composite is disposed only after the new one is assigned.
                old?.Dispose();
            }
            catch { }
            finally
            {
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Drains the pending slot until it is empty, drawing each copy taken. The finally clears
        /// the flag before checking the slot again; a frame stored after the last take but while
        /// the flag was still 1 posted nothing, and this check reposts for it.
        /// </summary>
        private void RenderPendingFrame()
        {
            try
            {
                while (true)
                {
                    Bitmap frame = null;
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

                bool hasPending;
                lock (_uiFrameLock)
                {
                    hasPending = _pendingUiFrame != null;
                }

                // The Exchange keeps the repost from doubling up with a frame callback that posted
                // in the meantime.
                if (hasPending && Interlocked.Exchange(ref _renderQueued, 1) == 0 && this.IsHandleCreated && !this.IsDisposed)
                {
                    this.BeginInvoke((Action)RenderPendingFrame);
                }
            }
        }

        /// <summary>
        /// Fits bmp inside pb with its aspect ratio kept and centres it. For 1280x720 in 640x480,
        /// 1.78 &gt; 1.33 gives width 640, height 360 and y=(480-360)/2=60. A 4:3 image fills the
        /// whole box.
        /// </summary>
        private Rectangle ObtenerRectZoom(PictureBox pb, Bitmap bmp)
        {
            float ratioImg = (float)bmp.Width / bmp.Height;
            float ratioPb  = (float)pb.Width / pb.Height;
            int w, h, x, y;
            if (ratioImg > ratioPb) { w = pb.Width; h = (int)(pb.Width / ratioImg); x = 0; y = (pb.Height - h) / 2; }
            else { h = pb.Height; w = (int)(pb.Height * ratioImg); y = 0; x = (pb.Width - w) / 2; }
            return new Rectangle(x, y, w, h);
        }

        // ═══════════════════════════════════════════════
        // PLC
        // ═══════════════════════════════════════════════
        private void BtnConectarPLC_Click(object sender, EventArgs e)
        {
            if (_plcRunning)
            {
                _plcRunning = false;
                _plcClient.Disconnect();
                btnConectarPLC.Text = "🔌 PLC";
                btnConectarPLC.BackColor = ZenlanixColors.BLUE_MID;
                lblPLC.Text = "PLC: Desconectado";
                lblPLC.ForeColor = Color.Gray;
                return;
            }
            if (_plcThread != null && _plcThread.IsAlive)
            {
                // The previous loop has not finished yet.
                lblPLC.Text = "PLC: Deteniendo...";
                lblPLC.ForeColor = Color.Gray;
                return;
            }

            // Rack 0, slot 1, at the station's PLC address (modo iptcp, as VFControl). Sharp7
            // returns 0 on success; any other value is shown as the error code.
            int result = _plcClient.ConnectTo(Program.iptcp, 0, 1);
            if (result == 0)
            {
                btnConectarPLC.Text      = "🔌 OFF";
                btnConectarPLC.BackColor = ZenlanixColors.GREEN_OK;
                lblPLC.Text              = "PLC: Conectado";
                lblPLC.ForeColor         = ZenlanixColors.GREEN_OK;
                // The flag is set before the thread starts, so the loop's first check does not
                // exit at once.
                _plcRunning = true;
                _plcThread  = new Thread(PlcLoop) { IsBackground = true };
                _plcThread.Start();
            }
            else
            {
                lblPLC.Text      = $"PLC: Error ({result})";
                lblPLC.ForeColor = ZenlanixColors.RED_ALERT;
            }
        }

        /// <summary>
        /// Polls about every 100 ms. A failed read counts as false. A rising edge on M20.0 runs the
        /// whole vision cycle on this thread, so polling pauses during capture and analysis; while
        /// a verdict is pending it watches M2.0 instead.
        /// </summary>
        private void PlcLoop()
        {
            byte[] buf = new byte[1];
            while (_plcRunning)
            {
                try
                {
                    bool m200 = false;
                    if (_plcClient.ReadArea(S7Area.MK, 0, 20, 1, S7WordLength.Byte, buf) == 0)
                        m200 = Sharp7.S7.GetBitAt(buf, 0, 0);

                    // An edge seen while waiting for M2.0 is still recorded in _m20Anterior, so it
                    // starts nothing even after M2.0 arrives; M20.0 must drop and rise again.
                    if (m200 && !_m20Anterior && !_esperandoM2)
                    {
                        this.Invoke((Action)(() =>
                        {
                            lblCiclo.Text      = "🔵 M20.0 detectado — analizando...";
                            lblCiclo.ForeColor = ZenlanixColors.CYAN;
                        }));
                        EjecutarCicloVision();
                    }
                    // Updated after the cycle, so an M20.0 that stays high through the cycle is
                    // not taken as a new edge.
                    _m20Anterior = m200;

                    if (_esperandoM2)
                    {
                        bool m20 = false;
                        // M2.0 is read from marker byte 2, bit 0; once it is true the wait ends
                        // and the next M20.0 edge is accepted.
                        if (_plcClient.ReadArea(S7Area.MK, 0, 2, 1, S7WordLength.Byte, buf) == 0)
                            m20 = Sharp7.S7.GetBitAt(buf, 0, 0);
                        if (m20)
                        {
                            _esperandoM2 = false;
                            this.Invoke((Action)(() =>
                            {
                                lblCiclo.Text      = "✅ M2.0 recibido — ciclo completo";
                                lblCiclo.ForeColor = ZenlanixColors.GREEN_OK;
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Invoke blocks this thread until the UI shows the error; if the form is
                        // gone the call throws, and that is swallowed.
                        this.Invoke((Action)(() =>
                        {
                            lblPLC.Text      = "PLC Error: " + ex.Message;
                            lblPLC.ForeColor = ZenlanixColors.RED_ALERT;
                        }));
                    }
                    catch
                    {
                    }
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Counts frames and logs a rate to the console once at least 5 seconds have passed, then
        /// starts a new window; for example, 150 frames in 5.0 s logs 30.0.
        /// </summary>
        private void RegistrarFpsRecibidos()
        {
            lock (_fpsLock)
            {
                _fpsFramesReceived++;
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                double elapsedSec = (now - _fpsWindowStart) / (double)System.Diagnostics.Stopwatch.Frequency;
                if (elapsedSec < 5)
                    return;

                double fps = _fpsFramesReceived / elapsedSec;
                string source = Program.NormalizeVisionSourceType(Program.visionSourceType) == "MJPEG" ? "MJPEG" : "USB";
                Console.WriteLine($"[{source} FPS] recibidos:{fps:0.0}");
                _fpsFramesReceived = 0;
                _fpsWindowStart = now;
            }
        }

        /// <summary>
        /// Polls every 10 ms until timeoutMs. It takes the current frame when none is required to
        /// be new, or when its sequence is above ultimaSecuencia, PNG-encodes a copy while holding
        /// _frameLock, and advances ultimaSecuencia. It returns null on timeout.
        /// </summary>
        private byte[] CapturarFrameProductivo(ref long ultimaSecuencia, bool exigirFrameNuevo, int timeoutMs, int numeroFoto)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds <= timeoutMs)
            {
                lock (_frameLock)
                {
                    long seq = _frameActualSequence;
                    // Without exigirFrameNuevo the same frame can be returned on consecutive
                    // calls.
                    bool isNew = !exigirFrameNuevo || seq > ultimaSecuencia;

                    if (_frameActual != null && isNew)
                    {
                        // Encoding under the lock makes Camara_NewFrame wait until the PNG is
                        // done, so the frame cannot be disposed mid-save.
                        using (var frame = new Bitmap(_frameActual))
                        using (var ms = new MemoryStream())
                        {
                            frame.Save(ms, ImageFormat.Png);
                            ultimaSecuencia = seq;
                            Console.WriteLine($"[CAPTURA] Foto {numeroFoto} frameId:{seq} espera:{sw.ElapsedMilliseconds}ms");
                            return ms.ToArray();
                        }
                    }
                }

                Thread.Sleep(10);
            }

            Console.WriteLine($"[CAPTURA] Foto {numeroFoto} descartada: no llego frame nuevo en {timeoutMs}ms");
            return null;
        }

        private void EjecutarCicloVision()
        {
            // Se hace snapshot fresco del PNG actual de la cámara para cada posición
            // de la etiqueta. En MJPEG exigimos frames nuevos entre posiciones para
            // evitar enviar la misma imagen repetida al motor productivo.
            var fotos = new List<byte[]>();
            bool esRtsp = Program.NormalizeVisionSourceType(Program.visionSourceType) == "MJPEG";
            // USB takes 4 snapshots 200 ms apart with no freshness check; the stream takes 3
            // snapshots 250 ms apart, and each one after the first must be a frame not yet used.
            int capturas = esRtsp ? 3 : 4;
            long ultimaSecuencia = -1;

            for (int i = 0; i < capturas; i++)
            {
                if (i > 0)
                    Thread.Sleep(esRtsp ? 250 : 200);

                byte[] foto = CapturarFrameProductivo(ref ultimaSecuencia, esRtsp && i > 0, 1000, i + 1);
                if (foto != null)
                    fotos.Add(foto);
            }

            // If any stream snapshot is missing, NG is written and the loop waits for M2.0 as
            // after a normal verdict.
            if (esRtsp && fotos.Count < capturas)
            {
                Console.WriteLine($"[CAPTURA] Ciclo MJPEG invalido: {fotos.Count}/{capturas} frames frescos");
                EscribirM20_1(false);
                _esperandoM2 = true;

                this.Invoke((Action)(() =>
                {
                    lblResultado.Text = "❌ Captura inválida — cámara sin frames nuevos";
                    lblResultado.ForeColor = ZenlanixColors.RED_ALERT;
                    lblCiclo.Text = "❌ NG enviado al PLC — cámara sin frames nuevos";
                    lblCiclo.ForeColor = ZenlanixColors.RED_ALERT;
                }));
                return;
            }

            // With no snapshots or no ROI the cycle ends without writing a verdict or setting the
            // wait flag, so the loop goes back to watching for the next M20.0 edge.
            if (fotos.Count == 0 || _roiW <= 0) return;

            // Analysis runs on the PLC thread with the ROI, colours and profile as they are at
            // this moment; an empty sub-ROI list is passed as null.
            var res = QualaZa.QualaZaProduccion.Analizar(
                fotos, _modeloActual, _colorLetrasEsp, _colorPiezaEsp,
                _roiX, _roiY, _roiW, _roiH,
                _subRois.Count > 0 ? _subRois : null,
                _perfilColorLocal);

            bool juicio = res.OK;

            // Escribir resultado en PLC ANTES de salir
            EscribirM20_1(juicio);
            _esperandoM2 = true; // Activar después de escribir resultado

            // Invoke waits for the UI update, so the next poll starts only after the result is
            // displayed.
            this.Invoke((Action)(() =>
            {
                MostrarResultadoColor(res);
                lblCiclo.Text      = juicio ? "✅ OK enviado al PLC — esperando M2.0..." : "❌ NG enviado al PLC — esperando M2.0...";
                lblCiclo.ForeColor = juicio ? ZenlanixColors.GREEN_OK : ZenlanixColors.RED_ALERT;
            }));
        }

        /// <summary>
        /// Read-modify-write of marker byte 20: the byte is read, bit 1 (M20.1) is set to the
        /// verdict, and the byte is written back, so the other bits keep the values just read.
        /// Errors are swallowed.
        /// </summary>
        private void EscribirM20_1(bool valor)
        {
            try
            {
                byte[] buf = new byte[1];
                _plcClient.ReadArea(S7Area.MK, 0, 20, 1, S7WordLength.Byte, buf);
                Sharp7.S7.SetBitAt(buf, 0, 1, valor);
                _plcClient.WriteArea(S7Area.MK, 0, 20, 1, S7WordLength.Byte, buf);
            }
            catch { }
        }

        // ═══════════════════════════════════════════════
        // Imagen manual de prueba
        // ═══════════════════════════════════════════════
        private void BtnSeleccionarImagen_Click(object sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Title = "Selecciona imagen para comparar",
                Filter = "Imagenes|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Todos los archivos|*.*",
                Multiselect = false
            };

            // A cancelled dialog changes nothing.
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                using (var loaded = new Bitmap(dlg.FileName))
                {
                    // Camera frames stop replacing the view before the image is shown. The loaded
                    // bitmap is disposed when the using ends; _imagenPrueba keeps one clone, and
                    // MostrarFrame receives a second clone that it disposes.
                    _usarImagenPrueba = true;
                    _imagenPrueba?.Dispose();
                    _imagenPrueba = (Bitmap)loaded.Clone();
                    MostrarFrame((Bitmap)_imagenPrueba.Clone());
                }

                lblResultado.Text = "Imagen cargada para prueba";
                lblResultado.ForeColor = ZenlanixColors.CYAN;
                btnLimpiarImagen.Enabled = true;
                // Both compare buttons need an ROI and a letter colour; the ROI may just have been
                // reloaded for the image's resolution by MostrarFrame.
                btnCompararImagen.Enabled = _roiW > 0 && !string.IsNullOrWhiteSpace(_colorLetrasEsp);
                btnComparar.Enabled = _roiW > 0 && !string.IsNullOrWhiteSpace(_colorLetrasEsp);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo cargar la imagen:\n" + ex.Message, "Imagen",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnLimpiarImagen_Click(object sender, EventArgs e)
        {
            // Live frames resume on the next callback; _frameActual still holds the last frame
            // received before the image was loaded until a new one arrives.
            _usarImagenPrueba = false;
            _imagenPrueba?.Dispose();
            _imagenPrueba = null;
            btnCompararImagen.Enabled = false;
            btnLimpiarImagen.Enabled = false;
            lblResultado.Text = "Imagen de prueba limpia";
            lblResultado.ForeColor = ZenlanixColors.CYAN;
        }

        /// <summary>
        /// Compares only the loaded image. The ROI and sub-ROIs are reloaded for its resolution,
        /// which also updates the shared fields; if the ROI then lies completely outside the image,
        /// the whole image is used instead, in local copies only.
        /// </summary>
        private void BtnCompararImagen_Click(object sender, EventArgs e)
        {
            if (_imagenPrueba == null)
            {
                MessageBox.Show("Primero carga una imagen.", "Imagen",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_roiW <= 0)
            {
                MessageBox.Show("Sin ROI definido para este modelo.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnCompararImagen.Enabled = false;
            lblResultado.Text = "⏳ Comparando imagen cargada...";
            lblResultado.ForeColor = ZenlanixColors.CYAN;

            // Loading the same key twice gives the main ROI through the shared fields and the
            // sub-ROIs from this second result.
            CargarRoiPorResolucion(_modeloActual, _imagenPrueba.Width, _imagenPrueba.Height);
            var roiResult = VisionRoiStore.Load(_modeloActual, _imagenPrueba.Width, _imagenPrueba.Height);
            _subRois = roiResult.SubRois;

            int roiX = _roiX, roiY = _roiY, roiW = _roiW, roiH = _roiH;
            List<System.Drawing.Rectangle> subRoisAnalisis = _subRois.Count > 0 ? _subRois : null;

            var r = new Rectangle(_roiX, _roiY, _roiW, _roiH);
            var imageBounds = new Rectangle(0, 0, _imagenPrueba.Width, _imagenPrueba.Height);
            // Example: an ROI at X=1500 on a 1280x720 image does not intersect, so the analysis
            // uses (0, 0, 1280, 720) while the sub-ROIs are still passed.
            if (Rectangle.Intersect(r, imageBounds).Width <= 0 || Rectangle.Intersect(r, imageBounds).Height <= 0)
            {
                roiX = 0;
                roiY = 0;
                roiW = _imagenPrueba.Width;
                roiH = _imagenPrueba.Height;
            }

            new Thread(() =>
            {
                // Copiar la imagen de prueba en el hilo de UI
                byte[] fotoBytes = null;

                // The image is encoded on the UI thread, which is the only thread that replaces or
                // disposes it; if it was cleared meanwhile, an empty photo list is analysed.
                this.Invoke((Action)(() =>
                {
                    if (_imagenPrueba == null) return;
                    using var startedImg = new Bitmap(_imagenPrueba);
                    using var ms = new MemoryStream();
                    startedImg.Save(ms, ImageFormat.Png);
                    fotoBytes = ms.ToArray();
                }));

                var fotos = new System.Collections.Generic.List<byte[]>();
                if (fotoBytes != null)
                    fotos.Add(fotoBytes);

                var res = QualaZa.QualaZaProduccion.Analizar(
                    fotos, _modeloActual,
                    _colorLetrasEsp, _colorPiezaEsp,
                    roiX, roiY, roiW, roiH,
                    subRoisAnalisis,
                    _perfilColorLocal);

                this.Invoke((Action)(() =>
                {
                    MostrarResultadoColor(res);
                    // The button comes back only while a test image is still loaded.
                    btnCompararImagen.Enabled = _imagenPrueba != null;
                }));
            }) { IsBackground = true }.Start();
        }

        // ═══════════════════════════════════════════════
        // Comparar manual
        // ═══════════════════════════════════════════════
        private void BtnComparar_Click(object sender, EventArgs e)
        {
            if (_frameActual == null && _imagenPrueba == null)
            {
                MessageBox.Show("No hay imagen de cámara o prueba. Usa la cámara o el botón Imagen.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_roiW <= 0)
            {
                MessageBox.Show("Sin ROI definido para este modelo.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            btnComparar.Enabled = false;
            bool esRtspBtn = Program.NormalizeVisionSourceType(Program.visionSourceType) == "MJPEG";
            // Example: stream mode without a test image gives 3 captures, and USB gives 4; a test
            // image is encoded once and analysed as a single photo.
            int capturas = _usarImagenPrueba ? 1 : (esRtspBtn ? 3 : 4);
            lblResultado.Text      = _usarImagenPrueba ? "⏳ Comparando imagen..." : $"⏳ Capturando ({capturas} imágenes)...";
            lblResultado.ForeColor = ZenlanixColors.CYAN;

            // A loaded test image is what gets compared; it is encoded here, on the UI thread,
            // because only this thread replaces or disposes it.
            byte[] fotoPrueba = null;
            if (_usarImagenPrueba && _imagenPrueba != null)
            {
                using var copia = new Bitmap(_imagenPrueba);
                using var ms = new MemoryStream();
                copia.Save(ms, ImageFormat.Png);
                fotoPrueba = ms.ToArray();
            }

            new Thread(() =>
            {
                var fotos = new System.Collections.Generic.List<byte[]>();
                long ultimaSecuencia = -1;
                for (int i = 0; i < capturas; i++)
                {
                    if (i > 0) Thread.Sleep(esRtspBtn ? 250 : 200);
                    byte[] foto = fotoPrueba ?? CapturarFrameProductivo(
                        ref ultimaSecuencia,
                        !_usarImagenPrueba && esRtspBtn && i > 0,
                        1000,
                        i + 1);
                    if (foto != null)
                        fotos.Add(foto);
                    // Invoke is synchronous, so the label reads i before the loop moves on and
                    // shows the right capture number.
                    this.Invoke((Action)(() =>
                    {
                        lblResultado.Text = _usarImagenPrueba ? "⏳ Comparando imagen..." : $"⏳ Captura {i + 1}/{capturas}...";
                    }));
                }

                // In stream mode a missing fresh frame aborts the comparison and re-enables the
                // button without analysing.
                if (!_usarImagenPrueba && esRtspBtn && fotos.Count < capturas)
                {
                    this.Invoke((Action)(() =>
                    {
                        lblResultado.Text = "❌ Captura inválida — cámara sin frames nuevos";
                        lblResultado.ForeColor = ZenlanixColors.RED_ALERT;
                        btnComparar.Enabled = true;
                    }));
                    return;
                }

                // The ROI and colours are read from the shared fields at this point, after all
                // captures are taken.
                var res = QualaZa.QualaZaProduccion.Analizar(
                    fotos, _modeloActual,
                    _colorLetrasEsp, _colorPiezaEsp,
                    _roiX, _roiY, _roiW, _roiH,
                    _subRois.Count > 0 ? _subRois : null,
                    _perfilColorLocal);

                this.Invoke((Action)(() =>
                {
                    MostrarResultadoColor(res);
                    btnComparar.Enabled = true;
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on the UI thread for every colour result, whether from the PLC cycle, Comparar or
        /// Comparar Img, and re-enables Comparar in every case. The colour label turns green or red
        /// from ColorCorrecto alone, independent of the overall OK verdict.
        /// </summary>
        private void MostrarResultadoColor(QualaZa.QualaZaProduccion.ResultadoVision r)
        {
            btnComparar.Enabled = true;

            // The sub-ROI confidence uses the percent format with no decimals, so 0.9 shows as
            // 90%.
            lblColorEsp.Text =
                $"Esperado  — Letras: {r.ColorLetrasEsperado}  Pieza: {r.ColorPiezaEsperado}\n" +
                $"Detectado — Letras: {r.ColorLetrasDetectado}  Pieza: {r.ColorPiezaDetectado}\n" +
                $"Sub-ROI: {r.SubRoisValidos}/{r.SubRoisTotales} ({r.ConfianzaSegmentacion:P0})  " +
                $"Manchas: {r.Manchas}  Rayones: {r.RayonesRelieve}";
            lblColorEsp.ForeColor = r.ColorCorrecto
                ? ZenlanixColors.GREEN_OK : ZenlanixColors.RED_ALERT;

            if (r.OK)
            {
                lblResultado.Text      = "✅  OK";
                lblResultado.ForeColor = ZenlanixColors.GREEN_OK;
            }
            else
            {
                lblResultado.Text      = $"❌  FALLO\n{r.MotivoFallo}";
                lblResultado.ForeColor = ZenlanixColors.RED_ALERT;
            }

            // Mostrar imagen marcada en pbResultado
            if (r.ImagenMarcada != null)
            {
                // The decoded bitmap is copied before the stream is closed, because a GDI+ bitmap
                // built from a stream needs that stream for its whole life; the copy does not.
                using var ms  = new MemoryStream(r.ImagenMarcada);
                var       img = new Bitmap(ms);
                var old       = pbResultado.Image;
                pbResultado.Image = new Bitmap(img);
                img.Dispose();
                old?.Dispose();
            }
        }

        /// <summary>
        /// Counts pieces inside the main ROI of the current live frame on a worker thread. The
        /// frame is copied via the UI thread, cropped to the ROI clipped to the image, converted to
        /// an OpenCV Mat and passed to ContadorPiezas.Contar; results go to the counting labels and
        /// pbResultado.
        /// </summary>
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
                    // Copiar el frame actual en el hilo de UI
                    Bitmap foto = null;
                    this.Invoke((Action)(() =>
                    {
                        lock (_frameLock)
                        {
                            if (_frameActual != null)
                                foto = new Bitmap(_frameActual);
                        }
                    }));

                    if (foto == null)
                    {
                        this.Invoke((Action)(() =>
                        {
                            lblConteoResultado.Text = "❌ Sin imagen";
                            lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                            btnTomarFoto.Enabled = true;
                        }));
                        return;
                    }

                    // Recortar el ROI principal dentro de los límites de la imagen
                    var roi = Rectangle.Intersect(
                        new Rectangle(_roiX, _roiY, _roiW, _roiH),
                        new Rectangle(0, 0, foto.Width, foto.Height));
                    if (roi.Width <= 0 || roi.Height <= 0)
                    {
                        foto.Dispose();
                        this.Invoke((Action)(() =>
                        {
                            lblConteoResultado.Text = "❌ ROI fuera de imagen";
                            lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                            btnTomarFoto.Enabled = true;
                        }));
                        return;
                    }

                    var recorte = foto.Clone(roi, foto.PixelFormat);
                    foto.Dispose();
                    var mat = OpenCvSharp.Extensions.BitmapConverter.ToMat(recorte);
                    recorte.Dispose();

                    var resultado = _contadorPiezas.Contar(mat);
                    mat.Dispose();

                    Bitmap imgMarcada = null;
                    // The marked Mat is converted and copied into a managed Bitmap, so the Mats
                    // can be disposed before the UI shows the image.
                    if (!(resultado.ImagenMarcada is null) && !resultado.ImagenMarcada.Empty())
                    {
                        using (var tmp = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(resultado.ImagenMarcada))
                            imgMarcada = new Bitmap(tmp);
                    }

                    // The numbers are read out before the result's Mats are disposed, and the UI
                    // lambda uses only these copies.
                    int rawCount = resultado.RawCount;
                    int finalCount = resultado.FinalCount;
                    int detCount = resultado.Detections.Count;
                    int expected = _contadorPiezas.ExpectedCount;

                    resultado.MaskTarget?.Dispose();
                    resultado.ImagenMarcada?.Dispose();

                    this.Invoke((Action)(() =>
                    {
                        if (imgMarcada != null)
                        {
                            var old = pbResultado.Image;
                            pbResultado.Image = imgMarcada;
                            old?.Dispose();
                        }

                        lblConteoResultado.Text = $"🔢  {finalCount} piezas detectadas";
                        // Green only when the final count equals the counter's expected count, red
                        // otherwise.
                        lblConteoResultado.ForeColor = finalCount == expected
                            ? ZenlanixColors.GREEN_OK : ZenlanixColors.RED_ALERT;

                        lblConteoDetalle.Text =
                            $"Bruto: {rawCount}  |  Final: {finalCount}\n" +
                            $"Detecciones: {detCount}  |  Esperado: {expected}";

                        btnTomarFoto.Enabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    try
                    {
                        this.Invoke((Action)(() =>
                        {
                            lblConteoResultado.Text = "❌ Error: " + ex.Message;
                            lblConteoResultado.ForeColor = ZenlanixColors.RED_ALERT;
                            btnTomarFoto.Enabled = true;
                        }));
                    }
                    catch { }
                }
            })
            { IsBackground = true }.Start();
        }

        // ═══════════════════════════════════════════════
        // Helpers UI
        // ═══════════════════════════════════════════════
        private Label Lbl(string text, int x, int y, int w, int h,
                           bool bold = false, Color? fore = null)
        {
            var l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h };
            l.Font      = new Font("Segoe UI", 10, bold ? FontStyle.Bold : FontStyle.Regular);
            l.ForeColor = fore ?? ZenlanixColors.OFF_WHITE;
            l.BackColor = Color.Transparent;
            return l;
        }

        /// <summary>
        /// Creates a flat, hand-cursor button in bold Segoe UI 9 with a light-blue border; the
        /// caller supplies back and fore colours.
        /// </summary>
        private Button Btn(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            var b = new Button
            {
                Text      = text, Left=x, Top=y, Width=w, Height=h,
                Font      = new Font("Segoe UI", 9, FontStyle.Bold),
                BackColor = back, ForeColor=fore,
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = ZenlanixColors.BLUE_LIGHT;
            return b;
        }

        /// <summary>
        /// Stops the PLC loop and disconnects, then stops the camera. Frame buffers and the test
        /// image are released in the stop callback, after the source has been unhooked and
        /// disposed, so no frame callback can store into them afterwards.
        /// </summary>
        private void FrmVisionProduccion_FormClosing(object sender, FormClosingEventArgs e)
        {
            _plcRunning = false;
            try { _plcClient.Disconnect(); } catch { }
            // A source still starting sees a newer generation when it finishes and disposes itself.
            lock (_camaraLock)
            {
                _camaraGeneracion++;
            }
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
                // The render flag goes back to 0 with the pending slot now empty.
                _renderQueued = 0;
            });
        }

        /// <summary>
        /// Disposes the designer container when there is one, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
