/*
 * Runs the station screen that counts scanned pieces into a box of Program.snp pieces and closes
 * each box against a work order. A one-second timer polls the newest row of a local SQLite Result
 * table. It pushes that row's part number into txtModelo (to start a box) or txtCodigo (to count a
 * piece) with a simulated Enter, so machine and scanner input share one path. Work-order and
 * material checks run on a worker thread through ProcesarOrden. Each piece goes to the MySQL
 * server or, failing that, to a local Reportes table, which a static three-minute timer uploads in
 * one transaction.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Operador;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using ZXing;
using Timer = System.Windows.Forms.Timer;

namespace BelreVex
{
    public partial class MenuOperadorPOKAYOKES : Form
    {
        public string id;
        /// <summary>
        /// Number of pieces counted into the current box. The box is full when it equals
        /// Program.snp, and every box close or reset sets it back to 0. The monitor also uses con
        /// == Program.snp - 1 to capture the Result row of the box's last piece.
        /// </summary>
        public int con;
        /// <summary>
        /// Grid size of the box drawing in panelCaja. CalcularFilasColumnas sets it from
        /// Program.snp when a model is accepted, and resets set it back to 0.
        /// </summary>
        private int Filas;
        private int Columnas;
        /// <summary>
        /// Gates panelCaja_Paint: it is true only between model acceptance and box close or reset,
        /// so an idle panel stays blank.
        /// </summary>
        private bool debeDibujar = false;
        /// <summary>
        /// Static scratch values for the piece being registered. txtCodigo_KeyPress fills them,
        /// copies them into a Registro and blanks them again, and Next reuses fecha and hora for
        /// inspection entries.
        /// </summary>
        public static string fecha;
        public static string hora;
        public static string numserie;
        /// <summary>
        /// Two-minute UI timer, created in txtModelo_KeyPress only when Program.sap is 1. It stays
        /// null otherwise, which is why every stop call checks for null first.
        /// </summary>
        private Timer updateTimer;
        /// <summary>
        /// Alternation flag for single-label mode (Program.labelsingle "SI"). A code ending in '$'
        /// prints a label only while ban is true and then sets it false. A model scan counts only
        /// while ban is false, after which single-label mode sets it true again. Outside that mode
        /// ban stays false from model acceptance until the box ends, so every matching scan counts.
        /// </summary>
        bool ban = true;
        /// <summary>
        /// Set by PrintDocument_EndPrint to record whether the last print job finished or was
        /// cancelled.
        /// </summary>
        bool impresionExitosa = false;
        /// <summary>
        /// insRow and plinsN hold the Result RowID and part number the monitor saw when the box's
        /// last piece arrived. On box close they are written to ResultLog, so the monitor does not
        /// start a new box from that same row.
        /// </summary>
        private long insRow;
        private string plinsN;
        private Timer reprocessTimer;
        /// <summary>
        /// Label layout rows for the current model, loaded by CargarDatosEtiquetaModelo and read by
        /// PrintLabel; resets clear it.
        /// </summary>
        public DataTable datosEtiqueta;
        /// <summary>
        /// Time of the last counted piece or inspection entry. It starts at DateTime.MinValue, so
        /// the half-second throttle in txtCodigo_KeyPress never blocks the first scan.
        /// </summary>
        DateTime lastRegisterTime;
        /// <summary>
        /// Static upload timer shared by every instance of the form. 180 × 1000 gives 180000 ms,
        /// and IniciarTimer attaches its handler only once.
        /// </summary>
        private static System.Timers.Timer _timer = new System.Timers.Timer(Convert.ToInt32(180) * 1000); // 3 minutes
        /// <summary>
        /// Server Ids in the remote Reporte table for pieces not yet stamped with a work order.
        /// ActualizarWorkOrderSQLAsync updates them and clears the list after a successful update.
        /// The list is static, so it outlives a form instance.
        /// </summary>
        private static List<int> idsInsertados = new List<int>();
        /// <summary>
        /// Local Reportes Ids of pieces that could not be sent. ActualizarWorkOrderSQLiteAsync
        /// stamps the work order onto them and then clears the list.
        /// </summary>
        private static List<int> idsNoSubidos = new List<int>();
        /// <summary>
        /// Maps the number shown on each visible defect button to the full defect name. This lets
        /// an operator type the number into txtCodigo instead of clicking; LoadDefectos fills it.
        /// </summary>
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        /// <summary>
        /// Created in the constructor only when Program.inspeccion or Program.ensam_inspeccion is
        /// "SI", and null in other modes. An approved close disposes it and sets it to null.
        /// </summary>
        private DefectoManager defectoManager;
        private Classes_Modelo_labels.individual_label individual;
        /// <summary>
        /// Half-second UI timer that drives the blink of the newest box cell through
        /// Timerlayout_Tick.
        /// </summary>
        private Timer timerlayout;
        public DataTable dtWorkOrder { get; private set; }  // Propiedad para almacenar los datos de la Work Order
        public DataTable dtMaterials { get; private set; }  // Propiedad para almacenar los materiales
        /// <summary>
        /// Piece records of the current box. GuardarRegistrosEnBaseDeDatosAsync sends the last one,
        /// and their Parametro values catch a repeated label counter.
        /// </summary>
        private List<Registro> registrosTemporales = new List<Registro>();
        /// <summary>
        /// Inspection entries of the current box, including "OK" ones.
        /// GuardarRegistrosEnBaseDeDatoAsyncgp12 tallies them at box close, and defectoManager
        /// charts them after each entry.
        /// </summary>
        private List<RegistroDefecto> registrosDefectos = new List<RegistroDefecto>();
        /// <summary>
        /// One-second timer created by IniciarMonitoreoResult. PausarMonitoreo and
        /// ReanudarMonitoreo stop and start it. DetenerMonitoreo disposes it and sets it to null,
        /// after which pausing and resuming do nothing.
        /// </summary>
        private System.Timers.Timer checkTimer;
        /// <summary>
        /// Defect catalog loaded by LoadDefectos. Its NombreDefecto column keys the per-defect
        /// counts saved at box close.
        /// </summary>
        public DataTable defecto { get; private set; }
        /// <summary>
        /// Running number of inspection entries in the box. Next uses it as each entry's Id and
        /// shows it in label3.
        /// </summary>
        public int def;
        /// <summary>
        /// Blink state for panelCaja. celdaParpadeante is the index of the cell just filled (-1
        /// before any), and celdaActual is how many cells are filled. mostrarColorAlternativo flips
        /// on each tick, and parpadeosRestantes counts the ticks left. Ten ticks at 500 ms give
        /// five seconds, or five gold flashes.
        /// </summary>
        private int celdaParpadeante = -1;
        private bool mostrarColorAlternativo = false;
        private int celdaActual = 0;
        private int parpadeosRestantes = 10;
        /// <summary>
        /// Work order taken from the input dialog or txtWO; TxtCodigoWO_KeyPress passes it to
        /// ActualizarWorkOrderAsync.
        /// </summary>
        private string valorWOGlobal = "";

        /// <summary>
        /// Overlay shown during work-order validation. While it is visible, the monitor tick and
        /// txtModelo_KeyPress both return early, so a second validation cannot start.
        /// </summary>
        private Form loadingForm = null;

        /// <summary>
        /// Set while ProcesarOrden opens the work-order detail window, so MenuOperador_Deactivate
        /// does not pull focus back to this form.
        /// </summary>
        private bool _abriendoFormulario = false;

        /// <summary>
        /// Box type chosen in snp_ele: "plastico", "carton" or "nada". EjecutarBloqueUI starts a
        /// box automatically only when it is not "nada". ProcesarOrden sends 1 to the work-order
        /// query only for "plastico".
        /// </summary>
        private string _tipoCaja = "nada";

        /// <summary>
        /// Last Result row that EjecutarBloqueUI used to start a box, so the same row does not
        /// trigger the start again on later ticks.
        /// </summary>
        private long ultimoRowIntentado = 0;

        /// <summary>
        /// Keeps IniciarTimer from adding a second Elapsed handler to the static _timer when the
        /// form is created more than once.
        /// </summary>
        private static bool _timerIniciado = false;

        /// <summary>
        /// Starts the upload timer and the Result monitor before InitializeComponent. It then
        /// positions the form, sets up the owner-drawn history list and fills snp_ele for the
        /// current mode.
        /// </summary>
        public MenuOperadorPOKAYOKES()
        {


            // The static guard in IniciarTimer makes this call do nothing after the first form
            // instance.
            IniciarTimer();
            this.DoubleBuffered = true;
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer paints the form in one
            // buffered pass to reduce flicker. UpdateStyles applies the new styles.
            this.SetStyle(
    ControlStyles.UserPaint |
    ControlStyles.AllPaintingInWmPaint |
    ControlStyles.OptimizedDoubleBuffer,
    true);
            this.UpdateStyles();
            // The thread only runs IniciarMonitoreoResult, which creates and starts a
            // System.Timers.Timer and then returns. The ticks then run on thread-pool threads,
            // which is why the tick handler reaches the controls through Invoke and BeginInvoke.
            // IsBackground keeps this thread from holding the process open.
            Thread monitoringThread = new Thread(() => IniciarMonitoreoResult());
            monitoringThread.IsBackground = true;
            monitoringThread.Start();
            // DefectoManager exists only in the two inspection modes. Next and the box-close save
            // use it directly, and they are reached only through inspection-mode paths.
            if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
            {
                // Crear la instancia de DefectoManager
                defectoManager = new DefectoManager();
            }

            individual = new Classes_Modelo_labels.individual_label();
            this.Deactivate += new EventHandler(MenuOperador_Deactivate);
            InitializeComponent();

            // DropDownList makes snp_ele selection-only, so _tipoCaja can come only from the
            // listed items.
            snp_ele.DropDownStyle = ComboBoxStyle.DropDownList;
            // Places the form against the right edge of the primary working area, centred
            // vertically. With a 1920 × 1040 working area and a 1043 × 774 form, x = 877 and y =
            // 133.
            int screenWidth = Screen.PrimaryScreen.WorkingArea.Width;
            int screenHeight = Screen.PrimaryScreen.WorkingArea.Height;
            int x = screenWidth - this.Width;
            int y = (screenHeight - this.Height) / 2;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(x, y);
            // Closing attempts go through MenuOperadorPOKAYOKES_FormClosing, which asks for
            // supervisor approval while a box is running.
            this.FormClosing += new FormClosingEventHandler(MenuOperadorPOKAYOKES_FormClosing);
            // Configurar vista como Details
            listHistorial.View = View.Details;
            // OwnerDraw hands all painting of the history list to the DrawColumnHeader, DrawItem
            // and DrawSubItem handlers below; without them the list would show nothing.
            listHistorial.FullRowSelect = true;
            listHistorial.GridLines = true;
            listHistorial.OwnerDraw = true;

            // Definir columnas
            listHistorial.Columns.Add(new ColumnHeader
            {
                Text = "Número de Serie",
                Width = 130,
                TextAlign = HorizontalAlignment.Center
            });
            listHistorial.Columns.Add(new ColumnHeader
            {
                Text = "Fecha",
                Width = 80,
                TextAlign = HorizontalAlignment.Center
            });
            listHistorial.Columns.Add(new ColumnHeader
            {
                Text = "Hora",
                Width = 90,
                TextAlign = HorizontalAlignment.Center
            });

            //Apariencia
            listHistorial.Font = new Font("Arial", 10, FontStyle.Bold);

            // In Details view each cell is drawn here. Selected rows are steel blue with white
            // text, the row under the mouse pointer (read at paint time) is light grey, and the
            // rest are white. The text is centred in the cell.
            listHistorial.DrawSubItem += (s, e) =>
            {
                bool isSelected = e.Item.Selected;
                bool isHover = e.Item.Bounds.Contains(listHistorial.PointToClient(Cursor.Position));

                // Color de fondo
                Color bgColor = isSelected ? Color.FromArgb(70, 130, 180) :
                                isHover ? Color.LightGray : Color.White;

                // Color de texto
                Color textColor = isSelected ? Color.White : Color.Black;

                using (Brush bgBrush = new SolidBrush(bgColor))
                using (Brush textBrush = new SolidBrush(textColor))
                using (StringFormat sf = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                {
                    e.Graphics.FillRectangle(bgBrush, e.Bounds);
                    e.Graphics.DrawString(e.SubItem.Text, listHistorial.Font, textBrush, e.Bounds, sf);
                }
            };

            // Created in code rather than in the designer. Only txtCodigo_KeyPress starts it, and
            // Timerlayout_Tick stops it.
            timerlayout = new Timer();
            timerlayout.Interval = 500; // milisegundos
            timerlayout.Tick += Timerlayout_Tick;
            // Row background is steel blue when selected and light blue otherwise. In Details view
            // the sub-item handler above then paints each cell over it.
            listHistorial.DrawItem += (s, e) =>
            {
                e.DrawBackground();

                if (e.Item.Selected)
                {
                    using (Brush selected = new SolidBrush(Color.FromArgb(70, 130, 180)))
                    {
                        e.Graphics.FillRectangle(selected, e.Bounds);
                    }
                }
                else
                {
                    // Fondo azul claro para filas no seleccionadas
                    Color softBlue = Color.FromArgb(210, 230, 255); // azul suave
                    using (Brush alt = new SolidBrush(softBlue))
                    {
                        e.Graphics.FillRectangle(alt, e.Bounds);
                    }
                }
                e.DrawText(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };


            // Encabezados con fondo azul
            listHistorial.DrawColumnHeader += (s, e) =>
            {
                // Headers are filled steel blue, outlined in grey and labelled in white, centred.
                e.DrawBackground();

                using (Brush headerBackground = new SolidBrush(Color.SteelBlue))
                using (Pen borderPen = new Pen(Color.Gray))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    e.Graphics.FillRectangle(headerBackground, e.Bounds);
                    e.Graphics.DrawRectangle(borderPen, e.Bounds);
                    e.Graphics.DrawString(e.Header.Text, listHistorial.Font, Brushes.White, e.Bounds, sf);
                }
            };
            // The operator report button is enabled only when Program.inspeccion is "SI".
            if (Program.inspeccion == "SI")
            {
                operador.Enabled = true;
            }

            // In FINES mode the list offers MEX and BR, and txtModelo_KeyPress then requires a
            // choice before a model starts. Those items map to "nada" in
            // snp_ele_SelectionChangeCommitted, so EjecutarBloqueUI never starts a box in this
            // mode. Only the direct check in the monitor tick, which needs just a selection, can
            // start one.
            if (Program.modo == "FINES")
            {
                snp_ele.Visible = true;
                snp_ele.Items.Clear();
                snp_ele.Items.Add("MEX");
                snp_ele.Items.Add("BR");
                // No item is preselected, so automatic starts from the monitor wait for a chosen
                // item.
                snp_ele.SelectedIndex = -1;
            }
            else
            {
                // Outside FINES mode the list holds the two box types.
                snp_ele.Items.Clear();
                snp_ele.Items.Add("CAJA PLASTICA");
                snp_ele.Items.Add("CAJA CARTON");
                // Nothing is preselected, so the operator must pick a box type, and pass the
                // password, before the monitor can start a box.
                snp_ele.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Stops Result polling while a dialog or the work-order step needs the operator. It does
        /// nothing after DetenerMonitoreo has set the timer to null.
        /// </summary>
        public void PausarMonitoreo()
        {
            if (checkTimer != null)
            {
                checkTimer.Stop();
                Console.WriteLine("Monitoreo pausado.");
            }
        }

        /// <summary>
        /// Restarts polling. The next tick rereads the newest Result row and compares it with the
        /// last RowID the tick remembered.
        /// </summary>
        public void ReanudarMonitoreo()
        {
            if (checkTimer != null)
            {
                checkTimer.Start();
                Console.WriteLine("Monitoreo reanudado.");
            }
        }

        /// <summary>
        /// Creates the one-second Result poller. Each tick reads only the newest row. When its
        /// RowID differs from the last one seen, the part number goes into whichever input is
        /// waiting: txtCodigo while counting, txtModelo while idle. Enter is then simulated, so
        /// machine results take the same path as scanner input. A repeated RowID is not pushed
        /// directly, but EjecutarBloqueUI is still queued on every tick.
        /// </summary>
        public void IniciarMonitoreoResult()
        {
            // Almacena el último RowID (CurrentRowID) que este programa ha visto.
            long lastRowID = 0;

            // Configurar el timer para verificar cada segundo
            checkTimer = new System.Timers.Timer(1000); // 1000 ms = 1 segundo

            // Runs on a thread-pool thread; every control access below goes through Invoke or
            // BeginInvoke.
            checkTimer.Elapsed += (sender, e) =>
            {
                Console.WriteLine("leyendo...");
                // Any failure, such as a locked database or an unparsable date, is written to the
                // console, and the next tick tries again.
                try
                {
                    // Si el formulario está abierto, no leer la base
                    if (loadingForm != null && loadingForm.Visible)
                    {
                        return;
                    }
                    // Conectar a la base de datos
                    using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + (System.Configuration.ConfigurationManager.AppSettings["MelmeVexDb"] ?? "C:\\MelmeVex\\DB\\DB.db") + ";Version=3;Journal Mode=WAL;"))
                    {
                        // The path comes from the MelmeVexDb app setting, with a fixed fallback.
                        // WAL journal mode lets this reader work alongside the program writing the
                        // Result table.
                        connection.Open();
                        // ORDER BY RowID DESC LIMIT 1 fetches only the newest row, so when several
                        // rows arrive between two ticks only the last is seen.
                        string query = "SELECT RowID, PLPartNo, CreaterDT FROM Result ORDER BY RowID DESC LIMIT 1";

                        using (SQLiteCommand command = new SQLiteCommand(query, connection))
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                long currentRowID = reader.GetInt64(0);
                                // A null PLPartNo becomes the literal text "(null)" and is pushed
                                // like any other value.
                                string plPartNo = reader.IsDBNull(1) ? "(null)" : reader.GetString(1);
                                string createrDT = reader.GetString(2);
                                // CreaterDT must be a date string that DateTime.Parse accepts
                                // under the current culture, or the tick fails into the catch
                                // below.
                                DateTime parsedDate = DateTime.Parse(createrDT);
                                string formattedTime = parsedDate.ToString("HH:mm:ss");
                                // Copies for the BeginInvoke closure at the end of the tick.
                                long row = currentRowID;
                                string pn = plPartNo;

                                // ¿Hay un registro nuevo (distinto al último que procesamos)?

                                if (currentRowID != lastRowID)
                                {
                                    // Updated before the UI work, so a row is pushed directly only
                                    // once, even if the UI then rejects it.
                                    lastRowID = currentRowID; 
                                    Console.WriteLine($"Nuevo registro detectado. RowID: {currentRowID}, PLPartNo: {plPartNo}");

                                    // From the timer thread this is true; the else branch is
                                    // empty, so the direct push happens only through Invoke.
                                    if (txtModelo.InvokeRequired || txtCodigo.InvokeRequired)
                                    {
                                        // Invoke waits until the UI work is done, including any
                                        // modal dialog that txtCodigo_KeyPress opens.
                                        txtModelo.Invoke(new MethodInvoker(() =>
                                        {

                                            // Counting state: the model is locked and txtCodigo is
                                            // open, so the part number is treated as a piece scan.
                                            if (!txtModelo.Enabled && txtCodigo.Enabled)
                                            {
                                                // Normal => uso txtCodigo.Text
                                                if (con == Program.snp - 1)
                                                {
                                                    // This runs only when the piece about to be counted
                                                    // is the box's last: con is Program.snp - 1 before
                                                    // the increment, for example 47 for the 48th of 48.
                                                    // The row is kept for the ResultLog write at box
                                                    // close.
                                                    insRow = currentRowID;
                                                    plinsN = plPartNo;
                                                }
                                                // The raw part number is treated exactly like a
                                                // scan, and txtCodigo_KeyPress decides whether it
                                                // counts.
                                                txtCodigo.Text = plPartNo;
                                                txtCodigo.Focus();
                                                txtCodigo_KeyPress(txtCodigo, new KeyPressEventArgs((char)Keys.Enter));
                                            }
                                            else if (txtModelo.Enabled && !txtCodigo.Enabled && snp_ele.SelectedIndex != -1)
                                            {
                                                // Idle state with a box type chosen. The row starts
                                                // a box only if ResultLog has no entry for this
                                                // RowID and part number, meaning it was not logged
                                                // as the last row of a closed box.
                                                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                                                {
                                                    conn.Open();
                                                    string selectQuery = "SELECT COUNT(*) FROM ResultLog WHERE RodID = @RodID AND PLPartNo = @PLPartNo";
                                                    using (SQLiteCommand cmdSelect = new SQLiteCommand(selectQuery, conn))
                                                    {
                                                        cmdSelect.Parameters.AddWithValue("@RodID", currentRowID.ToString());
                                                        cmdSelect.Parameters.AddWithValue("@PLPartNo", plPartNo);
                                                        int exists = Convert.ToInt32(cmdSelect.ExecuteScalar());
                                                        if (exists == 0)
                                                        {
                                                            txtModelo.Text = plPartNo;
                                                            txtModelo.Focus();
                                                            txtModelo_KeyPress(txtModelo, new KeyPressEventArgs((char)Keys.Enter));
                                                        }
                                                        else
                                                        {
                                                            // This return leaves only the Invoke lambda; the
                                                            // BeginInvoke below still runs.
                                                            return;
                                                        }
                                                    }
                                                }
                                            }
                                        }));
                                    }
                                    else
                                    {

                                    }
                                }

                                // Se revisa el ResultLog siempre, sea el registro nuevo o repetido.
                                this.BeginInvoke(new Action(() => EjecutarBloqueUI(row, pn)));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] {DateTime.Now}: {ex.Message}");
                }
            };

            // Mantenerlo corriendo y repetirlo cada segundo
            checkTimer.AutoReset = true;
            checkTimer.Enabled = true;

            Console.WriteLine("Monitoreo iniciado.");
        }

        /// <summary>
        /// Supervisor-gated label print. ModeloCambio must set Program.cambio to "SI", then the
        /// password must equal the SupervisorPassword app setting; a cancelled or wrong password
        /// returns. With Program.olsdos 1 the imprerealese dialog is shown. Otherwise the SNP label
        /// is printed from the first work-order row, and nothing happens when dtWorkOrder is empty
        /// or lacks the "Work Order" column.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            ModeloCambio pwd = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder", 0);
            pwd.ShowDialog();
            if (Program.cambio == "SI")
            {
                using (var pdlg = new FrmPassword())
                {
                    if (pdlg.ShowDialog() == DialogResult.OK)
                    {
                        if (pdlg.Password != System.Configuration.ConfigurationManager.AppSettings["SupervisorPassword"])
                        {
                            MessageBox.Show(
                                "Contraseña incorrecta. No se agregará el modelo.",
                                "Error de autenticación", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                    else return;
                }
                if (Program.olsdos == 1)
                {
                    imprerealese imprer = new imprerealese("", 0);
                    imprer.ShowDialog();
                }
                else
                {
                    if (dtWorkOrder == null || dtWorkOrder.Rows.Count == 0 || !dtWorkOrder.Columns.Contains("Work Order"))
                    {
                        Console.WriteLine("❌ No se puede continuar: dtWorkOrder vacío o nulo.");
                        return;
                    }

                    string wo = dtWorkOrder.Rows[0]["Work Order"].ToString();
                    var (docEntry, batch, sugSNP, requiereBatch) = WorkS.GetDocEntryAndLote(wo);
                    WorkS.Imprimir_ClickLabelSNP(dtWorkOrder, Program.nombre, Program.lote);
                }

            }
            
        }
        /// <summary>
        /// Rebuilds panelDefectos with one button per catalog defect, numbering only the visible
        /// ones, and records those numbers in mapaDefectos. Clicking a button puts the defect name
        /// into txtCodigo and calls Next, which records it as an inspection entry.
        /// </summary>
        private void LoadDefectos()
        {
            // Es un data table con varias columnas id, nombre des defecto y no parte
            if (Program.inspeccion == "SI")
                defecto = ConsultaModelo.GetDefectos();
            else
                defecto = ConsultaModelo.GetDefectosensa("");  // con el mismo parámetro "Ensamble"
            // An empty catalog leaves the earlier buttons and mapaDefectos entries in place.
            if (defecto.Rows.Count > 0)
            {
                // Reiniciamos el panel
                panelDefectos.Controls.Clear();
                panelDefectos.AutoScroll = true; // Habilita scroll si hay muchos botones

                // Margen interno del panel
                panelDefectos.Padding = new Padding(10);

                // Para ordenar en 6 o 3 columnas
                int totalWidth = panelDefectos.ClientSize.Width;
                int margin = 15;  // Espacio entre botones
                int columnas;

                if (Program.inspeccion == "SI")
                {
                    columnas = 6;
                }
                else
                {
                    columnas = 3;
                }

                // Button width divides the client width among the columns after the gaps and the
                // 10-pixel side padding. On a panel 742 pixels wide, 6 columns give (742 - 75 -
                // 20) / 6 = 107 pixels and 3 columns give (742 - 30 - 20) / 3 = 230.
                int buttonWidth = (totalWidth - ((columnas - 1) * margin) - panelDefectos.Padding.Left - panelDefectos.Padding.Right) / columnas;
                int buttonHeight = 60;  // altura de cada botón
                int startY = 0;        // margen superior
                int columnIndex = 0;
                int displayNumber = 1;

                // displayNumber and columnIndex advance only for buttons actually added, so hidden
                // entries leave no gap in numbering or layout.
                foreach (DataRow row in defecto.Rows)
                {
                    Button btnDefecto = new Button();
                    btnDefecto.Text = $"{displayNumber}-{row["NombreDefecto"].ToString()}";
                    btnDefecto.Width = buttonWidth;
                    btnDefecto.Height = buttonHeight;

                    // Text always has the form "number-name", so partes has at least two parts. A
                    // name that itself contains '-' is cut at its first hyphen in partes[1], and
                    // that shortened form drives colouring, hiding and the click.
                    string[] partes = btnDefecto.Text.Split('-');

                    // Orange marks "Retrabajo" and names starting with "Pulido"; all other defects
                    // are blue.
                    if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                    {
                        btnDefecto.BackColor = Color.Orange;
                    }
                    else
                        btnDefecto.BackColor = Color.FromArgb(30, 144, 255);  // Azul personalizado
                    bool shouldHide = false;

                    // Names of the form "Daño (...)" get no button, no number and no map entry.
                    if (partes.Length > 1 &&
                        partes[1].StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) &&
                        partes[1].EndsWith(")"))
                    {
                        shouldHide = true;
                    }

                    if (shouldHide)
                    {

                        continue;
                    }
                    // The map keeps the full catalog name, while the click handler uses the
                    // possibly shortened partes[1].
                    mapaDefectos[displayNumber] = row["NombreDefecto"].ToString();
                    displayNumber++;
                    btnDefecto.ForeColor = Color.White;
                    btnDefecto.FlatStyle = FlatStyle.Flat;
                    btnDefecto.FlatAppearance.BorderSize = 0;
                    btnDefecto.Font = new Font("Arial", 9, FontStyle.Bold);
                    btnDefecto.Padding = new Padding(5);
                    btnDefecto.FlatAppearance.BorderSize = 0;

                    // Hover switches to a darker blue with yellow text, and MouseLeave restores
                    // the same colour rule used at creation.
                    btnDefecto.MouseEnter += (sender, e) =>
                    {
                        btnDefecto.BackColor = Color.FromArgb(70, 130, 180); // Azul más oscuro al pasar el mouse
                        btnDefecto.ForeColor = Color.Yellow; // Texto en amarillo

                    };

                    btnDefecto.MouseLeave += (sender, e) =>
                    {
                        //Color Normal

                        if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                        {
                            btnDefecto.BackColor = Color.Orange;
                        }
                        else
                            btnDefecto.BackColor = Color.FromArgb(30, 144, 255);  // Azul personalizado
                        btnDefecto.ForeColor = Color.White; // Texto original
                    };

                    string textoAextraer = partes[1].Trim();
                    // Clicking records the defect through Next and keeps scanner focus on
                    // txtCodigo.
                    btnDefecto.Click += (sender, e) =>
                    {
                        txtCodigo.Clear();
                        txtCodigo.Focus();
                        if (partes.Length > 1)
                        {
                            txtCodigo.Text = partes[1].Trim();
                        }
                        Next();
                        txtCodigo.Focus();

                    };

                    // Calcular posición x y y para ordenar en columnas
                    int xPos = (columnIndex % columnas) * (buttonWidth + margin);
                    // Buttons are placed row by row. With 6 columns and 107-pixel buttons, the 8th
                    // button (columnIndex 7) sits at x = 1 × 122 = 122 and y = 1 × 75 = 75.
                    int yPos = startY + (columnIndex / columnas) * (buttonHeight + margin);
                    btnDefecto.Location = new Point(xPos, yPos);

                    panelDefectos.Controls.Add(btnDefecto);

                    columnIndex++;
                }



            }
        }

        /// <summary>
        /// While counting, with txtModelo and txtCodigoWO both disabled, focus is pulled back to
        /// txtCodigo so scanner input always lands there.
        /// </summary>
        private void txtCodigo_Leave(object sender, EventArgs e)
        {
            if (txtModelo.Enabled || txtCodigoWO.Enabled)
            {
                return;
            }
            txtCodigo.Focus();         // Vuelve a colocar el foco en txtCodigo
        }

        /// <summary>
        /// Queued by every monitor tick, whether the row is new or not. In the idle state with a
        /// box type chosen, it starts a box from the row unless it already tried that row or
        /// ResultLog already holds it. ultimoRowIntentado is set before the start, so a rejected
        /// model is not retried every second.
        /// </summary>
        private void EjecutarBloqueUI(long currentRowID, string plPartNo)
        {
            if (txtModelo.Enabled && !txtCodigo.Enabled && _tipoCaja != "nada" && currentRowID != ultimoRowIntentado)
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;")) // Conexion a basedatoslocal;
                {
                    conn.Open();
                    string selectQuery = "SELECT COUNT(*) FROM ResultLog WHERE RodID = @RodID AND PLPartNo = @PLPartNo";
                    using (SQLiteCommand cmdSelect = new SQLiteCommand(selectQuery, conn))
                    {
                        cmdSelect.Parameters.AddWithValue("@RodID", currentRowID.ToString());
                        cmdSelect.Parameters.AddWithValue("@PLPartNo", plPartNo);
                        int exists = Convert.ToInt32(cmdSelect.ExecuteScalar());
                        if (exists == 0)
                        {
                            ultimoRowIntentado = currentRowID;
                            txtModelo.Text = plPartNo;
                            txtModelo.Focus();
                            txtModelo_KeyPress(txtModelo, new KeyPressEventArgs((char)Keys.Enter));
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
        }

        private void snp_ele_SelectedIndexChanged(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Clears the box-type choice, so automatic starts wait for a new, password-approved
        /// selection.
        /// </summary>
        private void LimpiarSeleccion()
        {
            snp_ele.SelectedIndex = -1;
            snp_ele.Text = string.Empty;
            _tipoCaja = "nada"; 
        }

        /// <summary>
        /// Each committed choice asks for the supervisor password. A wrong password clears the
        /// choice through BeginInvoke, after the commit event has finished. A cancelled dialog
        /// returns, leaving the new item shown while _tipoCaja keeps its old value.
        /// </summary>
        private void snp_ele_SelectionChangeCommitted(object sender, EventArgs e)
        {
            using (var pdlg = new FrmPassword())
            {
                if (pdlg.ShowDialog() == DialogResult.OK)
                {
                    if (pdlg.Password != System.Configuration.ConfigurationManager.AppSettings["SupervisorPassword"])
                    {
                        MessageBox.Show(
                            "Contraseña incorrecta. No se agregará el modelo.",
                            "Error de autenticación",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);

                        BeginInvoke(new Action(() => snp_ele.SelectedIndex = -1));
                        return;
                    }
                }
                else return;
            }
            // Only the two box items map to a type; MEX, BR or no item give "nada".
            var combo = sender as ComboBox;
            var selected = combo.SelectedItem?.ToString();

            switch (selected)
            {
                case "CAJA PLASTICA":
                    _tipoCaja = "plastico";
                    break;
                case "CAJA CARTON":
                    _tipoCaja = "carton";
                    break;
                default:
                    _tipoCaja = "nada";
                    break;
            }
        }

        /// <summary>
        /// In the idle state focus returns to txtModelo, unless the operator has moved to snp_ele.
        /// </summary>
        private void txtModelo_Leave(object sender, EventArgs e)
        {
            if (txtCodigo.Enabled || txtCodigoWO.Enabled)
            {
                return;
            }

            // Checked once focus has settled: under Mono, Leave runs before the combo takes focus.
            this.BeginInvoke((MethodInvoker)(() => { if (!snp_ele.Focused) txtModelo.Focus(); }));
        }

        // Proceso cuando se oprime Enter o cuando el lector manda el dato
        private  void txtCodigo_KeyPress(object sender, KeyPressEventArgs e)
        {

            // Any exception in the scan handling ends in a message box with the full exception
            // text. One example is a "P" label with fewer than four '-' parts.
            try
            {
                
                // Only Enter acts; other keys just type into the box. The monitor and
                // txtModelo_KeyPress call this handler with a synthetic Enter.
                if (e.KeyChar == Convert.ToChar(Keys.Enter))
                {
                    // A scan less than half a second after the previous registration is dropped
                    // with a message.
                    if ((DateTime.Now - lastRegisterTime).TotalSeconds < 0.5)
                    {
                        MostrarMensajeTemporal("Debes esperar al menos 1/2 segundo antes de registrar nuevamente.", 2);

                        txtCodigo.Enabled = true;
                        txtCodigo.Focus();
                        txtCodigo.Text = "";
                        return;
                    }
                    string otro = "";
                    string codigoQR = "";
                    // Labels starting with "P" are split on '-'. For example, "PABC-12-3-0007"
                    // gives txtCodigo "ABC-12-3", otro "0007" and codigoQR "PABC". At least four
                    // parts are needed.
                    if (txtCodigo.Text.StartsWith("P"))
                    {
                        string[] partes = txtCodigo.Text.Split('-');
                        txtCodigo.Text = partes[0];
                        codigoQR = partes[0];
                        partes[0] = partes[0].Substring(1);
                        txtCodigo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];
                        Console.WriteLine(partes[0] + partes[1] + partes[2] + partes[3]);
                        otro = partes[3];

                        // The counter of a "P" label may appear only once per box; a repeat is
                        // rejected before counting.
                        foreach (var registro in registrosTemporales)
                        {
                            if (registro.Parametro == otro)
                            {
                                MostrarMensajeTemporal("Conteo de la etiqueta repetido cheque la etiqueta", 2);
                                txtCodigo.Focus();
                                txtCodigo.Text = "";
                                return;
                            }
                        }

                    }

                    // When the part before the first '-' contains spaces, the whole text is
                    // replaced by that part with the spaces removed, so "AB 12-3" becomes "AB12".
                    // Without spaces the text is left unchanged.
                    string[] partes2 = txtCodigo.Text.Split('-');
                    string numPart = partes2[0];

                    if (numPart.Contains(" "))
                    {
                        numPart = partes2[0].Replace(" ", string.Empty);
                        txtCodigo.Text = numPart;
                    }
                    Console.WriteLine(txtCodigo.Text);
                    // A '$' code prints the single label only while ban is true; setting ban false
                    // then lets the next matching part scan count. If Imprimir throws, ban goes
                    // back to true so the operator can scan '$' again.
                    if (txtCodigo.Text.EndsWith("$") && ban && Program.labelsingle == "SI")
                    {
                        try
                        {
                            Imprimir();
                            ban = false;
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        catch (Exception)
                        {

                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            ban = true;
                            return;
                        }
                    }

                    // A scan matching the model counts only when ban is false. With ban true it
                    // falls to the else branch, which in single-label mode asks for the visual-aid
                    // scan first.
                    if (Program.modelo == txtCodigo.Text && !ban)
                    {
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        // Single-label mode needs another '$' label for the next piece; otherwise
                        // ban stays false.
                        if (Program.labelsingle == "SI")
                        {
                            ban = true;
                        }
                        else
                        {
                            ban = false;
                        }
                        numserie = txtCodigo.Text;
                        txtCodigo.Enabled = false;
                        fecha = DateTime.Now.ToString("yyyy-MM-dd");
                        hora = DateTime.Now.ToString("HH:mm:ss");

                        // Calculamos la posición de la celda que acaba de marcarse
                        if (celdaActual < Filas * Columnas)
                        {
                            // celdaActual counts filled cells, and the cell just filled is the one
                            // that blinks. With a 12-cell grid and celdaActual 4, cell index 4
                            // blinks and celdaActual becomes 5.
                            celdaParpadeante = celdaActual;
                            celdaActual++;
                            // Iniciar parpadeo

                            if (celdaParpadeante >= 0 && celdaParpadeante < Filas * Columnas)
                            {
                                // Resetting the count lets a new piece cut short the blink of the
                                // previous one.
                                parpadeosRestantes = 10;
                                timerlayout.Start();// Total parpadeos a realizar
                            }
                            panelCaja.Invalidate();
                        }

                        // Incrementamos el contador
                        con++;
                        Console.WriteLine(con);
                        // Only "P" labels store their counter in Parametro. NoLugarEnCaja is the
                        // box position after the increment, so the first piece gets 1.
                        if (codigoQR.StartsWith("P"))
                        {
                            registrosTemporales.Add(new Registro { NumSerie = numserie, Fecha = fecha, Hora = hora, Parametro = otro, NoLugarEnCaja = con });
                        }
                        else
                        {
                            registrosTemporales.Add(new Registro { NumSerie = numserie, Fecha = fecha, Hora = hora, NoLugarEnCaja = con });
                        }

                        // Agregar el registro al ListView del historial
                        ListViewItem item = new ListViewItem(numserie);
                        item.SubItems.Add(fecha);
                        item.SubItems.Add(hora);
                        listHistorial.Items.Add(item);

                        // Mueve la barra de desplazamiento al final automáticamente
                        if (listHistorial.Items.Count > 0)
                        {
                            // Selects and scrolls to the newest row so the latest piece stays
                            // visible.
                            int lastIndex = listHistorial.Items.Count - 1;
                            listHistorial.SelectedItems.Clear();
                            listHistorial.Items[lastIndex].Selected = true;
                            listHistorial.Items[lastIndex].Focused = true;

                            // Asegurar que siempre se haga scroll al último item
                            listHistorial.EnsureVisible(lastIndex);
                        }

                        numserie = "";
                        txtCodigo.Enabled = true;
                        txtCodigo.Text = "";
                        fecha = "";
                        hora = "";

                        // Actualizar el label de contador
                        lblContador.Text = "Contador: " + con.ToString();
                        labelSNP.Text = "SNP: " + Program.snp.ToString();
                        // Starts the half-second throttle window for the next scan.
                        lastRegisterTime = DateTime.Now;

                        // In inspection modes each good piece is also logged as an "OK" entry
                        // through Next, so the tally at box close counts good pieces too.
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            txtCodigo.Text = "OK";
                            Next();
                        }

                        // Verificar si llegó al máximo
                        if (con == Program.snp)
                        {
                            
                            // Box full: the work-order fields appear, and txtCodigo stays closed
                            // until the work order is confirmed or the box is closed locally.
                            txtWO.Visible = true;
                            labelWO.Visible = true;
                            txtCodigo.Enabled = false;
                            txtCodigoWO.Visible = true;
                            Console.WriteLine("TXTCODIGO: " + txtCodigo.Enabled);
                            // With work orders on, the box stays open until txtCodigoWO receives a
                            // part number matching the model or the client code.
                            if (Program.workOrderSiNo == "SI")
                            {
                                if (Program.sap == 1)
                                {
                                    // With Program.sap 1 the work-order data are sent first. If
                                    // that fails, the last piece is taken back (count, history row
                                    // and record), leaving the box one short, and the operator
                                    // rescans.
                                    bool success = WorkS.SendData(dtWorkOrder, null, 0);
                                    if (!success)
                                    {
                                        txtCodigoWO.Visible = false;
                                        labelWO.Visible = false;
                                        txtCodigo.Enabled = true;
                                        con = con - 1;
                                        lblContador.Text = "Contador: " + con.ToString();
                                        labelSNP.Text = "SNP: " + Program.snp.ToString();
                                        // 1) Quitar ultimo del historial
                                        if (listHistorial.Items.Count > 0)
                                        {
                                            int removeIndex = listHistorial.Items.Count - 1;
                                            listHistorial.Items.RemoveAt(removeIndex);

                                            // Asegurarse de seleccionar el siguiente ítem para evitar scroll a la posición cero
                                            if (listHistorial.Items.Count > 0)
                                            {
                                                // removeIndex - 1 is the new last row; reselecting
                                                // it keeps the list from jumping to the top.
                                                listHistorial.Items[removeIndex - 1].Selected = true;
                                                listHistorial.Items[removeIndex - 1].Focused = true;
                                                listHistorial.EnsureVisible(removeIndex - 1);
                                            }
                                        }
                                        // 2) Quitar ultimo de registrosTemporales
                                        if (registrosTemporales.Count > 0)
                                        {
                                            int removeReg = registrosTemporales.Count - 1;
                                            registrosTemporales.RemoveAt(removeReg);
                                        }
                                        txtCodigo.Focus();
                                        return;
                                    }
                                }
                                // Pausar monitoreo
                                PausarMonitoreo();
                                // Monitoring is paused while the dialog is open; the matching part
                                // scan in TxtCodigoWO_KeyPress resumes it. There are three
                                // outcomes. A QR validated inside the dialog fills txtCodigoWO and
                                // completes the box at once. A typed code starting with "WO0"
                                // stores the work order and waits for the part-number scan.
                                // Anything else shows a message and leaves the box waiting.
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
                                            // The return skips the rest of this handler, including
                                            // the save call further down.
                                            TxtCodigoWO_KeyPress(txtCodigoWO, new KeyPressEventArgs((char)Keys.Enter));
                                            return;
                                        }
                                        string userInput = input.Result;
                                        if (!string.IsNullOrEmpty(userInput) && userInput.StartsWith("WO0"))
                                        {
                                            txtWO.Text = userInput;
                                            string WOassign = txtWO.Text;
                                            valorWOGlobal = WOassign;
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
                                            MessageBox.Show(
                                                "El código ingresado no es válido. Debe comenzar con 'WO0'.",
                                                "Error de Validación",
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Warning
                                            );
                                        }
                                    }
                                    else
                                    {
                                        MessageBox.Show(
                                            "No se ingresó un código válido.",
                                            "Acción Cancelada",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Information
                                        );
                                    }
                                }
                            }
                            else
                            {
                                // Without work orders the box closes here. The last piece's Result
                                // row is logged in ResultLog, so the monitor will not start a new
                                // box from it. Box, model and Program state are then reset, and
                                // focus returns to txtModelo.
                                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                                {
                                    conn.Open();
                                    string query = "INSERT INTO ResultLog (RodID, PLPartNo) VALUES (@RodID, @PLPartNo)";
                                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                                    {
                                        cmd.Parameters.AddWithValue("@RodID", insRow.ToString());
                                        cmd.Parameters.AddWithValue("@PLPartNo", plinsN);
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                ban = true;
                                datosEtiqueta?.Clear();
                                Program.alto = 0;
                                Program.ancho = 0;
                                txtCodigoWO.Visible = false;
                                txtCodigoWO.Enabled = false;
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
                                labelSNP.Text = "SNP: " + Program.snp.ToString();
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
                                // Si defecto está habilitado
                                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                                {
                                    chart1.Visible = false;
                                    panelDefectos.Visible = false;
                                    label3.Text = "0";
                                    chart1.Series.Clear();
                                    registrosDefectos.Clear();
                                    label10.Visible = false;
                                }
                                plinsN = "";
                                insRow = 0;
                                celdaActual = 0;
                                def = 0;
                                wo.Enabled = false;
                                dtMaterials?.Clear();
                                // Stops grid drawing from the next paint on.
                                debeDibujar = false;
                                txtModelo.Select();
                                txtModelo.Focus();
                            }

                        }
                        // Se manda a guardar el registro a la base de datos
                        _ = GuardarRegistrosEnBaseDeDatosAsync();
                        // txtCodigo is still enabled only when the box is not full; in that case
                        // both timers restart for the next piece.
                        if (txtCodigo.Enabled)
                        {
                            timerFoto.Start(); // Vuelve a iniciar	
                            timerCodigo.Start();
                            txtCodigo.Focus();
                            txtCodigo.Select();
                        }


                    }
                    else
                    {

                        // Inspection modes accept a defect number typed into txtCodigo. entrada is
                        // the text plus the Enter character, and int.TryParse accepts that
                        // trailing whitespace. So "3" gives entrada "3\r", length 2, which parses
                        // to 3 and is looked up in mapaDefectos.
                        if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                        {
                            string entrada = txtCodigo.Text + e.KeyChar.ToString();
                            int numero;

                            if (entrada.Length >= 2 && int.TryParse(entrada, out numero))
                            {
                                // Validar si el número está en el diccionario

                                if (mapaDefectos.ContainsKey(numero))
                                {

                                    string nombreDefecto = mapaDefectos.ContainsKey(numero) ? mapaDefectos[numero] : "";
                                    txtCodigo.Text = nombreDefecto;
                                    txtCodigo.SelectionStart = txtCodigo.Text.Length;
                                    Next();
                                }
                                else
                                {
                                    MostrarMensajeTemporal("No existe un defecto con ese número.", 2);
                                    txtCodigo.Clear();
                                }

                                e.Handled = true;
                                return;
                            }
                        }
                        // In single-label mode a second '$' before the part scan is refused.
                        if (txtCodigo.Text.EndsWith("$") && !ban && Program.labelsingle == "SI")
                        {
                            MostrarMensajeTemporal("Escanie el codigo de barras y luego la ayuda visual", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        // An empty Enter only keeps focus in txtCodigo.
                        if (txtCodigo.Text == "")
                        {
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }

                        // The text "F0" is refused with a message.
                        if (txtCodigo.Text == "F0")
                        {
                            MostrarMensajeTemporal("Escaneo el QR, Escanie el Codigo de Barras", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        // Right part, but in single-label mode no label has been printed yet for
                        // this piece.
                        if (Program.modelo == txtCodigo.Text && ban && Program.labelsingle == "SI")
                        {
                            MostrarMensajeTemporal("Primero escanie la ayuda visual y luego el codigo de barras", 2);
                            txtCodigo.Text = "";
                            txtCodigo.Focus();
                            return;
                        }
                        // Anything else is a wrong part. Timers and monitoring stop, and the
                        // Alerta dialog opens with the scanned text in Program.modEscaneado.
                        // Timers and the monitor restart only when the dialog sets Program.alerta
                        // to "SI"; otherwise they stay stopped.
                        Program.modEscaneado = txtCodigo.Text;
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        PausarMonitoreo();
                        Alerta editDefectForm = new Alerta();
                        _ = editDefectForm.ShowDialog();

                        if (Program.alerta == "SI")
                        {
                            numserie = "";
                            Program.alerta = "";
                            Program.modEscaneado = "";
                            fecha = "";
                            ReanudarMonitoreo();
                            hora = "";
                            txtCodigo.Enabled = true;
                            txtCodigo.Text = "";

                            timerFoto.Start(); // Vuelve a iniciar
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
        /// Alternative typed work-order entry. Any Enter stores the text in valorWOGlobal, but only
        /// a "WO0" prefix hides txtWO and moves focus to txtCodigoWO for the part number.
        /// </summary>
        private void TxtWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {

                string input = txtWO.Text;
                valorWOGlobal = input;
                if (input.StartsWith("WO0"))
                {
                    labelWO.Text = "Codigo WO";
                    txtWO.Text = "";
                    txtWO.Visible = false;
                    txtCodigoWO.Visible = true;
                    txtCodigoWO.Focus();
                    txtCodigoWO.Select();
                }
            }
        }


        /// <summary>
        /// Shared helper for short on-screen notices; tiempoEnSegundos is passed on as the display
        /// time.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        /// <summary>
        /// Keeps the station screen in front: losing activation reactivates it, except while
        /// _abriendoFormulario is set for the work-order window.
        /// </summary>
        private void MenuOperador_Deactivate(object sender, EventArgs e)
        {
            if (!_abriendoFormulario)
            {
                this.Activate();
            }
        }



        /// <summary>
        /// Confirms a full box: the scanned part number must equal Program.modelo or
        /// Program.clientem. The work order is then stamped on the box's records and inspection
        /// totals are saved. All box and model state is reset and monitoring resumes. Finally the
        /// last piece's Result row is logged in ResultLog, so the monitor does not start a new box
        /// from it. A mismatch only clears the field.
        /// </summary>
        private void TxtCodigoWO_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {

                string inputWO = txtCodigoWO.Text;
                // The single '|' evaluates both comparisons; since neither has side effects, the
                // result is the same as with '||'.
                if (inputWO == Program.modelo | Program.clientem == inputWO)
                {
                    if (updateTimer == null)
                    {

                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    MostrarMensajeTemporal("Ya se llenó la caja", 2);
                    // Not awaited, so the reset below runs while the updates are in flight. The
                    // update works only from the static Id lists, not from registrosTemporales.
                    ActualizarWorkOrderAsync(valorWOGlobal);
                    // GuardarRegistrosEnBaseDeDatoAsyncgp12 reads registrosDefectos before its
                    // first await, so the tally is taken before the Clear further down empties the
                    // list.
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        // Guardar la información en la base de datos
                        _ = GuardarRegistrosEnBaseDeDatoAsyncgp12();
                    }
                    txtCodigoWO.Visible = false;
                    lblContador.Text = "Contador: " + con.ToString();
                    txtCodigoWO.Text = "";
                    snp_ele.Enabled = true;

                    listHistorial.Items.Clear();
                    debeDibujar = false;
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    // Resetear parpadeo
                    celdaActual = 0;
                    lblContador.Text = "Contador: " + con.ToString();
                    picModelo.Image = null;
                    Program.imagenModelo = null;
                    Program.modelo = "";
                    Program.snp = 0;
                    Program.cambio = "";
                    Program.clientem = "";
                    Program.area = "";
                    Program.alto = 0;
                    Program.ancho = 0;
                    labelSNP.Text = "SNP: " + Program.snp.ToString();
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    ban = true;
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";
                    txtCodigo.Enabled = false;
                    btnIniciar.Enabled = true;
                    labelWO.Visible = false;
                    txtCodigoWO.Visible = false;
                    txtWO.Visible = false;
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label10.Visible = false;
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                        imp.Enabled = false;
                    }
                    def = 0;
                    txtModelo.Enabled = true;
                    txtModelo.Text = "";
                    dtWorkOrder?.Clear();
                    dtMaterials?.Clear();
                    wo.Enabled = false;
                    ReanudarMonitoreo();
                    Console.WriteLine(con);

                    // Written after the reset; insRow and plinsN still hold the values captured
                    // for the last piece until they are cleared just below.
                    using (SQLiteConnection connLocal = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;")) // Conexion a basedatoslocal;
                    {
                        connLocal.Open();
                        string queryLocal = "INSERT INTO ResultLog (RodID, PLPartNo) VALUES (@RodID, @PLPartNo)";
                        using (SQLiteCommand cmdLocal = new SQLiteCommand(queryLocal, connLocal))
                        {
                            cmdLocal.Parameters.AddWithValue("@RodID", insRow.ToString());
                            cmdLocal.Parameters.AddWithValue("@PLPartNo", plinsN);
                            cmdLocal.ExecuteNonQuery();
                        }
                    }
                    plinsN = "";
                    insRow = 0;


                    txtModelo.Select();
                    txtModelo.Focus();
                }
                else
                {
                    MostrarMensajeTemporal("CODIGO DE PARTE INCORRECTO para esa workOrden", 2);
                    txtCodigoWO.Text = "";
                }
            }
        }


        /// <summary>
        /// Ends Result polling for good. The timer is disposed and set to null, so
        /// ReanudarMonitoreo can no longer restart it.
        /// </summary>
        public void DetenerMonitoreo()
        {
            if (checkTimer != null)
            {
                checkTimer.Stop();    // Detiene el timer
                checkTimer.Dispose(); // Libera los recursos
                checkTimer = null;    // Destruye la referencia
                Console.WriteLine("Monitoreo detenido y Timer destruido.");
            }
        }

        /// <summary>
        /// When the user closes while a box is running (btnIniciar disabled), supervisor approval
        /// through ModeloCambio is required; without it the close is cancelled. Approval re-enables
        /// btnIniciar, so the second block also runs and repeats the cleanup. When no box is
        /// running, only the second block runs, with no check.
        /// </summary>
        private void MenuOperadorPOKAYOKES_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Sólo actuar si la razón de cierre fue el botón [X] del usuario
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (!btnIniciar.Enabled)
                {
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    ModeloCambio pwd = new ModeloCambio("No de nomina de supervisor para salir", 0);
                    pwd.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        snp_ele.Enabled = true;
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
                            defectoManager = null;
                        }
                    }
                    else
                    {
                        e.Cancel = true; // Cancelar el cierre si el usuario no introduce la contra
                    }
                }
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
                    snp_ele.Enabled = true;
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
                        defectoManager = null;
                    }
                    btnIniciar.Enabled = true;
                    Console.WriteLine(con);
                }

            }
        }

        /// <summary>
        /// The Cerrar button goes through ResetearPrograma, which asks for approval only while a
        /// box is running and then closes the form.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            ResetearPrograma();
        }

        /// <summary>
        /// Shows the counters and leaves only txtModelo open, the idle state the monitor checks
        /// for.
        /// </summary>
        private void MenuOperador_Load(object sender, EventArgs e)
        {
            lblContador.Text = "Contador: " + con.ToString();
            labelSNP.Text = "SNP: " + Program.snp.ToString();
            txtModelo.Focus();
            txtModelo.Select();
            txtCodigo.Enabled = false;
        }

        /// <summary>
        /// Only reminds the operator when no model is typed. Boxes start from txtModelo_KeyPress,
        /// and btnIniciar.Enabled serves elsewhere as the "no box running" flag.
        /// </summary>
        private void btnIniciar_Click(object sender, EventArgs e)
        {
            if (txtModelo.Text == "")
            {
                MostrarMensajeTemporal("Introduzca un modelo para iniciar", 2);
            }
            else
            {

            }
        }
        //Visual
        private void timerFoto_Tick(object sender, EventArgs e)
        {
            // Runs every 5 s after a counted piece. Once Program.imagenModelo is set, it returns
            // focus to txtCodigo and stops itself; while the image is null the timer keeps
            // ticking.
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
        /// Fires 7200000 ms, or 2 hours, after the last counted piece or restart. All timers stop
        /// and Alerta2 opens. Scanning, this timer and updateTimer resume only when the dialog sets
        /// Program.alerta to "SI".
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
            Alerta2 frm = new Alerta2();
            _ = frm.ShowDialog();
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
        /// Draws the box as a grid of Filas × Columnas numbered cells, row by row from the top
        /// left. Filled cells (index below celdaActual) are green, the blinking cell is gold on
        /// alternate ticks, and empty cells are light grey. Each cell has a shadow and a rounded
        /// outline. For an SNP of 12 on the 294 × 246 panel, the grid is 3 × 4 and each cell is
        /// 73.5 × 82 pixels.
        /// </summary>
        private void panelCaja_Paint(object sender, PaintEventArgs e)
        {
            if (!debeDibujar) return;
            Graphics g = e.Graphics;
            g.Clear(panelCaja.BackColor);

            // DoubleBuffered is not public on Panel, so it is switched on through reflection.
            typeof(Panel).InvokeMember("DoubleBuffered",
    BindingFlags.SetProperty |
    BindingFlags.Instance |
    BindingFlags.NonPublic,
    null, panelCaja, new object[] { true });
            int filas = Filas;
            int columnas = Columnas;
            float cellWidth = (float)panelCaja.Width / columnas;
            float cellHeight = (float)panelCaja.Height / filas;

            for (int fila = 0; fila < filas; fila++)
            {
                for (int col = 0; col < columnas; col++)
                {
                    float x = col * cellWidth;
                    float y = fila * cellHeight;

                    // 1) Dibujar sombra
                    using (Brush shadowBrush = new SolidBrush(Color.FromArgb(50, Color.Black)))
                    {
                        // The shadow is the full cell shifted 5 pixels right and down, in black
                        // with alpha 50.
                        g.FillRectangle(shadowBrush, x + 5, y + 5, cellWidth, cellHeight);
                    }

                    // 2) Dibujar bloque normal o flash
                    Color currentColor = Color.Gainsboro;
                    int index = fila * columnas + col;
                    // The blinking cell is celdaActual - 1, so when the toggle is off it falls to
                    // the green branch; the cell alternates between gold and green.
                    if (index == celdaParpadeante && mostrarColorAlternativo) currentColor = Color.Gold;
                    else if (index < celdaActual) currentColor = Color.MediumSeaGreen;
                    using (Brush brush = new SolidBrush(currentColor))
                    {
                        g.FillRectangle(brush, x + 5, y + 5, cellWidth - 10, cellHeight - 10);
                    }

                    // 3) Dibujar un borde redondeado para simular elevación
                    using (GraphicsPath highlightPath = new GraphicsPath())
                    {
                        // Four 90-degree arcs of 10-pixel diameter at the cell corners, joined by
                        // CloseFigure, form the rounded outline.
                        highlightPath.AddArc(x, y, 10, 10, 180, 90);
                        highlightPath.AddArc(x + cellWidth - 10, y, 10, 10, 270, 90);
                        highlightPath.AddArc(x + cellWidth - 10, y + cellHeight - 10, 10, 10, 0, 90);
                        highlightPath.AddArc(x, y + cellHeight - 10, 10, 10, 90, 90);
                        highlightPath.CloseFigure();
                        g.DrawPath(new Pen(Color.DarkGray, 2), highlightPath);
                    }

                    // 4) Dibujar número / texto
                    int numero = index + 1;
                    // The font size of the number is a third of the smaller cell side; cells of
                    // 73.5 × 82 give 24.5.
                    using (Font fuente = new Font(this.Font.FontFamily, Math.Min(cellWidth, cellHeight) / 3))
                    {
                        using (Brush textBrush = new SolidBrush(Color.Black))
                        {
                            SizeF textSize = g.MeasureString(numero.ToString(), fuente);
                            float textX = x + (cellWidth - textSize.Width) / 2;
                            float textY = y + (cellHeight - textSize.Height) / 2;
                            g.DrawString(numero.ToString(), fuente, textBrush, textX, textY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each tick flips the gold toggle and repaints until parpadeosRestantes reaches 0. The
        /// final tick stops the timer and leaves the cell in its steady colour.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                panelCaja.Invalidate(); // Redibuja todo el panelCaja
            }
            else
            {
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                panelCaja.Invalidate();
            }
        }

        /// <summary>
        /// Starts a box from a scanned or monitor-pushed model. The text is normalised and checked
        /// against the station's models. With Program.sap 1 it is also validated against the work
        /// order and materials on a worker thread. On success, counting state is set up and the
        /// original scan is replayed into txtCodigo_KeyPress. Exceptions, including those after the
        /// await, end in the catch below.
        /// </summary>
        private async void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {

            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Enter))
                {
                    // code keeps the raw scan so it can be replayed into txtCodigo at the end.
                    string code = txtModelo.Text;	// Etiqueta escaneada completa, incluyendo la P inicial
                    // The same "P" stripping as txtCodigo_KeyPress, keeping three parts:
                    // "PABC-12-3-0007" becomes "ABC-12-3". At least three '-' parts are needed.
                    if (txtModelo.Text.StartsWith("P"))
                    {
                        string[] partes = txtModelo.Text.Split('-');
                        txtModelo.Text = partes[0];
                        partes[0] = partes[0].Substring(1);
                        txtModelo.Text = partes[0] + "-" + partes[1] + "-" + partes[2];
                    }
                    Console.WriteLine(txtModelo.Text);
                    // In single-label mode the model scan must end in '$', which is then removed;
                    // without it the scan is refused.
                    if (Program.labelsingle == "SI" && txtModelo.Text.EndsWith("$")) {
                        txtModelo.Text = txtModelo.Text.Substring(0, txtModelo.Text.Length - 1);
                    }
                    else if (Program.labelsingle == "SI") {
                        MostrarMensajeTemporal("ESCANE PRIMERO LA AYUDA VISUAL", 3);
                        txtModelo.Text = "";
                        txtModelo.Select();
                        txtModelo.Focus();
                        picModelo.Image = null;
                        return;
                    }
                    // Si ya está abierto, no hacemos nada
                    if (loadingForm != null && loadingForm.Visible)
                    {
                        return; 
                    }

                    // ExisteYObtenerImg decides whether the model is registered at this station
                    // and returns its image for picModelo.
                    if (ConsultaModelo.ExisteYObtenerImg(txtModelo.Text, out Image imagen))
                    {
                        if (Program.sap == 1)
                        {
                            if (Program.modo == "FINES")
                            {
                                // FINES mode needs MEX or BR first. The choice is then locked
                                // until the box ends or validation fails.
                                if (snp_ele.SelectedIndex == -1)
                                {
                                    MostrarMensajeTemporal("Debes seleccionar una opción si es Brazil o Mexico", 2);
                                    txtModelo.Text = "";
                                    txtModelo.Focus();
                                    return;
                                }

                                snp_ele.Enabled = false;
                                var seleccion = snp_ele.SelectedItem.ToString();
                                if (seleccion == "BR")
                                {
                                    // "BR" is appended to the text that EjecutarProceso sends to
                                    // ProcesarOrden, so "ABC" is checked as "ABCBR".
                                    // Program.modelo later drops those two letters again.
                                    txtModelo.Text += "BR";
                                }
                                else if (seleccion == "MEX")
                                {

                                }
                            }
                            // 1) Esperar el resultado de la validación de la work order y materiales
                            bool resultado = await EjecutarProceso();

                            // A failed check reopens snp_ele and clears the model; ProcesarOrden
                            // or EjecutarProceso has already shown the reason.
                            if (resultado)
                            {

                            }
                            else
                            {
                                snp_ele.Enabled = true;
                                txtModelo.Text = "";
                                txtModelo.Focus();
                                return;
                            }
                            // 2) Aquí continúa el flujo al terminar el método
                            Console.WriteLine("🚀 Procediendo con la producción.");
                            // Rechecks the work order every 120000 ms (2 minutes) while the box
                            // runs. UpdateTimer_Tick can stop scanning when the plan is met or
                            // material runs short.
                            updateTimer = new Timer();
                            updateTimer.Interval = 120000; // 120000 ms = 2 minutos
                            updateTimer.Tick += UpdateTimer_Tick;
                            updateTimer.Start();
                            wo.Enabled = true;
                        }

                        // Box state starts clean for the new model.
                        con = 0;
                        registrosTemporales.Clear();
                        celdaActual = 0;
                        def = 0;
                        Program.modelo = txtModelo.Text;
                        Console.WriteLine(Program.modelo);
                        // Removes the "BR" suffix so piece scans are compared with the plain
                        // model; "ABCBR" becomes "ABC".
                        if (Program.modelo.EndsWith("BR"))
                        {
                            Program.modelo = Program.modelo.Substring(0, Program.modelo.Length - 2); // Elimina los últimos 2 caracteres
                        }
                        Console.WriteLine(Program.modelo);
                        // Single-label mode loads the label layout and prints the first label. It
                        // then sets ban false, so the next matching scan counts.
                        if (Program.labelsingle == "SI")
                        {
                            imp.Enabled = true;
                            datosEtiqueta = CargarDatosEtiquetaModelo(Program.modelo);
                            Imprimir();
                            ban = false;
                        }
                        else
                        {
                            ban = false;
                        }
                        txtModelo.Enabled = false;
                        picModelo.Image = imagen;
                        btnIniciar.Enabled = false;
                        txtModelo.Enabled = false;
                        txtCodigo.Enabled = true;
                        timerCodigo.Start();
                        txtCodigo.Focus();
                        txtCodigo.Select();
                        labelSNP.Text = "SNP: " + Program.snp.ToString();
                        // The grid comes from Program.snp as it stands here; the same value drives
                        // the full-box check in txtCodigo_KeyPress.
                        CalcularFilasColumnas(Program.snp, out Filas, out Columnas);
                        debeDibujar = true;
                        // The paint handler is attached here, once for each accepted model, rather
                        // than in the designer.
                        panelCaja.Paint += panelCaja_Paint;
                        // The defect panel and chart appear only when exactly one of the two
                        // inspection flags is "SI" and the other is "NO".
                        if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                        {
                            LoadDefectos();
                            label3.Visible = true;
                            chart1.Visible = true;
                            panelDefectos.Visible = true;
                            label10.Visible = true;
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                        }
                        if (Program.ensam_inspeccion == "SI" && Program.inspeccion == "NO")
                        {
                            LoadDefectos();
                            label3.Visible = true;
                            chart1.Visible = true;
                            panelDefectos.Visible = true;
                            label10.Visible = true;
                            chart1.Series.Clear();
                            registrosDefectos.Clear();
                        }
                        // Replays the original scan as a piece. Outside single-label mode, a scan
                        // matching the model counts as the first piece. In single-label mode its
                        // trailing '$' leads to the "scan the barcode" reminder instead, because
                        // ban is already false.
                        txtCodigo.Text = code;
                        txtCodigo.Focus();
                        txtCodigo_KeyPress(txtCodigo, new KeyPressEventArgs((char)Keys.Enter));
                        code = "";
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
        /// Picks the factor pair of snp closest to a square, with no more rows than columns. Each
        /// divisor i up to √snp overwrites the result, so the last one wins. 12 gives 3 × 4 (after
        /// 1 × 12 and 2 × 6), 48 gives 6 × 8 and 16 gives 4 × 4. A prime such as 7 stays 1 × 7, and
        /// 0 gives 1 row with 0 columns.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            filas = 1;
            columnas = snp;
            // Se itera i para buscar el par de factores más cercano a la raíz cuadrada de snp
            for (int i = 1; i <= (int)Math.Sqrt(snp); i++)
            {
                // Si el residuo es 0, hay que asignar los valores
                if (snp % i == 0)
                {
                    int factor1 = i;
                    int factor2 = snp / i;
                    if (factor2 >= factor1)
                    {
                        filas = factor1;
                        columnas = factor2;
                    }
                }
            }
        }

        /// <summary>
        /// Guarda en la base de datos el conteo de defectos de la caja terminada.
        /// </summary>
        /// <returns></returns>
        private async Task GuardarRegistrosEnBaseDeDatoAsyncgp12()
        {
            // Counts every catalog defect from 0, so each one is reported even when unused. It
            // then tallies registrosDefectos into the static Program.ngtotal and Program.oktotal
            // and saves one summary row.
            try
            {
                // 1) Inicializa un diccionario para contar los defectos
                var contadorDefectos = new Dictionary<string, int>();

                // 2) Inicializa el diccionario con todos los defectos existentes en la tabla "defecto"
                foreach (DataRow row in defecto.Rows)
                {
                    string nombreDefecto = row["NombreDefecto"].ToString();
                    // Duplicate catalog names share one counter.
                    contadorDefectos[nombreDefecto] = 0;
                }

                // 3) Iterar sobre cada ítem de la lista de defectos y acumular conteos en el diccionario
                foreach (var registro in registrosDefectos)
                {
                    Console.WriteLine(registro.Defecto);

                    // Every entry other than "OK" adds to NG. Names missing from the catalog count
                    // there too, but get no per-name count.
                    if (registro.Defecto != "OK")
                    {
                        if (contadorDefectos.ContainsKey(registro.Defecto))
                        {
                            contadorDefectos[registro.Defecto]++;
                        }
                        Program.ngtotal++;
                    }
                    else
                    {
                        Program.oktotal++;
                    }
                }

                // 4) Mostrar totales en consola
                Console.WriteLine(Program.ngtotal);
                Console.WriteLine(Program.oktotal);

                var mensajeTotales = new StringBuilder();
                mensajeTotales.AppendLine("Totales de defectos:");
                // For example, entries OK, OK, X, OK give X = 1, NG 1, OK 3 and piezastotal 4.
                int piezastotal = Program.ngtotal + Program.oktotal;

                // Preparar valores comunes (fecha/hora). Usaremos los actuales de la máquina:
                DateTime horaActual = DateTime.Now;
                string horaFormato = horaActual.ToString("HH:mm:ss");
                DateTime fechaHoy = DateTime.Now;
                string fechaFormateada = fechaHoy.ToString("yyyy-MM-dd");

                // Tomaremos el "primer" registro de la lista para usar su número de serie
                var registroUnico = registrosDefectos.FirstOrDefault();
                // With no entries nothing is saved and only the heading plus "Conteo de Defectos"
                // is shown; the totals are still reset below.
                if (registroUnico != null)
                {
                    int totalOk = Program.oktotal > 0 ? Program.oktotal : 0;
                    Console.WriteLine($"entrando a gp12 insert");
                    bool registroExitoso;

                    // Inspection-only mode saves through Altagp12, using the serial of the first
                    // entry (Next stores Program.descripcion there) and line "Linea 2". The
                    // assembly mode saves per model through AltaRegistroDefecto. Both saves run on
                    // a worker thread, and the await returns to the UI thread before the controls
                    // are updated.
                    if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                    {
                        registroExitoso = await Task.Run(() =>
                          ConsultaReporte.Altagp12(
                              registroUnico.NumSerie,
                              fechaFormateada,
                              horaFormato,
                              Program.ngtotal,
                              totalOk,
                              "Linea 2",
                              piezastotal,
                              contadorDefectos,
                              Program.nomina
                          )
                        );
                    }
                    else
                    {
                        string modeloCaja = Program.modelo;
                        registroExitoso = await Task.Run(() =>
                            ConsultaReporte.AltaRegistroDefecto(modeloCaja, fechaFormateada, horaFormato, contadorDefectos, null, null)
                            );
                    }
                    if (registroExitoso)
                    {
                        mensajeTotales.AppendLine(
                            $"Datos de producción registrados para {registroUnico.NumSerie}.\n TOTAL DE OK:  {Program.oktotal}  TOTAL DE NG: {Program.ngtotal}"
                        );
                        panelDefectos.Visible = false;
                        chart1.Series.Clear();
                        defectoManager.LimpiarChart(chart1);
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

                MostrarMensajeTemporal(mensajeTotales.ToString() + "Conteo de Defectos", 2);
                // The totals are static, so they are reset here; otherwise the next box would add
                // to them.
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(
                    "Hubo un problema al conectar con la base de datos para guardar. " +
                    "Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\n" +
                    "Detalles técnicos: " + ex.Message,
                    "Error de Conexión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocurrió un error inesperado:\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Records txtCodigo's text (a defect name or "OK") as one inspection entry. The entry is
        /// numbered by def, timed to the minute and given Program.descripcion as its serial. label3
        /// and the chart are then updated. Empty text only refocuses.
        /// </summary>
        private void Next()
        {
            if (txtCodigo.Text != "")
            {
                // Registrar defecto (id, numserie, fecha, hora, defecto)
                fecha = DateTime.Now.ToString("yyyy-MM-dd");
                hora = System.DateTime.Now.ToString("HH:mm");
                def++;
                registrosDefectos.Add(new RegistroDefecto
                {
                    Id = def,
                    NumSerie = Program.descripcion,
                    Fecha = fecha,
                    Hora = hora,
                    Defecto = txtCodigo.Text,
                    LineaPintura = "Linea 2"
                });

                label3.Text = def.ToString();
                int serialCount = con;
                numserie = "";
                serialCount = 0;
                fecha = "";
                hora = "";
                lblContador.Text = "Contador: " + con.ToString();
                // Inspection entries also restart the half-second throttle for piece scans.
                lastRegisterTime = DateTime.Now;
                txtCodigo.Text = "";
                defectoManager.GraficarDefectos(
                    chart1,
                    registrosDefectos.Select(x => (object)x).ToList(),
                    labelNG: label3);
                // Limpiar el txt
                txtCodigo.Clear();

            }
            txtCodigo.Focus();
        }

        /// <summary>
        /// The "Modelo" button. With a model typed and supervisor approval, the current box is
        /// abandoned. Every box, model and selection value is reset without closing the form,
        /// returning to the idle state. Records already sent and the static Id lists are left
        /// untouched, and monitoring keeps its current running or paused state.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (txtModelo.Text != "")
            {
                timerCodigo.Stop();
                timerFoto.Stop();
                ModeloCambio verificar = new ModeloCambio("No de Nomina de Supervisor para reiniciar", 0);
                verificar.ShowDialog();
                if (Program.cambio == "SI")
                {
                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    Program.clientem = "";
                    lblContador.Text = "Contador: " + con.ToString();
                    picModelo.Image = null;    // Se quita la imagen actual
                    Program.imagenModelo = null;
                    Program.modelo = "";
                    Program.snp = 0;
                    Program.cambio = "";
                    Program.area = "";
                    ban = true;
                    LimpiarSeleccion();
                    datosEtiqueta?.Clear();
                    Program.alto = 0;
                    Program.ancho = 0;
                    labelSNP.Text = "SNP: " + Program.snp.ToString();
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    txtModelo.Focus();
                    txtModelo.Select();
                    registrosTemporales.Clear();
                    txtCodigo.Text = "";
                    txtCodigo.Enabled = false;
                    btnIniciar.Enabled = true;
                    txtModelo.Enabled = true;
                    txtModelo.Text = "";
                    labelWO.Visible = false;
                    txtModelo.Focus();
                    txtCodigoWO.Visible = false;
                    txtWO.Visible = false;
                    txtModelo.Select();
                    defectoManager?.LimpiarChart(chart1);
                    debeDibujar = false;
                    celdaActual = 0;
                    if (updateTimer == null)
                    {

                    }
                    else
                    {
                        updateTimer.Stop();
                    }
                    snp_ele.Enabled = true;
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                        imp.Enabled = false;
                    }
                    Filas = 0;
                    Columnas = 0;
                    debeDibujar = false;
                    def = 0;
                    Console.WriteLine(con);
                    dtWorkOrder?.Clear();
                    dtMaterials?.Clear();
                    wo.Enabled = false;
                    panelCaja.Invalidate(); // Fuerza panelCaja que me refresque con los parametros iniciales
                }
            }

        }

        /// <summary>
        /// Used by the close button. While a box runs it needs supervisor approval. It then clears
        /// box and Program state, stops monitoring for good with DetenerMonitoreo and closes the
        /// form. When btnIniciar is enabled, as it also is right after an approved first block, the
        /// second block clears state and closes again without asking.
        /// </summary>
        private void ResetearPrograma()
        {

            if (!btnIniciar.Enabled)
            {
                timerCodigo.Stop();
                timerFoto.Stop();
                ModeloCambio verificar = new ModeloCambio("No de Nomina de supervisor para cerrar", 0);
                verificar.ShowDialog();
                if (Program.cambio == "SI")
                {
                    con = 0;
                    LimpiarSeleccion();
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
                    DetenerMonitoreo();
                    id = "";
                    fecha = "";
                    if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                    {
                        chart1.Visible = false;
                        panelDefectos.Visible = false;
                        label3.Text = "0";
                        label10.Visible = false;
                        chart1.Series.Clear();
                        registrosDefectos.Clear();
                        imp.Enabled = false;
                    }

                    ban = true;
                    datosEtiqueta?.Clear();
                    Program.alto = 0;
                    Program.ancho = 0;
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
                    picModelo.Image = null;    // Se quita la imagen actual
                    Program.imagenModelo = null;
                    timerCodigo.Stop();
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
                    btnIniciar.Enabled = true;

                    // Process.Close only releases each Process object's handle; it does not end
                    // the processes.
                    Process[] process = Process.GetProcesses();
                    Console.WriteLine(con);
                    foreach (Process proceso in process)
                    {
                        proceso.Close();
                    }
                    Close();
                }
            }
            if (btnIniciar.Enabled)
            {
                Filas = 0;
                LimpiarSeleccion();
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
                ban = true;
                datosEtiqueta?.Clear();
                Program.alto = 0;
                Program.ancho = 0;
                DetenerMonitoreo();
                picModelo.Image = null;    // Se quita la imagen actual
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
                if (Program.inspeccion == "SI" || Program.ensam_inspeccion == "SI")
                {
                    chart1.Visible = false;
                    panelDefectos.Visible = false;
                    label3.Text = "0";
                    chart1.Series.Clear();
                    registrosDefectos.Clear();
                    label10.Visible = false;
                    imp.Enabled = false;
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

                // The same handle release as in the block above, followed by closing the form.
                Process[] process = Process.GetProcesses();
                Console.WriteLine(con);
                foreach (Process proceso in process)
                {
                    proceso.Close();
                }
                Close();
            }
        }

        private void txtModelo_TextChanged(object sender, EventArgs e)
        {

        }

        private void txtCodigoWO_TextChanged(object sender, EventArgs e) { }

        private void listHistorial_SelectedIndexChanged(object sender, EventArgs e) { }

        // Timer que cada 3 minutos verifica la conexión y manda los registros pendientes
        public static void IniciarTimer()
        {
            // The static flag lets only the first call attach the handler and start the
            // three-minute timer; later calls return at once.
            if (_timerIniciado)
                return;
            _timerIniciado = true;
            // The async lambda lets Elapsed return at its first await, and each upload run
            // continues on a pool thread.
            _timer.Elapsed += async (sender, e) => await VerificarYSubirRegistrosAsync();  // Método asíncrono
            _timer.AutoReset = true;  // Repetir el timer
            _timer.Start();           // Iniciar el timer
        }

        // ✅ MÉTODO PARA PROBAR LA CONEXIÓN AL SERVIDOR
        public static async Task<bool> ProbarConexionSQLAsync()
        {
            // The 3-second token bounds only the connection open. A timeout returns false with a
            // console note; any other error is logged and also returns false.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3))) // Tiempo máximo de espera
            {
                try
                {
                    using (MySqlConnection conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync(cts.Token); // ✅ Intenta conectarse de forma asíncrona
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
                    return false;
                }
            }
        }

        // ✅ MÉTODO PRINCIPAL: Revisa conexión y sube registros
        private static async Task VerificarYSubirRegistrosAsync()
        {
            // The connection is tested before the local rows are read, so a test happens on every
            // cycle, even when nothing is pending.
            bool conexionOK = await ProbarConexionSQLAsync(); // ✅ Verificar conexión

            // A read error returns whatever rows were read before it, possibly none.
            List<Registro> registros = await ObtenerRegistrosSQLiteAsync(); // 🔍 Obtener datos de SQLite

            // 🟢 Caso 1: No hay registros en la base local → NO imprimir mensaje de conexión
            if (registros.Count == 0)
            {
                Console.WriteLine("No hay registros pendientes en SQLite.");
                return;
            }

            // 🔴 Caso 2: Hay registros pero NO hay conexión → NO subir nada
            if (!conexionOK)
            {
                Console.WriteLine("No hay conexión a SQL Server. Se intentará nuevamente en 3 minutos.");
                return;
            }

            // ✅ Caso 3: Hay registros y conexión → Subir registros en una sola transacción
            Console.WriteLine("Conexión establecida. Buscando registros en SQLite...");
            Console.WriteLine($"Se encontraron {registros.Count} registros. Subiéndolos a SQL Server en una sola transacción...");

            // Local rows are deleted only after the whole batch commits on the server; a failed
            // batch keeps them all for the next cycle.
            bool insertados = await InsertarRegistrosEnSQLServerAsync(registros);
            if (insertados)
            {
                // ✅ Si todo salió bien, eliminar registros locales subidos
                await EliminarRegistrosSQLiteAsync(registros.Select(r => r.Id).ToList());
            }
        }

        // ✅ MÉTODO PARA OBTENER REGISTROS DE SQLITE
        private static async Task<List<Registro>> ObtenerRegistrosSQLiteAsync()
        {
            // Reads every row of Reportes with no limit. If the table does not exist yet
            // (GuardarEnSQLiteAsync creates it on first use), or a read column is null, the error
            // is logged. The rows read so far are then returned.
            var registros = new List<Registro>();

            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath+ ";Version=3;")) // Conexion a basedatoslocal
                {
                    await conn.OpenAsync();
                    string query = "SELECT Id, CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area FROM Reportes";

                    using (var cmd = new SQLiteCommand(query, conn))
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
                                NoLugarEnCaja = reader.GetInt32(5),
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

        // ✅ MÉTODO PARA ELIMINAR REGISTROS DE SQLITE
        private static async Task EliminarRegistrosSQLiteAsync(List<int> ids)
        {
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;")) // Conexion a basedatoslocal
                {
                    await conn.OpenAsync();
                    // Builds one placeholder per Id: Ids 4 and 7 give "DELETE FROM Reportes WHERE
                    // Id IN (@id0,@id1)". VerificarYSubirRegistrosAsync calls this only with a
                    // non-empty list.
                    List<string> nombres = ids.Select((valor, i) => "@id" + i).ToList();
                    string query = "DELETE FROM Reportes WHERE Id IN (" + string.Join(",", nombres) + ")";

                    using (var cmd = new SQLiteCommand(query, conn))
                    {
                        for (int i = 0; i < ids.Count; i++)
                        {
                            cmd.Parameters.AddWithValue(nombres[i], ids[i]);
                        }
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
            }
        }
        //Los registros de sqlite tiene area y estacion como columnas 


        // ✅ MÉTODO PARA INSERTAR REGISTROS EN EL SERVIDOR EN UNA SOLA TRANSACCIÓN
        private static async Task<bool> InsertarRegistrosEnSQLServerAsync(List<Registro> registros)
        {
            // Each INSERT is followed by LAST_INSERT_ID() in the same command, so
            // ExecuteScalarAsync returns the new server Id. The local numestacion column is
            // neither read nor sent.
            string sql = @"
    INSERT INTO Reporte (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area)
    VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area);
    SELECT LAST_INSERT_ID();";

            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    await conn.OpenAsync();

                    // All rows go in one transaction. Any failure rolls back the batch, is logged
                    // and returns false, so the caller keeps the local rows.
                    using (MySqlTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            var idsInsertadosTemp = new List<int>(); 
                            foreach (var registro in registros)
                            {
                                // Crear el comando para cada registro
                                using (MySqlCommand cmd = new MySqlCommand(sql, conn, transaction))
                                {
                                    cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                                    cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                                    cmd.Parameters.AddWithValue("@Hora", registro.Hora);
                                    cmd.Parameters.AddWithValue("@WorkOrder", (object)registro.WorkOrder ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);
                                    cmd.Parameters.AddWithValue("@Area", registro.Area);
                                    // 1) Ejecutar este INSERT
                                    object result = await cmd.ExecuteScalarAsync();

                                    // 2) Convertir el OUTPUT en un entero y guardarlo
                                    if (result != null && int.TryParse(result.ToString(), out int idInsertado))
                                    {
                                        idsInsertadosTemp.Add(idInsertado);
                                    }
                                }
                            }

                            // Si todos los INSERT se ejecutaron sin errores, commit
                            transaction.Commit();
                            // New server Ids join the static idsInsertados only after the commit,
                            // so the next ActualizarWorkOrderSQLAsync also updates these uploaded
                            // rows.
                            idsInsertados.AddRange(idsInsertadosTemp);
                            return true;
                        }
                        catch (Exception ex)
                        {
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


        // Guarda en una base de datos 
        private async Task GuardarRegistrosEnBaseDeDatosAsync()
        {
            // Sends only the newest record of the box. txtCodigo_KeyPress calls this once per
            // counted piece without awaiting it, and nothing happens when the list is empty.
            if (registrosTemporales == null || registrosTemporales.Count == 0)
                return;
            
            try
            {
                Registro registro = registrosTemporales.Last();

                
                // AltaAsync returns -1 when the row could not be sent. Otherwise the server Id
                // goes to idsInsertados for the work-order update at box close. The work order is
                // passed as null here and filled in at box close.
                int idInsertado = await ConsultaReporte.AltaAsync(
                                        registro.NumSerie,
                                        registro.Fecha,
                                        registro.Hora,
                                        null,
                                        registro.NoLugarEnCaja,
                                        Program.area,
                                        Program.estacion, registro.Parametro,
                                        null,
                                        null
                                    );
                if (idInsertado != -1)
                {
                    Console.WriteLine($"ORIGINAL REGISTRO A SQL SERVER" +
         $"{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");
                    idsInsertados.Add(idInsertado);
                }
                else
                {
                    Console.WriteLine($"local REGISTRO A SQL lite" +
       $"{registro.NumSerie}, {registro.Fecha}, {registro.Hora}, {null}, {registro.NoLugarEnCaja}, {Program.area}");
                    // Id es -1 cuando no se subió, entonces se guarda en la base local
                    int idSQLite = await GuardarEnSQLiteAsync(registro);
                    // A local Id goes to idsNoSubidos, so the same work-order update reaches the
                    // offline copy. -1 means the local save failed too, and no Id is kept.
                    if (idSQLite != -1)
                        idsNoSubidos.Add(idSQLite);
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                // An exception from the remote call also falls back to the local save.
                int idSQLite = await GuardarEnSQLiteAsync(registrosTemporales.Last());
                if (idSQLite != -1)
                    idsNoSubidos.Add(idSQLite);
            }
        }

        public static async Task<bool> ActualizarWorkOrderAsync(string workOrder)
        {
            // Updates the server first and then the local database, one after the other; returns
            // true when either list was updated.
            bool actualizadoSQL = await ActualizarWorkOrderSQLAsync(workOrder);
            bool actualizadoSQLite = await ActualizarWorkOrderSQLiteAsync(workOrder);

            return actualizadoSQL || actualizadoSQLite;
        }

        private static async Task<bool> ActualizarWorkOrderSQLAsync(string workOrder)
        {
            // Nothing to update without server Ids.
            if (idsInsertados.Count == 0)
                return false;

            List<int> ids = idsInsertados.ToList();
            // Parameterised IN list: Ids 12, 13 and 14 give "WHERE Id IN (@id0,@id1,@id2)".
            string sql = "UPDATE Reporte SET WorkOrder = @workOrder WHERE Id IN (" + string.Join(",", ids.Select((valor, i) => "@id" + i)) + ")";

            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                {
                    await conn.OpenAsync();
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        cmd.Parameters.AddWithValue("@id" + i, ids[i]);
                    }

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();
                    // The list is cleared only when at least one row changed; with zero rows or an
                    // error, the Ids stay for the next call.
                    if (rowsAffected > 0)
                    {
                        idsInsertados.Clear();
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
        // Lo que está en la base de datos local SQLite (guardado sin conexión) recibe aquí la work order.
        private static async Task<bool> ActualizarWorkOrderSQLiteAsync(string workOrder)
        {
            if (idsNoSubidos.Count == 0)
                return false;

            List<int> ids = idsNoSubidos.ToList();
            string sql = "UPDATE Reportes SET WorkOrder = @workOrder WHERE Id IN (" + string.Join(",", ids.Select((valor, i) => "@id" + i)) + ")";

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;")) // Conexion a basedatoslocal
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    await conn.OpenAsync();
                    cmd.Parameters.AddWithValue("@workOrder", workOrder);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        cmd.Parameters.AddWithValue("@id" + i, ids[i]);
                    }

                    int rowsAffected = await cmd.ExecuteNonQueryAsync();
                    // The same clearing rule as the server update, applied to the local Ids.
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


        private static async Task EscribirLogErrorAsync(Exception ex)
        {
            // Errors are appended to error.log in a fixed logs folder, which is created when
            // missing.
            string logPath = Path.Combine(@"C:\logs", "error.log");
            string directoryPath = System.IO.Path.GetDirectoryName(logPath);

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                Console.WriteLine("Guardando Archivo");
                int reintentos = 3;
                int intento = 0;

                // Makes up to three append attempts. An IOException, such as the file being in
                // use, waits 100 ms before the next attempt, and a successful write breaks out.
                // FileShare.ReadWrite lets other writers open the file at the same time.
                while (intento < reintentos)
                {
                    try
                    {
                        // Abrimos el archivo en modo Append con el flag de compartir activado
                        using (FileStream fileStream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (StreamWriter writer = new StreamWriter(fileStream))
                        {
                            await writer.WriteLineAsync($"{DateTime.Now}: {ex.Message}");
                            await writer.WriteLineAsync(ex.StackTrace);
                            await writer.WriteLineAsync(new string('-', 80));
                            break; // Salir si la escritura tuvo éxito
                        }
                    }
                    catch (IOException)
                    {
                        await Task.Delay(100); // Esperar y reintentar
                    }
                    intento++;
                }
            }
            catch (Exception logEx)
            {
                Console.WriteLine("Error en la escritura del log: " + logEx.Message);
            }
        }



        // ✅ MÉTODO PARA GUARDAR EN SQLITE (ASÍNCRONO)
        private async Task<int> GuardarEnSQLiteAsync(Registro registro)
        {
            // Creates Reportes on first use, then inserts the record with no work order and
            // returns the new local Id from last_insert_rowid(). Any failure returns -1. Area and
            // station come from Program at save time, not from the record.
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                {
                    await conn.OpenAsync();

                    // 1️⃣ **Crear la tabla si no existe (con numestacion)**
                    string createTableQuery = @"
            CREATE TABLE IF NOT EXISTS Reportes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CodigoQR TEXT,
                Fecha TEXT,
                Hora TEXT,
                WorkOrder TEXT,
                NoLugarEnCaja INTEGER,
                Area TEXT,
                numestacion TEXT
            );";

                    using (SQLiteCommand cmd = new SQLiteCommand(createTableQuery, conn))
                    {
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // 2️⃣ **Insertar con numestacion**
                    string insertQuery = @"
            INSERT INTO Reportes (CodigoQR, Fecha, Hora, WorkOrder, NoLugarEnCaja, Area, numestacion)
            VALUES (@NumSerie, @Fecha, @Hora, @WorkOrder, @NoLugarEnCaja, @Area, @numestacion);
            SELECT last_insert_rowid();";

                    using (SQLiteCommand cmd = new SQLiteCommand(insertQuery, conn))
                    {
                        cmd.Parameters.AddWithValue("@NumSerie", registro.NumSerie);
                        cmd.Parameters.AddWithValue("@Fecha", registro.Fecha);
                        cmd.Parameters.AddWithValue("@Hora", registro.Hora);
                        cmd.Parameters.AddWithValue("@WorkOrder", DBNull.Value);
                        cmd.Parameters.AddWithValue("@NoLugarEnCaja", registro.NoLugarEnCaja);
                        cmd.Parameters.AddWithValue("@Area", Program.area);
                        cmd.Parameters.AddWithValue("@numestacion", Program.estacion);

                        object result = await cmd.ExecuteScalarAsync();
                        return (result != null && int.TryParse(result.ToString(), out int idSQLite)) ? idSQLite : -1;
                    }
                }
            }
            catch (Exception ex)
            {
                await EscribirLogErrorAsync(ex);
                return -1; // Retorna -1 en caso de error
            }
        }






        /// <summary>
        /// Closes the overlay on the thread that owns it, through Invoke, because ProcesarOrden
        /// calls this from a worker thread. Does nothing once the overlay is closed or set to null.
        /// </summary>
        private void CerrarLoading()
        {
            if (loadingForm != null && loadingForm.Visible)
            {
                loadingForm.Invoke((Action)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }
        }

        /// <summary>
        /// Valida la work order y los materiales del modelo escaneado antes de iniciar la producción.
        /// </summary>
        /// <param name="numeroParte"></param>
        /// <param name="numeroParteCliente"></param>
        /// <returns></returns>
        public bool? ProcesarOrden(string numeroParte, string numeroParteCliente)
        {
            // Only a "plastico" box choice sends 1 to the work-order query; "carton" and "nada"
            // send 0.
            int tipoplastico = (string.Equals(_tipoCaja, "plastico", StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
            Console.WriteLine($"{numeroParte}  /   {numeroParteCliente}");
            // Runs on a worker thread, since EjecutarProceso and UpdateTimer_Tick call it through
            // Task.Run, and stores the result in the dtWorkOrder property that the UI reads.
            dtWorkOrder = WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParte, "", tipoplastico);
            if (dtWorkOrder == null)
            {
                Console.WriteLine("dtWorkOrder es NULL");
            }
            else if (dtWorkOrder.Rows.Count == 0)
            {
                Console.WriteLine("dtWorkOrder está vacío");
            }
            else
            {
                Console.WriteLine("dtWorkOrder tiene datos");
            }

            // The first row is the work order in use, and delta is what remains of the plan. A
            // plan of 1000 with 940 OK and 20 scrap leaves 40, which is less than an SNP of 48, so
            // the box is refused. A null SNP counts as 0.
            if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
            {
                DataRow rowWO = dtWorkOrder.Rows[0];
                string woFila = rowWO["Work Order"].ToString().Trim();
                double planned = Convert.ToDouble(rowWO["FGCantPlan"]);
                double cantplan = Convert.ToDouble(rowWO["FGCantPlan"]);
                double ok = Convert.ToDouble(rowWO["FGCantOK"]);
                double scrap = Convert.ToDouble(rowWO["FGCantScr"]);
                object snpval = rowWO["SNP"];
                double snp = snpval != DBNull.Value ? Convert.ToDouble(snpval) : 0;
                string workOrder = rowWO["Work Order"].ToString().Trim();
                double delta = cantplan - (ok + scrap);

                // Validación: no rebasar el Delta para el Plan OK
                if (delta < snp)
                {
                    CerrarLoading();
                    MostrarMensajeTemporal($"❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }
                // With Program.olsdos 1, WorkS.PuedeRegistrar must also accept the work order and
                // its planned quantity.
                if (Program.olsdos == 1)
                {
                    bool okPrint = WorkS.PuedeRegistrar(workOrder, cantplan);
                    if (!okPrint) return false;
                }
            }
            else
            {
                // No work order was found for the model. HIGH and POKAYOKE modes retry with the
                // client part number (Program.clientem) and apply the same plan check. Other
                // modes, or an empty client number, stop here. A null table means the query itself
                // failed, so null is returned and the caller shows a connection error instead of
                // the no-work-order message.
                if (Program.modo == "HIGH" || Program.modo == "POKAYOKE")
                {
                    if (!string.IsNullOrWhiteSpace(numeroParteCliente))
                    {
                        dtWorkOrder = WorkS.ObtenerDatosFiltradosPorNumeroParte(numeroParteCliente, "", tipoplastico);
                    }
                    else
                    {// dtWorkOrder es nulo o la lista es vacia
                        CerrarLoading();
                        if (dtWorkOrder == null)
                        {
                            Console.WriteLine("dtWorkOrder es NULL");
                            return null;
                        }
                        MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                        return false;
                    }

                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                    }
                    else if (dtWorkOrder.Rows.Count == 0)
                    {
                        Console.WriteLine("dtWorkOrder está vacío");
                    }
                    else
                    {
                        Console.WriteLine("dtWorkOrder tiene datos");
                    }

                    if (dtWorkOrder != null && dtWorkOrder.Rows.Count > 0)
                    {
                        DataRow row = dtWorkOrder.Rows[0];
                        double planned = Convert.ToDouble(row["FGCantPlan"]);
                        double ok = Convert.ToDouble(row["FGCantOK"]);
                        double scrap = Convert.ToDouble(row["FGCantScr"]);
                        double snphigh = Convert.ToDouble(row["SNP"]);
                        double deltaAll = planned - (ok + scrap);

                        if (deltaAll < snphigh)
                        {
                            CerrarLoading();
                            MostrarMensajeTemporal($"❌ El Plan Ok de la WorkOrder se completo. \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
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
                else
                {
                    CerrarLoading();
                    if (dtWorkOrder == null)
                    {
                        Console.WriteLine("dtWorkOrder es NULL");
                        return null;
                    }
                    MostrarMensajeTemporal("❌ No se encontraron registros de WorkOrder para el numero de parte. \n Verifique con \nArea Correspondiente : Control de Produccion(Planeadores)", 6);
                    return false;
                }
            }

            // 🔹 Imprimir estos datos para validar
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
            // Materials are requested for the chosen work order, with its SNP and planned
            // quantity.
            string wo = dtWorkOrder.Rows[0]["Work Order"].ToString(); // Obtiene el WO del DataTable
            object snpObj = dtWorkOrder.Rows[0]["SNP"];
            int snpValue = snpObj != DBNull.Value ? Convert.ToInt32(snpObj) : 0;
            int FGCantPlan = Convert.ToInt32(dtWorkOrder.Rows[0]["FGCantPlan"]);

            // 3️⃣ Obtener la tabla con los materiales asociados a la Work Order
            dtMaterials = WorkS.ObtenerDatosPorWorkOrder(wo, snpValue, FGCantPlan);

            var faltantes = new List<string>();
            if (dtMaterials != null)
            {
                // Each component needs MatUndBOM × SNP units per box, and pallets is the number of
                // whole boxes the stock covers. With 2 per unit, an SNP of 48 and 250 in stock, a
                // box needs 96 and floor(250 / 96) = 2. With Program.olsdos 1 that component is
                // listed in the low-material warning (fewer than 3), which does not block the
                // start.
                foreach (DataRow row in dtMaterials.Rows)
                {
                    string comp = row["Componente"].ToString();
                    string desc = row["Descripcion"].ToString();
                    double enStock = Convert.ToDouble(row["CantDisAlm"]);
                    double matPerUnit = Convert.ToDouble(row["MatUndBOM"]);
                    double KitsNeeded = matPerUnit * snpValue;

                    int pallets = (KitsNeeded > 0) ? (int)Math.Floor(enStock / KitsNeeded) : 0;
                    double faltan = Math.Max(0, KitsNeeded - enStock);
                    Console.WriteLine("Componente: " + comp + ", Descripción: " + desc + ", " + $"En Stock: {enStock}");
                    if (Program.olsdos == 1 && pallets < 3)
                    {
                        string qr = $"{comp} - {desc}: solo material para {pallets} cajas";
                        faltantes.Add(qr);
                    }
                }
            }
            if (faltantes.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("⚠️ Material próximo a agotarse:");
                foreach (var line in faltantes)
                    sb.AppendLine(line);

                MostrarMensajeTemporal(sb.ToString(), 7);
            }
            // Si dtMaterials == null => Falló la consulta (conexión)
            if (dtMaterials == null || dtMaterials.Rows.Count == 0)
            {
                // No material rows, or a failed query, refuses the start.
                CerrarLoading();
                MostrarMensajeTemporal("❌ No se encontraron datos para la Work Order. \nArea Correspondiente : IT(Soporte)", 6);
                return false;
            }

            // 4️⃣ Revisar si hay material suficiente
            bool materialesSuficientes = WorkS.CheckMaterialsAvailability(dtMaterials);
            // WorkS.CheckMaterialsAvailability decides whether the start is blocked. The station
            // form is found by name, and the detail window is shown on its UI thread. Meanwhile
            // _abriendoFormulario stops the Deactivate handler from pulling focus back.
            if (!materialesSuficientes)
            {
                _abriendoFormulario = true; //Para que no salga automaticamente cuando se minimiza
                CerrarLoading();
                Form owner = Application.OpenForms["MenuOperadorPOKAYOKES"];

                if (owner.InvokeRequired)
                {
                    // Si estamos en un hilo no UI, hacemos Invoke para volver al hilo principal
                    owner.Invoke((MethodInvoker)(() =>
                    {
                        EjecutarFormYMensaje(owner);
                    }));
                }
                else
                {
                    // Estamos en el hilo UI, así que llamamos directamente
                    EjecutarFormYMensaje(owner);
                }
                _abriendoFormulario = false;
                return false;
            }

            // Si todo está bien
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
            // On success the overlay closes and the caller sets up counting.
            CerrarLoading();
            Console.WriteLine("✅ Hay suficiente material para continuar.");
            return true;
        }
        /// <summary>
        /// Muestra el temporizador y el detalle de la work order
        /// </summary>
        /// <param name="owner"></param>
        private void EjecutarFormYMensaje(Form owner)
        {
            // Shows the work-order and material detail as a top-most, non-modal window owned by
            // the station form. A timer passed in through SetTimer closes it after 30000 ms. If
            // the window is already open, it is only raised. The shortage message is shown either
            // way.
            Form formDGV = Application.OpenForms["dgvWO"];
            //Si no esta en la aplicacion el dgv lo crea
            if (formDGV == null)
            {
                dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                Timer timerDGVWO = new Timer { Interval = 30000 };
                timerDGVWO.Tick += (tSender, tEventArgs) =>
                {
                    formWO.Close();
                    timerDGVWO.Stop();
                };

                formWO.SetTimer(timerDGVWO);

                formWO.TopMost = true;
                formWO.ShowInTaskbar = false;

                formWO.StartPosition = FormStartPosition.CenterScreen;
                formWO.Show(owner);
                formWO.BringToFront();
                formWO.Focus();
                timerDGVWO.Start();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
            }
            else
            {   //Si ya esta abierto el dgv solo lo levanta y le da foco
                
                formDGV.TopMost = true;
                formDGV.BringToFront();
                formDGV.Focus();
                MostrarMensajeTemporal("❌ No hay suficiente material para continuar.\nArea Correspondiente : Manufactura(Ensamble/Inyeccion/Pintura/Wrapping/Almacen)", 6);
            }
        }

        /// <summary>
        /// Shows a borderless, top-most overlay with the loading image, where black pixels are
        /// transparent through TransparencyKey. It then runs ProcesarOrden on a worker thread and
        /// maps the result: true or false pass through, while null becomes a connection message and
        /// false.
        /// </summary>
        private async Task<bool> EjecutarProceso()
        {
            loadingForm = new Form()
            {
                FormBorderStyle = FormBorderStyle.None,
                BackColor = Color.Black,
                TransparencyKey = Color.Black,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true,
                Size = new Size(700, 154),
               
                ShowInTaskbar = false
            };

            PictureBox loadingGif = new PictureBox()
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Image = Properties.Resources.loge,
                BackColor = Color.Transparent
            };

            loadingForm.Controls.Add(loadingGif);
            loadingForm.Show();
            // DoEvents and Refresh paint the overlay and the form before the long work starts.
            Application.DoEvents();
            this.Refresh();
            // The model text is read here on the UI thread, because the worker must not touch
            // controls.
            string textoModelo = txtModelo.Text;
            bool? puedeContinuar = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));

            // Cerrar "loading" de forma segura
            if (loadingForm != null && loadingForm.Visible)
            {
                // The overlay may already be gone if ProcesarOrden closed it through
                // CerrarLoading.
                loadingForm.Invoke((MethodInvoker)(() =>
                {
                    loadingForm.Close();
                    loadingForm = null;
                }));
            }


            // Evaluar resultado
            if (puedeContinuar == false)
                return false;
            else if (puedeContinuar == true)
                return true;
            else
            {
                // Falló la consulta (null) => Aviso rojo de conexión
                MostrarMensajeTemporal($"ERROR DE CONEXION INTERNET", 2);
                Console.WriteLine("⚠️ No se procesó (null)");
                return false;
            }
        }

        /// <summary>
        /// Every two minutes the work order and materials are checked again on a worker thread. A
        /// refusal stops scanning, pauses monitoring and shows the detail window modally for up to
        /// 25000 ms, or raises one already open. A pass reopens scanning only if it was closed and
        /// the box is not waiting for its part number. A connection failure only shows a message.
        /// </summary>
        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            Console.WriteLine("ENTRANDO A CHECAR MACHIN MATERIAL");
            // Verificar Wo
            string textoModelo = txtModelo.Text;
            bool? resultado = await Task.Run(() => ProcesarOrden(textoModelo, Program.clientem));
            Console.WriteLine("SALIENDO DE CHACAR ");
            if (resultado == false)
            {
                txtCodigo.Enabled = false;
                PausarMonitoreo();
                // Comprobar que dgvWO no esté abierto
                Form formAbierto = Application.OpenForms["dgvWO"];
                if (formAbierto == null)
                {
                    dgvWO formWO = new dgvWO(dtMaterials, dtWorkOrder);
                    Timer timerDGVWO = new Timer { Interval = 25000 };
                    timerDGVWO.Tick += (tSender, tEventArgs) =>
                    {
                        formWO.Close();
                        timerDGVWO.Stop();
                    };

                    formWO.SetTimer(timerDGVWO);
                    formWO.ShowDialog();
                }
                else
                {
                    formAbierto.BringToFront();
                }
            }

            else if (resultado == true)
            {
                // Sólo continuar si realmente dgvWO está cerrado
                if (txtCodigo.Enabled)
                {
                }
                else
                {
                    // A visible txtCodigoWO means the box is full and waiting, so only focus is
                    // returned there.
                    if (txtCodigoWO.Visible)
                    {
                        txtCodigoWO.Focus();
                        txtCodigoWO.Select();
                    }
                    else
                    {
                        txtCodigo.Enabled = true;
                        ReanudarMonitoreo();
                        MostrarMensajeTemporal($"✅ Procediendo con la producción.", 2);
                        txtCodigo.Focus();
                    }
                }
            }
            else
            {
                // ❌ Conexión falló => resultado == null => mensaje rojo
                MostrarMensajeTemporal($"ERROR DE CONEXION INTERNET", 2);
                Console.WriteLine("⚠️ No se procesó (null)");
            }
        }

        /// <summary>
        /// After the OperadorRes dialog closes, focus is left alone while txtCodigo or txtCodigoWO
        /// is enabled. Otherwise it goes to txtModelo; when txtModelo is also disabled, Focus is
        /// then called on txtCodigo.
        /// </summary>
        private void btnRep_Click(object sender, EventArgs e)
        {
            OperadorRes inputForm = new OperadorRes();
            inputForm.ShowDialog();
            if (txtCodigo.Enabled || txtCodigoWO.Enabled)
            {
                return;
            }
            else
            {
                txtModelo.Focus();
            }
            if (txtModelo.Enabled || txtCodigoWO.Enabled)
            {
                return;
            }
            else
            {
                txtCodigo.Focus();

            }
        }

        /// <summary>
        /// Shows the current work-order and material tables in a modal dgvWO window; the button is
        /// enabled only after a validated start.
        /// </summary>
        private void wo_Click(object sender, EventArgs e)
        {
            dgvWO wo = new dgvWO(dtMaterials, dtWorkOrder);
            wo.ShowDialog();

        }

        /// <summary>
        /// The label layout comes from the program database (Program.dbPath). It returns null on
        /// error after showing a message.
        /// </summary>
        private DataTable CargarDatosEtiquetaModelo(string nombreModelo)
        {
            string rutaBaseDatos = Program.dbPath;
            string connectionString = $"Data Source={rutaBaseDatos};Version=3;";

            string queryDatos = @"
    SELECT Id, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber
    FROM datosEtiquetaModelo
    WHERE NumeroParteModelo = @NumeroParteModelo";
            Console.WriteLine($"NUMERO RECIBIDO PARA ETIQUETA {nombreModelo}");

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    using (SQLiteCommand cmdDatos = new SQLiteCommand(queryDatos, conn))
                    {
                        // Rows are matched on NumeroParteModelo. txtModelo_KeyPress passes
                        // Program.modelo, which has any "BR" suffix removed. Each row is one label
                        // element, with position and size in millimetres, a Tipo and an optional
                        // font.
                        cmdDatos.Parameters.AddWithValue("@NumeroParteModelo", nombreModelo);

                        SQLiteDataAdapter adapterDatos = new SQLiteDataAdapter(cmdDatos);
                        DataTable datosEtiquetas = new DataTable();
                        adapterDatos.Fill(datosEtiquetas);
                        foreach (DataRow row in datosEtiquetas.Rows)
                        {
                            foreach (DataColumn col in datosEtiquetas.Columns)
                            {
                                Console.Write(row[col]?.ToString() + "\t");
                            }
                            Console.WriteLine();
                        }
                        return datosEtiquetas;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al cargar los datos de la etiqueta: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            return null;
        }
        /// <summary>
        /// Sends one label to the printer named PRINTERSINGLE, sized from Program.ancho and
        /// Program.alto in millimetres. PaperSize takes hundredths of an inch, so 100 mm gives (100
        /// / 25.4) × 100 = 393 after truncation. StandardPrintController prints without the
        /// progress dialog. Print runs PrintLabel for the page and then PrintDocument_EndPrint. A
        /// print failure is shown in a message box and not rethrown.
        /// </summary>
        private void Imprimir()
        {
            // Crear el documento de impresión
            PrintDocument printDocument = new PrintDocument();


            // Configurar la impresora directamente
            printDocument.PrinterSettings.PrinterName = "PRINTERSINGLE"; // Nombre de la impresora deseada


            double anchoDouble = Convert.ToDouble((object)Program.ancho);
            double altoDouble = Convert.ToDouble((object)Program.alto);
            int anchoEn100Pulgadas = (int)((anchoDouble / 25.4) * 100);
            int altoEn100Pulgadas = (int)((altoDouble / 25.4) * 100);
            printDocument.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", anchoEn100Pulgadas, altoEn100Pulgadas);
            // Suscribirse al evento de impresión
            printDocument.EndPrint += PrintDocument_EndPrint;
            
            printDocument.PrintPage += PrintLabel;

            // Usar silent print
            printDocument.PrintController = new StandardPrintController();

            try
            {
                // Iniciar la impresión
                printDocument.Print();
                MostrarMensajeTemporal("Etiqueta enviada correctamente a la impresora.", 2);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al imprimir la etiqueta: {ex.Message}", "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Records the outcome in impresionExitosa; e.Cancel true means the job was cancelled.
        /// </summary>
        private void PrintDocument_EndPrint(object sender, PrintEventArgs e)
        {
            if (e.Cancel)
            {
                MessageBox.Show("La impresión fue cancelada.", "Impresión cancelada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                impresionExitosa = false;
            }
            else
            {
                impresionExitosa = true;
                MostrarMensajeTemporal("La impresión se completó exitosamente.",2);
            }
        }


        /// <summary>
        /// Draws every row of datosEtiqueta on the page in inch units; millimetre values are
        /// multiplied by 0.03937008, so a 10 mm offset becomes 0.394 in. TEXTO draws its text and
        /// FECHA draws today's date as yyyyMMdd, both bold in the row's font or Arial 8 pt. QR and
        /// BARCODE draw images scaled into the row's box. Any other type draws nothing.
        /// </summary>
        private void PrintLabel(object sender, PrintPageEventArgs e)
        {
            // Cargar configuración de impresión
            float dpi = 8f;
            // 8 × 25.4 gives 203.2, the pixels per inch used for the barcode bitmap; a barcode
            // 25.4 mm wide is 1 in and is rendered 203 pixels wide.
            float pulgadasConvercion = dpi * 25.4f;
            double anchoDouble = Convert.ToDouble((object)Program.ancho);
            double altoDouble = Convert.ToDouble((object)Program.alto);
            float anchoPulgadas = (float)(anchoDouble / 25.4);
            float altoPulgadas = (float)(altoDouble / 25.4);

            // Configurar gráficos
            Graphics g = e.Graphics;
            g.PageUnit = GraphicsUnit.Inch;


            // Dibujar el contorno del tamaño de la hoja
            g.FillRectangle(Brushes.White, 0, 0, anchoPulgadas, altoPulgadas); // Relleno blanco
            g.DrawRectangle(Pens.White, 0, 0, anchoPulgadas, altoPulgadas); // Marco

            // Dibujar elementos de la etiqueta

            float conversionToInches = 0.03937008f;
            foreach (DataRow row in datosEtiqueta.Rows)
            {
                string texto = row["Texto"] as string;
                float dimX = Convert.ToSingle(row["dimXDato"]) * conversionToInches;
                float dimY = Convert.ToSingle(row["dimYDato"]) * conversionToInches;
                float tamX = Convert.ToSingle(row["tamXDato"]) * conversionToInches;
                float tamY = Convert.ToSingle(row["tamYDato"]) * conversionToInches;
                string tipo = row["Tipo"].ToString();
                string fontName = row["Font"] as string;
                // A null FontNumber falls back to 8 points.
                int? fontSize = row["FontNumber"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["FontNumber"]);

                switch (tipo)
                {
                    case "TEXTO":
                        Font font = new Font(fontName ?? "Arial", fontSize ?? 8, FontStyle.Bold, GraphicsUnit.Point);
                        g.DrawString(texto, font, Brushes.Black, dimX, dimY);
                        break;

                    case "FECHA":
                        string fechaHoy = DateTime.Now.ToString("yyyyMMdd");
                        Font fontDate = new Font(fontName ?? "Arial", fontSize ?? 8, FontStyle.Bold, GraphicsUnit.Point);
                        g.DrawString(fechaHoy, fontDate, Brushes.Black, dimX, dimY);
                        break;

                    case "QR":
                        using (Bitmap qrImage = GenerateQRCode(texto))
                        {
                            g.DrawImage(qrImage, dimX, dimY, tamX, tamY);
                        }
                        break;

                    case "BARCODE":
                        // CODE_128 with no margin and PureBarcode, so the bitmap holds only the
                        // bars and fills the box when scaled.
                        var barcodeWriter = new BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Width = (int)(tamX * pulgadasConvercion),
                                Height = (int)(tamY * pulgadasConvercion),
                                Margin = 0,     // Sin márgenes
                                PureBarcode = true  // Sin texto debajo del código de barras
                            }
                        };

                        using (Bitmap barcodeImage = barcodeWriter.Write(texto))
                        {
                            g.DrawImage(barcodeImage, dimX, dimY, tamX, tamY);
                        }
                        // continue has the same effect as break here: it moves on to the next row.
                        continue;
                }

            }
        }


        /// <summary>
        /// Encodes data as a 131 × 131 pixel QR code with no margin; PrintLabel scales it to the
        /// row's size and disposes it.
        /// </summary>
        private static Bitmap GenerateQRCode(string data)
        {
            var qrWriter = new BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions
                {
                    Width = 131,
                    Height = 131,
                    Margin = 0
                }
            };

            return qrWriter.Write(data);
        }


        /// <summary>
        /// Reprints the single label after supervisor approval, then clears Program.cambio so the
        /// approval counts only once.
        /// </summary>
        private void imp_Click(object sender, EventArgs e)
        {
            ModeloCambio verificar = new ModeloCambio("No de Nomina de supervisor para cerrar",0);
            verificar.ShowDialog();
            if (Program.cambio == "SI")
            {
                Imprimir();
                Program.cambio = "";
            }
        }
    }
}
