/*
 * Builds the operator screen's footer command menu: the designer toolstrip is hidden and its
 * buttons are mirrored into a dark ContextMenuStrip, a MENU button with a QR image is placed at
 * the bottom left, and a scrollable QR panel can be opened above that button. AddFooterMenuItem
 * links each menu entry to its source toolstrip item in _footerMenuBindings and to a command
 * string in _footerMenuCommandBindings. FooterMenu_Opening reads those links each time the menu
 * opens, so the entries follow the current Enabled state of their sources. A left click goes
 * through ToggleFooterQrMenu to ShowFooterQrMenu or HideFooterQrMenu.
 * CrearBotonLimpiarColaImpresion adds its menu entry only if InitializeFooterMenu has already
 * created _footerMenu. The long field list holds state for PLC polling, camera, raw input and
 * printing that other members of the class use.
 */
using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Operador;
using BelreVex.Services;
using S7.Net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using Modbus.Device;
using System.Net.Sockets;
using NModbus;
using System.Data;
using AForge.Video;
using AForge.Video.DirectShow;
using QRCoder;
using System.Runtime.InteropServices;
using System.Drawing.Text;
using System.Management;
using System.Drawing;
using System.Text;
using System.ComponentModel;
using ZXing;
using System.Data.SqlClient;
using System.Linq;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Classes_Modelo_labels.ModeloTableAdapters;


using System.Drawing.Imaging;

using Newtonsoft.Json;
using System.Drawing.Drawing2D;


namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        private VideoCaptureDevice videoSource;
        private Timer _reconnectTimer;

        public string id;
        public int con;
        public int escancon;
        private int Filas;
        private int Columnas;
        private BelreVex.Ventanas_Disyuntivas.EnsambleJPH _ensambleForm;
        private string _ultimoCodPiezaEscaneado = null;
        public int def;

        public static string fecha;
        public static string hora;
        public static string numserie;
        private Timer updateTimer;
        private string contador;
        private Timer reprocessTimer;
        public DataTable datosEtiqueta;
        /// <summary>
        /// Starts at DateTime.MinValue, the earliest value DateTime can hold, so until it is first
        /// set, the current time minus it is larger than any practical interval.
        /// </summary>
        private DateTime lastRegisterTime = DateTime.MinValue;
        private DefectoManager defectoManager;
        private individual_label individual;
        private int _newBackflushEnProceso;
        private Button _btnFooterMenu;
        private ContextMenuStrip _footerMenu;
        private Panel _footerQrMenuPanel;
        private PictureBox _btnFooterMenuQr;
        private Label _btnFooterMenuText;
        private Timer _footerQrMenuScrollTimer;
        private int _footerQrMenuScrollPauseTicks;
        private Timer _cajaFlowStatusTimer;
        private string _cajaFlowAlertText;
        private Panel _cajaColorLegendPanel;
        private ToolStripMenuItem _footerChangeQaItem;
        private Timer _qrAutoScrollTimer;
        private Panel _qrAutoScrollContent;
        private int _qrAutoScrollPauseTicks;

        private bool esModelo = false;
        private Timer timerPiece;
        private EtiquetaVisionService vision;
        private EtiquetaRoiService roiService;
        private System.Windows.Forms.Timer timerlayout;
        DataTable Numimg;
        static Form formZona;
        private bool _startupDataScheduled;
        private bool _modelLoadedFromCodigo;
        private bool _modelLoadInProgress;
        private bool _resizingListHistorialColumns;
        private ConsultaReporte.CajaLogEntry _ultimoContextoCajaLog;
        private bool _logCajaCompletaRegistrado = false;
        private Bitmap _cacheCaja;
        private Panel _qrScrollTrack;
        private Panel _qrScrollThumb;
        private bool _qrScrollDragging;
        private int _qrScrollDragOffset;
        private const int QrScrollBarWidth = 12;
        private Timer timerPop;
        private Panel _toolStripBlocker;
        private float scaleX, scaleY;
        private bool _multiPartMode;
        private bool _multiPartStarted;
        private bool _multiPartFinalizing;
        private bool _multiPartPrepared;
        private Panel _multiInputPanel;
        private TableLayoutPanel _multiGrid;
        private TextBox[] _multiModelInputs;
        private Button _multiRetryButton;
        private Label _multiTitleLabel;
        private Label _multiScanLabel;
        private Label _multiScanHintLabel;
        private Label _multiStatusLabel;
        private Label _alvitorPlcStatusLabel;
        private Label _multiSelectionLabel;
        private FlowLayoutPanel _multiSelectionPanel;
        private CheckBox[] _multiSlotSelectors;
        private bool _lastRawInputWasScanner;
        private long _rawInputSequence;
        private Timer _multiMaterialTimer;
        private bool _multiMaterialRefreshRunning;
        private int _alvitorPairsQueued;
        private bool _alvitorPairProcessing;
        #region PLC Configuración Unificada (Modbus)
        private const int PLC_PORT = 502;
        private const ushort REG_INPUT_STATUS = 10;
        private TcpClient tcp;
        private Modbus.Device.IModbusMaster master;
        private int _s7SesionLectura;
        private bool _s7AlarmaActiva;
        private bool _s7AlarmaBloqueada;
        private bool _s7AlarmaModalMostrado;
        private int pendientesM20Alvitor = 0;
        private int pendientesM21Alvitor = 0;
        private System.Windows.Forms.Timer timerplcr;
        private System.Windows.Forms.Timer timerSmart;
        private S7.Net.Plc smartPlc;
        private const int S7TimeoutNormalMs = 750;
        private const int S7TimeoutPredeterminadoMs = 2000;
        private const int S7ReconexionNormalMs = 750;
        private const int S7ReconexionPredeterminadaMs = 3000;
        #endregion
        #region PLC_Conexion (este encargado de Lectura DOUBLE)
        private System.Windows.Forms.Timer timerModbusDouble;

        private TcpClient tcpModbusDouble;
        private Modbus.Device.IModbusMaster masterModbusDouble;
        private const int MaximoOkModbusDoubleEnVentana = 2;
        private const int PLC_PORT_DOUBLE = 502;
        private const ushort REG_INPUT_STATUS_DOUBLE = 10;

        #endregion

        #region PLC_LecturaDIF
        private System.Windows.Forms.Timer timerDif;
        private TcpClient tcpDif;
        private NModbus.IModbusMaster masterDif;
        private const byte UNIT_ID_DIF = 1;
        private const ushort DeltaMBase0 = 2048; // Delta = 32'h0800
        private const ushort MIndex = 1;          // M1
        private const ushort MDifAddress0 = DeltaMBase0 + MIndex; // 2049
        #endregion #region PLC_LecturaDIF

        #region ReadQR M28 BVS 5.0
        private const int ReadQrM28BvsPort = 36701;
        /// <summary>
        /// Client for the BVS process on ReadQrM28BvsPort; _readQrM28Disposed and
        /// _readQrM28AcceptedSequence hold its lifecycle and sequence state alongside it.
        /// </summary>
        private BvsProcessClient _readQrM28Bvs;
        private long _readQrM28AcceptedSequence;
        private bool _readQrM28Disposed;
        /// <summary>
        /// Declared volatile so that a write from one thread is seen by reads on another thread
        /// without being held in a cached copy.
        /// </summary>
        private volatile bool _readQrM28M20ClearPending;
        private const int ReadQrM28OkPulseMilliseconds = 2000;
        #endregion

        #region Fanuc FX3G M26 -> M28 / M100
        private int _finaNextBoxSignals;
        private int _finaNextBoxOperatorConfirmed;
        private FinaPendingPiece _finaCompletingPiece;
        private bool _finaCloseValidationStarted;
        private bool _finaM20BaselineReady;
        private long _finaConsumedRawInputSequence;
        private bool _fx3gRunValidated;
        private bool _fx3gPermitConfirmed;
        private Panel _fx3gAlertPanel;
        private Label _fx3gAlertLabel;
        #endregion
        #region ARDUINO

        private System.Windows.Forms.Timer timerArduino;
        private SerialPort puerto;
        private const int SerialCooldownSeconds = 15;
        #endregion

        #region Impresion Sigle Label
        private string _activeSinglePrinterName;
        private bool _suppressSinglePrintToast;
        private string _lastSingleLabelQr;
        private Label _lblInfoNgCaja;
        private Label _lblInfoMetaDpr;
        private Label _lblInfoDprReal;
        private const int LowMaterialBoxesThreshold = 5;
        private Panel _lowMaterialAlertPanel;
        private Label _lowMaterialAlertTitle;
        private Label _lowMaterialAlertBody;
        private Timer _lowMaterialAlertBlinkTimer;
        private bool _lowMaterialAlertBlinkState;
        private const string PrinterSinglePrinted = "Printed";
        private const string PrinterSingleScannedPendingQa = "ScannedPendingQa";
        private const string PrinterSingleClosed = "Closed";
        private bool _qaClosingNg;
        #endregion

        #region Paneles Runtime 
        private Panel _panelInfoRuntime;
        private Label _lblInfoParteRuntime;
        private Label _lblInfoSapRuntime;
        private Label _lblInfoCajaRuntime;
        private Label _lblInfoConteoRuntime;
        private Label _lblInfoNgRuntime;
        private Label _lblSignalStatusRuntime;
        private Label _lblCameraStatusRuntime;
        private Label _lblOlsReleasePendienteRuntime;
        private ToolTip _olsReleasePendienteTooltip;
        private Timer _signalStatusTimer;
        #endregion


        #region Lectura Zebras Status
        private ToolStripButton _btnZebraMonitor;
        #endregion


        #region Auto Update
        private int totalRegistros = 0;
        private bool modeloListo = false;
        private System.Windows.Forms.Label labelAlert;

        // WinAPI RawInput
        private const int RID_INPUT = 0x10000003; // 268435459
        private const int RIDI_DEVICENAME = 0x20000007; // 536870919

        /// <summary>
        /// Win32 raw input entry points from User32.dll. GetRawInputData takes RID_INPUT to return
        /// the input data, and GetRawInputDeviceInfo takes RIDI_DEVICENAME to write the device name
        /// into the StringBuilder, with pcbSize giving the buffer size in characters.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);
        [DllImport("User32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, int cbSizeHeader);
        [DllImport("User32.dll")]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, StringBuilder pData, ref uint pcbSize);

        private List<RegistroDefecto> _defectos;

        public DataTable dtWorkOrder { get; private set; }
        public DataTable dtMaterials { get; private set; }
        public DataTable defecto { get; private set; }

        // ====== Auto update ======
        private ToolStripButton _updateButton;
        private Timer _updateTimer;
        private bool _updateScheduled;
        private bool _checkingUpdate;

        #endregion

        private PictureBox a;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripButton btnIniciar;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator2;
        private Label label1;
        private TextBox txtCodigo;
        private Label label2;
        private BindingSource modeloDSBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloDS modeloDS;
        private BelreVex.Classes_Modelo_labels.Modelo modelo;
        private BindingSource modeloBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private PictureBox picModelo;
        private Timer timerFoto;
        private Timer timerCodigo;
        private TextBox txtModelo;
        private ToolStripButton btnIngeniero;
        private ToolStripSeparator toolStripSeparator3;
        private Label lblContador;
        private Label labelSNP;
        private TextBox txtWO;
        private Label labelWO;
        private TextBox txtCodigoWO;
        private ListView listHistorial;
        private ToolStripButton wo;
        private Panel panelDefectos;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private Label label10;
        private Label label3;
        private Panel panelCaja;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripButton operador;
        private ToolStripButton imp;
        private BelreVex.UI.Controls.ZenlanixComboBox ensamble_ins;
        private Label label5;
        private BelreVex.UI.Controls.ZenlanixComboBox comboBoxModelos;
        private Label label4;
        private ToolStripButton impresionbtn;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripSeparator toolStripSeparator7;
        private ToolStripSeparator toolStripSeparator8;
        private ToolStripButton refreshbtn;
        private PictureBox qrsinglelabel;
        private Panel panelQR;
        private Label label14;
        private Label label13;
        private Label label7;
        private Label label12;
        private Label label11;
        private Label label6;
        private BelreVex.UI.Controls.ZenlanixComboBox comboBox1;
        private Label label8;
        private Label label9;
        private Label label15;
        private Label label16;
        private ToolStripButton btnEliminar;
        private ToolStripButton btnW;
        private Label labelMuestraWO2;
        private Label labelMuestraRAN2;
        private ToolStripButton btnWOP;
        private ToolStripSeparator toolStripSeparator9;
        private ToolStripSeparator toolStripSeparator10;
        private Label label17;
        private Label label18;
        private Label label19;
        private ToolStripSeparator toolStripSeparator11;
        private ToolStripButton btnEnsamble;
        private Label label20;
        private Label label21;
        private Panel PanelAlert;
        private BelreVex.UI.Controls.ZenlanixComboBox snp_ele;
        private Label label22;
        private ToolStripSeparator toolStripSeparator12;
        private ToolStripButton SlidingStart;
        private Panel panelProgreso;
        private PictureBox camera;
        private ToolStripButton btnCapturar;
        private Panel panelcamaraIA;
        private Label label23;
        private Panel PanelEnsJPH;
        private Panel panelinfo;

        /// <summary>
        /// Adds a fixed 80x60 "Limpiar cola" button, preceded by a 20x85 separator, at the end of
        /// the footer toolstrip and wires it to btnLimpiarCola_Click. InitializeFooterMenu hides
        /// the toolstrip, so in practice the button is reached through its menu entry.
        /// </summary>
        private void CrearBotonLimpiarColaImpresion()
        {
            ToolStripButton btnClearQueue = new ToolStripButton
            {
                AutoSize = false,
                Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0),
                ForeColor = SystemColors.ButtonHighlight,
                Image = Properties.Resources.impre,
                ImageTransparentColor = Color.Magenta,
                Name = "btnLimpiarCola",
                Size = new Size(80, 60),
                Text = "Limpiar\ncola",
                TextAlign = ContentAlignment.BottomCenter,
                TextImageRelation = TextImageRelation.Overlay
            };
            btnClearQueue.Click += btnLimpiarCola_Click;
            tlstrpFooter.Items.Add(new ToolStripSeparator { AutoSize = false, Size = new Size(20, 85) });
            tlstrpFooter.Items.Add(btnClearQueue);
            // The "Reiniciar cola" entry (command LIMPIARCOLA) is created only when _footerMenu
            // already exists. If this method runs before InitializeFooterMenu, the button is left
            // only on the hidden toolstrip and has no menu entry.
            if (_footerMenu != null) AddFooterMenuItem("Reiniciar cola", "LIMPIARCOLA", btnClearQueue);
        }

        /// <summary>
        /// Picks the first background with nonzero alpha: the host control's BackColor, then the
        /// form's BackColor, then the theme's C_FormBg. For example, with host null and a
        /// transparent form BackColor, the result is C_FormBg. A semi-transparent color with A &gt;
        /// 0 still counts and is returned as it is.
        /// </summary>
        private Color GetMenuOperatorQrBackground(Control host = null)
        {
            if (host != null && host.BackColor.A > 0 && host.BackColor != Color.Transparent)
                return host.BackColor;
            if (BackColor.A > 0 && BackColor != Color.Transparent)
                return BackColor;
            return BelreVex.UI.ZenlanixTheme.C_FormBg;
        }

        /// <summary>
        /// Sets up the whole footer menu. If tlstrpFooter is null it returns before anything is
        /// created, so _footerMenu stays null and every later AddFooterMenuItem call does nothing.
        /// </summary>
        private void InitializeFooterMenu()
        {
            if (tlstrpFooter == null) return;

            // The toolstrip is hidden, but its buttons stay in place with their Click handlers.
            // The menu entries and command bindings built below invoke those buttons instead of
            // the operator clicking them directly.
            tlstrpFooter.Visible = false;

            // Menu entries take their text from the AddFooterMenuItem arguments and copy only the
            // Image from these source items, so the Text and ToolTipText set here change only the
            // source items themselves.
            wo.Text = "Detalles WO";
            wo.ToolTipText = "Detalles de la Work Order";
            operador.ToolTipText = "Resumen de registros";
            imp.ToolTipText = "Imprimir etiqueta o caja";
            impresionbtn.ToolTipText = "Reimprimir Work Order";
            refreshbtn.ToolTipText = "Actualizar datos SAP";
            btnEliminar.ToolTipText = "Eliminar ultimo registro";
            btnWOP.ToolTipText = "Work Orders abiertas";
            btnEnsamble.ToolTipText = "Eficiencia / Ensamble";
            SlidingStart.ToolTipText = "Sliding";
            btnCapturar.Text = "Capturar";
            btnCapturar.ToolTipText = "Capturar pantalla";

            _footerMenu = new ContextMenuStrip
            {
                BackColor = Color.FromArgb(18, 52, 74),
                ForeColor = Color.White,
                ShowImageMargin = true,
                RenderMode = ToolStripRenderMode.Professional,
                Renderer = new ToolStripProfessionalRenderer(new FooterMenuColorTable()),
                Font = new Font("Microsoft Sans Serif", 13f, FontStyle.Bold, GraphicsUnit.Point, 0),
                Padding = new Padding(6)
            };
            _footerMenu.Opening += FooterMenu_Opening;
            // BeginInvoke queues the refocus on the UI message loop, so it runs after the menu has
            // finished closing rather than while the close is still being handled.
            _footerMenu.Closed += (s, ev) => BeginInvoke(new MethodInvoker(FocusScannerAfterFooterMenu));

            // Entries appear in the order of these calls. Each call binds its source toolstrip
            // item, and a null source adds nothing.
            AddFooterMenuItem("Iniciar", "INICIAR", btnIniciar);
            AddFooterMenuItem("Reiniciar corrida", "REINICIAR", btnIngeniero);
            AddFooterMenuItem("Cerrar", "CERRAR", btnCancelar);
            _footerMenu.Items.Add(new ToolStripSeparator());
            AddFooterMenuItem("Detalles WO", "DETALLESWO", wo);
            AddFooterMenuItem("Resumen", "RESUMEN", operador);
            AddFooterMenuItem("Imprimir etiq indiv", "IMPRIMIR", imp);
            AddFooterMenuItem("Reimprimir WO", "REIMPRIMIR", impresionbtn);
            AddFooterMenuItem("Actualizar SAP", "ACTUALIZAR", refreshbtn);
            AddFooterMenuItem("Eliminar ultimo", "ELIMINAR", btnEliminar);
            AddFooterMenuItem("WO abiertas", "WOABIERTAS", btnWOP);
            AddFooterMenuItem("Eficiencia", "EFICIENCIA", btnEnsamble);
            AddFooterMenuItem("Sliding", "SLIDING", SlidingStart);
            AddFooterMenuItem("Capturar", "CAPTURAR", btnCapturar);

            _footerMenu.Items.Add(new ToolStripSeparator());
            // This entry is not added to _footerMenuBindings, so FooterMenu_Opening does not
            // mirror a source item for it. Its visibility comes from IsQaSinglePartFlow instead,
            // and its click calls CambiarOperadorCalidad directly.
            _footerChangeQaItem = new ToolStripMenuItem("Cambiar calidad")
            {
                BackColor = Color.FromArgb(18, 52, 74),
                ForeColor = Color.White,
                Padding = new Padding(12, 8, 20, 8)
            };
            _footerChangeQaItem.Click += (s, e) => CambiarOperadorCalidad();
            _footerMenu.Items.Add(_footerChangeQaItem);
            // Unlike the other commands, this key maps to the menu item itself rather than to a
            // toolstrip source.
            _footerMenuCommandBindings["CAMBIARCALIDAD"] = _footerChangeQaItem;

            // The button is 58 px tall, and its Y position is ClientSize.Height - 58 with a floor
            // of 14. For example, a client height of 700 gives Y = 642 (flush with the bottom
            // edge), and a height of 50 gives Y = 14. PositionFooterMenuButton runs at the end of
            // this method and may move it again.
            _btnFooterMenu = new Button
            {
                Name = "_btnFooterMenu",
                Text = "",
                Size = new Size(150, 58),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                BackColor = Color.FromArgb(21, 76, 107),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Bold, GraphicsUnit.Point, 0),
                TabStop = false,
                Location = new Point(14, Math.Max(14, ClientSize.Height - 58))
            };
            _btnFooterMenu.FlatAppearance.BorderColor = Color.FromArgb(124, 199, 227);
            _btnFooterMenu.FlatAppearance.BorderSize = 2;
            _btnFooterMenu.FlatAppearance.MouseOverBackColor = Color.FromArgb(31, 108, 149);
            _btnFooterMenu.FlatAppearance.MouseDownBackColor = Color.FromArgb(13, 43, 61);
            _btnFooterMenu.Click += (s, e) => ToggleFooterQrMenu();
            // The full command menu (every footer item, Cambiar calidad, Reiniciar cola) opens on
            // a right click of the button; a left click toggles the QR panel.
            _btnFooterMenu.ContextMenuStrip = _footerMenu;
            // The button is added straight to the form's Controls, so it stays visible even though
            // tlstrpFooter is hidden.
            Controls.Add(_btnFooterMenu);

            // The label and the QR picture cover most of the button's surface. Clicks on a child
            // control do not raise the parent button's Click, so each child gets its own toggle
            // handler. Moving the mouse onto a child raises MouseLeave on the button, so the
            // child's MouseEnter puts the hover color back.
            _btnFooterMenuText = new Label
            {
                Text = "MENU",
                Location = new Point(8, 8),
                Size = new Size(70, 42),
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Microsoft Sans Serif", 11f, FontStyle.Bold, GraphicsUnit.Point, 0),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The QR for "FS:MENU" is drawn on the button's base color so it blends into the
            // button. SetFooterMenuButtonHover redraws it whenever that color changes.
            _btnFooterMenuQr = new PictureBox
            {
                Image = GenerateFooterMenuQr("FS:MENU", true, Color.FromArgb(21, 76, 107), false),
                Location = new Point(92, 5),
                Size = new Size(48, 48),
                BackColor = Color.FromArgb(21, 76, 107),
                SizeMode = PictureBoxSizeMode.Zoom
            };
            _btnFooterMenuText.Click += (s, e) => ToggleFooterQrMenu();
            _btnFooterMenu.Controls.Add(_btnFooterMenuText);
            _btnFooterMenu.Controls.Add(_btnFooterMenuQr);
            _btnFooterMenuQr.Click += (s, e) => ToggleFooterQrMenu();
            _btnFooterMenuText.MouseEnter += (s, e) => SetFooterMenuButtonHover(true);
            _btnFooterMenuText.MouseLeave += (s, e) => SetFooterMenuButtonHover(false);
            _btnFooterMenuQr.MouseEnter += (s, e) => SetFooterMenuButtonHover(true);
            _btnFooterMenuQr.MouseLeave += (s, e) => SetFooterMenuButtonHover(false);
            _btnFooterMenu.MouseEnter += (s, e) => SetFooterMenuButtonHover(true);
            _btnFooterMenu.MouseLeave += (s, e) => SetFooterMenuButtonHover(false);
            // Raises the button above controls that were added to the form earlier, so it is not
            // covered.
            _btnFooterMenu.BringToFront();

            PositionFooterMenuButton();
        }

        /// <summary>
        /// Switches the button between its normal and hover colors. The QR image is generated again
        /// with the new color because the background is part of the image, and a PictureBox
        /// BackColor alone would not change it. Returns early if the button is null or disposed,
        /// and skips the picture if that is gone.
        /// </summary>
        private void SetFooterMenuButtonHover(bool hover)
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed) return;
            Color targetColor = hover ? Color.FromArgb(31, 108, 149) : Color.FromArgb(21, 76, 107);
            _btnFooterMenu.BackColor = targetColor;
            if (_btnFooterMenuQr != null && !_btnFooterMenuQr.IsDisposed)
            {
                _btnFooterMenuQr.BackColor = targetColor;
                _btnFooterMenuQr.Image = GenerateFooterMenuQr("FS:MENU", true, targetColor, false);
            }
        }

        /// <summary>
        /// Creates a menu entry that copies only the source item's image. A click forwards to the
        /// source's PerformClick, checking the source's Enabled state at click time, so a source
        /// disabled after the menu opened is not triggered. The entry-to-source pair is stored for
        /// FooterMenu_Opening. A non-blank command is stored against the source, and because it is
        /// set by indexer, a repeated command key points to the last source given.
        /// </summary>
        private void AddFooterMenuItem(string text, string command, ToolStripItem sourceItem)
        {
            if (_footerMenu == null || sourceItem == null) return;
            var item = new ToolStripMenuItem(text)
            {
                Image = sourceItem.Image,
                BackColor = Color.FromArgb(18, 52, 74),
                ForeColor = Color.White,
                Padding = new Padding(12, 8, 20, 8)
            };
            item.Click += (s, e) =>
            {
                if (!sourceItem.Enabled) return;
                // Calls PerformClick through the most specific item type first, then falls back to
                // the base ToolStripItem call.
                if (sourceItem is ToolStripButton button)
                {
                    button.PerformClick();
                }
                else if (sourceItem is ToolStripMenuItem menuItem)
                {
                    menuItem.PerformClick();
                }
                else
                {
                    sourceItem.PerformClick();
                }
            };
            _footerMenuBindings[item] = sourceItem;
            _footerMenu.Items.Add(item);
            if (!string.IsNullOrWhiteSpace(command)) _footerMenuCommandBindings[command] = sourceItem;
        }

        /// <summary>
        /// Runs on every opening, so the entries show the current state rather than the state when
        /// they were built. Each bound entry copies its source's Enabled flag and is always made
        /// visible: a disabled source appears as a dimmed entry instead of disappearing. The icon
        /// is rebuilt each time through BuildFooterMenuIcon with the enabled flag.
        /// </summary>
        private void FooterMenu_Opening(object sender, CancelEventArgs e)
        {
            _footerMenu.BackColor = Color.FromArgb(18, 52, 74);
            _footerMenu.ForeColor = Color.White;
            foreach (var kv in _footerMenuBindings)
            {
                bool enabled = kv.Value.Enabled;
                kv.Key.Enabled = enabled;
                kv.Key.Visible = true;
                kv.Key.BackColor = enabled ? Color.FromArgb(18, 52, 74) : Color.FromArgb(11, 24, 33);
                kv.Key.ForeColor = enabled ? Color.White : Color.FromArgb(82, 96, 104);
                kv.Key.Image = BuildFooterMenuIcon(kv.Value.Image, enabled);
            }

            // "Cambiar calidad" is shown and enabled only while IsQaSinglePartFlow returns true,
            // and is checked again on each opening.
            if (_footerChangeQaItem != null)
            {
                _footerChangeQaItem.Visible = IsQaSinglePartFlow();
                _footerChangeQaItem.Enabled = IsQaSinglePartFlow();
                _footerChangeQaItem.BackColor = Color.FromArgb(18, 52, 74);
                _footerChangeQaItem.ForeColor = Color.White;
            }
        }

        /// <summary>
        /// Uses the panel's Visible flag as the toggle state. A panel that has not been created yet
        /// counts as hidden, so the first click shows it.
        /// </summary>
        private void ToggleFooterQrMenu()
        {
            if (_footerQrMenuPanel != null && _footerQrMenuPanel.Visible) HideFooterQrMenu();
            else ShowFooterQrMenu();
        }

        /// <summary>
        /// Order matters: the panel is created if needed, sized to the current client area, filled,
        /// and only then placed, because its final height decides its top. For example, with a
        /// button top of 640 and a panel height of 580, top = max(8, 640 - 580 - 6) = 54. A taller
        /// panel is clamped to 8 and overlaps the button. Left is held to at least 8 px from the
        /// edge.
        /// </summary>
        private void ShowFooterQrMenu()
        {
            if (_btnFooterMenu == null || _btnFooterMenu.IsDisposed) return;
            EnsureFooterQrMenuPanel();
            ResizeFooterQrMenuPanel();
            RefreshFooterQrMenuItems();
            int left = Math.Max(8, _btnFooterMenu.Left);
            int top = Math.Max(8, _btnFooterMenu.Top - _footerQrMenuPanel.Height - 6);
            if (top < 8) top = 8;
            _footerQrMenuPanel.Location = new Point(left, top);
            _footerQrMenuPanel.Visible = true;
            _footerQrMenuPanel.BringToFront();
            // The scroll is reset before auto-scroll starts, so each opening begins at the top of
            // the list.
            ResetFooterQrMenuScroll();
            StartFooterQrMenuAutoScroll();
            // Focus goes back to the scanner input at once, so a scan read while the panel is open
            // is not taken by the panel.
            FocusScannerAfterFooterMenu();
        }

        /// <summary>
        /// Stops auto-scroll and refocuses the scanner even when the panel was never created.
        /// </summary>
        private void HideFooterQrMenu()
        {
            if (_footerQrMenuPanel != null) _footerQrMenuPanel.Visible = false;
            StopFooterQrMenuAutoScroll();
            FocusScannerAfterFooterMenu();
        }

        /// <summary>
        /// Creates the panel once and creates it again only if the existing one has been disposed.
        /// It starts hidden, with AutoScroll on so that items taller than the panel can scroll. The
        /// initial height is ClientSize.Height - 120 kept between 500 and 680; ShowFooterQrMenu
        /// then resizes it through ResizeFooterQrMenuPanel.
        /// </summary>
        private void EnsureFooterQrMenuPanel()
        {
            if (_footerQrMenuPanel != null && !_footerQrMenuPanel.IsDisposed) return;
            _footerQrMenuPanel = new Panel
            {
                Name = "_footerQrMenuPanel",
                BackColor = Color.FromArgb(18, 52, 74),
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false,
                TabStop = false,
                Size = new Size(520, Math.Min(680, Math.Max(500, ClientSize.Height - 120))),
                AutoScroll = true
            };
            Controls.Add(_footerQrMenuPanel);
            _footerQrMenuPanel.BringToFront();
        }

        /// <summary>
        /// Width is ClientSize.Width - 16 kept between 320 and 520, and height is ClientSize.Height
        /// - 110 kept between 360 and 680. For example, a 1024x768 client gives 520x658, and a
        /// 400x400 client gives 384x360. The lower limits win on small forms, so the panel can then
        /// extend past the client area.
        /// </summary>
        private void ResizeFooterQrMenuPanel()
        {
            if (_footerQrMenuPanel == null || _footerQrMenuPanel.IsDisposed) return;
            int width = Math.Min(520, Math.Max(320, ClientSize.Width - 16));
            int height = Math.Min(680, Math.Max(360, ClientSize.Height - 110));
            _footerQrMenuPanel.Size = new Size(width, height);
        }
    }
}
