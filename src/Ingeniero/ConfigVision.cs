/*
 * Runs the vision station setup screen. The operator picks a USB or MJPEG frame source and a model
 * from a SQLite list, then draws a region of interest and sub-regions over live video, captures
 * crops and learns a color profile. Frames arrive on the source's thread in Camara_NewFrame and
 * are coalesced into one pending bitmap. RenderPendingFrame and ActualizarCam draw it on the UI
 * thread and keep _frameActual, the copy every capture and calibration reads under _frameLock.
 * Selecting a model loads its color profile, ROI, sub-ROIs and saved images in that order; ROI
 * lookups are keyed by the current frame resolution, so a resolution change reloads them. Every
 * camera restart goes through DetenerCamaraAsync, which detaches events and disposes the old
 * source on a background thread before its callback starts the new one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Linq;
using BelreVex.Vision;
using BelreVex.Classes_Modelo_labels;
using BelreVex.UI;

namespace BelreVex.Ingeniero
{
    public class ConfigVision : BaseScaledForm
    {
        /// <summary>
        /// Password that PedirContrasena checks before a model's learned color profile or its saved
        /// image files are deleted; ROI replacement and ROI deletion rely on the method's default
        /// expected value instead.
        /// </summary>
        private const string FrontierCalibrationPassword = "ingFrontier$";
        public static string modelo2;
        public static byte[] imagen;
        public static byte[] imag;
        public DataTable datosEtiqueta;
        private ModeloDS Modelo1;
        private DataTable MiTabla;
        private string contador;
        private PictureBox pictureBoxCam;
        private PictureBox pictureBoxPreview;
        private ComboBox cmbTipoFuente, cmbCamaras;
        private TextBox txtStreamUrl;
        private Button btnIniciarCamara, btnDetenerCamara, btnGuardarFuente, btnConfigCam, btnLimpiarROI, btnTomarFoto, btnBorrarImagenes, btnBorrarPerfilColor;
        private Label lblROI, lblRoiEstado, lblModelo, lblContadorFotos, lblRutaGuardado, lblFuenteDetalle, lblColorEsperado, lblColorCalibrado;
        private ComboBox cmbColorLetras, cmbColorPieza;
        /// <summary>
        /// The running frame source, or null. DetenerCamaraAsync sets this to null before disposing
        /// the old source, so every later IsRunning check sees null rather than a source that is
        /// shutting down.
        /// </summary>
        private IVisionFrameSource _camara = null;
        /// <summary>
        /// Latest frame copy owned by this form, replaced and disposed under _frameLock in
        /// ActualizarCam. Captures, calibration snapshots and the mouse-to-frame ROI mapping all
        /// read it, and its size is the resolution passed to every ROI store call.
        /// </summary>
        private Bitmap _frameActual = null;
        private readonly object _frameLock = new object();
        private readonly object _uiFrameLock = new object();
        /// <summary>
        /// Newest frame not yet drawn, guarded by _uiFrameLock. A newer frame disposes and replaces
        /// it, so at most one frame ever waits for the UI thread.
        /// </summary>
        private Bitmap _pendingUiFrame = null;
        /// <summary>
        /// 1 while a RenderPendingFrame call is queued or running, 0 otherwise. It is flipped with
        /// Interlocked.Exchange, so the camera thread posts at most one BeginInvoke at a time.
        /// </summary>
        private int _renderQueued = 0;
        /// <summary>
        /// Set in FormClosing and read on the camera thread, hence volatile; once true, incoming
        /// and pending frames are disposed instead of drawn.
        /// </summary>
        private volatile bool _cerrando = false;
        /// <summary>
        /// True while DetectarCamaras refills the camera combo, so the combo's SelectedIndexChanged
        /// handler does not restart capture for each programmatic selection.
        /// </summary>
        private bool _cargandoComboCamaras = false;
        /// <summary>
        /// Set by Camara_SourceError; the next frame ActualizarCam draws clears it and restores the
        /// ROI status text and the camera buttons.
        /// </summary>
        private bool _cameraFaultActive = false;
        /// <summary>
        /// Re-entrancy guard: selecting a model changes row styles and reloads data, which can
        /// raise SelectionChanged again while SeleccionarModeloDesdeFila is still running.
        /// </summary>
        private bool _seleccionandoModelo = false;
        private Point _inicioROI;
        /// <summary>
        /// _roiTemp is the rectangle being dragged, in PictureBox client pixels; _roiReal is the
        /// committed ROI in frame pixels, and a Width of 0 or less on it means no ROI.
        /// </summary>
        private Rectangle _roiTemp, _roiReal;
        /// <summary>
        /// Resolution that the loaded or saved ROI belongs to; -1 until the first load.
        /// </summary>
        private int _roiFrameW = -1, _roiFrameH = -1;
        /// <summary>
        /// Resolution used for the last ROI lookup. ActualizarCam compares each frame's size to it
        /// and reloads the ROI and sub-ROIs when they differ.
        /// </summary>
        private int _lastRoiLookupFrameW = -1, _lastRoiLookupFrameH = -1;
        private bool _dibujando = false;
        private string _modeloActual = "";
        private List<string> _rutasImagenes = new List<string>();
        private DataGridView dgvModelos, dgvImagenes;
        private List<VisionUsbCameraInfo> _camarasDisponibles = new List<VisionUsbCameraInfo>();
        private List<EtiquetaElemento> elementosEtiqueta = new List<EtiquetaElemento>();
        private EtiquetaElemento elementoSeleccionado = null;
        /// <summary>
        /// Sub-ROIs in frame pixels but relative to the top-left corner of _roiReal;
        /// _nombresSubRois holds their names at the same indexes.
        /// </summary>
        private List<Rectangle> _subRois = new List<Rectangle>();
        /// <summary>
        /// While true, a finished drag on the video adds a sub-ROI instead of replacing the main
        /// ROI.
        /// </summary>
        private bool _modoSubRoi = false;
        private Button btnToggleSubRoi, btnLimpiarSubRois;
        private DataGridView dgvSubRois;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnAgregar;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripButton btnEditar;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton btnEliminar;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripButton btnCerrar;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator5;
        private List<string> _nombresSubRois = new List<string>();
        private System.ComponentModel.IContainer components = null;
        private PictureBox picEncabezado;
        private Label label1;
        private ToolStripSeparator toolStripSeparator11;
        private TabControl tabVision;
        private TabPage tabPagCamara;
        private TabPage tabPagImagenes;

        /// <summary>
        /// Only hooks the owner-drawn tab painting and the closing handler here; the camera tab's
        /// controls are built in Load, because their layout is computed from the tab page's client
        /// size.
        /// </summary>
        public ConfigVision()
        {
            InitializeComponent();
            tabVision.DrawItem += TabVision_DrawItem;
            FormClosing += ConfigVision_FormClosing;
        }

        private void ConfigVision_Load(object sender, EventArgs e)
        {
            // Saved images are listed in the grid on the camera tab, so the second tab page is
            // taken out at load.
            if (tabVision.TabPages.Contains(tabPagImagenes))
                tabVision.TabPages.Remove(tabPagImagenes);
            // DoubleBuffered is a protected Control property, so it is set through reflection on
            // the tab page to cut flicker while video frames repaint it.
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.SetProperty,
                null, tabPagCamara, new object[] { true });
            // Order matters: the layout creates every control the next calls fill, and
            // DetectarCamaras must fill _camarasDisponibles before CargarConfiguracionFuenteEnUi
            // looks up the saved camera in it.
            LlenarPestañaCamara(tabPagCamara.ClientSize.Width, tabPagCamara.ClientSize.Height);
            CargarModelosSQLite();
            DetectarCamaras();
            CargarConfiguracionFuenteEnUi();
            // Posted with BeginInvoke so the auto-start runs after Load returns;
            // AutoiniciarCamaraGuardada itself returns early if the form has no handle or is
            // closing.
            BeginInvoke(new Action(AutoiniciarCamaraGuardada));
        }

        /// <summary>
        /// Paints each tab header for the OwnerDrawFixed mode set in InitializeComponent: the
        /// selected tab gets the lighter fill and white text, the others the mid fill and off-white
        /// text.
        /// </summary>
        private void TabVision_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = (TabControl)sender;
            TabPage tp = tc.TabPages[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(selected ? ZenlanixColors.BLUE_LIGHT : ZenlanixColors.BLUE_MID))
                e.Graphics.FillRectangle(bg, e.Bounds);
            using (SolidBrush tb = new SolidBrush(selected ? ZenlanixColors.WHITE : ZenlanixColors.OFF_WHITE))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                e.Graphics.DrawString(tp.Text, e.Font, tb, e.Bounds, sf);
        }

        /// <summary>
        /// Builds the camera tab by hand: a source bar on top, the video box and its buttons and
        /// labels on the left 55%, and on the right the model grid, image grid and preview. For a
        /// 1896 x 823 page: leftW = 1042, camW = 1034, rightX = 1046, rightW = 846 and totalH =
        /// 751.
        /// </summary>
        private void LlenarPestañaCamara(int W, int H)
        {
            int leftW = W * 55 / 100;
            int camW = leftW - 8;
            int rightX = leftW + 4;
            int rightW = W - rightX - 4;
            int totalH = H - 68 - 4;
            tabPagCamara.Controls.Add(MkLabel("📡  Fuente:", 4, 8, 90, 22, 9f, false, ZenlanixColors.CYAN));
            cmbTipoFuente = new ComboBox { Left = 96, Top = 4, Width = 130, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f), BackColor = ZenlanixColors.BLUE_DARK, ForeColor = ZenlanixColors.OFF_WHITE };
            cmbTipoFuente.Items.Add("USB"); cmbTipoFuente.Items.Add("MJPEG");
            tabPagCamara.Controls.Add(cmbTipoFuente);
            btnGuardarFuente  = MkBtn("💾 Guardar",  234, 4, 130, 28, ZenlanixColors.BLUE_LIGHT,  ZenlanixColors.WHITE);
            btnIniciarCamara  = MkBtn("▶ Iniciar",    370, 4, 110, 28, ZenlanixColors.GREEN_OK,    ZenlanixColors.BLUE_DARK);
            btnDetenerCamara  = MkBtn("■ Detener",    486, 4, 110, 28, ZenlanixColors.RED_ALERT,   ZenlanixColors.WHITE);
            btnConfigCam      = MkBtn("⚙ Config",    602, 4, 110, 28, ZenlanixColors.BLUE_MID,    ZenlanixColors.CYAN);
            btnDetenerCamara.Enabled = false; btnConfigCam.Enabled = false;
            tabPagCamara.Controls.Add(btnGuardarFuente); tabPagCamara.Controls.Add(btnIniciarCamara);
            tabPagCamara.Controls.Add(btnDetenerCamara); tabPagCamara.Controls.Add(btnConfigCam);
            lblFuenteDetalle = MkLabel("📷 Cámara USB:", 4, 42, 90, 22, 9f, false, ZenlanixColors.CYAN);
            tabPagCamara.Controls.Add(lblFuenteDetalle);
            cmbCamaras = new ComboBox { Left = 96, Top = 38, Width = 430, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f), BackColor = ZenlanixColors.BLUE_DARK, ForeColor = ZenlanixColors.OFF_WHITE };
            tabPagCamara.Controls.Add(cmbCamaras);
            txtStreamUrl = new TextBox { Left = 96, Top = 38, Width = 616, Height = 28, Font = new Font("Segoe UI", 10f), BackColor = ZenlanixColors.BLUE_DARK, ForeColor = ZenlanixColors.OFF_WHITE, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            tabPagCamara.Controls.Add(txtStreamUrl);
            // Video height is what is left after 110 px for the controls below it, with a 200 px
            // floor; for totalH 751 that gives camH 641, so the button row sits at btnsY 715.
            int camH = totalH - 110; if (camH < 200) camH = 200;
            pictureBoxCam = new PictureBox { Left = 4, Top = 68, Width = camW, Height = camH, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Cross };
            tabPagCamara.Controls.Add(pictureBoxCam);
            int btnsY = 68 + camH + 6;
            btnLimpiarROI = MkBtn("✖ Limpiar ROI",   4,   btnsY, 140, 28, ZenlanixColors.BLUE_DARK,  ZenlanixColors.CYAN);
            btnTomarFoto  = MkBtn("📷 Capturar",     152, btnsY, 140, 28, ZenlanixColors.BLUE_LIGHT, ZenlanixColors.WHITE);
            btnTomarFoto.Enabled = false;
            Button btnCalibrar = MkBtn("📸 Calibrar", 300, btnsY, 160, 28, ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            btnToggleSubRoi    = MkBtn("➕ Sub-ROI",    468, btnsY, 130, 28, ZenlanixColors.BLUE_MID,  ZenlanixColors.CYAN);
            btnLimpiarSubRois  = MkBtn("🗑 Sub-ROIs",  606, btnsY, 130, 28, ZenlanixColors.BLUE_DARK, ZenlanixColors.RED_ALERT);
            tabPagCamara.Controls.Add(btnLimpiarROI); tabPagCamara.Controls.Add(btnTomarFoto);
            tabPagCamara.Controls.Add(btnCalibrar);   tabPagCamara.Controls.Add(btnToggleSubRoi);
            tabPagCamara.Controls.Add(btnLimpiarSubRois);
            lblROI        = MkLabel("ROI: sin definir", 4, btnsY + 34, camW / 2 - 8, 18, 9f, false, ZenlanixColors.CYAN);
            lblRoiEstado  = MkLabel("", camW / 2, btnsY + 34, camW / 2 - 4, 18, 9f, false, ZenlanixColors.CYAN);
            lblModelo     = MkLabel("Modelo: —", 4, btnsY + 54, camW, 20, 10f, true, ZenlanixColors.WHITE);
            lblContadorFotos = MkLabel("Fotos: 0", 4, btnsY + 76, 200, 18, 9f, false, ZenlanixColors.GREEN_OK);
            cmbColorLetras = CrearComboColor(4, btnsY + 94, 170);
            cmbColorPieza = CrearComboColor(184, btnsY + 94, 170);
            btnBorrarPerfilColor = MkBtn("↺ Borrar calibración", 364, btnsY + 94, 170, 26,
                ZenlanixColors.BLUE_DARK, ZenlanixColors.RED_ALERT);
            lblColorEsperado = MkLabel("L=letras | P=pieza/fondo", 540, btnsY + 98, Math.Max(120, camW - 536), 16, 8f, false, ZenlanixColors.OFF_WHITE);
            lblColorCalibrado = MkLabel("Perfil local: —", 4, btnsY + 126, camW, 16, 8f, false, ZenlanixColors.CYAN);
            lblRutaGuardado = MkLabel("", 4, btnsY + 144, camW, 16, 8f, false, ZenlanixColors.OFF_WHITE);
            tabPagCamara.Controls.Add(lblROI); tabPagCamara.Controls.Add(lblRoiEstado);
            tabPagCamara.Controls.Add(lblModelo); tabPagCamara.Controls.Add(lblContadorFotos);
            tabPagCamara.Controls.Add(cmbColorLetras); tabPagCamara.Controls.Add(cmbColorPieza);
            tabPagCamara.Controls.Add(btnBorrarPerfilColor);
            tabPagCamara.Controls.Add(lblColorEsperado); tabPagCamara.Controls.Add(lblColorCalibrado);
            tabPagCamara.Controls.Add(lblRutaGuardado);
            // The right column is split into 38% models grid, 28% image grid and the rest for the
            // preview after 60 px of headings; for totalH 751 that is 285, 210 and 196 px.
            int _gridH = (int)(totalH * 0.38);
            int _subRoisH = (int)(totalH * 0.28);
            int _imgsH = totalH - _gridH - _subRoisH - 60;
            tabPagCamara.Controls.Add(MkLabel("📦  Modelos estación", rightX, 68, rightW, 20, 9f, true, ZenlanixColors.CYAN));
            dgvModelos = CrearGrid(rightX, 90, rightW, _gridH);
            dgvModelos.CellClick += DgvModelos_CellClick;
            dgvModelos.CellContentClick += DgvModelos_CellClick;
            dgvModelos.SelectionChanged += DgvModelos_SelectionChanged;
            tabPagCamara.Controls.Add(dgvModelos);
            int imgsLblY = 90 + _gridH + 8;
            tabPagCamara.Controls.Add(MkLabel("🖼  Imágenes guardadas  (clic = ver)", rightX, imgsLblY, rightW, 20, 9f, true, ZenlanixColors.CYAN));
            // Math.Max keeps the delete button inside the column even when the column is narrower
            // than the 140 px button.
            btnBorrarImagenes = MkBtn("🗑 Borrar imgs", rightX + Math.Max(0, rightW - 140), imgsLblY - 4, 140, 26,
                ZenlanixColors.BLUE_DARK, ZenlanixColors.RED_ALERT);
            dgvImagenes = CrearGrid(rightX, imgsLblY + 22, rightW, _subRoisH);
            dgvImagenes.CellClick += DgvImagenes_CellClick;
            tabPagCamara.Controls.Add(btnBorrarImagenes);
            tabPagCamara.Controls.Add(dgvImagenes);
            int subRoisLblY = imgsLblY + 22 + _subRoisH + 8;
            tabPagCamara.Controls.Add(MkLabel("👁  Vista previa", rightX, subRoisLblY, rightW, 20, 9f, true, ZenlanixColors.CYAN));
            pictureBoxPreview = new PictureBox { Left = rightX, Top = subRoisLblY + 22, Width = rightW, Height = _imgsH, SizeMode = PictureBoxSizeMode.Zoom, BackColor = ZenlanixColors.BLUE_DARK, BorderStyle = BorderStyle.FixedSingle };
            tabPagCamara.Controls.Add(pictureBoxPreview);
            // The native configuration dialog opens only for a running source that reports support
            // for it; a failure inside ShowConfiguration is reported with a message box and not
            // rethrown.
            btnConfigCam.Click += (s, ev) =>
            {
                if (_camara != null && _camara.IsRunning && _camara.SupportsConfigurationDialog)
                {
                    try { _camara.ShowConfiguration(this.Handle); }
                    catch { MessageBox.Show("No se pudo abrir la configuración de la cámara."); }
                }
                else
                    MessageBox.Show("La configuración local solo aplica para cámaras USB en ejecución.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // BringToFront stacks each control above the ones raised before it, so the source bar
            // raised last ends on top of everything else on the page.
            btnConfigCam.BringToFront(); pictureBoxCam.BringToFront();
            btnLimpiarROI.BringToFront(); btnTomarFoto.BringToFront(); btnCalibrar.BringToFront();
            btnToggleSubRoi.BringToFront(); btnLimpiarSubRois.BringToFront(); btnBorrarImagenes.BringToFront(); lblROI.BringToFront();
            lblRoiEstado.BringToFront(); lblModelo.BringToFront(); lblContadorFotos.BringToFront();
            cmbColorLetras.BringToFront(); cmbColorPieza.BringToFront(); btnBorrarPerfilColor.BringToFront(); lblColorEsperado.BringToFront();
            lblColorCalibrado.BringToFront(); lblRutaGuardado.BringToFront(); dgvModelos.BringToFront();
            dgvImagenes.BringToFront(); pictureBoxPreview.BringToFront();
            cmbTipoFuente.BringToFront(); cmbCamaras.BringToFront(); txtStreamUrl.BringToFront(); btnGuardarFuente.BringToFront();
            btnIniciarCamara.BringToFront(); btnDetenerCamara.BringToFront(); btnConfigCam.BringToFront();
            // Mouse handlers drive ROI drawing on the video; Paint overlays the ROI and sub-ROIs
            // after the PictureBox draws the frame.
            pictureBoxCam.MouseDown += PictureBoxCam_MouseDown;
            pictureBoxCam.MouseMove += PictureBoxCam_MouseMove;
            pictureBoxCam.MouseUp += PictureBoxCam_MouseUp;
            pictureBoxCam.Paint += PictureBoxCam_Paint;
            cmbTipoFuente.SelectedIndexChanged += CmbTipoFuente_SelectedIndexChanged;
            btnIniciarCamara.Click += BtnIniciarCamara_Click;
            btnDetenerCamara.Click += BtnDetenerCamara_Click;
            btnGuardarFuente.Click += BtnGuardarFuente_Click;
            btnLimpiarROI.Click += BtnLimpiarROI_Click;
            btnTomarFoto.Click += BtnTomarFoto_Click;
            btnCalibrar.Click += BtnCalibrar_Click;
            btnToggleSubRoi.Click += BtnToggleSubRoi_Click;
            btnLimpiarSubRois.Click += BtnLimpiarSubRois_Click;
            btnBorrarImagenes.Click += BtnBorrarImagenes_Click;
            btnBorrarPerfilColor.Click += BtnBorrarPerfilColor_Click;
            // A new USB camera choice restarts capture only while a source is running; selections
            // made while DetectarCamaras loads the list and selections in MJPEG mode are ignored.
            cmbCamaras.SelectedIndexChanged += (s, ev) =>
            {
                if (_cargandoComboCamaras) return;
                if (EsFuenteRtspSeleccionada()) return;
                if (_camara != null && _camara.IsRunning)
                    IniciarCamaraSeleccionada();
            };
            // While stopped in MJPEG mode, Start is enabled only for a non-blank address; while
            // running, the button keeps the state that starting the source gave it.
            txtStreamUrl.TextChanged += (s, ev) =>
            {
                if (_camara != null && _camara.IsRunning) return;
                if (EsFuenteRtspSeleccionada())
                    btnIniciarCamara.Enabled = !string.IsNullOrWhiteSpace(txtStreamUrl.Text);
            };
        }

        /// <summary>
        /// Deletes only the selected model's stored color profile, after a Yes answer and the
        /// password check; ROI, sub-ROIs and image files stay. The label changes only when
        /// VisionColorProfileStore.Delete reports success.
        /// </summary>
        private void BtnBorrarPerfilColor_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_modeloActual))
            {
                MessageBox.Show("Selecciona un modelo primero.", "Borrar calibración",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var current = VisionColorProfileStore.Get(_modeloActual);
            if (current == null)
            {
                MessageBox.Show("El modelo no tiene calibración local guardada.", "Borrar calibración",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult confirm = MessageBox.Show(
                "¿Borrar el rango de color aprendido para " + _modeloActual + "?\n\n" +
                "No se borrarán ROI, sub-ROIs ni imágenes master.",
                "Borrar calibración",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
                
            // Short-circuit order: the password is asked only after the operator answers Yes.
            if (confirm != DialogResult.Yes || !PedirContrasena(FrontierCalibrationPassword)) return;

            if (VisionColorProfileStore.Delete(_modeloActual))
            {
                lblColorCalibrado.Text = "Perfil local: sin calibrar";
                MessageBox.Show("Calibración local borrada. Puedes calibrar el modelo desde cero.",
                    "Borrar calibración", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// These four names are the only values SeleccionarComboColor can select, so a stored color
        /// outside this list leaves the combo blank (index -1).
        /// </summary>
        private ComboBox CrearComboColor(int x, int y, int width)
        {
            var combo = new ComboBox
            {
                Left = x,
                Top = y,
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ZenlanixColors.BLUE_DARK,
                ForeColor = ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 9f)
            };
            combo.Items.AddRange(new object[] { "BLACK_MATE", "PIANO_BLACK", "SILVER", "ORANGE" });
            return combo;
        }

        /// <summary>
        /// Flips the drag mode used by PictureBoxCam_MouseUp; the button's color and text show the
        /// mode.
        /// </summary>
        private void BtnToggleSubRoi_Click(object sender, EventArgs e)
        {
            _modoSubRoi = !_modoSubRoi;
            btnToggleSubRoi.BackColor = _modoSubRoi ? ZenlanixColors.GREEN_OK : ZenlanixColors.BLUE_MID;
            btnToggleSubRoi.Text = _modoSubRoi ? "✔ Sub-ROI ON" : "➕ Sub-ROI";
        }

        /// <summary>
        /// Clears the in-memory lists before the store delete; EliminarSubRoisMySQL swallows store
        /// errors, so this handler never reports a failed delete.
        /// </summary>
        private void BtnLimpiarSubRois_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("¿Eliminar todos los sub-ROIs?", "Confirmar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _subRois.Clear(); _nombresSubRois.Clear();
            EliminarSubRoisMySQL(_modeloActual);
        }


        /// <summary>
        /// Labels get a transparent background so the page color shows through; the color defaults
        /// to off-white when none is given.
        /// </summary>
        private Label MkLabel(string text, int x, int y, int w, int h,
            float size = 10f, bool bold = false, Color? fore = null)
        {
            var l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h };
            l.Font      = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            l.ForeColor = fore ?? ZenlanixColors.OFF_WHITE;
            l.BackColor = Color.Transparent;
            return l;
        }

        /// <summary>
        /// Every button shares the flat style, bold 9 pt font, hand cursor and a 1 px light border;
        /// only text, bounds and colors vary.
        /// </summary>
        private Button MkBtn(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            var b = new Button
            {
                Text      = text,
                Left      = x,
                Top       = y,
                Width     = w,
                Height    = h,
                Font      = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = ZenlanixColors.BLUE_LIGHT;
            b.FlatAppearance.BorderSize  = 1;
            return b;
        }

        /// <summary>
        /// Learns a local Lab color range for letters and background of the selected model. The
        /// guards run in order: running camera, selected model, drawn ROI, at least one sub-ROI,
        /// then both expected colors chosen. The sampling runs on a background thread so the UI
        /// keeps receiving frames.
        /// </summary>
        private void BtnCalibrar_Click(object sender, EventArgs e)
        {
            if (_camara == null || !_camara.IsRunning)
            { MessageBox.Show("Inicia la cámara primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrEmpty(_modeloActual))
            { MessageBox.Show("Selecciona un modelo primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_roiReal.Width <= 0)
            { MessageBox.Show("Dibuja un ROI primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_subRois.Count == 0)
            { MessageBox.Show("Define al menos un sub-ROI para letras antes de calibrar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var esperadoLetras = cmbColorLetras?.SelectedItem?.ToString() ?? string.Empty;
            var esperadoPieza = cmbColorPieza?.SelectedItem?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(esperadoLetras) || string.IsNullOrWhiteSpace(esperadoPieza))
            { MessageBox.Show("Selecciona el color de letras (L) y de pieza/fondo (P).", "Calibración", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // 15 snapshots 250 ms apart take about 3.75 s plus measuring time; the same count is
            // the progress bar maximum and the index of the last master save.
            int numRefs = 15;
            // The progress form has no control box, so the operator cannot close it. Show(this) is
            // not modal, which keeps the UI thread pumping frames that the worker copies.
            var fProg = new Form
            {
                Text = "Calibrando...",
                Size = new Size(400, 160),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = ZenlanixColors.BLUE_DARK,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ControlBox = false
            };
            var lblP = new Label
            {
                Left = 12, Top = 12, Width = 370, Height = 24,
                Text = "Aprendiendo rango local de letras y fondo...",
                ForeColor = ZenlanixColors.CYAN,
                Font = new Font("Segoe UI", 10f)
            };
            var bar = new ProgressBar
            {
                Left = 12, Top = 44, Width = 370, Height = 28,
                Minimum = 0, Maximum = numRefs, Value = 0,
                Style = ProgressBarStyle.Continuous
            };
            var lblCount = new Label
            {
                Left = 12, Top = 78, Width = 370, Height = 22,
                Text = $"0 / {numRefs}",
                ForeColor = ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var lblTag = new Label
            {
                Left = 12, Top = 104, Width = 370, Height = 22,
                Text = "",
                ForeColor = ZenlanixColors.CYAN,
                Font = new Font("Segoe UI", 9f),
                TextAlign = ContentAlignment.MiddleCenter
            };
            fProg.Controls.AddRange(new Control[] { lblP, bar, lblCount, lblTag });
            fProg.Show(this);

            // Master crops go into a per-model folder whose name is made file-safe by
            // SanitizarNombre; CreateDirectory does nothing if it already exists.
            string carpeta = Path.Combine(QualaZa.QualaZaProduccion.CarpetaPrileLix, SanitizarNombre(_modeloActual));
            Directory.CreateDirectory(carpeta);
            // The model, ROI and sub-ROIs are taken now: picking another model in the grid while
            // the worker samples must not change what it reads nor where the profile is saved.
            string modelo = _modeloActual;
            Rectangle roiReal = _roiReal;
            var subRois = new List<Rectangle>(_subRois);

            // Worker thread; IsBackground lets the process exit without waiting for it. Any
            // exception outside the per-snapshot catch ends the run in the error branch below.
            new Thread(() =>
            {
                int refsTomadas = 0, mastersGuardados = 0;
                VisionColorProfile profile = null;
                try
                {
                    var labLetrasSamples = new List<OpenCvSharp.Scalar>();
                    var labPiezaSamples = new List<OpenCvSharp.Scalar>();
                    var letrasCoverage = new List<double>();
                    var piezaCoverage = new List<double>();
                    for (int i = 0; i < numRefs; i++)
                    {
                        Thread.Sleep(250);
                        Bitmap snap = null;
                        // The snapshot is copied on the UI thread and under _frameLock, so
                        // ActualizarCam cannot dispose _frameActual mid-copy. A missing frame
                        // skips the iteration without counting it or updating the progress.
                        Invoke(new Action(() => { if (_frameActual != null) lock (_frameLock) snap = new Bitmap(_frameActual); }));
                        if (snap == null) continue;
                        try
                        {
                            // The ROI is clipped to the snapshot: ROI X=1000 W=600 on a 1280 px
                            // wide frame gives a 280 px wide crop. No overlap skips the snapshot,
                            // and finally still disposes it.
                            var clamped = Rectangle.Intersect(roiReal, new Rectangle(0, 0, snap.Width, snap.Height));
                            if (clamped.Width > 0 && clamped.Height > 0)
                            {
                                var recorte = snap.Clone(clamped, snap.PixelFormat);
                                using (var roiMat = OpenCvSharp.Extensions.BitmapConverter.ToMat(recorte))
                                {
                                    // Sub-ROI rectangles are relative to the ROI, which matches
                                    // the crop's origin; only measurements marked EsValida add
                                    // samples and count toward refsTomadas.
                                    var measurement = MedirPerfilColorDesdeRoi(roiMat, subRois, esperadoLetras, esperadoPieza);
                                    if (measurement.EsValida)
                                    {
                                        labLetrasSamples.Add(measurement.LetrasLab.Value);
                                        labPiezaSamples.Add(measurement.PiezaLab.Value);
                                        letrasCoverage.Add(measurement.PorcentajeLetrasUtiles);
                                        piezaCoverage.Add(measurement.PorcentajePiezaUtil);
                                        refsTomadas++;
                                        // Masters are written at the 1st, 8th and 15th valid
                                        // sample, so at most three PNGs per run. The file name
                                        // uses the snapshot index: a first valid sample from
                                        // snapshot 3 is saved as roi_master_03_<timestamp>.png.
                                        if (refsTomadas == 1 || refsTomadas == 8 || refsTomadas == numRefs)
                                        {
                                            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                                            string master = Path.Combine(carpeta, $"roi_master_{i + 1:D2}_{ts}.png");
                                            recorte.Save(master, System.Drawing.Imaging.ImageFormat.Png);
                                            mastersGuardados++;
                                        }
                                    }
                                }
                                recorte.Dispose();
                            }
                            else continue;
                        }
                        catch { }
                        finally { snap.Dispose(); }

                        // The bar shows valid samples, not snapshots taken: 12 valid out of 15
                        // snapshots ends at 12 / 15.
                        int prog = refsTomadas;
                        if (fProg.IsHandleCreated)
                            fProg.Invoke(new Action(() =>
                            {
                                bar.Value = Math.Min(prog, numRefs);
                                lblCount.Text = $"{prog} / {numRefs}";
                                lblTag.Text = $"Ref maestra {prog}/{numRefs}";
                            }));
                    }

                    // Fewer than 8 valid pairs aborts; the exception reaches the catch below,
                    // which closes the progress form and shows the message.
                    if (labLetrasSamples.Count < 8 || labPiezaSamples.Count < 8)
                        throw new InvalidOperationException($"Solo hubo {Math.Min(labLetrasSamples.Count, labPiezaSamples.Count)} muestras válidas; se requieren al menos 8. Revisa iluminación, ROI y sub-ROIs.");

                    // Each Lab channel range is the 10th to 90th percentile of the samples,
                    // widened by 12 on L and 8 on a and b; coverage is the mean of the per-sample
                    // percentages.
                    profile = new VisionColorProfile
                    {
                        Modelo = modelo,
                        ColorLetrasEsperado = esperadoLetras,
                        ColorPiezaEsperado = esperadoPieza,
                        Letras = CrearRangoRobusto(labLetrasSamples, margenL: 12.0, margenAB: 8.0),
                        Pieza = CrearRangoRobusto(labPiezaSamples, margenL: 12.0, margenAB: 8.0),
                        PorcentajeLetrasUtiles = letrasCoverage.Average(),
                        PorcentajePiezaUtil = piezaCoverage.Average(),
                        MuestrasValidas = Math.Min(labLetrasSamples.Count, labPiezaSamples.Count),
                        FechaCalibracion = DateTime.Now,
                        Activo = true
                    };
                    // A stored profile with the same expected colors is merged in before saving;
                    // otherwise the new profile replaces it.
                    profile = FusionarPerfilAnterior(VisionColorProfileStore.Get(modelo), profile);
                    VisionColorProfileStore.Save(profile);

                    if (fProg.IsHandleCreated)
                        fProg.Invoke(new Action(() =>
                        {
                            // Labels are refreshed only if the calibrated model is still the
                            // selected one; the image grid is reloaded for whatever model is
                            // selected now.
                            if (modelo == _modeloActual) ActualizarEtiquetasColor(profile);
                            ActualizarGridImagenesPorModelo(_modeloActual);
                            fProg.Close();
                            MessageBox.Show(
                                $"✅ Calibración completa\n" +
                                $"Muestras válidas: {refsTomadas} | Masters nuevos: {mastersGuardados}\n" +
                                $"Perfil: L={profile.ColorLetrasEsperado} | P={profile.ColorPiezaEsperado}\n" +
                                $"Muestras válidas: {profile.MuestrasValidas}\n{carpeta}",
                                "Calibración", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                }
                catch (Exception ex)
                {
                    // If the progress form's handle is gone, the error is dropped without any
                    // message.
                    if (fProg.IsHandleCreated)
                        fProg.Invoke(new Action(() =>
                        {
                            fProg.Close();
                            MessageBox.Show("Error en calibración:\n" + ex.Message,
                                "Calibración", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Turns the ROI-relative sub-ROIs into OpenCV rectangles with the same values; they
        /// already fit roiMat, because the crop starts at the ROI origin.
        /// </summary>
        private VisionColorMeasurement MedirPerfilColorDesdeRoi(OpenCvSharp.Mat roiMat, List<Rectangle> subRois,
            string esperadoLetras, string esperadoPieza)
        {
            var subRoisMat = subRois.Select(sr => new OpenCvSharp.Rect(sr.X, sr.Y, sr.Width, sr.Height)).ToList();
            return QualaZa.CydaRio.MedirColorSeparado(
                roiMat, subRoisMat, esperadoLetras, esperadoPieza, null);
        }

        /// <summary>
        /// For L values whose 10th and 90th percentiles are 42 and 58, a margin of 12 gives LMin 30
        /// and LMax 70; a and b use their own percentiles and margin.
        /// </summary>
        private VisionLabRange CrearRangoRobusto(List<OpenCvSharp.Scalar> values, double margenL, double margenAB)
        {
            return new VisionLabRange
            {
                LMin = Percentil(values.Select(v => v.Val0), 0.10) - margenL,
                LMax = Percentil(values.Select(v => v.Val0), 0.90) + margenL,
                AMin = Percentil(values.Select(v => v.Val1), 0.10) - margenAB,
                AMax = Percentil(values.Select(v => v.Val1), 0.90) + margenAB,
                BMin = Percentil(values.Select(v => v.Val2), 0.10) - margenAB,
                BMax = Percentil(values.Select(v => v.Val2), 0.90) + margenAB
            };
        }

        /// <summary>
        /// Merges only when the old profile is valid and both expected colors match ignoring case.
        /// Coverage becomes a sample-weighted mean: 15 samples at 0.60 and 15 at 0.80 give (9 + 12)
        /// / 30 = 0.70. The sample count adds up but is capped at 500.
        /// </summary>
        private VisionColorProfile FusionarPerfilAnterior(VisionColorProfile anterior, VisionColorProfile actual)
        {
            if (anterior == null || !anterior.IsValid ||
                !string.Equals(anterior.ColorLetrasEsperado, actual.ColorLetrasEsperado, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(anterior.ColorPiezaEsperado, actual.ColorPiezaEsperado, StringComparison.OrdinalIgnoreCase))
                return actual;

            int totalSamples = anterior.MuestrasValidas + actual.MuestrasValidas;
            actual.Letras = FusionarRangoLimitado(anterior.Letras, actual.Letras, 6.0);
            actual.Pieza = FusionarRangoLimitado(anterior.Pieza, actual.Pieza, 6.0);
            actual.PorcentajeLetrasUtiles = ((anterior.PorcentajeLetrasUtiles * anterior.MuestrasValidas) +
                                             (actual.PorcentajeLetrasUtiles * actual.MuestrasValidas)) / Math.Max(1, totalSamples);
            actual.PorcentajePiezaUtil = ((anterior.PorcentajePiezaUtil * anterior.MuestrasValidas) +
                                          (actual.PorcentajePiezaUtil * actual.MuestrasValidas)) / Math.Max(1, totalSamples);
            actual.MuestrasValidas = Math.Min(500, totalSamples);
            return actual;
        }

        /// <summary>
        /// Each bound can only grow, by at most maxExpansion per merge. With old LMin 40 and max 6:
        /// new LMin 30 gives min(40, max(30, 34)) = 34; new LMin 45 gives min(40, 45) = 40.
        /// </summary>
        private VisionLabRange FusionarRangoLimitado(VisionLabRange anterior, VisionLabRange actual, double maxExpansion)
        {
            return new VisionLabRange
            {
                LMin = Math.Min(anterior.LMin, Math.Max(actual.LMin, anterior.LMin - maxExpansion)),
                LMax = Math.Max(anterior.LMax, Math.Min(actual.LMax, anterior.LMax + maxExpansion)),
                AMin = Math.Min(anterior.AMin, Math.Max(actual.AMin, anterior.AMin - maxExpansion)),
                AMax = Math.Max(anterior.AMax, Math.Min(actual.AMax, anterior.AMax + maxExpansion)),
                BMin = Math.Min(anterior.BMin, Math.Max(actual.BMin, anterior.BMin - maxExpansion)),
                BMax = Math.Max(anterior.BMax, Math.Min(actual.BMax, anterior.BMax + maxExpansion))
            };
        }

        /// <summary>
        /// Percentile with linear interpolation on the sorted values; an empty input gives 0. For
        /// [10, 20, 30, 40, 50] and p = 0.9: rank 3.6, so 40 + (50 - 40) * 0.6 = 46.
        /// </summary>
        private double Percentil(IEnumerable<double> source, double p)
        {
            var values = source.OrderBy(v => v).ToArray();
            if (values.Length == 0) return 0;
            double rank = (values.Length - 1) * p;
            int lo = (int)Math.Floor(rank);
            int hi = (int)Math.Ceiling(rank);
            if (lo == hi) return values[lo];
            return values[lo] + ((values[hi] - values[lo]) * (rank - lo));
        }

        /// <summary>
        /// Mean BGR-to-Lab color over the masked pixels; null for empty inputs or when fewer than
        /// 20 mask pixels are set, so a few stray pixels give no mean.
        /// </summary>
        private OpenCvSharp.Scalar? CalcularPromedioLab(OpenCvSharp.Mat roi, OpenCvSharp.Mat mask)
        {
            if (roi == null || roi.Empty() || mask == null || mask.Empty())
                return null; // Protección contra nulos

            if (OpenCvSharp.Cv2.CountNonZero(mask) < 20)
                return null;

            using (OpenCvSharp.Mat lab = new OpenCvSharp.Mat())
            {
                OpenCvSharp.Cv2.CvtColor(roi, lab, OpenCvSharp.ColorConversionCodes.BGR2Lab);
                return OpenCvSharp.Cv2.Mean(lab, mask);
            }
        }

        /// <summary>
        /// Channel-wise average of the first three channels; null for a null or empty list, so
        /// callers can tell "no data" from a zero color.
        /// </summary>
        private OpenCvSharp.Scalar? PromedioScalar(List<OpenCvSharp.Scalar> values)
        {
            if (values == null || values.Count == 0) return null;
            return new OpenCvSharp.Scalar(
                values.Average(v => v.Val0),
                values.Average(v => v.Val1),
                values.Average(v => v.Val2));
        }

        /// <summary>
        /// Read-only, full-row-select grids with no add row and fill-width columns, styled with the
        /// palette used for the rest of the page.
        /// </summary>
        private DataGridView CrearGrid(int x, int y, int w, int h)
        {
            var d = new DataGridView
            {
                Left             = x,
                Top              = y,
                Width            = w,
                Height           = h,
                BackgroundColor  = ZenlanixColors.BLUE_DARK,
                ForeColor        = ZenlanixColors.OFF_WHITE,
                GridColor        = ZenlanixColors.BLUE_LIGHT,
                BorderStyle      = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                ReadOnly         = true,
                SelectionMode    = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false
            };
            d.ColumnHeadersDefaultCellStyle.BackColor = ZenlanixColors.BLUE_LIGHT;
            d.ColumnHeadersDefaultCellStyle.ForeColor = ZenlanixColors.WHITE;
            d.ColumnHeadersDefaultCellStyle.Font      = new Font("Segoe UI", 10f, FontStyle.Bold);
            d.ColumnHeadersHeight                     = 32;
            d.DefaultCellStyle.Font                   = new Font("Segoe UI", 10f);
            d.DefaultCellStyle.Padding                = new Padding(5, 2, 5, 2);
            d.DefaultCellStyle.BackColor              = ZenlanixColors.BLUE_DARK;
            d.DefaultCellStyle.ForeColor              = ZenlanixColors.OFF_WHITE;
            d.DefaultCellStyle.SelectionBackColor     = ZenlanixColors.BLUE_LIGHT;
            d.DefaultCellStyle.SelectionForeColor     = ZenlanixColors.WHITE;
            d.AlternatingRowsDefaultCellStyle.BackColor         = ZenlanixColors.BLUE_MID;
            d.AlternatingRowsDefaultCellStyle.SelectionBackColor = ZenlanixColors.BLUE_LIGHT;
            d.AlternatingRowsDefaultCellStyle.SelectionForeColor = ZenlanixColors.WHITE;
            d.RowTemplate.Height = 32;
            d.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            return d;
        }

        /// <summary>
        /// Binds the model and client model columns from ModeloEstacion, sorted by model, to the
        /// grid; a failure shows a warning and leaves the grid unbound.
        /// </summary>
        private void CargarModelosSQLite()
        {
            try
            {
                string connStr = "Data Source=" + Program.dbPath + ";Version=3;";
                using (var conn = new System.Data.SQLite.SQLiteConnection(connStr))
                {
                    conn.Open();
                    using (var adapter = new System.Data.SQLite.SQLiteDataAdapter(
                        "SELECT modelo, modeloCliente FROM ModeloEstacion ORDER BY modelo", conn))
                    {
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        dgvModelos.DataSource = dt;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("SQLite – modelos:\n"  + ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Header clicks (row -1) are ignored. This handler is attached to both CellClick and
        /// CellContentClick, so a click on cell content can run the selection twice for the same
        /// row.
        /// </summary>
        private void DgvModelos_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            SeleccionarModeloDesdeFila(e.RowIndex);
        }

        /// <summary>
        /// Keyboard and programmatic row changes also select a model; calls raised while a
        /// selection is already running are skipped.
        /// </summary>
        private void DgvModelos_SelectionChanged(object sender, EventArgs e)
        {
            if (_seleccionandoModelo || dgvModelos == null || dgvModelos.CurrentRow == null) return;
            SeleccionarModeloDesdeFila(dgvModelos.CurrentRow.Index);
        }

        /// <summary>
        /// Makes the row the current model. It clears the ROI first, then loads the color profile,
        /// ROI, sub-ROIs and images; the ROI must be loaded before the sub-ROIs, which are drawn
        /// relative to it. The guard is reset in finally even if a load throws.
        /// </summary>
        private void SeleccionarModeloDesdeFila(int rowIndex)
        {
            if (_seleccionandoModelo || dgvModelos == null || rowIndex < 0 || rowIndex >= dgvModelos.Rows.Count) return;
            if (!dgvModelos.Columns.Contains("modelo"))
            {
                MessageBox.Show("El grid de modelos no trae la columna 'modelo'.", "ConfigVision", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string nuevoModelo = dgvModelos.Rows[rowIndex].Cells["modelo"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(nuevoModelo)) return;

            _seleccionandoModelo = true;
            _modeloActual = nuevoModelo;
            _roiReal = _roiTemp = Rectangle.Empty;
            lblModelo.Text = "Modelo: " + _modeloActual;
            lblROI.Text = "ROI: sin definir";
            lblRoiEstado.Text = "Cargando ROI...";
            lblRoiEstado.ForeColor = ZenlanixColors.CYAN;

            // All rows are first reset to the default colors so that only the new row keeps the
            // highlight.
            foreach (DataGridViewRow r in dgvModelos.Rows)
            {
                r.DefaultCellStyle.BackColor = ZenlanixColors.BLUE_DARK;
                r.DefaultCellStyle.ForeColor = ZenlanixColors.OFF_WHITE;
            }
            dgvModelos.Rows[rowIndex].DefaultCellStyle.BackColor = ZenlanixColors.BLUE_LIGHT;
            dgvModelos.Rows[rowIndex].DefaultCellStyle.ForeColor = ZenlanixColors.WHITE;
            btnTomarFoto.Enabled = _camara != null && _camara.IsRunning && !string.IsNullOrEmpty(_modeloActual);

            try
            {
                CargarPerfilColorModelo(_modeloActual);
                CargarROIdesdeMySQL(_modeloActual);
                CargarSubRoisMySQL(_modeloActual);
                ActualizarGridImagenesPorModelo(_modeloActual);
                pictureBoxCam?.Invalidate();
            }
            finally
            {
                _seleccionandoModelo = false;
            }
        }

        /// <summary>
        /// With no stored profile both color combos are cleared; otherwise they and the labels take
        /// the stored values.
        /// </summary>
        private void CargarPerfilColorModelo(string modelo)
        {
            var current = VisionColorProfileStore.Get(modelo);
            if (current == null)
            {
                cmbColorLetras.SelectedIndex = -1;
                cmbColorPieza.SelectedIndex = -1;
                lblColorCalibrado.Text = "Perfil local: sin calibrar";
            }
            else
            {
                SeleccionarComboColor(cmbColorLetras, current.ColorLetrasEsperado);
                SeleccionarComboColor(cmbColorPieza, current.ColorPiezaEsperado);
                ActualizarEtiquetasColor(current);
            }
        }

        /// <summary>
        /// Matches by trimmed upper-case text against the fixed list: " silver " selects SILVER,
        /// and any unknown or null value sets index -1, which clears the combo.
        /// </summary>
        private void SeleccionarComboColor(ComboBox combo, string color)
        {
            int idx = combo.Items.IndexOf((color ?? string.Empty).Trim().ToUpperInvariant());
            combo.SelectedIndex = idx;
        }

        /// <summary>
        /// Shows the expected colors and the sample count and coverage of a learned profile;
        /// coverage values are formatted as whole percentages.
        /// </summary>
        private void ActualizarEtiquetasColor(VisionColorProfile profile)
        {
            if (profile == null) return;
            SeleccionarComboColor(cmbColorLetras, profile.ColorLetrasEsperado);
            SeleccionarComboColor(cmbColorPieza, profile.ColorPiezaEsperado);
            lblColorEsperado.Text = "L=" + profile.ColorLetrasEsperado + " | P=" + profile.ColorPiezaEsperado;
            lblColorCalibrado.Text =
                $"Perfil local: {profile.MuestrasValidas} muestras | segmentación L={profile.PorcentajeLetrasUtiles:P0} P={profile.PorcentajePiezaUtil:P0}";
        }

        /// <summary>
        /// Variant for model profiles that shows expected and calibrated colors; a dash replaces a
        /// pair only when both of its sides are blank.
        /// </summary>
        private void ActualizarEtiquetasColor(VisionModelProfile profile)
        {
            string esperadoLetras = profile?.ColorLetrasEsperado ?? string.Empty;
            string esperadoPieza = profile?.ColorPiezaEsperado ?? string.Empty;
            string calibradoLetras = profile?.ColorLetrasCalibrado ?? string.Empty;
            string calibradoPieza = profile?.ColorPiezaCalibrado ?? string.Empty;

            lblColorEsperado.Text = string.IsNullOrWhiteSpace(esperadoLetras) && string.IsNullOrWhiteSpace(esperadoPieza)
                ? "Esperado: —"
                : "Esperado: L=" + esperadoLetras + " | P=" + esperadoPieza;

            lblColorCalibrado.Text = string.IsNullOrWhiteSpace(calibradoLetras) && string.IsNullOrWhiteSpace(calibradoPieza)
                ? "Calibrado: —"
                : "Calibrado: L=" + calibradoLetras + " | P=" + calibradoPieza;
        }

        /// <summary>
        /// Reads the frame size under _frameLock; it reports 0 x 0 before the first frame, and the
        /// store calls then receive that size.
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
        /// The lookup size is recorded before loading, so ActualizarCam does not trigger another
        /// load for the same frame size. A failing load is not retried until the size changes or
        /// the model is reselected. A fallback result is shown in orange with the current
        /// resolution to recalibrate for.
        /// </summary>
        private void CargarROIdesdeMySQL(string modelo)
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                _lastRoiLookupFrameW = frameWidth;
                _lastRoiLookupFrameH = frameHeight;

                var result = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
                if (result.Found)
                {
                    _roiReal = result.Roi;
                    _roiFrameW = result.FrameWidth;
                    _roiFrameH = result.FrameHeight;
                    lblROI.Text = $"ROI:  X={_roiReal.X}  Y={_roiReal.Y}  " +
                                  $"W={_roiReal.Width}  H={_roiReal.Height}";
                    lblRoiEstado.Text = result.IsLegacyFallback && frameWidth > 0 && frameHeight > 0
                        ? $"⚠ ROI legacy 0x0 usado; recalibra para {frameWidth}x{frameHeight}"
                        : $"✔ ROI guardado {_roiFrameW}x{_roiFrameH}";
                    lblRoiEstado.ForeColor = result.IsLegacyFallback ? Color.Orange : ZenlanixColors.GREEN_OK;
                }
                else
                {
                    _roiReal = Rectangle.Empty;
                    _roiFrameW = frameWidth;
                    _roiFrameH = frameHeight;
                    lblROI.Text       = "ROI: sin definir";
                    lblRoiEstado.Text = frameWidth > 0 && frameHeight > 0
                        ? $"⚠ Sin ROI para {frameWidth}x{frameHeight} — dibuja uno y toma foto"
                        : "⚠ Sin ROI — dibuja uno y toma foto para darlo de alta";
                    lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
                }
                pictureBoxCam?.Invalidate();
            }
            catch
            {
                _roiReal = Rectangle.Empty;
                lblROI.Text = "ROI: sin definir";
                pictureBoxCam?.Invalidate();
            }
        }

        /// <summary>
        /// Stores the ROI under the current frame resolution and records that size as the ROI's
        /// own; does nothing without a model or ROI. Store errors are shown, not rethrown.
        /// </summary>
        private void GuardarROIenMySQL()
        {
            if (string.IsNullOrEmpty(_modeloActual) || _roiReal.Width <= 0) return;
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                VisionRoiStore.SaveRoi(_modeloActual, _roiReal, frameWidth, frameHeight);
                _roiFrameW = frameWidth;
                _roiFrameH = frameHeight;
                lblRoiEstado.Text = $"✔ ROI guardado {_roiFrameW}x{_roiFrameH}";
                lblRoiEstado.ForeColor = ZenlanixColors.GREEN_OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error ROI MySQL:\n" + ex.Message,
                    "MySQL", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes only the ROI stored for the current frame resolution and reports success as a
        /// bool for BtnLimpiarROI_Click.
        /// </summary>
        private bool EliminarROIenMySQL()
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                VisionRoiStore.DeleteRoi(_modeloActual, frameWidth, frameHeight);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar ROI:\n" + ex.Message,
                                "MySQL", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Converts the dragged display rectangle to frame pixels. For a 1280x720 frame in a
        /// 1034x641 box, the image occupies 1034x581 at Y offset 30, so a drag at (100,130) of size
        /// 200x100 becomes about X=123 Y=123 W=247 H=123.
        /// </summary>
        private void PictureBoxCam_MouseUp(object sender, MouseEventArgs e)
        {
            _dibujando = false;
            // Drags of 2 px or less, such as a plain click, are ignored.
            if (_roiTemp.Width <= 2 || _roiTemp.Height <= 2 || _frameActual == null) return;

            Rectangle rectImg = ObtenerRectImagenEnPb(pictureBoxCam, _frameActual);
            float sx = (float)_frameActual.Width  / rectImg.Width;
            float sy = (float)_frameActual.Height / rectImg.Height;

            int realX = (int)((_roiTemp.X - rectImg.X) * sx);
            int realY = (int)((_roiTemp.Y - rectImg.Y) * sy);
            int realW = (int)(_roiTemp.Width  * sx);
            int realH = (int)(_roiTemp.Height * sy);
            // Clamps the origin to the frame and trims width and height at the right and bottom
            // edges; a result of 2 px or less is dropped.
            realX = Math.Max(0, realX); realY = Math.Max(0, realY);
            realW = Math.Min(realW, _frameActual.Width  - realX);
            realH = Math.Min(realH, _frameActual.Height - realY);
            if (realW <= 2 || realH <= 2) return;

            Rectangle roiNuevo = new Rectangle(realX, realY, realW, realH);
            // Sub-ROI mode stores the rectangle relative to the ROI, and it must lie fully inside
            // the ROI. Each sub-ROI is named sub_N, where N is the current count plus one, and is
            // saved at once.
            if (_modoSubRoi && _roiReal.Width > 0)
            {
                var sr = new Rectangle(realX - _roiReal.X, realY - _roiReal.Y, realW, realH);
                if (sr.X < 0 || sr.Y < 0 || sr.Right > _roiReal.Width || sr.Bottom > _roiReal.Height)
                {
                    MessageBox.Show("El sub-ROI debe estar dentro del ROI principal.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string nombre = $"sub_{_subRois.Count + 1}";
                _subRois.Add(sr);
                _nombresSubRois.Add(nombre);
                GuardarSubRoiMySQL(_modeloActual, nombre, sr);
                return;
            }

            // Replacing an existing ROI needs a Yes answer and the password. It is then saved
            // immediately; on success GuardarROIenMySQL overwrites the orange status with the
            // saved text.
            if (_roiReal.Width > 0)
            {
                var result = MessageBox.Show(
                    "Ya existe un ROI para este modelo:\n" +
                    $"  Actual:  X={_roiReal.X} Y={_roiReal.Y} W={_roiReal.Width} H={_roiReal.Height}\n" +
                    $"  Nuevo:   X={roiNuevo.X} Y={roiNuevo.Y} W={roiNuevo.Width} H={roiNuevo.Height}\n\n" +
                    "¿Deseas actualizar el ROI? (requiere contraseña)",
                    "Actualizar ROI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result != DialogResult.Yes) return;
                if (!PedirContrasena("ingAlta$")) return;

                _roiReal = roiNuevo;
                lblROI.Text       = $"ROI:  X={realX}  Y={realY}  W={realW}  H={realH}";
                lblRoiEstado.Text = "⚠ ROI modificado — se guardará al tomar foto";
                lblRoiEstado.ForeColor = Color.Orange;
                GuardarROIenMySQL();
                pictureBoxCam?.Invalidate();
            }
            else
            {
                // A first ROI is kept only in memory until a capture is confirmed in
                // BtnTomarFoto_Click.
                _roiReal = roiNuevo;
                lblROI.Text       = $"ROI:  X={realX}  Y={realY}  W={realW}  H={realH}";
                lblRoiEstado.Text = "⚠ ROI nuevo — se dará de alta al tomar foto";
                lblRoiEstado.ForeColor = Color.Orange;
                pictureBoxCam?.Invalidate();
            }
        }

        /// <summary>
        /// Copies the frame under the lock, crops it to the clipped ROI and asks for confirmation.
        /// GuardarROI then writes the crop and stores the ROI only when no exact-resolution ROI
        /// exists yet.
        /// </summary>
        private void BtnTomarFoto_Click(object sender, EventArgs e)
        {
            if (_camara == null || !_camara.IsRunning)
            { MessageBox.Show("Inicia la cámara primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrEmpty(_modeloActual))
            { MessageBox.Show("Selecciona un modelo primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_frameActual == null)
            { MessageBox.Show("Espera a que la cámara cargue el primer frame.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_roiReal.Width <= 0 || _roiReal.Height <= 0)
            { MessageBox.Show("Dibuja un ROI sobre el video primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            Bitmap frameActual;
            lock (_frameLock) { frameActual = (Bitmap)_frameActual.Clone(); }
            var clamped = Rectangle.Intersect(_roiReal, new Rectangle(0, 0, frameActual.Width, frameActual.Height));
            // An ROI entirely outside the frame yields an empty crop; the copy is disposed and
            // nothing is saved.
            if (clamped.Width <= 0 || clamped.Height <= 0) { frameActual.Dispose(); return; }

            Bitmap recorte = frameActual.Clone(clamped, frameActual.PixelFormat);
            frameActual.Dispose();
            bool confirmado = MostrarVistaPrevia(recorte);
            // The preview dialog does not dispose the crop, so it is released here on cancel and
            // by GuardarROI on confirm.
            if (!confirmado) { recorte.Dispose(); return; }
            
            bool esNuevoROI = !RoiExisteEnMySQL(_modeloActual);
            GuardarROI(recorte, guardarRoi: esNuevoROI);
        }

        /// <summary>
        /// A fallback match counts as missing, so a capture at a new resolution stores the ROI
        /// again for that size; store errors also report false.
        /// </summary>
        private bool RoiExisteEnMySQL(string modelo)
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                var result = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
                return result.Found && !result.IsLegacyFallback;
            }
            catch { return false; }
        }

        /// <summary>
        /// Takes ownership of the crop and disposes it after saving it as
        /// roi_&lt;timestamp&gt;.png. The counter then counts only roi_master_*.png files, so these
        /// capture files do not raise it.
        /// </summary>
        private void GuardarROI(Bitmap recorte, bool guardarRoi = false)
        {
            try
            {
                string carpeta = Path.Combine(QualaZa.QualaZaProduccion.CarpetaPrileLix, SanitizarNombre(_modeloActual));
                Directory.CreateDirectory(carpeta);
                string ts   = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string ruta = Path.Combine(carpeta, "roi_" + ts + ".png");
                recorte.Save(ruta, System.Drawing.Imaging.ImageFormat.Png);
                recorte.Dispose();

                // Guarda ROI en MySQL solo si es dato nuevo
                if (guardarRoi)
                {
                    GuardarROIenMySQL();
                    lblRoiEstado.Text      = "✔ ROI dado de alta";
                    lblRoiEstado.ForeColor = ZenlanixColors.GREEN_OK;
                }

                int total = Directory.GetFiles(carpeta, "roi_master_*.png").Length;
                lblContadorFotos.Text = $"Fotos: {total}";
                lblRutaGuardado.Text  = carpeta;
                ActualizarGridImagenesPorModelo(_modeloActual);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar: " + ex.Message,
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A ROI stored for the current resolution needs a Yes answer and the password, and memory
        /// is cleared only after the store delete succeeds. A ROI that exists only in memory is
        /// cleared without asking. Sub-ROIs are not touched.
        /// </summary>
        private void BtnLimpiarROI_Click(object sender, EventArgs e)
        {
            if (_roiReal.Width > 0 && RoiExisteEnMySQL(_modeloActual))
            {
                var result = MessageBox.Show(
                    "¿Eliminar el ROI guardado de este modelo? (requiere contraseña)",
                    "Eliminar ROI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes) return;
                if (!PedirContrasena("ingAlta$")) return;

                if (EliminarROIenMySQL())
                {
                    _roiTemp = _roiReal = Rectangle.Empty;
                    lblROI.Text       = "ROI: sin definir";
                    lblRoiEstado.Text = "⚠ Sin ROI";
                    lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
                }
            }
            else
            {
                _roiTemp = _roiReal = Rectangle.Empty;
                lblROI.Text       = "ROI: sin definir";
                lblRoiEstado.Text = "⚠ Sin ROI";
                lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
            }
        }

        /// <summary>
        /// Modal password dialog. Cancel or closing the window returns false without a message; the
        /// typed text must equal the expected value exactly (case-sensitive). The form is disposed
        /// in finally on every path.
        /// </summary>
        private bool PedirContrasena(string passwordEsperado = "ingAlta$")
        {
            var frm = new Form
            {
                Text            = "Contraseña requerida",
                Size            = new Size(340, 160),
                StartPosition   = FormStartPosition.CenterScreen,
                BackColor       = ZenlanixColors.BLUE_DARK,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false,
                MinimizeBox     = false
            };
            var lbl = new Label
            {
                Text      = "Ingresa la contraseña:",
                Left      = 12, Top = 14, Width = 300, Height = 20,
                ForeColor = ZenlanixColors.OFF_WHITE,
                Font      = new Font("Segoe UI", 10f)
            };
            var txt = new TextBox
            {
                Left = 12, Top = 38, Width = 300, Height = 28,
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 11f)
            };
            var btnOk = new Button
            {
                Text = "✔ Aceptar", Left = 12, Top = 78, Width = 140, Height = 36,
                BackColor = ZenlanixColors.GREEN_OK, ForeColor = ZenlanixColors.BLUE_DARK,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            var btnNo = new Button
            {
                Text = "✖ Cancelar", Left = 160, Top = 78, Width = 140, Height = 36,
                BackColor = ZenlanixColors.RED_ALERT, ForeColor = ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            frm.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnNo });
            frm.AcceptButton = btnOk;
            try
            {
                if (frm.ShowDialog(this) != DialogResult.OK) return false;
                if (txt.Text != passwordEsperado)
                {
                    MessageBox.Show("Contraseña incorrecta.", "Acceso denegado",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                return true;
            }
            finally { frm?.Dispose(); }
        }

        /// <summary>
        /// Applies the saved source settings to the controls; an unknown type falls back to USB.
        /// The camera is matched by moniker, then by name, then defaults to the first entry. Combo
        /// indexes line up with _camarasDisponibles because DetectarCamaras fills both in the same
        /// order.
        /// </summary>
        private void CargarConfiguracionFuenteEnUi()
        {
            if (cmbTipoFuente == null) return;

            string tipoNormalizado = Program.NormalizeVisionSourceType(Program.visionSourceType);
            cmbTipoFuente.SelectedItem = tipoNormalizado;
            if (cmbTipoFuente.SelectedIndex < 0)
                cmbTipoFuente.SelectedItem = "USB";

            txtStreamUrl.Text = VisionSourceSettings.GetRtspEndpointInputValue(Program.visionStreamUrl);

            if (_camarasDisponibles.Count > 0)
            {
                int idx = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));
                if (idx < 0 && !string.IsNullOrWhiteSpace(Program.visionUsbName))
                {
                    idx = _camarasDisponibles.FindIndex(cam =>
                        string.Equals(cam.Name, Program.visionUsbName, StringComparison.OrdinalIgnoreCase));
                }
                if (idx < 0)
                    idx = 0;
                if (idx >= 0 && idx < cmbCamaras.Items.Count)
                    cmbCamaras.SelectedIndex = idx;
            }

            ActualizarControlesFuente();
        }

        /// <summary>
        /// Refills the camera list. With no devices, one placeholder item is shown while
        /// _camarasDisponibles stays empty, which other methods read as "no cameras". The saved
        /// camera is matched by moniker, then by name, else the first one is selected.
        /// </summary>
        private void DetectarCamaras()
        {
            _cargandoComboCamaras = true;
            try
            {
                _camarasDisponibles = DirectShowFrameSource.EnumerateDevices();
                cmbCamaras.Items.Clear();

                if (_camarasDisponibles.Count == 0)
                {
                    cmbCamaras.Items.Add("Sin cámaras USB detectadas");
                    cmbCamaras.SelectedIndex = 0;
                    return;
                }

                foreach (var camara in _camarasDisponibles)
                    cmbCamaras.Items.Add(camara.Name);

                int idx = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));
                if (idx < 0 && !string.IsNullOrWhiteSpace(Program.visionUsbName))
                {
                    idx = _camarasDisponibles.FindIndex(cam =>
                        string.Equals(cam.Name, Program.visionUsbName, StringComparison.OrdinalIgnoreCase));
                }

                cmbCamaras.SelectedIndex = idx >= 0 ? idx : 0;
            }
            finally
            {
                _cargandoComboCamaras = false;
                ActualizarControlesFuente();
            }
        }

        private void CmbTipoFuente_SelectedIndexChanged(object sender, EventArgs e)
        {
            ActualizarControlesFuente();
        }

        /// <summary>
        /// Starts the saved source at load. MJPEG needs a saved address. USB needs the saved camera
        /// found by moniker or name, with no fallback to the first camera, unlike the combo
        /// selection at load. A missing source stops capture and shows the reason.
        /// </summary>
        private void AutoiniciarCamaraGuardada()
        {
            if (_cerrando || IsDisposed || !IsHandleCreated) return;

            string tipo = Program.NormalizeVisionSourceType(Program.visionSourceType);
            if (string.Equals(tipo, "MJPEG", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(Program.visionStreamUrl))
                {
                    DetenerCamaraSinError("Camara MJPEG no configurada.");
                    return;
                }

                cmbTipoFuente.SelectedItem = "MJPEG";
                txtStreamUrl.Text = VisionSourceSettings.GetRtspEndpointInputValue(Program.visionStreamUrl);
                IniciarCamaraSeleccionada();
                return;
            }

            cmbTipoFuente.SelectedItem = "USB";
            if (_camarasDisponibles == null || _camarasDisponibles.Count == 0)
            {
                DetenerCamaraSinError("Camara guardada no detectada.");
                return;
            }

            int idx = -1;
            if (!string.IsNullOrWhiteSpace(Program.visionUsbMoniker))
            {
                idx = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));
            }
            if (idx < 0 && !string.IsNullOrWhiteSpace(Program.visionUsbName))
            {
                idx = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.Name, Program.visionUsbName, StringComparison.OrdinalIgnoreCase));
            }

            if (idx < 0)
            {
                DetenerCamaraSinError("Camara guardada no detectada.");
                return;
            }

            // The combo handler does not restart anything here, because no source is running yet;
            // the next call starts it.
            cmbCamaras.SelectedIndex = idx;
            IniciarCamaraSeleccionada();
        }

        /// <summary>
        /// Stops any running source, then posts the status text and the button reset to the UI
        /// thread, because the stop callback runs on a worker thread.
        /// </summary>
        private void DetenerCamaraSinError(string estado)
        {
            DetenerCamaraAsync(() =>
            {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    lblRoiEstado.Text = estado;
                    lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
                    btnDetenerCamara.Enabled = false;
                    btnConfigCam.Enabled = false;
                    btnTomarFoto.Enabled = false;
                    ActualizarControlesFuente();
                }));
            });
        }

        /// <summary>
        /// Saves the source chosen in the controls for this station; a combo index of -1 becomes 0.
        /// While a source runs it is restarted so the new setting takes effect at once.
        /// </summary>
        private void BtnGuardarFuente_Click(object sender, EventArgs e)
        {
            try
            {
                int fallback = Math.Max(0, cmbCamaras?.SelectedIndex ?? 0);
                var settings = CrearAjustesFuenteDesdeUi(fallback);
                if (settings.IsRtsp && string.IsNullOrWhiteSpace(settings.StreamUrl))
                {
                    MessageBox.Show("Captura la IP de la cámara MJPEG antes de guardar.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!settings.IsRtsp && _camarasDisponibles.Count == 0)
                {
                    MessageBox.Show("No hay cámaras USB disponibles para guardar como fuente activa.",
                        "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                VisionStationSettingsStore.SaveToLocalModo(settings);
                MessageBox.Show("La conexión de visión quedó guardada para esta estación.",
                    "Visión", MessageBoxButtons.OK, MessageBoxIcon.Information);

                if (_camara != null && _camara.IsRunning)
                    IniciarCamaraSeleccionada();
                else
                    ActualizarControlesFuente();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar la conexión de visión.\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the type combo and falls back to the saved type when nothing is selected; true
        /// only when the normalized type is MJPEG.
        /// </summary>
        private bool EsFuenteRtspSeleccionada()
        {
            string tipo = cmbTipoFuente?.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(tipo))
                tipo = Program.visionSourceType;
            return string.Equals(
                Program.NormalizeVisionSourceType(tipo),
                "MJPEG",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Swaps the camera combo and the address box, which share one position, and sets each
        /// button from the running state. A running source disables Start whatever the other inputs
        /// hold.
        /// </summary>
        private void ActualizarControlesFuente()
        {
            bool esRtsp = EsFuenteRtspSeleccionada();
            bool hayCamaras = _camarasDisponibles.Count > 0;

            lblFuenteDetalle.Text = esRtsp
                ? "🔗 IP cámara MJPEG:"
                : "📷 Cámara USB:";

            cmbCamaras.Visible = !esRtsp;
            cmbCamaras.Enabled = !esRtsp && hayCamaras;
            txtStreamUrl.Visible = esRtsp;
            txtStreamUrl.Enabled = esRtsp;

            if (!esRtsp && cmbCamaras.Items.Count == 0)
            {
                cmbCamaras.Items.Add("Sin cámaras USB detectadas");
                cmbCamaras.SelectedIndex = 0;
            }

            bool running = _camara != null && _camara.IsRunning;
            btnDetenerCamara.Enabled = running;
            // SupportsConfigurationDialog is read only when running is true, so _camara is not
            // null at that point.
            btnConfigCam.Enabled = running && !esRtsp && _camara.SupportsConfigurationDialog;
            btnTomarFoto.Enabled = running && !string.IsNullOrWhiteSpace(_modeloActual);

            if (running)
            {
                btnIniciarCamara.Enabled = false;
                return;
            }

            if (esRtsp)
                btnIniciarCamara.Enabled = !string.IsNullOrWhiteSpace(txtStreamUrl.Text);
            else
                btnIniciarCamara.Enabled = hayCamaras;
        }

        /// <summary>
        /// Starts from the saved USB identity and overrides it with the chosen camera only for USB
        /// with an index inside _camarasDisponibles. With the placeholder item selected and no
        /// devices, the saved identity is kept.
        /// </summary>
        private VisionSourceSettings CrearAjustesFuenteDesdeUi(int fallbackCameraIndex)
        {
            var settings = new VisionSourceSettings
            {
                SourceType = EsFuenteRtspSeleccionada()
                    ? "MJPEG"
                    : "USB",
                StreamUrl = VisionSourceSettings.NormalizeRtspStreamInput(txtStreamUrl?.Text?.Trim() ?? string.Empty),
                FallbackCameraIndex = Math.Max(0, fallbackCameraIndex),
                UsbMoniker = Program.visionUsbMoniker ?? string.Empty,
                UsbName = Program.visionUsbName ?? string.Empty
            };

            if (!settings.IsRtsp && fallbackCameraIndex >= 0 && fallbackCameraIndex < _camarasDisponibles.Count)
            {
                var camara = _camarasDisponibles[fallbackCameraIndex];
                settings.UsbMoniker = camara.MonikerString ?? string.Empty;
                settings.UsbName = camara.Name ?? string.Empty;
            }

            return settings;
        }

        /// <summary>
        /// Settings are read before the stop, so the new source uses the controls as they were at
        /// the call. Events are attached before Start so no early frame is missed, and _camara is
        /// assigned only after Start returns. If creation or start throws, the error is shown and
        /// _camara stays null.
        /// </summary>
        private void IniciarCamaraSeleccionada()
        {
            int idx = Math.Max(0, cmbCamaras?.SelectedIndex ?? 0);
            VisionSourceSettings settings = CrearAjustesFuenteDesdeUi(idx);

            if (settings.IsRtsp && string.IsNullOrWhiteSpace(settings.StreamUrl))
            {
                Camara_SourceError("IP MJPEG vacía");
                return;
            }

            if (!settings.IsRtsp && _camarasDisponibles.Count == 0)
            {
                Camara_SourceError("No se encontró una cámara USB disponible");
                return;
            }

            DetenerCamaraAsync(() =>
            {
                if (!IsHandleCreated || IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        IVisionFrameSource nuevaFuente = VisionFrameSourceFactory.Create(settings);
                        nuevaFuente.FrameReceived += Camara_NewFrame;
                        nuevaFuente.SourceError += Camara_SourceError;
                        nuevaFuente.Start();
                        _camara = nuevaFuente;
                        _cameraFaultActive = false;
                        pictureBoxCam.BringToFront();
                        btnIniciarCamara.Enabled = false;
                        btnDetenerCamara.Enabled = true;
                        btnConfigCam.Enabled = nuevaFuente.SupportsConfigurationDialog;
                        btnTomarFoto.Enabled = !string.IsNullOrEmpty(_modeloActual);
                    }
                    catch (Exception ex) { Camara_SourceError(ex.Message); }
                }));
            });
        }

        private void BtnIniciarCamara_Click(object sender, EventArgs e)
        {
            IniciarCamaraSeleccionada();
        }

        private void BtnDetenerCamara_Click(object sender, EventArgs e)
        {
            DetenerCamaraAsync(() =>
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() =>
                    {
                        ActualizarControlesFuente();
                        btnDetenerCamara.Enabled = false;
                        btnTomarFoto.Enabled     = false;
                        btnConfigCam.Enabled     = false;
                    }));
            });
        }

        /// <summary>
        /// Nulls _camara first and detaches the form's handlers, so no frame or error arrives from
        /// a source that is shutting down. Disposal runs on a background thread. onStopped then
        /// runs on that thread, or on the caller's thread when nothing was running, so callbacks
        /// must marshal to the UI themselves.
        /// </summary>
        private void DetenerCamaraAsync(Action onStopped = null)
        {
            var vieja = _camara;
            _camara = null;

            if (vieja == null)
            {
                onStopped?.Invoke();
                return;
            }

            // Desacoplar el form primero para no recibir frames de una cámara en apagado.
            vieja.FrameReceived -= Camara_NewFrame;
            vieja.SourceError -= Camara_SourceError;

            var t = new Thread(() =>
            {
                try { vieja.Dispose(); } catch { }
                finally { onStopped?.Invoke(); }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the source's thread and takes ownership of the bitmap. It is disposed right away
        /// when the form is closing or gone; otherwise it becomes the single pending frame.
        /// </summary>
        private void Camara_NewFrame(Bitmap frame)
        {
            if (_cerrando || pictureBoxCam == null || pictureBoxCam.IsDisposed || !IsHandleCreated || IsDisposed)
            {
                frame.Dispose();
                return;
            }

            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = frame;
            }

            // Coalesce UI updates: keep only the most recent frame and never backlog
            // repeated Invoke/BeginInvoke work when the operator drags or the UI stalls.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            {
                try
                {
                    BeginInvoke(new Action(RenderPendingFrame));
                }
                catch
                {
                    Interlocked.Exchange(ref _renderQueued, 0);
                }
            }
        }

        /// <summary>
        /// Called from the source thread and also directly from IniciarCamaraSeleccionada on the UI
        /// thread. Without a handle the message goes to the console; otherwise the status and
        /// buttons are updated through BeginInvoke.
        /// </summary>
        private void Camara_SourceError(string message)
        {
            _cameraFaultActive = true;
            if (!IsHandleCreated || IsDisposed)
            {
                Console.WriteLine("[VISION] " + message);
                return;
            }

            BeginInvoke(new Action(() =>
            {
                lblRoiEstado.Text = "⚠ Cámara: " + message;
                lblRoiEstado.ForeColor = ZenlanixColors.RED_ALERT;
                btnDetenerCamara.Enabled = false;
                btnConfigCam.Enabled = false;
                btnTomarFoto.Enabled = false;
                ActualizarControlesFuente();
            }));
        }

        /// <summary>
        /// Takes ownership of the frame. One clone replaces _frameActual under the lock and another
        /// becomes the displayed image; the old displayed image is disposed only after the new one
        /// is assigned. The original is disposed in all paths.
        /// </summary>
        private void ActualizarCam(Bitmap frame)
        {
            try
            {
                if (_cerrando || pictureBoxCam == null || pictureBoxCam.IsDisposed || frame == null)
                {
                    frame?.Dispose();
                    return;
                }

                int frameWidthActual = frame.Width;
                int frameHeightActual = frame.Height;
                Bitmap copia = (Bitmap)frame.Clone();
                lock (_frameLock)
                {
                    _frameActual?.Dispose();
                    _frameActual = copia;
                }

                // A frame size different from the last lookup reloads the ROI and sub-ROIs,
                // because both are stored per resolution.
                if (!string.IsNullOrWhiteSpace(_modeloActual) &&
                    (frameWidthActual != _lastRoiLookupFrameW || frameHeightActual != _lastRoiLookupFrameH))
                {
                    CargarROIdesdeMySQL(_modeloActual);
                    CargarSubRoisMySQL(_modeloActual);
                }

                // The first frame after a source error clears the fault and restores the ROI
                // status and the buttons the error handler disabled.
                if (_cameraFaultActive)
                {
                    _cameraFaultActive = false;
                    lblRoiEstado.Text = _roiReal.Width > 0
                        ? "✔ ROI guardado"
                        : "⚠ Sin ROI — dibuja uno y toma foto para darlo de alta";
                    lblRoiEstado.ForeColor = _roiReal.Width > 0 ? ZenlanixColors.GREEN_OK : ZenlanixColors.CYAN;
                    btnDetenerCamara.Enabled = true;
                    btnConfigCam.Enabled = _camara != null && _camara.IsRunning && _camara.SupportsConfigurationDialog;
                    btnTomarFoto.Enabled = _camara != null && _camara.IsRunning && !string.IsNullOrWhiteSpace(_modeloActual);
                }
                else if (_roiReal.Width > 0 && frame != null && lblRoiEstado.ForeColor == ZenlanixColors.GREEN_OK)
                {
                    lblRoiEstado.Text = $"ROI guardado | Frame {frameWidthActual}x{frameHeightActual}";
                    lblRoiEstado.ForeColor = ZenlanixColors.GREEN_OK;
                }

                Bitmap vista = (Bitmap)frame.Clone();
                frame.Dispose(); frame = null;
                var anterior = pictureBoxCam.Image;
                pictureBoxCam.Image = vista;
                pictureBoxCam.Invalidate();
                anterior?.Dispose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[CAM] " + ex.Message);
            }
            finally
            {
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Drains the pending slot on the UI thread until it is empty. The finally block resets the
        /// queued flag and then checks again: a frame that arrived after the last drain would
        /// otherwise wait for the next camera callback. In that case one more call is posted.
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

                    if (_cerrando || IsDisposed || !IsHandleCreated)
                    {
                        frame.Dispose();
                        continue;
                    }

                    ActualizarCam(frame);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _renderQueued, 0);

                bool havePending;
                lock (_uiFrameLock)
                {
                    havePending = _pendingUiFrame != null;
                }

                if (havePending && Interlocked.Exchange(ref _renderQueued, 1) == 0 &&
                    !_cerrando && IsHandleCreated && !IsDisposed)
                {
                    try
                    {
                        BeginInvoke(new Action(RenderPendingFrame));
                    }
                    catch
                    {
                        Interlocked.Exchange(ref _renderQueued, 0);
                    }
                }
            }
        }

        /// <summary>
        /// The sub-ROI is stored under the current frame resolution; errors are shown in a message
        /// box.
        /// </summary>
        private void GuardarSubRoiMySQL(string modelo, string nombre, Rectangle r)
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                VisionRoiStore.SaveSubRoi(modelo, nombre, r, frameWidth, frameHeight);
            }
            catch (Exception ex) { MessageBox.Show("Error guardando sub-ROI:\n" + ex.Message); }
        }

        /// <summary>
        /// Lists are cleared first, so a failed load leaves no sub-ROIs. Names and rectangles are
        /// added to their own lists from the store result in the same index order.
        /// </summary>
        private void CargarSubRoisMySQL(string modelo)
        {
            _subRois.Clear(); _nombresSubRois.Clear();
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                var result = VisionRoiStore.Load(modelo, frameWidth, frameHeight);
                _nombresSubRois.AddRange(result.SubRoiNames);
                _subRois.AddRange(result.SubRois);
                pictureBoxCam?.Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Deletes the sub-ROIs stored for the current resolution; any error is swallowed.
        /// </summary>
        private void EliminarSubRoisMySQL(string modelo)
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameWidth, out int frameHeight);
                VisionRoiStore.DeleteSubRois(modelo, frameWidth, frameHeight);
            }
            catch { }
        }

        /// <summary>
        /// Starts a drag at the mouse position in PictureBox client coordinates and clears the
        /// previous temporary rectangle.
        /// </summary>
        private void PictureBoxCam_MouseDown(object sender, MouseEventArgs e)
        {
            _dibujando = true;
            _inicioROI = e.Location;
            _roiTemp = Rectangle.Empty;
            pictureBoxCam?.Invalidate();
        }

        /// <summary>
        /// Normalizes the rectangle, so dragging up or left from the start point still gives a
        /// positive width and height.
        /// </summary>
        private void PictureBoxCam_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dibujando) return;
            _roiTemp = new Rectangle(
                Math.Min(_inicioROI.X, e.X),
                Math.Min(_inicioROI.Y, e.Y),
                Math.Abs(_inicioROI.X - e.X),
                Math.Abs(_inicioROI.Y - e.Y));
            pictureBoxCam?.Invalidate();
        }

        /// <summary>
        /// Runs after the PictureBox draws the frame. While dragging only the red temporary
        /// rectangle is drawn; otherwise the green ROI and cyan sub-ROIs are drawn. Sub-ROIs are
        /// shifted by the ROI origin to frame coordinates before scaling.
        /// </summary>
        private void PictureBoxCam_Paint(object sender, PaintEventArgs e)
        {
            if (pictureBoxCam == null || pictureBoxCam.Image == null) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            if (_dibujando && _roiTemp.Width > 0 && _roiTemp.Height > 0)
            {
                using (Pen pen = new Pen(ZenlanixColors.RED_ALERT, 3f))
                    e.Graphics.DrawRectangle(pen, _roiTemp);
            }
            else if (_roiReal.Width > 0 && _roiReal.Height > 0)
            {
                Rectangle realVisible = ObtenerRectanguloRealVisible(_roiReal);
                if (realVisible.Width <= 0 || realVisible.Height <= 0)
                {
                    // A stored ROI that lies outside the current image, for example one saved at a
                    // larger resolution, gets a warning banner instead of an outline.
                    DibujarAvisoOverlay(e.Graphics, "ROI fuera del frame actual");
                    return;
                }

                Rectangle display = EscalarADisplay(realVisible);
                if (display.Width <= 0 || display.Height <= 0)
                    return;

                using (Pen pen = new Pen(ZenlanixColors.GREEN_OK, 3f))
                    e.Graphics.DrawRectangle(pen, display);

                foreach (var sr in _subRois)
                {
                    var srAbs = new Rectangle(_roiReal.X + sr.X, _roiReal.Y + sr.Y, sr.Width, sr.Height);
                    Rectangle srVisible = ObtenerRectanguloRealVisible(srAbs);
                    var srD = EscalarADisplay(srVisible);
                    if (srD.Width <= 0 || srD.Height <= 0) continue;
                    using (Pen pen = new Pen(ZenlanixColors.CYAN, 2f))
                        e.Graphics.DrawRectangle(pen, srD);
                }
            }
        }

        /// <summary>
        /// Clips a frame-pixel rectangle to the displayed bitmap; returns empty when there is no
        /// image or the input is empty.
        /// </summary>
        private Rectangle ObtenerRectanguloRealVisible(Rectangle real)
        {
            var bmp = pictureBoxCam?.Image as Bitmap;
            if (bmp == null || real.Width <= 0 || real.Height <= 0)
                return Rectangle.Empty;

            return Rectangle.Intersect(real, new Rectangle(0, 0, bmp.Width, bmp.Height));
        }

        private void DibujarAvisoOverlay(Graphics g, string texto)
        {
            using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(190, ZenlanixColors.RED_ALERT)))
            using (SolidBrush fg = new SolidBrush(ZenlanixColors.WHITE))
            {
                SizeF size = g.MeasureString(texto, font);
                RectangleF box = new RectangleF(8, 8, size.Width + 14, size.Height + 10);
                g.FillRectangle(bg, box);
                g.DrawString(texto, font, fg, box.X + 7, box.Y + 5);
            }
        }

        /// <summary>
        /// Reproduces the Zoom layout: the image fills the box width or height and is centered on
        /// the other axis. For 1280x720 in 1034x641 the aspect 1.78 exceeds 1.61, so w=1034, h=581,
        /// ox=0 and oy=30.
        /// </summary>
        private Rectangle ObtenerRectImagenEnPb(PictureBox pb, Bitmap bmp)
        {
            float fa = (float)bmp.Width / bmp.Height;
            float fc = (float)pb.Width  / pb.Height;
            int w, h, ox, oy;
            if (fa > fc) { w = pb.Width; h = (int)(pb.Width / fa); ox = 0; oy = (pb.Height - h) / 2; }
            else          { h = pb.Height; w = (int)(pb.Height * fa); ox = (pb.Width - w) / 2; oy = 0; }
            return new Rectangle(ox, oy, w, h);
        }

        /// <summary>
        /// Inverse of the MouseUp mapping. With the 1034x581 area at Y offset 30, ROI X=123 Y=123
        /// W=247 H=123 maps to about X=99 Y=129 W=199 H=99; truncation can lose a pixel each way.
        /// </summary>
        private Rectangle EscalarADisplay(Rectangle real)
        {
            var bmp = pictureBoxCam?.Image as Bitmap;
            if (bmp == null || pictureBoxCam == null) return Rectangle.Empty;
            Rectangle rectImg = ObtenerRectImagenEnPb(pictureBoxCam, bmp);
            float fx = (float)rectImg.Width  / bmp.Width;
            float fy = (float)rectImg.Height / bmp.Height;
            return new Rectangle(
                rectImg.X + (int)(real.X * fx),
                rectImg.Y + (int)(real.Y * fy),
                (int)(real.Width  * fx),
                (int)(real.Height * fy));
        }

        /// <summary>
        /// Modal preview that returns true only when Save is clicked; closing the window leaves the
        /// result false. The caller keeps ownership of the bitmap.
        /// </summary>
        private bool MostrarVistaPrevia(Bitmap recorte)
        {
            bool resultado = false;
            var fPreview = new Form
            {
                Text            = "Vista previa — ¿Guardar?",
                Size            = new Size(600, 500),
                StartPosition   = FormStartPosition.CenterScreen,
                BackColor       = ZenlanixColors.BLUE_DARK,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox     = false,
                MinimizeBox     = false
            };
            var pb = new PictureBox
            {
                Dock     = DockStyle.None,
                Left     = 8, Top = 8, Width = 580, Height = 390,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image    = recorte,
                BackColor= Color.Black
            };
            var btnOk = new Button
            {
                Text = "✔  Guardar",
                Left = 8,   Top = 410, Width = 180, Height = 42,
                BackColor = ZenlanixColors.GREEN_OK,
                ForeColor = ZenlanixColors.BLUE_DARK,
                Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            var btnNo = new Button
            {
                Text = "✖  Cancelar",
                Left = 200, Top = 410, Width = 180, Height = 42,
                BackColor = ZenlanixColors.RED_ALERT,
                ForeColor = ZenlanixColors.WHITE,
                Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            btnOk.Click += (s, ev) => { resultado = true;  fPreview.Close(); };
            btnNo.Click += (s, ev) => { resultado = false; fPreview.Close(); };
            fPreview.Controls.Add(pb);
            fPreview.Controls.Add(btnOk);
            fPreview.Controls.Add(btnNo);
            fPreview.ShowDialog(this);
            return resultado;
        }

        /// <summary>
        /// Always stores the ROI, unlike the overload with guardarRoi. Its counter uses roi_*.png,
        /// which also matches roi_master_ files, so it counts captures and masters together.
        /// </summary>
        private void GuardarROI(Bitmap recorte)
        {
            try
            {
                string carpeta = Path.Combine(QualaZa.QualaZaProduccion.CarpetaPrileLix, SanitizarNombre(_modeloActual));
                Directory.CreateDirectory(carpeta);
                string ts   = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string ruta = Path.Combine(carpeta, "roi_" + ts + ".png");
                recorte.Save(ruta, System.Drawing.Imaging.ImageFormat.Png);
                recorte.Dispose();
                GuardarROIenMySQL();   // guarda ROI en tabla ROI
                int total = Directory.GetFiles(carpeta, "roi_*.png").Length;
                lblContadorFotos.Text = $"Fotos: {total}";
                lblRutaGuardado.Text  = carpeta;
                ActualizarGridImagenesPorModelo(_modeloActual);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar: " + ex.Message,
                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces each character invalid in file names with '_', so "AB/12" becomes "AB_12";
        /// "A/B" and "A:B" both map to the folder "A_B".
        /// </summary>
        private string SanitizarNombre(string n)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        // ── DataGridView imágenes por modelo ─────────────────────────────
        private void ActualizarGridImagenesPorModelo(string modelo)
        {
            // The path label is updated even when the folder does not exist yet.
            string carpeta = Path.Combine(QualaZa.QualaZaProduccion.CarpetaPrileLix, SanitizarNombre(modelo));
            lblRutaGuardado.Text = carpeta;

            // The preview image is released before the list is rebuilt, so a master about to be
            // shown again is not held twice.
            var oldPreview = pictureBoxPreview.Image;
            pictureBoxPreview.Image = null;
            oldPreview?.Dispose();

            if (!Directory.Exists(carpeta))
            {
                lblContadorFotos.Text        = "Fotos: 0";
                dgvImagenes.DataSource       = null;
                return;
            }

            // Ordering by full path descending sorts by the snapshot index in the name before the
            // timestamp, so roi_master_15 of an older run comes before roi_master_08 of a newer
            // one.
            var archivos = Directory.GetFiles(carpeta, "roi_master_*.png")
                                    .OrderByDescending(f => f)
                                    .ToList();
            // Kept in grid row order so DgvImagenes_CellClick can map a row index to its file.
            _rutasImagenes = archivos;
            var dt = new DataTable();
            dt.Columns.Add("Archivo"); dt.Columns.Add("Fecha");
            foreach (string ruta in archivos)
            {
                var fi = new FileInfo(ruta);
                dt.Rows.Add(fi.Name, fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss"));
            }
            dgvImagenes.DataSource = dt;
            dgvImagenes.BringToFront();
            lblContadorFotos.Text = $"Fotos: {archivos.Count}";

            if (archivos.Count > 0)
            {
                MostrarPreview(archivos[0]);
                dgvImagenes.ClearSelection();
                dgvImagenes.Rows[0].Selected = true;
            }
        }

        /// <summary>
        /// Deletes the selected model's master crops and capture crops after a Yes answer and the
        /// password; the stored ROI stays. A file that cannot be deleted is logged to the console
        /// and not counted.
        /// </summary>
        private void BtnBorrarImagenes_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_modeloActual))
            {
                MessageBox.Show("Seleccione un modelo antes de borrar imagenes.",
                    "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string carpeta = Path.Combine(QualaZa.QualaZaProduccion.CarpetaPrileLix, SanitizarNombre(_modeloActual));
            if (!Directory.Exists(carpeta))
            {
                MessageBox.Show("No hay carpeta de imagenes para este modelo.",
                    "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Masters plus every other roi_*.png; Distinct ignoring case drops duplicates between
            // the two lists.
            var archivos = Directory.GetFiles(carpeta, "roi_master_*.png")
                .Concat(Directory.GetFiles(carpeta, "roi_*.png")
                    .Where(f => !Path.GetFileName(f).StartsWith(
                        "roi_master_",
                        StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (archivos.Count == 0)
            {
                MessageBox.Show("Este modelo no tiene imagenes guardadas.",
                    "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"Se borraran {archivos.Count} imagen(es) de vision del modelo {_modeloActual}.\n\n" +
                "Esta accion no borra el ROI guardado.\n\n" +
                "Desea continuar?",
                "Confirmar borrado de imagenes",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;
            if (!PedirContrasena(FrontierCalibrationPassword)) return;

            int borradas = 0;
            foreach (var ruta in archivos)
            {
                try
                {
                    File.Delete(ruta);
                    borradas++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[VISION] No se pudo borrar " + ruta + ": " + ex.Message);
                }
            }

            var oldPreview = pictureBoxPreview.Image;
            pictureBoxPreview.Image = null;
            oldPreview?.Dispose();
            ActualizarGridImagenesPorModelo(_modeloActual);

            MessageBox.Show($"Imagenes borradas: {borradas}",
                "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Reads the file into memory first, so GDI+ holds no lock on it. A Bitmap built from a
        /// stream needs that stream for its lifetime, so a clone is shown before the stream is
        /// disposed. Errors go to the debug output.
        /// </summary>
        private void MostrarPreview(string ruta)
        {
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return;
            try
            {
                byte[] bytes = File.ReadAllBytes(ruta);
                using (var ms = new MemoryStream(bytes))
                {
                    var bmp = new Bitmap(ms);
                    var old = pictureBoxPreview.Image;
                    pictureBoxPreview.Image = (Bitmap)bmp.Clone();
                    bmp.Dispose(); old?.Dispose();
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[PREVIEW] " + ex.Message); }
        }

        /// <summary>
        /// Ignores header clicks and rows beyond the file list.
        /// </summary>
        private void DgvImagenes_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _rutasImagenes.Count) return;
            MostrarPreview(_rutasImagenes[e.RowIndex]);
        }

        /// <summary>
        /// Process.Close only releases each Process object's handles; it does not end any process.
        /// Closing the form then runs ConfigVision_FormClosing.
        /// </summary>
        private void btnCerrar_Click(object sender, EventArgs e)
        {
            foreach (var p in System.Diagnostics.Process.GetProcesses()) p.Close();
            Close();
        }

        /// <summary>
        /// Clears only the model name and its label; the loaded ROI, sub-ROIs and images stay in
        /// memory.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            modelo2 = "";
            _modeloActual = "";
            if (lblModelo != null) lblModelo.Text = "Modelo: —";
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            try
            {
                var r = MessageBox.Show("¿Eliminar este modelo?", "Confirmar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
                using (FrmPassword passform = new FrmPassword())
                    if (passform.ShowDialog() == DialogResult.OK && passform.Password != "ingAlta$")
                        MessageBox.Show("Contraseña incorrecta.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets _cerrando first so the camera thread starts dropping frames, then detaches the
        /// handlers. When the stop finishes, the callback frees the stored and pending frames on
        /// the worker thread.
        /// </summary>
        private void ConfigVision_FormClosing(object sender, FormClosingEventArgs e)
        {
            _cerrando = true;
            if (_camara != null)
            {
                _camara.FrameReceived -= Camara_NewFrame;
                _camara.SourceError -= Camara_SourceError;
            }
            DetenerCamaraAsync(() => { lock (_frameLock) { _frameActual?.Dispose(); _frameActual = null; } lock (_uiFrameLock) { _pendingUiFrame?.Dispose(); _pendingUiFrame = null; } _renderQueued = 0; });
        }

        /// <summary>
        /// Releases designer components, then lets the base form dispose its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: borderless 1920 x 1032 form with a header image, a title label, a
        /// footer tool strip of action buttons and an owner-drawn tab control holding the two tab
        /// pages.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigVision));
            this.picEncabezado = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAgregar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEditar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEliminar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCerrar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.label1 = new System.Windows.Forms.Label();
            this.tabVision = new System.Windows.Forms.TabControl();
            this.tabPagCamara = new System.Windows.Forms.TabPage();
            this.tabPagImagenes = new System.Windows.Forms.TabPage();
            ((System.ComponentModel.ISupportInitialize)(this.picEncabezado)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            this.tabVision.SuspendLayout();
            this.SuspendLayout();
            // 
            // picEncabezado
            // 
            this.picEncabezado.BackColor = System.Drawing.Color.SteelBlue;
            this.picEncabezado.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picEncabezado.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picEncabezado.Location = new System.Drawing.Point(-572, 0);
            this.picEncabezado.Name = "picEncabezado";
            this.picEncabezado.Size = new System.Drawing.Size(2492, 60);
            this.picEncabezado.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picEncabezado.TabIndex = 31;
            this.picEncabezado.TabStop = false;
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnAgregar,
            this.toolStripSeparator6,
            this.btnEditar,
            this.toolStripSeparator4,
            this.btnEliminar,
            this.toolStripSeparator3,
            this.btnCancelar,
            this.toolStripSeparator7,
            this.btnCerrar,
            this.toolStripSeparator2,
            this.toolStripSeparator5,
            this.toolStripSeparator11});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 932);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1920, 100);
            this.tlstrpFooter.TabIndex = 32;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnAgregar
            // 
            this.btnAgregar.AutoSize = false;
            this.btnAgregar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnAgregar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnAgregar.Image = ((System.Drawing.Image)(resources.GetObject("btnAgregar.Image")));
            this.btnAgregar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAgregar.Name = "btnAgregar";
            this.btnAgregar.Size = new System.Drawing.Size(97, 97);
            this.btnAgregar.Text = "Agregar";
            this.btnAgregar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAgregar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.AutoSize = false;
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(70, 85);
            // 
            // btnEditar
            // 
            this.btnEditar.AutoSize = false;
            this.btnEditar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnEditar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEditar.Image = ((System.Drawing.Image)(resources.GetObject("btnEditar.Image")));
            this.btnEditar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnEditar.Name = "btnEditar";
            this.btnEditar.Size = new System.Drawing.Size(97, 97);
            this.btnEditar.Text = "Editar";
            this.btnEditar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEditar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.AutoSize = false;
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(70, 85);
            // 
            // btnEliminar
            // 
            this.btnEliminar.AutoSize = false;
            this.btnEliminar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnEliminar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnEliminar.Image = ((System.Drawing.Image)(resources.GetObject("btnEliminar.Image")));
            this.btnEliminar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnEliminar.Name = "btnEliminar";
            this.btnEliminar.Size = new System.Drawing.Size(97, 97);
            this.btnEliminar.Text = "Eliminar";
            this.btnEliminar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnEliminar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnEliminar.Click += new System.EventHandler(this.btnEliminar_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(97, 97);
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.AutoSize = false;
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.Size = new System.Drawing.Size(70, 85);
            // 
            // btnCerrar
            // 
            this.btnCerrar.AutoSize = false;
            this.btnCerrar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F);
            this.btnCerrar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCerrar.Image = ((System.Drawing.Image)(resources.GetObject("btnCerrar.Image")));
            this.btnCerrar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(97, 97);
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCerrar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(70, 85);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.AutoSize = false;
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(70, 85);
            // 
            // toolStripSeparator11
            // 
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.toolStripSeparator11.Size = new System.Drawing.Size(6, 100);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.SteelBlue;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.SystemColors.Control;
            this.label1.Location = new System.Drawing.Point(294, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(123, 31);
            this.label1.TabIndex = 38;
            this.label1.Text = "Modelos";
            // 
            // tabVision
            // 
            this.tabVision.Controls.Add(this.tabPagCamara);
            this.tabVision.Controls.Add(this.tabPagImagenes);
            this.tabVision.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tabVision.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
            this.tabVision.ItemSize = new System.Drawing.Size(0, 38);
            this.tabVision.Location = new System.Drawing.Point(4, 63);
            this.tabVision.Name = "tabVision";
            this.tabVision.SelectedIndex = 0;
            this.tabVision.Size = new System.Drawing.Size(1904, 869);
            this.tabVision.TabIndex = 50;
            // 
            // tabPagCamara
            // 
            this.tabPagCamara.BackColor = System.Drawing.Color.FromArgb(26, 58, 107);
            this.tabPagCamara.Location = new System.Drawing.Point(4, 42);
            this.tabPagCamara.Name = "tabPagCamara";
            this.tabPagCamara.Padding = new System.Windows.Forms.Padding(3);
            this.tabPagCamara.Size = new System.Drawing.Size(1896, 823);
            this.tabPagCamara.TabIndex = 0;
            this.tabPagCamara.Text = "  📷  Cámara / ROI  ";
            // 
            // tabPagImagenes
            // 
            this.tabPagImagenes.BackColor = System.Drawing.Color.FromArgb(26, 58, 107);
            this.tabPagImagenes.Location = new System.Drawing.Point(4, 42);
            this.tabPagImagenes.Name = "tabPagImagenes";
            this.tabPagImagenes.Padding = new System.Windows.Forms.Padding(3);
            this.tabPagImagenes.Size = new System.Drawing.Size(660, 823);
            this.tabPagImagenes.TabIndex = 1;
            this.tabPagImagenes.Text = "  🖼  Imágenes  ";
            // 
            // ConfigVision
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.ClientSize = new System.Drawing.Size(1920, 1032);
            this.Controls.Add(this.tabVision);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picEncabezado);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ConfigVision";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Modelo";
            this.Load += new System.EventHandler(this.ConfigVision_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picEncabezado)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            this.tabVision.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
