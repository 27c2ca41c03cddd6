/*
 * Configuration screen for the vision station, built on a scaled base form. It lets the user pick
 * and start a USB or MJPEG frame source, draw a main ROI and sub-ROIs (positioned relative to the
 * main ROI) over the live video, and save both per model and per frame resolution through
 * VisionRoiStore. It also saves ROI crops into a per-model folder and runs a two-sample colour
 * calibration on a background thread. Frames arrive on the source's thread in Camara_NewFrame and
 * are coalesced into _pendingUiFrame. RenderPendingFrame then hands them to ActualizarCam on the
 * UI thread, which keeps a full-resolution copy in _frameActual under _frameLock for captures,
 * calibration and ROI mapping. Every camera start or stop goes through DetenerCamaraAsync, which
 * disposes the old source off the UI thread before its callback runs.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using QualaZa;
using BelreVex.UI;
using BelreVex.Vision;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace BelreVex.Ingeniero
{
    public class ConfigVision : Classes_Modelo_labels.BaseScaledForm
    {
        //asigno las propiedades
        public static string modelo2 = "";
        public static byte[] imagen;
        public static byte[] imag;
        public DataTable datosEtiqueta = null;
        Classes_Modelo_labels.ModeloDS Modelo1 = new Classes_Modelo_labels.ModeloDS();
        DataTable MiTabla;
        string contador = "";
        private EtiquetaElemento elementoSeleccionado = null;
        private List<EtiquetaElemento> elementosEtiqueta = new List<EtiquetaElemento>();
        /// <summary>
        /// The frame source now in use, or null when stopped. DetenerCamaraAsync nulls it before
        /// disposing the old instance, and IniciarCamaraSeleccionada assigns it only after Start
        /// succeeded, so a non-null value with IsRunning is what the buttons treat as "running".
        /// </summary>
        private Vision.IVisionFrameSource _camara;
        /// <summary>
        /// USB devices from the last enumeration. When the list is non-empty, its indices line up
        /// one-to-one with cmbCamaras items, which is why combo indices are used to index it
        /// directly.
        /// </summary>
        private List<Vision.VisionUsbCameraInfo> _camarasDisponibles = new List<Vision.VisionUsbCameraInfo>();
        /// <summary>
        /// Latest frame at full camera resolution, owned by the form. It is swapped and disposed
        /// only under _frameLock. Captures, calibration, ROI mapping and resolution lookups all
        /// read it.
        /// </summary>
        private System.Drawing.Bitmap _frameActual;
        /// <summary>
        /// Newest frame not yet rendered. Writing a new one disposes the previous one, so at most
        /// one frame waits, and a slow UI drops frames instead of queuing them.
        /// </summary>
        private System.Drawing.Bitmap _pendingUiFrame;
        private readonly object _frameLock = new object();
        private readonly object _uiFrameLock = new object();
        /// <summary>
        /// 0 or 1, changed only with Interlocked. It is 1 while a RenderPendingFrame call is posted
        /// or running, so the source thread posts at most one render at a time.
        /// </summary>
        private int _renderQueued = 0;
        /// <summary>
        /// Volatile because the frame source's thread reads it in Camara_NewFrame while the UI
        /// thread sets it on close.
        /// </summary>
        private volatile bool _cerrando = false;
        /// <summary>
        /// True while DetectarCamaras refills cmbCamaras, so the combo's SelectedIndexChanged
        /// handler does not restart the camera for each programmatic change.
        /// </summary>
        private bool _cargandoComboCamaras = false;
        private bool _cameraFaultActive = false;
        /// <summary>
        /// Resolution that the loaded or saved ROI belongs to; -1 until the first lookup or save.
        /// </summary>
        private int _roiFrameW = -1;
        private int _roiFrameH = -1;
        /// <summary>
        /// Resolution used in the last ROI lookup. ActualizarCam compares each incoming frame
        /// against it and reloads the ROI when the size differs. The initial -1 makes the first
        /// frame after a model is chosen trigger a reload.
        /// </summary>
        private int _lastRoiLookupFrameW = -1;
        private int _lastRoiLookupFrameH = -1;
        Label lblRoiEstado;
        /// <summary>
        /// Mouse-down point in picture-box client coordinates; it anchors the rubber-band
        /// rectangle.
        /// </summary>
        private Point _inicioROI;
        /// <summary>
        /// Rubber-band rectangle in picture-box display coordinates, not frame pixels; MouseUp
        /// converts it.
        /// </summary>
        private Rectangle _roiTemp;
        /// <summary>
        /// Main ROI in frame pixel coordinates. A width of zero or less means "no ROI", and every
        /// consumer checks Width for that.
        /// </summary>
        private Rectangle _roiReal;
        private bool _dibujando = false;
        /// <summary>
        /// Currently selected model name; an empty string means no model is selected, and captures
        /// and calibration refuse to run.
        /// </summary>
        private string _modeloActual = "";
        /// <summary>
        /// File paths listed in dgvImagenes, in the same order as its rows, so a row index maps
        /// straight to a path.
        /// </summary>
        private List<string> _rutasImagenes = new List<string>();
        private PictureBox pictureBoxCam;
        private PictureBox pictureBoxPreview;
        private ComboBox cmbTipoFuente;
        private ComboBox cmbCamaras;
        private TextBox txtStreamUrl;
        private Button btnIniciarCamara;
        private Button btnDetenerCamara;
        private Button btnGuardarFuente;
        private Button btnConfigCam;
        private Button btnLimpiarROI;
        private Button btnTomarFoto;
        private Button btnBorrarImagenes;
        private Label lblROI;
        private Label lblModelo;
        private Label lblContadorFotos;
        private Label lblRutaGuardado;
        private Label lblFuenteDetalle;
        private Label lblColorEsperado;
        private Label lblColorCalibrado;
        /// <summary>
        /// Re-entrancy guard for SeleccionarModeloDesdeFila. Restyling rows and reloading data can
        /// raise SelectionChanged again while a selection is still being applied.
        /// </summary>
        private bool _seleccionandoModelo = false;
        private DataGridView dgvModelos;
        private DataGridView dgvImagenes;
        // ── Sub-ROIs adicionales ──
        private List<Rectangle> _subRois = new List<Rectangle>();
        /// <summary>
        /// When true, the next completed drag on the video adds a sub-ROI instead of replacing the
        /// main ROI.
        /// </summary>
        private bool _modoSubRoi = false;
        private Button btnToggleSubRoi;
        private Button btnLimpiarSubRois;
        private DataGridView dgvSubRois;
        /// <summary>
        /// Sub-ROI names kept parallel to _subRois; the same index in both lists describes one
        /// sub-ROI.
        /// </summary>
        private List<string> _nombresSubRois = new List<string>();
        private System.ComponentModel.IContainer components = null;
        private PictureBox picEncabezado;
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
        private ToolStripSeparator toolStripSeparator11;
        private Label label1;
        private TabControl tabVision;
        private TabPage tabPagCamara;
        private TabPage tabPagImagenes;


        /// <summary>
        /// Creates the designer controls, then hooks the owner-drawn tab painting and the close
        /// handler. The camera tab's contents are built later, in Load.
        /// </summary>
        public ConfigVision()
        {
            InitializeComponent();
            tabVision.DrawItem += TabVision_DrawItem;
            this.FormClosing += ConfigVision_FormClosing;

        }
        /// <summary>
        /// Load builds the camera tab from code, then fills it in a fixed order. The models grid is
        /// loaded first, then USB devices are detected so _camarasDisponibles is populated before
        /// CargarConfiguracionFuenteEnUi picks an index from it.
        /// </summary>
        private void ConfigVision_Load(object sender, EventArgs e)
        {
            // Only the camera tab stays visible; the saved-images list and preview are part of the
            // camera tab's right-hand panel.
            if (tabVision.TabPages.Contains(tabPagImagenes))
                tabVision.TabPages.Remove(tabPagImagenes);

            // DoubleBuffered is protected on Control, so reflection sets it on the tab page to cut
            // flicker while the picture box repaints at video rate.
            typeof(Panel).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.SetProperty | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                null, tabPagCamara, new object[] { true });

            // Layout uses the tab page's client size, so it must run after InitializeComponent has
            // sized the page.
            LlenarPestañaCamara(tabPagCamara.ClientSize.Width, tabPagCamara.ClientSize.Height);

            CargarModelosSQLite();
            DetectarCamaras();
            CargarConfiguracionFuenteEnUi();
           
            // Auto-start is posted instead of called, so it runs after Load returns and the form's
            // handle exists; AutoiniciarCamaraGuardada checks the handle anyway.
            BeginInvoke(new Action(AutoiniciarCamaraGuardada));
        }

        /// <summary>
        /// Needed because the tab control uses OwnerDrawFixed mode. The selected tab gets the
        /// lighter fill and white text; the others get the mid fill and off-white text, centred in
        /// the tab bounds.
        /// </summary>
        private void TabVision_DrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = (TabControl)sender;
            TabPage tab = tc.TabPages[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var b = new SolidBrush(selected ? ZenlanixColors.BLUE_LIGHT : ZenlanixColors.BLUE_MID))
                e.Graphics.FillRectangle(b, e.Bounds);
            using (var b = new SolidBrush(selected ? ZenlanixColors.WHITE : ZenlanixColors.OFF_WHITE))
            using (var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center })
                e.Graphics.DrawString(tab.Text, e.Font, b, e.Bounds, sf);
        }

        // ─────────────────────────────────────────────
        //  CONSTRUIR PESTAÑA CÁMARA
        //  Layout (W=1920): panel izq ~1050px para cámara, der ~860px para controles+grids
        // ─────────────────────────────────────────────
        private void LlenarPestañaCamara(int W, int H)
        {
            // Panel cámara izquierdo: 55% del ancho
            int camaraW = W * 55 / 100;
            // Lays out the camera tab from its size. The left 55% holds the source bar, video and
            // action bars; the right part holds the models grid, images grid and preview. For an
            // 1896-pixel-wide page: camaraW = 1896*55/100 = 1042, rightX = 1046 and rightW = 1896
            // - 1046 - 4 = 846.
            int rightX = camaraW + 4;
            int rightW = W - rightX - 4;
            int barH = 68; // barra superior

            // Height left for the video column below the 68-pixel top bar and a 4-pixel margin.
            int camH = H - barH - 4;

            // ── Selector de fuente (top) ──
            tabPagCamara.Controls.Add(MkLabel("📡  Fuente:", 4, 8, 90, 22, 9, false, ZenlanixColors.CYAN));
            cmbTipoFuente = new ComboBox
            {
                Left = 96,
                Top = 4,
                Width = 130,
                Height = 28,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10),
                BackColor = ZenlanixColors.BLUE_DARK,
                ForeColor = ZenlanixColors.OFF_WHITE
            };
            cmbTipoFuente.Items.Add("USB");
            cmbTipoFuente.Items.Add("MJPEG");
            tabPagCamara.Controls.Add(cmbTipoFuente);

            btnGuardarFuente = MkBtn("💾 Guardar", 234, 4, 130, 28, ZenlanixColors.BLUE_LIGHT, ZenlanixColors.WHITE);
            btnIniciarCamara = MkBtn("▶ Iniciar", 370, 4, 110, 28, ZenlanixColors.GREEN_OK, ZenlanixColors.BLUE_DARK);
            btnDetenerCamara = MkBtn("■ Detener", 486, 4, 110, 28, ZenlanixColors.RED_ALERT, ZenlanixColors.WHITE);
            btnConfigCam = MkBtn("⚙ Config", 602, 4, 110, 28, ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            btnDetenerCamara.Enabled = false;
            btnConfigCam.Enabled = false;
            tabPagCamara.Controls.Add(btnGuardarFuente);
            tabPagCamara.Controls.Add(btnIniciarCamara);
            tabPagCamara.Controls.Add(btnDetenerCamara);
            tabPagCamara.Controls.Add(btnConfigCam);

            // Etiqueta + control de seleccion de fuente (fila 2)
            lblFuenteDetalle = MkLabel("📷 Cámara USB:", 4, 42, 90, 22, 9, false, ZenlanixColors.CYAN);
            tabPagCamara.Controls.Add(lblFuenteDetalle);

            cmbCamaras = new ComboBox
            {
                Left = 96,
                Top = 38,
                Width = 430,
                Height = 28,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10),
                BackColor = ZenlanixColors.BLUE_DARK,
                ForeColor = ZenlanixColors.OFF_WHITE
            };
            tabPagCamara.Controls.Add(cmbCamaras);

            txtStreamUrl = new TextBox
            {
                Left = 96,
                Top = 38,
                Width = 616,
                Height = 28,
                Font = new Font("Segoe UI", 10),
                BackColor = ZenlanixColors.BLUE_DARK,
                ForeColor = ZenlanixColors.OFF_WHITE,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };
            tabPagCamara.Controls.Add(txtStreamUrl);

            // Layout top:
            //   y=4   cmbTipoFuente | btnGuardar | btnIniciar | btnDetener   <- fila 1
            //   y=38  lblFuenteDetalle + cmbCamaras/txtStreamUrl              <- fila 2
            //   y=68  pictureBoxCam (deja 110px para las barras inferiores)
            int camaraH = camH - 110;
            // The video keeps at least 200 pixels of height even on small pages; the action bars
            // then simply sit lower.
            if (camaraH < 200) camaraH = 200;
            pictureBoxCam = new PictureBox
            {
                Left = 4,
                Top = 68,  // debajo de la barra 1 (4+28)+34+2
                Width = camaraW - 8,
                Height = camaraH,  // calculado para llegar hasta barraBot
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Cursor = Cursors.Cross
            };
            tabPagCamara.Controls.Add(pictureBoxCam);

            // barBot = posición del top de los botones de acción
            // pictureBoxCam: Top=68, camaraH calculado para terminar antes de los botones
            // Layout: botón acción en barBot, info en barBot+34, roi+52, etc.
            // camaraH = barBot - 68 - 6  (6px de margen entre cámara y botones)
            int barBot = 68 + camaraH + 6;

            // ── Barra 3: botones de acción a la izquierda ──
            btnLimpiarROI = MkBtn("✖ Limpiar ROI", 4, barBot, 140, 28, ZenlanixColors.BLUE_DARK, ZenlanixColors.CYAN);
            // Capture stays disabled until a camera is running and a model is chosen;
            // ActualizarControlesFuente and IniciarCamaraSeleccionada re-evaluate it.
            btnTomarFoto = MkBtn("📷 Capturar", 152, barBot, 140, 28, ZenlanixColors.BLUE_LIGHT, ZenlanixColors.WHITE);
            btnTomarFoto.Enabled = false;
            var btnCalibrar = MkBtn("📸 Calibrar", 300, barBot, 160, 28, ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            // ── Sub-ROI toggle ──
            btnToggleSubRoi = MkBtn("➕ Sub-ROI", 468, barBot, 130, 28, ZenlanixColors.BLUE_MID, ZenlanixColors.CYAN);
            btnLimpiarSubRois = MkBtn("🗑 Sub-ROIs", 606, barBot, 130, 28, ZenlanixColors.BLUE_DARK, ZenlanixColors.RED_ALERT);
            tabPagCamara.Controls.Add(btnLimpiarROI);
            tabPagCamara.Controls.Add(btnTomarFoto);
            tabPagCamara.Controls.Add(btnCalibrar);
            tabPagCamara.Controls.Add(btnToggleSubRoi);
            tabPagCamara.Controls.Add(btnLimpiarSubRois);

            // ── Barra 4: info ROI + contador + color ──
            lblROI = MkLabel("ROI: sin definir", 4, barBot + 34, camaraW / 2 - 8, 18, 9, false, ZenlanixColors.CYAN);
            // The status label occupies the right half of the ROI info row. Many methods write
            // ROI, camera and error states to it, and ActualizarCam tests its colour to decide
            // whether to show the frame size.
            lblRoiEstado = MkLabel("", camaraW / 2, barBot + 34, camaraW / 2 - 4, 18, 9, false, ZenlanixColors.CYAN);
            lblModelo = MkLabel("Modelo: —", 4, barBot + 54, camaraW - 8, 20, 10, true, ZenlanixColors.WHITE);
            lblContadorFotos = MkLabel("Fotos: 0", 4, barBot + 76, 200, 18, 9, false, ZenlanixColors.GREEN_OK);
            lblColorEsperado = MkLabel("Esperado: —", 4, barBot + 94, camaraW - 8, 16, 8, false, ZenlanixColors.OFF_WHITE);
            lblColorCalibrado = MkLabel("Calibrado: —", 4, barBot + 110, camaraW - 8, 16, 8, false, ZenlanixColors.CYAN);
            lblRutaGuardado = MkLabel("", 4, barBot + 126, camaraW - 8, 16, 8, false, ZenlanixColors.OFF_WHITE);
            tabPagCamara.Controls.Add(lblROI);
            tabPagCamara.Controls.Add(lblRoiEstado);
            tabPagCamara.Controls.Add(lblModelo);
            tabPagCamara.Controls.Add(lblContadorFotos);
            tabPagCamara.Controls.Add(lblColorEsperado);
            tabPagCamara.Controls.Add(lblColorCalibrado);
            tabPagCamara.Controls.Add(lblRutaGuardado);

            // ── Panel derecho: grid modelos + grid imágenes + preview ──
            // Calcular alturas:  total disponible (H menos barras) dividir entre 3 componentes
            int usableH = H - 68 - 4;
            // The right panel splits usable height as 38% models, 28% images and the rest preview,
            // minus 60 pixels for headers. For an 823-pixel page: usableH = 751, gridModelosH =
            // 285, gridImagenesH = 210 and previewH = 751 - 285 - 210 - 60 = 196.
            int gridModelosH = (int)(usableH * 0.38);
            int gridImagenesH = (int)(usableH * 0.28);
            int previewH = usableH - gridModelosH - gridImagenesH - 60; // 60px headers

            tabPagCamara.Controls.Add(
                MkLabel("📦  Modelos estación", rightX, 68, rightW, 20, 9, true, ZenlanixColors.CYAN));
            dgvModelos = CrearGrid(rightX, 90, rightW, gridModelosH);
            // One click can raise CellClick, CellContentClick and SelectionChanged. All of them
            // route to SeleccionarModeloDesdeFila, which reloads the model's profile, ROI,
            // sub-ROIs and images each time it runs.
            dgvModelos.CellClick += DgvModelos_CellClick;
            dgvModelos.CellContentClick += DgvModelos_CellClick;
            dgvModelos.SelectionChanged += DgvModelos_SelectionChanged;
            tabPagCamara.Controls.Add(dgvModelos);

            // ── Imágenes ──
            int imgTopY = 90 + gridModelosH + 8;
            tabPagCamara.Controls.Add(
                MkLabel("🖼  Imágenes guardadas  (clic = ver)", rightX, imgTopY, rightW, 20,
                        9, true, ZenlanixColors.CYAN));
            btnBorrarImagenes = MkBtn("🗑 Borrar imgs",
                rightX + Math.Max(0, rightW - 140), imgTopY - 4, 140, 26,
                ZenlanixColors.BLUE_DARK, ZenlanixColors.RED_ALERT);
            dgvImagenes = CrearGrid(rightX, imgTopY + 22, rightW, gridImagenesH);
            dgvImagenes.CellClick += DgvImagenes_CellClick;
            tabPagCamara.Controls.Add(btnBorrarImagenes);
            tabPagCamara.Controls.Add(dgvImagenes);

            // ── Preview ──
            int previewY = imgTopY + 22 + gridImagenesH + 8;
            tabPagCamara.Controls.Add(
                MkLabel("👁  Vista previa", rightX, previewY, rightW, 20, 9, true, ZenlanixColors.CYAN));
            pictureBoxPreview = new PictureBox
            {
                Left = rightX,
                Top = previewY + 22,
                Width = rightW,
                Height = previewH,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = ZenlanixColors.BLUE_DARK,
                BorderStyle = BorderStyle.FixedSingle
            };
            tabPagCamara.Controls.Add(pictureBoxPreview);

            // ── Eventos ──
            btnConfigCam.Click += (s, ev) =>
            {
                // Opens the device's own settings dialog only for a running source that reports
                // support for it; other cases show a warning. An exception from the dialog becomes
                // a message box.
                if (_camara != null && _camara.IsRunning && _camara.SupportsConfigurationDialog)
                {
                    try { _camara.ShowConfiguration(this.Handle); }
                    catch { MessageBox.Show("No se pudo abrir la configuración de la cámara."); }
                }
                else
                {
                    MessageBox.Show("La configuración local solo aplica para cámaras USB en ejecución.",
                                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            // BringToFront raises each control above its siblings in the order called, so the
            // later calls end up topmost.
            btnConfigCam.BringToFront();
            pictureBoxCam.BringToFront();
            btnLimpiarROI.BringToFront();
            btnTomarFoto.BringToFront();
            btnCalibrar.BringToFront();
            btnToggleSubRoi.BringToFront();
            btnLimpiarSubRois.BringToFront();
            btnBorrarImagenes.BringToFront();
            lblROI.BringToFront();
            lblRoiEstado.BringToFront();
            lblModelo.BringToFront();
            lblContadorFotos.BringToFront();
            lblColorEsperado.BringToFront();
            lblColorCalibrado.BringToFront();
            lblRutaGuardado.BringToFront();
            dgvModelos.BringToFront();
            dgvImagenes.BringToFront();
            pictureBoxPreview.BringToFront();
            cmbTipoFuente.BringToFront();
            cmbCamaras.BringToFront();
            txtStreamUrl.BringToFront();
            btnGuardarFuente.BringToFront();
            btnIniciarCamara.BringToFront();
            btnDetenerCamara.BringToFront();
            btnConfigCam.BringToFront();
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
            // Changing the USB device restarts capture with the new one only while a camera is
            // running. The handler ignores changes made by DetectarCamaras and changes made while
            // MJPEG is selected.
            cmbCamaras.SelectedIndexChanged += (s, ev) =>
            {
                if (_cargandoComboCamaras) return;
                if (EsFuenteRtspSeleccionada()) return;
                if (_camara != null && _camara.IsRunning) IniciarCamaraSeleccionada();
            };
            // While stopped in MJPEG mode, Start is enabled only when the URL box has non-blank
            // text. While running, typing changes nothing.
            txtStreamUrl.TextChanged += (s, ev) =>
            {
                if (_camara != null && _camara.IsRunning) return;
                if (EsFuenteRtspSeleccionada())
                    btnIniciarCamara.Enabled = !string.IsNullOrWhiteSpace(txtStreamUrl.Text);
            };
        }

        // ── Toggle modo sub-ROI ──
        private void BtnToggleSubRoi_Click(object sender, EventArgs e)
        {
            // Flips sub-ROI drawing mode. The button turns green with a check mark while the mode
            // is on, so the operator can see that drags add sub-ROIs.
            _modoSubRoi = !_modoSubRoi;
            btnToggleSubRoi.BackColor = _modoSubRoi
                ? ZenlanixColors.GREEN_OK
                : ZenlanixColors.BLUE_MID;
            btnToggleSubRoi.Text = _modoSubRoi ? "✔ Sub-ROI ON" : "➕ Sub-ROI";
        }

        private void BtnLimpiarSubRois_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("¿Eliminar todos los sub-ROIs?", "Confirmar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Clears both parallel lists together, then deletes the stored sub-ROIs for this model
            // at the current frame resolution. The main ROI is untouched.
            _subRois.Clear();
            _nombresSubRois.Clear();
            EliminarSubRoisMySQL(_modeloActual);
        }

        // Helpers de UI
        Label MkLabel(string text, int x, int y, int w, int h,
                      float size = 10, bool bold = false, Color? fore = null) => new Label
                      {
                          Text = text,
                          Left = x,
                          Top = y,
                          Width = w,
                          Height = h,
                          Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                          ForeColor = fore ?? ZenlanixColors.OFF_WHITE,
                          BackColor = Color.Transparent
                      };

        /// <summary>
        /// Flat button with a thin light border and a bold 9-point font, used for every button on
        /// the camera tab.
        /// </summary>
        Button MkBtn(string text, int x, int y, int w, int h, Color back, Color fore)
        {
            var b = new Button
            {
                Text = text,
                Left = x,
                Top = y,
                Width = w,
                Height = h,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = ZenlanixColors.BLUE_LIGHT;
            b.FlatAppearance.BorderSize = 1;
            return b;
        }
        /// <summary>
        /// Read-only, full-row-select grid with no row headers or new-row line. Columns fill the
        /// width, and the palette is applied to headers, rows and alternating rows.
        /// </summary>
        DataGridView CrearGrid(int x, int y, int w, int h)
        {
            var g = new DataGridView
            {
                Left = x,
                Top = y,
                Width = w,
                Height = h,
                BackgroundColor = ZenlanixColors.BLUE_DARK,
                ForeColor = ZenlanixColors.OFF_WHITE,
                GridColor = ZenlanixColors.BLUE_LIGHT,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false
            };
            g.ColumnHeadersDefaultCellStyle.BackColor = ZenlanixColors.BLUE_LIGHT;
            g.ColumnHeadersDefaultCellStyle.ForeColor = ZenlanixColors.WHITE;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            g.ColumnHeadersHeight = 32;
            g.DefaultCellStyle.Font = new Font("Segoe UI", 10);
            g.DefaultCellStyle.Padding = new Padding(5, 2, 5, 2);
            g.DefaultCellStyle.BackColor = ZenlanixColors.BLUE_DARK;
            g.DefaultCellStyle.ForeColor = ZenlanixColors.OFF_WHITE;
            g.DefaultCellStyle.SelectionBackColor = ZenlanixColors.BLUE_LIGHT;
            g.DefaultCellStyle.SelectionForeColor = ZenlanixColors.WHITE;
            g.AlternatingRowsDefaultCellStyle.BackColor = ZenlanixColors.BLUE_MID;
            g.AlternatingRowsDefaultCellStyle.SelectionBackColor = ZenlanixColors.BLUE_LIGHT;
            g.AlternatingRowsDefaultCellStyle.SelectionForeColor = ZenlanixColors.WHITE;
            g.RowTemplate.Height = 32;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            return g;
        }

        // ─────────────────────────────────────────────
        //  Calibración — toma 2 referencias maestras
        // ─────────────────────────────────────────────
        private void BtnCalibrar_Click(object sender, EventArgs e)
        {
            // Calibration needs a running camera, a selected model, a main ROI and at least one
            // sub-ROI. The checks run in that order and stop at the first one that fails.
            if (_camara == null || !_camara.IsRunning)
            { MessageBox.Show("Inicia la cámara primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrEmpty(_modeloActual))
            { MessageBox.Show("Selecciona un modelo primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_roiReal.Width <= 0)
            { MessageBox.Show("Dibuja un ROI primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (_subRois.Count == 0)
            { MessageBox.Show("Define al menos un sub-ROI para letras antes de calibrar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // ── Diálogo: Progreso ──
            var fProg = new Form
            {
                Text = "Calibrando...",
                Size = new Size(400, 160),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = ZenlanixColors.BLUE_DARK,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ControlBox = false
            };

            // The progress form has no control box, so the user cannot close it; the worker closes
            // it through Invoke on success or on error.
            var lblMsg = new Label
            {
                Left = 12,
                Top = 12,
                Width = 370,
                Height = 24,
                Text = "Tomando 2 referencias maestras y color calibrado...",
                ForeColor = ZenlanixColors.CYAN,
                Font = new Font("Segoe UI", 10)
            };

            var barra = new ProgressBar
            {
                Left = 12,
                Top = 44,
                Width = 370,
                Height = 28,
                Minimum = 0,
                Maximum = 2,
                Value = 0,
                Style = ProgressBarStyle.Continuous
            };

            var lblCount = new Label
            {
                Left = 12,
                Top = 78,
                Width = 370,
                Height = 22,
                Text = "0 / 2",
                ForeColor = ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var lblTag = new Label
            {
                Left = 12,
                Top = 104,
                Width = 370,
                Height = 22,
                Text = "",
                ForeColor = ZenlanixColors.CYAN,
                Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleCenter
            };

            fProg.Controls.AddRange(new Control[] { lblMsg, barra, lblCount, lblTag });
            // Shown modeless so the main form keeps rendering live frames; the worker copies those
            // frames.
            fProg.Show(this);

            // Reference images go into the per-model folder under a fixed root, using the
            // sanitized model name. The same folder is used by captures and the image grid.
            string carpeta = Path.Combine(@"C:\PrileLix", SanitizarNombre(_modeloActual));
            Directory.CreateDirectory(carpeta);
            // The model, ROI and sub-ROIs are taken now: picking another model in the grid while
            // the worker samples must not change what it reads nor where the profile is saved.
            string modelo = _modeloActual;
            Rectangle roiReal = _roiReal;
            var subRois = new List<Rectangle>(_subRois);

            // A background thread keeps the database query, the waits and the image processing off
            // the UI thread. IsBackground stops it from keeping the process alive on exit.
            new Thread(() =>
            {
                // Counts reference images actually written to disk; passes skipped for lack of a
                // frame or ROI do not count.
                int refsTomadas = 0;
                VisionModelProfile profile = null;

                try
                {
                    // Expected colours default to empty. If the model has no colour row, or the
                    // query fails, calibration continues without them.
                    string esperadoLetras = string.Empty;
                    string esperadoPieza = string.Empty;
                    // CALIBRACION PASO 1: leer color esperado del modelo
                    try
                    {
                        // Reads the model's colour text from MySQL and splits it into letters and
                        // piece colours with ParseExpectedColors. Any exception is swallowed by
                        // the empty catch below.
                        using (MySql.Data.MySqlClient.MySqlConnection cn = Conexion.ObtenerConexion())
                        {
                            cn.Open();
                            using (MySql.Data.MySqlClient.MySqlCommand cm =
                                new MySql.Data.MySqlClient.MySqlCommand("SELECT color FROM Modelo WHERE NombreModelo=@np LIMIT 1", cn))
                            {
                                cm.Parameters.AddWithValue("@np", modelo);
                                using (MySql.Data.MySqlClient.MySqlDataReader rd = cm.ExecuteReader())
                                    if (rd.Read() && !rd.IsDBNull(0))
                                    {
                                        var colores = VisionModelProfileStore.ParseExpectedColors(rd.GetString(0));
                                        esperadoLetras = colores.Letters;
                                        esperadoPieza = colores.Piece;
                                    }
                            }
                        }              
                        
                    }
                    catch { }            
                
                    // Lab means collected across passes, one entry per pass whose mask had enough
                    // pixels.
                    var letrasLab = new List<Scalar>();
                    var piezaLab = new List<Scalar>();

                    // Two passes, each after a 250 ms wait, so the two reference samples come from
                    // different frames.
                    for (int paso = 0; paso < 2; paso++)
                    {
                        // CALIBRACION PASO 2: tomar muestra del frame actual
                        Thread.Sleep(250);

                        // Invoke runs synchronously on the UI thread, so snap is set before the
                        // next line. The copy is made under _frameLock because ActualizarCam
                        // disposes the old frame when it swaps in a new one.
                        Bitmap snap = null;

                        Invoke(new Action(() =>
                        {
                            if (_frameActual != null)
                                lock (_frameLock)
                                    snap = new Bitmap(_frameActual);
                        }));

                        // With no frame yet, the pass is skipped without counting and without a
                        // progress update.
                        if (snap == null)
                            continue;

                        try
                        {
                            // Clamps the ROI to the frame. For example, ROI (600,400,200,200) on a
                            // 640x480 frame gives (600,400,40,80).
                            Rectangle roiValido = Rectangle.Intersect(
                                roiReal,
                                new Rectangle(0, 0, snap.Width, snap.Height));

                            // An ROI entirely outside this frame, for instance one saved at a
                            // larger resolution, yields an empty intersection and the pass is
                            // skipped.
                            if (roiValido.Width <= 0 || roiValido.Height <= 0)
                                continue;

                            Bitmap recorte = snap.Clone(roiValido, snap.PixelFormat);

                            // Referencia maestra original.
                            string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                            // File name carries the pass number (01 or 02) and a millisecond
                            // timestamp. The roi_master_ prefix is what the image grid lists and
                            // what the photo counter counts.
                            string rutaMaster = Path.Combine(
                                carpeta,
                                $"roi_master_{paso + 1:D2}_{ts}.png");

                            recorte.Save(rutaMaster, ImageFormat.Png);
                            // Counted as soon as the PNG is saved, so a pass whose colour analysis
                            // then throws still counts as a reference.
                            refsTomadas++;

                            using (Mat lastMatMaster = BitmapConverter.ToMat(recorte))
                            {
                                // Sub-ROIs are relative to the ROI, so they index straight into
                                // this crop. Each pass returns a full profile plus the letter and
                                // piece Lab means.
                                var color = CalibrarPerfilColorDesdeRoi(
                                    lastMatMaster,
                                    modelo,
                                    subRois,
                                    esperadoLetras,
                                    esperadoPieza);

                                // Only passes whose masks produced a mean add to the averages; the
                                // profile from the last pass that got this far is kept.
                                if (color.Letters.HasValue) letrasLab.Add(color.Letters.Value);
                                if (color.Piece.HasValue) piezaLab.Add(color.Piece.Value);
                                profile = color.Profile;
                            }


                            recorte.Dispose();
                        }
                        catch
                        {
                            // Si una referencia falla, la saltamos.
                        }
                        finally
                        {
                            // The snapshot is disposed whatever happened in the pass.
                            snap.Dispose();
                        }

                        // Copied into a local so the UI lambda reads the count as of this pass.
                        int prog = refsTomadas;

                        // Progress is posted only while the dialog's handle exists. Invoke would
                        // throw once the handle has been destroyed.
                        if (fProg.IsHandleCreated)
                            fProg.Invoke(new Action(() =>
                            {
                                barra.Value = Math.Min(prog, 2);
                                lblCount.Text = $"{prog} / {2}";
                                lblTag.Text = $"Ref maestra {prog}/{2}";
                            }));
                    }

                    // If no pass got as far as colour analysis, a bare profile with only the
                    // expected colours is built, so Save still records them.
                    if (profile == null)
                        profile = new VisionModelProfile
                        {
                            Modelo = modelo,
                            ColorLetrasEsperado = esperadoLetras,
                            ColorPiezaEsperado = esperadoPieza
                        };

                    // Averages across passes replace the per-pass Lab text. For example, letter L*
                    // values of 50 and 54 from the two passes store 52.
                    if (letrasLab.Count > 0) profile.ColorLetrasLab = VisionModelProfile.FormatScalar(PromedioScalar(letrasLab));
                    if (piezaLab.Count > 0) profile.ColorPiezaLab = VisionModelProfile.FormatScalar(PromedioScalar(piezaLab));
                    // Persisted on the worker thread, before the UI is told.
                    VisionModelProfileStore.Save(profile);

                    if (fProg.IsHandleCreated)
                        fProg.Invoke(new Action(() =>
                        {
                            // Colour labels refresh only if the user is still on the calibrated
                            // model. The image grid refreshes for whichever model is current, and
                            // that model's folder may differ.
                            if (modelo == _modeloActual) ActualizarEtiquetasColor(profile);
                            ActualizarGridImagenesPorModelo(_modeloActual);
                            fProg.Close();
                            MessageBox.Show(
                                "✅ Calibración completa\n" +
                                $"Refs maestras: {refsTomadas}\n" +
                                "Esperado: L=" + profile.ColorLetrasEsperado + " | P=" + profile.ColorPiezaEsperado + "\n" +
                                "Calibrado: L=" + profile.ColorLetrasCalibrado + " | P=" + profile.ColorPiezaCalibrado + "\n" + carpeta,
                                "Calibración",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }));
                }
                catch (Exception ex)
                {
                    // Any uncaught failure closes the progress dialog and shows the exception
                    // message. Images saved before the failure stay on disk.
                    if (fProg.IsHandleCreated)
                        fProg.Invoke(new Action(() =>
                        {
                            fProg.Close();
                            MessageBox.Show(
                                "Error en calibración:\n" + ex.Message,
                                "Calibración",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }));
                }
            })
            { IsBackground = true }.Start();
        }

        // Calcula el perfil de color (letras / pieza) a partir del recorte del ROI
        private (VisionModelProfile Profile, Scalar? Letters, Scalar? Piece) CalibrarPerfilColorDesdeRoi(
            Mat roiMat, string modelo, List<Rectangle> subRois, string esperadoLetras, string esperadoPieza)
        {
            // Converts the sub-ROIs to OpenCV rectangles. They stay in ROI-relative coordinates,
            // which are crop coordinates for roiMat.
            List<Rect> subRects = subRois
                .Select(sr => new Rect(sr.X, sr.Y, sr.Width, sr.Height))
                .ToList();

            // Returns a letters mask, a piece mask and a processed image; any of them may be null,
            // hence the null-conditional calls below.
            var (mascaraLetras, mascaraPieza, imagenProcesada) = CydaRio.ProcesarImagenMat(roiMat, subRects);

            // Clones are used for detection and disposed at the end together with the originals,
            // so this method releases every Mat it receives from the processing call.
            Mat imagen = imagenProcesada?.Clone();
            Mat letras = mascaraLetras?.Clone();
            Mat pieza = mascaraPieza?.Clone();

            // With sub-ROIs, the letter colour comes from those regions and is checked against the
            // expected letters colour; otherwise it comes from the letters mask. The piece colour
            // always comes from the piece mask.
            string colorLetras = subRects.Count > 0
                ? CydaRio.DetectarColorSubRois(imagen, subRects, esperadoLetras)
                : CydaRio.DetectarColor(imagen, letras, "CAL_LETRAS", false);
            string colorPieza = CydaRio.DetectarColor(imagen, pieza, "CAL_PIEZA", true);

            // Lab means are null when a mask is missing or too small; see CalcularPromedioLab.
            Scalar? labLetras = CalcularPromedioLab(imagen, letras);
            Scalar? labPieza = CalcularPromedioLab(imagen, pieza);

            // Starts from the stored profile, so fields this method does not set survive
            // recalibration.
            VisionModelProfile profile = VisionModelProfileStore.Get(modelo) ?? new VisionModelProfile();
            profile.Modelo = modelo;
            profile.ColorLetrasEsperado = esperadoLetras ?? string.Empty;
            profile.ColorPiezaEsperado = esperadoPieza ?? string.Empty;
            // A blank or "NO DETECTADO" detection falls back to the expected colour, so the
            // calibrated value is never left empty when an expected colour exists.
            profile.ColorLetrasCalibrado = string.IsNullOrWhiteSpace(colorLetras) || colorLetras == "NO DETECTADO"
                ? esperadoLetras
                : colorLetras;
            profile.ColorPiezaCalibrado = string.IsNullOrWhiteSpace(colorPieza) || colorPieza == "NO DETECTADO"
                ? esperadoPieza
                : colorPieza;
            // Per-sample Lab text; the caller overwrites it with the average over all passes.
            profile.ColorLetrasLab = VisionModelProfile.FormatScalar(labLetras);
            profile.ColorPiezaLab = VisionModelProfile.FormatScalar(labPieza);

            mascaraLetras?.Dispose();
            mascaraPieza?.Dispose();
            imagenProcesada?.Dispose();
            letras?.Dispose();
            pieza?.Dispose();
            imagen?.Dispose();

            // Lab scalars are returned separately so the caller can average them across passes.
            return (profile, labLetras, labPieza);
        }

        private Scalar? CalcularPromedioLab(Mat roi, Mat mask)
        {
            // Returns null for a missing image or mask, or when the mask has fewer than 20 set
            // pixels. A near-empty mask would otherwise give a noisy mean.
            if (roi == null || roi.Empty() || mask == null || mask.Empty() || Cv2.CountNonZero(mask) < 20)
                return null;

            using (var lab = new Mat())
            {
                // Converts the BGR crop to Lab and averages only the pixels where the mask is
                // non-zero; only the first three channels are used later.
                Cv2.CvtColor(roi, lab, ColorConversionCodes.BGR2Lab);
                return Cv2.Mean(lab, mask);
            }
        }

        private Scalar? PromedioScalar(List<Scalar> values)
        {
            // Returns null for an empty list. Otherwise it averages each of the first three
            // channels, and the fourth channel stays 0.
            if (values == null || values.Count == 0) return null;
            return new Scalar(
                values.Average(v => v.Val0),
                values.Average(v => v.Val1),
                values.Average(v => v.Val2));
        }

        // ══════════════════════════════════════════════
        //  GRID MODELOS  (SQLite)
        // ══════════════════════════════════════════════
        void CargarModelosSQLite()
        {
            try
            {
                // Reads models from the local SQLite database at Program.dbPath, sorted by name.
                // The DataTable becomes the grid's source, and its "modelo" column is what
                // SeleccionarModeloDesdeFila reads.
                string csSQLite = "Data Source=" + Program.dbPath + ";Version=3;";
                using (var cn = new SQLiteConnection(csSQLite))
                {
                    cn.Open();
                    using (var ad = new SQLiteDataAdapter(
                        "SELECT modelo, modeloCliente FROM ModeloEstacion ORDER BY modelo", cn))
                    {
                        DataTable dt = new DataTable();
                        ad.Fill(dt);
                        // On error a warning is shown and the grid keeps whatever source it had.
                        dgvModelos.DataSource = dt;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("SQLite – modelos:\n" + ex.Message, "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void DgvModelos_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A row index of -1 means the header row was clicked; it selects nothing.
            if (e.RowIndex < 0) return;
            SeleccionarModeloDesdeFila(e.RowIndex);
        }

        private void DgvModelos_SelectionChanged(object sender, EventArgs e)
        {
            // Ignores selection changes raised while a selection is being applied, and changes
            // that leave no current row.
            if (_seleccionandoModelo || dgvModelos == null || dgvModelos.CurrentRow == null)
                return;

            SeleccionarModeloDesdeFila(dgvModelos.CurrentRow.Index);
        }

        private void SeleccionarModeloDesdeFila(int rowIndex)
        {
            // Rejects re-entry, a missing grid and an index out of range.
            if (_seleccionandoModelo || dgvModelos == null || rowIndex < 0 || rowIndex >= dgvModelos.Rows.Count)
                return;

            // The grid's data source must contain a "modelo" column; without it the method warns
            // and stops.
            if (!dgvModelos.Columns.Contains("modelo"))
            {
                MessageBox.Show("El grid de modelos no trae la columna 'modelo'.",
                    "ConfigVision", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A null or blank cell selects nothing and leaves the current model unchanged.
            string modelo = dgvModelos.Rows[rowIndex].Cells["modelo"].Value?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(modelo))
                return;

            // The guard is set before any UI change, because the restyling below can raise
            // SelectionChanged.
            _seleccionandoModelo = true;

            _modeloActual = modelo;
            // Clears the previous model's ROI before loading, so a stale rectangle is never drawn
            // for the new model even if loading fails.
            _roiReal = _roiTemp = Rectangle.Empty;

            lblModelo.Text = "Modelo: " + _modeloActual;
            lblROI.Text = "ROI: sin definir";
            lblRoiEstado.Text = "Cargando ROI...";
            lblRoiEstado.ForeColor = ZenlanixColors.CYAN;

            // Resaltar fila seleccionada visualmente.
            foreach (DataGridViewRow row in dgvModelos.Rows)
            {
                // All rows return to the base colours, then only the chosen row is highlighted, so
                // exactly one row looks selected.
                row.DefaultCellStyle.BackColor = ZenlanixColors.BLUE_DARK;
                row.DefaultCellStyle.ForeColor = ZenlanixColors.OFF_WHITE;
            }

            dgvModelos.Rows[rowIndex].DefaultCellStyle.BackColor = ZenlanixColors.BLUE_LIGHT;
            dgvModelos.Rows[rowIndex].DefaultCellStyle.ForeColor = ZenlanixColors.WHITE;

            // Capture is enabled only for a running camera, since the photo comes from the live
            // frame.
            btnTomarFoto.Enabled = _camara != null && _camara.IsRunning && !string.IsNullOrEmpty(_modeloActual);

            try
            {
                // Loads the colour profile, the ROI and the sub-ROIs, then the image list. ROI and
                // sub-ROI lookups use the current frame resolution, or 0x0 if no frame has
                // arrived.
                CargarPerfilColorModelo(_modeloActual);
                CargarROIdesdeMySQL(_modeloActual);
                CargarSubRoisMySQL(_modeloActual);
                ActualizarGridImagenesPorModelo(_modeloActual);
                pictureBoxCam?.Invalidate();
            }
            finally
            {
                // Cleared in finally so a failed load cannot leave selection permanently blocked.
                _seleccionandoModelo = false;
            }
        }
        private void CargarPerfilColorModelo(string modelo)
        {
            // Expected colours come from the MySQL model row. They only fill blanks in the stored
            // profile; stored values take precedence. A query failure leaves both empty.
            string esperadoLetras = string.Empty;
            string esperadoPieza = string.Empty;

            try
            {
                using (var cn = Conexion.ObtenerConexion())
                {
                    cn.Open();
                    using (var cm = new MySql.Data.MySqlClient.MySqlCommand(
                        "SELECT color FROM Modelo WHERE NombreModelo=@np LIMIT 1", cn))
                    {
                        cm.Parameters.AddWithValue("@np", modelo);
                        using (var rd = cm.ExecuteReader())
                        {
                            if (rd.Read() && !rd.IsDBNull(0))
                            {
                                var colores = VisionModelProfileStore.ParseExpectedColors(rd.GetString(0));
                                esperadoLetras = colores.Letters;
                                esperadoPieza = colores.Piece;
                            }
                        }
                    }
                }
            }
            catch { }

            // A missing profile becomes a new one for this model, which is not saved here; only
            // the labels are updated.
            VisionModelProfile profile = VisionModelProfileStore.Get(modelo) ?? new VisionModelProfile { Modelo = modelo };
            if (string.IsNullOrWhiteSpace(profile.ColorLetrasEsperado)) profile.ColorLetrasEsperado = esperadoLetras;
            if (string.IsNullOrWhiteSpace(profile.ColorPiezaEsperado)) profile.ColorPiezaEsperado = esperadoPieza;
            ActualizarEtiquetasColor(profile);
        }

        /// <summary>
        /// Null-safe: a null profile or null fields show as dashes. Each label shows a dash only
        /// when both the letter and piece values are blank.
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

        // ══════════════════════════════════════════════
        //  ROI — MySQL
        // ══════════════════════════════════════════════
        private void ObtenerResolucionFrameActual(out int width, out int height)
        {
            // Returns 0x0 when no frame exists. Reading under _frameLock keeps width and height
            // from the same bitmap while ActualizarCam swaps frames.
            lock (_frameLock)
            {
                width = _frameActual?.Width ?? 0;
                height = _frameActual?.Height ?? 0;
            }
        }

        /// <summary>
        /// Loads the main ROI for the model at the current frame resolution and updates the ROI and
        /// status labels.
        /// </summary>
        void CargarROIdesdeMySQL(string modelo)
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                // Records the lookup resolution before querying, so ActualizarCam does not retry
                // for the same size even if the lookup fails.
                _lastRoiLookupFrameW = frameW;
                _lastRoiLookupFrameH = frameH;

                // ROIs are stored per model and per resolution. With no frame yet, the lookup uses
                // 0x0.
                var roiResult = VisionRoiStore.Load(modelo, frameW, frameH);

                if (roiResult.Found)
                {
                    // A found ROI may be a legacy entry saved without a resolution. It is used but
                    // shown in orange, asking the user to recalibrate for the current size.
                    _roiReal = roiResult.Roi;
                    _roiFrameW = roiResult.FrameWidth;
                    _roiFrameH = roiResult.FrameHeight;
                    lblROI.Text = $"ROI:  X={_roiReal.X}  Y={_roiReal.Y}  " +
                                  $"W={_roiReal.Width}  H={_roiReal.Height}";
                    lblRoiEstado.Text = roiResult.IsLegacyFallback && frameW > 0 && frameH > 0
                        ? $"⚠ ROI legacy 0x0 usado; recalibra para {frameW}x{frameH}"
                        : $"✔ ROI guardado {_roiFrameW}x{_roiFrameH}";
                    lblRoiEstado.ForeColor = roiResult.IsLegacyFallback ? System.Drawing.Color.Orange : ZenlanixColors.GREEN_OK;
                }
                else
                {
                    // With no stored ROI, the current resolution is remembered as the ROI's
                    // target, so a newly drawn ROI belongs to it.
                    _roiReal = Rectangle.Empty;
                    _roiFrameW = frameW;
                    _roiFrameH = frameH;
                    lblROI.Text = "ROI: sin definir";
                    lblRoiEstado.Text = frameW > 0 && frameH > 0
                        ? $"⚠ Sin ROI para {frameW}x{frameH} — dibuja uno y toma foto"
                        : "⚠ Sin ROI — dibuja uno y toma foto para darlo de alta";
                    lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
                }
                pictureBoxCam?.Invalidate();
            }
            catch
            {
                // Any lookup failure leaves the model without a ROI; the status label keeps its
                // previous text.
                _roiReal = Rectangle.Empty;
                lblROI.Text = "ROI: sin definir";
                pictureBoxCam?.Invalidate();
            }
        }

        void GuardarROIenMySQL()
        {
            // Does nothing without a model or a ROI. Otherwise it saves the ROI tagged with the
            // current frame resolution and marks the status green.
            if (string.IsNullOrEmpty(_modeloActual) || _roiReal.Width <= 0) return;
            try
            {
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                VisionRoiStore.SaveRoi(_modeloActual, _roiReal, frameW, frameH);
                _roiFrameW = frameW;
                _roiFrameH = frameH;
                lblRoiEstado.Text = $"✔ ROI guardado {_roiFrameW}x{_roiFrameH}";
                lblRoiEstado.ForeColor = ZenlanixColors.GREEN_OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error ROI MySQL:\n" + ex.Message, "MySQL",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deletes the stored ROI for this model at the current resolution. It returns false and
        /// shows the error on failure, so the caller keeps the in-memory ROI.
        /// </summary>
        bool EliminarROIenMySQL()
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                VisionRoiStore.DeleteRoi(_modeloActual, frameW, frameH);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar ROI:\n" + ex.Message, "MySQL",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        // ══════════════════════════════════════════════
        //  MOUSE EN CÁMARA
        // ══════════════════════════════════════════════
        void PictureBoxCam_MouseUp(object sender, MouseEventArgs e)
        {
            // Ends a drag. Rectangles of 2 pixels or less on either side count as clicks, and
            // nothing happens without a frame to map against.
            _dibujando = false;
            if (!(_roiTemp.Width > 2 && _roiTemp.Height > 2) || _frameActual == null) return;

            // Finds where the zoomed image sits inside the picture box and gets display-to-frame
            // scale factors. For a 1280x720 frame in a 1034x641 box, the image rect is
            // (0,30,1034,581), and sx ≈ 1.238, sy ≈ 1.239.
            Rectangle rectImg = ObtenerRectImagenEnPb(pictureBoxCam, _frameActual);
            float sx = (float)_frameActual.Width / rectImg.Width;
            float sy = (float)_frameActual.Height / rectImg.Height;

            // Converts the drag to frame pixels. With the factors above, a drag at (100,130) of
            // size 200x100 becomes (123,123,247,123); truncation rounds toward zero.
            int newX = (int)((_roiTemp.X - rectImg.X) * sx);
            int newY = (int)((_roiTemp.Y - rectImg.Y) * sy);
            int newW = (int)(_roiTemp.Width * sx);
            int newH = (int)(_roiTemp.Height * sy);
            // Drags that start in the letterbox bands give negative offsets. These are clamped to
            // 0, and width and height are cut at the frame's right and bottom edges.
            newX = Math.Max(0, newX);
            newY = Math.Max(0, newY);
            newW = Math.Min(newW, _frameActual.Width - newX);
            newH = Math.Min(newH, _frameActual.Height - newY);

            // Clamping can shrink the rectangle, so the size check is repeated in frame pixels.
            if (newW <= 2 || newH <= 2) return;
            // From here the drag either becomes a sub-ROI or becomes the main ROI. Sub-ROI mode is
            // used only if a main ROI exists; otherwise the drag falls through to the main-ROI
            // flow.
            Rectangle nuevo = new Rectangle(newX, newY, newW, newH);

            // ── Modo sub-ROI ──
            if (_modoSubRoi && _roiReal.Width > 0)
            {
                // Convertir a coords relativas al ROI principal
                Rectangle subRelativo = new Rectangle(
                    newX - _roiReal.X, newY - _roiReal.Y, newW, newH);
                // Verificar que esté dentro del ROI principal
                if (subRelativo.X < 0 || subRelativo.Y < 0 ||
                    subRelativo.Right > _roiReal.Width ||
                    subRelativo.Bottom > _roiReal.Height)
                {
                    // A sub-ROI is stored relative to the main ROI and must lie fully inside it.
                    // For example, ROI (100,100,400,300) and drag (150,120,50,40) give sub
                    // (50,20,50,40), which is accepted.
                    MessageBox.Show("El sub-ROI debe estar dentro del ROI principal.",
                        "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Nombre automático
                string nombre = $"sub_{_subRois.Count + 1}";
                // Named sub_N from the current count plus one, so numbering restarts after the
                // sub-ROIs are cleared. The sub-ROI is stored immediately at the current
                // resolution.
                _subRois.Add(subRelativo);
                _nombresSubRois.Add(nombre);
                GuardarSubRoiMySQL(_modeloActual, nombre, subRelativo);
                return;
            }

            // ── Flujo normal ROI ──
            if (_roiReal.Width > 0)
            {
                // Replacing an existing main ROI requires a Yes answer and the password.
                var resp = MessageBox.Show(
                    "Ya existe un ROI para este modelo:\n" +
                    $"  Actual:  X={_roiReal.X} Y={_roiReal.Y} W={_roiReal.Width} H={_roiReal.Height}\n" +
                    $"  Nuevo:   X={nuevo.X} Y={nuevo.Y} W={nuevo.Width} H={nuevo.Height}\n\n" +
                    "¿Deseas actualizar el ROI? (requiere contraseña)",
                    "Actualizar ROI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes) return;
                // Either refusal leaves the old ROI in place.
                if (!PedirContrasena("ingAlta$")) return;

                _roiReal = nuevo;
                lblROI.Text = $"ROI:  X={newX}  Y={newY}  W={newW}  H={newH}";
                lblRoiEstado.Text = "⚠ ROI modificado — se guardará al tomar foto";
                lblRoiEstado.ForeColor = System.Drawing.Color.Orange;
                // A replaced ROI is written to the store right away, tagged with the current
                // resolution.
                GuardarROIenMySQL();
                pictureBoxCam?.Invalidate();
            }
            else
            {
                // A first ROI stays in memory only. BtnTomarFoto registers it, through GuardarROI
                // with guardarRoi set, when a photo is saved.
                _roiReal = nuevo;
                lblROI.Text = $"ROI:  X={newX}  Y={newY}  W={newW}  H={newH}";
                lblRoiEstado.Text = "⚠ ROI nuevo — se dará de alta al tomar foto";
                lblRoiEstado.ForeColor = System.Drawing.Color.Orange;
                pictureBoxCam?.Invalidate();
            }
        }
        // ══════════════════════════════════════════════
        //  TOMAR FOTO — usa _frameActual directamente
        // ══════════════════════════════════════════════
        void BtnTomarFoto_Click(object sender, EventArgs e)
        {
            // A photo needs a running camera, a selected model, at least one received frame and a
            // non-empty ROI; each missing piece gets its own message.
            if (_camara == null || !_camara.IsRunning)
            {
                MessageBox.Show("Inicia la cámara primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(_modeloActual))
            {
                MessageBox.Show("Selecciona un modelo primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_frameActual == null)
            {
                MessageBox.Show("Espera a que la cámara cargue el primer frame.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_roiReal.Width <= 0 || _roiReal.Height <= 0)
            {
                MessageBox.Show("Dibuja un ROI sobre el video primero.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Bitmap snapshot;
            // The frame is cloned under _frameLock so it cannot be disposed by a frame swap
            // mid-copy.
            lock (_frameLock)
            {
                snapshot = (Bitmap)_frameActual.Clone();
            }

            // Recortar ROI sobre el snapshot
            Rectangle roiValido = Rectangle.Intersect(_roiReal, new Rectangle(0, 0, snapshot.Width, snapshot.Height));
            // An ROI entirely outside this frame gives an empty intersection; the method returns
            // quietly after disposing the snapshot.
            if (roiValido.Width <= 0 || roiValido.Height <= 0)
            {
                snapshot.Dispose();
                return;
            }
            // The crop owns its own pixels, so the snapshot can be disposed straight away.
            Bitmap recorte = snapshot.Clone(roiValido, snapshot.PixelFormat);
            snapshot.Dispose();

            // Mostrar preview del ROI a resolución completa
            bool guardar = MostrarVistaPrevia(recorte);
            // Cancelling the preview discards the crop; confirming passes ownership to GuardarROI,
            // which disposes it.
            if (!guardar) { recorte.Dispose(); return; }

            // Determinar si debe actualizarse o darse de alta el ROI.
            bool esNuevoRoi = !RoiExisteEnMySQL(_modeloActual);
            // The ROI is written to the store only when none exists for this resolution, or only a
            // legacy one. A replaced ROI was already saved in MouseUp.
            GuardarROI(recorte, esNuevoRoi);
        }

        bool RoiExisteEnMySQL(string modelo)
        {
            try
            {
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                var roiResult = VisionRoiStore.Load(modelo, frameW, frameH);
                // A legacy fallback counts as "not stored", so the next saved photo registers the
                // ROI for the current resolution. Lookup errors also return false.
                return roiResult.Found && !roiResult.IsLegacyFallback;
            }
            catch { return false; }
        }
        // ── Guardado archivo (llamado desde BtnTomarFoto tras diálogo) ──
        void GuardarROI(Bitmap recorte, bool guardarRoi = false)
        {
            // Saves the crop as roi_<timestamp>.png in the model folder and disposes it, taking
            // ownership. Optionally it also registers the ROI in the store.
            try
            {
                string carpeta = Path.Combine(@"C:\PrileLix", SanitizarNombre(_modeloActual));
                Directory.CreateDirectory(carpeta);
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string ruta = Path.Combine(carpeta, $"roi_{ts}.png");

                recorte.Save(ruta, ImageFormat.Png);
                recorte.Dispose();

                if (guardarRoi)
                {
                    GuardarROIenMySQL();
                    lblRoiEstado.Text = "✔ ROI dado de alta";
                    lblRoiEstado.ForeColor = ZenlanixColors.GREEN_OK;
                }

                // The counter counts roi_master_ reference files only. Plain roi_ captures saved
                // here do not appear in the count or in the grid.
                int n = Directory.GetFiles(carpeta, "roi_master_*.png").Length;
                lblContadorFotos.Text = $"Fotos: {n}";
                lblRutaGuardado.Text = carpeta;
                ActualizarGridImagenesPorModelo(_modeloActual);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        // ══════════════════════════════════════════════
        //  LIMPIAR ROI
        // ══════════════════════════════════════════════
        void BtnLimpiarROI_Click(object sender, EventArgs e)
        {
            // A stored, non-legacy ROI is deleted only after a Yes answer, the password and a
            // successful delete. In every other case only the in-memory ROI is cleared. Sub-ROIs
            // are left unchanged in both cases.
            if (_roiReal.Width > 0 && RoiExisteEnMySQL(_modeloActual))
            {
                var resp = MessageBox.Show(
                    "¿Eliminar el ROI guardado de este modelo? (requiere contraseña)",
                    "Eliminar ROI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (resp != DialogResult.Yes) return;
                if (!PedirContrasena("ingAlta$")) return;
                if (EliminarROIenMySQL())
                {
                    _roiTemp = _roiReal = Rectangle.Empty;
                    lblROI.Text = "ROI: sin definir";
                    lblRoiEstado.Text = "⚠ Sin ROI";
                    lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
                }
            }
            else
            {
                _roiTemp = _roiReal = Rectangle.Empty;
                lblROI.Text = "ROI: sin definir";
                lblRoiEstado.Text = "⚠ Sin ROI";
                lblRoiEstado.ForeColor = ZenlanixColors.CYAN;
            }
        }

        /// <summary>
        /// Modal password prompt. It returns true only when OK is pressed and the text matches the
        /// expected value exactly; the match is case-sensitive.
        /// </summary>
        bool PedirContrasena(string passwordEsperado = "ingAlta$")
        {
            using (var dlg = new Form
            {
                Text = "Contraseña requerida",
                Size = new Size(340, 160),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = ZenlanixColors.BLUE_DARK,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                var lbl = new Label
                {
                    Text = "Ingresa la contraseña:",
                    Left = 12,
                    Top = 14,
                    Width = 300,
                    Height = 20,
                    ForeColor = ZenlanixColors.OFF_WHITE,
                    Font = new Font("Segoe UI", 10)
                };
                var txt = new TextBox
                {
                    Left = 12,
                    Top = 38,
                    Width = 300,
                    Height = 28,
                    UseSystemPasswordChar = true,
                    Font = new Font("Segoe UI", 11)
                };
                var btnOk = new Button
                {
                    Text = "✔ Aceptar",
                    Left = 12,
                    Top = 78,
                    Width = 140,
                    Height = 36,
                    BackColor = ZenlanixColors.GREEN_OK,
                    ForeColor = ZenlanixColors.BLUE_DARK,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.OK
                };
                var btnNo = new Button
                {
                    Text = "✖ Cancelar",
                    Left = 160,
                    Top = 78,
                    Width = 140,
                    Height = 36,
                    BackColor = ZenlanixColors.RED_ALERT,
                    ForeColor = ZenlanixColors.WHITE,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.Cancel
                };
                dlg.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnNo });
                // Enter accepts the dialog. There is no CancelButton, so Escape does nothing, but
                // the title-bar close returns Cancel.
                dlg.AcceptButton = btnOk;

                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                // A wrong password shows an error and returns false; there is no retry loop.
                if (txt.Text != passwordEsperado)
                {
                    MessageBox.Show("Contraseña incorrecta.", "Acceso denegado",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                return true;
            }
        }

        private void CargarConfiguracionFuenteEnUi()
        {
            if (cmbTipoFuente == null) return;
            // Reads the saved source type; a value not in the combo falls back to USB.
            string tipo = Program.NormalizeVisionSourceType(Program.visionSourceType);
            cmbTipoFuente.SelectedItem = tipo;
            if (cmbTipoFuente.SelectedIndex < 0) cmbTipoFuente.SelectedItem = "USB";
            // The URL box shows the input form of the saved stream URL, not necessarily the stored
            // string itself.
            txtStreamUrl.Text = Vision.VisionSourceSettings.GetRtspEndpointInputValue(Program.visionStreamUrl);

            if (_camarasDisponibles.Count > 0)
            {
                // Saved device is matched by moniker first, then by name, case-insensitively. If
                // neither matches, the first device is used.
                int indice = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));

                if (indice < 0 && !string.IsNullOrWhiteSpace(Program.visionUsbName))
                {
                    indice = _camarasDisponibles.FindIndex(cam =>
                        string.Equals(cam.Name, Program.visionUsbName, StringComparison.OrdinalIgnoreCase));
                }

                // Unlike auto-start, the UI falls back to the first camera. The bounds check
                // protects against the combo having fewer items than the list.
                if (indice < 0) indice = 0;
                if (indice >= 0 && indice < cmbCamaras.Items.Count)
                    cmbCamaras.SelectedIndex = indice;
            }
            ActualizarControlesFuente();
        }

        private void DetectarCamaras()
        {
            // Suppresses the combo's restart handler while items are replaced; the finally block
            // resets the flag even on early return or exception.
            _cargandoComboCamaras = true;
            try
            {
                // Replaces the device list; combo items are then added in the same order so
                // indices match.
                _camarasDisponibles = Vision.DirectShowFrameSource.EnumerateDevices();
                cmbCamaras.Items.Clear();

                if (_camarasDisponibles.Count == 0)
                {
                    // With no devices, a placeholder item is shown. _camarasDisponibles stays
                    // empty, which keeps Start and Save disabled for USB.
                    cmbCamaras.Items.Add("Sin cámaras USB detectadas");
                    cmbCamaras.SelectedIndex = 0;
                    return;
                }

                foreach (Vision.VisionUsbCameraInfo cam in _camarasDisponibles)
                    cmbCamaras.Items.Add(cam.Name);

                // Matches the saved device by moniker, then by name; if neither matches, the first
                // device is selected.
                int indice = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));

                if (indice < 0 && !string.IsNullOrWhiteSpace(Program.visionUsbName))
                {
                    indice = _camarasDisponibles.FindIndex(cam =>
                        string.Equals(cam.Name, Program.visionUsbName, StringComparison.OrdinalIgnoreCase));
                }

                cmbCamaras.SelectedIndex = indice >= 0 ? indice : 0;
            }
            finally
            {
                _cargandoComboCamaras = false;
                // Runs in finally so the source controls reflect the new device list in every
                // case.
                ActualizarControlesFuente();
            }
        }

        private void CmbTipoFuente_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Switching between USB and MJPEG only changes which controls are visible and enabled;
            // a running camera is not restarted.
            ActualizarControlesFuente();
        }

        private void AutoiniciarCamaraGuardada()
        {
            // Runs from a posted call, so the form may already be closing or disposed by then.
            if (_cerrando || this.IsDisposed || !this.IsHandleCreated) return;

            string tipo = Program.NormalizeVisionSourceType(Program.visionSourceType);

            // MJPEG auto-starts only with a saved URL; without one, the status label says it is
            // not configured.
            if (string.Equals(tipo, "MJPEG", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(Program.visionStreamUrl))
                {
                    DetenerCamaraSinError("Camara MJPEG no configurada.");
                    return;
                }

                // Setting the type and URL first makes IniciarCamaraSeleccionada build its
                // settings from them.
                cmbTipoFuente.SelectedItem = "MJPEG";
                txtStreamUrl.Text = Vision.VisionSourceSettings.GetRtspEndpointInputValue(Program.visionStreamUrl);
                IniciarCamaraSeleccionada();
                return;
            }

            // Selecting USB here raises the type handler, which refreshes the controls.
            cmbTipoFuente.SelectedItem = "USB";
            if (_camarasDisponibles == null || _camarasDisponibles.Count == 0)
            {
                DetenerCamaraSinError("Camara guardada no detectada.");
                return;
            }

            // Auto-start matches by moniker, then by name, and, unlike the UI loader, never falls
            // back to the first device. A missing saved camera leaves capture stopped.
            int indice = -1;

            if (!string.IsNullOrWhiteSpace(Program.visionUsbMoniker))
            {
                indice = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.MonikerString, Program.visionUsbMoniker, StringComparison.OrdinalIgnoreCase));
            }

            if (indice < 0 && !string.IsNullOrWhiteSpace(Program.visionUsbName))
            {
                indice = _camarasDisponibles.FindIndex(cam =>
                    string.Equals(cam.Name, Program.visionUsbName, StringComparison.OrdinalIgnoreCase));
            }

            if (indice < 0)
            {
                DetenerCamaraSinError("Camara guardada no detectada.");
                return;
            }

            // The camera is not yet running, so the combo's change handler does not start it; the
            // explicit call below does, once.
            cmbCamaras.SelectedIndex = indice;
            IniciarCamaraSeleccionada();
        }

  
        private void DetenerCamaraSinError(string estado)
        {
            // The callback runs on the disposal thread, or synchronously when no camera exists, so
            // the UI update is marshalled with BeginInvoke.
            DetenerCamaraAsync(() =>
            {
                if (!this.IsHandleCreated || this.IsDisposed) return;

                this.BeginInvoke(new Action(() =>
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

  

        private void BtnGuardarFuente_Click(object sender, EventArgs e)
        {
            try
            {
                // SelectedIndex can be -1; clamping to 0 keeps the settings builder inside the
                // device list.
                int camaraSeleccionada = Math.Max(0, cmbCamaras?.SelectedIndex ?? 0);
                var settings = CrearAjustesFuenteDesdeUi(camaraSeleccionada);

                if (settings.IsRtsp && string.IsNullOrWhiteSpace(settings.StreamUrl))
                {
                    MessageBox.Show("Captura la IP de la cámara MJPEG antes de guardar.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (!settings.IsRtsp && _camarasDisponibles.Count == 0)
                {
                    MessageBox.Show("No hay cámaras USB disponibles para guardar como fuente activa.", "Aviso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Saves the source settings locally for this station.
                Vision.VisionStationSettingsStore.SaveToLocalModo(settings);

                MessageBox.Show("La conexión de visión quedó guardada para esta estación.",
                    "Visión", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // A running camera is restarted so the saved settings take effect now; otherwise
                // only the controls refresh.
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

        private bool EsFuenteRtspSeleccionada()
        {
            // Uses the combo's selection, or the saved type when nothing is selected. The MJPEG
            // type maps to the stream-URL path, which the settings call IsRtsp.
            string tipo = cmbTipoFuente?.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(tipo)) tipo = Program.visionSourceType;
            return string.Equals(Program.NormalizeVisionSourceType(tipo), "MJPEG", StringComparison.OrdinalIgnoreCase);
        }

        private void ActualizarControlesFuente()
        {
            // Shows either the USB device combo or the URL box, never both, and sets each button
            // from the running state.
            bool usarRtsp = EsFuenteRtspSeleccionada();
            bool hayCamarasUsb = _camarasDisponibles.Count > 0;

            lblFuenteDetalle.Text = usarRtsp ? "🔗 IP cámara MJPEG:" : "📷 Cámara USB:";
            cmbCamaras.Visible = !usarRtsp;
            cmbCamaras.Enabled = !usarRtsp && hayCamarasUsb;
            txtStreamUrl.Visible = usarRtsp;
            txtStreamUrl.Enabled = usarRtsp;

            // Keeps a placeholder item so the hidden-then-shown USB combo is never blank.
            if (!usarRtsp && cmbCamaras.Items.Count == 0)
            {
                cmbCamaras.Items.Add("Sin cámaras USB detectadas");
                cmbCamaras.SelectedIndex = 0;
            }

            bool corriendo = _camara != null && _camara.IsRunning;
            btnDetenerCamara.Enabled = corriendo;
            btnConfigCam.Enabled = corriendo && !usarRtsp && _camara.SupportsConfigurationDialog;
            btnTomarFoto.Enabled = corriendo && !string.IsNullOrWhiteSpace(_modeloActual);

            // Start is disabled while running; when stopped it needs a URL for MJPEG or at least
            // one device for USB.
            if (corriendo)
                btnIniciarCamara.Enabled = false;
            else if (usarRtsp)
                btnIniciarCamara.Enabled = !string.IsNullOrWhiteSpace(txtStreamUrl.Text);
            else
                btnIniciarCamara.Enabled = hayCamarasUsb;
        }

        private Vision.VisionSourceSettings CrearAjustesFuenteDesdeUi(int fallbackCameraIndex)
        {
            // Starts from the saved USB identity. This keeps it when no device matches the index,
            // for example when no cameras are detected.
            var settings = new Vision.VisionSourceSettings
            {
                SourceType = EsFuenteRtspSeleccionada() ? "MJPEG" : "USB",
                StreamUrl = Vision.VisionSourceSettings.NormalizeRtspStreamInput(txtStreamUrl?.Text?.Trim() ?? string.Empty),
                FallbackCameraIndex = Math.Max(0, fallbackCameraIndex),
                UsbMoniker = Program.visionUsbMoniker ?? string.Empty,
                UsbName = Program.visionUsbName ?? string.Empty
            };

            // For USB with a valid index, the selected device's moniker and name replace the saved
            // identity.
            if (!settings.IsRtsp && fallbackCameraIndex >= 0 && fallbackCameraIndex < _camarasDisponibles.Count)
            {
                var camaraActual = _camarasDisponibles[fallbackCameraIndex];
                settings.UsbMoniker = camaraActual.MonikerString ?? string.Empty;
                settings.UsbName = camaraActual.Name ?? string.Empty;
            }

            return settings;
        }

        // ── Iniciar ──
        private void IniciarCamaraSeleccionada()
        {
            // Builds settings from the UI and validates them; validation failures are shown
            // through the same path as source errors.
            int camaraSeleccionada = Math.Max(0, cmbCamaras?.SelectedIndex ?? 0);
            var settings = CrearAjustesFuenteDesdeUi(camaraSeleccionada);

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

            // The old source is fully disposed before the new one is created, so two sources never
            // hold the device at once. Creation happens back on the UI thread.
            DetenerCamaraAsync(() =>
            {
                if (!this.IsHandleCreated || this.IsDisposed) return;

                this.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Handlers are attached before Start so no early frame or error is missed.
                        Vision.IVisionFrameSource nueva = Vision.VisionFrameSourceFactory.Create(settings);
                        nueva.FrameReceived += Camara_NewFrame;
                        nueva.SourceError += Camara_SourceError;
                        nueva.Start();

                        // Only a source that started is kept; if creation or Start throws, _camara
                        // stays null and the error is shown.
                        _camara = nueva;
                        _cameraFaultActive = false;
                        pictureBoxCam.BringToFront();
                        btnIniciarCamara.Enabled = false;
                        btnDetenerCamara.Enabled = true;
                        btnConfigCam.Enabled = nueva.SupportsConfigurationDialog;
                        btnTomarFoto.Enabled = !string.IsNullOrEmpty(_modeloActual);
                    }
                    catch (Exception ex)
                    {
                        // The error path also re-evaluates the buttons through
                        // ActualizarControlesFuente.
                        Camara_SourceError(ex.Message);
                    }
                }));
            });
        }

        /// <summary>
        /// Start button; goes through the same path as auto-start and device changes.
        /// </summary>
        private void BtnIniciarCamara_Click(object sender, EventArgs e)
        {
            IniciarCamaraSeleccionada();
        }

        // ── Detener ──
        private void BtnDetenerCamara_Click(object sender, EventArgs e)
        {
            // Stops capture, then re-enables Start and disables the buttons that need a running
            // camera, on the UI thread.
            DetenerCamaraAsync(() =>
            {
                if (this.IsHandleCreated && !this.IsDisposed)
                    this.BeginInvoke(new Action(() =>
                    {
                        ActualizarControlesFuente();
                        btnDetenerCamara.Enabled = false;
                        btnTomarFoto.Enabled = false;
                        btnConfigCam.Enabled = false;
                    }));
            });
        }

        private void DetenerCamaraAsync(Action onStopped = null)
        {
            // Detaches the current source immediately, so the UI treats the camera as stopped
            // before disposal finishes.
            Vision.IVisionFrameSource vieja = _camara;
            _camara = null;

            // With nothing to stop, the callback runs synchronously on the caller's thread.
            if (vieja == null)
            {
                onStopped?.Invoke();
                return;
            }

            // Unsubscribes before disposing so a late frame or error from the old source never
            // reaches the form.
            vieja.FrameReceived -= Camara_NewFrame;
            vieja.SourceError -= Camara_SourceError;

            // Dispose may block while the device shuts down, so it runs on a background thread.
            // Exceptions from it are ignored.
            var t = new Thread(() =>
            {
                try
                {
                    vieja.Dispose();
                }
                catch { }
                finally
                {
                    // The callback runs on this worker thread, so every caller marshals its UI
                    // work with BeginInvoke.
                    onStopped?.Invoke();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the source's thread and takes ownership of the frame; when the form is closing
        /// or disposed, the frame is dropped and disposed.
        /// </summary>
        private void Camara_NewFrame(Bitmap frame)
        {
            if (_cerrando || pictureBoxCam == null || pictureBoxCam.IsDisposed || !this.IsHandleCreated || this.IsDisposed)
            {
                frame.Dispose();
                return;
            }

            // The newest frame replaces and disposes any unrendered one, so rendering always shows
            // the latest frame.
            lock (_uiFrameLock)
            {
                _pendingUiFrame?.Dispose();
                _pendingUiFrame = frame;
            }

            // Only the caller that changes the flag from 0 to 1 posts a render; the others rely on
            // the render loop to pick up their frame.
            if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            {
                try
                {
                    BeginInvoke(new Action(RenderPendingFrame));
                }
                catch
                {
                    // If posting fails, for example because the handle is gone, the flag is reset
                    // so a later frame can try again.
                    Interlocked.Exchange(ref _renderQueued, 0);
                }
            }
        }
        /// <summary>
        /// Can be called from any thread, including the source's and the UI's own validation paths.
        /// It shows the message in red and disables the running-camera buttons.
        /// </summary>
        private void Camara_SourceError(string message)
        {
            // Marca para que ActualizarCam sepa que hay que limpiar el estado de error
            // cuando llegue el primer frame correcto.
            _cameraFaultActive = true;

            // Without a usable handle the message goes to the console, since the UI cannot be
            // updated.
            if (!this.IsHandleCreated || this.IsDisposed)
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
        // ── Display ──
        private void ActualizarCam(Bitmap frame)
        {
            // UI-thread handler that owns the frame it is given. It keeps one copy as _frameActual
            // and another for the picture box, reloads the ROI on a resolution change, and clears
            // a previous error state.
            try
            {
                // Frames arriving after close starts, or after the picture box is gone, are only
                // disposed.
                if (_cerrando || pictureBoxCam == null || pictureBoxCam.IsDisposed || frame == null)
                {
                    frame?.Dispose();
                    return;
                }

                int frameW = frame.Width;
                int frameH = frame.Height;

                // A separate clone for _frameActual, because the picture box copy is disposed
                // independently when the next frame replaces it.
                Bitmap copiaUi = (Bitmap)frame.Clone();

                lock (_frameLock)
                {
                    _frameActual?.Dispose();
                    _frameActual = copiaUi;
                }

                // A new resolution triggers a lookup for that size. For example, switching from a
                // 640x480 device to 1280x720 loads the 1280x720 ROI and sub-ROIs, if any are
                // stored.
                if (!string.IsNullOrWhiteSpace(_modeloActual) &&
                    (frameW != _lastRoiLookupFrameW || frameH != _lastRoiLookupFrameH))
                {
                    CargarROIdesdeMySQL(_modeloActual);
                    CargarSubRoisMySQL(_modeloActual);
                }

                // The first good frame after an error restores the normal status text and the
                // running-camera buttons.
                if (_cameraFaultActive)
                {
                    _cameraFaultActive = false;
                    lblRoiEstado.Text = _roiReal.Width > 0
                        ? "✔ ROI guardado"
                        : "⚠ Sin ROI — dibuja uno y toma foto para darlo de alta";
                    lblRoiEstado.ForeColor = _roiReal.Width > 0
                        ? ZenlanixColors.GREEN_OK
                        : ZenlanixColors.CYAN;
                    btnDetenerCamara.Enabled = true;
                    btnConfigCam.Enabled = _camara != null
                                           && _camara.IsRunning
                                           && _camara.SupportsConfigurationDialog;
                    btnTomarFoto.Enabled = _camara != null
                                           && _camara.IsRunning
                                           && !string.IsNullOrWhiteSpace(_modeloActual);
                }
                else if (_roiReal.Width > 0 && frame != null && lblRoiEstado.ForeColor == ZenlanixColors.GREEN_OK)
                {
                    // While a saved ROI is shown, the status label shows the live frame size on
                    // every frame.
                    lblRoiEstado.Text = $"ROI guardado | Frame {frameW}x{frameH}";
                    lblRoiEstado.ForeColor = ZenlanixColors.GREEN_OK;
                }

                // The original frame is disposed and nulled once copied, so the finally block does
                // not dispose it twice.
                Bitmap copiaPb = (Bitmap)frame.Clone();
                frame.Dispose();
                frame = null;

                // The new image is assigned before the old one is disposed, so the picture box
                // never paints a disposed bitmap.
                Image vieja = pictureBoxCam.Image;
                pictureBoxCam.Image = copiaPb;
                pictureBoxCam.Invalidate();
                vieja?.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[CAM] " + ex.Message);
            }
            finally
            {
                // Frees the frame when an exception happened before it was disposed above.
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Posted to the UI thread. It keeps taking the pending frame until none is left, and each
        /// iteration renders only the latest frame.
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

                    // An empty slot ends the loop.
                    if (frame == null) break;

                    // Frames taken while closing are disposed; the loop continues so the slot is
                    // drained.
                    if (_cerrando || this.IsDisposed || !this.IsHandleCreated)
                    {
                        frame.Dispose();
                        continue;
                    }

                    ActualizarCam(frame);
                }
            }
            finally
            {
                // The flag is cleared before re-checking the slot. A frame that arrived after the
                // last take saw the flag as 1 and posted nothing, so without this re-check it
                // would wait for the next frame.
                Interlocked.Exchange(ref _renderQueued, 0);

                bool hayMas;
                lock (_uiFrameLock)
                {
                    hayMas = _pendingUiFrame != null;
                }

                // Re-posts only if the flag can be taken again, which stops a parallel
                // Camara_NewFrame and this block from both posting.
                if (hayMas && Interlocked.Exchange(ref _renderQueued, 1) == 0 &&
                    !_cerrando && this.IsHandleCreated && !this.IsDisposed)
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
        // ══════════════════════════════════════════════
        //  SUB-ROIs — persistencia MySQL
        // ══════════════════════════════════════════════

        void GuardarSubRoiMySQL(string modelo, string nombre, Rectangle r)
        {
            try
            {
                // Stores one sub-ROI in ROI-relative coordinates, tagged with the current
                // resolution; an error is shown in a message box.
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                VisionRoiStore.SaveSubRoi(modelo, nombre, r, frameW, frameH);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error guardando sub-ROI:\n" + ex.Message);
            }
        }

        void CargarSubRoisMySQL(string modelo)
        {
            // Clears first, so a failed load leaves no sub-ROIs rather than another model's.
            _subRois.Clear();
            _nombresSubRois.Clear();
            try
            {
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                // Uses the same lookup as the main ROI; names and rectangles come back as parallel
                // lists.
                var result = VisionRoiStore.Load(modelo, frameW, frameH);
                _nombresSubRois.AddRange(result.SubRoiNames);
                _subRois.AddRange(result.SubRois);
                pictureBoxCam?.Invalidate();
            }
            catch { }
        }

        void EliminarSubRoisMySQL(string modelo)
        {
            try
            {
                // Deletes every sub-ROI of the model for the current resolution; errors are
                // ignored.
                ObtenerResolucionFrameActual(out int frameW, out int frameH);
                VisionRoiStore.DeleteSubRois(modelo, frameW, frameH);
            }
            catch { }
        }

        // ══════════════════════════════════════════════
        //  PAINT CÁMARA — dibuja ROI y sub-ROIs
        // ══════════════════════════════════════════════
        void PictureBoxCam_MouseDown(object sender, MouseEventArgs e) { _dibujando = true; _inicioROI = e.Location; _roiTemp = Rectangle.Empty; pictureBoxCam?.Invalidate(); }
        /// <summary>
        /// Updates the rubber band only while a drag is in progress.
        /// </summary>
        void PictureBoxCam_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dibujando) return;
            // Normalizes the rectangle for any drag direction. For example, a start at (300,200)
            // and the mouse at (250,260) give (250,200,50,60).
            _roiTemp = new Rectangle(
                Math.Min(_inicioROI.X, e.X), Math.Min(_inicioROI.Y, e.Y),
                Math.Abs(_inicioROI.X - e.X), Math.Abs(_inicioROI.Y - e.Y));
            pictureBoxCam?.Invalidate();
        }

        void PictureBoxCam_Paint(object sender, PaintEventArgs e)
        {
            // Nothing is drawn until a frame has been shown.
            if (pictureBoxCam == null || pictureBoxCam.Image == null) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // While dragging, only the red rubber band is drawn, in display coordinates; the saved
            // ROI is hidden until the drag ends.
            if (_dibujando && _roiTemp.Width > 0 && _roiTemp.Height > 0)
            {
                using (var pen = new Pen(ZenlanixColors.RED_ALERT, 3))
                    e.Graphics.DrawRectangle(pen, _roiTemp);
                return;
            }

            // The ROI is clipped to the displayed image before scaling, so a ROI saved for a
            // larger resolution draws only its visible part.
            if (_roiReal.Width <= 0 || _roiReal.Height <= 0) return;
            Rectangle rVisible = ObtenerRectanguloRealVisible(_roiReal);
            if (rVisible.Width <= 0 || rVisible.Height <= 0)
            {
                // A ROI with no part inside the current image is shown as a red warning overlay
                // instead of a rectangle.
                DibujarAvisoOverlay(e.Graphics, "ROI fuera del frame actual");
                return;
            }
            // Maps frame pixels back to picture-box coordinates, the inverse of the MouseUp
            // mapping.
            Rectangle r = EscalarADisplay(rVisible);
            if (r.Width <= 0 || r.Height <= 0) return;

            // ROI principal en verde
            using (var pen = new Pen(ZenlanixColors.GREEN_OK, 3))
                e.Graphics.DrawRectangle(pen, r);

            // Sub-ROIs en cyan
            foreach (var sub in _subRois)
            {
                // sub está en coords relativas al ROI principal → convertir a absolutas
                Rectangle subAbs = new Rectangle(
                    _roiReal.X + sub.X, _roiReal.Y + sub.Y, sub.Width, sub.Height);
                // Sub-ROIs are offset by the main ROI's corner, clipped to the image and scaled;
                // any with no visible part are skipped.
                Rectangle subVisible = ObtenerRectanguloRealVisible(subAbs);
                Rectangle subDisplay = EscalarADisplay(subVisible);
                if (subDisplay.Width <= 0 || subDisplay.Height <= 0)
                    continue;
                using (var pen = new Pen(ZenlanixColors.CYAN, 2))
                    e.Graphics.DrawRectangle(pen, subDisplay);
            }
        }

        /// <summary>
        /// Clips a frame-pixel rectangle to the size of the displayed bitmap; it returns Empty when
        /// there is no bitmap or the input is empty.
        /// </summary>
        private Rectangle ObtenerRectanguloRealVisible(Rectangle real)
        {
            var bmp = pictureBoxCam?.Image as Bitmap;
            if (bmp == null || real.Width <= 0 || real.Height <= 0) return Rectangle.Empty;
            return Rectangle.Intersect(real, new Rectangle(0, 0, bmp.Width, bmp.Height));
        }

        private void DibujarAvisoOverlay(Graphics g, string texto)
        {
            using (var font = new Font("Segoe UI", 10, FontStyle.Bold))
            using (var b = new SolidBrush(Color.FromArgb(190, ZenlanixColors.RED_ALERT)))
            using (var tb = new SolidBrush(ZenlanixColors.WHITE))
            {
                // The warning box is sized to the text plus padding, drawn at the top-left in
                // semi-transparent red (alpha 190) with white text.
                SizeF size = g.MeasureString(texto, font);
                RectangleF r = new RectangleF(8, 8, size.Width + 14, size.Height + 10);
                g.FillRectangle(b, r);
                g.DrawString(texto, font, tb, r.X + 7, r.Y + 5);
            }
        }

        Rectangle ObtenerRectImagenEnPb(PictureBox pb, Bitmap bmp)
        {
            // Computes where Zoom mode places the image inside the box, with letterboxing on the
            // axis with spare room. For example, a 640x480 frame in 1034x641 has aspect 1.333,
            // below 1.613, so the image rect is (90,0,854,641).
            float imgA = (float)bmp.Width / bmp.Height;
            float pbA = (float)pb.Width / pb.Height;
            int w, h, x, y;
            // A wider image fills the width and is centred vertically; otherwise it fills the
            // height and is centred horizontally.
            if (imgA > pbA) { w = pb.Width; h = (int)(pb.Width / imgA); x = 0; y = (pb.Height - h) / 2; }
            else { h = pb.Height; w = (int)(pb.Height * imgA); x = (pb.Width - w) / 2; y = 0; }
            return new Rectangle(x, y, w, h);
        }

        Rectangle EscalarADisplay(Rectangle real)
        {
            var bmp = pictureBoxCam?.Image as Bitmap;
            if (bmp == null || pictureBoxCam == null) return Rectangle.Empty;
            Rectangle ri = ObtenerRectImagenEnPb(pictureBoxCam, bmp);
            // Frame-to-display factors. For a 1280x720 image in the 1034x641 box, sx ≈ 0.808, so a
            // ROI at x = 123 draws at x = 99.
            float sx = (float)ri.Width / bmp.Width, sy = (float)ri.Height / bmp.Height;
            return new Rectangle(ri.X + (int)(real.X * sx), ri.Y + (int)(real.Y * sy),
                                 (int)(real.Width * sx), (int)(real.Height * sy));
        }

        // ══════════════════════════════════════════════
        //  DIÁLOGO VISTA PREVIA
        // ══════════════════════════════════════════════
        bool MostrarVistaPrevia(Bitmap recorte)
        {
            // Modal confirmation showing the crop. It returns true only when Save is clicked;
            // closing the window returns false. The caller keeps ownership of the bitmap.
            bool resultado = false;

            var fPreview = new Form
            {
                Text = "Vista previa — ¿Guardar?",
                Size = new Size(600, 500),
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = ZenlanixColors.BLUE_DARK,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // The preview picture box shows the caller's bitmap directly, without copying it.
            var pbPrev = new PictureBox
            {
                Dock = DockStyle.None,
                Left = 8,
                Top = 8,
                Width = 580,
                Height = 390,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = recorte,
                BackColor = Color.Black
            };

            var btnGuardar = new Button
            {
                Text = "✔  Guardar",
                Left = 8,
                Top = 410,
                Width = 180,
                Height = 42,
                BackColor = ZenlanixColors.GREEN_OK,
                ForeColor = ZenlanixColors.BLUE_DARK,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            var btnCancelar = new Button
            {
                Text = "✖  Cancelar",
                Left = 200,
                Top = 410,
                Width = 180,
                Height = 42,
                BackColor = ZenlanixColors.RED_ALERT,
                ForeColor = ZenlanixColors.WHITE,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };

            btnGuardar.Click += (s, ev) => { resultado = true; fPreview.Close(); };
            btnCancelar.Click += (s, ev) => { resultado = false; fPreview.Close(); };

            fPreview.Controls.Add(pbPrev);
            fPreview.Controls.Add(btnGuardar);
            fPreview.Controls.Add(btnCancelar);
            // ShowDialog blocks until a button or the title-bar close ends the dialog, so
            // resultado is final when read.
            fPreview.ShowDialog(this);   // modal
            return resultado;
        }

        // Sobrecarga GuardarROI(Bitmap) — guarda la imagen y siempre el ROI
        void GuardarROI(Bitmap recorte)
        {
            // Saves the crop and always writes the ROI to the store. Its counter counts every
            // roi_*.png, which includes the master references.
            try
            {
                string carpeta = Path.Combine(@"C:\PrileLix", SanitizarNombre(_modeloActual));
                Directory.CreateDirectory(carpeta);
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                string ruta = Path.Combine(carpeta, $"roi_{ts}.png");

                recorte.Save(ruta, ImageFormat.Png);
                recorte.Dispose();

                // Guardar/actualizar ROI en MySQL
                GuardarROIenMySQL();

                int n = Directory.GetFiles(carpeta, "roi_*.png").Length;
                lblContadorFotos.Text = $"Fotos: {n}";
                lblRutaGuardado.Text = carpeta;
                ActualizarGridImagenesPorModelo(_modeloActual);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ══════════════════════════════════════════════
        //  GRID IMÁGENES POR MODELO
        // ══════════════════════════════════════════════
        string SanitizarNombre(string n)
        {
            // Replaces each character invalid in file names with an underscore. For example, "A:B"
            // becomes "A_B", so distinct names can share a folder.
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        /// <summary>
        /// Refreshes the image grid and counter for a model's folder, showing the first listed file
        /// in the preview.
        /// </summary>
        void ActualizarGridImagenesPorModelo(string modelo)
        {
            string dir = Path.Combine(@"C:\PrileLix", SanitizarNombre(modelo));
            lblRutaGuardado.Text = dir;

            // Liberar preview antes de borrar archivos, para evitar bloquear recalibraciones.
            var imgPreview = pictureBoxPreview.Image;
            // The preview bitmap is released first, so files can be deleted or rewritten while
            // this list reloads.
            pictureBoxPreview.Image = null;
            imgPreview?.Dispose();

            // A missing folder means zero photos and an empty grid.
            if (!Directory.Exists(dir))
            {
                lblContadorFotos.Text = "Fotos: 0";
                dgvImagenes.DataSource = null;
                return;
            }

            // Lists only roi_master_ references, sorted descending by path text. Files therefore
            // group by pass number (02 before 01) and then by newest timestamp within each.
            var archivos = Directory.GetFiles(dir, "roi_master_*.png")
                                    .OrderByDescending(f => f).ToList();
            // Kept in row order so DgvImagenes_CellClick can map a row index to a path.
            _rutasImagenes = archivos;

            var tabla = new DataTable();
            tabla.Columns.Add("Archivo");
            tabla.Columns.Add("Fecha");
            foreach (var f in archivos)
            {
                var fi = new FileInfo(f);
                tabla.Rows.Add(fi.Name, fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm:ss"));
            }

            dgvImagenes.DataSource = tabla;
            dgvImagenes.BringToFront();
            lblContadorFotos.Text = $"Fotos: {archivos.Count}";

            // The first row is previewed and selected, so the preview matches the highlighted row.
            if (archivos.Count > 0)
            {
                MostrarPreview(archivos[0]);

                dgvImagenes.ClearSelection();
                dgvImagenes.Rows[0].Selected = true;
            }
        }

        /// <summary>
        /// Deletes the current model's master references and other roi_ captures after confirmation
        /// and a password check. The stored ROI and sub-ROIs are left alone.
        /// </summary>
        void BtnBorrarImagenes_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_modeloActual))
            {
                MessageBox.Show("Seleccione un modelo antes de borrar imagenes.",
                    "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string carpeta = Path.Combine(@"C:\PrileLix", SanitizarNombre(_modeloActual));
            if (!Directory.Exists(carpeta))
            {
                MessageBox.Show("No hay carpeta de imagenes para este modelo.",
                    "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Master files are also matched by roi_*.png, so they are excluded there and the list
            // is de-duplicated case-insensitively.
            var archivos = Directory.GetFiles(carpeta, "roi_master_*.png").ToList();
            archivos.AddRange(Directory.GetFiles(carpeta, "roi_*.png")
                                       .Where(f => !Path.GetFileName(f).StartsWith("roi_master_", StringComparison.OrdinalIgnoreCase)));
            archivos = archivos.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            if (archivos.Count == 0)
            {
                MessageBox.Show("Este modelo no tiene imagenes guardadas.",
                    "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var resp = MessageBox.Show(
                $"Se borraran {archivos.Count} imagen(es) de vision del modelo {_modeloActual}.\n\n" +
                "Esta accion no borra el ROI guardado.\n\nDesea continuar?",
                "Confirmar borrado de imagenes",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (resp != DialogResult.Yes) return;

            // Solo pedimos contraseña después de confirmar.
            if (!PedirContrasena(System.Configuration.ConfigurationManager.AppSettings["EngineeringConfigPassword"])) return;

            // Files that cannot be deleted are logged and skipped; the final count includes only
            // successful deletes.
            int borradas = 0;
            foreach (var archivo in archivos)
            {
                try
                {
                    File.Delete(archivo);
                    borradas++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[VISION] No se pudo borrar " + archivo + ": " + ex.Message);
                }
            }

            // Releases the preview bitmap before the grid reload.
            var imgPreview = pictureBoxPreview.Image;
            pictureBoxPreview.Image = null;
            imgPreview?.Dispose();

            ActualizarGridImagenesPorModelo(_modeloActual);

            MessageBox.Show($"Imagenes borradas: {borradas}",
                "Borrar imagenes", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }



        /// <summary>
        /// Missing or empty paths are ignored; load errors go to the debug output.
        /// </summary>
        void MostrarPreview(string ruta)
        {
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return;

            try
            {
                // Leer bytes → cerrar el archivo de inmediato → no hay lock
                byte[] bytes = File.ReadAllBytes(ruta);
                // Reading all bytes closes the file at once. A Bitmap built on a stream needs that
                // stream alive, so a clone is shown and the stream-backed bitmap is disposed.
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    var bmp = new Bitmap(ms);
                    var viejo = pictureBoxPreview.Image;
                    // The old image is disposed only after the new one is assigned.
                    pictureBoxPreview.Image = (Bitmap)bmp.Clone();
                    bmp.Dispose();
                    viejo?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[PREVIEW] " + ex.Message);
            }
        }
        void DgvImagenes_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Rejects header clicks and rows beyond the path list.
            if (e.RowIndex < 0 || e.RowIndex >= _rutasImagenes.Count) return;
            MostrarPreview(_rutasImagenes[e.RowIndex]);
        }

        // ══════════════════════════════════════════════
        //  FOOTER EVENTS
        // ══════════════════════════════════════════════
        void btnCerrar_Click(object sender, EventArgs e)
        {
            // Process.Close only frees each Process object's handle; the processes keep running.
            // The form then closes.
            foreach (Process p in Process.GetProcesses()) p.Close();
            Close();
        }

        void btnCancelar_Click(object sender, EventArgs e)
        {
            // Clears the selected model only; the ROI, sub-ROIs and grids shown on screen stay as
            // they are.
            modelo2 = "";
            _modeloActual = "";

            if (lblModelo != null)
                lblModelo.Text = "Modelo: —";
        }

        void btnEliminar_Click(object sender, EventArgs e)
        {
            try
            {
                DialogResult dialogResult = MessageBox.Show("¿Eliminar este modelo?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dialogResult == DialogResult.Yes)
                {
                    using (FrmPassword frmPassword = new FrmPassword())
                    {
                        if (frmPassword.ShowDialog() == DialogResult.OK)
                        {
                            if (frmPassword.Password != "ingAlta$")
                                MessageBox.Show("Contraseña incorrecta.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            { MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // ══════════════════════════════════════════════
        //  LIMPIAR AL CERRAR FORM
        // ══════════════════════════════════════════════
        void ConfigVision_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Set first, so frame callbacks racing with close drop their frames instead of
            // touching controls.
            _cerrando = true;
            // Unsubscribing here stops new frames even before DetenerCamaraAsync detaches the
            // source.
            if (_camara != null)
            {
                _camara.FrameReceived -= Camara_NewFrame;
                _camara.SourceError -= Camara_SourceError;
            }

            // After the source is disposed on the worker thread, both frame slots are emptied
            // under their locks and the render flag is reset.
            DetenerCamaraAsync(() =>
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
                _renderQueued = 0;
            });
        }
        /// <summary>
        /// Disposes the designer component container, then the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the designer-made header image, title label, footer tool strip and tab control;
        /// the camera tab's contents are added in code at Load.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigVision));
            picEncabezado = new PictureBox();
            tlstrpFooter = new ToolStrip();
            toolStripSeparator1 = new ToolStripSeparator();
            btnAgregar = new ToolStripButton();
            toolStripSeparator6 = new ToolStripSeparator();
            btnEditar = new ToolStripButton();
            toolStripSeparator4 = new ToolStripSeparator();
            btnEliminar = new ToolStripButton();
            toolStripSeparator3 = new ToolStripSeparator();
            btnCancelar = new ToolStripButton();
            toolStripSeparator7 = new ToolStripSeparator();
            btnCerrar = new ToolStripButton();
            toolStripSeparator2 = new ToolStripSeparator();
            toolStripSeparator5 = new ToolStripSeparator();
            toolStripSeparator11 = new ToolStripSeparator();
            label1 = new Label();
            tabVision = new TabControl();
            tabPagCamara = new TabPage();
            tabPagImagenes = new TabPage();
            ((System.ComponentModel.ISupportInitialize)picEncabezado).BeginInit();
            tlstrpFooter.SuspendLayout();
            tabVision.SuspendLayout();
            SuspendLayout();
            // 
            // picEncabezado
            // 
            picEncabezado.BackColor = Color.SteelBlue;
            picEncabezado.BackgroundImage = (Image)resources.GetObject("a.BackgroundImage");
            picEncabezado.BackgroundImageLayout = ImageLayout.Zoom;
            picEncabezado.Location = new Point(-572, 0);
            picEncabezado.Name = "a";
            picEncabezado.Size = new Size(2492, 60);
            picEncabezado.SizeMode = PictureBoxSizeMode.Zoom;
            picEncabezado.TabIndex = 31;
            picEncabezado.TabStop = false;
            // 
            // tlstrpFooter
            // 
            tlstrpFooter.AutoSize = false;
            tlstrpFooter.BackColor = Color.SteelBlue;
            tlstrpFooter.Dock = DockStyle.Bottom;
            tlstrpFooter.ImageScalingSize = new Size(95, 95);
            tlstrpFooter.Items.AddRange(new ToolStripItem[] { toolStripSeparator1, btnAgregar, toolStripSeparator6, btnEditar, toolStripSeparator4, btnEliminar, toolStripSeparator3, btnCancelar, toolStripSeparator7, btnCerrar, toolStripSeparator2, toolStripSeparator5, toolStripSeparator11 });
            tlstrpFooter.Location = new Point(0, 932);
            tlstrpFooter.Name = "tlstrpFooter";
            tlstrpFooter.Size = new Size(1920, 100);
            tlstrpFooter.TabIndex = 32;
            tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.AutoSize = false;
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(60, 85);
            // 
            // btnAgregar
            // 
            btnAgregar.AutoSize = false;
            btnAgregar.Font = new Font("Microsoft Sans Serif", 9.75F);
            btnAgregar.ForeColor = SystemColors.ButtonHighlight;
            btnAgregar.Image = (Image)resources.GetObject("btnAgregar.Image");
            btnAgregar.ImageTransparentColor = Color.Magenta;
            btnAgregar.Name = "btnAgregar";
            btnAgregar.Size = new Size(97, 97);
            btnAgregar.Text = "Agregar";
            btnAgregar.TextAlign = ContentAlignment.BottomCenter;
            btnAgregar.TextImageRelation = TextImageRelation.Overlay;
            // 
            // toolStripSeparator6
            // 
            toolStripSeparator6.AutoSize = false;
            toolStripSeparator6.Name = "toolStripSeparator6";
            toolStripSeparator6.Size = new Size(70, 85);
            // 
            // btnEditar
            // 
            btnEditar.AutoSize = false;
            btnEditar.Font = new Font("Microsoft Sans Serif", 9.75F);
            btnEditar.ForeColor = SystemColors.ButtonHighlight;
            btnEditar.Image = (Image)resources.GetObject("btnEditar.Image");
            btnEditar.ImageTransparentColor = Color.Magenta;
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new Size(97, 97);
            btnEditar.Text = "Editar";
            btnEditar.TextAlign = ContentAlignment.BottomCenter;
            btnEditar.TextImageRelation = TextImageRelation.Overlay;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.AutoSize = false;
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(70, 85);
            // 
            // btnEliminar
            // 
            btnEliminar.AutoSize = false;
            btnEliminar.Font = new Font("Microsoft Sans Serif", 9.75F);
            btnEliminar.ForeColor = SystemColors.ButtonHighlight;
            btnEliminar.Image = (Image)resources.GetObject("btnEliminar.Image");
            btnEliminar.ImageTransparentColor = Color.Magenta;
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Size = new Size(97, 97);
            btnEliminar.Text = "Eliminar";
            btnEliminar.TextAlign = ContentAlignment.BottomCenter;
            btnEliminar.TextImageRelation = TextImageRelation.Overlay;
            btnEliminar.Click += btnEliminar_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.AutoSize = false;
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(70, 85);
            // 
            // btnCancelar
            // 
            btnCancelar.AutoSize = false;
            btnCancelar.Font = new Font("Microsoft Sans Serif", 9.75F);
            btnCancelar.ForeColor = SystemColors.ButtonHighlight;
            btnCancelar.Image = (Image)resources.GetObject("btnCancelar.Image");
            btnCancelar.ImageTransparentColor = Color.Magenta;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(97, 97);
            btnCancelar.Text = "Cancelar";
            btnCancelar.TextAlign = ContentAlignment.BottomCenter;
            btnCancelar.TextImageRelation = TextImageRelation.Overlay;
            btnCancelar.Click += btnCancelar_Click;
            // 
            // toolStripSeparator7
            // 
            toolStripSeparator7.AutoSize = false;
            toolStripSeparator7.Name = "toolStripSeparator7";
            toolStripSeparator7.Size = new Size(70, 85);
            // 
            // btnCerrar
            // 
            btnCerrar.AutoSize = false;
            btnCerrar.Font = new Font("Microsoft Sans Serif", 9.75F);
            btnCerrar.ForeColor = SystemColors.ButtonHighlight;
            btnCerrar.Image = (Image)resources.GetObject("btnCerrar.Image");
            btnCerrar.ImageTransparentColor = Color.Magenta;
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(97, 97);
            btnCerrar.Text = "Cerrar";
            btnCerrar.TextAlign = ContentAlignment.BottomCenter;
            btnCerrar.TextImageRelation = TextImageRelation.Overlay;
            btnCerrar.Click += btnCerrar_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.AutoSize = false;
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(70, 85);
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.AutoSize = false;
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(70, 85);
            // 
            // toolStripSeparator11
            // 
            toolStripSeparator11.Name = "toolStripSeparator11";
            toolStripSeparator11.Size = new Size(6, 100);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = Color.SteelBlue;
            label1.Font = new Font("Microsoft Sans Serif", 20.25F, FontStyle.Bold);
            label1.ForeColor = SystemColors.Control;
            label1.Location = new Point(294, 29);
            label1.Name = "label1";
            label1.Size = new Size(123, 31);
            label1.TabIndex = 38;
            label1.Text = "Modelos";
            // 
            // tabVision
            // 
            tabVision.Controls.Add(tabPagCamara);
            tabVision.Controls.Add(tabPagImagenes);
            tabVision.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabVision.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            tabVision.ItemSize = new Size(0, 38);
            tabVision.Location = new Point(4, 63);
            tabVision.Name = "tabVision";
            tabVision.SelectedIndex = 0;
            tabVision.Size = new Size(1904, 869);
            tabVision.TabIndex = 50;
            // 
            // tabPagCamara
            // 
            tabPagCamara.BackColor = Color.FromArgb(26, 58, 107);
            tabPagCamara.Location = new Point(4, 42);
            tabPagCamara.Name = "tabPagCamara";
            tabPagCamara.Padding = new Padding(3);
            tabPagCamara.Size = new Size(1896, 823);
            tabPagCamara.TabIndex = 0;
            tabPagCamara.Text = "  📷  Cámara / ROI  ";
            // 
            // tabPagImagenes
            // 
            tabPagImagenes.BackColor = Color.FromArgb(26, 58, 107);
            tabPagImagenes.Location = new Point(4, 42);
            tabPagImagenes.Name = "tabPagImagenes";
            tabPagImagenes.Padding = new Padding(3);
            tabPagImagenes.Size = new Size(660, 823);
            tabPagImagenes.TabIndex = 1;
            tabPagImagenes.Text = "  🖼  Imágenes  ";
            // 
            // ConfigVision
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1920, 1032);
            Controls.Add(tabVision);
            Controls.Add(label1);
            Controls.Add(tlstrpFooter);
            Controls.Add(picEncabezado);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "ConfigVision";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Modelo";
            Load += ConfigVision_Load;
            ((System.ComponentModel.ISupportInitialize)picEncabezado).EndInit();
            tlstrpFooter.ResumeLayout(false);
            tlstrpFooter.PerformLayout();
            tabVision.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
    }
}
