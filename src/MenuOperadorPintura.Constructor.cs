/*
 * Builds and drives the paint-line operator form. The constructor styles the date, time and status
 * labels, loads models, lines and painters through the query classes, and wires the keyboard
 * handlers of the defect box. It also starts a half-second timer that refreshes the clock.
 * actu_click runs ProcesarOrden off the UI thread, guarded by a busy flag and a 60-second
 * cooldown. The result either opens a work-order window, enables defect entry, or shows a
 * connection error. MostrarSeleccionZona opens a floating window with one button per "Daño (...)"
 * defect, and MostrarPintoresSegunProceso filters the painter list that CargarPintores loaded
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using BelreVex.Operador;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Linq;
using MySql.Data.MySqlClient;
using ZXing;
using System.Drawing.Text;
using OpenCvSharp.Extensions;
using BelreVex.Classes_Modelo_labels;
using static BelreVex.Stylos;
using BelreVex.UI.Controls;
using BelreVex.Properties;
using System.Drawing;
using System.ServiceProcess;
using System.Net.Mail;
using BelreVex.UI;
namespace BelreVex
{
    public partial class MenuOperadorPintura : BaseScaledForm
    {
        /// <summary>
        /// Static, so every instance of this form shares this one reference. MostrarSeleccionZona
        /// assigns a new window to it on each call.
        /// </summary>
        private static Form formZona = null;


        /// <summary>
        /// Passed with dtMaterials to the dgvWO window when ProcesarOrden returns false. The
        /// private setter means only this class can assign it.
        /// </summary>
        public DataTable dtWorkOrder { get; private set; }
        public DataTable dtMaterials { get; private set; }
        private int Filas = 0;
        private int Columnas = 0;
        private bool esModelo = false;
        private Timer timer;
        private Timer timerOK;
        private Timer updateTimer;

        private Timer timerFechaHora;
        public string id;
        public int con;
        private DefectoManager defectoManager;
        public static string fecha;
        public static string hora;
        public static string numserie = "";
        private DateTime lastRegisterTime;
        private bool debeDibujar = false;
        private Bitmap imgNormalSi;
        private int celdaActual = 0;
        /// <summary>
        /// Starts at 10 (2 * 5). _jphControl is declared on the same line.
        /// </summary>
        private int parpadeosRestantes = (2 * 5); private JphPanelControl _jphControl;
        private bool mostrarColorAlternativo = false;
        private int celdaParpadeante = -1;
        private const int ALTURA_ITEM_MODELO = 45; private bool puedeRegistrarOK = true;
        private DataTable modelosOriginal;
        private Bitmap imgIluminadoSi;
        private Bitmap imgNormalNo;
        private Bitmap imgIluminadoNo;
        private DataTable modelos;
        private bool isMouseOverBtnSi = false;
        private bool isMouseOverBtnNo = false;
        private bool isMouseOver = false;
        private DataTable Numimg;
        /// <summary>
        /// MostrarSeleccionZona takes a parameter with this same name, which hides this field
        /// inside that method.
        /// </summary>
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        /// <summary>
        /// Shows a borderless, always-on-top window with a button for each entry of the given map
        /// whose value starts with "Daño (" (case-insensitive) and ends with ")". Clicking a button
        /// copies that defect's text into txtDefectos, calls Next() and returns focus to the box.
        /// An empty map, or one with no matching entries, still opens an empty window.
        /// </summary>
        public void MostrarSeleccionZona(Button btnDefecto, TextBox txtDefectos, Dictionary<int, string> mapaDefectos)
        {
            int anchoBoton = 120;
            int altoBoton = 40;
            // Used only to derive columnasCalculadas. The FlowLayoutPanel wraps the buttons by
            // available width, not by this count.
            int filasPorColumna = 2;
            int espacio = 2;
            // Obtener defectos que cumplen con "Daño (" al inicio y ")" al final
            var zonas = mapaDefectos
           .Where(d => d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && d.Value.EndsWith(")"))
           .ToList();

            // Contar la cantidad de botones
            int totalBotones = zonas.Count;
            // Rounds up, so 5 zones give Ceiling(5 / 2) = 3. AutoScroll compares this with
            // altoForm / altoBoton = 170 / 40 = 4 (integer division), so scrolling turns on only
            // from 9 zones (5 columns) upward.
            int columnasCalculadas = (int)Math.Ceiling((double)totalBotones / filasPorColumna);
            // The window size is fixed whatever the number of buttons. Buttons that don't fit show
            // up only through the panel's scrolling.
            int anchoForm = 270;
            int altoForm = 170;
            // 🔹 Crear ventana flotante
            formZona = new Form
            {
                Text = "Seleccionar Daño",
                Size = new Size(anchoForm, altoForm), // Tamaño ventana
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None, // Sin bordes
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(40, 40, 40) // Fondo oscuro
            };

            // Contenedor principal
            Panel panelPrincipal = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5),
                AutoScroll = (columnasCalculadas > (altoForm / altoBoton))
            };


            // Crear FlowLayoutPanel con mejor distribución de botones
            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true, // Permite que los botones bajen de línea
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };

            // Crear botones dinámicamente
            foreach (var defecto in zonas)
            {
                // The label joins key and text, so key 3 with value "Daño (X)" shows "3 - Daño
                // (X)". Only the value is written to the text box on click.
                Button btnZona = new Button
                {
                    Text = $"{defecto.Key} - {defecto.Value}",
                    Width = anchoBoton,
                    Height = altoBoton,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(2),
                    Margin = new Padding(espacio, espacio, espacio, espacio),
                    BackColor = Color.FromArgb(50, 150, 255),
                    FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
                };

                // Efectos de clic y hover
                btnZona.MouseEnter += (sender, e) => { btnZona.BackColor = Color.FromArgb(70, 180, 255); btnZona.ForeColor = Color.Yellow; };
                // Restores the exact colors set at creation, so the hover effect leaves no trace.
                btnZona.MouseLeave += (sender, e) => { btnZona.BackColor = Color.FromArgb(50, 150, 255); btnZona.ForeColor = Color.White; };

                // Evento Click: cargar el defecto en el txt de máquina
                btnZona.Click += (sender, e) =>
                {
                    // The foreach variable is captured per iteration, so each button writes its
                    // own defect rather than the last one in the list.
                    txtDefectos.Text = $"{defecto.Value}";
                    // Next() runs before the focus call, so txtDefectos already holds the chosen
                    // defect when Next executes.
                    Next();
                    txtDefectos.Focus();
                };

                flowPanel.Controls.Add(btnZona);
            }

            // Agregar FlowLayoutPanel al panel principal

            panelPrincipal.Controls.Add(flowPanel);

            // Agregar panel a la ventana
            formZona.Controls.Add(panelPrincipal);

            // A fixed screen position, not relative to this form, paired with
            // FormStartPosition.Manual so the value is honoured.
            formZona.Location = new Point(370, 546);
            // Show is non-modal and returns at once, so the operator can keep using the main form
            // while the zone window stays on top.
            formZona.Show();
        }

        private int caseSwitch = 0;
        private Timer timerFoto;
        private Timer timerCodigo;
        private string valorWOGlobal = "";
        private Timer timer1;
        private Label lblContador;
        MySqlConnection conn = null;

        List<Registro> registrosTemporales = new List<Registro>();
        /// <summary>
        /// Set by actu_click while ProcesarOrden runs, so clicks during that time are ignored.
        /// </summary>
        private bool _procesandoOrden = false;
        /// <summary>
        /// Time the last ProcesarOrden call finished. MinValue lets the first call pass the
        /// 60-second cooldown.
        /// </summary>
        private DateTime _ultimoProceso = DateTime.MinValue;
        private Label label1;
        private TextBox txtModelo;
        private BelreVex.UI.Controls.ZenlanixComboBox comboBoxModelos;
        private Label label2;

        private TextBox txtDefectos;
        private PictureBox btnsi;

        /// <summary>
        /// Runs every 500 ms on the UI timer. At 14:05:09 on 3 March 2024 it shows "03/03/2024" and
        /// "14:05:09".
        /// </summary>
        private void Timer_Tick2(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            lblFechaActual.Text = now.ToString("dd/MM/yyyy");
            lblHoraActual.Text = now.ToString("HH:mm:ss");

            // si necesitas forzar repintado:
            lblFechaActual.Invalidate();
            lblHoraActual.Invalidate();
        }

        private Label label4;
        private bool _preventiveEmailSent = false;
        private DateTime _lastWarnEmailAt = DateTime.MinValue;
        private string _lastWarnKey = null;
        /// <summary>
        /// Fifteen-minute span paired with _lastWarnEmailAt and _lastWarnKey.
        /// </summary>
        private readonly TimeSpan _warnCooldown = TimeSpan.FromMinutes(15);

        private Panel _warningPanel;
        private Label _warningLabel;
        private Timer _warningTimer;
        private bool _warningToggle;
        /// <summary>
        /// Resolves to C:\Imagenes\FIRMA.jpg. Being static readonly, it is fixed once for the whole
        /// process.
        /// </summary>
        private static readonly string rutaImagenFirma = System.IO.Path.Combine(@"C:\Imagenes", "FIRMA.jpg");
        private const string cidFirma = "firma_id";
        private float scaleX;
        private float scaleY;

        private Form loadingForm = null;
        private bool _abriendoFormulario = false;
        private PictureBox a;
        private ListBox listHistorial;
        private Panel _toastPanel;
        private Label _toastLabel;
        private Timer _toastTimer;
        private Timer timerlayout;
        private Timer relojTimer;
        private BindingSource modeloDSBindingSource;
        private ModeloDS modeloDS;
        private BelreVex.Classes_Modelo_labels.Modelo modelo;
        private BindingSource modeloBindingSource;
        private BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private PictureBox picModelo;

        private IContainer components = null;
        private BelreVex.UI.Controls.ZenlanixComboBox comboBoxpintura;
        private Label label5;
        private Panel panelDefectos;
        private Label label6;
        private Label label7;
        private Label label8;
        private Label label9;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        private Label label10;
        private Label label11;
        private Label label12;
        private Label label13;
        private Label label14;
        private PictureBox pictureBoxModelo;
        private PictureBox pictureBox1;
        private DateTimePicker dateTimeA;
        private Label label3;
        private BelreVex.UI.Controls.ZenlanixComboBox comboBoxPintores;
        private Label label15;
        private Label label16;
        private Panel panelCaja;
        private Label lblFechaActual;
        private Label lblHoraActual;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripButton btnIniciar;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator14;
        private ToolStripSeparator toolStripSeparator15;
        private ToolStripButton btnAgregar;
        private ToolStripSeparator toolStripSeparator11;
        private ToolStripButton btnRep;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btngraficar;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton btnEditar;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripButton btnEliminarr;
        private ToolStripSeparator toolStripSeparator13;
        private ToolStripButton impresionbtn;
        private ToolStripSeparator toolStripSeparator8;
        private ToolStripButton refreshbtn;
        private ToolStripSeparator toolStripSeparator12;
        private ToolStripButton wo;
        private ToolStripSeparator toolStripSeparator9;
        private ToolStripButton btnIngeniero;
        private ToolStripSeparator toolStripSeparator16;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator10;
        private ToolStripButton btnTurnosGP12;
        private ToolStrip tlstrpFooter;
        private Label label17;
        private Label label18;
        private Label label19;
        private Label label20;
        private Panel PanelJPH;

        /// <summary>
        /// Paint handler that draws an outline around the label text. It first draws the text in
        /// black at every offset of a square around the origin, then draws it once in the label's
        /// ForeColor. It runs after the label's own painting, so it draws over whatever the label
        /// already drew. The text is centred vertically and aligned to the near edge, inside a
        /// rectangle one pixel narrower on each side. Null text is drawn as an empty string.
        /// </summary>
        private void Lbl_PaintConContorno(object sender, PaintEventArgs e)
        {
            var lbl = (Label)sender;
            string text = lbl.Text ?? "";

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            var rect = Rectangle.Inflate(lbl.ClientRectangle, -1, 0);

            var sf = new System.Drawing.StringFormat
            {
                LineAlignment = System.Drawing.StringAlignment.Center,
                Alignment = System.Drawing.StringAlignment.Near
            };

            // With o = 4, dx and dy each run from -4 to 4, giving 9 × 9 − 1 = 80 black copies per
            // repaint. The cost grows as (2o + 1)², so raising o makes this handler slower on
            // every half-second refresh.
            int o = 4; // <-- grosor (2, 3, 4…)
            using (var brOut = new System.Drawing.SolidBrush(Color.Black))
            {
                for (int dx = -o; dx <= o; dx++)
                    for (int dy = -o; dy <= o; dy++)
                        if (dx != 0 || dy != 0)
                            e.Graphics.DrawString(text, lbl.Font, brOut,
                                new Rectangle(rect.X + dx, rect.Y + dy, rect.Width, rect.Height), sf);
            }

            // 2) LETRAS (toposo)
            using (var brFill = new System.Drawing.SolidBrush(lbl.ForeColor))
            {
                // Drawn last, so the fill colour sits on top of the 80-copy black outline.
                e.Graphics.DrawString(text, lbl.Font, brFill, rect, sf);
            }
        }
        /// <summary>
        /// The order matters here. InitializeComponent creates every control used below, the
        /// painter table must be loaded before any call to MostrarPintoresSegunProceso, and the
        /// keyboard handler lists of txtDefectos are rebuilt near the end.
        /// </summary>
        public MenuOperadorPintura()
        {

            InitializeComponent();



            // Tamaño grande
            lblHoraActual.Font = new Font("Segoe UI Black", 5f, FontStyle.Bold);
            lblFechaActual.Font = new Font("Segoe UI", 3f, FontStyle.Bold);

            lblHoraActual.ForeColor = Color.White;
            lblFechaActual.ForeColor = Color.White;

            // ✅ AntiAlias controlado (NO TextRenderer)
            lblHoraActual.Paint += Lbl_PaintConContorno;
            lblFechaActual.Paint += Lbl_PaintConContorno;

            // IMPORTANTÍSIMO: visibles y al frente
            lblHoraActual.Visible = true;
            lblFechaActual.Visible = true;
            lblHoraActual.BringToFront();
            lblFechaActual.BringToFront();
            // Shows the application version string from Program.
            label16.Text = Program.version;
            this.FormClosing += MenuOperadorPintura_FormClosing;
            CargarModelos();
            ConfigurarComboBoxModelos();
            // Subscribed after CargarModelos and ConfigurarComboBoxModelos, so any
            // SelectedIndexChanged raised while loading never reaches this handler.
            comboBoxModelos.SelectedIndexChanged += comboBoxModelos_SelectedIndexChanged;
            comboBoxPintores.DrawMode = DrawMode.OwnerDrawFixed;
            comboBoxPintores.DrawItem += Stylos.comboBoxModelos_DrawItem;
            comboBoxPintores.Paint += Stylos.comboBoxModelos_Paint;
            CargarLineas();
            // Fills _pintoresTable, which MostrarPintoresSegunProceso later filters by Tipo.
            CargarPintores();
            txtModelo.Multiline = true;
            txtModelo.BorderStyle = BorderStyle.None;
            txtModelo.Font = new Font("Segoe UI", 28, FontStyle.Regular); // Fuente moderna
            txtModelo.ForeColor = Color.Gray;                     // Texto inicial gris
            // The placeholder is real text in the box. Code that reads txtModelo.Text, such as
            // actu_click, gets this string while the box shows the placeholder.
            txtModelo.Text = "Ingrese el modelo...";                       // Placeholder
            txtModelo.Size = new Size(500, 50);                       // Ancho y alto
            txtModelo.BackColor = Color.White;                          // Fondo blanco
                                                                        // Dibujo externo para borde redondeado
            txtModelo.Paint += (s, e) =>
            {
                // Draws a 2-pixel gray frame over the client area. It uses Width − 1 and Height −
                // 1 so the right and bottom edges stay inside the control.
                using (Pen p = new Pen(Color.Gray, 2))
                    e.Graphics.DrawRectangle(p, new Rectangle(0, 0, txtModelo.Width - 1, txtModelo.Height - 1));
            };
            // Colocar manager
            defectoManager = new DefectoManager();


            // Placeholder para txtModelo
            txtModelo.Enter += (s, e) =>
            {
                // Clears the box only when it still holds the exact placeholder, so text the
                // operator typed is kept on re-entry.
                if (txtModelo.Text == "Ingrese el modelo...")
                {
                    txtModelo.Text = "";
                    txtModelo.ForeColor = Color.Black;
                }
                txtModelo.Invalidate();
            };

            txtModelo.Leave += (s, e) =>
            {
                // Whitespace-only input counts as empty and brings back the gray placeholder.
                if (string.IsNullOrWhiteSpace(txtModelo.Text))
                {
                    txtModelo.Text = "Ingrese el modelo...";
                    txtModelo.ForeColor = Color.Gray;
                }
                txtModelo.Invalidate();
            };

            // ===== CONTORNO BLANCO =====
            label11.Paint += (s, e) =>
            {
                // Draws the text four times in white, shifted one pixel left, right, up and down,
                // then once in Chartreuse at the origin to form a thin outline. It uses its own
                // 32-point font, so the Font property set on label11 has no effect here.
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                string text = label11.Text;
                Font font2 = new Font("Segoe UI", 32, FontStyle.Bold);

                using (Brush brWhite = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(-1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(+1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, -1));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, +1));
                }

                using (Brush brGreen = new SolidBrush(Color.Chartreuse))
                {
                    e.Graphics.DrawString(text, font2, brGreen, new PointF(0, 0));
                }
            };

            // MISMO CÓDIGO para label12
            label12.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                string text = label12.Text;
                Font font2 = new Font("Segoe UI", 32, FontStyle.Bold);
                // Same outline technique as label11, with a fixed red fill instead of Chartreuse.
                Color rojoLabel = Color.FromArgb(255, 0, 0); // rojo

                using (Brush brWhite = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(-1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(+1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, -1));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, +1));
                }

                using (Brush brRedTheme = new SolidBrush(rojoLabel))
                {
                    e.Graphics.DrawString(text, font2, brRedTheme, new PointF(0, 0));
                }
            };

            // Paints the whole client area SteelBlue first, so the text sits on a solid blue
            // block. It then draws a white outline and the text in label14's ForeColor at 30
            // points.
            label14.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // 1. Pintar fondo azul
                using (Brush bgBlue = new SolidBrush(Color.SteelBlue))
                {
                    e.Graphics.FillRectangle(bgBlue, label14.ClientRectangle);
                }

                string text = label14.Text;
                Font font2 = new Font("Segoe UI", 30, FontStyle.Bold);
                Color rojoLabel = label14.ForeColor;

                // Contorno blanco
                using (Brush brWhite = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(-1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(+1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, -1));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, +1));
                }

                // Texto con su color
                using (Brush brRedTheme = new SolidBrush(rojoLabel))
                {
                    e.Graphics.DrawString(text, font2, brRedTheme, new PointF(0, 0));
                }
            };

            // Same as label14, with a 28-point font, using label20's own ForeColor for the text.
            label20.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // 1. FONDO AZUL
                using (Brush bgBlue = new SolidBrush(Color.SteelBlue))
                {
                    e.Graphics.FillRectangle(bgBlue, label20.ClientRectangle);
                }

                string text = label20.Text;
                Font font2 = new Font("Segoe UI", 28, FontStyle.Bold);
                Color rojoLabel = label20.ForeColor;

                // 2. CONTORNO BLANCO
                using (Brush brWhite = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(-1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(+1, 0));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, -1));
                    e.Graphics.DrawString(text, font2, brWhite, new PointF(0, +1));
                }

                // 3. TEXTO (su color)
                using (Brush brRedTheme = new SolidBrush(rojoLabel))
                {
                    e.Graphics.DrawString(text, font2, brRedTheme, new PointF(0, 0));
                }
            };

            // — eventos de teclado y temporizador —
            txtDefectos.KeyDown += txtDefectos_TextChanged;
            txtDefectos.KeyPress += txtDefectos_KeyPress;
            timer = new Timer();
            timer.Interval = 500;               // 0,5 s
            timer.Tick += new EventHandler(Timer_Tick2);
            // Both handlers run on each 500 ms tick, Timer_Tick2 first, because handlers run in
            // the order they were subscribed.
            timer.Tick += new EventHandler(Timer_Tick);
            timer.Start();
            timerlayout = new Timer();
            timerlayout.Interval = 500;               // 0,5 s
            // Created and wired here but not started in the constructor.
            timerlayout.Tick += new EventHandler(Timerlayout_Tick);


            timerOK = new Timer();
            timerOK.Interval = 400;            // 0,4 s
            // Set to 400 ms and wired, but not started in the constructor.
            timerOK.Tick += new EventHandler(TimerOK_Tick);

            // The timer is already running, so this second Start leaves it unchanged.
            timer.Start();



            comboBoxpintura.DrawMode = DrawMode.OwnerDrawFixed;
            comboBoxpintura.DrawItem += new DrawItemEventHandler(comboBoxpintura_DrawItem);
            comboBoxpintura.Paint += new PaintEventHandler(comboBoxpintura_Paint);
            listHistorial.DrawItem += new DrawItemEventHandler(ListHistorial_DrawItem);
            // Starts the line combo with nothing selected, after CargarLineas has filled it.
            comboBoxpintura.SelectedIndex = -1;
            // The earlier KeyDown and KeyPress subscriptions are removed before these are added,
            // so each keystroke invokes txtDefectos_TextChanged and txtDefectos_KeyPress once.
            txtDefectos.KeyDown += txtDefectos_KeyDown;
            // Trace of the KeyDown list: [TextChanged] becomes [TextChanged, KeyDown] on the add,
            // then [KeyDown] on the removal, then [KeyDown, TextChanged] on the re-add. On each
            // key press, txtDefectos_KeyDown now runs before txtDefectos_TextChanged.
            txtDefectos.KeyDown -= txtDefectos_TextChanged;
            txtDefectos.KeyDown += txtDefectos_TextChanged;
            txtDefectos.KeyPress -= txtDefectos_KeyPress;
            txtDefectos.KeyPress += txtDefectos_KeyPress;

            // — eventos de teclado y temporizador —

            this.FormClosed += (s, e) => timer.Dispose();
            // Loads the part-number table into Numimg and writes each NumParteClave to the
            // console.
            Numimg = ConsultaModeloPintura.GetNumPart();
            foreach (DataRow row in Numimg.Rows)
            {
                Console.WriteLine(row["NumParteClave"]);
            }

        }



        private void MenuOperadorPintura_Click(object sender, EventArgs e)
        {
            txtDefectos.Focus();
        }

        private void actual_Click(object sender, EventArgs e)
        {

            actu_click();
        }

        /// <summary>
        /// Starts order processing. A click is ignored while a call is still running. It is also
        /// refused if less than 60 seconds have passed since the last call finished. Example: a
        /// call ends at 10:00:00, so a click at 10:00:30 gets the warning, while a click at
        /// 10:01:05 runs. If ProcesarOrden throws, _ultimoProceso is not updated and the flag is
        /// still reset.
        /// </summary>
        private async void actu_click()
        {

            // Evita procesar si ya se está ejecutando
            if (_procesandoOrden)
            {
                // Logs the time since the last call finished. No message is shown to the operator
                // in this case.
                Console.WriteLine(DateTime.Now- _ultimoProceso);
                return; // está ocupado, ignora clics adicionales
            }


            // Aplicar cooldown
            if ((DateTime.Now - _ultimoProceso).TotalSeconds < 60)
            {
                MostrarMensajeTemporal("⚠ Ya se está procesando una orden. Espera a que termine o 1 minuto.");
                return;
            }

            // Set before the await. The continuation resumes on the UI thread, so a second click
            // during the wait sees true.
            _procesandoOrden = true;

            try
            {
                // txtModelo.Text is read on the UI thread before the work starts. ProcesarOrden returns a
                // nullable result: false opens the work-order window, true enables defect capture,
                // and null is reported as a connection error.
                string textoModelo = txtModelo.Text;
                // ProcesarOrden runs on a thread-pool thread. Only the copied string and
                // Program.clientem are passed in, so the worker never touches the text box.
                var resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));
                _ultimoProceso = DateTime.Now;

                // For a nullable bool, "== false" holds only when there is a value and it is
                // false. Null falls through to the last branch.
                if (resultado == false)
                {
                    // mostrar tu lógica de WO
                    txtDefectos.Enabled = false;

                    // Application.OpenForms looks up forms by their Name property. This finds a
                    // dgvWO window only if its Name is "dgvWO".
                    var formAbierto = Application.OpenForms["dgvWO"];
                    if (formAbierto == null)
                    {
                        dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                        System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                        // 25000 ms. Its Tick handler closes the window and stops this timer, so it
                        // acts at most once.
                        timerDGVWO.Interval = 25000;
                        timerDGVWO.Tick += (tSender, tEventArgs) =>
                        {
                            formWO.Close();
                            timerDGVWO.Stop();
                        };
                        formWO.SetTimer(timerDGVWO);
                        // ShowDialog blocks until the window closes, so _procesandoOrden stays
                        // true, and further clicks are ignored, for as long as it is open.
                        formWO.ShowDialog();
                    }
                    else
                    {
                        formAbierto.BringToFront(); // Lo trae al frente, sin bloquear
                    }

                }
                else if (resultado == true)
                {
                    // If defect entry is already on, nothing more happens. The finally block still
                    // clears the busy flag.
                    if (txtDefectos.Enabled == true)
                    {
                        return;
                    }

                    txtDefectos.Enabled = true;
                    MostrarMensajeTemporal("✅ Procediendo con la producción.");
                    txtDefectos.Focus();
                }
                else
                {
                    // Reached when ProcesarOrden returns null.
                    MostrarMensajeTemporal("ERROR DE CONEXION AL INTERNET");
                    Console.WriteLine("⚠️ No se procesó (null)");
                }
            }
            finally
            {
                _procesandoOrden = false; // liberar el flag
            }

        }

        private void ConfigurarComboBoxModelos()
        {
            comboBoxModelos.DrawMode = DrawMode.OwnerDrawFixed;
            comboBoxModelos.ItemHeight = 50;
            comboBoxModelos.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            comboBoxModelos.DropDownHeight = 320;
            // Removing before adding keeps a single subscription even if this method runs more
            // than once.
            comboBoxModelos.DrawItem -= ComboBoxModelos_DrawItem;
            comboBoxModelos.DrawItem += ComboBoxModelos_DrawItem;
        }

        /// <summary>
        /// Owner-draw handler for the model combo. It fills a rectangle inset 6 px on every side,
        /// draws the text centred vertically, adds a light bottom divider, and draws the focus
        /// rectangle. With ItemHeight 50, the filled area is 38 px tall.
        /// </summary>
        private void ComboBoxModelos_DrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with index −1, for example when there is no item to draw.
            // Drawing stops there.
            if (e.Index < 0) return;

            ComboBox cb = (ComboBox)sender;
            string texto = cb.GetItemText(cb.Items[e.Index]);

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // 🔹 Zebra: filas pares/impares
            Color backColor;
            if (isSelected)
                backColor = Color.SteelBlue;
            else
                backColor = (e.Index % 2 == 0)
                    ? Color.White
                    : Color.FromArgb(225, 225, 225); // gris suave

            Color textColor = isSelected ? Color.White : Color.Black;

            Rectangle rc = new Rectangle(
                e.Bounds.X + 6,
                e.Bounds.Y + 6,
                e.Bounds.Width - 12,
                e.Bounds.Height - 12);

            using (SolidBrush back = new SolidBrush(backColor))
                e.Graphics.FillRectangle(back, rc);

            TextRenderer.DrawText(
                e.Graphics,
                texto,
                cb.Font,
                rc,
                textColor,
                TextFormatFlags.VerticalCenter);

            // línea inferior
            using (Pen p = new Pen(Color.FromArgb(180, 180, 180), 1))
            {
                int y = e.Bounds.Bottom - 1;
                // The divider spans the full item width minus 6 px at each end, drawn on the
                // item's last pixel row.
                e.Graphics.DrawLine(p, e.Bounds.Left + 6, y, e.Bounds.Right - 6, y);
            }

            e.DrawFocusRectangle();
        }




        /// <summary>
        /// Opens the drop-down list as soon as the mouse is pressed on any ComboBox this handler is
        /// attached to.
        /// </summary>
        private void ComboBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (sender is ComboBox cb)
            {
                cb.DroppedDown = true;
            }
        }

        /// <summary>
        /// Rebuilds the line list from the Linea column. Clearing first prevents duplicates on a
        /// second call. A DBNull value is added as an empty string.
        /// </summary>
        private void CargarLineas()
        {
            DataTable table = ConsultaModeloPintura.GetLineas();
            comboBoxpintura.Items.Clear();
            foreach (DataRow row in table.Rows)
            {
                comboBoxpintura.Items.Add(row["Linea"].ToString());
            }
        }

        private DataTable _pintoresTable;
        private ModernDatePicker datePicker;

        /// <summary>
        /// Loads every painter, binds the combo to a view sorted by Nombre, and leaves nothing
        /// selected. The full table is kept in _pintoresTable so MostrarPintoresSegunProceso can
        /// rebuild filtered views from it without querying again.
        /// </summary>
        private void CargarPintores()
        {
            _pintoresTable = ConsultaUsuarios.GetPintores();
            comboBoxPintores.Items.Clear();

            DataView dv = new DataView(_pintoresTable);
            dv.Sort = "Nombre ASC";

            comboBoxPintores.DataSource = dv;
            comboBoxPintores.DisplayMember = "Nombre";
            // Display and value are both Nombre, so SelectedValue returns the painter's name.
            comboBoxPintores.ValueMember = "Nombre"; // usa el nombre como valor visible del pintor
            
            Font fuentePreferida = new Font("Arial", 16, FontStyle.Bold);
            comboBoxPintores.Font = fuentePreferida;
            comboBoxPintores.BackColor = Color.SteelBlue;
            comboBoxPintores.ForeColor = Color.Black;
            comboBoxPintores.DropDownHeight = 200; // Espacio para mostrar elementos
            comboBoxPintores.FlatStyle = FlatStyle.Flat;
            comboBoxPintores.SelectedIndex = -1;
        }

        /// <summary>
        /// Picks which painters to show. Proceso "MANUAL", an exact and case-sensitive match,
        /// selects PINTADO even if the model mentions polishing. Otherwise, a model containing
        /// "polish" or "pulido" in any case selects PULIDO; for example "Base Polish 2" gives
        /// PULIDO. Any other combination, including an empty model, hides the painter combo.
        /// </summary>
        private void MostrarPintoresSegunProceso(string proceso, string modelo)
        {
            string tipo = null;

            if (proceso == "MANUAL")
                tipo = "PINTADO";
            else if (!string.IsNullOrEmpty(modelo) &&
                     (modelo.IndexOf("polish", StringComparison.OrdinalIgnoreCase) >= 0 ||
                      modelo.IndexOf("pulido", StringComparison.OrdinalIgnoreCase) >= 0))
                tipo = "PULIDO";

            if (tipo == null)
            {
                comboBoxPintores.Visible = false;
                return;
            }

            DataView dv = new DataView(_pintoresTable);
            // tipo here is always one of the two literals above. The filter matches rows whose
            // Tipo column equals it exactly.
            dv.RowFilter = $"Tipo = '{tipo}'";
            dv.Sort = "Nombre ASC";

            // Replacing the data source with the filtered view keeps the DisplayMember and
            // ValueMember set in CargarPintores.
            comboBoxPintores.DataSource = dv;
            comboBoxPintores.Visible = true;
        }

        private void Btnsi_MouseEnter(object sender, EventArgs e)
        {
            isMouseOverBtnSi = true;
            // Invalidate triggers Btnsi_Paint, which reads the flag to decide whether to draw the
            // hover shade.
            btnsi.Invalidate(); // Redibuja
        }

        private void Btnsi_MouseLeave(object sender, EventArgs e)
        {
            isMouseOverBtnSi = false;
            btnsi.Invalidate(); // Redibuja
        }

        /// <summary>
        /// Draws the resource image stretched to the control's size. While the pointer is over the
        /// control, it adds a black overlay at alpha 100 of 255, which darkens the image without
        /// changing the control's state.
        /// </summary>
        private void Btnsi_Paint(object sender, PaintEventArgs e)
        {
            // Dibuja la imagen base
            e.Graphics.DrawImage(BelreVex.Properties.Resources.corre, 0, 0, btnsi.Width, btnsi.Height);
            // Efecto hover solo visual dentro del control
            if (isMouseOverBtnSi)
            {
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(100, Color.Black)))
                {
                    e.Graphics.FillRectangle(brush, btnsi.ClientRectangle);
                }
            }
        }
    }
}
