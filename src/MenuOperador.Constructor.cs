/*
 * Builds and wires the operator screen: the constructor sets rendering options, attaches paint,
 * close and resize handlers according to the station flags in Program, and defers the heavier
 * SQLite reads until after the first paint. The startup loader runs those reads on a worker
 * thread, then returns to the UI thread to fill the model combo and the QR list. The box-log
 * helpers assemble a CajaLogEntry from Program settings, the work-order table and the temporary
 * records, and send it without waiting. The box panel is drawn into a cached bitmap that is
 * rebuilt only after InvalidarCaja or a resize.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Odbc;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using NModbus;
using QRCoder;
using Sharp7;
using Timer = System.Windows.Forms.Timer;
using BelreVex.UI;
namespace BelreVex
{
public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
{

        /// <summary>
        /// Styles the defect chart frame, its areas and its legends in the dark theme. It returns
        /// at once when chart1 is null.
        /// </summary>
        private void ApplyDefectChartShell()
        {
            if (chart1 == null) return;
            // Match the chart to the QR panel background (LadoA) so the defect chart's
            // area rectangle doesn't appear as a visibly different block.
            Color panelBg = (chart1.Parent != null && chart1.Parent.BackColor.A > 0 && chart1.Parent.BackColor != Color.Transparent)
                ? chart1.Parent.BackColor
                : GetMenuOperatorQrBackground(null);
            // The parent's colour is used only when it is opaque enough to be seen (alpha above
            // zero and not Transparent). Otherwise the QR background colour is used.
            chart1.BackColor = panelBg;
            chart1.BorderlineColor = Color.FromArgb(42, 76, 92);
            chart1.BorderlineDashStyle = ChartDashStyle.Solid;
            chart1.BorderlineWidth = 1;
            // A chart with no areas gets a default "CA" area, so the loop below always has at
            // least one area to style.
            if (chart1.ChartAreas.Count == 0) chart1.ChartAreas.Add(new ChartArea("CA"));
            foreach (ChartArea ca in chart1.ChartAreas)
            {
                // Areas are made transparent so that chart1.BackColor, the panel colour, shows
                // through them.
                ca.BackColor = Color.Transparent;
                ca.BorderColor = Color.FromArgb(42, 76, 92);
                ca.AxisX.LineColor = Color.FromArgb(90, 130, 150);
                ca.AxisY.LineColor = Color.FromArgb(90, 130, 150);
                ca.AxisY2.LineColor = Color.FromArgb(90, 130, 150);
                ca.AxisX.MajorGrid.LineColor = Color.FromArgb(35, 58, 70);
                ca.AxisY.MajorGrid.LineColor = Color.FromArgb(35, 58, 70);
                ca.AxisX.LabelStyle.ForeColor = Color.WhiteSmoke;
                ca.AxisY.LabelStyle.ForeColor = Color.WhiteSmoke;
                ca.AxisY2.LabelStyle.ForeColor = Color.WhiteSmoke;
                ca.AxisX.TitleForeColor = Color.White;
                ca.AxisY.TitleForeColor = Color.White;
                ca.AxisY2.TitleForeColor = Color.White;
            }
            foreach (System.Windows.Forms.DataVisualization.Charting.Legend lg in chart1.Legends)
            {
                lg.BackColor = Color.Transparent;
                lg.ForeColor = Color.White;
                lg.BorderColor = Color.Transparent;
            }
        }

        private bool _etiquetaDetectada = false;
      bool debeDibujar = false;
       bool ban = true;
        private bool impresionExitosa = false;
        private int celdaParpadeante = -1;
        private int celdaActual = 0;
        private bool mostrarColorAlternativo = false;
        private BelreVex.Ventanas_Disyuntivas.JphPanelEnsamble _jphPanel = null;
        private int parpadeosRestantes = 10;
        private bool correoEnviado = false;
        private string valorWOGlobal = "";
         public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        private List<Registro> registrosTemporales = new List<Registro>();
        private System.Windows.Forms.Timer _dprBlinkTimer = new System.Windows.Forms.Timer();
        private bool _blinkState = false;
        private Form loadingForm = null;
        private bool _abriendoFormulario = false;
        private int _footerQrMenuScrollDirection = 1;
        private bool _cajaFlowAlertBlinkOn = true;
        /// <summary>
        /// Each footer menu entry is mapped to the toolbar item it mirrors.
        /// </summary>
        private readonly Dictionary<ToolStripMenuItem, ToolStripItem> _footerMenuBindings = new Dictionary<ToolStripMenuItem, ToolStripItem>();
        /// <summary>
        /// Command keys are compared ignoring case, so "Print" and "PRINT" find the same toolbar
        /// item.
        /// </summary>
        private readonly Dictionary<string, ToolStripItem> _footerMenuCommandBindings = new Dictionary<string, ToolStripItem>(StringComparer.OrdinalIgnoreCase);
        private List<RegistroDefecto> registrosDefectos = new List<RegistroDefecto>();
        /// <summary>
        /// The default box type matches the first item added to snp_ele in the constructor, where
        /// SelectedIndex is set to 0.
        /// </summary>
        private string _tipoCaja = "SNP PRIMARIO";
        private List<int> estadoCeldas = new List<int>();
        /// <summary>
        /// Starts as true, so the first paint of panelCaja always builds the cached bitmap.
        /// </summary>
        private bool _cajaInvalidada = true;
        private int celdaAnimada = -1;
        private float animScale = 1.0f;
        private bool _allowClose = false;
        private bool _toolStripActive = false;
        private Dictionary<Control, Rectangle> originalBounds = new Dictionary<Control, Rectangle>();
        private Dictionary<Control, float> originalFontSizes = new Dictionary<Control, float>();
        private readonly List<RunSlotContext> _multiSlots = new List<RunSlotContext>();
        private readonly Dictionary<int, RunSlotControl> _multiSlotControls = new Dictionary<int, RunSlotControl>();
        private readonly List<ConsultaModelo.MultiSlotConfig> _multiSideCandidates = new List<ConsultaModelo.MultiSlotConfig>();
        private string _lastRawInputDeviceName = string.Empty;
        private string _lastRawInputDeviceId = string.Empty;
        private DateTime _lastRawInputSeenUtc = DateTime.MinValue;
        byte UNIT_ID = 255; // normalmente 1
        Sharp7.S7Client plc = new Sharp7.S7Client();

        bool m20Anterior = false;
        /// <summary>
        /// Marked volatile because it can be read and written from different threads. Each read
        /// sees the latest write without a lock.
        /// </summary>
        private volatile bool _s7M20BaselinePendiente = true;
        bool m21AnteriorAlvitor = false;
        bool plcConnected = false;
        bool x0Anterior = false; // un flanco OFF exige haber leído X0 en ON
        bool plcConnectedSmart = false;
        private int prevLH = -1;
        private int prevRH = -1;
        private bool leyendoPLC = false;
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real time.
        /// </summary>
        private DateTime ultimoIntentoConexion = DateTime.MinValue;

        byte UNIT_ID_DOUBLE = 255; // id del esclavo (normalmente 1, 0 o 255)

        bool plcConnectedModbusDouble = false;
        private bool leyendoModbusDouble = false;
        bool lastX0 = false;
        bool lastX1 = false;
        bool lastBothOff = false;
        private readonly Queue<DateTime> senalesOkModbusDouble = new Queue<DateTime>();
        private DateTime ultimoIntentoConexionModbusDouble = DateTime.MinValue;
        /// <summary>
        /// Reconnection interval in milliseconds, so 3000 is three seconds.
        /// </summary>
        private int intervaloReconexionModbusDouble = 3000;
        bool plcConnectedDif = false;
        bool mDifAnterior = false;
        private BelreVex.Operador.VFControl _vfControl = null;
        /// <summary>
        /// Marked volatile for the same cross-thread visibility as the M20 baseline flag.
        /// </summary>
        private volatile bool _visionBloqueada = false;

        private bool leyendoDif = false;
        private DateTime ultimoIntentoConexionDif = DateTime.MinValue;
        private int intervaloReconexionMsDif = 3000;
        /// <summary>
        /// A SemaphoreSlim(1, 1) lets only one holder in at a time. The pulse gate below works the
        /// same way.
        /// </summary>
        private readonly SemaphoreSlim _readQrM28InputGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _readQrM28PulseGate = new SemaphoreSlim(1, 1);
        private readonly object _readQrM28PlcSync = new object();
        private bool _readQrM28Paused = true;
        /// <summary>
        /// Starts at DateTime.MaxValue, which is later than any current time.
        /// </summary>
        private DateTime _readQrM28M20ClearAfterUtc = DateTime.MaxValue;
        private readonly List<FinaPendingPiece> _finaPendingPieces = new List<FinaPendingPiece>();
        private FinaRunState _finaRunState = FinaRunState.Production;
        private int _finaCompletingCellIndex = -1;
        private bool _procesandoOrden = false;
        private DateTime _ultimoProceso = DateTime.MinValue;
        private readonly SemaphoreSlim _syncReporteSnpDifferent = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Uses ordinal, case-sensitive comparison, so keys that differ only in case count as
        /// different confirmations.
        /// </summary>
        private readonly HashSet<string> _reportesSnpDifferentConfirmados = new HashSet<string>(StringComparer.Ordinal);
        private BelreVex.Operador.VFControlROI _vfControlROI = null;
        private bool _visionActiva = false;
        private int _contadorPiezas = 0;
        private QAFlowTemp qaTemp = null;
        private readonly List<PrinterSingleLiveLabel> _printerSingleLiveLabels = new List<PrinterSingleLiveLabel>();
        private bool _bloqueadoPorROI = true;
        private DateTime ultimaImpresion = DateTime.MinValue;
        private bool estaEncendida = false;
        private string codigoEnsamble = "";
        private bool _actualizandoLabels = false;
        private bool _cargandoJPH = false;
        private bool _bloquearAlerta2 = false;
        private bool _timerCodigoEstabaCorriendo = false;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The order of steps matters. Profile defaults and the sync timer start first, then double
        /// buffering. defectoManager and individual are created before InitializeComponent. Footer,
        /// notice, Zebra and FX3G integrations follow, and the data load is scheduled last.
        /// </summary>
        public MenuOperador()
        {
            // The general run-profile defaults are restored both here and when the form closes, so
            // each session of this form starts and ends with them.
            MultiRunProfileStore.RestoreGeneralDefaults();
            SincronizadorRegistros.IniciarTimer();
            DoubleBuffered = true;
            // UserPaint together with AllPaintingInWmPaint makes the form paint in one pass into
            // an off-screen buffer, which reduces flicker.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            UpdateStyles();
            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
            {
                // The defect manager exists only when the station runs inspection or
                // assembly-plus-inspection, with a value of exactly "SI".
                defectoManager = new BelreVex.Operador.DefectoManager();
            }

            individual = new Classes_Modelo_labels.individual_label();

            this.Deactivate += MenuOperador_Deactivate;
            InitializeComponent();
            InitializeFooterMenu();
            InitializeUpdateNotice();
            // BeginInvoke queues the positioning on the message loop, so it runs after Shown
            // returns and the first layout is done.
            this.Shown += (s, e) => this.BeginInvoke((MethodInvoker)PositionFooterMenuButton);
            this.Resize += MenuOperador_Resize;
            CrearBotonLimpiarColaImpresion();
            InitializeZebraMonitorIntegration();
            // The second argument is false for this form.
            BelreVex.UI.ZenlanixRenderPipeline.PrepareStartup(this, false);

            //Activar Doble Buffere para que no se sienta el deslizamiento de la BarraSuperiro
            typeof(Panel).InvokeMember("DoubleBuffered",
            BindingFlags.SetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
            null, panelCaja, new object[] { true });

            // btnWOP is enabled only when SAP mode is 1 and the work-order flag is "SI". The flag
            // is compared ignoring case, unlike the other "SI" checks here, which are exact.
            if (Program.sap == 1)
            {
                if (string.Equals(Program.workOrderSiNo, "SI", StringComparison.OrdinalIgnoreCase))
                {
                    btnWOP.Enabled = true;
                }
            }
            UpdateImpresionManualAvailability();


            //**************DIMENCIONAR EL PANEL*****************
            PanelEnsJPH.Visible = false;
            // The JPH panel is hidden and emptied, so nothing from the designer shows until it is
            // filled later.
            PanelEnsJPH.Controls.Clear();
            InitPanelAlert();
            InitLowMaterialAlert();
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();

            // Owner-draw mode routes each item's drawing to CustomDrawComboBox.
            snp_ele.DrawMode = DrawMode.OwnerDrawFixed;
            snp_ele.DrawItem += CustomDrawComboBox;

            FormClosing += MenuOperador_FormClosing;
            // Runs after the form has closed. It restores the profile defaults and releases the
            // FINA, M28 reader, FX3G and Zebra integrations.
            FormClosed += (s, e) =>
            {
                MultiRunProfileStore.RestoreGeneralDefaults();
                ResetFinaIntegrationState();
                DisposeReadQrM28Integration();
                DisposeFx3gIntegration();
                DisposeZebraMonitorIntegration();
            };
            InitializeFx3gIntegration();
            ApplyListHistorialBusinessStyle();
            LayoutPrinterSingleQrAndCompactHistory();
            ApplyDefectChartShell();
            StartCajaFlowStatusTimer();
            try
            {
                // A failure to register Raw Input is only written to the console. The form still
                // opens, without per-device keyboard tracking.
                RegisterKeyboardDevices();
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo registrar Raw Input para MenuOperador: " + ex.Message);
            }
            SlidingStart.Click += SlidingStart_Click;
            // The layout timer ticks every 500 ms once running. The constructor creates and wires
            // it but does not start it.
            timerlayout = new System.Windows.Forms.Timer();
            timerlayout.Interval = 500;
            timerlayout.Tick += Timerlayout_Tick;


            label4.Text = Program.version;
            // Any plant value other than "P1" or "P3" is shown as "P2". For example, Planta "P5"
            // gives "version  ·  P2".
            label4.Text += "  ·  " + (Program.Planta == "P1" ? "P1" : Program.Planta == "P3" ? "P3" : "P2");

            // Replaces the label's own drawing. It fills the whole client area, using SteelBlue
            // when BackColor is empty, then draws the text vertically centred with no padding.
            label14.Paint += (s, e) =>
            {

                // fondo sólido
                Color fondo = label14.BackColor.IsEmpty ? Color.SteelBlue : label14.BackColor;
                using (Brush b = new SolidBrush(fondo))
                {
                    e.Graphics.FillRectangle(b, label14.ClientRectangle);
                }

                // texto transparente con lo que ya soporta
                TextRenderer.DrawText(e.Graphics,
                                      label14.Text,
                                      label14.Font,
                                      label14.ClientRectangle,
                                      label14.ForeColor,   // el color que le asignes está bien
                                      TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            };

            // These labels are drawn through DrawFancyLabelAligned with a Chartreuse text colour.
            // label12 below uses pure red.
            label11.Paint += (s, e) => DrawFancyLabelAligned(e, label11, null, System.Drawing.Color.Chartreuse, true);
            label21.Paint += (s, e) => DrawFancyLabelAligned(e, label21, null, System.Drawing.Color.Chartreuse, true);
            label9.Paint += new System.Windows.Forms.PaintEventHandler((object s, System.Windows.Forms.PaintEventArgs e) =>
            {
                // label9 gets a dark grey background of (60,60,60) and keeps its own ForeColor.
                DrawFancyLabel(e, label9, new System.Nullable<System.Drawing.Color>(System.Drawing.Color.FromArgb(60, 60, 60)), label9.ForeColor, true);
            });

            label12.Paint += (s, e) => { Color colorTexto = System.Drawing.Color.FromArgb(255, 0, 0); DrawFancyLabelAligned(e, label12, null, colorTexto, true); };

            if (Program.inspeccion == "SI" )
            {
                operador.Enabled = true;
            }
            // FINES mode shows both origin selectors. ensamble_ins starts with no selection, while
            // comboBox1 starts on "MEX".
            if (Program.modo == "FINES")
            {
                ensamble_ins.Visible = true;
                comboBox1.Visible = true;
                ensamble_ins.Items.Clear();
                ensamble_ins.Items.Add("MEX");
                ensamble_ins.Items.Add("BR");
                ensamble_ins.SelectedIndex = -1;
                comboBox1.Items.Clear();
                comboBox1.Items.Add("MEX");
                comboBox1.Items.Add("BR");
                comboBox1.SelectedIndex = 0;
                label5.Visible = true;
                label8.Visible = true;

            }
            snp_ele.Items.Clear();
            snp_ele.Items.Add("SNP PRIMARIO");
            snp_ele.Items.Add("SNP ALTERNO");
            snp_ele.SelectedIndex = 0;



            // In espacio mode the model combo is shown but disabled. ApplyModeloComboItems enables
            // it once the background load has filled it.
            if (Program.espacio == "SI")
            {
                comboBoxModelos.Visible = true;
                comboBoxModelos.SelectedIndex = -1;

                // Mismo estilo visual del formulario Modelos (card oscuro + barra azul en seleccion)
                comboBoxModelos.DrawMode = DrawMode.OwnerDrawFixed;
                // The handlers are detached first, and the compact handler is removed before it is
                // added. Running this again therefore still leaves exactly one draw handler
                // attached.
                comboBoxModelos.DrawItem -= Stylos.comboBoxModelos_DrawItem;
                comboBoxModelos.Paint -= Stylos.comboBoxModelos_Paint;
                comboBoxModelos.DrawItem -= comboBoxModelos_DrawItemCompact;
                comboBoxModelos.DrawItem += comboBoxModelos_DrawItemCompact;
                comboBoxModelos.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
                comboBoxModelos.ItemHeight = 24;
                comboBoxModelos.DropDownHeight = 240;
                // IntegralHeight is off so DropDownHeight (240 px, about ten 24-px items) is used
                // as given instead of being snapped to whole items.
                comboBoxModelos.IntegralHeight = false;
                comboBoxModelos.Enabled = false;
            }
            ScheduleStartupDataLoad();
            label6.Text = "|ESTACION: " + Program.estacion;

            PanelAlert.Visible = false;
            label21.Text = "95%";
        }


        /// <summary>
        /// The flag ensures the startup load is scheduled only once per form. The load itself waits
        /// for the first paint.
        /// </summary>
        private void ScheduleStartupDataLoad()
        {
            if (_startupDataScheduled) return;
            _startupDataScheduled = true;
            BelreVex.UI.ZenlanixRenderPipeline.RunAfterFirstPaintAsync(
                this,
                LoadStartupDataAfterFirstPaintAsync);
        }

        /// <summary>
        /// All SQLite reads run together on one worker task. Only the reads the station flags
        /// require are done, except the QR model list, which is always read.
        /// </summary>
        private async Task LoadStartupDataAfterFirstPaintAsync()
        {
            DataTable numImg = null;
            List<ConsultaModelo.ModeloComboItem> modeloItems = null;
            List<string> modelosQr = null;

            bool loadNumImg = Program.inspeccion == "SI";
            bool loadCombo = Program.espacio == "SI";

            // ConfigureAwait(true) resumes on the UI thread, so the control updates that follow
            // are on the thread that owns the controls.
            await Task.Run(() =>
            {
                if (loadNumImg) numImg = ConsultaModelo.GetNumPart();
                if (loadCombo) modeloItems = LoadModeloComboItemsFromSQLite();
                modelosQr = ConsultaModelo.ObtenerModelosDesdeSQLite();
            }).ConfigureAwait(true);

            // If the form closed while the reads were running, the results are discarded.
            if (IsDisposed) return;

            if (loadNumImg) Numimg = numImg;
            if (loadCombo) ApplyModeloComboItems(modeloItems);
            // The QR model list is always fetched but is only displayed outside multi-part mode.
            if (!IsMultiPartMode) MostrarQRCodigosDeModelos(modelosQr);
        }

        /// <summary>
        /// Reads every model and its description from ModeloEstacion. A NULL description becomes an
        /// empty string. Each call opens and disposes its own connection.
        /// </summary>
        private static List<ConsultaModelo.ModeloComboItem> LoadModeloComboItemsFromSQLite()
        {
            var items = new List<ConsultaModelo.ModeloComboItem>();
            string connectionString = $"Data Source={Program.dbPath};Version=3;";
            using (var conn = new System.Data.SQLite.SQLiteConnection(connectionString))
            using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT modelo, descripcion FROM ModeloEstacion", conn))
            {
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new ConsultaModelo.ModeloComboItem
                        {
                            Modelo = reader["modelo"].ToString(),
                            Descripcion = reader["descripcion"] == DBNull.Value ? string.Empty : reader["descripcion"].ToString()
                        });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Fills the model combo on the UI thread, leaves nothing selected and enables it. A null
        /// list leaves the combo empty but still enabled.
        /// </summary>
        private void ApplyModeloComboItems(List<ConsultaModelo.ModeloComboItem> items)
        {
            comboBoxModelos.DisplayMember = "DisplayText";
            comboBoxModelos.ValueMember = "Modelo";
            comboBoxModelos.Items.Clear();
            if (items != null)
            {
                foreach (var item in items) comboBoxModelos.Items.Add(item);
            }
            comboBoxModelos.SelectedIndex = -1;
            // The drop-down is at least 620 px wide. A 300-px combo gets a 620-px list, and a
            // 700-px combo keeps 700.
            comboBoxModelos.DropDownWidth = Math.Max(comboBoxModelos.Width, 620);
            comboBoxModelos.Enabled = true;
        }
        #region Reportes y Cajas

        // Guafda cualquier tipo de caja Final, SNP_PRIMARIO Y ALTERNO
        private void RegistrarLogCajaCompletaAsync(string mensaje)
        {
            // Logs a completed box only once until the flag is cleared. The flag is cleared by a
            // box-QR scan, or below when the message reports a missing work order.
            if (_logCajaCompletaRegistrado) return;
            _logCajaCompletaRegistrado = true;
            _ultimoContextoCajaLog = ConstruirContextoCajaLog(
                "CAJA_COMPLETA",
                "CAJA",
                null,
                mensaje);
            EnviarCajaLogAsync(_ultimoContextoCajaLog);
            if (!string.IsNullOrWhiteSpace(mensaje) &&
                mensaje.IndexOf("sin WorkOrder", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Messages containing "sin WorkOrder" clear the flag again, so a later call for
                // the same box is logged once more.
                _logCajaCompletaRegistrado = false;
            }
        }

        /// <summary>
        /// The scan entry inherits blank fields from the last completed-box context. Text fields
        /// fall back when empty or whitespace, and counts fall back when zero or negative.
        /// </summary>
        private void RegistrarLogQrCajaEscaneadoAsync(string etiquetaEscaneada)
        {
            var entry = ConstruirContextoCajaLog(
                "QR_CAJA_ESCANEADO",
                DetectarTipoEtiqueta(etiquetaEscaneada),
                etiquetaEscaneada,
                "QR final de caja escaneado");
            if (_ultimoContextoCajaLog != null)
            {
                entry.NumeroParte = ValorPreferido(entry.NumeroParte, _ultimoContextoCajaLog.NumeroParte);
                entry.WorkOrder = ValorPreferido(entry.WorkOrder, _ultimoContextoCajaLog.WorkOrder);
                entry.Ran = ValorPreferido(entry.Ran, _ultimoContextoCajaLog.Ran);
                entry.Area = ValorPreferido(entry.Area, _ultimoContextoCajaLog.Area);
                entry.Estacion = ValorPreferido(entry.Estacion, _ultimoContextoCajaLog.Estacion);
                entry.Snp = entry.Snp > 0 ? entry.Snp : _ultimoContextoCajaLog.Snp;
                entry.CantidadCaja = entry.CantidadCaja > 0 ? entry.CantidadCaja : _ultimoContextoCajaLog.CantidadCaja;
                entry.NoLugarEnCaja = entry.NoLugarEnCaja > 0 ? entry.NoLugarEnCaja : _ultimoContextoCajaLog.NoLugarEnCaja;
            }
            EnviarCajaLogAsync(entry);
            // Clearing the flag after a scan lets the next completed box be logged.
            _logCajaCompletaRegistrado = false;
        }

        private ConsultaReporte.CajaLogEntry ConstruirContextoCajaLog(
            string evento,
            string tipoEtiqueta,
            string etiquetaEscaneada,
            string mensaje)
        {
            // The JALDAVAN serial is always attempted. It returns null for labels that do not look
            // like JALDAVAN.
            string serialJaldavan = ExtraerSerialJaldavan(etiquetaEscaneada);
            // JALDAVAN labels never get an internal serial; only the JALDAVAN serial is extracted
            // for them.
            string serialInterno = string.Equals(tipoEtiqueta, "JALDAVAN", StringComparison.OrdinalIgnoreCase)
                ? null
                : ExtraerSerialInterno(etiquetaEscaneada);
            // When there are no temporary records, the entry falls back to con for both the box
            // count and the position in the box.
            Registro ultimo = registrosTemporales == null || registrosTemporales.Count <= 0
                ? null
                : registrosTemporales[registrosTemporales.Count - 1];

            return new ConsultaReporte.CajaLogEntry
            {
                Evento = evento,
                FechaHora = DateTime.Now,
                NominaOperador = Program.nomina,
                NombreOperador = Program.nombre,
                Estacion = Program.estacion,
                Area = Program.area,
                NumeroParte = ObtenerNumeroParteCajaLog(),
                WorkOrder = ObtenerWorkOrderCajaLog(),
                Ran = ObtenerRanCajaLog(),
                Snp = Program.snp,
                CantidadCaja = registrosTemporales != null && registrosTemporales.Count > 0 ? registrosTemporales.Count : con,
                NoLugarEnCaja = ultimo != null ? ultimo.NoLugarEnCaja : con,
                TipoEtiqueta = tipoEtiqueta,
                EtiquetaValor = SanitizarEtiquetaLog(etiquetaEscaneada, tipoEtiqueta, serialJaldavan, serialInterno),
                SerialInterno = serialInterno,
                SerialJaldavan = serialJaldavan,
                Resultado = "EXITO",
                Mensaje = mensaje
            };
        }

        /// <summary>
        /// Sends the entry on a thread-pool task without waiting. A failure is only written to the
        /// console, so the caller never sees it. A null entry is ignored.
        /// </summary>
        private void EnviarCajaLogAsync(ConsultaReporte.CajaLogEntry entry)
        {
            if (entry == null) return;
            Task.Run(async () =>
            {
                try { await ConsultaReporte.AltaCajaLogAsync(entry); }
                catch (Exception ex) { Console.WriteLine("CajaLog no bloqueante fallo: " + ex.Message); }
            });
        }

        /// <summary>
        /// Program.modelo wins when set. Otherwise the first work-order row is searched through the
        /// listed column names in order.
        /// </summary>
        private string ObtenerNumeroParteCajaLog()
        {
            if (!string.IsNullOrWhiteSpace(Program.modelo))
                return Program.modelo.Trim();
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                return ObtenerValorDataRow(dtWorkOrder.Rows[0], "Número Parte", "NumeroParte", "ItemCode");
            return null;
        }

        private string ObtenerWorkOrderCajaLog()
        {
            if (!string.IsNullOrWhiteSpace(Program.WO))
                return Program.WO.Trim();
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                return ObtenerValorDataRow(dtWorkOrder.Rows[0], "Work Order", "WorkOrder", "WO", "U_O_ORDRNO");
            return null;
        }

        /// <summary>
        /// RAN comes only from the first work-order row. There is no Program-level value to try
        /// first.
        /// </summary>
        private string ObtenerRanCajaLog()
        {
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                return ObtenerValorDataRow(dtWorkOrder.Rows[0], "RAN", "U_OPTM_RAN", "Ran");
            return null;
        }

        /// <summary>
        /// Returns the first non-blank, trimmed value among the named columns, in argument order.
        /// For example, with "Work Order" missing and "WO" = " 123 ", the result is "123". It
        /// returns null when no column matches.
        /// </summary>
        private static string ObtenerValorDataRow(DataRow row, params string[] nombres)
        {
            if (row == null || row.Table == null || nombres == null) return null;
            foreach (string nombre in nombres)
            {
                if (!row.Table.Columns.Contains(nombre) || row[nombre] == DBNull.Value) continue;
                string valor = Convert.ToString(row[nombre]);
                if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
            }
            return null;
        }

        /// <summary>
        /// The checks run in order. A label that is 261 or 196 characters long and contains the
        /// "!CKSTR?" marker is JALDAVAN. Otherwise a "WO0" prefix gives WORKORDER, which must be
        /// tested before the broader "S" check, and a leading "S" gives INTERNA. Anything else,
        /// including blank input, is CAJA.
        /// </summary>
        private static string DetectarTipoEtiqueta(string etiqueta)
        {
            if (string.IsNullOrWhiteSpace(etiqueta)) return "CAJA";
            string value = etiqueta.Trim();
            if ((value.Length == 261 || value.Length == 196) &&
                value.IndexOf("!CKSTR?", StringComparison.OrdinalIgnoreCase) >= 0)
                return "JALDAVAN";
            if (value.StartsWith("WO0", StringComparison.OrdinalIgnoreCase)) return "WORKORDER";
            if (value.StartsWith("S", StringComparison.OrdinalIgnoreCase)) return "INTERNA";
            return "CAJA";
        }

        private static string SanitizarEtiquetaLog(string etiqueta, string tipoEtiqueta, string serialJaldavan, string serialInterno)
        {
            // For JALDAVAN only the extracted serial is logged, never the full label text. The
            // result is null when no serial was found.
            if (string.Equals(tipoEtiqueta, "JALDAVAN", StringComparison.OrdinalIgnoreCase))
                return serialJaldavan;
            // Other types log the internal serial when one was found, or else the trimmed label.
            if (!string.IsNullOrWhiteSpace(serialInterno)) return serialInterno;
            return string.IsNullOrWhiteSpace(etiqueta) ? null : etiqueta.Trim();
        }

        /// <summary>
        /// A value starting with "S" and longer than one character is returned whole. Otherwise the
        /// sixth "-*" field is used, so "A-*B-*C-*D-*E-*X9" gives "X9". Failing that, the value is
        /// cut to its first 120 characters.
        /// </summary>
        private static string ExtraerSerialInterno(string etiqueta)
        {
            if (string.IsNullOrWhiteSpace(etiqueta)) return null;
            string value = etiqueta.Trim();
            if (value.StartsWith("S", StringComparison.OrdinalIgnoreCase) && value.Length > 1)
                return value;
            string[] parts = value.Split(new[] { "-*" }, StringSplitOptions.None);
            if (parts.Length >= 6)
            {
                string serial = parts[5].Trim();
                if (!string.IsNullOrWhiteSpace(serial)) return serial;
            }
            return value.Length <= 120 ? value : value.Substring(0, 120);
        }

        private static string ExtraerSerialJaldavan(string etiqueta)
        {
            if (string.IsNullOrWhiteSpace(etiqueta)) return null;
            string value = etiqueta.TrimEnd();
            // Unlike DetectarTipoEtiqueta, which needs both conditions, this continues when either
            // the length is 261 or 196 or the marker appears.
            if (value.Length != 261 && value.Length != 196 &&
                value.IndexOf("!CKSTR?", StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            // Looks for an "S" at the start or after whitespace, followed by 6–20 letters or
            // digits, then optional spaces and eight digits. For example, " SABC123 12345678"
            // yields "ABC123".
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                value,
                @"(?:^|\s)S(?<serial>[A-Za-z0-9]{6,20})\s*\d{8}");
            if (m.Success) return m.Groups["serial"].Value.Trim();

            // The fallback takes the 6–20 letters or digits that immediately follow the last "S"
            // in the text. It returns null if fewer than six follow.
            int idx = value.LastIndexOf('S');
            if (idx >= 0 && idx + 1 < value.Length)
            {
                string tail = value.Substring(idx + 1);
                System.Text.RegularExpressions.Match fallback = System.Text.RegularExpressions.Regex.Match(tail, @"^[A-Za-z0-9]{6,20}");
                if (fallback.Success) return fallback.Value.Trim();
            }
            return null;
        }

        private static string ValorPreferido(string actual, string fallback)
        {
            return !string.IsNullOrWhiteSpace(actual) ? actual : fallback;
        }
        #endregion

        #region Load Pantalla Caja Panel Izquierdo
        /// <summary>
        /// Marks the cached box bitmap as stale and requests a repaint. The bitmap is rebuilt on
        /// the next paint.
        /// </summary>
        private void InvalidarCaja()
        {
            _cajaInvalidada = true;
            panelCaja.Invalidate();
        }


        /// <summary>
        /// Draws nothing until debeDibujar is set. The box picture is re-rendered only when it is
        /// flagged stale, missing or a different size from the panel. Every other paint just copies
        /// the cached bitmap.
        /// </summary>
        private void panelCaja_Paint(object sender, PaintEventArgs e)
        {
            if (!debeDibujar) return;  // early return antes de cualquier bitmap work

            if (_cajaInvalidada || _cacheCaja == null || _cacheCaja.Width != panelCaja.Width || _cacheCaja.Height != panelCaja.Height)
            {
                // The old bitmap is disposed before it is replaced, so every rebuild after a
                // resize frees the previous image.
                _cacheCaja?.Dispose();
                _cacheCaja = new Bitmap(panelCaja.Width, panelCaja.Height);
                DibujarCajaEnBitmap(_cacheCaja);
                _cajaInvalidada = false;
            }

            e.Graphics.DrawImageUnscaled(_cacheCaja, 0, 0);
            RectangleF cajaArea = GetCajaRenderArea(panelCaja.ClientSize);
            // The flow-status panel is drawn on every paint over the cached image and is never
            // part of the cache, so status changes show without rebuilding the bitmap.
            DrawCajaFlowStatusPanel(
                e.Graphics,
                GetCajaStatusArea(cajaArea, panelCaja.ClientSize));
        }

        #endregion
    }
}
