/*
 * Counts scanned pieces into a box of Program.snp places, draws the box as a grid and saves each
 * piece to a central MySQL table, using a local SQLite file when that insert fails. Entering a
 * model loads its grid and, when Program.sap is 1, first checks the work order and its materials
 * on a worker thread, then repeats that check every 2 minutes. When the count reaches SNP, a work
 * order is captured and stamped on the box's saved rows. A static 3-minute timer copies pending
 * SQLite rows to MySQL. Pieces can also be counted from a serial line, and inspection mode logs
 * each piece and defect for a per-box summary.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Consulta_Altas;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Operador;
using BelreVex.Properties;
using BelreVex.Ventanas_Disyuntivas;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
namespace BelreVex
{
    public class MenuOperadorPIVA : BaseScaledForm
    {

        public string id;
        /// <summary>
        /// Pieces counted into the current box. It is compared with Program.snp to detect a full
        /// box and stored as NoLugarEnCaja after the increment, so the first piece gets place 1 and
        /// the last gets place SNP.
        /// </summary>
        public int con;
        /// <summary>
        /// Grid size set by CalcularFilasColumnas. Filas times Columnas equals the SNP used when
        /// they were computed, and that product bounds celdaActual and the cells panelCaja_Paint
        /// draws.
        /// </summary>
        private int Filas;
        private int Columnas;

        /// <summary>
        /// Number of inspection entries (OK or a defect) logged for this box by Next. It is shown
        /// in label3 and used as each RegistroDefecto Id, so it restarts at 0 with every new box or
        /// reset.
        /// </summary>
        public int def;

        /// <summary>
        /// Shared scratch values for the piece being recorded: filled just before a registro or
        /// list row is built and cleared right after. They are static, so every instance of this
        /// form writes the same three fields.
        /// </summary>
        public static string fecha;
        public static string hora;
        public static string numserie;
        /// <summary>
        /// Re-runs ProcesarOrden every 2 minutes while a SAP model is active. A new one is created
        /// for each SAP model in txtModelo_KeyPress, and the reset paths stop it.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
        private System.Windows.Forms.Timer reprocessTimer;
        /// <summary>
        /// Time of the last accepted scan or inspection entry. Scans closer than half a second to
        /// it are refused; its default value, DateTime.MinValue, lets the first scan through.
        /// </summary>
        private DateTime lastRegisterTime;
        private DefectoManager defectoManager;
        private individual_label individual;
        private System.Windows.Forms.Timer timerlayout;
        private SerialPort puerto;
        /// <summary>
        /// DataReceivedHandler sets this back to empty right after its comparison and again at the
        /// end, so the change test there skips only lines that are empty after trimming.
        /// </summary>
        private static string ultimoEstado = ""; // Variable para rastrear el último estado de la máquina
        private System.Windows.Forms.Timer timerArduino;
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
        private ModeloDS modeloDS;
        private Classes_Modelo_labels.Modelo modelo;
        private BindingSource modeloBindingSource;
        private Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter modeloTableAdapter;
        private PictureBox picModelo;
        private System.Windows.Forms.Timer timerFoto;
        private System.Windows.Forms.Timer timerCodigo;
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
        public DataTable dtWorkOrder { get; private set; }
        public DataTable dtMaterials { get; private set; }
        public DataTable defecto { get; private set; }
        /// <summary>
        /// panelCaja_Paint draws nothing while this is false. It becomes true once a model's grid
        /// has been computed and false again when a box is closed or the station is reset.
        /// </summary>
        private bool debeDibujar = false;
        /// <summary>
        /// The index uses the same row-major numbering as panelCaja_Paint, fila * columnas + col,
        /// so index 0 is the top-left cell numbered 1.
        /// </summary>
        private int celdaParpadeante = -1; // -1 indica que no hay celda parpadeando
        private bool mostrarColorAlternativo = false;
        private int celdaActual = 0;
        /// <summary>
        /// Each Timerlayout_Tick toggles the gold phase once and decrements this. At 500 ms per
        /// tick, 10 toggles give about 5 seconds of blinking.
        /// </summary>
        private int parpadeosRestantes = 10; // Controlar la cantidad de parpadeos
        /// <summary>
        /// 180000 ms is 3 minutes. The timer is static, so one timer serves all form instances, and
        /// its Elapsed event runs on a thread-pool thread, not on the UI thread.
        /// </summary>
        private static System.Timers.Timer _timer = new System.Timers.Timer(180000);
        /// <summary>
        /// Guards IniciarTimer so the upload handler is attached once per process, even when the
        /// form is created again.
        /// </summary>
        private static bool _timerSuscrito = false;
        /// <summary>
        /// Central Reporte ids that still need a work order. GuardarRegistrosEnBaseDeDatosAsync and
        /// the background upload add to it, and ActualizarWorkOrderSQLAsync empties it after a
        /// successful update. Access is locked on the list itself because the upload runs on the
        /// timer thread.
        /// </summary>
        private static List<int> idsInsertados = new List<int>();
        /// <summary>
        /// Local SQLite Reportes ids of pieces whose central insert failed.
        /// ActualizarWorkOrderSQLiteAsync stamps the work order on those rows, so they later upload
        /// already carrying it.
        /// </summary>
        private static List<int> idsNoSubidos = new List<int>();
        /// <summary>
        /// Work order accepted for the current box. TxtWO_KeyPress and the Input dialog path set
        /// it, and TxtCodigoWO_KeyPress passes it to ActualizarWorkOrderAsync once the part number
        /// is confirmed.
        /// </summary>
        private string valorWOGlobal = "";
        /// <summary>
        /// Maps each defect button number to the defect name. LoadDefectos builds it, and in
        /// inspection mode txtCodigo_KeyPress uses it to turn a typed number into the defect name.
        /// </summary>
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        private Panel panelDefectos;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
        /// <summary>
        /// Pieces of the current box in scan order. Their Parametro values are used to detect a
        /// repeated label count, and GuardarRegistrosEnBaseDeDatosAsync saves the last entry.
        /// </summary>
        private List<Registro> registrosTemporales = new List<Registro>();
        /// <summary>
        /// Inspection entries added by Next. GuardarRegistrosEnBaseDeDatoAsyncgp12 turns them into
        /// one summary per box, and the reset paths clear them.
        /// </summary>
        private List<RegistroDefecto> registrosDefectos = new List<RegistroDefecto>();
        /// <summary>
        /// Borderless progress window shown by EjecutarProceso. CerrarLoading closes it through
        /// Invoke from the worker thread and sets the field back to null.
        /// </summary>
        private Form loadingForm = null;
        private Label label10;
        private Label label3;
        private ToolStripSeparator toolStripSeparator4;
        private Panel panelCaja;
        private Label label4;
        private ToolStripButton operador;
        private ToolStripButton btnimp;
        private System.ComponentModel.IContainer components = null;

        public MenuOperadorPIVA()
        {
            // IniciarTimer touches only static members, so it can run before InitializeComponent
            // creates the controls. If the form is constructed again, no second handler is added.
            IniciarTimer();

            this.DoubleBuffered = true;
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes the form paint
            // in one buffered pass, which cuts flicker when the grid blinks and the list repaints.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();

            // individual prints the per-work-order label once a SAP check passes in
            // txtModelo_KeyPress.
            individual = new individual_label();
            // Whenever another window takes focus, the Deactivate handler activates this form
            // again, keeping the station window in front.
            this.Deactivate += new EventHandler(MenuOperador_Deactivate);
            InitializeComponent();
            // A fixed model code is preset. If the lookup finds it, counters and the grid are set
            // up here without Enter being pressed, but the image is not put into picModelo on this
            // path.
            txtModelo.Text = "689306KH5A";
            if (ConsultaModelo.ExisteYObtenerImg(txtModelo.Text, out System.Drawing.Image imagen))
            {
                con = 0;
                registrosTemporales.Clear();
                celdaActual = 0;
                def = 0;
                // The grid is computed from Program.snp as it stands after the lookup call above.
                CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                Program.modelo = txtModelo.Text;

                debeDibujar = true;
                panelCaja.Paint += panelCaja_Paint;
                labelSNP.Text = "SNP: " + (Program.snp).ToString();
            }
            // Opens the serial port. A failure only shows a warning box, and the form still loads.
            ArduinoListen();
            // btnIniciar starts disabled; the reset and close paths enable it again.
            btnIniciar.Enabled = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MenuOperadorPIVA_FormClosing);
            listHistorial.View = View.Details;
            listHistorial.FullRowSelect = true;
            listHistorial.GridLines = true;
            // OwnerDraw hands all painting of the list to the three handlers below: column
            // headers, row background and each cell.
            listHistorial.OwnerDraw = true;
            listHistorial.Columns.Add(new ColumnHeader { Text = "Número de Serie", Width = 150, TextAlign = HorizontalAlignment.Center });
            listHistorial.Columns.Add(new ColumnHeader { Text = "Fecha", Width = 100, TextAlign = HorizontalAlignment.Center });
            listHistorial.Columns.Add(new ColumnHeader { Text = "Hora", Width = 105, TextAlign = HorizontalAlignment.Center });

            listHistorial.Font = new System.Drawing.Font("Arial", 13, FontStyle.Bold);
            // In Details view each cell is painted here after DrawItem. The selected row is steel
            // blue with white text, the row under the mouse is light gray, and other rows are
            // white. The hover state is read from the cursor position when the row is painted, so
            // it changes only on a repaint.
            listHistorial.DrawSubItem += (s, e) =>
            {
                bool estaSeleccionado = e.Item.Selected;
                bool estaHover = e.Item.Bounds.Contains(listHistorial.PointToClient(Cursor.Position));

                // Color de fondo
                Color backColor = estaSeleccionado
                    ? Color.FromArgb(70, 130, 180)  // SteelBlue oscuro para selección
                    : (estaHover ? Color.LightGray : Color.White); // Gris claro en hover

                // Color del texto
                Color textColor = estaSeleccionado ? Color.White : Color.Black;

                // Dibujar fondo
                using (Brush backgroundBrush = new SolidBrush(backColor))
                using (Brush textBrush = new SolidBrush(textColor))
                using (StringFormat tf = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);

                    // Dibujar texto centrado
                    e.Graphics.DrawString(e.SubItem.Text, listHistorial.Font, textBrush, e.Bounds, tf);
                }
            };
            
            // Drives the blinking of the newly filled cell. Each accepted piece starts it, and
            // Timerlayout_Tick stops it after 10 toggles.
            timerlayout = new System.Windows.Forms.Timer();
            timerlayout.Interval = 500; // Intervalo en milisegundos
            timerlayout.Tick += Timerlayout_Tick;

            // This light-blue or steel-blue background lies under the cells that DrawSubItem then
            // paints over in Details view.
            listHistorial.DrawItem += (s, e) =>
            {
                e.DrawBackground();

                if (e.Item.Selected) // Fondo para el elemento seleccionado
                {
                    using (Brush backgroundBrush = new SolidBrush(Color.FromArgb(70, 130, 180))) // SteelBlue oscuro
                    {
                        e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                    }
                }
                else // Fondo azul claro para los no seleccionados
                {
                    Color clarito = Color.FromArgb(210, 230, 255);
                    using (Brush backgroundBrush = new SolidBrush(clarito))
                    {
                        e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
                    }
                }

                // Dibujar texto con la alineación definida en las columnas
                e.DrawText(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            // Headers get a steel-blue fill, a gray border and white centred text in the list's
            // bold 13-point font.
            listHistorial.DrawColumnHeader += (s, e) =>
            {
                e.DrawBackground();
                using (Brush backgroundBrush = new SolidBrush(Color.SteelBlue))
                using (Pen borderPen = new Pen(Color.Gray))
                using (StringFormat sf = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // Dibujar el fondo del encabezado
                    e.Graphics.FillRectangle(backgroundBrush, e.Bounds);

                    // Dibujar un borde inferior
                    e.Graphics.DrawRectangle(borderPen, e.Bounds);

                    // Dibujar el texto del encabezado centrado
                    e.Graphics.DrawString(e.Header.Text, listHistorial.Font, Brushes.White, e.Bounds, sf);
                }
            };
            // The operator review button is enabled only when inspection mode is on.
            if (Program.inspeccion == "SI") { operador.Enabled = true; }
            this.WindowState = FormWindowState.Normal;
            // The form spans the primary screen's full width and its working-area height, so the
            // taskbar stays visible. Because the width equals the screen width, x comes out as 0,
            // for example (1920 - 1920) / 2.
            int screenWidth = Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = Screen.PrimaryScreen.WorkingArea.Height;
            this.Size = new Size(screenWidth, screenHeight);
            int x = (Screen.PrimaryScreen.Bounds.Width - this.Width) / 2;
            int y = 0;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(x, y);
        }
        /// <summary>
        /// Anchors each direct child control of the form to all four edges, so the controls stretch
        /// when the form is resized.
        /// </summary>
        private void AjustarControles()
        {
            foreach (Control control in Controls)
            {
                control.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            }
        }
        /// <summary>
        /// Stops only the 5-second reconnect check. The port stays as it is; ResetearPrograma
        /// closes it separately.
        /// </summary>
        public void DetenerTemporizador()
        {
            if (timerArduino != null)
            {
                timerArduino.Stop();
                Console.WriteLine("Temporizador detenido.");
            }
        }
        /// <summary>
        /// Opens COM5 at 9600 baud and attaches DataReceivedHandler. The reconnect timer is created
        /// only after this first open succeeds, so if COM5 is unavailable at start nothing retries
        /// it. Each failure type shows its own message box.
        /// </summary>
        public void ArduinoListen()
        {
            try
            {
                puerto = new SerialPort("COM5", 9600);
                puerto.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                puerto.Open();
                Console.WriteLine("Conectado al puerto COM5...");

                // Crear un Timer para comprobar la conexión cada 5 segundos
                timerArduino = new System.Windows.Forms.Timer();
                timerArduino.Interval = 5000; // 5 segundos
                timerArduino.Tick += new EventHandler(CheckConnection);
                timerArduino.Start();
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show("No se pudo acceder al puerto COM5. Puede estar en uso o no disponible.\n" + ex.Message, "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (System.IO.IOException ex)
            {
                MessageBox.Show("El puerto COM5 no está disponible.\n" + ex.Message, "Advertencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al abrir el puerto: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Every 5 seconds, if the port object is missing or closed, a new port on COM5 is created,
        /// given the handler and opened. A failed open is only written to the console and is tried
        /// again on the next tick.
        /// </summary>
        private void CheckConnection(object sender, EventArgs e)
        {
            if (puerto == null || !puerto.IsOpen)
            {
                try
                {
                    Console.WriteLine("Intentando reconectar...");
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                    }

                    // Reconectar al puerto serial
                    puerto = new SerialPort("COM5", 9600);
                    puerto.DataReceived += DataReceivedHandler;
                    puerto.Open();
                    Console.WriteLine("Reconectado al puerto COM5...");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error al reconectar: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread, not the UI thread, so all control updates go
        /// through BeginInvoke. ReadLine waits for a full line. A line equal to "encedido" counts
        /// one piece; any other line is only logged.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;
                string estado = sp.ReadLine().Trim();
                // The same state string arriving twice in a row is processed both times, because
                // ultimoEstado is cleared right after this test.
                if (estado != ultimoEstado) // Solo procesar si el estado cambió
                {
                    ultimoEstado = estado;
                    Console.WriteLine("Nuevo estado detectado: " + estado);
                    ultimoEstado = "";
                    if (estado == "encedido")
                    {
                        // con is incremented here on the serial thread before the queued UI update
                        // runs, so the full-box check below sees the new count at once.
                        con++;
                        this.BeginInvoke((MethodInvoker)delegate
                        {
                            fecha = DateTime.Now.ToString("yyyy-MM-dd");
                            hora = DateTime.Now.ToString("HH:mm:ss");
                            numserie = txtModelo.Text;
                            // Añadir nuevo registro
                            var item = new ListViewItem(numserie);
                            item.SubItems.Add(fecha);
                            item.SubItems.Add(hora);
                            // Once all Filas × Columnas cells are filled, further pieces still add
                            // a list row, but no cell blinks.
                            if (celdaActual < Filas * Columnas)
                            {
                                celdaParpadeante = celdaActual; // La celda actual será la que parpadee
                                celdaActual++;

                                // Iniciar el parpadeo
                                if (celdaParpadeante >= 0 && celdaParpadeante < (Filas * Columnas))
                                {
                                    parpadeosRestantes = 10; // Iniciar contador de parpadeos
                                    timerlayout.Start();    // Comenzar el parpadeo
                                }

                                panelCaja.Invalidate(); // Forzar redibujo para asegurar parpadeo
                            }
                            listHistorial.Items.Add(item);
                            // The newest row is selected, focused and scrolled into view, so the
                            // last piece is highlighted.
                            if (listHistorial.Items.Count > 0)
                            {
                                int lastIndex = listHistorial.Items.Count - 1;

                                // Deseleccionar cualquier elemento seleccionado
                                listHistorial.SelectedItems.Clear();

                                // Seleccionar el último elemento
                                listHistorial.Items[lastIndex].Selected = true;

                                // Asegurarse que el elemento sea visible en el ListView
                                listHistorial.Items[lastIndex].Focused = true;
                                listHistorial.EnsureVisible(lastIndex);
                            }

                            // Limpiar las variables
                            numserie = "";
                            fecha = "";
                            hora = "";
                            lblContador.Text = "Contador: " + con.ToString();
                            labelSNP.Text = "SNP: " + (Program.snp).ToString();
                        });
                        // With SNP 24, the 24th line prints a label whose barcode text has the
                        // form PN:model|SNP:24|QTY:24|USER:name. Then the count, the list and the
                        // grid position start over. Pieces counted this way are not added to
                        // registrosTemporales and are not saved to either database.
                        if (con == Program.snp)
                        {
                            this.BeginInvoke((MethodInvoker)delegate
                            {
                                var piezas = Program.snp.ToString(); // puedes evaluar si quieres hacerlo más dinámico
                                var cantidad = piezas;               // si quieres que sea una copia, o dejarlo igual
                                var unidad = "PCS";
                                var codigodebarras = "PN:" + txtModelo.Text + "|SNP:" + piezas + "|QTY:" + cantidad + "|USER:" + Program.nombre;

                                LabelPrinter.PrintDynamicLabel("PRINTERWO","0",Program.descripcion,txtModelo.Text,
                                        System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                        Program.nombre, "",piezas,cantidad,unidad,codigodebarras);

                                // Unlike the scan path, this reset keeps the model, so counting
                                // continues into a new box at once.
                                con = 0;
                                listHistorial.Items.Clear();
                                hora = "";
                                id = "";
                                fecha = "";
                                lblContador.Text = "Contador: " + con.ToString();
                                labelSNP.Text = "SNP: " + (Program.snp).ToString();
                                celdaActual = 0;
                                def = 0;
                            });
                        }
                    }
                }
                ultimoEstado = "";
            }
            catch (Exception ex)
            {
                // On a read error the state is cleared and the message goes only to the console.
                // The port stays open and subscribed, so the next line is handled normally.
                ultimoEstado = "";
                Console.WriteLine("Error al leer datos: " + ex.Message);
            }
        }
        /// <summary>
        /// Rebuilds panelDefectos with one button per row of ConsultaModelo.GetDefectos, laid out 6
        /// to a row. When the table has no rows, the old buttons stay. A name that starts with
        /// "Daño (" and ends with ")" gets no button and no number.
        /// </summary>
        private void LoadDefectos()
        {
            defecto = ConsultaModelo.GetDefectos();
            if (defecto.Rows.Count > 0)
            {
                panelDefectos.Controls.Clear();

                // Configurar el panel
                panelDefectos.AutoScroll = true;
                panelDefectos.Padding = new System.Windows.Forms.Padding(10);

                // Calcular el ancho dinámico de los botones
                int panelWidth = panelDefectos.ClientSize.Width; // Ancho del panel
                int horizontalSpacing = 15; // Espaciado horizontal entre botones
                int buttonsPerRow = 6; // Número de botones por fila
                // With a client width of 952, spacing of 15 and padding of 10 on each side: (952 -
                // 75 - 20) / 6 = 142 pixels per button. The x positions below start at 0, so the
                // padding does not shift the buttons.
                int buttonWidth = (panelWidth - (horizontalSpacing * (buttonsPerRow - 1)) - panelDefectos.Padding.Left - panelDefectos.Padding.Right) / buttonsPerRow;

                // Altura fija de los botones
                int buttonHeight = 60;
                int verticalSpacing = 10; // Margen superior de la primera fila
                int count = 0;
                int globalIndex = 1; // numeración secuencial real
                // Crear los botones dinámicos
                foreach (DataRow row in defecto.Rows)
                {
                    Button btnDefecto = new Button();
                    // The text is built before the skip test, but globalIndex advances only for
                    // buttons that are added. For example, rows Raya, Daño (A) and Mancha give
                    // buttons 1-Raya and 2-Mancha, and mapaDefectos maps 1 and 2 to those names.
                    btnDefecto.Text = $"{globalIndex}-{row["NombreDefecto"].ToString()}";
                    btnDefecto.Width = buttonWidth;
                    btnDefecto.Height = buttonHeight;
                    // partes[1] is the text between the first and second hyphen. A defect name
                    // containing a hyphen is therefore cut there for the colour test, the skip
                    // test and the text a click writes, while mapaDefectos keeps the full name.
                    string[] partes = btnDefecto.Text.Split('-');
                    // Retrabajo and names starting with Pulido are shown in orange; all other
                    // defects are shown in dodger blue.
                    if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                    {
                        btnDefecto.BackColor = Color.Orange;
                    }
                    else
                        btnDefecto.BackColor = Color.FromArgb(30, 144, 255);
                    bool esDainoAuto =
                        partes.Length > 1 &&
                        partes[1].StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) &&
                        partes[1].EndsWith(")");

                    if (esDainoAuto)
                        continue;

                    mapaDefectos[globalIndex] = row["NombreDefecto"].ToString();
                    globalIndex++; // solo incrementa cuando realmente agregas el botón

                    btnDefecto.ForeColor = Color.White; // Texto en blanco
                    btnDefecto.FlatStyle = FlatStyle.Flat; // Estilo moderno
                    btnDefecto.FlatAppearance.BorderSize = 0; // Sin bordes
                    btnDefecto.Font = new Font("Arial", 10, FontStyle.Bold); // Fuente clara y negrita
                    btnDefecto.Padding = new Padding(5); // Espaciado interno
                    btnDefecto.FlatAppearance.BorderSize = 0; // Sin borde
                    btnDefecto.MouseEnter += (sender, e) =>
                    {
                        btnDefecto.BackColor = Color.FromArgb(70, 130, 180);
                        btnDefecto.ForeColor = Color.Yellow;
                    };

                    // MouseLeave applies the same colour rule again, so the hover colours are
                    // undone for both button kinds.
                    btnDefecto.MouseLeave += (sender, e) =>
                    {
                        // Restaurar color original según tipo
                        if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                        {
                            btnDefecto.BackColor = Color.Orange;
                        }
                        else
                            btnDefecto.BackColor = Color.FromArgb(30, 144, 255);
                        btnDefecto.ForeColor = Color.White;
                    };
                    // Asignar evento al botón
                    string defectoNombre = partes[1].Trim();
                    // A click writes the defect name into txtCodigo and logs it through Next as
                    // one inspection entry. It does not change the piece count or the grid.
                    btnDefecto.Click += (sender, e) =>
                    {

                        txtCodigo.Clear(); // Limpia el textbox
                        txtCodigo.Focus(); // Pone el cursor en el textbox
                        if (partes.Length > 1) // Verifica que exista la segunda parte
                        {
                            txtCodigo.Text = partes[1].Trim();
                        }
                        Next();
                        txtCodigo.Focus();
                    };

                    // Calcular posición del botón
                    int x = (count % buttonsPerRow) * (buttonWidth + horizontalSpacing);
                    // Rows are 75 pixels apart (60 of height plus the 15 of horizontal spacing)
                    // and start 10 pixels down. For example, the seventh added button, count 6,
                    // goes to x 0, y 85.
                    int y = verticalSpacing + (count / buttonsPerRow) * (buttonHeight + horizontalSpacing);

                    btnDefecto.Location = new Point(x, y);

                    // Añadir el botón al panel
                    panelDefectos.Controls.Add(btnDefecto);

                    count++;
                }
            }
        }
        /// <summary>
        /// While both txtModelo and txtCodigoWO are disabled, focus is pulled back into txtCodigo,
        /// so scanner input keeps landing there.
        /// </summary>
        private void txtCodigo_Leave(object sender, EventArgs e)
        {
            if (txtModelo.Enabled || txtCodigoWO.Enabled)
            {
            }
            else
            {
                txtCodigo.Focus();
            }
        }
        /// <summary>
        /// While both txtCodigo and txtCodigoWO are disabled, focus is kept in txtModelo until a
        /// model is entered.
        /// </summary>
        private void txtModelo_Leave(object sender, EventArgs e)
        {
            if (txtCodigo.Enabled || txtCodigoWO.Enabled)
            {
            }
            else
            {
                txtModelo.Focus();
            }
        }
        /// <summary>
        /// Handles Enter in the scan box. Scans within half a second of the last are refused. A P
        /// label is turned into the model form and its count checked for repeats. The text is then
        /// either accepted as a piece when it equals Program.modelo, or treated as an inspection
        /// number, a prompt code or a wrong part. Any exception, such as a P label with fewer than
        /// four hyphen parts, ends in a single error message box.
        /// </summary>
        private void txtCodigo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                    // Example: scans at 10.0 s and 10.3 s. The second comes 0.3 s after
                    // lastRegisterTime and is dropped with a notice, without touching the count.
                    if ((DateTime.Now - lastRegisterTime).TotalSeconds < 0.5)
                    {
                        MostrarMensajeTemporal("Debes esperar al menos 1/2 segundo antes de registrar nuevamente.",2);
                        txtCodigo.Enabled = true;
                        txtCodigo.Focus();
                        txtCodigo.Text = "";
                        return; // ⚠ Previene el doble registro
                    }
                    var parametro = "";
                    string paso = "";
                    // A label such as PABC-1-2-7 leaves ABC-1-2 in the box and 7 in parametro.
                    // txtModelo_KeyPress strips the P the same way and gives Program.modelo the
                    // same three-part form, so the comparison below can match.
                    if (txtCodigo.Text.StartsWith("P"))
                    {
                        // Dividir el texto por el guion
                        string[] partes = txtCodigo.Text.Split('-');
                        txtCodigo.Text = partes[0];
                        paso = partes[0];
                        // Eliminar la letra 'P' del primer parámetro
                        partes[0] = partes[0].Substring(1);
                        txtCodigo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];
                        Console.WriteLine(partes[0] + partes[1] + partes[2] + partes[3]);
                        parametro = partes[3];

                        // A label whose fourth part already appears among this box's registros is
                        // refused as a repeated count before anything is recorded.
                        foreach (var registro in registrosTemporales)
                        {
                            if (registro.Parametro == parametro)
                            {
                                MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta",2);
                                txtCodigo.Focus();
                                txtCodigo.Text = "";
                                return;
                            }
                        }
                    }
                    // Only the part before the first hyphen is checked for spaces. If it has any,
                    // the whole box text is replaced by that part without spaces, and the rest is
                    // dropped.
                    string[] partes2 = txtCodigo.Text.Split('-');
                    string ayudanteModelo = partes2[0];
                    if (ayudanteModelo.Contains(' '))
                    {
                        ayudanteModelo = partes2[0].Replace(" ", string.Empty);
                        txtCodigo.Text = ayudanteModelo;
                    }
                    // An exact match with the active model accepts one piece. The idle and photo
                    // timers stop while it is processed and restart at the end if txtCodigo is
                    // still enabled.
                    if (Program.modelo == txtCodigo.Text)
                    {
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        // Both branches leave Program.modelo equal to the first part without
                        // spaces, which is the value the box text was set to before the match.
                        if (partes2[0].Contains(' '))
                        {
                            Program.modelo = partes2[0];
                            Console.WriteLine(partes2[0]);
                        }
                        if (partes2[0].Contains(' '))
                        {
                            ayudanteModelo = partes2[0].Replace(" ", string.Empty);
                            Program.modelo = ayudanteModelo;
                        }

                        numserie = txtCodigo.Text;
                        txtCodigo.Enabled = false;

                        fecha = DateTime.Now.ToString("yyyy-MM-dd");
                        hora = DateTime.Now.ToString("HH:mm:ss");

                        // Same cell logic as the serial path: the cell at celdaActual blinks and
                        // celdaActual moves on. With a 4 × 6 grid, the eighth piece blinks the
                        // cell numbered 8.
                        if (celdaActual < Filas * Columnas)
                        {
                            celdaParpadeante = celdaActual; // La celda actual será la que parpadee
                            celdaActual++;

                            // Iniciar el parpadeo
                            if (celdaParpadeante >= 0 && celdaParpadeante < (Filas * Columnas))
                            {
                                parpadeosRestantes = 10; // Iniciar contador de parpadeos
                                timerlayout.Start();    // Comenzar el parpadeo
                            }

                            panelCaja.Invalidate(); // Forzar redibujo para asegurar parpadeo
                        }
                        con++;
                        Console.WriteLine(con);
                        if (paso.StartsWith("P"))
                        {
                            // NoLugarEnCaja is con after the increment, so it runs from 1 to SNP.
                            // Parametro is stored only for P labels, which lets later repeats be
                            // found.
                            registrosTemporales.Add(new Registro { NumSerie = numserie, Fecha = fecha, Hora = hora, Parametro = parametro, NoLugarEnCaja = con });
                        }
                        else
                        {
                            registrosTemporales.Add(new Registro { NumSerie = numserie, Fecha = fecha, Hora = hora, NoLugarEnCaja = con });
                        }
                        var item = new ListViewItem(numserie);
                        item.SubItems.Add(fecha);
                        item.SubItems.Add(hora);

                        listHistorial.Items.Add(item);
                        if (listHistorial.Items.Count > 0)
                        {
                            int lastIndex = listHistorial.Items.Count - 1;

                            // Deseleccionar cualquier elemento seleccionado
                            listHistorial.SelectedItems.Clear();

                            // Seleccionar el último elemento
                            listHistorial.Items[lastIndex].Selected = true;

                            // Asegurarse que el elemento sea visible en el ListView
                            listHistorial.Items[lastIndex].Focused = true;
                            listHistorial.EnsureVisible(lastIndex);
                        }
                        numserie = "";
                        txtCodigo.Enabled = true;
                        txtCodigo.Text = "";
                        fecha = "";
                        hora = "";
                        lblContador.Text = "Contador: " + con.ToString();
                        labelSNP.Text = "SNP: " + (Program.snp).ToString();
                        lastRegisterTime = DateTime.Now; // Guarda el último registro
                        // In inspection mode each accepted piece is also logged as an OK entry
                        // through Next.
                        if (Program.inspeccion == "SI")
                        {
                            txtCodigo.Text = "OK";
                            Next();
                        }
                        // Full box. txtCodigo stays disabled until the work order step or a reset
                        // enables it again.
                        if (con == Program.snp)
                        {
                            txtWO.Visible = true;
                            labelWO.Visible = true;
                            txtCodigo.Enabled = false;
                            if (Program.workOrderSiNo == "SI")
                            {

                                // With SAP enabled, the work order data is sent first. If that
                                // fails, the last piece is taken back (count, last list row and
                                // last registro) so it can be scanned again. The piece has not
                                // been saved yet, because the save comes after this block and the
                                // return skips it.
                                if (Program.sap == 1)
                                {
                                    bool ok = Consulta_Altas.SAP.WorkS.SendData(dtWorkOrder);
                                    if (!ok)
                                    {
                                        txtCodigoWO.Visible = false;
                                        labelWO.Visible = false;
                                        txtCodigo.Enabled = true;
                                        con--;
                                        lblContador.Text = "Contador: " + con.ToString();
                                        labelSNP.Text = "SNP: " + (Program.snp).ToString();
                                        if (listHistorial.Items.Count > 0)
                                        {
                                            int lastIndex = listHistorial.Items.Count - 1;
                                            listHistorial.Items.RemoveAt(lastIndex);

                                            // Seleccionar el nuevo último elemento (antes del que se eliminó)
                                            if (listHistorial.Items.Count > 0)
                                            {
                                                // lastIndex still holds the old last index, so
                                                // lastIndex - 1 is the new last row.
                                                listHistorial.Items[lastIndex - 1].Selected = true;
                                                listHistorial.Items[lastIndex - 1].Focused = true;
                                                listHistorial.EnsureVisible(lastIndex - 1);
                                            }
                                        }

                                        if (registrosTemporales.Count > 0)
                                        {
                                            int lastIndex = registrosTemporales.Count - 1;
                                            registrosTemporales.RemoveAt(lastIndex);
                                        }

                                        txtCodigo.Focus();
                                        return;
                                    }
                                }
                                    // The Input dialog asks for the work order and has three
                                    // outcomes: a validated QR without backflush, a typed value
                                    // starting with WO0, or a cancel.
                                    using (Input input = new Input("Trazabilidad", "Por favor, ingrese el código de WORK ORDER:", dtWorkOrder))
                                {
                                        if (input.ShowDialog() == DialogResult.OK)
                                        {
                                            if (input.SinBackflushQrValidado)
                                            {
                                                valorWOGlobal = input.SinBackflushWorkOrder;
                                                txtCodigoWO.Text = input.SinBackflushNumberPart;
                                                txtCodigoWO.Visible = true;
                                                txtCodigoWO.Enabled = true;
                                                // Once the piece is saved, the part-number handler is
                                                // called with Enter, exactly as if the operator had scanned it.
                                                GuardarRegistrosEnBaseDeDatosAsync().ContinueWith(t => TxtCodigoWO_KeyPress(txtCodigoWO, new KeyPressEventArgs((char)Keys.Enter)), TaskScheduler.FromCurrentSynchronizationContext());
                                                // Returning here skips the save at the end of the
                                                // method; the line above already saves first and
                                                // only then runs the part-number handler, which
                                                // clears registrosTemporales.
                                                return;
                                            }
                                            // A result such as WO0123 is accepted and the part
                                            // number is asked next. Anything else leaves the piece
                                            // counted and asks for the work order in txtWO
                                            // instead.
                                            string result = input.Result; // Obtén el valor del resultado

                                            // Validar que el texto comience con "WO0"
                                            if (!string.IsNullOrEmpty(result) && result.StartsWith("WO0"))
                                            {
                                                // Si el texto es válido, mostrarlo en txtWO
                                                txtWO.Text = result;
                                                string nuevoValor = txtWO.Text; // Lee el valor de txtWO
                                                valorWOGlobal = nuevoValor;
                                                labelWO.Text = "Numero de Parte:";
                                                txtWO.Text = "";
                                                txtWO.Visible = false;
                                                txtCodigoWO.Visible = true;
                                                txtCodigoWO.Enabled = true;
                                                txtCodigoWO.Focus();
                                                txtCodigoWO.Select();
                                            }
                                            else
                                            {
                                                // Si no es válido, mostrar un mensaje de error
                                                MessageBox.Show("El código ingresado no es válido. Debe comenzar con 'WO0'.", "Error de Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                                txtWO.Enabled = true;
                                                txtWO.Focus();
                                            }
                                        }
                                        else
                                        {
                                            // After a cancel the piece stays counted and txtWO
                                            // takes the work order, which TxtWO_KeyPress then
                                            // handles.
                                            MessageBox.Show("No se ingresó un código válido.", "Acción Cancelada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            txtWO.Enabled = true;
                                            txtWO.Focus();
                                        }
                                }
                            }
                            else
                            {
                                // The box closes without a work order. Count, list, model, SNP and
                                // grid are reset, so a new model must be entered.
                                // registrosTemporales is kept, so the save after this block still
                                // finds the piece that filled the box.
                                txtCodigoWO.Visible = false;
                                con = 0;
                                lblContador.Text = "Contador: " + con.ToString();
                                txtCodigoWO.Text = "";
                                listHistorial.Items.Clear();
                                hora = "";
                                id = "";
                                fecha = "";

                                lblContador.Text = "Contador: " + con.ToString();
                                Program.modelo = "";
                                Program.snp = 0;
                                Program.cambio = "";
                                Program.clientem = "";
                                labelSNP.Text = "SNP: " + (Program.snp).ToString();
                                timerCodigo.Stop();
                                timerFoto.Stop();
                                listHistorial.Items.Clear();
                                txtModelo.Focus();
                                txtModelo.Select();
                                txtCodigo.Text = "";
                                txtCodigo.Enabled = false;
                                btnIniciar.Enabled = true;
                                txtModelo.Enabled = true;
                                txtModelo.Text = "";
                                labelWO.Visible = false;
                                txtCodigoWO.Visible = false;
                                txtWO.Visible = false;
                                MostrarMensajeTemporal("Ya se llenó la caja", 2);
                                if (updateTimer == null)
                                {
                                }
                                else
                                {
                                    updateTimer.Stop();
                                }
                                dtWorkOrder?.Clear();
                                if (Program.inspeccion == "SI")
                                {
                                    // The summary runs without being awaited, but it reads
                                    // registrosDefectos synchronously before its first await, so
                                    // it counts the entries before they are cleared a few lines
                                    // below.
                                    GuardarRegistrosEnBaseDeDatoAsyncgp12();
                                    chart1.Visible = false;
                                    panelDefectos.Visible = false;
                                    label3.Text = "0";
                                    chart1.Series.Clear();
                                    registrosDefectos.Clear();
                                    label10.Visible = false;
                                }
                                // Grid state is cleared and debeDibujar is turned off, so the
                                // panel stops drawing until the next model.
                                celdaActual = 0;
                                def = 0;
                                debeDibujar = false;
                                wo.Enabled = false;
                                dtMaterials?.Clear();
                                txtModelo.Select();
                                txtModelo.Focus();
                            }
                        }
                        // Saves the piece just accepted, without awaiting. The method takes the
                        // last registro before its first await, so later changes to the list do
                        // not change which piece is saved.
                        GuardarRegistrosEnBaseDeDatosAsync();
                        // Timers restart only while scanning continues. After a full box txtCodigo
                        // is disabled and they stay stopped.
                        if (txtCodigo.Enabled)
                        {
                            timerFoto.Start();
                            timerCodigo.Start();
                            txtCodigo.Focus();
                            txtCodigo.Select();
                        }
                    }
                    else
                    {

                        // In inspection mode a number typed before Enter selects a defect. The key
                        // here is the carriage return, so typing 3 and pressing Enter gives 3
                        // followed by a carriage return. int.TryParse accepts trailing white space
                        // and returns 3, and defect 3 is logged.
                        if (Program.inspeccion == "SI")
                        {
                            // Construye el texto con el nuevo carácter
                            string buffer = txtCodigo.Text + e.KeyChar.ToString();

                            // Verifica si el texto es un número válido
                            if (buffer.Length >= 2 && int.TryParse(buffer, out int numero))
                            {
                                // Verifica si existe en el diccionario
                                if (mapaDefectos.ContainsKey(numero))
                                {
                                    string nombredefecto = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";
                                    txtCodigo.Text = nombredefecto;
                                    txtCodigo.SelectionStart = txtCodigo.Text.Length;
                                    Next();
                                }
                                else
                                {
                                    MostrarMensajeTemporal("No existe un defecto con ese número.", 2);
                                    txtCodigo.Clear();
                                }
                                // Marking the key as handled keeps the carriage return out of the
                                // box.
                                e.Handled = true; // No se añade el número directamente
                                return;
                            }
                        }

                        // An empty Enter only refocuses the box.
                        if (txtCodigo.Text == "")
                        {
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        // The F0 code shows the scanning hint and is not treated as a wrong part.
                        if (txtCodigo.Text == "F0")
                        {
                            MostrarMensajeTemporal("Escaneo el QR, Escanie el Codigo de Barras", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        // Any other text is a wrong part. It is stored in Program.modEscaneado for
                        // the Alerta dialog, and both timers stop while the dialog is open. The
                        // box and timers are restored here only when the dialog leaves
                        // Program.alerta as "SI".
                        Program.modEscaneado = txtCodigo.Text;
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        Alerta alertaForm = new Alerta();
                        alertaForm.ShowDialog();

                        if (Program.alerta == "SI")
                        {
                            numserie = "";
                            Program.alerta = "";
                            Program.modEscaneado = "";
                            fecha = "";
                            hora = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Text = "";
                            timerFoto.Start();
                            timerCodigo.Start();
                            txtCodigo.Focus();
                            txtCodigo.Select();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// On Enter, whatever was typed is kept as valorWOGlobal, but only a value starting with
        /// WO0 switches the form to asking for the part number.
        /// </summary>
        private void TxtWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                string nuevoValor = txtWO.Text; // Lee el valor de txtWO
                valorWOGlobal = nuevoValor;
                if (nuevoValor.StartsWith("WO0"))
                {
                    labelWO.Text = "Codigo WO";
                    txtWO.Text = "";
                    txtWO.Visible = false;
                    txtCodigoWO.Visible = true;
                    txtCodigoWO.Enabled = true;
                    txtCodigoWO.Focus();
                    txtCodigoWO.Select();
                }
            }
        }

        /// <summary>
        /// Static; it is also called from ProcesarOrden while that runs on a worker thread. It
        /// forwards to ToastNotifier.Mostrar with a default of 2 seconds.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        private void MenuOperador_Deactivate(object sender, EventArgs e)
        {
            this.Activate();
        }
        /// <summary>
        /// On Enter, the part number is accepted when it equals Program.modelo or Program.clientem;
        /// both comparisons run because the single bar does not short-circuit. Acceptance stamps
        /// valorWOGlobal on the box's saved rows and resets the station for a new model. A wrong
        /// code only clears the box.
        /// </summary>
        private void TxtCodigoWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                string nuevoValor = txtCodigoWO.Text; // Lee el valor de txtWO
                if (nuevoValor == Program.modelo | Program.clientem == nuevoValor)
                {
                    if (updateTimer == null)
                    {
                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    MostrarMensajeTemporal("Ya se llenó la caja", 2);
                    // Not awaited. The central id list is read as soon as the call starts, before
                    // the resets below run.
                    ActualizarWorkOrderAsync(valorWOGlobal);
                    if (Program.inspeccion == "SI")
                    {
                        GuardarRegistrosEnBaseDeDatoAsyncgp12();
                    }
                    txtCodigoWO.Visible = false;
                    lblContador.Text = "Contador: " + con.ToString();
                    txtCodigoWO.Text = "";
                    listHistorial.Items.Clear();
                    debeDibujar = false;
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    celdaActual = 0;
                    lblContador.Text = "Contador: " + con.ToString();
                    picModelo.Image = null;
                    Program.imagenModelo = null;
                    Program.modelo = "";
                    Program.snp = 0;
                    Program.cambio = "";
                    Program.clientem = "";
                    Program.area = "";
                    labelSNP.Text = "SNP: " + (Program.snp).ToString();
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    // registrosTemporales is cleared only here and when a model is entered, so
                    // repeated-count checks cover the whole box up to this point.
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";
                    txtCodigo.Enabled = false;
                    btnIniciar.Enabled = true;
                    labelWO.Visible = false;
                    txtCodigoWO.Visible = false;
                    txtWO.Visible = false;
                    if (Program.inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label10.Visible = false;
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                    }
                    def = 0;

                    txtModelo.Enabled = true;
                    txtModelo.Text = "";
                    dtWorkOrder?.Clear();
                    dtMaterials?.Clear();
                    wo.Enabled = false;
                    Console.WriteLine(con);
                    txtModelo.Select();
                    txtModelo.Focus();
                }
                else
                {
                    MostrarMensajeTemporal("CODIGO DE PARTE INCORRECTO para esa workOrden",2);
                    txtCodigoWO.Text = "";
                }
            }
        }
        /// <summary>
        /// Only closes with reason UserClosing are handled. While a box is active (btnIniciar
        /// disabled), a supervisor number is asked through ModeloCambio, and without Program.cambio
        /// set to "SI" the close is cancelled. After approval btnIniciar is enabled, so the second
        /// block below also runs.
        /// </summary>
        private void MenuOperadorPIVA_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (!btnIniciar.Enabled)
                {
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    ModeloCambio modelo = new ModeloCambio("No de nomina de supervisor para salir",0);
                    modelo.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        hora = "";
                        id = "";
                        fecha = "";
                        Program.clientem = "";
                        Program.nombre = "";
                        Program.modelo = "";
                        Program.nomina = "";
                        Program.snp = 0;
                        celdaActual = 0;
                        Program.cambio = "";
                        if (updateTimer == null)
                        {
                        }
                        else
                        {
                            updateTimer.Stop();
                        }
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        wo.Enabled = false;
                        operador.Enabled = false;
                        btnIniciar.Enabled = true;
                        debeDibujar = false;
                        Console.WriteLine(con);
                        if (defectoManager == null)
                        {
                        }
                        else
                        {
                            defectoManager.Dispose();
                            defectoManager = null; // Opcional, liberar la memoria
                        }
                    }
                    else
                    {
                        // Cancelling leaves the box, counters and grid as they were; the idle and
                        // photo timers stay stopped.
                        e.Cancel = true;
                    }

                }
                // Idle station: state is cleared and the close goes ahead with no approval.
                if (btnIniciar.Enabled)
                {
                    hora = "";
                    id = "";
                    fecha = "";
                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    Program.snp = 0;
                    Program.clientem = "";
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    wo.Enabled = false;
                    operador.Enabled = false;
                    debeDibujar = false;
                    if (updateTimer == null)
                    {
                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    if (defectoManager == null)
                    {
                    }
                    else
                    {
                        defectoManager.Dispose();
                        defectoManager = null; // Opcional, liberar la memoria
                    }
                    btnIniciar.Enabled = true;
                    Console.WriteLine(con);
                }

            }
        }
        /// <summary>
        /// The close button goes through ResetearPrograma, which asks for supervisor approval while
        /// a box is active.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            ResetearPrograma();
        }

        /// <summary>
        /// The counters are shown and scanning stays disabled until a model is entered.
        /// </summary>
        private void MenuOperador_Load(object sender, EventArgs e)
        {
            lblContador.Text = "Contador: " + con.ToString();
            labelSNP.Text = "SNP: " + (Program.snp).ToString();
            txtModelo.Focus();
            txtModelo.Select();
            txtCodigo.Enabled = false;
        }
        /// <summary>
        /// Starts scanning with the text already in txtModelo. It does not look the model up again
        /// or rebuild the grid; it only sets Program.modelo, enables txtCodigo and starts the idle
        /// timer.
        /// </summary>
        private void btnIniciar_Click(object sender, EventArgs e)
        {
            if (txtModelo.Text != "")
            {

                Program.modelo = txtModelo.Text;
                btnIniciar.Enabled = false;
                txtModelo.Enabled = false;
                txtCodigo.Enabled = true;
                timerCodigo.Start();
                txtCodigo.Focus();
                txtCodigo.Select();
            }
            else
            {
                MostrarMensajeTemporal("Introduzca un modelo para iniciar", 2);
            }
        }
        /// <summary>
        /// Ticks every 5 seconds until Program.imagenModelo is set, then focuses txtCodigo once and
        /// stops.
        /// </summary>
        private void timerFoto_Tick(object sender, EventArgs e)
        {
            if (Program.imagenModelo == null)
            {
            }
            else
            {
                txtCodigo.Focus();
                txtCodigo.Select();
                timerFoto.Stop();
            }
        }
        /// <summary>
        /// timerCodigo's interval is 7,200,000 ms, which is 2 hours. Each accepted piece restarts
        /// it, so this fires after 2 hours without one. All timers stop while Alerta2 is shown, and
        /// they restart only when it leaves Program.alerta as "SI".
        /// </summary>
        private void timerCodigo_Tick(object sender, EventArgs e)
        {
            timerCodigo.Stop();
            timerFoto.Stop();
            if (updateTimer == null)
            {
            }
            else
            {
                updateTimer.Stop();
            }
            Alerta2 alertaForm = new Alerta2();
            alertaForm.ShowDialog();

            if (Program.alerta == "SI")
            {
                Program.alerta = "";
                txtCodigo.Enabled = true;
                txtCodigo.Text = "";
                fecha = "";
                hora = "";
                timerCodigo.Start();
                updateTimer?.Start();
                txtCodigo.Focus();
                txtCodigo.Select();

            }
        }
        /// <summary>
        /// Draws Filas × Columnas rounded cells numbered 1 to SNP, row by row. The blinking cell is
        /// gold in its on phase, cells below celdaActual are green, and empty cells are gainsboro.
        /// Each cell is inset by 5 pixels over a shadow offset by 5.
        /// </summary>
        private void panelCaja_Paint(object sender, PaintEventArgs e)
        {
            // Nothing is drawn until a model sets debeDibujar, so an idle panel keeps its plain
            // background.
            if (!debeDibujar) return;

            var g = e.Graphics;
            g.Clear(panelCaja.BackColor);

            // Sets the panel's non-public DoubleBuffered property through reflection to reduce
            // flicker; the same assignment runs again on every paint.
            typeof(Panel).InvokeMember("DoubleBuffered",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty,
                null, panelCaja, new object[] { true });

            int filas = Filas;
            int columnas = Columnas;

            // With the 917 × 325 panel and a 4 × 6 grid, cells are about 152.8 × 81.25 pixels, and
            // the number font size is 81.25 / 3, about 27.1.
            float cellWidth = (float)panelCaja.Width / columnas;
            float cellHeight = (float)panelCaja.Height / filas;

            for (int fila = 0; fila < filas; fila++)
            {
                for (int col = 0; col < columnas; col++)
                {
                    float x = col * cellWidth;
                    float y = fila * cellHeight;

                    // Sombra de la celda
                    using (Brush shadowBrush = new SolidBrush(Color.FromArgb(50, Color.Black)))
                    {
                        g.FillRectangle(shadowBrush, x + 5, y + 5, cellWidth, cellHeight);
                    }

                    // Define el color dependiendo de si la celda está parpadeando o en estado normal
                    Color cellColor = Color.Gainsboro;
                    // The blinking cell is already below celdaActual, so in its off phase it shows
                    // green, not gray. Example: after the eighth piece, index 7 alternates gold
                    // and green.
                    int indice = fila * columnas + col;

                    // Verifica si la celda es la que está parpadeando
                    if (indice == celdaParpadeante && mostrarColorAlternativo)
                        cellColor = Color.Gold; // Color para parpadeo
                    else if (indice < celdaActual)
                        cellColor = Color.MediumSeaGreen; // Color verde para celdas completadas

                    // Dibuja la celda con el color correspondiente (estado normal o parpadeo)
                    using (Brush brush = new SolidBrush(cellColor))
                    {
                        g.FillRectangle(brush, x + 5, y + 5, cellWidth - 10, cellHeight - 10);
                    }

                    // Borde redondeado de la celda
                    using (var path = new GraphicsPath())
                    {
                        // Four 10 × 10 corner arcs joined into a closed path outline each cell
                        // with rounded corners.
                        path.AddArc(x, y, 10, 10, 180, 90);
                        path.AddArc(x + cellWidth - 10, y, 10, 10, 270, 90);
                        path.AddArc(x + cellWidth - 10, y + cellHeight - 10, 10, 10, 0, 90);
                        path.AddArc(x, y + cellHeight - 10, 10, 10, 90, 90);
                        path.CloseFigure();
                        g.DrawPath(new Pen(Color.DarkGray, 2), path);
                    }

                    // Número de la celda
                    int numero = indice + 1;
                    // The number's size comes from the smaller cell side divided by 3 and is
                    // centred using the measured text size.
                    using (Font font = new Font(this.Font.FontFamily, Math.Min(cellWidth, cellHeight) / 3)) // Reducir el tamaño del texto
                    using (Brush textBrush = new SolidBrush(Color.Black))
                    {
                        SizeF textSize = g.MeasureString(numero.ToString(), font);
                        float textX = x + (cellWidth - textSize.Width) / 2;
                        float textY = y + (cellHeight - textSize.Height) / 2;
                        g.DrawString(numero.ToString(), font, textBrush, textX, textY);
                    }
                }
            }
        }


        /// <summary>
        /// Each 500 ms tick toggles the gold phase until parpadeosRestantes reaches 0; the next
        /// tick stops the timer and leaves the cell in its normal colour. A new piece before then
        /// resets the count to 10 and moves the blink to the new cell.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            // Dejar que la celda esté gold parpadeando
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo; // Alternar color
                parpadeosRestantes--;  // Decrementar el contador de parpadeos
                panelCaja.Invalidate(); // Redibuja la celda
            }
            else
            {
                timerlayout.Stop(); // Detener el parpadeo cuando termina
                mostrarColorAlternativo = false; // Asegurarse de que el color final sea el de la celda
                panelCaja.Invalidate(); // Redibuja con el color final
            }
        }
        /// <summary>
        /// Async void handler for Enter in the model box. P codes are cut to three hyphen parts and
        /// the model is looked up. With Program.sap set to 1, the work order check must pass before
        /// counters, grid and scanning are set up. Exceptions show a message box instead of leaving
        /// the handler.
        /// </summary>
        private async void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                    // Example: PABC-1-2-9 becomes ABC-1-2. Fewer than three parts throws and ends
                    // in the error box.
                    if (txtModelo.Text.StartsWith("P"))
                    {
                        // Dividir el texto por el guion
                        string[] partes = txtModelo.Text.Split('-');
                        txtModelo.Text = partes[0];
                        // Eliminar la letra 'P' del primer parámetro
                        partes[0] = partes[0].Substring(1);
                        txtModelo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];
                    }
                    if (ConsultaModelo.ExisteYObtenerImg(txtModelo.Text, out System.Drawing.Image imagen))
                    {
                        if (Program.sap == 1)
                        {
                            // EjecutarProceso shows a loading window and runs ProcesarOrden off
                            // the UI thread. A false result only clears the model text.
                            bool resultado = await EjecutarProceso();
                            if (resultado)
                            {
                            }
                            else
                            {
                                txtModelo.Text = "";
                                return;
                            }

                            // Si el proceso es exitoso, continúas con la producción

                            Console.WriteLine("🚀 Procediendo con la producción.");
                            // A new 2-minute updateTimer is created for each SAP model.
                            updateTimer = new System.Windows.Forms.Timer();
                            updateTimer.Interval = 120000; // 🔹 2 minutos en ms
                            updateTimer.Tick += UpdateTimer_Tick;
                            updateTimer.Start();
                            wo.Enabled = true;
                            // The per-work-order label is printed from the table ProcesarOrden
                            // just filled.
                            individual.Imprimir_ClickLabelSimple(dtWorkOrder);
                        }
                        // A new box starts: count, registros, grid position and inspection
                        // numbering go back to zero before the grid is sized.
                        con = 0;
                        registrosTemporales.Clear();
                        celdaActual = 0;
                        def = 0;
                        picModelo.Image = imagen;
                        CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                        Program.modelo = txtModelo.Text;

                        debeDibujar = true;
                        panelCaja.Paint += panelCaja_Paint;
                        labelSNP.Text = "SNP: " + (Program.snp).ToString();
                        txtModelo.Enabled = false;
                        btnIniciar.Enabled = false;
                        txtModelo.Enabled = false;
                        txtCodigo.Enabled = true;
                        timerCodigo.Start();
                        txtCodigo.Focus();
                        txtCodigo.Select();
                        if (Program.inspeccion == "SI")
                        {
                            // Inspection mode builds the defect buttons and shows the chart, panel
                            // and counters, starting from an empty entry list.
                            LoadDefectos();
                            label3.Visible = true;
                            chart1.Visible = true;
                            panelDefectos.Visible = true;
                            label10.Visible = true;
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                        }
                    }
                    else
                    {
                        MostrarMensajeTemporal("El modelo no existe o no esta dado de alta en la estacion", 2);
                        txtModelo.Text = "";
                        txtModelo.Focus();
                        txtModelo.Select();
                        picModelo.Image = null;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex?.ToString());
            }
        }
        /// <summary>
        /// Picks the pair of divisors of snp closest to a square, with columns not fewer than rows.
        /// Divisors up to the square root are tried and the last one wins. For 24, i runs from 1 to
        /// 4 and ends at 4 rows × 6 columns. For a prime such as 7, only i = 1 divides, giving 1 ×
        /// 7. With snp 0 the loop does not run, leaving 1 row × 0 columns.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            filas = 1;  // Mínimo 1 fila
            columnas = snp; // Mínimo todas las columnas posibles en una fila

            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
                if (snp % i == 0)
                {
                    int f = i;
                    int c = snp / i;

                    // Asegurar que la cantidad de columnas es mayor o igual a la de filas
                    if (c >= f)
                    {
                        filas = f;
                        columnas = c;
                    }
                }
            }
        }
        /// <summary>
        /// Builds one inspection summary for the box. Each defect name in defecto starts at zero
        /// and gets one for each matching non-OK entry, with the running totals in Program.ngtotal
        /// and Program.oktotal. One row is sent through ConsultaReporte.Altagp12 on a worker
        /// thread, keyed by the first entry's NumSerie, and afterwards the totals go back to 0.
        /// </summary>
        private async Task GuardarRegistrosEnBaseDeDatoAsyncgp12()
        {
            try
            {
                // Inicializa un diccionario para contar defectos > tabla de defectos
                Dictionary<string, int> contadorDefectos = new Dictionary<string, int>();

                // defecto is loaded by LoadDefectos. If it is still null, this loop throws and the
                // general catch below shows the error.
                foreach (DataRow row in defecto.Rows)
                {
                    string nombreDefecto = row["NombreDefecto"].ToString();
                    contadorDefectos[nombreDefecto] = 0; // Inicializar contador en 0
                }
                // Itera por los registros para contar los defectos
                foreach (var registro in registrosDefectos)
                {
                    Console.WriteLine(registro.Defecto);
                    // Example: entries OK, OK and Raya give oktotal 2, ngtotal 1, piezastotal 3,
                    // and Raya counted once. A non-OK name missing from the defect table adds to
                    // ngtotal but to no per-defect count.
                    if (registro.Defecto != "OK")
                    {
                        // Si el defecto existe en el diccionario, incrementa su contador
                        if (contadorDefectos.ContainsKey(registro.Defecto))
                        {
                            contadorDefectos[registro.Defecto]++;
                        }
                        // 🔹 Sumar defectos a ngtotal
                        Program.ngtotal++;

                    }
                    else
                    {
                        // 🔹 Sumar OK a oktotal
                        Program.oktotal++;
                    }
                }

                Console.WriteLine(Program.ngtotal);
                Console.WriteLine(Program.oktotal);
                // 🔹 Mostrar totales de defectos
                System.Text.StringBuilder mensajeTotales = new System.Text.StringBuilder();
                mensajeTotales.AppendLine("Totales de defectos:");
                int piezastotal = Program.ngtotal + Program.oktotal;
                // 🔹 Obtener la hora actual formateada
                DateTime horaActual = DateTime.Now;
                string horaFormato = horaActual.ToString("HH:mm:ss");
                // Obtener la fecha de hoy formateada
                DateTime fechaHoy = DateTime.Now;
                string fechaFormateada = fechaHoy.ToString("yyyy-MM-dd");
                // 🔹 Si hay registros, toma el primero

                var registroUnico = registrosDefectos.FirstOrDefault();
                // With no inspection entries nothing is sent, but the message still shows and the
                // totals are still reset.
                if (registroUnico != null)
                {
                    int totalOk = Program.oktotal > 0 ? Program.oktotal : 0;
                    Console.WriteLine("entrando a gp12 insert");
                    // Altagp12 runs on a worker thread through Task.Run, so the UI stays
                    // responsive while the row is inserted.
                    bool registroExitoso = await Task.Run(() => ConsultaReporte.Altagp12(registroUnico.NumSerie, fechaFormateada,
                        horaFormato, Program.ngtotal, totalOk, "Linea 2", piezastotal, contadorDefectos, Program.nomina));
                    if (registroExitoso)
                    {
                        mensajeTotales.AppendLine($"Datos de producción registrados para {registroUnico.NumSerie}.\n TOTAL DE OK:  {Program.oktotal}  TOTAL DE NG: {Program.ngtotal}");
                        panelDefectos.Visible = false;
                        chart1.Series.Clear();
                        defectoManager?.LimpiarChart(chart1);
                        label2.Visible = false;
                        label10.Text = "|Total OK:           |Total NG:";
                        lblContador.Text = "Contador: " + con.ToString();
                        registroExitoso = false;
                    }
                    else
                    {
                        mensajeTotales.AppendLine("Error al registrar datos de producción.");
                    }

                }

                MostrarMensajeTemporal(mensajeTotales.ToString()+"Conteo de Defectos", 2);
                // The totals are zeroed after each attempt that reaches this line, whether it
                // succeeded or not, so they never carry over into the next box.
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }
            catch (MySqlException mysqlEx)
            {
                // Aquí capturas errores específicos de MySQL (por ejemplo, conexión fallida)
                MessageBox.Show(
                    "Hubo un problema al conectar con la base de datos para guardar. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\n" +
                    $"Detalles técnicos: {mysqlEx.Message}",
                    "Error de Conexión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ocurrió un error inesperado:\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Logs the text in txtCodigo as one RegistroDefecto, either "OK" or a defect name. It is
        /// numbered by def, carries Program.descripcion as NumSerie and records the time only to
        /// the minute. Empty text only refocuses. Because lastRegisterTime is updated, a scan
        /// within half a second after a defect entry is also refused.
        /// </summary>
        private void Next()
        {
            if (txtCodigo.Text != "")
            {
                fecha = DateTime.Now.ToString("yyyy-MM-dd");
                hora = DateTime.Now.ToString("HH:mm");
                def++;
                registrosDefectos.Add(new RegistroDefecto { Id = def, NumSerie = Program.descripcion, Fecha = fecha, Hora = hora, Defecto = txtCodigo.Text, LineaPintura = "Linea 2" });
                label3.Text = def.ToString();

                numserie = "";
                fecha = "";
                hora = "";

                lblContador.Text = "Contador: " + con.ToString();

                lastRegisterTime = DateTime.Now; // Guarda el último registro
                txtCodigo.Text = "";

                txtCodigo.Clear(); // Borra el texto en el TextBox
            }
            txtCodigo.Focus();
        }

        /// <summary>
        /// After supervisor approval, clears the current box's count, list and grid progress but
        /// keeps the model, so the box restarts at place 1. registrosTemporales is not cleared, so
        /// a P label count from before the restart is still refused as repeated. The 2-minute check
        /// is stopped here and not restarted.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (txtModelo.Text != "")
            {
                ModeloCambio modelo = new ModeloCambio("No de Nomina de Supervisor para reiniciar",0);
                modelo.ShowDialog();
                if (Program.cambio == "SI")
                {
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    lblContador.Text = "Contador: " + con.ToString();
                    listHistorial.Items.Clear();

                    celdaActual = 0;
                    if (updateTimer == null)
                    {
                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    if (Program.inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                    }
                    def = 0;
                    Console.WriteLine(con);
                    panelCaja.Invalidate();
                }
            }
        }
        /// <summary>
        /// Closes the station. With a box active it first needs supervisor approval; it then clears
        /// state, stops the timers, closes the serial port and closes the form. An idle station
        /// takes the second block, which does the same without approval. After approval btnIniciar
        /// is enabled before Close is called, so the second block also runs.
        /// </summary>
        private void ResetearPrograma()
        {
            if (!btnIniciar.Enabled)
            {
                timerCodigo.Stop();
                timerFoto.Stop();
                ModeloCambio modelo = new ModeloCambio("No de Nomina de supervisor para cerrar",0);
                modelo.ShowDialog();
                if (Program.cambio == "SI")
                {
                    con = 0;
                    dtWorkOrder?.Clear();
                    dtMaterials?.Clear();
                    hora = "";
                    if (updateTimer == null)
                    {
                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    if (defectoManager == null)
                    {
                    }
                    else
                    {
                        defectoManager.LimpiarChart(chart1);
                    }
                    id = "";
                    fecha = "";

                    if (Program.inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label10.Visible = false;
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                    }
                    // Zeroing Filas and Columnas together with debeDibujar leaves the grid undrawn
                    // until a new model computes it.
                    Filas = 0;
                    Columnas = 0;
                    debeDibujar = false;
                    chart1.Series.Clear();
                    registrosDefectos.Clear();
                    def = 0;
                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    Program.snp = 0;
                    Program.cambio = "";
                    Program.clientem = "";
                    Program.area = "";
                    picModelo.Image = null;
                    Program.imagenModelo = null;
                    timerCodigo.Stop();
                    DetenerTemporizador();
                    wo.Enabled = false;
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    if (defectoManager == null)
                    {
                    }
                    else
                    {
                        defectoManager.LimpiarChart(chart1);
                    }
                    // The port is closed only if it is open; otherwise the console notes it.
                    if (puerto != null && puerto.IsOpen)
                    {
                        puerto.Close();
                        Console.WriteLine("Puerto cerrado correctamente.");
                    }
                    else
                    {
                        Console.WriteLine("El puerto ya está cerrado o no fue abierto correctamente.");
                    }
                    btnIniciar.Enabled = true;
                    Process[] proce = Process.GetProcesses();
                    Console.WriteLine(con);
                    foreach (Process proc in proce)
                    {
                        proc.Close();
                    }
                    this.Close();
                }
            }
            if (btnIniciar.Enabled)
            {
                Filas = 0;
                Columnas = 0;
                debeDibujar = false;
                con = 0;
                hora = "";
                id = "";
                fecha = "";
                Program.nombre = "";
                Program.modelo = "";
                Program.nomina = "";
                Program.clientem = "";
                Program.snp = 0;
                Program.area = "";
                DetenerTemporizador();
                picModelo.Image = null;
                if (defectoManager == null)
                {
                }
                else
                {
                    defectoManager.LimpiarChart(chart1);
                }
                if (updateTimer == null)
                {
                }
                else
                {
                    updateTimer.Stop();
                }
                if (Program.inspeccion == "SI")
                {
                    chart1.Visible = false;
                    panelDefectos.Visible = false;
                    label3.Text = "0";
                    chart1.Series.Clear();
                    registrosDefectos.Clear();
                    label10.Visible = false;
                }
                def = 0;
                wo.Enabled = false;
                Program.imagenModelo = null;
                timerCodigo.Stop();
                dtWorkOrder?.Clear();
                dtMaterials?.Clear();
                timerFoto.Stop();
                listHistorial.Items.Clear();
                btnIniciar.Enabled = true;
                Process[] proce = Process.GetProcesses();
                Console.WriteLine(con);
                if (puerto != null && puerto.IsOpen)
                {
                    puerto.Close();
                    Console.WriteLine("Puerto cerrado correctamente.");
                }
                else
                {
                    Console.WriteLine("El puerto ya está cerrado o no fue abierto correctamente.");
                }
                foreach (Process proc in proce)
                {
                    proc.Close();
                }
                this.Close();
            }
        }

        private void txtModelo_TextChanged(object sender, EventArgs e)
        {

        }

        private void txtCodigoWO_TextChanged(object sender, EventArgs e)
        {

        }

        private void listHistorial_SelectedIndexChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Attaches the upload handler once and starts the 3-minute timer with AutoReset, so it
        /// keeps firing for the life of the process, independent of which form instance is open.
        /// </summary>
        public static void IniciarTimer()
        {
            if (_timerSuscrito) return;
            _timerSuscrito = true;
            _timer.Elapsed += async (sender, e) => await VerificarYSubirRegistrosAsync();
            _timer.AutoReset = true;
            _timer.Start();
        }
        /// <summary>
        /// Opens a central connection with a 3-second cancellation and disposes it right away. A
        /// timeout returns false with a console note; other errors are logged to the file and also
        /// return false.
        /// </summary>
        public static async Task<bool> ProbarConexionSQLAsync()
        {
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3))) // 🔹3 segundos como máximo
            {
                try
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync(cts.Token);
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine("Conexión cancelada por tiempo de espera.");
                    return false;
                }
                catch (Exception ex)
                {
                    await EscribirLogErrorAsync(ex);
                    return false; // 🔹 Retorna false si hay error
                }
            }
        }

        /// <summary>
        /// Runs on each 3-minute tick. It tests the central connection, reads every local row, and
        /// if there are rows and a connection, inserts them in one transaction; only after the
        /// commit are exactly those ids deleted locally. Rows left over are tried again on the next
        /// tick. The connection test runs before the local read, so it runs even when nothing is
        /// pending.
        /// </summary>
        private static async Task VerificarYSubirRegistrosAsync()
        {
            bool conexionOK = await ProbarConexionSQLAsync();

            // 🔹 Primero, verificar si hay registros en SQLite antes de cualquier otra operación
            var registros = await ObtenerRegistrosSQLiteAsync();
            if (registros.Count == 0)
            {
                Console.WriteLine("No hay registros pendientes en SQLite.");
                return; // Salir del método si no hay registros
            }

            if (!conexionOK)
            {
                Console.WriteLine("No hay conexión a SQL Server. Se intentará nuevamente en 3 minutos.");
                return;
            }

            Console.WriteLine("Conexión establecida. Buscando registros en SQLite...");

            Console.WriteLine($"Se encontraron {registros.Count} registros. Subiéndolos a SQL Server en una sola transacción...");

            bool insertados = await InsertarRegistrosEnSQLServerAsync(registros);
            if (insertados)
            {
                await EliminarRegistrosSQLiteAsync(registros.Select(r => r.Id).ToList());
            }
        }
        /// <summary>
        /// Reads every row of Reportes; WorkOrder may be null. On any error, including a missing
        /// table before GuardarEnSQLiteAsync first creates it, the error is logged and the rows
        /// read so far are returned, possibly none.
        /// </summary>
        private static async Task<List<Registro>> ObtenerRegistrosSQLiteAsync()
        {
            var registros = new List<Registro>();
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
                {
                    await conn.OpenAsync();
                    string query = "SELECT Id, CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area FROM Reportes";

                    using (var cmd = new System.Data.SQLite.SQLiteCommand(query, conn))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            registros.Add(new Registro
                            {
                                Id = reader.GetInt32(0),
                                NumSerie = reader.GetString(1),
                                Fecha = reader.GetString(2),
                                Hora = reader.GetString(3),
                                WorkOrder = reader.IsDBNull(4) ? null : reader.GetString(4),
                                NoLugarEnCaja = reader.GetInt32(5), // Asegúrate de leer este campo
                                Area = reader.GetString(6)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }
            return registros;
        }

        /// <summary>
        /// The integer ids are joined into the IN list; for example 4, 5 and 9 become IN (4,5,9). A
        /// failure is only logged, so those rows remain and may be uploaded again on the next tick.
        /// </summary>
        private static async Task EliminarRegistrosSQLiteAsync(List<int> ids)
        {
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
                {
                    await conn.OpenAsync();
                    string query = "DELETE FROM Reportes WHERE Id IN (" + string.Join(",", ids) + ")";

                    using (var cmd = new System.Data.SQLite.SQLiteCommand(query, conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }
        }

        /// <summary>
        /// Copies the SQLite rows into the central table. Area is taken from the stored column of
        /// each row.
        /// </summary>
        private static async Task<bool> InsertarRegistrosEnSQLServerAsync(List<Registro> registros)
        {
            // Each statement inserts one row and returns its new id through LAST_INSERT_ID on the
            // same connection and transaction.
            string sql = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area)
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area);
    SELECT LAST_INSERT_ID();";
            try
            {
                using (var conn =  Conexion.ObtenerConexion())
                {
                    await conn.OpenAsync();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            var idsInsertadosTemp = new List<int>();

                            foreach (var registro in registros)
                            {
                                using (var cmd = new MySqlCommand(sql, conn, transaction))
                                {
                                    cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                                    cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                                    cmd.Parameters.AddWithValue("@Hora", registro.Hora);
                                    cmd.Parameters.AddWithValue("@WorkOrder", registro.WorkOrder ?? (object)DBNull.Value);
                                    cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);
                                    cmd.Parameters.AddWithValue("@Area", registro.Area);

                                    var result = await cmd.ExecuteScalarAsync();
                                    // Only rows still without a work order collect their new ids.
                                    // Rows stamped locally already carry one.
                                    if (registro.WorkOrder == null && result != null && int.TryParse(result.ToString(), out int idInsertado))
                                    {
                                        idsInsertadosTemp.Add(idInsertado);
                                    }
                                }
                            }

                            transaction.Commit();
                            // Central ids of rows still without a work order join the current
                            // box's list, so they get the next work order stamped on them.
                            lock (idsInsertados) { idsInsertados.AddRange(idsInsertadosTemp); }
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Any row error rolls back the whole batch and deletes nothing
                            // locally, so the same rows are retried next time.
                            transaction.Rollback();
                            await EscribirLogErrorAsync(ex);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                return false;
            }
        }


        // Método para guardar el último registro en MySQL o, si falla, en SQLite
        private async Task GuardarRegistrosEnBaseDeDatosAsync()
        {
            // Saves only the last registro. The central insert goes first, with no work order. A
            // returned id goes to idsInsertados; a -1 or an exception stores the piece in SQLite
            // and keeps its local id in idsNoSubidos. Either way, ActualizarWorkOrderAsync later
            // stamps the work order. Example: if the central insert fails only for piece 5 of a
            // box of 24, piece 5 waits in idsNoSubidos and the others in idsInsertados.
            if (registrosTemporales == null || registrosTemporales.Count == 0) return;
            try
            {
                var registro = registrosTemporales.Last();

                // The Parametro from P labels is passed along. Area and station are read from
                // Program at save time, not stored on the registro.
                int idInsertado = await ConsultaReporte.AltaAsync(registro.NumSerie, registro.Fecha, registro.Hora, null, registro.NoLugarEnCaja, Program.area, Program.estacion, registro.Parametro,null, null);
                if (idInsertado != -1)
                {
                    Console.WriteLine($"ORIGINAL REGISTRO A SQL SERVER{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");
                    lock (idsInsertados) { idsInsertados.Add(idInsertado); }   // 🔹 Lo manda a combinar
                }
                else
                {
                    Console.WriteLine($"local REGISTRO A SQL lite{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");

                    int idSQLite = await GuardarEnSQLiteAsync(registro);
                    if (idSQLite != -1) idsNoSubidos.Add(idSQLite);  // 🔹 Combina con WorkOrder más adelante
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                int idSQLite = await GuardarEnSQLiteAsync(registrosTemporales.Last());
                if (idSQLite != -1) idsNoSubidos.Add(idSQLite);
            }
        }

        // Método unificado para actualizar ambos lugares
        public static async Task<bool> ActualizarWorkOrderAsync(string workOrder)
        {
                // The central update runs first, then the local one. The result is true when
                // either changed at least one row. Each id list is cleared only when its update
                // affects a row, so ids that failed wait for the next work order.
                bool actualizadoSQL = await ActualizarWorkOrderSQLAsync(workOrder);
                bool actualizadoSQLite = await ActualizarWorkOrderSQLiteAsync(workOrder);
                return actualizadoSQL || actualizadoSQLite;
        }

        // Método para actualizar MySQL
        private static async Task<bool> ActualizarWorkOrderSQLAsync(string workOrder)
        {
            // The id list is copied into the statement while the lock is held, so the upload
            // thread cannot change it during the join; the work order itself goes in as a
            // parameter.
            string sql;
            lock (idsInsertados)
            {
                if (idsInsertados.Count == 0) return false;

                sql = "UPDATE Reporte SET WorkOrder = @workOrder WHERE Id IN (" + string.Join(",", idsInsertados) + ")";
            }

            try
            {
                using (var conn = Conexion.ObtenerConexion())
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    await conn.OpenAsync();
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();
                    if (rowsAffected > 0)
                    {
                        lock (idsInsertados) { idsInsertados.Clear(); }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }
            return false;
        }

        /// <summary>
        /// Stamps the work order on local rows. Once stamped, those rows upload with their work
        /// order, so the background upload does not add them to idsInsertados.
        /// </summary>
        private static async Task<bool> ActualizarWorkOrderSQLiteAsync(string workOrder)
        {
            if (idsNoSubidos.Count == 0) return false;

            string sql = "UPDATE Reportes SET WorkOrder = @workOrder WHERE Id IN (" + string.Join(",", idsNoSubidos) + ")";

            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, conn))
                {
                    await conn.OpenAsync();
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();
                    if (rowsAffected > 0)
                    {
                        idsNoSubidos.Clear();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }
            return false;
        }
        /// <summary>
        /// Appends the time, message, stack trace and an 80-dash line to C:\logs\error.log,
        /// creating the folder if needed. The file is opened with FileShare.ReadWrite, and an
        /// IOException is retried up to 3 times, 100 ms apart. Any other failure goes only to the
        /// console.
        /// </summary>
        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            string logPath = Path.Combine(@"C:\logs", "error.log");
            string directoryPath = Path.GetDirectoryName(logPath);

            try
            {
                // Verifica si el directorio existe, si no lo crea
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                Console.WriteLine("Guardando Archivo");
                int reintentos = 3;
                int intento = 0;
                while (intento < reintentos)
                {
                    try
                    {
                        using (var fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (var writer = new StreamWriter(fileStream))
                        {
                            await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                            await writer.WriteLineAsync(ex.StackTrace);
                            await writer.WriteLineAsync(new string('-', 80));
                            // Leaving through break disposes the writer and ends the retries after
                            // a successful write.
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        await Task.Delay(100); // Reintentar después de un breve tiempo
                    }
                    intento++;
                }
            }
            catch (Exception logEx)
            {
                Console.WriteLine("Error en la escritura del log: " + logEx.Message);
            }
        }
        /// <summary>
        /// Creates Reportes if it is missing, then inserts the piece with no work order,
        /// Program.area and Program.estacion. It returns last_insert_rowid, or -1 on failure. The
        /// row keeps its place number, so the upload can copy it.
        /// </summary>
        private async Task<int> GuardarEnSQLiteAsync(Registro registro)
        {
            try
            {
                using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={Program.dbPath};Version=3;"))
                {
                    await conn.OpenAsync();

                    // Crear la tabla si no existe
                    string createTableQuery = @"
            CREATE TABLE IF NOT EXISTS Reportes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CodigoQR TEXT,
                Fecha TEXT,
                Hora TEXT,
                WorkOrder TEXT,
                NoLugarEnCaja INTEGER,
                Area TEXT,
                numestacion
            );";

                    // The create runs before every insert, so the first fallback save on a new
                    // machine also creates the table that the upload reads.
                    using (var cmd = new System.Data.SQLite.SQLiteCommand(createTableQuery, conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // Insertar el registro
                    string insertQuery = @"
            INSERT INTO Reportes (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion)
            VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @numestacion);
            SELECT last_insert_rowid();";

                    using (var cmd = new System.Data.SQLite.SQLiteCommand(insertQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                        cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                        cmd.Parameters.AddWithValue("@Hora", registro.Hora);
                        cmd.Parameters.AddWithValue("@WorkOrder", DBNull.Value);
                        cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);
                        cmd.Parameters.AddWithValue("@Area", Program.area);
                        cmd.Parameters.AddWithValue("@numestacion", Program.estacion);

                        var result = await cmd.ExecuteScalarAsync();
                        // The id comes back as a scalar and is parsed to int; if it is missing or
                        // cannot be parsed, -1 is returned.
                        return (result != null && int.TryParse(result.ToString(), out int idSQLite)) ? idSQLite : -1;
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                return -1;
            }
        }

        /// <summary>
        /// Called from ProcesarOrden on the worker thread; Invoke closes the window on its own
        /// thread. It does nothing when no loading window is showing, as during the 2-minute check.
        /// </summary>
        private void CerrarLoading()
        {
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke((System.Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }

        /// <summary>
        /// Runs on a worker thread. It finds the work order by part number, then by customer part
        /// number, and refuses it when fewer than SNP pieces remain on the plan. It then loads the
        /// materials and refuses when CheckMaterialsAvailability fails. dtWorkOrder and dtMaterials
        /// keep the last tables fetched, even after a refusal.
        /// </summary>
        public bool ProcesarOrden(string numeroParte, string numeroParteCliente)
        {
            Console.WriteLine(numeroParte + "  /   " + numeroParteCliente);
            // Obtener los datos relacionados con la Work Order
            dtWorkOrder = Consulta_Altas.SAP.WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParte, "C001");

            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                var workOrderActual = dtWorkOrder.Rows[0];

                double planOriginal = Convert.ToDouble(workOrderActual["FGCantPlan"]);
                double cantOK = Convert.ToDouble(workOrderActual["FGCantOK"]);
                double cantScr = Convert.ToDouble(workOrderActual["FGCantScr"]);
                double snp = Convert.ToDouble(workOrderActual["SNP"]);

                // Example: a plan of 1000 with 960 OK and 20 scrap leaves 20. With SNP 24 the
                // order is refused. Only the first row is checked.
                double piezasDisponibles = planOriginal - (cantOK + cantScr);
                if (piezasDisponibles < snp)
                {
                    CerrarLoading();
                    MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }

                // La última Work Order es viable, procedemos a los materiales
            }
            else
            {
                // Fallback lookup with the customer part number, checked by the same rule on its
                // first row.
                dtWorkOrder = Consulta_Altas.SAP.WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, "C001");
                if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                {
                    var workOrderActual = dtWorkOrder.Rows[0];

                    double planOriginal = Convert.ToDouble(workOrderActual["FGCantPlan"]);
                    double cantOK = Convert.ToDouble(workOrderActual["FGCantOK"]);
                    double cantScr = Convert.ToDouble(workOrderActual["FGCantScr"]);
                    double snp = Convert.ToDouble(workOrderActual["SNP"]);

                    double piezasDisponibles = planOriginal - (cantOK + cantScr);
                    if (piezasDisponibles < snp)
                    {
                        CerrarLoading();
                        MostrarMensajeTemporal("❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        return false;
                    }
                }
                else
                {
                    CerrarLoading();
                    MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }
            }
            Console.WriteLine("\n--- Datos de la Work Order ---");
            foreach (DataRow row in dtWorkOrder.Rows)
            {
                Console.WriteLine($"Work Order: {row["Work Order"]}, " +
                                  $"Número Parte: {row["Número Parte"]}, " +
                                  $"Descripción: {row["Descripción"]}, " +
                                  $"SNP: {row["SNP"]}, " +
                                  $"Unid por Pallet: {row["Unid por Pallet"]}, " +
                                  $"FGAlm: {row["FGAlm"]}, " +
                                  $"FGCantPlan: {row["FGCantPlan"]}, " +
                                  $"FGCantOK: {row["FGCantOK"]}, " +
                                  $"FGCantScr: {row["FGCantScr"]}, " +
                                  $"Etiqueta Indivual: {row["EtiquetaIndividual"]}");
            }
            // Materials are requested for the first row's work order and its SNP.
            string workOrder = dtWorkOrder.Rows[0]["Work Order"].ToString();
            int snpp = Convert.ToInt32(dtWorkOrder.Rows[0]["SNP"]);

            dtMaterials = Consulta_Altas.SAP.WorkS.ObtenerDatosPorWorkOrder(workOrder, snpp);

            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {
                CerrarLoading();
                MostrarMensajeTemporal("❌ No se encontraron datos para la Work Order. \nArea Correspondiente : IT(SISTEMAS)", 6);
                return false;
            }

            // A shortage stops production, and the materials window opens so the operator can see
            // what is missing.
            bool disponibilidad = Consulta_Altas.SAP.WorkS.CheckMaterialsAvailability(dtMaterials);

            if (!disponibilidad)
            {
                CerrarLoading();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufctura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);

                // The window is opened on the UI thread, since this code runs on the worker thread.
                this.Invoke((MethodInvoker)(() =>
                {
                    // Verificar si la ventana ya está abierta
                    Form formAbierto = Application.OpenForms["dgvWO"];
                    // Looks up an open form named dgvWO. Invoke keeps this worker thread waiting
                    // until the dialog closes; a 30-second timer that closes the dialog is handed
                    // to SetTimer.
                    if (formAbierto == null)
                    {
                        // Crear y mostrar la ventana de WO
                        dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);

                        // Timer para cerrar la ventana automáticamente
                        System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                        timerDGVWO.Interval = 30000; // 30 segundos
                        timerDGVWO.Tick += (tSender, tEventArgs) =>
                        {
                            formWO.Close();
                            timerDGVWO.Stop();
                        };
                        formWO.SetTimer(timerDGVWO);
                        formWO.ShowDialog();  // Mostrar como diálogo
                    }
                    else
                    {
                        formAbierto.BringToFront();  // Traer al frente si ya está abierta
                    }
                }));

                return false;
            }

            // Mostrar los datos de los materiales en consola
            Console.WriteLine("\n--- Detalle de Materiales ---");
            foreach (DataRow row in dtMaterials.Rows)
            {
                Console.WriteLine($"Work Order: {row["WO"]}, " +
                                  $"Componente: {row["Componente"]}, " +
                                  $"Descripción: {row["Descripcion"]}, " +
                                  $"CantPln: {row["CantPln"]}, " +
                                  $"CantAct: {row["CantAct"]}, " +
                                  $"CantBal: {row["CantBal"]}, " +
                                  $"Almacén: {row["Almacen"]}, " +
                                  $"Ubicación: {row["Ubicacion"]}, " +
                                  $"MatUndBOM: {row["MatUndBOM"]}, " +
                                  $"Cantidad Almacen: {row["CantDisAlm"]}, " +
                                  $"Cantidad Dif: {row["DifCantd"]}");
            }
            CerrarLoading();
            Console.WriteLine("✅ Hay suficiente material para continuar.");
            return true;
        }
        // Función para mostrar loading y ejecutar ProcesarOrden en un hilo

        private async Task<bool> EjecutarProceso()
        {

            // A black background with a black TransparencyKey leaves only the GIF visible, in a
            // 700 × 154 top-most window centred on screen.
            loadingForm = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.Black,
                TransparencyKey = Color.Black,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                Size = new System.Drawing.Size(700, 154),  // Ajusta el tamaño para que se vea bien el GIF
                ShowInTaskbar = false
            };

            PictureBox loadingGif = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = global::BelreVex.Properties.Resources.loge,  // GIF animado de carga
                BackColor = Color.Transparent
            };
            loadingForm.Controls.Add(loadingGif);
            loadingForm.Show();
            // DoEvents and Refresh paint the loading window before the long check starts.
            Application.DoEvents();
            this.Refresh();  // Fuerza la actualización de la interfaz

            // The model text is read here, on the UI thread, because ProcesarOrden runs on a
            // worker thread that should not touch controls.
            string textoModelo = txtModelo.Text;
            bool puedeContinuar = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));

            // ProcesarOrden usually closes the window already. This closes it if it is still
            // visible and clears loadingForm.
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke((System.Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
            if (!puedeContinuar)
            {
                return false;
            }
            return true;
        }
        // Evento que se ejecuta cada 2 minutos
        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // Every 2 minutes, ProcesarOrden runs again with the model text read on the UI thread.
            // A failure disables scanning and shows the work order window. A later pass enables
            // scanning again unless the part number box is waiting.
            string textoModelo = txtModelo.Text;
            bool resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));

            if (!resultado)
            {
                txtCodigo.Enabled = false;

                // Verificar si la vista propia ya está abierta
                Form formAbierto = Application.OpenForms["dgvWO"];
                // The window opens only if no form named dgvWO is open; its close timer is set to
                // 25 seconds.
                if (formAbierto == null)
                {// SIEMPRE SE VAA A ABRIR SI ES QUE NO ESTA ABIERTA

                    // Abrir la vista propia
                    dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);

                    // Timer para cerrar la ventana después de 25 segundos
                    System.Windows.Forms.Timer timerDGVWO = new System.Windows.Forms.Timer();
                    timerDGVWO.Interval = 25000; // 25 segundos
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();  // Cierra la ventana
                        timerDGVWO.Stop(); // Detiene el timer
                    };
                    formWO.SetTimer(timerDGVWO); // Pasa el timer al formulario
                    formWO.ShowDialog(); // Muestra la ventana de forma sincrónica
                }
                else
                {
                    // Si ya está abierta, simplemente la traemos al frente
                    formAbierto.BringToFront();
                }
            }
            else
            {
                // If scanning is already enabled nothing changes. If the part number box is
                // showing, focus goes back there instead of re-enabling scanning.
                if (txtCodigo.Enabled)
                {
                    txtCodigo.Enabled = true;
                }
                else
                {
                    if (txtCodigoWO.Visible)
                    {
                        txtCodigoWO.Focus(); // Regresar el foco AL QR CUANDO SE ACABE EL TIEMPO
                    }
                    else
                    {
                        txtCodigo.Enabled = true;
                        MostrarMensajeTemporal("✅ Procediendo con la producción.", 2);
                        txtCodigo.Focus();
                    }
                }
            }
        }
        private void btnRep_Click(object sender, EventArgs e)
        {
            // Opens the operator review dialog, then returns focus to whichever input is active.
            OperadorRes ModRep = new OperadorRes();
            ModRep.ShowDialog();
            if (txtCodigo.Enabled || txtCodigoWO.Enabled)
            {
            }
            else
            {
                    this.txtModelo.Focus();
            }
            if (txtModelo.Enabled || txtCodigoWO.Enabled)
            {
            }
            else
            {
                txtCodigo.Focus();
            }
        }

        private void wo_Click(object sender, EventArgs e)
        {
            // Shows the last fetched work order and materials tables; the button is enabled only
            // after a SAP check passes.
            dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
            formWO.ShowDialog();  // Mostrar como diálogo
        }

        private void imp_Click(object sender, EventArgs e)
        {
            // Reprints the box label after supervisor approval.
            ModeloCambio modelo = new ModeloCambio("No de Nomina de supervisor para cerrar",0);
            modelo.ShowDialog();
            if (Program.cambio == "SI")
            {
                // With SNP 0 the label shows one piece, giving barcode text of the form
                // WO:0|PN:model|SNP:1|QTY:1|USER:name.
                var piezas = Program.snp > 0 ? Program.snp.ToString() : "1";
                var cantidad = piezas;
                var unidad = "PCS";
                var codigodebarras = "WO:0|PN:" + txtModelo.Text + "|SNP:" + piezas + "|QTY:" + cantidad + "|USER:" + Program.nombre;


                LabelPrinter.PrintDynamicLabel("PRINTERWO", "0", Program.descripcion ?? "", txtModelo.Text ?? "",
                       System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                       Program.nombre ?? "", "", piezas, cantidad, unidad, codigodebarras);
                        Program.cambio = "";
            }
        }

        /// <summary>
        /// Disposes the components container, which holds timerFoto, timerCodigo and the two
        /// binding sources created with it, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for a 1920 × 1032 borderless form. txtModelo, txtCodigo, txtWO and
        /// txtCodigoWO start disabled; txtCodigo, txtWO, txtCodigoWO, panelDefectos and chart1
        /// start hidden. timerFoto ticks every 5 seconds and timerCodigo every 7,200,000 ms. The wo
        /// and operador buttons start disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MenuOperadorPIVA));
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIniciar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnIngeniero = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.wo = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.operador = new System.Windows.Forms.ToolStripButton();
            this.btnimp = new System.Windows.Forms.ToolStripButton();
            this.label1 = new System.Windows.Forms.Label();
            this.txtCodigo = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.timerFoto = new System.Windows.Forms.Timer(this.components);
            this.timerCodigo = new System.Windows.Forms.Timer(this.components);
            this.txtModelo = new System.Windows.Forms.TextBox();
            this.lblContador = new System.Windows.Forms.Label();
            this.labelSNP = new System.Windows.Forms.Label();
            this.txtWO = new System.Windows.Forms.TextBox();
            this.labelWO = new System.Windows.Forms.Label();
            this.txtCodigoWO = new System.Windows.Forms.TextBox();
            this.listHistorial = new System.Windows.Forms.ListView();
            this.modeloBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modelo = new BelreVex.Classes_Modelo_labels.Modelo();
            this.modeloDS = new BelreVex.Classes_Modelo_labels.ModeloDS();
            this.modeloDSBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.modeloTableAdapter = new BelreVex.Classes_Modelo_labels.ModeloTableAdapters.ModeloTableAdapter();
            this.panelDefectos = new System.Windows.Forms.Panel();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.label10 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.panelCaja = new System.Windows.Forms.Panel();
            this.label4 = new System.Windows.Forms.Label();
            this.picModelo = new System.Windows.Forms.PictureBox();
            this.a = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.modeloBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDS)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDSBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picModelo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.a)).BeginInit();
            this.SuspendLayout();
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator5,
            this.btnIniciar,
            this.toolStripSeparator1,
            this.btnIngeniero,
            this.toolStripSeparator3,
            this.btnCancelar,
            this.toolStripSeparator2,
            this.wo,
            this.toolStripSeparator4,
            this.operador,
            this.btnimp});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 941);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1920, 91);
            this.tlstrpFooter.TabIndex = 29;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.AutoSize = false;
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(70, 85);
            // 
            // btnIniciar
            // 
            this.btnIniciar.AutoSize = false;
            this.btnIniciar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIniciar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIniciar.Image = ((System.Drawing.Image)(resources.GetObject("btnIniciar.Image")));
            this.btnIniciar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIniciar.Name = "btnIniciar";
            this.btnIniciar.Size = new System.Drawing.Size(97, 97);
            this.btnIniciar.Text = "Iniciar";
            this.btnIniciar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIniciar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIniciar.Click += new System.EventHandler(this.btnIniciar_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnIngeniero
            // 
            this.btnIngeniero.AutoSize = false;
            this.btnIngeniero.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnIngeniero.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnIngeniero.Image = ((System.Drawing.Image)(resources.GetObject("btnIngeniero.Image")));
            this.btnIngeniero.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            this.btnIngeniero.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnIngeniero.Name = "btnIngeniero";
            this.btnIngeniero.Size = new System.Drawing.Size(97, 97);
            this.btnIngeniero.Text = "Modelo";
            this.btnIngeniero.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnIngeniero.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnIngeniero.Click += new System.EventHandler(this.btnIngeniero_Click);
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
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(97, 97);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.AutoSize = false;
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(70, 85);
            // 
            // wo
            // 
            this.wo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.wo.Enabled = false;
            this.wo.Image = ((System.Drawing.Image)(resources.GetObject("wo.Image")));
            this.wo.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.wo.Name = "wo";
            this.wo.Size = new System.Drawing.Size(99, 88);
            this.wo.Text = "WorOrderDetails";
            this.wo.Click += new System.EventHandler(this.wo_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(6, 91);
            // 
            // operador
            // 
            this.operador.AutoSize = false;
            this.operador.Enabled = false;
            this.operador.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.operador.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.operador.Image = global::BelreVex.Properties.Resources.repo__1_;
            this.operador.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.operador.Name = "operador";
            this.operador.Size = new System.Drawing.Size(97, 97);
            this.operador.Text = "Operador Rec";
            this.operador.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.operador.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.operador.Click += new System.EventHandler(this.btnRep_Click);
            // 
            // btnimp
            // 
            this.btnimp.AutoSize = false;
            this.btnimp.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnimp.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnimp.Image = ((System.Drawing.Image)(resources.GetObject("btnimp.Image")));
            this.btnimp.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnimp.Name = "btnimp";
            this.btnimp.Size = new System.Drawing.Size(97, 97);
            this.btnimp.Text = "Imprimir E";
            this.btnimp.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnimp.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnimp.Click += new System.EventHandler(this.imp_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.Control;
            this.label1.Location = new System.Drawing.Point(137, 99);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(195, 55);
            this.label1.TabIndex = 30;
            this.label1.Text = "Modelo:";
            // 
            // txtCodigo
            // 
            this.txtCodigo.Enabled = false;
            this.txtCodigo.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtCodigo.Location = new System.Drawing.Point(38, 281);
            this.txtCodigo.Name = "txtCodigo";
            this.txtCodigo.Size = new System.Drawing.Size(390, 49);
            this.txtCodigo.TabIndex = 43;
            this.txtCodigo.Visible = false;
            this.txtCodigo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtCodigo_KeyPress);
            this.txtCodigo.Leave += new System.EventHandler(this.txtCodigo_Leave);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Enabled = false;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.SystemColors.Control;
            this.label2.Location = new System.Drawing.Point(137, 223);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(190, 55);
            this.label2.TabIndex = 42;
            this.label2.Text = "Codigo:";
            this.label2.Visible = false;
            // 
            // timerFoto
            // 
            this.timerFoto.Interval = 5000;
            this.timerFoto.Tick += new System.EventHandler(this.timerFoto_Tick);
            // 
            // timerCodigo
            // 
            this.timerCodigo.Interval = 7200000;
            this.timerCodigo.Tick += new System.EventHandler(this.timerCodigo_Tick);
            // 
            // txtModelo
            // 
            this.txtModelo.Enabled = false;
            this.txtModelo.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtModelo.Location = new System.Drawing.Point(38, 157);
            this.txtModelo.Name = "txtModelo";
            this.txtModelo.Size = new System.Drawing.Size(390, 49);
            this.txtModelo.TabIndex = 45;
            this.txtModelo.TextChanged += new System.EventHandler(this.txtModelo_TextChanged);
            this.txtModelo.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtModelo_KeyPress);
            this.txtModelo.Leave += new System.EventHandler(this.txtModelo_Leave);
            // 
            // lblContador
            // 
            this.lblContador.AutoSize = true;
            this.lblContador.BackColor = System.Drawing.Color.SteelBlue;
            this.lblContador.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F);
            this.lblContador.Location = new System.Drawing.Point(651, 23);
            this.lblContador.Name = "lblContador";
            this.lblContador.Size = new System.Drawing.Size(236, 55);
            this.lblContador.TabIndex = 46;
            this.lblContador.Text = "Contador:";
            // 
            // labelSNP
            // 
            this.labelSNP.AutoSize = true;
            this.labelSNP.BackColor = System.Drawing.Color.SteelBlue;
            this.labelSNP.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F);
            this.labelSNP.Location = new System.Drawing.Point(1063, 23);
            this.labelSNP.Name = "labelSNP";
            this.labelSNP.Size = new System.Drawing.Size(149, 55);
            this.labelSNP.TabIndex = 47;
            this.labelSNP.Text = "SNP: ";
            // 
            // txtWO
            // 
            this.txtWO.Enabled = false;
            this.txtWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtWO.Location = new System.Drawing.Point(38, 393);
            this.txtWO.Name = "txtWO";
            this.txtWO.Size = new System.Drawing.Size(390, 49);
            this.txtWO.TabIndex = 48;
            this.txtWO.Visible = false;
            this.txtWO.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtWO_KeyPress);
            // 
            // labelWO
            // 
            this.labelWO.AutoSize = true;
            this.labelWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelWO.ForeColor = System.Drawing.SystemColors.Control;
            this.labelWO.Location = new System.Drawing.Point(28, 333);
            this.labelWO.Name = "labelWO";
            this.labelWO.Size = new System.Drawing.Size(404, 55);
            this.labelWO.TabIndex = 49;
            this.labelWO.Text = "Numero de Parte:";
            this.labelWO.Visible = false;
            // 
            // txtCodigoWO
            // 
            this.txtCodigoWO.Enabled = false;
            this.txtCodigoWO.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtCodigoWO.Location = new System.Drawing.Point(38, 391);
            this.txtCodigoWO.Name = "txtCodigoWO";
            this.txtCodigoWO.Size = new System.Drawing.Size(390, 49);
            this.txtCodigoWO.TabIndex = 50;
            this.txtCodigoWO.Visible = false;
            this.txtCodigoWO.TextChanged += new System.EventHandler(this.txtCodigoWO_TextChanged);
            this.txtCodigoWO.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtCodigoWO_KeyPress);
            // 
            // listHistorial
            // 
            this.listHistorial.HideSelection = false;
            this.listHistorial.Location = new System.Drawing.Point(0, 230);
            this.listHistorial.Name = "listHistorial";
            this.listHistorial.Size = new System.Drawing.Size(472, 249);
            this.listHistorial.TabIndex = 53;
            this.listHistorial.UseCompatibleStateImageBehavior = false;
            this.listHistorial.View = System.Windows.Forms.View.Details;
            // 
            // modeloBindingSource
            // 
            this.modeloBindingSource.DataMember = "Modelo";
            this.modeloBindingSource.DataSource = this.modelo;
            // 
            // modelo
            // 
            this.modelo.DataSetName = "Modelo";
            this.modelo.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // modeloDS
            // 
            this.modeloDS.DataSetName = "ModeloDS";
            this.modeloDS.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // modeloDSBindingSource
            // 
            this.modeloDSBindingSource.DataSource = this.modeloDS;
            this.modeloDSBindingSource.Position = 0;
            // 
            // modeloTableAdapter
            // 
            this.modeloTableAdapter.ClearBeforeFill = true;
            // 
            // panelDefectos
            // 
            this.panelDefectos.Location = new System.Drawing.Point(965, 102);
            this.panelDefectos.Name = "panelDefectos";
            this.panelDefectos.Size = new System.Drawing.Size(952, 520);
            this.panelDefectos.TabIndex = 54;
            this.panelDefectos.Visible = false;
            // 
            // chart1
            // 
            chartArea1.Name = "ChartArea1";
            this.chart1.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chart1.Legends.Add(legend1);
            this.chart1.Location = new System.Drawing.Point(965, 628);
            this.chart1.Name = "chart1";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chart1.Series.Add(series1);
            this.chart1.Size = new System.Drawing.Size(952, 310);
            this.chart1.TabIndex = 0;
            this.chart1.Text = "chart1";
            this.chart1.Visible = false;
            // 
            // label10
            // 
            this.label10.BackColor = System.Drawing.Color.SteelBlue;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            this.label10.Location = new System.Drawing.Point(1293, 23);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(369, 55);
            this.label10.TabIndex = 66;
            this.label10.Text = "|Total NG:\r\n";
            this.label10.Visible = false;
            // 
            // label3
            // 
            this.label3.BackColor = System.Drawing.Color.SteelBlue;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 32.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = System.Drawing.Color.Red;
            this.label3.Location = new System.Drawing.Point(1500, 17);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(140, 55);
            this.label3.TabIndex = 68;
            this.label3.Text = "0\r\n";
            this.label3.Visible = false;
            // 
            // panelCaja
            // 
            this.panelCaja.Location = new System.Drawing.Point(478, 183);
            this.panelCaja.Name = "panelCaja";
            this.panelCaja.Size = new System.Drawing.Size(917, 325);
            this.panelCaja.TabIndex = 69;
            // 
            // label4
            // 
            this.label4.BackColor = System.Drawing.Color.SteelBlue;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            this.label4.Location = new System.Drawing.Point(1631, 17);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(232, 55);
            this.label4.TabIndex = 70;
            this.label4.Text = "|Total NG:\r\n";
            this.label4.Visible = false;
            // 
            // picModelo
            // 
            this.picModelo.Location = new System.Drawing.Point(534, 105);
            this.picModelo.Name = "picModelo";
            this.picModelo.Size = new System.Drawing.Size(425, 501);
            this.picModelo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picModelo.TabIndex = 44;
            this.picModelo.TabStop = false;
            // 
            // a
            // 
            this.a.BackColor = System.Drawing.Color.SteelBlue;
            this.a.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.a.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.a.Location = new System.Drawing.Point(-1000, 0);
            this.a.Name = "a";
            this.a.Size = new System.Drawing.Size(2920, 96);
            this.a.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.a.TabIndex = 28;
            this.a.TabStop = false;
            // 
            // MenuOperadorPIVA
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(1920, 1032);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.panelCaja);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.picModelo);
            this.Controls.Add(this.panelDefectos);
            this.Controls.Add(this.listHistorial);
            this.Controls.Add(this.txtCodigoWO);
            this.Controls.Add(this.labelWO);
            this.Controls.Add(this.txtWO);
            this.Controls.Add(this.labelSNP);
            this.Controls.Add(this.lblContador);
            this.Controls.Add(this.txtModelo);
            this.Controls.Add(this.txtCodigo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.a);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MenuOperadorPIVA";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MenuOperador";
            this.Load += new System.EventHandler(this.MenuOperador_Load);
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.modeloBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDS)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.modeloDSBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picModelo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.a)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
