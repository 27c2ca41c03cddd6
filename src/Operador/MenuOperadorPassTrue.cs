/*
 * Runs an operator screen that moves pieces from a China box grid into a Mexico box grid and
 * records each move as a row in the MySQL Traspaleos table. Scanned text arrives in txtModelo, and
 * TxtModelo_KeyDown routes it by _estadoActual. A part number is matched against the station's
 * models, and btnIniciar_Click then reads SAP quantities, sizes both grids and enters production.
 * Each piece label passes the repeat and pairing checks in ProcesarEtiquetaIndividualAsync before
 * RegistrarTraspaleoAsync moves the shared counters and inserts a row, rolling the counters back
 * if the insert fails. A full Mexico box prints a label, advances the box sequence and saves a
 * defect summary, and a finished release returns the screen to its start through reiniciar.
 */
using MySql.Data.MySqlClient;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing.Drawing2D;
using System.Reflection;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using ToastNotifier = BelreVex.Ventanas_Disyuntivas.Dialogs.ToastNotifier;

namespace BelreVex.Operador
{
    /// <summary>
    /// Extends BaseScaledForm. Run state lives in instance fields except formZona,
    /// currentBoxSerial, currentBoxRan, fecha, hora and numserie, which are static and so shared by
    /// every instance of the form.
    /// </summary>
    public class MenuOperadorPassTrue : BaseScaledForm
    {
        #region Propiedades / Campos
        public DataTable defecto { get; private set; }
        private bool debeDibujar = false;             // Controla si ya se ha iniciado el "semáforo"
        private int celdaActual = 0;                 // Índice (0..SNP-1) de la celda actual a resaltar
        private int parpadeosRestantes = 10;         // Número de parpadeos
        private bool mostrarColorAlternativo = false; // Controla el estado parpadeante
        private int celdaParpadeante = -1;
        /// <summary>
        /// Gate for the scan-rate limit. RegistrarTraspaleoAsync clears it and starts timerOK, and
        /// TimerOK_Tick sets it back, so a second piece that arrives inside the interval is
        /// refused.
        /// </summary>
        private bool puedeRegistrarOK = true;
        /// <summary>
        /// Running count of pieces across boxes. It rises on each registration attempt, falls in
        /// RevertirAvanceTraspaleo, and is zeroed only by reiniciar.
        /// </summary>
        private int totalTraspaleos = 0;

        /// <summary>
        /// Handed to DefectosLoader through DefectosConfig, and filtered by MostrarSeleccionZona
        /// for entries shaped like "Daño (...)".
        /// </summary>
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        /// <summary>
        /// Static, so one floating zone popup is shared. btnIniciar_Click, reiniciar and
        /// ResetearPrograma close it and set it back to null.
        /// </summary>
        private static Form formZona;
        // Filas y columnas de la "matriz"
        private int Filas;
        private int Columnas;

        // Para el parpadeo
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// One-shot wait. RegistrarTraspaleoAsync sets its Interval to IntervaloEscaneoActualMs
        /// before each start, and TimerOK_Tick stops it and reopens puedeRegistrarOK.
        /// </summary>
        private System.Windows.Forms.Timer timerOK;

        // Datos adicionales
        public string id;
        public static string fecha;
        public static string hora;
        public static string numserie;

        // Aquí guardaremos los registros temporales 
        private List<Registro> registrosTemporales = new List<Registro>();

        // DataTable con la info de los modelos
        private DataTable modelos;
        private DataTable Numimg;
        /// <summary>
        /// Grid shape of the China box, derived from the primary SNP. FilasChina * ColumnasChina
        /// equals that SNP and is the value celdaActualChina restarts at.
        /// </summary>
        private int FilasChina;
        private int ColumnasChina;
        /// <summary>
        /// Grid shape of the Mexico box, derived from the alternate SNP. Their product is the piece
        /// count at which RegistrarTraspaleoAsync treats the box as full.
        /// </summary>
        private int FilasMexico;
        private int ColumnasMexico;
        /// <summary>
        /// Cells still full in the China grid. It starts at the grid total, drops by one per
        /// registered piece, and refills when it reaches zero.
        /// </summary>
        private int celdaActualChina = 0;
        /// <summary>
        /// Number of filled Mexico cells, which is also the 0-based index of the next cell.
        /// DibujarCaja paints every cell with a lower index as filled.
        /// </summary>
        private int celdaActualMexico = 0;
        /// <summary>
        /// Countdown from 12 that drives the completion highlight; 0 means no animation is running.
        /// </summary>
        private int _animCeldaStep = 0;
        /// <summary>
        /// Index of the Mexico cell being highlighted, or -1 when there is none.
        /// </summary>
        private int _celdaMexicoAnim = -1;
        /// <summary>
        /// Gradient angle in degrees for the highlight border, wrapped back below 360 on each tick.
        /// </summary>
        private float _animAngle = 0f;
        // Desvanecimiento verde→blanco en China al consumir una celda
        private const int FadeStepsChina = 10;
        /// <summary>
        /// Index of the China cell fading out after it was consumed, or -1. fadeStepChina runs from
        /// 0 to FadeStepsChina while that cell fades.
        /// </summary>
        private int fadingCellChina = -1;
        private int fadeStepChina = 0;
        float scaleX, scaleY;

        // Serial de caja actual
        private static string currentBoxSerial;
        /// <summary>
        /// Pairs with currentBoxSerial to hold the serial of the Mexico box being filled. A RAN
        /// different from this one forces a new serial, and both fields are cleared when the box
        /// fills or reiniciar runs.
        /// </summary>
        private static string currentBoxRan;

        // Conexión y comando de inserción reutilizados
        private MySqlConnection _conn;
        /// <summary>
        /// Prepared INSERT reused on the long-lived _conn. EnsureInsertPrepared rebuilds both
        /// whenever the connection is not open.
        /// </summary>
        private MySqlCommand _cmdInsert;

        // Modelo en curso
        private string _numeroParteActual;
        private string _descripcionActual;
        private string _ranActual;
        /// <summary>
        /// Set by PrepareModeloCache at the start of each run. RegistrarTraspaleoAsync puts it at
        /// the front of every QR payload.
        /// </summary>
        private string _qrPrefix;

        private System.Windows.Forms.Timer _animCeldaTimer;
        private System.Windows.Forms.Timer timerFadeChina;
        private System.Windows.Forms.Timer timerlayout;

        /// <summary>
        /// Piece handed to RegistrarTraspaleoAsync. That method clears it in its finally block, so
        /// F5 only registers again while a piece is still held here.
        /// </summary>
        private EtiquetaIndividualScan _piezaEscaneadaActual;
        /// <summary>
        /// First half of a CRH/CLH pair waiting for its complement. While it is set, single-side
        /// labels are refused.
        /// </summary>
        private EtiquetaIndividualScan _piezaCentralPendiente;

        // Indicadores creados en código
        private PictureBox picQrModelo;
        private Label lblQrModelo;
        private Label lblRitmoEscaneo;
        private Label lblModeloCorriendo;
        private Label lblModelosEstacionTitulo;
        private FlowLayoutPanel panelModelosEstacion;
        private ToolStripButton btnVerReleases;

        // Ritmo de escaneo
        private const int IntervaloEscaneoNormalMs = 10000;
        private const int IntervaloEscaneoRapidoMs = 500;
        private bool _modoEscaneoRapido = false;

        // Variables SAP que pedimos en btnIniciar_Click
        int snpPallet = 0;
        /// <summary>
        /// Number of whole Mexico boxes the release holds: release quantity divided by the
        /// alternate SNP, truncated.
        /// </summary>
        int cajasporrelease = 0;
        /// <summary>
        /// Box sequence within the current RAN. It is formatted as three digits at the end of the
        /// box serial and compared against cajasporrelease.
        /// </summary>
        int lastSeq = 0;
        /// <summary>
        /// Serial and lot of the scanned China box, written to the boxchinasn column.
        /// btnIniciar_Click blanks them, so they are only filled after the box-scan state runs.
        /// </summary>
        private string _boxChinaSN = "";
        private string _boxChinaLote = "";
        /// <summary>
        /// Serial text and dedupe key for the pending insert. For a central pair they hold the
        /// combined "CRH:x CLH:y" form rather than one piece's values.
        /// </summary>
        private string _serialIndividualRegistroActual = "";
        private string _registroKeyActual = "";
        /// <summary>
        /// Case-insensitive keys registered since the last start or China refill. They are checked
        /// after the MySQL lookup and guard against repeats only within that window.
        /// </summary>
        private readonly HashSet<string> _piezasRegistradasCajaActual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Part numbers this station may run, keyed by normalized part number.
        /// BuscarModeloPorNumParte refuses any number that is not here.
        /// </summary>
        private readonly Dictionary<string, ModeloPermitido> _modelosEstacion = new Dictionary<string, ModeloPermitido>(StringComparer.OrdinalIgnoreCase);
        private EstadoScaneo _estadoActual = EstadoScaneo.EsperandoNumParte;

        private DateTime lastRegisterTime;
        private DefectoManager defectoManager;
        private List<RegistroDefecto> registrosDefectos = new List<RegistroDefecto>();
        /// <summary>
        /// Sequential id for defect records, also shown as the NG count in label5. It returns to 0
        /// only after a successful save.
        /// </summary>
        private int def = 0;
        /// <summary>
        /// Pieces in the current Mexico box, written as cantidad with each insert. btnIniciar_Click
        /// restores it from the last row so that a partial box resumes.
        /// </summary>
        private int conteoActual = 0;
        /// <summary>
        /// True only while WorkS.ImprimirCajaMexico runs. RegistrarTraspaleoAsync refuses new
        /// pieces while it is set.
        /// </summary>
        private bool _imprimiendo = false;
        #endregion

        #region Controles
        private System.ComponentModel.IContainer components = null;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator3;
        private Panel panelCajaMexico;
        private Label label1;
        private PictureBox picLogo;
        private Label lblContador;
        private ToolStripButton btnIniciar;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btnIngeniero;
        private ToolStripButton btnCancelar;
        private Panel panelCajaChina;
        private ToolStripSeparator toolStripSeparator4;
        private TextBox txtModelo;
        private Label label2;
        private Label label3;
        private Label lblAvisoModelo;
        private Label labelMuestraRAN;
        private Label boxcaja;
        private ToolStripButton impresionbtn;
        private Panel panelDefectos;
        private Label label4;
        private Chart chart1;
        private Label label5;
        private Label label6;
        private Label label7;
        private Label flechita;
        #endregion

        /// <summary>
        /// Builds the designer controls and then adds runtime behaviour. txtModelo gets a
        /// placeholder that the Enter and Leave handlers swap in and out by comparing the exact
        /// placeholder string, plus a painted border. Four timers are created: the completion
        /// animation (120 ms), the China fade (40 ms), the scan gate (400 ms until each
        /// registration overwrites it) and the blink (500 ms). The code-built indicators and the
        /// releases button are added last. KeyPreview lets MenuOperadorPassTrue_KeyDown see Alt+P
        /// and F5 before the focused text box does.
        /// </summary>
        public MenuOperadorPassTrue()
        {
            InitializeComponent();
            ControlBox = false;
            this.Text = string.Empty;

            KeyPreview = true;
            this.KeyDown += MenuOperadorPassTrue_KeyDown;
            txtModelo.Visible = true;
            txtModelo.KeyDown += TxtModelo_KeyDown;

            label2.Visible = false;
            label3.Visible = false;
            KeyPreview = true;


            // Estilo de caja de texto
            txtModelo.Multiline = true;
            txtModelo.BorderStyle = BorderStyle.None;
            txtModelo.Font = new Font("Segoe UI", 28, FontStyle.Regular);
            txtModelo.ForeColor = Color.Gray;
            // The placeholder is real Text. The Enter and Leave handlers and
            // AplicarTemaPassTrueOscuro all compare against this exact string, so changing it here
            // means changing those comparisons too.
            txtModelo.Text = "Ingrese el número de parte...";
            lblAvisoModelo.Visible = true;

            txtModelo.Size = new Size(500, 50);

            // Color inicial
            txtModelo.BackColor = BelreVex.UI.ZenlanixTheme.C_InputBg;

            timerlayout = new System.Windows.Forms.Timer();
            timerlayout.Interval = 500;
            timerlayout.Tick += Timerlayout_Tick;

            // Timer de animación de celda MÉXICO completada
            _animCeldaTimer = new System.Windows.Forms.Timer();
            // Twelve steps of 120 ms give about 1.4 s per highlight. Each tick rotates the
            // gradient 20°, and the final tick resets _celdaMexicoAnim so DibujarCaja stops
            // drawing the highlight.
            _animCeldaTimer.Interval = 120;
            _animCeldaTimer.Tick += (s, e) =>
            {
                if (_animCeldaStep > 0) { _animCeldaStep--; _animAngle += 20; if (_animAngle >= 360) _animAngle -= 360; panelCajaMexico.Invalidate(); }
                else { _animCeldaTimer.Stop(); _celdaMexicoAnim = -1; panelCajaMexico.Invalidate(); }
            };

            timerFadeChina = new System.Windows.Forms.Timer();
            // FadeStepsChina ticks of 40 ms, so a consumed China cell fades over about 400 ms
            // before fadingCellChina returns to -1.
            timerFadeChina.Interval = 40;
            timerFadeChina.Tick += (s, ev) =>
            {
                if (fadeStepChina < FadeStepsChina)
                {
                    fadeStepChina++;
                    panelCajaChina.Invalidate();
                }
                else
                {
                    timerFadeChina.Stop();
                    fadingCellChina = -1;
                    panelCajaChina.Invalidate();
                }
            };

            // Evento Paint para bordes en color
            txtModelo.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(BelreVex.UI.ZenlanixTheme.C_SelectBg, 2))
                {
                    e.Graphics.DrawRectangle(borderPen, new Rectangle(0, 0, txtModelo.Width - 1, txtModelo.Height - 1));
                }
            };

            // Placeholder
            txtModelo.Enter += (s, e) =>
            {
                if (txtModelo.Text == "Ingrese el número de parte...")
                {
                    txtModelo.Text = "";
                    txtModelo.ForeColor = Color.White;
                }
                txtModelo.Invalidate();
            };
            txtModelo.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtModelo.Text))
                {
                    txtModelo.Text = "Ingrese el número de parte...";
                    txtModelo.ForeColor = Color.Gray;
                }
                txtModelo.Invalidate();
            };

            timerOK = new System.Windows.Forms.Timer();
            // Starting value only. RegistrarTraspaleoAsync and ToggleRitmoEscaneo overwrite
            // Interval with IntervaloEscaneoActualMs.
            timerOK.Interval = 400;
            timerOK.Tick += TimerOK_Tick;

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += Timer_Tick;

            // Must run after InitializeComponent, because both calls add controls to this.Controls
            // and to the footer toolstrip, which have to exist first.
            CrearIndicadoresEscaneo();
            CrearBotonVerReleases();
        }

        #region Ritmo de escaneo / indicadores

        /// <summary>
        /// Interval used for the next registration wait; ToggleRitmoEscaneo flips which constant it
        /// returns.
        /// </summary>
        private int IntervaloEscaneoActualMs
        {
            get { return _modoEscaneoRapido ? IntervaloEscaneoRapidoMs : IntervaloEscaneoNormalMs; }
        }

        /// <summary>
        /// Text for the rhythm badge, also repeated in the "wait" message when a piece is refused.
        /// </summary>
        private string TextoRitmoEscaneo
        {
            get { return _modoEscaneoRapido ? "1/2" : "10/1"; }
        }

        /// <summary>
        /// Adds a separator and a text-only "Ver releases" button to the footer at runtime. The
        /// null checks make a second call do nothing and skip the work when the footer is missing.
        /// </summary>
        private void CrearBotonVerReleases()
        {
            if (tlstrpFooter == null || btnVerReleases != null) return;

            btnVerReleases = new ToolStripButton
            {
                AutoSize = false,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White,
                Name = "btnVerReleases",
                Size = new Size(130, 97),
                Text = "Ver\nreleases",
                TextAlign = ContentAlignment.MiddleCenter,
                ToolTipText = "Ver releases disponibles de los modelos dados de alta en esta estacion"
            };
            btnVerReleases.Click += BtnVerReleases_Click;

            tlstrpFooter.Items.Add(new ToolStripSeparator { AutoSize = false, Size = new Size(70, 85) });
            tlstrpFooter.Items.Add(btnVerReleases);
        }

        /// <summary>
        /// Gathers the distinct normalized part numbers loaded for this station, queries their open
        /// releases on a worker thread, and shows the result through
        /// WorkS.MostrarReleasesDisponibles. The button is disabled and reads "Buscando..." during
        /// the query, so repeated clicks return early. The finally block restores it even when the
        /// query throws.
        /// </summary>
        private async void BtnVerReleases_Click(object sender, EventArgs e)
        {
            if (btnVerReleases == null || !btnVerReleases.Enabled) return;

            // Normalized again and de-duplicated case-insensitively, so each part number is
            // queried once, in sorted order.
            List<string> modelosConsulta = _modelosEstacion.Values
                .Select(m => NormalizarNumeroParte(m.Modelo))
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(m => m)
                .ToList();

            if (modelosConsulta.Count == 0)
            {
                MostrarMensajeTemporal("No hay modelos dados de alta en esta estacion.", 4);
                return;
            }

            btnVerReleases.Enabled = false;
            btnVerReleases.Text = "Buscando...";
            try
            {
                // Task.Run keeps the per-model database calls off the UI thread. The await resumes
                // on the UI thread, which is what allows the control updates that follow.
                DataTable releases = await Task.Run(() => ConstruirTablaReleasesDisponibles(modelosConsulta));
                // An empty result still opens the viewer, with a message saying that no releases
                // were found.
                string motivo = releases != null && releases.Rows.Count != 0
                    ? "Releases disponibles para modelos de esta estacion."
                    : "No hay releases disponibles para los numeros de parte dados de alta en esta estacion.";
                WorkS.MostrarReleasesDisponibles(releases, "Modelos estacion", motivo, 20);
            }
            catch (Exception ex)
            {
                MostrarMensajeTemporal("No se pudieron consultar releases: " + ex.Message, 5);
            }
            finally
            {
                btnVerReleases.Text = "Ver\nreleases";
                btnVerReleases.Enabled = true;
            }
        }

        /// <summary>
        /// Queries open releases for each part number in turn and enriches each result with
        /// CompletarInfoReleases. The rows are merged into one table whose schema is cloned from
        /// the first non-empty result, plus a "Modelo Estacion" column naming the station model
        /// behind each row. When no model has releases it returns an empty table with only that
        /// column, so callers always get a non-null table.
        /// </summary>
        private DataTable ConstruirTablaReleasesDisponibles(List<string> modelosConsulta)
        {
            DataTable resultado = null;
            foreach (string modelo in modelosConsulta)
            {
                DataTable releases = WorkS.ObtenerReleasesAbiertosPorNumeroParte(modelo);
                if (releases == null || releases.Rows.Count == 0) continue;

                CompletarInfoReleases(releases);
                if (resultado == null)
                {
                    resultado = releases.Clone();
                    if (!resultado.Columns.Contains("Modelo Estacion"))
                        resultado.Columns.Add("Modelo Estacion", typeof(string));
                }

                foreach (DataRow fila in releases.Rows)
                {
                    DataRow nueva = resultado.NewRow();
                    foreach (DataColumn col in releases.Columns)
                        nueva[col.ColumnName] = fila[col];
                    nueva["Modelo Estacion"] = modelo;
                    resultado.Rows.Add(nueva);
                }
            }

            if (resultado == null)
            {
                resultado = new DataTable();
                resultado.Columns.Add("Modelo Estacion", typeof(string));
            }
            return resultado;
        }

        /// <summary>
        /// Adds box-level columns to a release table and fills them per row using integer division.
        /// Release boxes are QuantityRealese / SNP, with SNP ALTER used when SNP is missing or
        /// zero. Captured boxes come from PassedQtySum, or from FGCantOK + FGCantScr when that is
        /// empty. Example: release 1000, SNP 24 and 500 captured give 41 boxes, 20 captured, 21
        /// remaining, Progreso "20/41" and Estado "Disponible". Existing Estado and Detalle text is
        /// kept; only blank values are filled.
        /// </summary>
        private static void CompletarInfoReleases(DataTable dt)
        {
            if (dt == null) return;

            EnsureColumn(dt, "Cajas Release", typeof(int));
            EnsureColumn(dt, "Cajas Capturadas", typeof(int));
            EnsureColumn(dt, "Cajas Restantes", typeof(int));
            EnsureColumn(dt, "Progreso", typeof(string));
            EnsureColumn(dt, "Estado", typeof(string));
            EnsureColumn(dt, "Detalle", typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                int release = ToInt(row, "QuantityRealese");
                int snp = ToInt(row, "SNP");
                if (snp <= 0) snp = ToInt(row, "SNP ALTER");
                int cajasRelease = snp > 0 ? release / snp : 0;

                int capturadas = ToInt(row, "PassedQtySum");
                if (capturadas <= 0) capturadas = ToInt(row, "FGCantOK") + ToInt(row, "FGCantScr");
                int cajasCapturadas = snp > 0 ? capturadas / snp : 0;
                // Clamped at zero, so an over-captured release shows 0 remaining rather than a
                // negative number.
                int cajasRestantes = Math.Max(0, cajasRelease - cajasCapturadas);

                string estado = Convert.ToString(row["Estado"]);
                string detalle = Convert.ToString(row["Detalle"]);

                row["Cajas Release"] = cajasRelease;
                row["Cajas Capturadas"] = cajasCapturadas;
                row["Cajas Restantes"] = cajasRestantes;
                // Progress stays blank when the box count cannot be computed.
                row["Progreso"] = cajasRelease > 0 ? cajasCapturadas.ToString() + "/" + cajasRelease.ToString() : "";

                if (string.IsNullOrWhiteSpace(estado))
                    row["Estado"] = cajasRestantes > 0 ? "Disponible" : "Release lleno";

                if (string.IsNullOrWhiteSpace(detalle))
                {
                    row["Detalle"] = snp > 0
                        ? string.Format("Release: {0:#,0} piezas | SNP: {1:#,0} | Restan {2:#,0} caja(s).", release, snp, cajasRestantes)
                        : "No se pudo calcular cajas porque el SNP esta vacio o en 0.";
                }
            }
        }

        /// <summary>
        /// Adds the column only when it is absent, so running CompletarInfoReleases on a table that
        /// already has these columns keeps their data.
        /// </summary>
        private static void EnsureColumn(DataTable dt, string columnName, Type type)
        {
            if (!dt.Columns.Contains(columnName)) dt.Columns.Add(columnName, type);
        }

        /// <summary>
        /// Reads a cell as an int and returns 0 when the row, column or value is missing. Decimal
        /// text is truncated ("12.7" → 12, "-3.9" → -3), and anything that does not parse gives 0.
        /// </summary>
        private static int ToInt(DataRow row, string columnName)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName)) return 0;

            object value = row[columnName];
            if (value == null || value == DBNull.Value) return 0;

            if (int.TryParse(Convert.ToString(value), out int entero)) return entero;
            if (decimal.TryParse(Convert.ToString(value), out decimal dec)) return (int)Math.Truncate(dec);
            return 0;
        }

        /// <summary>
        /// Encodes the text as a QR image with error-correction level Q, pixelsPorModulo pixels per
        /// module and a quiet zone. The generator objects are disposed here, but the returned Image
        /// belongs to the caller, which is why MostrarQrNumeroParte and LimpiarQrNumeroParte
        /// dispose the previous one.
        /// </summary>
        private static Image CrearQrBitmap(string texto, int pixelsPorModulo)
        {
            using (QRCodeGenerator generador = new QRCodeGenerator())
            using (QRCodeData datos = generador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(datos))
            {
                return qrCode.GetGraphic(pixelsPorModulo, Color.Black, Color.White, true);
            }
        }

        /// <summary>
        /// Creates the rhythm badge, running-model banner, station-model title, card panel and QR
        /// preview at fixed positions. Each is brought to the front so designer controls in the
        /// same spots do not cover it. The QR controls start hidden until a model is chosen.
        /// </summary>
        private void CrearIndicadoresEscaneo()
        {
            lblRitmoEscaneo = new Label
            {
                BackColor = BelreVex.UI.ZenlanixTheme.C_HeaderBlue,
                ForeColor = BelreVex.UI.ZenlanixTheme.C_Text,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(12, 10),
                Size = new Size(74, 28),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblModeloCorriendo = new Label
            {
                BackColor = BelreVex.UI.ZenlanixTheme.C_HeaderBlue,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(423, 31),
                Size = new Size(520, 55),
                Text = "SIN MODELO",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 8, 0)
            };

            lblModelosEstacionTitulo = new Label
            {
                BackColor = BelreVex.UI.ZenlanixTheme.C_PanelRaised,
                ForeColor = BelreVex.UI.ZenlanixTheme.C_Text,
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                Location = new Point(423, 101),
                Size = new Size(740, 34),
                Text = "MODELOS DE ESTA ESTACION",
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };

            panelModelosEstacion = new FlowLayoutPanel
            {
                BackColor = BelreVex.UI.ZenlanixTheme.C_PanelBg,
                Location = new Point(423, 138),
                Size = new Size(740, 346),
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(8)
            };

            picQrModelo = new PictureBox
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(136, 220),
                Size = new Size(165, 165),
                SizeMode = PictureBoxSizeMode.Zoom,
                Visible = false
            };

            lblQrModelo = new Label
            {
                BackColor = BelreVex.UI.ZenlanixTheme.C_PanelBg,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Location = new Point(50, 389),
                Size = new Size(336, 35),
                Text = "QR MODELO",
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };

            this.Controls.Add(lblRitmoEscaneo);
            this.Controls.Add(lblModeloCorriendo);
            this.Controls.Add(lblModelosEstacionTitulo);
            this.Controls.Add(panelModelosEstacion);
            this.Controls.Add(picQrModelo);
            this.Controls.Add(lblQrModelo);

            lblRitmoEscaneo.BringToFront();
            lblModeloCorriendo.BringToFront();
            lblModelosEstacionTitulo.BringToFront();
            panelModelosEstacion.BringToFront();
            picQrModelo.BringToFront();
            lblQrModelo.BringToFront();

            ActualizarIndicadorRitmo();
        }

        /// <summary>
        /// Shows "1/2" on green in fast mode and "10/1" on header blue otherwise. It returns
        /// quietly if called before CrearIndicadoresEscaneo has created the badge.
        /// </summary>
        private void ActualizarIndicadorRitmo()
        {
            if (lblRitmoEscaneo == null) return;
            lblRitmoEscaneo.Text = TextoRitmoEscaneo;
            lblRitmoEscaneo.BackColor = _modoEscaneoRapido
                ? Color.FromArgb(28, 110, 74)
                : BelreVex.UI.ZenlanixTheme.C_HeaderBlue;
            lblRitmoEscaneo.Visible = true;
        }

        /// <summary>
        /// Switches between the 10 s and the 0.5 s registration gap. A wait already running
        /// restarts from zero with the new interval, so switching to fast mode mid-wait lets the
        /// next piece in after 0.5 s rather than the remaining 10 s.
        /// </summary>
        private void ToggleRitmoEscaneo()
        {
            _modoEscaneoRapido = !_modoEscaneoRapido;
            ActualizarIndicadorRitmo();

            // Si hay una espera en curso, reinicia con el nuevo intervalo
            if (!puedeRegistrarOK && timerOK != null && timerOK.Enabled)
            {
                timerOK.Stop();
                timerOK.Interval = IntervaloEscaneoActualMs;
                timerOK.Start();
            }

            MostrarMensajeTemporal("Escaneo: " + TextoRitmoEscaneo, 2);
        }

        /// <summary>
        /// Replaces the QR preview with one for the normalized part number. The old image is
        /// detached before it is disposed, so the PictureBox never paints a disposed image. A blank
        /// number hides both preview controls instead.
        /// </summary>
        private void MostrarQrNumeroParte(string numeroParte)
        {
            if (picQrModelo == null || lblQrModelo == null) return;

            if (picQrModelo.Image != null)
            {
                Image anterior = picQrModelo.Image;
                picQrModelo.Image = null;
                anterior.Dispose();
            }

            string numeroNormalizado = NormalizarNumeroParte(numeroParte);
            if (string.IsNullOrWhiteSpace(numeroNormalizado))
            {
                picQrModelo.Visible = false;
                lblQrModelo.Visible = false;
                return;
            }

            picQrModelo.Image = CrearQrBitmap(numeroNormalizado, 8);
            lblQrModelo.Text = numeroNormalizado;
            picQrModelo.Visible = true;
            lblQrModelo.Visible = true;
            picQrModelo.BringToFront();
            lblQrModelo.BringToFront();
            lblRitmoEscaneo?.BringToFront();
        }

        /// <summary>
        /// Same detach, dispose and hide steps as the blank case of MostrarQrNumeroParte. It is
        /// called when production starts and from reiniciar.
        /// </summary>
        private void LimpiarQrNumeroParte()
        {
            if (picQrModelo != null && picQrModelo.Image != null)
            {
                Image anterior = picQrModelo.Image;
                picQrModelo.Image = null;
                anterior.Dispose();
            }
            if (picQrModelo != null) picQrModelo.Visible = false;
            if (lblQrModelo != null) lblQrModelo.Visible = false;
        }

        /// <summary>
        /// The banner shows "SIN MODELO" when there is no model. Otherwise it shows the trimmed
        /// model and description on two lines, using "SIN DESCRIPCION" for a blank description.
        /// </summary>
        private void ActualizarModeloCorriendo(string modelo, string descripcion)
        {
            if (lblModeloCorriendo == null) return;

            if (string.IsNullOrWhiteSpace(modelo))
            {
                lblModeloCorriendo.Text = "SIN MODELO";
                return;
            }

            string textoDescripcion = string.IsNullOrWhiteSpace(descripcion) ? "SIN DESCRIPCION" : descripcion.Trim();
            lblModeloCorriendo.Text = modelo.Trim() + Environment.NewLine + textoDescripcion;
        }

        private void MostrarPanelModelosEstacion(bool visible)
        {
            if (panelModelosEstacion != null) panelModelosEstacion.Visible = visible;
            if (lblModelosEstacionTitulo != null) lblModelosEstacionTitulo.Visible = visible;
        }

        /// <summary>
        /// Rebuilds _modelosEstacion and its card panel from
        /// ConsultaModelo.ObtenerModelosYDescripcion. Entries are sorted by their raw text and then
        /// normalized; when two normalize to the same number, the first description wins. The
        /// dictionary is cleared before the panel check, so a missing panel leaves no models.
        /// Layout is suspended while cards are added and always resumed in finally. On error the
        /// title shows 0, but models added before the failure stay loaded.
        /// </summary>
        private void CargarModelosEstacionDesdeSQLite()
        {
            _modelosEstacion.Clear();
            if (panelModelosEstacion == null) return;

            panelModelosEstacion.SuspendLayout();
            panelModelosEstacion.Controls.Clear();
            try
            {
                var modelosSqlite = ConsultaModelo.ObtenerModelosYDescripcion()
                    .Where(m => !string.IsNullOrWhiteSpace(m.Item1))
                    .OrderBy(m => m.Item1)
                    .ToList();

                foreach (var item in modelosSqlite)
                {
                    string modelo = NormalizarNumeroParte(item.Item1);
                    string descripcion = item.Item2 ?? "";
                    if (string.IsNullOrWhiteSpace(modelo) || _modelosEstacion.ContainsKey(modelo)) continue;

                    ModeloPermitido permitido = new ModeloPermitido { Modelo = modelo, Descripcion = descripcion };
                    _modelosEstacion[modelo] = permitido;
                    AgregarTarjetaModeloEstacion(permitido);
                }

                lblModelosEstacionTitulo.Text = "MODELOS DE ESTA ESTACION (" + _modelosEstacion.Count.ToString() + ")";
                // The panel is shown only while waiting for a part number, so a reload during
                // production leaves it hidden.
                MostrarPanelModelosEstacion(_estadoActual == EstadoScaneo.EsperandoNumParte);
            }
            catch (Exception ex)
            {
                lblModelosEstacionTitulo.Text = "MODELOS DE ESTA ESTACION (0)";
                MostrarMensajeTemporal("No se pudieron cargar modelos de SQLite: " + ex.Message, 4);
            }
            finally
            {
                panelModelosEstacion.ResumeLayout();
            }
        }

        /// <summary>
        /// Builds one 340×96 card with a small QR of the model (4 px per module), the model in bold
        /// and its description, using "Sin descripcion" when it is blank. The flow panel wraps the
        /// cards into rows.
        /// </summary>
        private void AgregarTarjetaModeloEstacion(ModeloPermitido modelo)
        {
            Panel tarjeta = new Panel
            {
                Width = 340,
                Height = 96,
                BackColor = BelreVex.UI.ZenlanixTheme.C_PanelRaised,
                Margin = new Padding(6)
            };

            PictureBox qr = new PictureBox
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(8, 8),
                Size = new Size(78, 78),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = CrearQrBitmap(modelo.Modelo, 4)
            };

            Label lblModelo = new Label
            {
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                Location = new Point(96, 8),
                Size = new Size(232, 28),
                Text = modelo.Modelo
            };

            Label lblDescripcion = new Label
            {
                AutoEllipsis = true,
                BackColor = Color.Transparent,
                ForeColor = BelreVex.UI.ZenlanixTheme.C_Text,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                Location = new Point(96, 38),
                Size = new Size(232, 48),
                Text = string.IsNullOrWhiteSpace(modelo.Descripcion) ? "Sin descripcion" : modelo.Descripcion
            };

            tarjeta.Controls.Add(qr);
            tarjeta.Controls.Add(lblModelo);
            tarjeta.Controls.Add(lblDescripcion);
            panelModelosEstacion.Controls.Add(tarjeta);
        }

        #endregion

        private void MenuOperadorPassTrue_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens a borderless topmost popup listing only defects whose text starts with "Daño ("
        /// and ends with ")", as 120×40 buttons two per row. Clicking a button writes its defect
        /// text into txtDefectos and focuses it; the popup records nothing itself. Scrolling turns
        /// on when rows × 40 exceeds 170 px: 5 matches make 3 rows (120 px, no scroll), 9 make 5
        /// rows (200 px, scroll).
        /// </summary>
        public void MostrarSeleccionZona(Button btnDefecto, TextBox txtDefectos, Dictionary<int, string> mapaDefectos)
        {
            const int buttonWidth = 120;
            const int buttonHeight = 40;
            const int columnas = 2;
            const int espacio = 2; // margen reducido
            const int formWidth = 270;  //ajuste del form
            const int maxVisibleHeight = 170;

            var defectosDaño = mapaDefectos
                .Where(d => d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && d.Value.EndsWith(")"))
                .ToList();

            int total = defectosDaño.Count;
            int filasNecesarias = (int)Math.Ceiling((double)total / columnas);

            // Crear el formulario flotante con altura controlada
            formZona = new Form
            {
                Text = "Seleccionar Daño",
                Size = new Size(formWidth, maxVisibleHeight),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(40, 40, 40)
            };

            // Activar scroll si es necesario
            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5),
                AutoScroll = (filasNecesarias * buttonHeight > maxVisibleHeight)
            };

            var panelZonas = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };

            foreach (var defecto in defectosDaño)
            {
                var btnZona = new Button
                {
                    Text = $"{defecto.Key} - {defecto.Value}",
                    Width = buttonWidth,
                    Height = buttonHeight,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(2),
                    Margin = new Padding(espacio),
                    BackColor = Color.FromArgb(50, 150, 255),
                    FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
                };

                // Eventos de color
                btnZona.MouseEnter += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(70, 180, 255);
                    btnZona.ForeColor = Color.Yellow;
                };
                btnZona.MouseLeave += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(50, 150, 255);
                    btnZona.ForeColor = Color.White;
                };

                // Clic para registrar defecto
                btnZona.Click += (sender, e) =>
                {
                    txtDefectos.Text = defecto.Value;
                    txtDefectos.Focus();
                };

                panelZonas.Controls.Add(btnZona);
            }

            scrollPanel.Controls.Add(panelZonas);
            formZona.Controls.Add(scrollPanel);

            // Posicionar el formulario arriba del botón Defectos
            int x = 370;
            // Fixed screen coordinates, not computed from any control's position.
            int y = 546;
            formZona.Location = new Point(x, y);

            formZona.Show();
        }
        /// <summary>
        /// Ends the registration wait: a single tick stops the timer and reopens puedeRegistrarOK.
        /// </summary>
        private void TimerOK_Tick(object sender, EventArgs e)
        {
            timerOK.Stop();
            puedeRegistrarOK = true;
            Console.WriteLine("Timer ejecutado.");
        }

        /// <summary>
        /// Recursively hooks MenuOperadorPassTrue_Click onto the control and every descendant
        /// present at call time; controls added later are not hooked.
        /// </summary>
        private void SetGlobalClickFocus(Control control)
        {
            control.Click += MenuOperadorPassTrue_Click;
            foreach (Control child in control.Controls)
            {
                SetGlobalClickFocus(child);
            }
        }


        // Parpadeo
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Each tick flips mostrarColorAlternativo and uses up one of parpadeosRestantes. At
            // zero the timer stops with the normal colour, so 10 blinks at 500 ms last about 5 s.
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
            }
            else
            {
                timer.Stop();
                mostrarColorAlternativo = false;
            }
        }

        // Toast / ventana temporal para mostrar mensajes
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            // Thin static wrapper over ToastNotifier.Mostrar, so the static parsers and helpers
            // can use it too; the duration is in seconds.
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }
        #region Botones

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Closing goes through ResetearPrograma, which asks for a supervisor only while a run
            // is active.
            ResetearPrograma();

        }

        private void MenuOperador_Load(object sender, EventArgs e)
        {
            // The theme is applied first so the local overrides in AplicarTemaPassTrueOscuro win.
            // Station models and the empty banner follow, and focus goes to txtModelo so scanned
            // text lands there.
            BelreVex.UI.ZenlanixTheme.Apply(this);
            AplicarTemaPassTrueOscuro();
            CargarModelosEstacionDesdeSQLite();
            ActualizarModeloCorriendo("", "");
            txtModelo.Focus();
            txtModelo.Select();
        }

        /// <summary>
        /// Re-colours specific designer controls after ZenlanixTheme.Apply. txtModelo stays muted
        /// only while it holds the placeholder text and is white otherwise.
        /// </summary>
        private void AplicarTemaPassTrueOscuro()
        {
            Color formBg = BelreVex.UI.ZenlanixTheme.C_FormBg;
            Color panelBg = BelreVex.UI.ZenlanixTheme.C_PanelBg;
            Color headerBg = BelreVex.UI.ZenlanixTheme.C_HeaderBlue;
            Color headerMid = BelreVex.UI.ZenlanixColors.HEADER_MID;
            Color textColor = BelreVex.UI.ZenlanixTheme.C_Text;

            BackColor = formBg;
            tlstrpFooter.BackColor = headerBg;
            picLogo.BackColor = headerMid;
            txtModelo.BackColor = BelreVex.UI.ZenlanixTheme.C_InputBg;
            txtModelo.ForeColor = txtModelo.Text == "Ingrese el número de parte..."
                ? BelreVex.UI.ZenlanixTheme.C_TextMuted
                : Color.White;

            label1.ForeColor = textColor;
            label1.Text = "ESCANEO:";
            lblContador.BackColor = headerMid;
            labelMuestraRAN.BackColor = headerMid;
            boxcaja.BackColor = panelBg;
            label2.BackColor = panelBg;
            label3.BackColor = panelBg;
            label4.BackColor = panelBg;
            label5.BackColor = panelBg;
            label6.BackColor = panelBg;
            lblAvisoModelo.BackColor = headerMid;
            lblAvisoModelo.ForeColor = textColor;
            panelCajaMexico.BackColor = formBg;
            panelCajaChina.BackColor = formBg;
            panelDefectos.BackColor = panelBg;
            ActualizarIndicadorRitmo();
        }

        // Tecla ENTER para buscar modelo
        private async void TxtModelo_KeyDown(object sender, KeyEventArgs e)
        {
            // Acts only on Enter and dispatches the trimmed text by _estadoActual. A part number
            // goes to BuscarModeloPorNumParte. A China box label goes through TryParseCajaChina
            // and a part match. A production label goes through
            // TryCrearPiezaDesdeEscaneoProduccion, a part match and
            // ProcesarEtiquetaIndividualAsync. Every branch clears txtModelo so the next scan
            // starts empty; only the blank-input warning leaves it as is.
            if (e.KeyCode == Keys.Return)
            {
                // Suppressing the key stops the multiline box from adding a newline to the scanned
                // text.
                e.SuppressKeyPress = true;

                string etiquetaEscaneada = txtModelo.Text.Trim();
                if (string.IsNullOrWhiteSpace(etiquetaEscaneada))
                {
                    MostrarMensajeTemporal("⚠️ Escanea una etiqueta válida", 2);
                    return;
                }

                Console.WriteLine($"\n{new string('=', 70)}");
                Console.WriteLine($"[🔍 ESCANEO] {etiquetaEscaneada}");
                Console.WriteLine($"[📊 ESTADO] {_estadoActual}");

                // ========== ESTADO 1: ESPERANDO NÚMERO DE PARTE ==========
                if (_estadoActual == EstadoScaneo.EsperandoNumParte)
                {
                    Console.WriteLine("\n[1️⃣] ESCANEAR NÚMERO DE PARTE");

                    string numeroParte = NormalizarNumeroParte(etiquetaEscaneada);

                    if (string.IsNullOrWhiteSpace(numeroParte))
                    {
                        MostrarMensajeTemporal("❌ No se pudo procesar el escaneo", 2);
                        txtModelo.Clear();
                        return;
                    }

                    Console.WriteLine($"[📋] Buscando en SQLite ModeloEstacion: {numeroParte}");
                    // Can chain straight into btnIniciar_Click, which moves the state to
                    // ProductionMode within this same call.
                    BuscarModeloPorNumParte(numeroParte);
                    txtModelo.Clear();
                }

                // ========== ESTADO 2: ESPERANDO CAJA CHINA ==========
                else if (_estadoActual == EstadoScaneo.EsperandoBoxChina)
                {
                    Console.WriteLine("\n[2️⃣] ESCANEAR CAJA CHINA");

                    // Validar formato: Proyecto-NumeroParte#Lote#Serial#...
                    if (!TryParseCajaChina(etiquetaEscaneada, out CajaChinaScan cajaChina, out string errorCaja))
                    {
                        MostrarMensajeTemporal(errorCaja, 4);
                        txtModelo.Clear();
                        return;
                    }

                    // Validar que sea del modelo actual
                    if (!CoincideNumeroParte(cajaChina.NumeroParte, _numeroParteActual))
                    {
                        MostrarMensajeTemporal(
                            $"❌ Caja incorrecta\nEsperado: {_numeroParteActual}\nEscaneado: {cajaChina.NumeroParte}",
                            5);
                        txtModelo.Clear();
                        return;
                    }

                    // Guardar caja china
                    _boxChinaSN = cajaChina.SerialCaja;
                    _boxChinaLote = cajaChina.LoteFecha;
                    _piezaCentralPendiente = null;
                    _piezaEscaneadaActual = null;
                    // A new China box starts a fresh in-memory repeat window and drops any
                    // half-scanned central pair.
                    _piezasRegistradasCajaActual.Clear();
                    Console.WriteLine($"[✅] CAJA CHINA GUARDADA: {_boxChinaSN} | LOTE: {_boxChinaLote}");
                    MostrarMensajeTemporal(
                        $"✅ Caja China validada\nSN: {_boxChinaSN}\nLote: {_boxChinaLote}",
                        3);

                    // Cambiar estado
                    _estadoActual = EstadoScaneo.ProductionMode;
                    txtModelo.Clear();
                    Console.WriteLine($"{new string('=', 70)}\n");
                }

                // ========== ESTADO 3: PRODUCCIÓN ==========
                else if (_estadoActual == EstadoScaneo.ProductionMode)
                {
                    Console.WriteLine("\n[3️⃣] REGISTRAR PIEZA");

                    if (!TryCrearPiezaDesdeEscaneoProduccion(etiquetaEscaneada, out EtiquetaIndividualScan pieza, out string errorPieza))
                    {
                        MostrarMensajeTemporal(errorPieza, 4);
                        txtModelo.Clear();
                        return;
                    }

                    // A label from another model is rejected here, before it reaches the MySQL
                    // lookup.
                    if (!CoincideNumeroParte(pieza.NumeroParte, _numeroParteActual))
                    {
                        MostrarMensajeTemporal(
                            $"❌ El número de parte no coincide\nEsperado: {_numeroParteActual}\nEscaneado: {pieza.NumeroParte}",
                            5);
                        txtModelo.Clear();
                        return;
                    }

                    // Guardar registro
                    await ProcesarEtiquetaIndividualAsync(pieza);
                    txtModelo.Clear();
                    Console.WriteLine($"{new string('=', 70)}\n");
                }
            }
        }

        #endregion

        #region funciones p/Main
        /// <summary>
        /// Compares two part numbers case-insensitively but without NormalizarNumeroParte, so
        /// embedded spaces make them differ. A blank value on either side counts as a mismatch, and
        /// the result is written to the console.
        /// </summary>
        private bool ValidarQRContraNumeroParte(string numeroParteDelQR, string numeroParteEsperado)
        {
            if (string.IsNullOrWhiteSpace(numeroParteDelQR) || string.IsNullOrWhiteSpace(numeroParteEsperado))
            {
                Console.WriteLine("[❌] Valores vacíos");
                return false;
            }

            // Comparar números de parte (case-insensitive)
            bool coincide = numeroParteDelQR.Equals(numeroParteEsperado, StringComparison.OrdinalIgnoreCase);

            Console.WriteLine($"[🔄 VALIDACIÓN]");
            Console.WriteLine($"  Escaneado: '{numeroParteDelQR}'");
            Console.WriteLine($"  Esperado:  '{numeroParteEsperado}'");
            Console.WriteLine($"  Resultado: {(coincide ? "✅ COINCIDE" : "❌ NO COINCIDE")}");

            return coincide;
        }

        /// <summary>
        /// Canonical form for every part-number comparison and dictionary key. It trims, removes
        /// spaces and tabs anywhere and upper-cases, and null becomes "". Example: " ab 12\tc " →
        /// "AB12C".
        /// </summary>
        private static string NormalizarNumeroParte(string value)
        {
            return (value ?? "")
                .Trim()
                .Replace(" ", "")
                .Replace("\t", "")
                .ToUpperInvariant();
        }

        /// <summary>
        /// Both sides are normalized first, so "ab 12" matches "AB12". Two blank values compare as
        /// equal.
        /// </summary>
        private static bool CoincideNumeroParte(string escaneado, string esperado)
        {
            return string.Equals(
                NormalizarNumeroParte(escaneado),
                NormalizarNumeroParte(esperado),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses a '#'-separated China box label. The first field holds project and part number
        /// split at the last '-', followed by lot and box serial, with optional quantity and type
        /// kept as raw text. Example: "PRJ-ab12#L7#0009" gives project "PRJ", part "AB12", lot
        /// "L7", serial "0009", and empty quantity and type. Fewer than three fields, or a blank
        /// part, lot or serial, fail with a message for the operator.
        /// </summary>
        private static bool TryParseCajaChina(string raw, out CajaChinaScan caja, out string error)
        {
            caja = null;
            error = null;

            if (string.IsNullOrWhiteSpace(raw))
            {
                error = "❌ Escanea una caja válida.";
                return false;
            }

            // Formato esperado:
            // 03L21C-687507SF1A#20251224#0128#8.00000000#all
            string[] parts = raw.Trim().Split(new[] { '#' });
            if (parts.Length < 3)
            {
                error = "❌ Formato de caja inválido.\nEjemplo: 03L21C-687507SF1A#20251224#0128#8.00000000#all";
                return false;
            }

            // Extraer número de parte: después del guión (si hay), en caso contrario usar todo el texto
            string tokenModelo = parts[0].Trim();
            int dashIndex = tokenModelo.LastIndexOf('-');
            // Without a dash, the whole first field is the part number and the project is empty.
            string proyecto = dashIndex >= 0 ? tokenModelo.Substring(0, dashIndex).Trim() : "";
            string numeroParteRaw = dashIndex >= 0 ? tokenModelo.Substring(dashIndex + 1).Trim() : tokenModelo;
            
            caja = new CajaChinaScan
            {
                Raw = raw.Trim(),
                Proyecto = proyecto,
                NumeroParte = NormalizarNumeroParte(numeroParteRaw),
                LoteFecha = parts[1].Trim(), // "20251224"
                SerialCaja = parts[2].Trim(), // "0128"
                Cantidad = parts.Length > 3 ? parts[3].Trim() : "", // "8.00000000"
                Tipo = parts.Length > 4 ? parts[4].Trim() : "" // "all"
            };

            if (string.IsNullOrWhiteSpace(caja.NumeroParte) ||
                string.IsNullOrWhiteSpace(caja.LoteFecha) ||
                string.IsNullOrWhiteSpace(caja.SerialCaja))
            {
                error = "❌ La caja no trae número de parte, lote o serial.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses a '/'-separated piece label: part number, lot, a serial field whose text after
        /// the last '-' is the piece serial, and a side that must be CRH, CLH, LH or RH after
        /// upper-casing. Extra fields are ignored. Example: "ab 12/L7/0003-0042/clh" gives part
        /// "AB12", lot "L7", serial "0042" and side "CLH". The side is checked before the blank
        /// checks, so a bad side is reported even when other fields are empty.
        /// </summary>
        private static bool TryParseEtiquetaIndividual(string raw, out EtiquetaIndividualScan pieza, out string error)
        {
            pieza = null;
            error = null;

            if (string.IsNullOrWhiteSpace(raw))
            {
                error = "❌ Escanea una etiqueta válida.";
                return false;
            }

            // Ejemplo: "68750 7SF1A/20260124/0001-7216/CRH/..."
            string[] parts = raw.Trim().Split(new[] { '/' });
            if (parts.Length < 4)
            {
                error = "❌ Formato de etiqueta inválido.\nEjemplo: 68750 7SF1A/20260124/0001-7216/CRH/...";
                return false;
            }

            string tokenSerial = parts[2].Trim(); // "0001-7216"
            int dashIndex = tokenSerial.LastIndexOf('-');
            string serialIndividual = dashIndex >= 0 ? tokenSerial.Substring(dashIndex + 1).Trim() : tokenSerial;

            string lado = parts[3].Trim().ToUpperInvariant();
            if (lado != "CRH" && lado != "CLH" && lado != "LH" && lado != "RH")
            {
                error = $"❌ Lado inválido: {lado}\nPermitidos: CRH, CLH, LH, RH.";
                return false;
            }

            pieza = new EtiquetaIndividualScan
            {
                Raw = raw.Trim(),
                NumeroParte = NormalizarNumeroParte(parts[0]),
                Lote = parts[1].Trim(),
                SerialIndividual = serialIndividual,
                Lado = lado
            };

            if (string.IsNullOrWhiteSpace(pieza.NumeroParte) ||
                string.IsNullOrWhiteSpace(pieza.Lote) ||
                string.IsNullOrWhiteSpace(pieza.SerialIndividual))
            {
                error = "❌ La etiqueta no trae número de parte, lote o serial.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps the label parser but replaces any parse error with one message telling the
        /// operator that a bare part number is not accepted in production.
        /// </summary>
        private bool TryCrearPiezaDesdeEscaneoProduccion(string raw, out EtiquetaIndividualScan pieza, out string error)
        {
            if (TryParseEtiquetaIndividual(raw, out pieza, out error)) return true;

            error = "Escanea la etiqueta completa con estructura valida.\nNo se acepta solo el numero de parte en produccion.";
            return false;
        }

        /// <summary>
        /// CRH and CLH pair with each other. Any other side, including LH and RH, has no complement
        /// and gives "".
        /// </summary>
        private static string ObtenerLadoComplementario(string lado)
        {
            if (string.Equals(lado, "CRH", StringComparison.OrdinalIgnoreCase))
                return "CLH";
            if (string.Equals(lado, "CLH", StringComparison.OrdinalIgnoreCase))
                return "CRH";
            return "";
        }

        /// <summary>
        /// Dedupe key part|lot|serial|side, with both central sides collapsing to "CENTRAL", so a
        /// CRH piece and a CLH piece with the same serial share one key. Returns "" for null.
        /// </summary>
        private static string ConstruirRegistroKey(EtiquetaIndividualScan pieza)
        {
            if (pieza == null) return string.Empty;
            return pieza.EsCentral
                ? $"{pieza.NumeroParte}|{pieza.Lote}|{pieza.SerialIndividual}|CENTRAL"
                : $"{pieza.NumeroParte}|{pieza.Lote}|{pieza.SerialIndividual}|{pieza.Lado}";
        }

        /// <summary>
        /// Lists the CRH serial first whatever the scan order: CLH 0042 scanned before CRH 0041
        /// gives "CRH:0041 CLH:0042".
        /// </summary>
        private static string ConstruirSerialCentralOrdenado(EtiquetaIndividualScan piezaA, EtiquetaIndividualScan piezaB)
        {
            EtiquetaIndividualScan crh = string.Equals(piezaA?.Lado, "CRH", StringComparison.OrdinalIgnoreCase) ? piezaA : piezaB;
            EtiquetaIndividualScan clh = string.Equals(piezaA?.Lado, "CLH", StringComparison.OrdinalIgnoreCase) ? piezaA : piezaB;

            string serialCrh = crh?.SerialIndividual ?? string.Empty;
            string serialClh = clh?.SerialIndividual ?? string.Empty;
            return $"CRH:{serialCrh} CLH:{serialClh}".Trim();
        }

        /// <summary>
        /// Key for a completed pair: part and lot from the first non-null piece plus the ordered
        /// serial text, e.g. "AB12|L7|CRH:0041 CLH:0042|CENTRAL". Because of the ordering, the key
        /// does not depend on which half was scanned first.
        /// </summary>
        private static string ConstruirRegistroKeyCentral(EtiquetaIndividualScan piezaA, EtiquetaIndividualScan piezaB)
        {
            string numeroParte = piezaA?.NumeroParte ?? piezaB?.NumeroParte ?? string.Empty;
            string lote = piezaA?.Lote ?? piezaB?.Lote ?? string.Empty;
            string serialCentralOrdenado = ConstruirSerialCentralOrdenado(piezaA, piezaB);
            return $"{numeroParte}|{lote}|{serialCentralOrdenado}|CENTRAL";
        }

        /// <summary>
        /// One serial read back from a stored serial_individual value, with its side prefix when
        /// the value had one.
        /// </summary>
        private sealed class SerialIndividualGuardado
        {
            public string Lado { get; set; }
            public string Id { get; set; }
        }

        /// <summary>
        /// Splits a stored serial_individual on whitespace, commas and semicolons and strips an
        /// optional "SIDE:" prefix. "CRH:0041 CLH:0042" gives (CRH, 0041) and (CLH, 0042); a bare
        /// "0042" gives side "" and id "0042". A token ending in ':' keeps its colon in the id,
        /// because the prefix is only stripped when text follows it.
        /// </summary>
        private static List<SerialIndividualGuardado> ExtraerSerialesIndividualesGuardados(string serialIndividualGuardado)
        {
            List<SerialIndividualGuardado> seriales = new List<SerialIndividualGuardado>();
            if (string.IsNullOrWhiteSpace(serialIndividualGuardado)) return seriales;

            char[] separadores = new[] { ' ', '\t', '\r', '\n', ',', ';' };
            string[] tokens = serialIndividualGuardado.Split(separadores, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawToken in tokens)
            {
                string token = rawToken.Trim();
                string lado = string.Empty;

                // Formato con lado: "CRH:7216" o "CLH:7218"
                int colonIndex = token.IndexOf(':');
                if (colonIndex >= 0 && colonIndex + 1 < token.Length)
                {
                    lado = token.Substring(0, colonIndex).Trim().ToUpperInvariant();
                    token = token.Substring(colonIndex + 1).Trim();
                }

                if (string.IsNullOrWhiteSpace(token)) continue;
                seriales.Add(new SerialIndividualGuardado { Lado = lado, Id = token });
            }

            return seriales;
        }

        /// <summary>
        /// Decides whether a serial already stored may be used again. That is allowed only when the
        /// new piece is central and the stored copy carries the opposite central side. A new CRH
        /// 0042 against a stored CLH:0042 is allowed; against CRH:0042 or a bare 0042 (empty side)
        /// it is not.
        /// </summary>
        private static bool EsRepeticionCentralPermitida(EtiquetaIndividualScan pieza, string ladoGuardado)
        {
            if (pieza == null || !pieza.EsCentral || string.IsNullOrWhiteSpace(ladoGuardado))
                return false;

            bool ladoGuardadoEsCentral = string.Equals(ladoGuardado, "CRH", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(ladoGuardado, "CLH", StringComparison.OrdinalIgnoreCase);
            if (!ladoGuardadoEsCentral) return false;

            // En central el mismo serial solo se permite guardado en el lado opuesto
            return !string.Equals(ladoGuardado, pieza.Lado, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for the piece's serial in Traspaleos rows with the same part number and lot. The
        /// LIKE '%serial%' filter is broad ("42" also matches "0042"). Each candidate row is
        /// therefore re-split with ExtraerSerialesIndividualesGuardados, and only an exact
        /// case-insensitive id that EsRepeticionCentralPermitida does not excuse counts as a
        /// repeat. Incomplete pieces return false without querying. A query failure returns true
        /// with the error text, so registration stays blocked while the check cannot run.
        /// </summary>
        private bool SerialIndividualYaExisteEnMySql(EtiquetaIndividualScan pieza, out string detalle)
        {
            detalle = string.Empty;

            if (pieza == null ||
                string.IsNullOrWhiteSpace(pieza.NumeroParte) ||
                string.IsNullOrWhiteSpace(pieza.Lote) ||
                string.IsNullOrWhiteSpace(pieza.SerialIndividual))
            {
                return false;
            }

            string serialBuscado = pieza.SerialIndividual.Trim();
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT serial_individual
FROM Traspaleos
WHERE numero_parte = @numero_parte
  AND fechastr = @fechastr
  AND serial_individual IS NOT NULL
  AND TRIM(serial_individual) <> ''
  AND serial_individual LIKE @serial_like;", conn))
                {
                    cmd.CommandTimeout = 10;
                    cmd.Parameters.Add("@numero_parte", MySqlDbType.VarChar).Value = pieza.NumeroParte;
                    cmd.Parameters.Add("@fechastr", MySqlDbType.VarChar).Value = pieza.Lote;
                    cmd.Parameters.Add("@serial_like", MySqlDbType.VarChar).Value = "%" + serialBuscado + "%";

                    conn.Open();
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            string serialIndividualGuardado = Convert.ToString(dr["serial_individual"]) ?? string.Empty;
                            List<SerialIndividualGuardado> serialesGuardados = ExtraerSerialesIndividualesGuardados(serialIndividualGuardado);
                            bool serialYaRegistrado = false;
                            foreach (SerialIndividualGuardado item in serialesGuardados)
                            {
                                if (string.Equals(item.Id.Trim(), serialBuscado, StringComparison.OrdinalIgnoreCase)
                                    && !EsRepeticionCentralPermitida(pieza, item.Lado))
                                {
                                    serialYaRegistrado = true;
                                    break;
                                }
                            }

                            if (serialYaRegistrado)
                            {
                                detalle = $"Serial {serialBuscado} ya existe para {pieza.NumeroParte}/{pieza.Lote}\nGuardado: {serialIndividualGuardado}";
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                detalle = $"No se pudo validar repetidos en MySQL:\n{ex.Message}";
                return true;
            }
        }

        /// <summary>
        /// Shows the reason for four seconds whenever the lookup reports a match or an error.
        /// </summary>
        private bool BloquearSiSerialExisteEnMySql(EtiquetaIndividualScan pieza)
        {
            if (!SerialIndividualYaExisteEnMySql(pieza, out string detalle)) return false;
            MostrarMensajeTemporal(detalle, 4);
            return true;
        }

        /// <summary>
        /// Drops the half-scanned pair and the pending insert values, so the next central label
        /// starts a new pair.
        /// </summary>
        private void CancelarCentralPendiente()
        {
            _piezaCentralPendiente = null;
            _piezaEscaneadaActual = null;
            _serialIndividualRegistroActual = string.Empty;
            _registroKeyActual = string.Empty;
        }

        /// <summary>
        /// Shows an instruction both in the large lblAvisoModelo banner and as a toast.
        /// OcultarInstruccionEscaneo hides the banner again, but only in production mode.
        /// </summary>
        private void MostrarInstruccionEscaneo(string texto, Color color)
        {
            lblAvisoModelo.Text = texto;
            lblAvisoModelo.ForeColor = color;
            lblAvisoModelo.Visible = true;
            lblAvisoModelo.BringToFront();
            MostrarMensajeTemporal(texto, 3);
        }

        private void OcultarInstruccionEscaneo()
        {
            if (_estadoActual == EstadoScaneo.ProductionMode)
            {
                lblAvisoModelo.Visible = false;
            }
        }

        /// <summary>
        /// Applies the repeat and pairing rules to a validated piece and hands it to
        /// RegistrarTraspaleoAsync. The order is: MySQL check of this piece (a hit also cancels a
        /// pending pair), then the in-memory key check. LH and RH pieces register at once unless a
        /// pair is open, and a first CRH or CLH piece is parked in _piezaCentralPendiente. The
        /// second central piece must be the complement side with the same lot and the current
        /// model. Both halves are then rechecked and the pair registers as one row.
        /// </summary>
        private async Task ProcesarEtiquetaIndividualAsync(EtiquetaIndividualScan pieza)
        {
            // When this piece is already registered, any open pair is cancelled, so the operator
            // restarts the pair from scratch.
            if (BloquearSiSerialExisteEnMySql(pieza))
            {
                if (_piezaCentralPendiente != null)
                {
                    CancelarCentralPendiente();
                    OcultarInstruccionEscaneo();
                }
                return;
            }

            string registroKeyEscaneado = ConstruirRegistroKey(pieza);
            if (_piezasRegistradasCajaActual.Contains(registroKeyEscaneado))
            {
                MostrarMensajeTemporal($"Etiqueta repetida\nSerial {pieza.SerialIndividual}", 4);
                return;
            }

            // An open pair blocks single-side labels, so the two halves of a central are never
            // separated by another piece.
            if (_piezaCentralPendiente != null && !pieza.EsCentral)
            {
                string esperado = ObtenerLadoComplementario(_piezaCentralPendiente.Lado);
                MostrarInstruccionEscaneo($"Falta {esperado}\nPrimero completa el central pendiente.", Color.Yellow);
                return;
            }

            if (!pieza.EsCentral)
            {
                _piezaEscaneadaActual = pieza;
                _serialIndividualRegistroActual = pieza.SerialIndividual ?? string.Empty;
                _registroKeyActual = registroKeyEscaneado;
                _piezaCentralPendiente = null;
                await RegistrarTraspaleoAsync();
                OcultarInstruccionEscaneo();
                return;
            }

            if (_piezaCentralPendiente == null)
            {
                _piezaCentralPendiente = pieza;
                string siguiente = ObtenerLadoComplementario(pieza.Lado);
                MostrarInstruccionEscaneo($"{pieza.Lado} leido\nEscanea {siguiente}", Color.Yellow);
                return;
            }

            string ladoEsperado = ObtenerLadoComplementario(_piezaCentralPendiente.Lado);
            // A wrong side, lot or model leaves the pending piece in place, so the operator can
            // still scan the correct complement.
            if (!string.Equals(pieza.Lado, ladoEsperado, StringComparison.OrdinalIgnoreCase))
            {
                MostrarInstruccionEscaneo($"Lado incorrecto\nEsperado: {ladoEsperado}\nEscaneado: {pieza.Lado}", Color.Yellow);
                return;
            }

            if (!string.Equals(pieza.Lote, _piezaCentralPendiente.Lote, StringComparison.OrdinalIgnoreCase))
            {
                MostrarInstruccionEscaneo($"Lote incorrecto\nEsperado: {_piezaCentralPendiente.Lote}\nEscaneado: {pieza.Lote}", Color.Yellow);
                return;
            }

            if (!CoincideNumeroParte(pieza.NumeroParte, _piezaCentralPendiente.NumeroParte) ||
                !CoincideNumeroParte(pieza.NumeroParte, _numeroParteActual))
            {
                MostrarInstruccionEscaneo($"No corresponde al modelo actual\nEsperado: {_numeroParteActual}\nEscaneado: {pieza.NumeroParte}", Color.Yellow);
                return;
            }

            EtiquetaIndividualScan piezaCentralPendiente = _piezaCentralPendiente;
            // Both halves are checked again against MySQL just before the insert, and a hit on
            // either cancels the whole pair.
            if (BloquearSiSerialExisteEnMySql(piezaCentralPendiente) || BloquearSiSerialExisteEnMySql(pieza))
            {
                CancelarCentralPendiente();
                OcultarInstruccionEscaneo();
                return;
            }

            string serialCentralOrdenado = ConstruirSerialCentralOrdenado(piezaCentralPendiente, pieza);
            string registroKeyCentral = ConstruirRegistroKeyCentral(piezaCentralPendiente, pieza);
            // The combined key catches the same pair scanned again within the current window, in
            // either order.
            if (_piezasRegistradasCajaActual.Contains(registroKeyCentral))
            {
                CancelarCentralPendiente();
                MostrarMensajeTemporal($"Etiqueta repetida\nSerial {serialCentralOrdenado}", 4);
                OcultarInstruccionEscaneo();
                return;
            }

            _piezaEscaneadaActual = pieza;
            _serialIndividualRegistroActual = serialCentralOrdenado;
            _registroKeyActual = registroKeyCentral;
            _piezaCentralPendiente = null;
            await RegistrarTraspaleoAsync();
            OcultarInstruccionEscaneo();    
        }

        /// <summary>
        /// Accepts the part number only if it is among the station's models, reloading them first
        /// when the dictionary is empty. On success it records the model and description, shows the
        /// banner and the QR, then clicks btnIniciar so the SAP data loads at once. An unknown
        /// number leaves the state unchanged and puts focus back on txtModelo.
        /// </summary>
        private void BuscarModeloPorNumParte(string numpart)
        {
            try
            {
                string numeroParteNormalizado = NormalizarNumeroParte(numpart);
                if (_modelosEstacion.Count == 0)
                    CargarModelosEstacionDesdeSQLite();

                if (!_modelosEstacion.TryGetValue(numeroParteNormalizado, out ModeloPermitido modeloEstacion))
                {
                    MostrarMensajeTemporal($"Numero de parte no cargado en esta estacion:\n{numeroParteNormalizado}", 4);
                    txtModelo.Focus();
                    txtModelo.Select();
                    return;
                }

                _numeroParteActual = modeloEstacion.Modelo;
                _descripcionActual = modeloEstacion.Descripcion;
                ActualizarModeloCorriendo(_numeroParteActual, _descripcionActual);
                MostrarQrNumeroParte(_numeroParteActual);
                MostrarMensajeTemporal($"Modelo cargado: {_numeroParteActual}", 2);
                // Runs btnIniciar_Click synchronously. If SAP validation fails there, the model
                // stays loaded but the state stays EsperandoNumParte.
                btnIniciar.PerformClick();
            }
            catch (Exception ex)
            {
                MostrarMensajeTemporal($"Error validando modelo local: {ex.Message}", 4);
            }
        }

        /// <summary>
        /// Converts a database value to a positive int, returning fallback for null, DBNull, zero
        /// and negatives. Numeric values go through Convert.ToInt32; text that fails that is parsed
        /// as a double and rounded, so "23.6" → 24, while "0.4" → 0, which returns the fallback.
        /// </summary>
        private static int ToPositiveInt(object value, int fallback = 0)
        {
            if (value == null || value == DBNull.Value) return fallback;
            try
            {
                int intValue = Convert.ToInt32(value);
                return intValue > 0 ? intValue : fallback;
            }
            catch
            {
                if (!double.TryParse(value.ToString(), out double dbl)) return fallback;
                int rounded = Convert.ToInt32(Math.Round(dbl));
                return rounded > 0 ? rounded : fallback;
            }
        }

        /// <summary>
        /// Starts a run for _numeroParteActual. From the first SAP row it takes the primary SNP for
        /// the China grid, the alternate SNP for the Mexico grid, pallet units, release quantity
        /// and RAN, and it refuses to start on any missing or zero value. cajasporrelease is
        /// release / alternate SNP (1000 / 24 = 41). The newest Traspaleos row of the RAN gives the
        /// box sequence and piece count, so a half-filled box resumes. It then caches the QR
        /// prefix, sizes both grids, loads defect buttons when inspection is on, and enters
        /// ProductionMode.
        /// </summary>
        private void btnIniciar_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_numeroParteActual))
            {
                MostrarMensajeTemporal("⚠️ Primero escanea un número de parte válido", 2);
                return;
            }
            // A zone popup left open from an earlier run is closed before starting.
            if (formZona != null)
            {
                formZona.Close();
                formZona = null;
            }


            // 1) Obtener datos SAP
            string numpart = _numeroParteActual;
            int snpChina = 0;
            int snpMexico = 0;

            int snpMexicoAlterno = 0;

            string proceso = "";
            string ran = "";
            int lastSeqFromDb = 0;
            int cantidadFromDb = 0;

            // Connection local usada solo para leer último RAN
            using (MySqlConnection conn = Conexion.ObtenerConexion())
            {
                // The RAN query below runs on this connection; the SAP lookup is not given it.
                conn.Open();
                DataTable dtResult = WorkS.ObtenerDatosPorNumeroParte(numpart, 0, 0, "", true); 
                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    proceso = Convert.ToString(dtResult.Rows[0]["Descripcion"]);
                    ran = Convert.ToString(dtResult.Rows[0]["RAN"]);
                    int snpPrimario = ToPositiveInt(dtResult.Rows[0]["SNP"], 0);
                    int snpAlterno = dtResult.Columns.Contains("SNP ALTER")
                        ? ToPositiveInt(dtResult.Rows[0]["SNP ALTER"], 0)
                        : 0;

                    // Mantener reglas: China usa SNP primario, Mexico usa SNP alterno.
                    snpChina = snpPrimario;
                    snpMexico = snpAlterno;
                    if (snpChina <= 0)
                    {
                        MostrarMensajeTemporal("El SNP primario de caja China no esta configurado en SAP.", 2);
                        return;
                    }
                    if (snpMexico <= 0)
                    {
                        MostrarMensajeTemporal("El SNP alterno no esta configurado en SAP.", 2);
                        return;
                    }
                    // A missing or non-positive UnidPorPallet becomes 0, and that is what gets
                    // inserted as snppallet.
                    snpPallet = ToPositiveInt(dtResult.Rows[0]["UnidPorPallet"], 0);
                    snpMexicoAlterno = snpMexico;
                    int releaseQty = ToPositiveInt(dtResult.Rows[0]["QuantityRealese"], 0);
                    if (releaseQty <= 0)
                    {
                        MostrarMensajeTemporal("Release invalido para este numero de parte.", 2);
                        return;
                    }
                    cajasporrelease = releaseQty / snpMexico;
                    // Guards against a release smaller than one Mexico box, where the integer
                    // division gives 0.
                    if (cajasporrelease <= 0)
                    {
                        MostrarMensajeTemporal("SNP alterno mayor al release; no se puede iniciar.", 2);
                        return;
                    }
                    // Ends the start without any message when SAP has no RAN for the part.
                    if (string.IsNullOrWhiteSpace(ran)) return;

                    // Secuencia (últimos 3 del serial) y cantidad del último registro del RAN
                    string sqlRan = @"
            SELECT RIGHT(serial_number, 3) AS seq,
COALESCE(cantidad, 0)                     AS cantidad
            FROM Traspaleos
            WHERE ran = @ran
            ORDER BY id DESC
            LIMIT 1;";
                    // RIGHT(serial_number, 3) reads back the three-digit sequence that
                    // RegistrarTraspaleoAsync writes at the end of each box serial, taken from the
                    // newest row of this RAN.
                    using (var cmdRan = new MySqlCommand(sqlRan, conn))
                    {
                        cmdRan.Parameters.AddWithValue("@ran", ran);
                        using (var rd = cmdRan.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (rd.Read())
                            {
                                lastSeqFromDb = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0));
                                cantidadFromDb = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1));
                            }
                        }
                    }


                    // Si ya completamos las cajas necesarias, no iniciamos
                    if (lastSeqFromDb >= cajasporrelease)
                    {
                        MostrarMensajeTemporal("YA SE LLENO EL PALLET, DE ESE REALEASE", 2);
                        reiniciar();
                        return;
                    }
                    Console.WriteLine(" CANTIDAD " + cantidadFromDb.ToString() + " SNP ALTERNO SAP " + snpMexico.ToString() + " SNP CHINA SAP " + snpChina.ToString());

                    // A stored count at or above the alternate SNP means the last box was full, so
                    // it is treated as empty: with SNP 24, a last cantidad of 24 becomes 0.
                    if (cantidadFromDb >= snpMexico)
                    {
                        cantidadFromDb = 0;
                    }
                    _numeroParteActual = numpart;
                    _descripcionActual = proceso;

                    Console.WriteLine(" DESPUES DE CANTIDAD " + cantidadFromDb.ToString());

                    // A partial last box keeps its sequence (last seq 5 with 10 pieces → lastSeq
                    // 5, resuming at cell 10). Otherwise the run starts the next box (5 → 6).
                    if (cantidadFromDb != 0 && cantidadFromDb > 0)
                    {
                        lastSeq = lastSeqFromDb;
                        Console.WriteLine("ENTRO AL ELSE LASTE SEQ  : [" + lastSeq.ToString());
                    }
                    else
                    {
                        lastSeq = lastSeqFromDb + 1;
                        Console.WriteLine("ENTRO AL IF LASTE SEQ  : [" + lastSeq.ToString());
                    }

                    // Lo mostramos en la UI
                    boxcaja.Text = "|Cantidad de Cajas Del RAN:\r\n "
                                 + lastSeq.ToString() + "/" + cajasporrelease.ToString();

                    // Guardamos en Program
                    Program.descripcion = proceso;
                    Program.modelo = numpart;
                    // Program.snp holds the alternate SNP, which PrepareModeloCache reads just
                    // below.
                    Program.snp = snpMexico;
                    _ranActual = ran;

                    labelMuestraRAN.Text = $"|RAN: {_ranActual}";
                    ActualizarModeloCorriendo(numpart, proceso);
                }
                else
                {
                    MostrarMensajeTemporal("⚠️ No se encontraron datos en SAP para este número de parte.", 2);
                    return;
                }
            }
            PrepareModeloCache();

            // 2) Calcular Filas y Columnas SNP
            CalcularFilasColumnas(snpChina, out FilasChina, out ColumnasChina);
            CalcularFilasColumnas(snpMexicoAlterno, out FilasMexico, out ColumnasMexico);
            CalcularFilasColumnas(snpMexicoAlterno, out Filas, out Columnas);

            //defectos
            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
            {
                // Defect tools are set up only for inspection stations. Elsewhere defectoManager
                // stays null and cargar is not called.
                defectoManager = new DefectoManager();
                cargar();
            }

            //avance
            celdaActualChina = FilasChina * ColumnasChina;

            // The China box always starts full. The Mexico box resumes at the stored count only
            // when 0 < count < alternate SNP; otherwise it starts empty.
            int serialCajaMexicoMaxima = FilasMexico * ColumnasMexico;
            if (cantidadFromDb > 0 && cantidadFromDb < snpMexicoAlterno)
            {
                celdaActualMexico = cantidadFromDb;
                conteoActual = cantidadFromDb;
            }
            else
            {
                celdaActualMexico = 0;
                conteoActual = 0;
            }
            if (celdaActualMexico >= serialCajaMexicoMaxima)
            {
                celdaActualMexico = 0;
                conteoActual = 0;
            }




            panelCajaMexico.Visible = true;
            panelCajaChina.Visible = true;
            panelDefectos.Visible = true;// ← Ahora SÍ se muestra aquí
            label4.Visible = true;
            panelCajaMexico.Invalidate();
            panelCajaChina.Invalidate();

            // Ocultar aviso
            lblAvisoModelo.Visible = false;
            btnIniciar.Enabled = false;

            label2.Visible = true;
            label3.Visible = true;
            MostrarPanelModelosEstacion(false);
            LimpiarQrNumeroParte();
            // Cambiar estado
            _estadoActual = EstadoScaneo.ProductionMode;
            // Production begins without a China box scan, so the China serial and lot are blank
            // and the in-memory repeat set starts empty.
            _boxChinaSN = "";
            _boxChinaLote = "";
            _piezaCentralPendiente = null;
            _piezaEscaneadaActual = null;
            _piezasRegistradasCajaActual.Clear();
            Console.WriteLine($"\n[🔄] EsperandoNumParte → ProductionMode");
            MostrarMensajeTemporal("Escanea la etiqueta completa para registrar pieza.", 3);
            debeDibujar = true;
            panelCajaMexico.Invalidate();
        }

        /// <summary>
        /// Summarizes the defects recorded since the last successful save. Non-OK names are counted
        /// case-insensitively ("Golpe", "golpe", "Raya" → Golpe 2, Raya 1, NG 3), and OK records go
        /// to Program.oktotal. ConsultaReporte.AltaRegistroDefecto runs on a worker thread with
        /// today's date and time. Only a successful save clears the chart, list and counters, so a
        /// failed save carries its records into the next box's summary.
        /// </summary>
        private async Task GuardarDefectosEnBaseAsync()
        {
            // Diccionario para contar defectos
            Dictionary<string, int> contadorDefectos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // The totals are rebuilt from the full list on each call rather than added to.
            Program.oktotal = 0;
            Program.ngtotal = 0;

            // Recorrer todos los registros de defectos acumulados
            foreach (var registro in registrosDefectos)
            {
                Console.WriteLine(registro.Defecto);
                if (!string.Equals(registro.Defecto, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    if (!contadorDefectos.ContainsKey(registro.Defecto))
                        contadorDefectos[registro.Defecto] = 0;

                    contadorDefectos[registro.Defecto]++;
                    Program.ngtotal++;
                }
                else
                {
                    Program.oktotal++;
                }
            }

            // Variables necesarias para el registro
            string modinser = Program.modelo;
            string fechaFormateada = DateTime.Now.ToString("yyyy-MM-dd");
            string horaFormato = DateTime.Now.ToString("HH:mm:ss");

            // Llamar a función que guarda en esquema de reporte según línea
            bool exito = false;
            await Task.Run(() =>
            {
                exito = ConsultaReporte.AltaRegistroDefecto(modinser, fechaFormateada, horaFormato, contadorDefectos, null, null);
            });

            if (exito)
            {
                // Limpiar gráfico, solo si hubo éxito al guardar
                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    defectoManager.LimpiarChart(chart1);
                }

                // Limpia la lista de registros acumulados 
                registrosDefectos.Clear();

                // Reiniciar conteo y etiqueta visual
                def = 0;
                label6.Text = "0";
                label5.Text = "|Contador: 0";
            }
        }

        /// <summary>
        /// Loads defect names, using GetDefectos when Program.inspeccion is "SI" and the assembly
        /// variant otherwise, and renders one button per defect into panelDefectos through
        /// DefectosLoader. A null table is replaced with an empty one that has a NombreDefecto
        /// column, so rendering still runs. Each button click calls NextRealtime, and exceptions
        /// from it are swallowed.
        /// </summary>
        private async void cargar()
        {
            // 1) Obtener la tabla de defectos
            DataTable dtDefectos = (Program.inspeccion ?? "").Equals("SI", StringComparison.OrdinalIgnoreCase)
                ? ConsultaModelo.GetDefectos()
                : ConsultaModelo.GetDefectosensa("");

            if (dtDefectos == null)
            {
                dtDefectos = new DataTable();
                dtDefectos.Columns.Add("NombreDefecto", typeof(string));
            }

            // Mostrar la gráfica de defectos en la UI
            chart1.Visible = true;

            // 2) Configurar la clase de botones dinámicos
            DefectosConfig cfg = new DefectosConfig
            {
                // Recibo el panel flotante
                PanelDefectos = panelDefectos,
                Numimg = Numimg,
                TxtCodigo = null,           // no la usamos
                MapaDefectos = mapaDefectos,
                FormZona = formZona,
                MostrarSeleccionZona = MostrarSeleccionZona,
                InsertOnClick = false,

                DefectosTable = dtDefectos,

                // Acción al hacer clic en un defecto
                OnDefectoSeleccionado = async (nombreDefecto) =>
                {
                    try
                    {
                        Console.WriteLine("DEFECTO: " + nombreDefecto);
                        NextRealtime(nombreDefecto);
                    }
                    catch (Exception)
                    {
                    }
                }
            };

            // 3) Renderizar los botones de defectos

            DefectosLoader.Render(cfg);



        }

        /// <summary>
        /// Appends one defect record stamped with today's date and minute, raises the NG count
        /// shown in label5, and redraws the whole chart from registrosDefectos. Blank names are
        /// ignored. It relies on defectoManager, which btnIniciar_Click creates before calling
        /// cargar.
        /// </summary>
        private void NextRealtime(string defectoNombre)
        {
            if (string.IsNullOrWhiteSpace(defectoNombre)) return;
            string formattedDate = DateTime.Now.ToString("yyyy-MM-dd");
            string formattedTime = DateTime.Now.ToString("HH:mm");

            def++;

            var nuevoRegistro = new RegistroDefecto
            {
                Id = def,
                NumSerie = Program.descripcion,
                Fecha = formattedDate,
                Hora = formattedTime,
                Defecto = defectoNombre,
                LineaPintura = "Linea 2"
            };

            registrosDefectos.Add(nuevoRegistro);
            label5.Text = "|Contador NG: " + def.ToString();
            lastRegisterTime = DateTime.Now;

            defectoManager.GraficarDefectos(chart1, registrosDefectos.Select(x => (object)x).ToList(), label6, null, null, null, null);

        }


        /// Calcula filas/columnas para que filas*columnas = SNP
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            // Finds the most square factor pair with rows ≤ columns by trying each divisor up to
            // √snp: 24 → 4×6, 36 → 6×6, and a prime such as 7 → 1×7. An snp of 0 leaves 1×0, so
            // the grid draws no cells.
            filas = 1;
            columnas = snp;
            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
                if (snp % i == 0)
                {
                    int menor = i;
                    int mayor = snp / i;
                    if (mayor >= menor)
                    {
                        filas = menor;
                        columnas = mayor;
                    }
                }
            }
        }

        #endregion
        #region Paint

        /// <summary>
        /// Forwards the China grid shape and counter to DibujarCaja with the flag that turns on the
        /// fade blend.
        /// </summary>
        private void panelCajaChina_Paint(object sender, PaintEventArgs e)
        {

            // 1) Dibujar la caja en panelChina, usando filas/columnas de SNP chino y la "celda actual = celdaChina"
            DibujarCaja(e.Graphics, FilasChina, ColumnasChina, celdaActualChina, panelCajaChina, true);
        }

        private void panelCajaMexico_Paint(object sender, PaintEventArgs e)
        {
            DibujarCaja(e.Graphics, FilasMexico, ColumnasMexico, celdaActualMexico, panelCajaMexico, false);
        }

        // Lanza la animación de celda completada sobre la celda MÉXICO indicada
        private void StartMexicoCellAnimation(int celdaIndex)
        {
            // Restarting the timer resets its tick phase, so a new completion always gets the full
            // 12 steps even if the previous highlight was still running.
            _celdaMexicoAnim = celdaIndex;
            _animCeldaStep = 12;
            _animAngle = 0f;
            _animCeldaTimer.Stop();
            _animCeldaTimer.Start();
            panelCajaMexico.Invalidate();
        }

        // Interpolación lineal entre dos colores ARGB
        private static Color LerpColor(Color a, Color b, float t)
        {
            // t is clamped to [0, 1] and each channel moves linearly; 255 → 160 at t = 0.5 gives
            // 255 + (int)(-47.5) = 208.
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            int A = a.A + (int)((b.A - a.A) * t);
            int R = a.R + (int)((b.R - a.R) * t);
            int G = a.G + (int)((b.G - a.G) * t);
            int B = a.B + (int)((b.B - a.B) * t);
            // Clamp defensivo contra valores fuera de [0,255]
            A = Math.Max(0, Math.Min(255, A));
            R = Math.Max(0, Math.Min(255, R));
            G = Math.Max(0, Math.Min(255, G));
            B = Math.Max(0, Math.Min(255, B));
            return Color.FromArgb(A, R, G, B);
        }

        // Limita un canal de color a [0,255]
        private static int ClampCanal(int val)
        {
            return val < 0 ? 0 : val > 255 ? 255 : val;
        }

        // Interpola un canal de color y lo limita a [0,255]
        private static int LerpCanal(int desde, int hasta, float t)
        {
            return ClampCanal((int)(desde + (hasta - desde) * t));
        }

        /// <summary>
        /// Paints a filas × columnas grid across the whole panel, numbering cells 1..n row by row.
        /// Cells whose index is below celdaActual are filled with the box colour and the rest are
        /// pale. In the China grid, the cell at fadingCellChina blends from filled to empty by
        /// fadeStepChina / 10. In the Mexico grid, filled cells also get a check mark and a rotated
        /// stamp. The cell at _celdaMexicoAnim gets a gradient border and a translucent halo whose
        /// colour goes orange → deeper orange → red-orange as _animCeldaStep counts down.
        /// </summary>
        private void DibujarCaja(Graphics g, int filas, int columnas, int celdaActual, Panel panel, bool esChina)
        {

            // Cleared to the panel colour because the whole grid is redrawn on every invalidate.
            g.Clear(panel.BackColor);

            // Habilita DoubleBuffered en el panel (para reducir parpadeo)
            typeof(Panel).InvokeMember("DoubleBuffered",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty,
                null, panel, new object[] { true });

            // Espaciamos un poco cada celda (5px de margen)
            float anchoCelda = panel.Width / (float)columnas;
            // The panel is split evenly and each rectangle is inset 5 px on every side, so an
            // 877-px panel with 6 columns gives cells about 146 px wide, drawn 136 px wide.
            float altoCelda = panel.Height / (float)filas;

            for (int fila = 0; fila < filas; fila++)
            {
                for (int col = 0; col < columnas; col++)
                {
                    float rectX = col * anchoCelda;
                    float rectY = fila * altoCelda;
                    // Row-major index: row 1, column 2 of a 6-column grid is index 8, shown as 9.
                    int index = fila * columnas + col;

                    // Area con margen
                    RectangleF rect = new RectangleF(rectX + 5, rectY + 5, anchoCelda - 10, altoCelda - 10);

                    // Colores base
                    Color colorContenido = Color.FromArgb(255, 222, 184, 135); // tono caja
                    Color colorVacio = Color.FromArgb(160, 200, 200, 200);

                    // --- COLORES ---
                    Color colorActual;
                    bool fueEscaneado = index < celdaActual;

                    if (esChina)
                    {
                        // Only the one fading cell uses the blend, with t going from 0 to 1 over
                        // FadeStepsChina ticks.
                        if (index == fadingCellChina && fadeStepChina >= 0 && fadeStepChina <= FadeStepsChina)
                        {
                            float t = fadeStepChina / (float)FadeStepsChina;
                            colorActual = LerpColor(colorContenido, colorVacio, t);
                        }
                        else
                        {
                            colorActual = fueEscaneado ? colorContenido : colorVacio;
                        }
                    }
                    else
                    {
                        colorActual = fueEscaneado ? colorContenido : colorVacio;
                    }

                    // Dibujar la celda
                    using (SolidBrush brush = new SolidBrush(colorActual))
                    {
                        g.FillRectangle(brush, rect);
                    }

                    // Dibujar borde
                    using (Pen pen = new Pen(Color.SaddleBrown, 2))
                    {
                        g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                    }

                    // Dibujar número en el centro
                    int numCaja = (index) + 1;
                    // Font size is a quarter of the cell's smaller side, so the numbers scale with
                    // the grid.
                    using (Font fnt = new Font("Arial", Math.Min(anchoCelda, altoCelda) / 4f, FontStyle.Bold))
                    using (Brush whiteBrush = new SolidBrush(Color.Black))
                    {
                        SizeF size = g.MeasureString(numCaja.ToString(), fnt);
                        float textX = rect.X + (rect.Width - size.Width) / 2;
                        float textY = rect.Y + (rect.Height - size.Height) / 2;
                        g.DrawString(numCaja.ToString(), fnt, whiteBrush, textX, textY);

                        // Dibujo de un check y un tache por cada modelo
                        if (!esChina && index < celdaActual)
                        {
                            using (Font chkFont = new Font("Arial", Math.Min(anchoCelda, altoCelda) * 0.3f, FontStyle.Bold))
                            using (Brush chkBrush = new SolidBrush(Color.DarkGreen))
                            {
                                float checkX = rect.X + 5;
                                float checkY = rect.Y + 5;
                                g.DrawString("✔", chkFont, chkBrush, checkX, checkY);
                            }

                            // The stamp sits in the bottom-right corner and is half the cell's
                            // smaller side. The transform rotates it -20° about its own centre,
                            // and g.Restore undoes that before the next cell.
                            float tacheSize = Math.Min(rect.Width, rect.Height) * 0.5f;
                            float tacheX = rect.Right - tacheSize - 5;
                            float tacheY = rect.Bottom - tacheSize - 5;

                            GraphicsState estadoGrafico = g.Save();
                            g.TranslateTransform(tacheX + tacheSize / 2f, tacheY + tacheSize / 2f);
                            g.RotateTransform(-20f);
                            g.TranslateTransform(-(tacheX + tacheSize / 2f), -(tacheY + tacheSize / 2f));

                            using (Pen tPen = new Pen(Color.DarkRed, 3))
                            {
                                g.DrawEllipse(tPen, tacheX, tacheY, tacheSize, tacheSize);
                            }
                            using (Font tFont = new Font("Arial", tacheSize / 6f, FontStyle.Bold))
                            using (Brush tBr = new SolidBrush(Color.DarkRed))
                            {
                                string tText = "ദ്ദി(•ᴗ•)"; //tache🚫
                                SizeF tSize = g.MeasureString(tText, tFont);
                                float txtX = tacheX + (tacheSize - tSize.Width) / 2f;
                                float txtY = tacheY + (tacheSize - tSize.Height) / 2f;
                                g.DrawString(tText, tFont, tBr, txtX, txtY);
                            }

                            g.Restore(estadoGrafico);
                        }


                        // Animación al completar celda MÉXICO: naranja→rojo-naranja + halo rotatorio
                        if (!esChina && index == _celdaMexicoAnim && _animCeldaStep > 0)
                        {
                            Color COrange = Color.FromArgb(230, 255, 165, 0);
                            Color COrang2 = Color.FromArgb(230, 255, 140, 0);
                            Color CRed = Color.FromArgb(230, 255, 69, 0);
                            // prog goes from 0 to 1 as the step counts down from 12 to 0. The
                            // first half blends COrange → COrang2 and the second COrang2 → CRed;
                            // for example, step 3 → prog 0.75 → second segment at t 0.5.
                            float prog = (12 - _animCeldaStep) / 12f;
                            Color fromA, toA; float segT;
                            if (prog < 0.5f) { fromA = COrange; toA = COrang2; segT = prog * 2f; }
                            else { fromA = COrang2; toA = CRed; segT = (prog - 0.5f) * 2f; }
                            Color animColor = Color.FromArgb(
                                LerpCanal(fromA.A, toA.A, segT),
                                LerpCanal(fromA.R, toA.R, segT),
                                LerpCanal(fromA.G, toA.G, segT),
                                LerpCanal(fromA.B, toA.B, segT));
                            // The gradient angle advances 20° per tick, which makes the border
                            // appear to rotate.
                            using (var animBrush = new LinearGradientBrush(rect, animColor, Color.White, _animAngle))
                            using (var animPen = new Pen(animBrush, 5)) { animPen.LineJoin = LineJoin.Round; g.DrawRectangle(animPen, rect.X, rect.Y, rect.Width, rect.Height); }
                            RectangleF hl = RectangleF.Inflate(rect, 3, 3);
                            using (var hlBrush = new SolidBrush(Color.FromArgb(60, animColor)))
                            using (var hlPath = new GraphicsPath()) { hlPath.AddRectangle(hl); g.FillPath(hlBrush, hlPath); }
                        }

                    }
                }
            }
        }


        /// <summary>
        /// Same countdown as Timer_Tick, but it also repaints the Mexico panel on each tick so the
        /// flag change shows on screen.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                panelCajaMexico.Invalidate();
            }
            else
            {
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                panelCajaMexico.Invalidate();
            }
        }
        #endregion

        /// <summary>
        /// Resetting a loaded run needs a supervisor payroll number through ModeloCambio, which
        /// reports approval by setting Program.cambio to "SI". With no model loaded the button does
        /// nothing.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_numeroParteActual))
            {
                ModeloCambio cambio = new ModeloCambio("Numero de Nomina de supervisor para reiniciar", 0);
                cambio.ShowDialog();
                if (Program.cambio == "SI")
                {
                    reiniciar();
                }
            }
        }

        /// <summary>
        /// Clears Program's operator and model globals and closes the form. While a run is active
        /// (btnIniciar disabled) it first requires supervisor approval through ModeloCambio; when
        /// idle it closes directly. Database and other errors raised along the way are shown in a
        /// message box rather than thrown.
        /// </summary>
        private void ResetearPrograma()
        {
            try
            {
                //protección si ya se imprimio, por eso valida
                if (!btnIniciar.Enabled)
                {
                    ModeloCambio cambio = new ModeloCambio("Numero de Nomina de supervisor para cerrar", 0);
                    cambio.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }

                        Program.nombre = "";
                        Program.modelo = "";
                        Program.nomina = "";
                        Program.snp = 0;
                        Program.cambio = "";
                        lblAvisoModelo.Visible = true;
                        btnIniciar.Enabled = true;

                        System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();
                        foreach (System.Diagnostics.Process p in procs)
                        {
                            p.Close();
                        }
                        this.Close();
                    }
                }
                if (btnIniciar.Enabled)
                {
                    // Si no se imprime nada permite cerrar
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }

                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    Program.snp = 0;
                    btnIniciar.Enabled = true;
                    lblAvisoModelo.Visible = true;
                    System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process p in procs)
                    {
                        p.Close();
                    }
                    this.Close();

                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                MessageBox.Show($"Hubo un problema al conectar con la base de datos para la nomina. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: {ex.Message}", "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error inesperado:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Form-level keys, seen first because of KeyPreview. Alt+P toggles the scan rhythm. F5
        /// calls RegistrarTraspaleoAsync during a run, and that call only goes ahead if a piece is
        /// still held in _piezaEscaneadaActual.
        /// </summary>
        private async void MenuOperadorPassTrue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt && e.KeyCode == Keys.P)
            {
                e.SuppressKeyPress = true;
                ToggleRitmoEscaneo();
                return;
            }

            if (e.KeyCode == Keys.F5)
            {
                e.SuppressKeyPress = true;
                if (!btnIniciar.Enabled)
                    await RegistrarTraspaleoAsync();
            }
        }

        /// <summary>
        /// Returns the screen to the part-number state. It clears run counters, box serial and
        /// sequence, RAN, model, pending pieces and Program's model globals. It also closes the
        /// zone popup, clears the chart, hides the production panels, shows the station models
        /// again and re-enables btnIniciar.
        /// </summary>
        private void reiniciar()
        {
            //Cambiar estado
            _estadoActual = EstadoScaneo.EsperandoNumParte;
            Console.WriteLine($"\n[🔄 REINICIO] Volver a EsperandoNumParte\n");
            celdaActual = 0;
            celdaParpadeante = -1;
            hora = "";
            currentBoxSerial = null;
            currentBoxRan = null;
            snpPallet = 0;
            lastSeq = 0;
            cajasporrelease = 0;
            boxcaja.Text = "|Cantidad de Cajas Del RAN:";
            id = "";
            fecha = "";
            Program.modelo = "";
            Program.snp = 0;
            Program.cambio = "";
            _imprimiendo = false;
            totalTraspaleos = 0;

            lblAvisoModelo.Visible = true;
            lblContador.Text = "|Contador: 0";
            labelMuestraRAN.Text = $"|RAN: 0";

            conteoActual = 0;
            celdaActualMexico = 0;
            _numeroParteActual = "";
            _descripcionActual = "";
            _ranActual = "";
            _boxChinaSN = "";
            _boxChinaLote = "";
            _piezaEscaneadaActual = null;
            _piezaCentralPendiente = null;
            _serialIndividualRegistroActual = string.Empty;
            _registroKeyActual = string.Empty;
            _piezasRegistradasCajaActual.Clear();
            LimpiarQrNumeroParte();
            ActualizarIndicadorRitmo();
            ActualizarModeloCorriendo("", "");
            MostrarPanelModelosEstacion(true);
            lblAvisoModelo.Text = "☝\r\nESCANEA EL MODELO\r\nPARA PODER INICIAR";
            lblAvisoModelo.ForeColor = Color.White;

            if (formZona != null)
            {
                formZona.Close();
                formZona = null;
            }

            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
            {
                defectoManager?.LimpiarChart(chart1);
            }
            panelCajaChina.Visible = false;
            panelDefectos.Visible = false;
            label4.Visible = false;
            panelCajaMexico.Visible = false;

            label2.Visible = false;
            label3.Visible = false;
            lblAvisoModelo.Visible = true;
            btnIniciar.Enabled = true;

            // Limpia el campo y focus
            txtModelo.Text = "";
            txtModelo.Focus();
            registrosTemporales.Clear();
        }

        private static object GetEstacionDbValue()
        {
            return int.TryParse(Convert.ToString(Program.estacion), out int estacionValida)
                ? estacionValida
                : (object)DBNull.Value;
        }

        /// <summary>
        /// Undoes the counter changes RegistrarTraspaleoAsync makes before the insert. The China
        /// grid gets its cell back, capped at the grid total, and the fade stops. The Mexico cell,
        /// piece count and running total each drop by one, floored at zero, and then both grids
        /// repaint.
        /// </summary>
        private void RevertirAvanceTraspaleo()
        {
            int totalChina = FilasChina * ColumnasChina;

            celdaActualChina++;
            if (totalChina > 0 && celdaActualChina > totalChina)
                celdaActualChina = totalChina;
            fadingCellChina = -1;
            fadeStepChina = 0;
            timerFadeChina.Stop();

            celdaActualMexico--;
            if (celdaActualMexico < 0) celdaActualMexico = 0;
            conteoActual--;
            if (conteoActual < 0) conteoActual = 0;
            totalTraspaleos--;
            if (totalTraspaleos < 0) totalTraspaleos = 0;
            lblContador.Text = $"|Contador: {conteoActual}";

            panelCajaMexico.Invalidate();
            panelCajaChina.Invalidate();
        }

        /// <summary>
        /// Records one piece, or one central pair, as a Traspaleos row. It refuses while printing,
        /// when no piece is held, or inside the scan-rate wait. Otherwise it starts the wait, moves
        /// one cell from the China grid to the Mexico grid, builds or reuses the box serial and QR
        /// payload, and inserts through the cached command. If the command cannot be prepared or
        /// fails, the counters are reverted. After a successful insert, a full Mexico box prints
        /// its label, advances lastSeq, saves the defect summary and may end the release; an
        /// emptied China grid refills.
        /// </summary>
        private async Task RegistrarTraspaleoAsync()
        {
            if (_imprimiendo)
            {
                MostrarMensajeTemporal("⏳ Impresión en curso, espera...", 2);
                return;
            }

            if (_piezaEscaneadaActual == null)
            {
                MostrarMensajeTemporal("⚠️ Escanea una etiqueta individual válida.", 2);
                return;
            }

            if (!puedeRegistrarOK)
            {
                // The refused piece is dropped, so it has to be scanned again after the wait.
                _piezaEscaneadaActual = null;
                MostrarMensajeTemporal($"Espera {TextoRitmoEscaneo} antes de registrar otra pieza.", 2);
                return;
            }

            // The wait starts before the insert, so it applies even if the insert later fails.
            puedeRegistrarOK = false;
            // The interval is read at registration time; a later Alt+P changes this wait only
            // through ToggleRitmoEscaneo's restart.
            timerOK.Interval = IntervaloEscaneoActualMs;
            timerOK.Start();

            // Avance de cajas (se revierte si falla el guardado)

            // Viaja desde la derecha → izquierda en China, llena de izq→der en México

            celdaActualChina--;
            // The consumed cell is the new celdaActualChina index, which DibujarCaja then fades
            // out.
            fadingCellChina = celdaActualChina;
            fadeStepChina = 0;
            timerFadeChina.Start();

            celdaActualMexico++;
            conteoActual++;
            totalTraspaleos++; // seguimiento interno, no se muestra en UI
            lblContador.Text = $"|Contador: {conteoActual}";

            panelCajaMexico.Invalidate();
            panelCajaChina.Invalidate();
            // Animate the Mexico cell that was just completed (index is 0-based before increment → celdaActualMexico-1)
            StartMexicoCellAnimation(celdaActualMexico - 1);

            // Número de serie basado en RAN + fecha + secuencia
            string ran = _ranActual ?? "";
            // A new serial is built for the first piece of a box, after a box fills (which clears
            // the serial), or when the RAN changes. It is RAN + GenerarFecha(today) + lastSeq as
            // three digits: RAN "R1", code "CCF" and lastSeq 7 give "R1CCF007". Later pieces of
            // the same box reuse it.
            bool startNewBox = (conteoActual == 1) || (currentBoxSerial == null) || (currentBoxRan != ran);
            if (startNewBox)
            {
                string dateConvert = GenerarFecha(DateTime.Now);
                string seqStr = lastSeq.ToString("D3");
                currentBoxSerial = ran + dateConvert + seqStr;
                Console.WriteLine("[estartnewboxx] E " + seqStr);
                currentBoxRan = ran;

                labelMuestraRAN.Text = $"|RAN: {ran}";

            }

            // Generar QR con fecha en formato YMD
            // Build QR step-by-step + pad to 261 chars + end marker
            string prefixAjustado = _qrPrefix.Replace("V40131", "V40131" + new string(' ', 14));
            string prefixSinQ = prefixAjustado; // ya no reemplazamos 'Q'

            // 3b) RAN + RAN
            string snpRanQR = currentBoxRan + "A" + currentBoxRan;

            // 3c) paddings y longitud del serial
            string paddingAntesSerial = new string(' ', 5);
            // The serial field is "S" followed by the box serial padded to 16 characters, so it is
            // at least 17 characters long.
            string serialQR = "S" + currentBoxSerial.PadRight(16, ' ');

            // 3d) fecha actual en formato YMD
            string fechaYmd = DateTime.Now.ToString("yyyyMMdd");

            // 3e) marcador de fin

            // 3f) concatenar todo
            string end = "!CKEND?";
            // Payload layout: the prefix (with 14 spaces inserted after every "V40131"), then RAN
            // + "A" + RAN, 5 spaces, the serial field, and the yyyyMMdd date.
            string qr = prefixSinQ + snpRanQR + paddingAntesSerial + serialQR + fechaYmd;
            Console.WriteLine("ESTE ES EL QR WE + " + qr);
            int target = 261;
            // Spaces pad the payload so that, with the end marker, it totals 261 characters: a
            // 200-character body gets 54 spaces plus "!CKEND?" (7). A body longer than 254
            // characters gets no padding, and the result is longer than 261.
            int filler = target - (qr.Length + end.Length);
            if (filler < 0) filler = 0;

            qr = qr + new string(' ', filler) + end;
            // 4) Insert en BD
            if (!EnsureInsertPrepared())
            {
                // No row was written, so the early counter changes are undone; the scan-rate wait
                // still runs.
                RevertirAvanceTraspaleo();
                return;
            }

            // Central pairs arrive with a precomputed key and serial; single-side pieces fall back
            // to values taken from the held piece.
            string registroKey = !string.IsNullOrWhiteSpace(_registroKeyActual)
                ? _registroKeyActual
                : ConstruirRegistroKey(_piezaEscaneadaActual);
            string serialIndividual = !string.IsNullOrWhiteSpace(_serialIndividualRegistroActual)
                ? _serialIndividualRegistroActual
                : (_piezaEscaneadaActual.SerialIndividual ?? string.Empty);
            string fechaStrEtiqueta = _piezaEscaneadaActual.Lote ?? string.Empty;
            _cmdInsert.Parameters["@numero_parte"].Value = _numeroParteActual;
            _cmdInsert.Parameters["@descripcion"].Value = _descripcionActual;
            // cantidad is the piece's position within the Mexico box (1..SNP), which
            // btnIniciar_Click later reads back to resume a partial box.
            _cmdInsert.Parameters["@cantidad"].Value = conteoActual;
            _cmdInsert.Parameters["@snppallet"].Value = snpPallet;
            // @ran takes currentBoxRan, the RAN the box serial was built for.
            _cmdInsert.Parameters["@ran"].Value = currentBoxRan;
            _cmdInsert.Parameters["@usuario"].Value = Program.nomina;
            _cmdInsert.Parameters["@estacion"].Value = GetEstacionDbValue();
            _cmdInsert.Parameters["@serial_number"].Value = currentBoxSerial;
            _cmdInsert.Parameters["@serial_individual"].Value = serialIndividual;
            _cmdInsert.Parameters["@qr_code"].Value = qr;
            _cmdInsert.Parameters["@boxchinasn"].Value = _boxChinaSN;
            _cmdInsert.Parameters["@fechastr"].Value = fechaStrEtiqueta;

            try
            {
                _cmdInsert.ExecuteNonQuery();
                // Only a successful insert adds the key to the in-memory repeat set.
                _piezasRegistradasCajaActual.Add(registroKey);
            }
            catch (Exception ex)
            {
                RevertirAvanceTraspaleo();
                MostrarMensajeTemporal($"❌ Error guardando traspaleo: {ex.Message}", 4);
                return;
            }
            finally
            {
                // Cleared on success and failure alike, so a piece whose insert failed has to be
                // scanned again.
                _piezaEscaneadaActual = null;
                _serialIndividualRegistroActual = string.Empty;
                _registroKeyActual = string.Empty;
            }

            // 5) Verificar si se llenó la caja MEXICO
            if (celdaActualMexico == FilasMexico * ColumnasMexico)
            {
                // Equality with the grid size, which is the alternate SNP, marks a full box.
                MostrarMensajeTemporal($"✅ Caja MÉXICO llena. Total traspaleado: {conteoActual}", 2);

                // Reiniciar segunda caja
                conteoActual = 0;
                // The Mexico grid restarts at cell 0 for the next box; the China grid is not
                // affected.
                celdaActualMexico = 0;

                panelCajaChina.Invalidate();

                // Clearing the serial forces the next piece to build a new one with the advanced
                // lastSeq.
                currentBoxSerial = null;
                currentBoxRan = null;

                // Imprimir etiqueta de caja

                _imprimiendo = true;
                // _imprimiendo is reset in finally, so an error while printing does not leave
                // registrations locked out.
                try
                {
                    WorkS.ImprimirCajaMexico(_ranActual, "", 0);
                }
                finally
                {
                    _imprimiendo = false;
                }

                // Avanzar secuencia
                lastSeq++;
                boxcaja.Text = "|Cantidad de Cajas Del RAN:\r\n "
                             + lastSeq.ToString() + "/" + cajasporrelease.ToString();

                // Guardar defectos por caja en DB
                GuardarDefectosEnBaseAsync();

                // Reinicio total si se termina release
                if (lastSeq > cajasporrelease)
                {
                    // lastSeq has just been advanced, so with 41 boxes per release this fires
                    // after box 41 fills (lastSeq 42).
                    MostrarMensajeTemporal("YA SE LLENO EL PALLET, DE ESE REALEASE", 2);
                    reiniciar();
                    return;
                }

            }

            // Al vaciarse la caja China virtual se vuelve a llenar
            if (celdaActualChina <= 0)
            {
                // The China grid is virtual. When its count reaches zero it refills to the full
                // primary SNP, and the in-memory repeat set and any pending pair are cleared while
                // production continues.
                MostrarMensajeTemporal("Caja China reiniciada. Sigue escaneando el numero de parte.", 2);
                _estadoActual = EstadoScaneo.ProductionMode;
                _piezaCentralPendiente = null;
                _piezaEscaneadaActual = null;
                _piezasRegistradasCajaActual.Clear();
                Console.WriteLine("\n[🔄] Caja China virtual reiniciada");

                celdaActualChina = FilasChina * ColumnasChina;
                panelCajaMexico.Invalidate();
                panelCajaChina.Invalidate();
            }
        }


        /// <summary>
        /// Opens the release print dialog for Program.modelo after two gates: supervisor approval
        /// through ModeloCambio and a password dialog. A wrong password or a cancelled dialog
        /// returns without printing, and with no model loaded the button does nothing.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            if (Program.modelo == "")
            {
            }
            else
            {
                ModeloCambio cambio = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
                cambio.ShowDialog();
                if (Program.cambio == "SI")
                {

                    using (var pwdForm = new FrmPassword())
                    {
                        if (pwdForm.ShowDialog() == DialogResult.OK)
                        {
                            if (pwdForm.Password != "<RELEASE_PASSWORD>")
                            {
                                MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                                "Error de autenticación", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }

                    imprerealese imp = new imprerealese(Program.modelo, 0);
                    imp.ShowDialog();

                }
            }
        }

        #region Helpers reutilizados para el insert
        /// <summary>
        /// Caches the QR prefix for the part and Program.snp. btnIniciar_Click calls it after
        /// setting Program.snp, and RegistrarTraspaleoAsync relies on the cached value.
        /// </summary>
        private void PrepareModeloCache()
        {
            _qrPrefix = WorkS.ConstruirQrPrefix(_numeroParteActual, Program.snp);
        }
        /// <summary>
        /// Disposes the cached command and connection, ignoring errors, and sets both to null so
        /// EnsureInsertPrepared treats the cache as empty.
        /// </summary>
        private void SafeDisposeInsert()
        {
            try { _cmdInsert?.Dispose(); } catch { }
            _cmdInsert = null;
            try
            {
                if (_conn != null)
                {
                    if (_conn.State != ConnectionState.Closed) _conn.Close();
                    _conn.Dispose();
                }
            }
            catch { }
            _conn = null;
        }

        // Errores “transitorios”: conexión caída, host inaccesible, etc.
        private static bool IsTransientMySql(int code)
        {
            switch (code)
            {
                case 0:    // Client-side generic / network issue
                case 1042: // Unable to connect to any of the specified hosts
                case 2003: // Can't connect to server
                case 2006: // MySQL server has gone away
                case 2013: // Lost connection during query
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true at once when the cached INSERT's connection is open. Otherwise it discards
        /// the cache and builds a new connection and parameterized command, trying up to maxRetries
        /// times. Transient MySQL errors and non-MySQL errors wait retryDelayMs × attempt before
        /// the next try (600 ms after the first failure); other MySQL errors stop immediately. A
        /// final failure shows a toast, leaves the cache empty and returns false.
        /// </summary>
        private bool EnsureInsertPrepared(int maxRetries = 2, int retryDelayMs = 600)
        {
            if (_conn != null && _cmdInsert != null && _conn.State == ConnectionState.Open)
                return true;

            SafeDisposeInsert();

            for (int attempt = 1; attempt <= Math.Max(1, maxRetries); attempt++)
            {
                try
                {
                    _conn = Conexion.ObtenerConexion();
                    _conn.Open();
                    // Ping errors are ignored; on later calls the open state alone decides whether
                    // the cache is reused.
                    try { _conn.Ping(); } catch { }

                    _cmdInsert = new MySqlCommand(@"
INSERT INTO Traspaleos
(numero_parte, descripcion, cantidad, snppallet, ran, usuario, fecha, hora, estacion, serial_number, serial_individual, qr_code, boxchinasn, fechastr)
VALUES
(@numero_parte, @descripcion, @cantidad, @snppallet, @ran, @usuario, CURRENT_DATE(), CURRENT_TIME(), @estacion, @serial_number, @serial_individual, @qr_code, @boxchinasn, @fechastr);", _conn);
                    _cmdInsert.CommandTimeout = 15;

                    _cmdInsert.Parameters.Add("@numero_parte", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@descripcion", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@cantidad", MySqlDbType.Int32);
                    _cmdInsert.Parameters.Add("@snppallet", MySqlDbType.Int32);
                    _cmdInsert.Parameters.Add("@ran", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@usuario", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@estacion", MySqlDbType.Int32);
                    _cmdInsert.Parameters.Add("@serial_number", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@serial_individual", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@qr_code", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@boxchinasn", MySqlDbType.VarChar);
                    _cmdInsert.Parameters.Add("@fechastr", MySqlDbType.VarChar);

                    try { _cmdInsert.Prepare(); } catch { /* algunos conectores antiguos no requieren */ }
                    return true;
                }
                catch (MySqlException myEx)
                {
                    if (!IsTransientMySql(myEx.Number))
                    {
                        // error duro: abortamos sin reintentar
                        MostrarMensajeTemporal($"❌ Error MySQL {myEx.Number}: {myEx.Message}", 4);
                        SafeDisposeInsert();
                        return false;
                    }

                    if (attempt == maxRetries)
                    {
                        MostrarMensajeTemporal($"⚠️ Conexión MySQL inestable (#{myEx.Number}). Reintentos agotados.", 4);
                        SafeDisposeInsert();
                        return false;
                    }

                    // Backoff progresivo y reintentar
                    System.Threading.Thread.Sleep(retryDelayMs * attempt);
                    SafeDisposeInsert();
                }
                catch (Exception ex)
                {
                    // Fallos no-DB (prepare, parámetros, etc.): si ya es el último intento, abortar
                    if (attempt == maxRetries)
                    {
                        MostrarMensajeTemporal($"❌ Error preparando INSERT: {ex.Message}", 4);
                        SafeDisposeInsert();
                        return false;
                    }
                    System.Threading.Thread.Sleep(retryDelayMs * attempt);
                    SafeDisposeInsert();
                }
            }

            return false;
        }
        #endregion

        // Fecha codificada: año + mes + día
        public static string GenerarFecha(DateTime fecha)
        {
            // Three-character code made of year, month and day letters: year 2019 → "C", month 3 →
            // "C" and day 15 → "F" give "CCF".
            string diaCodificado = ObtenerCodigoDia(fecha.Day);

            string mesCodificado = ObtenerCodigoMes(fecha.Month);

            int anioCorrespondiente = fecha.Year;
            string anioCodificado = ObtenerCodigoAnio(anioCorrespondiente);

            return anioCodificado + mesCodificado + diaCodificado;
        }

        private static string ObtenerCodigoDia(int dia)
        {
            // Days 1–9 stay as digits; from 10 on they map to letters starting at 'A', so 10 → "A"
            // and 31 → "V".
            if (dia >= 1 && dia <= 9)
            {
                return dia.ToString(); // el número se queda igual si es de 1 a 9
            }
            else
            {
                int codigoASCII = 65 + (dia - 10); // 65 es 'A' en ASCII
                return ((char)codigoASCII).ToString();
            }
        }

        private static string ObtenerCodigoAnio(int anio)
        {
            if (anio < 2017 || anio > 2046)
            {
                throw new ArgumentOutOfRangeException("El año debe estar entre 2017 y 2036.");
            }

            // Indexed by years since 2017 into 20 letters, so 2017 → "A" and 2036 → "T".
            string[] letrasAnios = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T" };
            return letrasAnios[anio - 2017]; // 2017 es la posición 0
        }

        private static string ObtenerCodigoMes(int mes)
        {
            // Month 1 → "A" through month 12 → "L".
            string[] letrasMeses = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
            return letrasMeses[mes - 1];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for a fixed 1920×1080 borderless form. The footer toolstrip holds
        /// Iniciar, Reiniciar (btnIngeniero), Cerrar (btnCancelar) and Impresion, each wired to its
        /// handler. The Mexico and China panels draw their grids in their Paint handlers, alongside
        /// the scan box and the counter and RAN labels. The defects panel and title start hidden
        /// until btnIniciar_Click shows them, and the chart stays hidden until cargar shows it.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MenuOperadorPassTrue));
            ChartArea chartArea1 = new ChartArea();
            Legend legend1 = new Legend();
            Series series1 = new Series();
            this.tlstrpFooter = new ToolStrip();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.btnIniciar = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.btnIngeniero = new ToolStripButton();
            this.toolStripSeparator4 = new ToolStripSeparator();
            this.btnCancelar = new ToolStripButton();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.impresionbtn = new ToolStripButton();
            this.panelCajaMexico = new Panel();
            this.label1 = new Label();
            this.picLogo = new PictureBox();
            this.lblContador = new Label();
            this.panelCajaChina = new Panel();
            this.lblAvisoModelo = new Label();
            this.txtModelo = new TextBox();
            this.label2 = new Label();
            this.label3 = new Label();
            this.labelMuestraRAN = new Label();
            this.boxcaja = new Label();
            this.panelDefectos = new Panel();
            this.label4 = new Label();
            this.chart1 = new Chart();
            this.label5 = new Label();
            this.label6 = new Label();
            this.label7 = new Label();
            this.flechita = new Label();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).BeginInit();
            this.SuspendLayout();
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = Color.SteelBlue;
            this.tlstrpFooter.Dock = DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnIniciar,
            this.toolStripSeparator2,
            this.btnIngeniero,
            this.toolStripSeparator4,
            this.btnCancelar,
            this.toolStripSeparator3,
            this.impresionbtn});
            this.tlstrpFooter.Location = new Point(0, 980);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new Size(1920, 100);
            this.tlstrpFooter.TabIndex = 29;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(60, 85);
            // 
            // btnIniciar
            // 
            this.btnIniciar.AutoSize = false;
            this.btnIniciar.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnIniciar.ForeColor = SystemColors.ButtonHighlight;
            this.btnIniciar.Image = ((Image)(resources.GetObject("btnIniciar.Image")));
            this.btnIniciar.ImageTransparentColor = Color.Magenta;
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.Size = new Size(97, 97);
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.TextImageRelation = TextImageRelation.Overlay;
            this.btnIniciar.Click += new EventHandler(this.btnIniciar_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(70, 85);
            // 
            // btnIngeniero
            // 
            this.btnIngeniero.AutoSize = false;
            this.btnIngeniero.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnIngeniero.ForeColor = SystemColors.ButtonHighlight;
            this.btnIngeniero.Image = ((Image)(resources.GetObject("btnIngeniero.Image")));
            this.btnIngeniero.ImageAlign = ContentAlignment.TopCenter;
            this.btnIngeniero.ImageTransparentColor = Color.Magenta;
            this.btnIngeniero.Name = "btnIngeniero";
            this.btnIngeniero.Size = new Size(97, 97);
            this.btnIngeniero.Text = "Reiniciar";
            this.btnIngeniero.TextAlign = ContentAlignment.BottomCenter;
            this.btnIngeniero.TextImageRelation = TextImageRelation.Overlay;
            this.btnIngeniero.Click += new EventHandler(this.btnIngeniero_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.AutoSize = false;
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new Size(70, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar.ForeColor = SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new Size(97, 97);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = TextImageRelation.Overlay;
            this.btnCancelar.Click += new EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(70, 85);
            // 
            // impresionbtn
            // 
            this.impresionbtn.AutoSize = false;
            this.impresionbtn.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.impresionbtn.ForeColor = SystemColors.ButtonHighlight;
            this.impresionbtn.Image = BelreVex.Properties.Resources.impre;
            this.impresionbtn.ImageTransparentColor = Color.Magenta;
            this.impresionbtn.Name = "impresionbtn";
            this.impresionbtn.Size = new Size(50, 50);
            this.impresionbtn.Text = "Impresion";
            this.impresionbtn.TextAlign = ContentAlignment.BottomCenter;
            this.impresionbtn.TextImageRelation = TextImageRelation.Overlay;
            this.impresionbtn.Click += new EventHandler(this.toolStripButton1_Click);
            // 
            // panelCajaMexico
            // 
            this.panelCajaMexico.Location = new Point(0, 489);
            this.panelCajaMexico.Name = "panelCajaMexico";
            this.panelCajaMexico.Size = new Size(877, 488);
            this.panelCajaMexico.TabIndex = 70;
            this.panelCajaMexico.Paint += new PaintEventHandler(this.panelCajaMexico_Paint);
            // 
            // label1
            // 
            this.label1.Font = new Font("Microsoft Sans Serif", 24F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = SystemColors.Control;
            this.label1.Location = new Point(135, 127);
            this.label1.Name = "label1";
            this.label1.Size = new Size(182, 29);
            this.label1.TabIndex = 72;
            this.label1.Text = "MODELO:";
            // 
            // picLogo
            // 
            this.picLogo.BackColor = Color.SteelBlue;
            this.picLogo.BackgroundImageLayout = ImageLayout.Zoom;
            this.picLogo.Image = BelreVex.Properties.Resources.logo;
            this.picLogo.Location = new Point(-1311, -1);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new Size(3355, 96);
            this.picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 73;
            this.picLogo.TabStop = false;
            // 
            // lblContador
            // 
            this.lblContador.AutoSize = true;
            this.lblContador.BackColor = Color.SteelBlue;
            this.lblContador.Font = new Font("Microsoft Sans Serif", 32F);
            this.lblContador.Location = new Point(969, 31);
            this.lblContador.Name = "lblContador";
            this.lblContador.Size = new Size(233, 51);
            this.lblContador.TabIndex = 75;
            this.lblContador.Text = "|Contador: ";
            // 
            // panelCajaChina
            // 
            this.panelCajaChina.Location = new Point(1041, 489);
            this.panelCajaChina.Name = "panelCajaChina";
            this.panelCajaChina.Size = new Size(874, 488);
            this.panelCajaChina.TabIndex = 89;
            this.panelCajaChina.Paint += new PaintEventHandler(this.panelCajaChina_Paint);
            // 
            // lblAvisoModelo
            // 
            this.lblAvisoModelo.AutoSize = true;
            this.lblAvisoModelo.BackColor = Color.SteelBlue;
            this.lblAvisoModelo.BorderStyle = BorderStyle.Fixed3D;
            this.lblAvisoModelo.Font = new Font("Arial Narrow", 72F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblAvisoModelo.ForeColor = SystemColors.InfoText;
            this.lblAvisoModelo.Location = new Point(497, 541);
            this.lblAvisoModelo.Name = "lblAvisoModelo";
            this.lblAvisoModelo.RightToLeft = RightToLeft.No;
            this.lblAvisoModelo.Size = new Size(927, 332);
            this.lblAvisoModelo.TabIndex = 94;
            this.lblAvisoModelo.Text = "☝\r\nESCANEA EL MODELO\r\nPARA PODER INICIAR";
            this.lblAvisoModelo.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // txtModelo
            // 
            this.txtModelo.Font = new Font("Microsoft Sans Serif", 21.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtModelo.Location = new Point(50, 171);
            this.txtModelo.Name = "txtModelo";
            this.txtModelo.Size = new Size(336, 40);
            this.txtModelo.TabIndex = 90;
            // 
            // label2
            // 
            this.label2.BackColor = Color.FromArgb(60, 60, 60);
            this.label2.Font = new Font("Microsoft Sans Serif", 34F);
            this.label2.ForeColor = SystemColors.Control;
            this.label2.Location = new Point(-11, 431);
            this.label2.Name = "label2";
            this.label2.Size = new Size(438, 55);
            this.label2.TabIndex = 91;
            this.label2.Text = "📦│CAJA MEXICO: ";
            // 
            // label3
            // 
            this.label3.BackColor = Color.FromArgb(60, 60, 60);
            this.label3.Font = new Font("Microsoft Sans Serif", 34F);
            this.label3.ForeColor = SystemColors.Control;
            this.label3.Location = new Point(1534, 428);
            this.label3.Name = "label3";
            this.label3.Size = new Size(394, 55);
            this.label3.TabIndex = 92;
            this.label3.Text = "📦│CAJA CHINA: ";
            // 
            // labelMuestraRAN
            // 
            this.labelMuestraRAN.BackColor = Color.SteelBlue;
            this.labelMuestraRAN.Font = new Font("Microsoft Sans Serif", 32F);
            this.labelMuestraRAN.Location = new Point(1305, 31);
            this.labelMuestraRAN.Name = "labelMuestraRAN";
            this.labelMuestraRAN.Size = new Size(610, 55);
            this.labelMuestraRAN.TabIndex = 95;
            this.labelMuestraRAN.Text = "|RAN:\r\n";
            // 
            // boxcaja
            // 
            this.boxcaja.BackColor = Color.FromArgb(60, 60, 60);
            this.boxcaja.Font = new Font("Microsoft Sans Serif", 32F);
            this.boxcaja.ForeColor = SystemColors.Control;
            this.boxcaja.Location = new Point(1279, 95);
            this.boxcaja.Name = "boxcaja";
            this.boxcaja.Size = new Size(610, 159);
            this.boxcaja.TabIndex = 96;
            this.boxcaja.Text = "|Cantidad de Cajas Del RAN:\r\n";
            // 
            // panelDefectos
            // 
            this.panelDefectos.Location = new Point(423, 214);
            this.panelDefectos.Name = "panelDefectos";
            this.panelDefectos.Size = new Size(674, 272);
            this.panelDefectos.TabIndex = 97;
            this.panelDefectos.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = Color.FromArgb(60, 60, 60);
            this.label4.Font = new Font("Microsoft Sans Serif", 36F);
            this.label4.ForeColor = SystemColors.Control;
            this.label4.Location = new Point(549, 156);
            this.label4.Name = "label4";
            this.label4.Size = new Size(427, 55);
            this.label4.TabIndex = 98;
            this.label4.Text = "Tabla de Defectos:";
            this.label4.Visible = false;
            // 
            // chart1
            // 
            chartArea1.Name = "ChartArea1";
            this.chart1.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chart1.Legends.Add(legend1);
            this.chart1.Location = new Point(1103, 214);
            this.chart1.Name = "chart1";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chart1.Series.Add(series1);
            this.chart1.Size = new Size(445, 269);
            this.chart1.TabIndex = 99;
            this.chart1.Text = "chart1";
            this.chart1.Visible = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.BackColor = Color.FromArgb(60, 60, 60);
            this.label5.Font = new Font("Microsoft Sans Serif", 32F);
            this.label5.ForeColor = SystemColors.Control;
            this.label5.Location = new Point(886, 101);
            this.label5.Name = "label5";
            this.label5.Size = new Size(308, 51);
            this.label5.TabIndex = 100;
            this.label5.Text = "|Contador NG: ";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.BackColor = Color.FromArgb(60, 60, 60);
            this.label6.Font = new Font("Microsoft Sans Serif", 32F);
            this.label6.ForeColor = SystemColors.Control;
            this.label6.Location = new Point(1184, 105);
            this.label6.Name = "label6";
            this.label6.Size = new Size(46, 51);
            this.label6.TabIndex = 101;
            this.label6.Text = "0";
            this.label6.Visible = false;
            // 
            // label7
            // 
            this.label7.Location = new Point(-3, -1);
            this.label7.Name = "label7";
            this.label7.Size = new Size(100, 23);
            this.label7.TabIndex = 0;
            // 
            // flechita
            // 
            this.flechita.AutoSize = true;
            this.flechita.Font = new Font("Microsoft Sans Serif", 90F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.flechita.Location = new Point(870, 630);
            this.flechita.Name = "flechita";
            this.flechita.Size = new Size(165, 135);
            this.flechita.TabIndex = 102;
            this.flechita.Text = "🡸";
            // 
            // MenuOperadorPassTrue
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.ClientSize = new Size(1920, 1080);
            this.ControlBox = false;
            this.Controls.Add(this.lblAvisoModelo);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.panelDefectos);
            this.Controls.Add(this.boxcaja);
            this.Controls.Add(this.labelMuestraRAN);
            this.Controls.Add(this.panelCajaChina);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtModelo);
            this.Controls.Add(this.lblContador);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.panelCajaMexico);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.flechita);
            this.Controls.Add(this.label7);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MenuOperadorPassTrue";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "MenuOperadorPassTrue";
            this.Load += new EventHandler(this.MenuOperador_Load);
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Fields parsed from a China box label by TryParseCajaChina. Cantidad and Tipo are kept as
        /// raw text and may be empty.
        /// </summary>
        private sealed class CajaChinaScan
        {
            public string Raw { get; set; }
            public string Proyecto { get; set; }
            public string NumeroParte { get; set; }
            public string LoteFecha { get; set; }
            public string SerialCaja { get; set; }
            public string Cantidad { get; set; }
            public string Tipo { get; set; }
        }

        /// <summary>
        /// One piece label parsed by TryParseEtiquetaIndividual. A CRH or CLH side makes the piece
        /// central, which switches on the pairing and shared-key repeat rules.
        /// </summary>
        private sealed class EtiquetaIndividualScan
        {
            public string Raw { get; set; }
            public string NumeroParte { get; set; }
            public string Lote { get; set; }
            public string SerialIndividual { get; set; }
            public string Lado { get; set; }

            public bool EsCentral => string.Equals(Lado, "CRH", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(Lado, "CLH", StringComparison.OrdinalIgnoreCase);

            public string RegistroKey => EsCentral
                ? $"{NumeroParte}|{Lote}|{SerialIndividual}|CENTRAL"
                : $"{NumeroParte}|{Lote}|{SerialIndividual}|{Lado}";
        }

        /// <summary>
        /// One station model: its normalized part number and the description as loaded.
        /// </summary>
        private sealed class ModeloPermitido
        {
            public string Modelo { get; set; }
            public string Descripcion { get; set; }
        }

        /// <summary>
        /// States that TxtModelo_KeyDown dispatches on. btnIniciar_Click and the China box path
        /// move to ProductionMode, and reiniciar returns to EsperandoNumParte.
        /// </summary>
        private enum EstadoScaneo
        {
            EsperandoNumParte,    // Estado 1: Solo acepta números de parte
            EsperandoBoxChina,    // Estado 2: Solo acepta caja China
            ProductionMode        // Estado 3: Modo producción
        }

    }
}
