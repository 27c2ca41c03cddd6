/*
 * Runs an operator screen that turns scanned box labels into rows of the Traspaleos table, each
 * with a new serial and QR text, and shows progress as a grid of cells. The operator picks a
 * model, then btnIniciar_Click opens the connection in conn, loads release data through
 * TryCargarModeloDatos into static Program fields, and sizes the grid with CalcularFilasColumnas;
 * scanning relies on those values being set. Keystrokes are collected in _scanBuffer by the
 * form-level KeyPress handler, and each Enter passes the line to RegistrarTraspaleo.
 * RegistrarTraspaleo validates the scan, builds a serial for Program.area, inserts through the
 * reused _cmdInsert and asks WorkS to print. On the PRILAVEL path a master row follows every
 * packsPorPallet boxes, and filling the last cell calls reiniciar to return to model selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using BelreVex.Consulta_Altas;
using BelreVex.Operador;
using BelreVex.Ventanas_Disyuntivas.Dialogs;
using ZXing;
using ZXing.Common;
using ZXing.OneD;
using ZXing.QrCode;
using BarcodeReader = ZXing.BarcodeReader;
using static OpenCvSharp.LineSegmentPoint;
using BelreVex.Consulta_Altas.SAP;
using BelreVex.Properties;
using System.Drawing.Text;
using OpenCvSharp.Extensions;
using BelreVex.Classes_Modelo_labels;
using System.ServiceProcess;
using BelreVex.UI.Controls;


namespace BelreVex.Operador
{
    public class MenuOperadorPassTrueAlmacen : BaseScaledForm
    {


       
        /// <summary>
        /// Static, so it is shared by every instance; each path that starts or ends a session
        /// closes the popup and sets this back to null so a stale popup is not left on screen.
        /// </summary>
        static Form formZona;
        private int Filas;
        private int Columnas;
        private System.ComponentModel.IContainer components = null;
        private bool debeDibujar = false;
        private int celdaActual = 0;
        /// <summary>
        /// Blink timer driven by Timer_Tick.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Countdown of colour toggles shared by Timer_Tick and Timerlayout_Tick; a tick of either
        /// timer uses up one toggle.
        /// </summary>
        private int parpadeosRestantes = 10;
        private bool mostrarColorAlternativo = false;
        private Timer timerOK;
        public string id;
        private int celdaParpadeante = -1;
        /// <summary>
        /// Gate for RegistrarTraspaleo: it is cleared as soon as a scan is taken and set again by
        /// TimerOK_Tick, so scans closer together than the timer interval are refused.
        /// </summary>
        private bool puedeRegistrarOK = true;
        private PictureBox picQrTraspaleo;
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        /// <summary>
        /// Pending records that GuardarRegistrosEnBaseDeDatos counts and saves; the list is cleared
        /// only after a successful save.
        /// </summary>
        List<Registro> registrosTemporales = new List<Registro>();
        public static string fecha;
        public static string hora;
        public static string numserie;
        /// <summary>
        /// Models table from CargarModelos, shown in the combo through a view sorted by
        /// description.
        /// </summary>
        private DataTable modelos;
        private DataTable Numimg;
        private int FilasChina;
        private int ColumnasChina;
        int celdaActualChina = 0;
        private int FilasMexico;
        private int ColumnasMexico;
        int celdaActualMexico = 0;
        /// <summary>
        /// Serial of the box being registered; static, so it is shared across instances and cleared
        /// by reiniciar.
        /// </summary>
        static string currentBoxSerial;
        static string currentBoxRan;
        private MySqlConnection _conn;
        /// <summary>
        /// Insert into Traspaleos that EnsureInsertPrepared builds once; every box and master row
        /// reuses it, and only the parameter values change between executions.
        /// </summary>
        private MySqlCommand _cmdInsert;
        private string _numeroParteActual;
        private string _descripcionActual;
        private string _ranActual;
        /// <summary>
        /// QR prefix from WorkS.ConstruirQrPrefix for the current model and box quantity, refreshed
        /// by PrepareModeloCache.
        /// </summary>
        private string _qrPrefix;
        /// <summary>
        /// Characters of the scan in progress; emptied on Enter and whenever keys arrive too far
        /// apart.
        /// </summary>
        private readonly StringBuilder _scanBuffer = new StringBuilder();
        /// <summary>
        /// MinValue means no key has been seen yet, so the first key never clears the buffer.
        /// </summary>
        private DateTime _lastKeyTime = DateTime.MinValue;
        /// <summary>
        /// Keys more than 60 ms apart are treated as separate input, so slow manual typing does not
        /// join a scan already in the buffer.
        /// </summary>
        private const int SCAN_TIMEOUT_MS = 60;
        /// <summary>
        /// Drives the highlight on the newest filled cell: each 120 ms tick uses one of
        /// _animCeldaStep and turns the gradient by 20 degrees.
        /// </summary>
        private Timer _animCeldaTimer;
        private int _animCeldaStep = 0;
        /// <summary>
        /// Index of the highlighted cell, or -1 when no highlight is drawn.
        /// </summary>
        private int _celdaMexicoAnim = -1;
        private float _animAngle = 0f;
        private const int FadeStepsChina = 10;
        /// <summary>
        /// Index of the fading cell, or -1 when there is none; fadeStepChina runs from 0 up to
        /// FadeStepsChina.
        /// </summary>
        private int fadingCellChina = -1;
        private int fadeStepChina = 0;
        private Timer timerFadeChina;
        /// <summary>
        /// Boxes on the release counted from the progress loaded at session start plus each scan;
        /// shown in lblContador.
        /// </summary>
        int conteoActual = 0;
        private Timer timerlayout;
        private float scaleX;
        private float scaleY;
        /// <summary>
        /// Created once by StartReconnectWatcher and restarted on later calls.
        /// </summary>
        private Timer _reconnectTimer;

        /// <summary>
        /// Session connection opened by IniciarSesion and used by every query and insert on the
        /// scan path.
        /// </summary>
        MySqlConnection conn;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator3;

       
        private Panel panelCajaMexico;
        private ZenlanixComboBox comboBoxModelos;
        private Label label1;
        private PictureBox picLogo;
        private Label lblContador;
        private ToolStripButton btnIniciar;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btnIngeniero;
        private ToolStripButton btnCancelar;
        private ToolStripSeparator toolStripSeparator4;
        private TextBox txtModelo;
        private Label label2;
        private Label label3;
        private Button button1;
        private Label lblAvisoModelo;
        private Label labelMuestraRAN;
        private ToolStripButton impresionbtn;

        public MenuOperadorPassTrueAlmacen()
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            this.ControlBox = false;
            this.Text = string.Empty;
            // KeyPreview lets the form's KeyPress handler see scanner keys even while a child
            // control has focus.
            this.KeyPreview = true;
            this.KeyDown += MenuOperadorPassTrue_KeyDown;
            this.KeyPress += MenuOperadorPassTrue_KeyPress;
            txtModelo.Visible = false;
            label2.Visible = false;
            label3.Visible = false;
            button1.Visible = false;
            this.KeyPreview = true;
            // Models are bound before the draw settings below; MenuOperador_Load later replaces
            // the font and item height set in CargarModelos.
            CargarModelos();
            comboBoxModelos.DrawMode = DrawMode.OwnerDrawFixed;
            txtModelo.Multiline = true;
            txtModelo.BorderStyle = BorderStyle.None;
            txtModelo.Font = new Font("Segoe UI", 28, FontStyle.Regular);
            txtModelo.ForeColor = Color.Gray;
            txtModelo.Text = "Ingrese el modelo...";
            lblAvisoModelo.Visible = true;
            txtModelo.Size = new Size(500, 50);
            txtModelo.BackColor = Color.White;

            timerlayout = new Timer();
            timerlayout.Interval = 500;
            timerlayout.Tick += Timerlayout_Tick;

            _animCeldaTimer = new Timer();
            _animCeldaTimer.Interval = 120;
            // Each tick uses one step and advances the angle; when the steps run out the timer
            // stops itself and clears the highlight index. With the 12 steps set by
            // StartMexicoCellAnimation this lasts 12 × 120 ms, about 1.4 s.
            _animCeldaTimer.Tick += (s, e) =>
            {
                if (_animCeldaStep > 0)
                {
                    _animCeldaStep--;
                    _animAngle += 20;
                    // Keeps the angle within 0 to 360; 340 plus 20 gives 360, which wraps to 0.
                    if (_animAngle >= 360) _animAngle -= 360;
                    panelCajaMexico.Invalidate();
                }
                else
                {
                    _animCeldaTimer.Stop();
                    // Setting -1 stops DibujarCaja from drawing the overlay on its next paint.
                    _celdaMexicoAnim = -1;
                    panelCajaMexico.Invalidate();
                }
            };
            timerFadeChina = new Timer();
            timerFadeChina.Interval = 40;
            // At 40 ms per tick the 10 steps take about 400 ms; then the timer stops and the cell
            // index goes back to -1.
            timerFadeChina.Tick += (s, ev) =>
            {
                if (fadeStepChina < FadeStepsChina)
                {
                    fadeStepChina++;
                }
                else
                {
                    timerFadeChina.Stop();
                    fadingCellChina = -1;
                }
            };


            this.txtModelo.Paint += (s, e) =>
            {
                // The box has no border style, so a 2 px grey frame is drawn here; the -1 keeps
                // the right and bottom edges inside the client area.
                using (Pen p = new Pen(Color.Gray, 2))
                {
                    e.Graphics.DrawRectangle(p, new Rectangle(0, 0, txtModelo.Width - 1, txtModelo.Height - 1));
                }
            };
            txtModelo.Enter += (s, e) =>
            {
                // Emulates a placeholder: the grey hint is removed on focus only while it is still
                // the hint, so typed text is kept.
                if (txtModelo.Text == "Ingrese el modelo...")
                {
                    txtModelo.Text = "";
                    txtModelo.ForeColor = Color.Black;
                }
                txtModelo.Invalidate();
            };

            txtModelo.Leave += (s, e) =>
            {
                // Blank text on leaving puts the grey hint back; reiniciar and
                // GuardarRegistrosEnBaseDeDatos restore the same exact string.
                if (string.IsNullOrWhiteSpace(txtModelo.Text))
                {
                    txtModelo.Text = "Ingrese el modelo...";
                    txtModelo.ForeColor = Color.Gray;
                }
                txtModelo.Invalidate();

            };

            timerOK = new Timer();
            // One-shot timer that reopens the scan gate; RegistrarTraspaleo sets its interval to
            // 500 ms before each start.
            timerOK.Interval = 400;
            timerOK.Tick += TimerOK_Tick;

            timer = new Timer();
            timer.Interval = 500;
            timer.Tick += Timer_Tick;
            this.Focus();
          
        }
        /// <summary>
        /// Builds scans from keystrokes: Enter hands the trimmed buffer to RegistrarTraspaleo, and
        /// any other key is appended unless it is a control character.
        /// </summary>
        private void MenuOperadorPassTrue_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Input that ends with CR LF fires twice; the second Enter finds an empty buffer and
            // the whitespace check skips it.
            if (e.KeyChar == '\r' || e.KeyChar == '\n')
            {
                string raw = _scanBuffer.ToString().Trim();
                _scanBuffer.Clear();

                if (!string.IsNullOrWhiteSpace(raw))
                {
                    Console.WriteLine("DETECTADO EL DOBLE " + raw);
                    RegistrarTraspaleo(raw);
                }
            }
            else
            {
                // UtcNow keeps changes to the local clock out of the gap measured between keys.
                DateTime now = DateTime.UtcNow;
                if (_lastKeyTime != DateTime.MinValue)
                {
                    var delta = (now - _lastKeyTime).TotalMilliseconds;
                    // Keys 10 ms apart stay together; a key pressed 200 ms after the previous one
                    // clears the buffer before it is appended, so it starts a new entry.
                    if (delta > SCAN_TIMEOUT_MS)
                    {
                        _scanBuffer.Clear();
                    }
                }
                _lastKeyTime = now;
                if (!char.IsControl(e.KeyChar))
                {
                    _scanBuffer.Append(e.KeyChar);
                }
            }
        }
        private void MenuOperadorPassTrueAlmacen_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Opens a small borderless, always-on-top popup with one button per defect whose text has
        /// the form "Daño (…)"; a click copies that defect text into txtDefectos and focuses it.
        /// The popup goes into the static formZona, and this method replaces the reference without
        /// closing any earlier popup.
        /// </summary>
        public void MostrarSeleccionZona(Button btnDefecto, TextBox txtDefectos, Dictionary<int, string> mapaDefectos)
        {
            int btnWidth = 120, btnHeight = 40, margin = 2;
            int maxColumnasPorFila = 2;
            int formWidth = 270;
            int formHeight = 170;

            var defectosFiltrados = mapaDefectos
                .Where(d => d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && d.Value.EndsWith(")"))
                .ToList();

            int totalBtns = defectosFiltrados.Count;
            // Two buttons per row; for example 5 matching defects need ceiling(5 / 2) = 3 rows.
            int filasReq = (int)Math.Ceiling((double)totalBtns / maxColumnasPorFila);
            formZona = new Form
            {
                Text = "Seleccionar Daño",
                Size = new Size(formWidth, formHeight),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(40, 40, 40)
            };

            Panel panelContenedor = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60), // 🔹 Gris oscuro profesional
                Padding = new Padding(5),
                AutoScroll = (filasReq > formHeight / btnHeight)
            };

            FlowLayoutPanel panelBotones = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };

            // Crear los botones con más detalles.
            foreach (var defecto in defectosFiltrados)
            {
                Button btnZona = new Button
                {
                    Text = $"{defecto.Key} - {defecto.Value}",
                    Width = btnWidth,
                    Height = btnHeight,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(2),
                    Margin = new Padding(margin, margin, margin, margin),
                    BackColor = Color.FromArgb(50, 150, 255), // Azul
                    FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
                };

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

                // Each button captures its own loop value, so a click writes the defect shown on
                // that button.
                btnZona.Click += (sender, e) =>
                {
                    txtDefectos.Text = defecto.Value;
                    txtDefectos.Focus();
                };

                panelBotones.Controls.Add(btnZona);
            }

            panelContenedor.Controls.Add(panelBotones);
            formZona.Controls.Add(panelContenedor);
            // With a manual start position these are fixed screen coordinates.
            formZona.Location = new Point(370, 546);
            formZona.Show();
        }
        private void ComboBox_MouseDown(object sender, MouseEventArgs e)
        {
            // Opens the drop-down on any mouse press on the combo, not only on its arrow.
            var comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                comboBox.DroppedDown = true;
            }
        }
        private void ListHistorial_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The index is -1 when there is no item to draw, for example in an empty list.
            if (e.Index < 0) return;

            ListBox listBox = (ListBox)sender;

            // Alternar color de fondo
            Color bgColor = (e.Index % 2 == 0) ? Color.LightGray : Color.White;

            // Si está seleccionado, cambia a azul y texto blanco
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                // The selection colour overrides the alternating row colour.
                bgColor = Color.FromArgb(50, 150, 255);
            }

            // Color de texto
            Color textColor = (e.State & DrawItemState.Selected) == DrawItemState.Selected ? Color.White : Color.Black;

            using (SolidBrush bgBrush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            string text = listBox.Items[e.Index].ToString();
            using (SolidBrush textBrush = new SolidBrush(textColor))
            {
                e.Graphics.DrawString(text, e.Font, textBrush, e.Bounds);
            }

            e.DrawFocusRectangle();
        }
        private void comboBoxpintura_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Paints only the item background, darker when selected, and the focus rectangle.
            if (e.Index < 0) return;

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Colores de fondo y texto del ítem
            Color bgColor = isSelected ? Color.SteelBlue : Color.LightSteelBlue;
            Color textColor = isSelected ? Color.White : Color.Black;

            // Fondo del ítem
            e.Graphics.FillRectangle(new SolidBrush(bgColor), e.Bounds);

            e.DrawFocusRectangle();
        }
        /// <summary>
        /// Loads the models, adds a display column and binds a view sorted by Descripcion, with
        /// numpart as the selected value. A row with Descripcion "X", numpart "N" and CLIENTE "C"
        /// shows as "X (N)  (C)". When the query returns no rows the combo is left unbound.
        /// </summary>
        private void CargarModelos()
        {
            modelos = ConsultaModeloL21C.GetModelosAl();
            if (modelos.Rows.Count > 0)
            {
                // 🔹 Crear una nueva columna concatenada con `Descripcion`, `numpart` y `CLIENTE`
                modelos.Columns.Add("DescripcionCompleta", typeof(string));

                foreach (DataRow row in modelos.Rows)
                {
                    row["DescripcionCompleta"] = $"{row["Descripcion"]} ({row["numpart"]})  ({row["CLIENTE"]})";
                }
                // 🔹 Crear vista ordenada por Descripcion
                DataView dv = new DataView(modelos);
                dv.Sort = "Descripcion ASC";

                // 🔹 Asignar el DataView ordenado al ComboBox
                comboBoxModelos.DataSource = dv;
                comboBoxModelos.DisplayMember = "DescripcionCompleta";
                comboBoxModelos.ValueMember = "numpart";

                // 🔹 Configurar apariencia
                comboBoxModelos.Font = new Font("Arial", 40, FontStyle.Bold);
                comboBoxModelos.BackColor = Color.SteelBlue;
                comboBoxModelos.ForeColor = Color.Black;
                comboBoxModelos.DropDownHeight = 200;
                comboBoxModelos.FlatStyle = FlatStyle.Flat;
                // Nothing is selected at start, so btnIniciar_Click returns early until the
                // operator picks a model.
                comboBoxModelos.SelectedIndex = -1;
             
            }
        }
        /// <summary>
        /// Stops itself, so each Start gives exactly one tick that reopens the gate for
        /// RegistrarTraspaleo.
        /// </summary>
        private void TimerOK_Tick(object sender, EventArgs e)
        {
            timerOK.Stop();
            puedeRegistrarOK = true; // 👈 Habilita el siguiente registro
            Console.WriteLine("Timer ejecutado.");
        }
        /// <summary>
        /// Attaches MenuOperadorPassTrueAlmacen_Click to the control and, through recursion, to
        /// every descendant; calling it twice adds the handler twice.
        /// </summary>
        private void SetGlobalClickFocus(Control control)
        {
            control.Click += new EventHandler(MenuOperadorPassTrueAlmacen_Click);
            foreach (Control child in control.Controls)
            {
                SetGlobalClickFocus(child);
            }
        }
        /// <summary>
        /// Flips the alternate-colour flag until parpadeosRestantes reaches 0; starting from 10 at
        /// 500 ms that makes 10 toggles over 5 s, and the flag ends false.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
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
        /// <summary>
        /// Tallies pending records per defect and as OK and NG totals in Program, then writes one
        /// summary through ConsultaReporteL21C.Alta with the first record's serial and the selected
        /// model text. On success the session controls are re-enabled and the pending list is
        /// cleared; on failure the list is kept. The Program totals are reset at the end and again
        /// in finally, so an exception cannot carry them into the next save.
        /// </summary>
        private void GuardarRegistrosEnBaseDeDatos()
        {
            try
            {
                celdaActual = 0;
                celdaParpadeante = -1;
                DataTable tablaDefectos = ConsultaModelo.GetDefectos();
                Dictionary<string, int> conteoDefectos = new Dictionary<string, int>();

                // Inicializar todos los defectos de la base de datos en 0.
                foreach (DataRow row in tablaDefectos.Rows)
                {
                    string nombreDefecto = row["NombreDefecto"].ToString();
                    // Each defect known to the table starts at 0, so Alta receives a count for
                    // every one of them, including defects not seen.
                    conteoDefectos[nombreDefecto] = 0;
                }
                foreach (var registro in registrosTemporales)
                {
                    if (registro.Defecto != "OK")
                    {
                        // A defect name missing from the table still adds to ngtotal but gets no
                        // per-defect count.
                        if (conteoDefectos.ContainsKey(registro.Defecto)) conteoDefectos[registro.Defecto]++;
                        Program.ngtotal++;
                    }
                    else
                    {
                        Program.oktotal++;
                    }
                }
               var resumen = new StringBuilder();
                resumen.AppendLine("Totales de defectos:");
                int total = Program.ngtotal + Program.oktotal;
                string horaActual = DateTime.Now.ToString("HH:mm:ss"); // formato hh:mm:ss
                string fechaActual = DateTime.Now.ToString("yyyy-MM-dd");
                // Null when nothing is pending; then nothing is written and the toast shows only
                // the header line.
                var registro2 = registrosTemporales.FirstOrDefault();
                

                if (registro2 != null)
                {
                    int releasepieza = Program.oktotal > 0 ? Program.oktotal : 0;

                    bool resultado = ConsultaReporteL21C.Alta(
                    registro2.NumSerie,
                    comboBoxModelos.Text,
                    fechaActual,
                    horaActual,
                    Program.nomina,
                    Program.oktotal,
                    conteoDefectos
                    );


                    if (resultado)
                    {
                        resumen.AppendLine($"Datos registrados para {registro2.NumSerie}.\n TOTAL OK: {Program.oktotal} TOTAL NG: {Program.ngtotal}");
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }
                        comboBoxModelos.SelectedIndex = -1;
                        comboBoxModelos.Enabled = true;
                        btnIniciar.Enabled = true;
                        registrosTemporales.Clear();
                
                        txtModelo.Text = "Ingrese el modelo...";
                        txtModelo.Enabled = true;

                    }
                    else
                    {
                        resumen.AppendLine("Error al registrar datos QA.");
                    }
                }

                // The summary toast appears after success, failure and an empty list alike.
                MostrarMensajeTemporal(resumen.ToString()+ "Conteo de Defectos",2);
             
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }
            catch (MySqlException sqlEx)
            {
                MessageBox.Show($"Hubo un problema con la BD:\n{sqlEx.Message}",
                                "Error de Conexión",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error inesperado:\n{ex.Message}",
                                "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }
        }
       
        /// <summary>
        /// Static wrapper over ToastNotifier.Mostrar, so static methods such as
        /// TryCargarModeloDatos can show messages too.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        void HacerComboWrap(ComboBox cb, int dropdownWidth = 420)
        {
            // Variable-height owner drawing lets Combo_MeasureItem give each item its own height
            // for wrapped text.
            cb.DrawMode = DrawMode.OwnerDrawVariable;
            cb.IntegralHeight = false;
            cb.DropDownWidth = dropdownWidth;
            cb.MaxDropDownItems = 12;
            cb.DropDownStyle = ComboBoxStyle.DropDownList;

            // limpiar handlers si ya existían
            cb.MeasureItem -= Combo_MeasureItem;
            cb.DrawItem -= Combo_DrawItem;

            cb.MeasureItem += Combo_MeasureItem;
            cb.DrawItem += Combo_DrawItem;
        }
        void Combo_MeasureItem(object sender, MeasureItemEventArgs e)
        {
            var cb = (ComboBox)sender;
            if (e.Index < 0) return;

            string text = cb.GetItemText(cb.Items[e.Index]);
            int padding = 12; // márgenes internos

            // ancho útil = ancho del dropdown - scroll - padding; si da 0, usa ancho del combo
            int usableWidth = cb.DropDownWidth - SystemInformation.VerticalScrollBarWidth - padding;
            // Example: a drop-down width of 520, a 17 px scrollbar and 12 px of padding leave 491
            // px for text; below 50 px the combo's own width minus padding is used instead.
            if (usableWidth < 50) usableWidth = cb.Width - padding;

            var size = TextRenderer.MeasureText(
                text,
                cb.Font,
                new Size(usableWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding
            );

            // Height is the wrapped text height plus 6 but never less than the standard item
            // height, so short items keep their normal size.
            e.ItemHeight = Math.Max(cb.ItemHeight, size.Height + 6);
            e.ItemWidth = cb.DropDownWidth;
        }
        void Combo_DrawItem(object sender, DrawItemEventArgs e)
        {
            var cb = (ComboBox)sender;

            // The background is drawn before the index check, so the edit area (index -1) is
            // painted too.
            e.DrawBackground();
            if (e.Index < 0) return;

            string text = cb.GetItemText(cb.Items[e.Index]);
            Color color = (e.State & DrawItemState.Selected) != 0
                            ? SystemColors.HighlightText
                            : cb.ForeColor;

            // The text is inset 6 px from the left and 3 px from the top; the 6 px cut from the
            // height matches the 6 px added in Combo_MeasureItem.
            var rect = new Rectangle(
                e.Bounds.X + 6,
                e.Bounds.Y + 3,
                e.Bounds.Width - 10,
                e.Bounds.Height - 6
            );

            TextRenderer.DrawText(
                e.Graphics,
                text,
                cb.Font,
                rect,
                color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak
            );

            e.DrawFocusRectangle();
        }
        void ComboFontChico(ComboBox cb, float fontSize = 9f)
        {
            cb.Font = new Font(cb.Font.FontFamily, fontSize, FontStyle.Regular);
            // Example: a font with a line height of 14.3 px gives ItemHeight 21 and a control
            // height of 29.
            cb.ItemHeight = (int)Math.Ceiling(cb.Font.GetHeight() + 6);
            cb.Height = cb.ItemHeight + 8; // padding extra
            cb.Invalidate();
        }
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            ResetearPrograma();
        }
        /// <summary>
        /// Runs after the constructor, so the wrap settings and the 9 pt font applied here replace
        /// the 40 pt font set by CargarModelos.
        /// </summary>
        private void MenuOperador_Load(object sender, EventArgs e)
        {
            BelreVex.UI.ZenlanixTheme.Apply(this);
               HacerComboWrap(comboBoxModelos, 520);

          ComboFontChico(comboBoxModelos, 9f);   // <- tu tamaño chico
               if (panelCajaMexico != null)
               {
                   // DoubleBuffered is protected on Panel, so it is set through reflection; this
                   // reduces flicker from the frequent Invalidate calls during the cell animation,
                   // and a missing property is simply skipped.
                   var pi = panelCajaMexico.GetType().GetProperty(
                       "DoubleBuffered",
                       System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                   );
                   pi?.SetValue(panelCajaMexico, true, null);
               }

        }
     

        /// <summary>
        /// Loads release data for a part number and client and reports whether boxes can still be
        /// added. The out values are set to defaults first, so each false return leaves them at 0
        /// or empty. Release capacity in boxes is QuantityRealese divided by SNP. The method fails
        /// when the release is already full, with a toast, or when a needed value is missing or
        /// zero.
        /// </summary>
        public static bool TryCargarModeloDatos(
    MySqlConnection conn,
    int modeloId,
    string numeroParte,
    string cliente,
    out int snp,
    out int snpPallet,
    out string descripcion,
    out string ran,
    out int ultimaSecuencia,
    out string clin,
    out int snpRealese,
    MySqlTransaction tx = null)
        {
            snp = 0;
            snpPallet = 0;
            descripcion = "";
            ran = "";
            ultimaSecuencia = 0;
            clin= "";
            snpRealese = 0;
            
            // Trimmed, case-insensitive compare; a null client counts as not PRILAVEL.
            bool esPRILAVEL = string.Equals(cliente?.Trim(), "PRILAVEL", StringComparison.OrdinalIgnoreCase);

            // OJO: pasa el Día correcto (0 si no aplica)
            var dt = WorkS.ObtenerDatosPorNumeroParte(numeroParte, snp, 0, cliente, true);
            // With no row for the part number nothing can be started.
            if (dt == null || dt.Rows.Count == 0) return false;

            descripcion = Convert.ToString(dt.Rows[0]["Descripcion"]);
            string ranDesdeSP = Convert.ToString(dt.Rows[0]["RAN"]); // para No-PRILAVEL usamos RAN del SP
            snp = Convert.ToInt32(dt.Rows[0]["SNP"]);
            // A per-pallet value that is not a number leaves snpPallet at 0 instead of throwing.
            int.TryParse(dt.Rows[0]["UnidPorPallet"]?.ToString(), out snpPallet);

            clin = dt.Rows[0]["Número Parte Foraneo"].ToString();
            Console.WriteLine("VIENDO Q PEDO  con el snp pallet " + snpPallet);

            int qtyRelease = Convert.ToInt32(dt.Rows[0]["QuantityRealese"]);
            // Checked before the division below, which would otherwise divide by zero.
            if (snp <= 0) return false;
            // Integer division drops partial boxes: a release of 250 pieces with an SNP of 24
            // gives 10 boxes.
            snpRealese = qtyRelease / snp;

            if (snpRealese <= 0)
            {
                return false;
            }
            if (!esPRILAVEL)
            {

                ran = ranDesdeSP;

                // Without a RAN there is no key to count progress by.
                if (string.IsNullOrWhiteSpace(ran)) return false;

                // For clients other than PRILAVEL, progress is the three-digit tail of the last
                // serial on this RAN, not a row count. This assumes serials on one RAN number
                // upward from 001.
                using (var cmd = new MySqlCommand(@"
            SELECT RIGHT(serial_number, 3) AS seq
            FROM Traspaleos
            WHERE ran = @ran
            ORDER BY id DESC
            LIMIT 1;", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@ran", ran);
                    object res = cmd.ExecuteScalar();
                    // No row for the RAN gives 0, meaning no box yet.
                    ultimaSecuencia = (res == null || res == DBNull.Value) ? 0 : Convert.ToInt32(res);
                }
                // Example: a 10-box release whose last serial ends in "010" is full and is
                // refused.
                if (ultimaSecuencia >= snpRealese)
                {
                    MostrarMensajeTemporal("YA SE LLENO EL RAN, DE ESE RELEASE", 2);
                    return false;
                   

                }

                return true;
            }
            else
            {
               
                // These columns are optional; a missing column becomes an empty string, so the key
                // can come out as just "-".
                string docNum = dt.Columns.Contains("DocNum") ? Convert.ToString(dt.Rows[0]["DocNum"]) : "";
                string shipDate = dt.Columns.Contains("SHIPDATE") ? Convert.ToString(dt.Rows[0]["SHIPDATE"]) : "";
                string lineNum = dt.Columns.Contains("Line Num") ? Convert.ToString(dt.Rows[0]["Line Num"]) : "";

                // PRILAVEL has no RAN from the stored procedure. Its release key is built as
                // "DocNum-LineNum". Example: DocNum 5120 and line 3 give "5120-3".
                ran = (docNum + "-" + lineNum).Trim();

                int cantidadLlena = 0;

                // PRILAVEL progress is the count of box rows on the release key, with master rows
                // excluded.
                using (var cmd = new MySqlCommand(@"
        SELECT COUNT(*)
        FROM Traspaleos
        WHERE ran = @releaseKey
            AND (MASTER IS NULL OR MASTER = '');", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@releaseKey", ran);
                    // With a release of 10 boxes and 10 box rows already stored, the check below
                    // refuses it.
                    cantidadLlena = Convert.ToInt32(cmd.ExecuteScalar());
                }
                ultimaSecuencia = cantidadLlena;  // para que si quieres lo puedas usar como "conteo"
                if (cantidadLlena >= snpRealese)
                {
                    MostrarMensajeTemporal("YA SE LLENÓ ESTE RELEASE (PRILAVEL)", 2);
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// Starts a session for the selected model: opens the connection, loads release data,
        /// copies it into the Program fields used by scanning, and lays out the grid with one cell
        /// per box in the release. Boxes already stored show as filled, so a session can resume a
        /// partly filled release.
        /// </summary>
        private void btnIniciar_Click(object sender, EventArgs e)
        {
            if (formZona != null)
            {
                formZona.Close();
                formZona = null;
            }

            int ultimaSecuencia = 0;
            int snpRealese = 0;
            int ultimaSecuenciaMaster = 0;
            // The connection has to be open before TryCargarModeloDatos runs its queries on conn;
            // it is opened even when no model is selected.
            IniciarSesion();
            var row = (DataRowView)comboBoxModelos.SelectedItem;
            if (row == null) return;
            int modeloId = Convert.ToInt32(row["id"]);
            string numeroParte = row["numpart"].ToString();
            string cliente = row["CLIENTE"].ToString();
            if (TryCargarModeloDatos(conn, modeloId, numeroParte, cliente,
                out int snp, out int snpPallet, out string descripcion, out string ran, out int ultimaSec,out string clin,out int snpRelese))
            {
                Program.snp = snp;
                Program.snppallet = snpPallet;                 // tu qty/pallet
                // Boxes per pallet; for example 240 pieces per pallet with an SNP of 24 give 10,
                // which RegistrarTraspaleo uses to decide when a master row is due.
                int packsPorPallet = snp > 0 ? (snpPallet / snp) : 0;
                Program.packsPorPallet = packsPorPallet;
                Console.WriteLine("QUE SALIO SNP "+ snp+" Y PROGRAM PACKPORPALLET "+Program.packsPorPallet+" y snppallet "+ snpPallet);
                Program.packPorRelease = snpRelese;
                Program.modelo = numeroParte;                          // número de parte guardado en BD
                Program.clientem = clin;                 // número de parte foráneo
                Program.area= cliente;//
                _descripcionActual = descripcion;
                _ranActual = ran;
                snpRealese = snpRelese;
                ultimaSecuencia = ultimaSec;
                labelMuestraRAN.Text = $"|RAN: {ran}";
            }
            else
            {
                // On failure the model data in Program is cleared and the controls stay enabled
                // for another choice.
                Program.snp = 0;
                Program.modelo = "";
                return;
            }
            // 2) Preparar para clicks y cache
            bool esPRILAVEL = string.Equals(cliente?.Trim(), "PRILAVEL", StringComparison.OrdinalIgnoreCase);
            // The QR prefix is needed only for the JALDAVAN layout. RegistrarTraspaleo also
            // rebuilds it before use.
            if (!esPRILAVEL)
            {
                PrepareModeloCache(); // solo no-PRILAVEL usa el prefijo QR
            }

            // Grid sized by boxes per release; 12 boxes give 3 rows by 4 columns.
            CalcularFilasColumnas(snpRealese, out FilasMexico, out ColumnasMexico);
            // Starting from the stored progress marks that many cells as done; with 3 boxes
            // stored, cells 1 to 3 show as filled and the next scan fills cell 4.
            celdaActualMexico = ultimaSecuencia;
            conteoActual = ultimaSecuencia;

            // 4) Render
            panelCajaMexico.Visible = true;
            panelCajaMexico.Invalidate();
            lblAvisoModelo.Visible = false;
            btnIniciar.Enabled = false;
            txtModelo.Enabled = false;
            // Model choice stays locked until reiniciar or a successful save re-enables it.
            comboBoxModelos.Enabled = false;

                
            label2.Visible = true;
            debeDibujar = true;
            panelCajaMexico.Invalidate();
            this.Focus();
        }
        /// <summary>
        /// Opens the print dialog for the loaded model after two checks: ModeloCambio must set
        /// Program.cambio to "SI", then the FrmPassword entry must equal the
        /// OperatorSupervisorPassword app setting. Cancelling either step stops without printing.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            if (Program.modelo == "") return;;
            ModeloCambio cambio = new ModeloCambio("Nomina de Supervisor para imprimir WorkOrder",0);
            cambio.ShowDialog();
            if (Program.cambio == "SI")
            {
                // 🔹 Mostrar cuadro de texto solo si la autenticación fue exitosa.
                using (var v = new FrmPassword())
                {

                    if (v.ShowDialog() == DialogResult.OK)
                    {
                        if (v.Password != System.Configuration.ConfigurationManager.AppSettings["OperatorSupervisorPassword"])
                        {
                            MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                            "Error de autenticación",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
                            return;  // ❌ Si la contraseña es incorrecta, no sigue con la alta.
                        }
                    }
                    else
                    {
                        return; // ❌ Si el usuario cancela, la alta se detiene.
                    }
                }
                imprerealese id = new imprerealese(Program.modelo,0);
                id.ShowDialog();
            }
        }
        /// <summary>
        /// Picks the most nearly square grid whose cell count is exactly snp. Each divisor i up to
        /// the square root gives the pair i × snp/i, and the last one found is closest to square.
        /// For 12 the pairs are 1×12, 2×6 and 3×4, so 3 rows by 4 columns; a prime such as 7 stays
        /// 1×7. With 0 the loop never runs, leaving 1 row and 0 columns.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            filas = 1;
            columnas = snp;

            // 🔹 Buscar la distribución más equilibrada (filas cercanas a raíz cuadrada de snp)
            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
               
                if (snp % i == 0)
                {
                    int f = i;
                    int c = snp / i;

                    // Priorizar la mejor distribución con menos diferencia entre filas y columnas
                    if (c >= f)
                    {
                        filas = f;
                        columnas = c;
                    }
                }
            }
        }

        private void panelCajaChina_Paint(object sender, PaintEventArgs e)
        {
        }
        private void panelCajaMexico_Paint(object sender, PaintEventArgs e)
        {
            // The current count doubles as the number of filled cells.
            DibujarCaja(e.Graphics, panelCajaMexico, FilasMexico, ColumnasMexico, celdaActualMexico);
        }
        private void MenuOperadorPassTrue_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // 1) Calcula el punto a la derecha de panelCajaMexico
            int xRight = panelCajaMexico.Right + 20;
            int yMid = (panelCajaMexico.Top + panelCajaMexico.Bottom) / 2;

            using (var p = new Pen(Color.DarkBlue, 6))
            {
                p.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
            }
        }
        /// <summary>
        /// Highlights one cell for 12 timer steps; stopping before starting restarts the interval,
        /// so a new scan replaces any highlight still running.
        /// </summary>
        private void StartMexicoCellAnimation(int celdaIndex)
        {
            _celdaMexicoAnim = celdaIndex;
            _animCeldaStep = 12;
            _animAngle = 0f;
            _animCeldaTimer.Stop();
            _animCeldaTimer.Start();
            panelCajaMexico.Invalidate();
        }
        private static Color LerpColor(Color a, Color b, float t)
        {
            // t is clamped to 0..1 first; for example halfway between a red of 0 and 200 gives
            // 100.
            if (t < 0) t = 0; if (t > 1) t = 1;
            int A = a.A + (int)((b.A - a.A) * t);
            int R = a.R + (int)((b.R - a.R) * t);
            int G = a.G + (int)((b.G - a.G) * t);
            int B = a.B + (int)((b.B - a.B) * t);
            A = Math.Max(0, Math.Min(255, A));
            R = Math.Max(0, Math.Min(255, R));
            G = Math.Max(0, Math.Min(255, G));
            B = Math.Max(0, Math.Min(255, B));
            return Color.FromArgb(A, R, G, B);
        }



        /// <summary>
        /// Redraws the whole grid: cells are numbered row by row from 1, cells below celdaActual
        /// are filled with a check mark and a tilted circle stamp, the rest are grey, and the cell
        /// in _celdaMexicoAnim gets a glow while steps remain.
        /// </summary>
        private void DibujarCaja(Graphics g, Panel panel, int filas, int columnas, int celdaActual)
        {
            const float cellPadding = 5f;
            // The panel is cleared first because every cell is painted again on each call.
            g.Clear(panel.BackColor);

            // Example: an 877×555 panel with 3 rows and 4 columns gives cells of 219.25 × 185 px,
            // less 5 px of padding on each side.
            float cellWidth = (float)panel.Width / columnas;
            float cellHeight = (float)panel.Height / filas;

            for (int row = 0; row < filas; row++)
            {
                for (int col = 0; col < columnas; col++)
                {
                    float x = col * cellWidth;
                    float y = row * cellHeight;
                    // Row-major index: row 1, column 2 with 4 columns is index 6 and shows the
                    // number 7.
                    int index = row * columnas + col;
                    RectangleF cellRect = new RectangleF(
                        x + cellPadding,
                        y + cellPadding,
                        cellWidth - cellPadding * 2,
                        cellHeight - cellPadding * 2
                    );
                    Color cellColor = Color.FromArgb(255, 222, 184, 135); // Beige tabla
                    Color idleColor = Color.FromArgb(160, 200, 200, 200);
                    // Cells before the count are filled; with a count of 3 the cells numbered 1 to
                    // 3 are beige.
                    Color baseFill = index < celdaActual ? cellColor : idleColor;

                    using (SolidBrush cellBrush = new SolidBrush(baseFill))
                    {
                        g.FillRectangle(cellBrush, cellRect);
                    }
                    using (Pen pen = new Pen(Color.SaddleBrown, 2))
                    {
                        g.DrawRectangle(pen, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                    }
                    int number = index + 1;
                    // The number's size is a quarter of the cell's smaller side.
                    using (Font normalFont = new Font("Arial", Math.Min(cellWidth, cellHeight) / 4, FontStyle.Bold))
                    using (Brush textBrush = new SolidBrush(Color.Black))
                    {
                        SizeF numberSize = g.MeasureString(number.ToString(), normalFont);
                        float textX = cellRect.X + (cellRect.Width - numberSize.Width) / 2;
                        float textY = cellRect.Y + (cellRect.Height - numberSize.Height) / 2;
                        g.DrawString(number.ToString(), normalFont, textBrush, textX, textY);
                    }
                    if (index < celdaActual)
                    {
                        using (Font smallFont = new Font("Arial", Math.Min(cellWidth, cellHeight) * 0.3f, FontStyle.Bold))
                        using (Brush smallTextBrush = new SolidBrush(Color.DarkGreen))
                        {
                            SizeF smallSize = g.MeasureString("✔", smallFont);
                            float smallX = cellRect.X + 5;
                            float smallY = cellRect.Y + 5;
                            g.DrawString("✔", smallFont, smallTextBrush, smallX, smallY);
                        }

                        // Tamaño del círculo basado en la celda
                        float circleSize = Math.Min(cellRect.Width, cellRect.Height) * 0.5f;

                        // Asegúrate de que el círculo esté estrictamente dentro de la celda
                        float circleX = cellRect.Right - circleSize - 5; // 5 px de margen derecho
                        float circleY = cellRect.Bottom - circleSize - 5; // 5 px de margen inferior

                        // Rotación del círculo
                        GraphicsState state = g.Save();
                        // Moving the origin to the circle's centre, rotating and moving back turns
                        // the stamp about its own centre; Save and Restore keep the rotation from
                        // reaching later cells.
                        g.TranslateTransform(circleX + circleSize / 2, circleY + circleSize / 2);
                        g.RotateTransform(-20f); // Rotar -20 grados
                        g.TranslateTransform(-(circleX + circleSize / 2), -(circleY + circleSize / 2));

                        // Dibuja el círculo rojo
                        using (Pen circlePen = new Pen(Color.DarkRed, 3))
                        {
                            g.DrawEllipse(circlePen, circleX, circleY, circleSize, circleSize);
                        }

                        // Texto rotado
                        using (Font rotatedTextFont = new Font("Arial", circleSize / 6, FontStyle.Bold))
                        using (Brush rotatedTextBrush = new SolidBrush(Color.DarkRed))
                        {
                            string circleText = "ദ്ദി(•ᴗ•)";
                            SizeF rotatedTextSize = g.MeasureString(circleText, rotatedTextFont);
                            float rotatedTextX = circleX + (circleSize - rotatedTextSize.Width) / 2;
                            float rotatedTextY = circleY + (circleSize - rotatedTextSize.Height) / 2;
                            g.DrawString(circleText, rotatedTextFont, rotatedTextBrush, rotatedTextX, rotatedTextY);
                        }

                        // Restaurar el estado original del Graphics
                        g.Restore(state);

                    }

                    // Overlay de animación en la celda actual (Mexico)
                    if (index == _celdaMexicoAnim && _animCeldaStep > 0)
                    {
                        Color start = Color.FromArgb(230, 255, 165, 0);   // Orange
                        Color middle = Color.FromArgb(230, 255, 140, 0);  // DarkOrange
                        Color end = Color.FromArgb(230, 255, 69, 0);      // OrangeRed

                        // Progress runs from 0 at step 12 toward 1; the first half blends orange
                        // to dark orange and the second dark orange to orange-red. At step 6 tProg
                        // is 0.5, so the second segment starts from dark orange.
                        float tProg = (12 - _animCeldaStep) / 12f;
                        Color a, b;
                        float localT;
                        if (tProg < 0.5f)
                        {
                            a = start; b = middle; localT = tProg * 2f;
                        }
                        else
                        {
                            a = middle; b = end; localT = (tProg - 0.5f) * 2f;
                        }
                        Color glowColor = Color.FromArgb(
                            Lerp(a.A, b.A, localT),
                            Lerp(a.R, b.R, localT),
                            Lerp(a.G, b.G, localT),
                            Lerp(a.B, b.B, localT)
                        );

                        // Borde con gradiente dinámico que se mueve
                        RectangleF r = cellRect;
                        // The gradient angle comes from _animAngle, which the timer advances by 20
                        // degrees per tick, so the border colours appear to turn.
                        using (LinearGradientBrush glowBrush = new LinearGradientBrush(
                                   r, glowColor, Color.White, _animAngle))
                        {
                            using (Pen glowPen = new Pen(glowBrush, 5))
                            {
                                glowPen.LineJoin = LineJoin.Round;
                                g.DrawRectangle(glowPen, r.X, r.Y, r.Width, r.Height);
                            }
                        }

                        // Glow externo (panel flotante con borde suave)
                        RectangleF glowRect = RectangleF.Inflate(r, 3, 3);
                        // A faint fill 3 px larger than the cell on each side, at alpha 60, gives
                        // the outer glow.
                        using (SolidBrush glowFill = new SolidBrush(Color.FromArgb(60, glowColor)))
                        {
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddRectangle(glowRect);
                                g.FillPath(glowFill, path);
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Same countdown as Timer_Tick and shares parpadeosRestantes with it, but also repaints
        /// the grid on each tick and after stopping.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                panelCajaMexico.Invalidate(); // redibuja panel Mexico
                
            }
            else
            {
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                panelCajaMexico.Invalidate(); // redibuja panel Mexico
            }
        }
        private void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
        }
        /// <summary>
        /// Returns the screen to model selection: clears the static serial and RAN, the Program
        /// fields, the counters and the pending records, hides the grid and re-enables the model
        /// controls. The connection in conn is left open.
        /// </summary>
        private void reiniciar()
        {
            celdaActual = 0;
            celdaParpadeante = -1;
            hora = "";
            currentBoxSerial = null;
            currentBoxRan = null;
            id = "";
            fecha = "";
            Program.modelo = "";
            Program.snp = 0;
            Program.cambio = "";
            Program.snppallet = 0;
            Program.packsPorPallet = 0;
            Program.packPorRelease = 0;
            Program.modelo = "";
            Program.clientem = "";
            Program.area = "";
            lblAvisoModelo.Visible = true;
            lblContador.Text = "|Contador: 0";
            labelMuestraRAN.Text = "|RAN: 0";
            comboBoxModelos.SelectedIndex = -1;
            comboBoxModelos.Enabled = true;
            conteoActual = 0;
            // Zeroing this lets the next session start from the progress that btnIniciar_Click
            // loads.
            celdaActualMexico = 0;
            if (formZona != null)
            {
                formZona.Close();
                formZona = null;
            }
            panelCajaMexico.Visible = false;

            label2.Visible = false;
            label3.Visible = false;
            button1.Visible = false;
            lblAvisoModelo.Visible = true;
            btnIniciar.Enabled = true;
            txtModelo.Enabled = true;
          
            txtModelo.Text = "Ingrese el modelo...";

            registrosTemporales.Clear();
      
        } 
        /// <summary>
        /// Resets only after ModeloCambio sets Program.cambio to "SI"; the text check passes while
        /// the hint is shown, since the hint is not empty.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
            if (txtModelo.Text != "") {
                ModeloCambio proceso = new ModeloCambio("Numero de Nomina de supervisor para reiniciar", 0);
                proceso.ShowDialog();
                if (Program.cambio == "SI")
                {
                reiniciar();
                }
                
            }
        }
        private void btnAgregar_Click(object sender, EventArgs e)
        {
            // Saves only when records are pending.
            if (registrosTemporales.Count != 0) {
                GuardarRegistrosEnBaseDeDatos();

            }
        }
        /// <summary>
        /// Closes the form. While a session is active (Start disabled) a supervisor confirmation
        /// through ModeloCambio comes first; when no session is active the shared Program state is
        /// cleared and the form closes directly.
        /// </summary>
        private void ResetearPrograma()
        {
            try
            {
                if (btnIniciar.Enabled == false) {
                    ModeloCambio proceso = new ModeloCambio("Numero de Nomina de supervisor para cerrar", 0);
                    proceso.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        hora = "";
                        id = "";
                        fecha = ""; if (formZona != null)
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
                        var processes = Process.GetProcesses();
                        foreach (var process in processes) {
                            process.Close();
                        }
                       
                        this.Close();
                    }
                }
                if (btnIniciar.Enabled == true)
                {
                    hora = "";
                    id = "";
                    fecha = "";
                    Program.nombre = "";
                    Program.modelo = "";
                    Program.nomina = "";
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    Program.snp = 0;
                    btnIniciar.Enabled = true;
                    lblAvisoModelo.Visible = true;
                    var processes = Process.GetProcesses();
                    foreach (var process in processes)
                    {
                        process.Close();
                    }
                    this.Close();
                }
            }
            catch (System.Data.SqlClient.SqlException sqlEx)
            {
                MessageBox.Show("Hubo un problema al conectar con la base de datos para la nomina. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\n" +
                    "Detalles técnicos: " + sqlEx.Message,
                    "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ocurrió un error inesperado:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }


        }
        private void MenuOperadorPassTrue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
            }
        }

      
        private void btnTraspaleo_Click(object sender, EventArgs e)
        {

            
        }

        /// <summary>
        /// Polls every second by opening and closing a test connection; failures are swallowed so
        /// polling continues, and the first success stops the timer and tells the operator.
        /// </summary>
        private void StartReconnectWatcher()
        {
            if (_reconnectTimer == null)
            {
                _reconnectTimer = new Timer { Interval = 1000 };
                _reconnectTimer.Tick += (s, e) =>
                {
                    try
                    {
                        using (var test = Conexion.ObtenerConexion())
                        {
                            test.Open();
                            test.Close();
                        }
                        _reconnectTimer.Stop();
                        MostrarMensajeTemporal("✅ Conexión restablecida. Puede seguir escaneando.", 3);
                    }
                    catch { }
                };
            }
            _reconnectTimer.Start();
        }
     

        
            /// <summary>
            /// Closes any earlier session connection before opening a new one; the prepared insert
            /// is moved to the new connection because it keeps a reference to the one it was
            /// created with.
            /// </summary>
            private void IniciarSesion()
        {
            FinalizarSesion();
            conn = Conexion.ObtenerConexion();
            conn.Open();
            if (_cmdInsert != null) _cmdInsert.Connection = conn;
        }
        /// <summary>
        /// Reopens conn when it is closed or broken; Close runs first so a broken connection is
        /// reset before Open. An open connection is left as it is.
        /// </summary>
        private void AsegurarConexion()
        {
            if (conn == null)
            {
                conn = Conexion.ObtenerConexion();
            }

            if (conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
            {
                conn.Close();   // libera pool interno
                conn.Open();    // abre nueva tubería
            }
        }
        /// <summary>
        /// Only an open connection is closed and disposed; the field still holds the object until
        /// IniciarSesion replaces it.
        /// </summary>
        private void FinalizarSesion()
        {
            if (conn != null && conn.State == ConnectionState.Open)
            {
                conn.Close();
                conn.Dispose();
            }
        }
        internal static int ClampByte(int val)
        {
            // Keeps a colour channel within 0..255.
            return val < 0 ? 0 : val > 255 ? 255 : val;
        }

        /// <summary>
        /// Example: from 165 to 140 at t 0.5 gives 165 - 12.5 = 152.5, truncated to 152.
        /// </summary>
        internal static int Lerp(int from, int to, float t)
        {
            return ClampByte((int)(from + (to - from) * t));
        }
     
        /// <summary>
        /// A blank target never matches, so an empty part number never matches here; s must not be
        /// null, which ExtraerNumeroParte ensures by turning nulls into "".
        /// </summary>
        internal static bool Eq(string s, string target)
               => !string.IsNullOrWhiteSpace(target)
               && s.Equals(target, StringComparison.OrdinalIgnoreCase);

        // Extrae el Número de Parte desde la cadena leída del QR.
        // Cubre casos:
        //  A) La etiqueta ES el número de parte completo (exacto).
        //  B) La etiqueta trae un prefijo + PN (p. ej. "2DDC-VR050C-A0" = "2DDC" + "-" + PN).
        //  La comparación final se hace contra pnPrincipal y pnForaneo.
        private static string ExtraerNumeroParte(string etiqueta, string pnPrincipal, string pnForaneo)
        {
            // Nulls become empty strings so that Eq can call Equals on them.
            etiqueta = (etiqueta ?? "").Trim();
            pnPrincipal = (pnPrincipal ?? "").Trim();
            pnForaneo = (pnForaneo ?? "").Trim();

            // 1) ¿Es exactamente alguno de los PN?
            if (Eq(etiqueta, pnPrincipal)) return pnPrincipal;
            if (Eq(etiqueta, pnForaneo)) return pnForaneo;

            // 2) Si viene con prefijo + '-' (p.ej. "ABCD-VR050C-A0")
            int guion = etiqueta.IndexOf('-');
            // Only the first '-' splits the label, so "AB-CD-EF" compares "CD-EF"; a dash as the
            // last character is skipped.
            if (guion >= 0 && guion + 1 < etiqueta.Length)
            {
                string sufijoPN = etiqueta.Substring(guion + 1).Trim();

                if (Eq(sufijoPN, pnPrincipal)) return pnPrincipal;
                if (Eq(sufijoPN, pnForaneo)) return pnForaneo;
            }

            // 3) Si no calza, regresamos la cadena original para que la comparación de arriba falle.
            //    Esto te marcará "Numero de Parte Erroneo" como quieres.
            return etiqueta;
        }
        /// <summary>
        /// Registers one scanned box. The scan must split on '#' into at least five fields and its
        /// part number must match the loaded model, and Traspaleos is checked for a stored row with
        /// the same lot, part number and date field. Then the counters and grid advance, a serial
        /// and QR string are built for Program.area, the row is inserted and printing is requested.
        /// On the PRILAVEL path a master row follows each full pack, and the last cell of the grid
        /// ends the session.
        /// </summary>
        private void RegistrarTraspaleo(string raw)
        {
            // A second scan inside the gate window is refused with a toast.
            if (!puedeRegistrarOK) {
                MostrarMensajeTemporal("⏳ Espera 1/2 segundo antes de registrar otra pieza.", 2);
                return;
            }

            // 🔒 Bloquear inmediatamente
            puedeRegistrarOK = false;

            // ⏱️ Configurar el timer para liberar más tarde (1/2 segundo = 500 ms)
            timerOK.Interval = 500;
            // The gate closes before the format and part checks, so even a rejected scan blocks
            // the next one for 500 ms.
            timerOK.Start();
            // Example: "A#B#C#D#E" gives part "A", date field "B" and lot "C"; fields after the
            // fifth are ignored.
            string[] p = raw.Split('#');
            if (p.Length < 5)
            {
                MostrarMensajeTemporal("Formato inválido. Se esperaban 5 segmentos separados por #.", 4);
                return;
            }

            string pn = p[0];     // PN + correlativo
            string fecha = p[1];  // fecha/hora raw
            string lote = p[2];   // código de lote
            string modelo = p[3];
            string nomina = p[4];


            // Reduces a prefixed label to the bare part number when it matches the model or
            // foreign part number; anything else comes back unchanged and fails the check below.
            string pnDetectado = ExtraerNumeroParte(pn, Program.modelo, Program.clientem);
            Console.WriteLine($"SCAN OK: PN={pnDetectado}  Lote={lote} Fecha={fecha}");



            bool pnValido =
                            pnDetectado.Equals(Program.modelo, StringComparison.OrdinalIgnoreCase) ||
                            pnDetectado.Equals(Program.clientem, StringComparison.OrdinalIgnoreCase);

          

            if (!pnValido)
            {
                MostrarMensajeTemporal("⚠️ Numero de Parte Erroneo cargado", 4);
                return;
            }
            // Reopens the session connection if it dropped since the last scan.
            AsegurarConexion();


            // Dashes and outer spaces in the date field are ignored, so "12-34" and "1234" count
            // as the same value.
            string sql = @"
SELECT EXISTS(
  SELECT 1
  FROM Traspaleos
  WHERE TRIM(boxchinasn)   = TRIM(@lote)
    AND TRIM(numero_parte) = TRIM(@pn)
    AND fechastr IS NOT NULL
    AND REPLACE(TRIM(fechastr), '-', '') = REPLACE(TRIM(@fechaStr), '-', '')
)";
            MySqlCommand cmdDup = new MySqlCommand(sql, conn);
           cmdDup.Parameters.AddWithValue("@lote", lote);
           // The stored model part number is used, not the label text, so a box scanned under the
           // foreign number still matches earlier rows.
           cmdDup.Parameters.AddWithValue("@pn", Program.modelo);
           cmdDup.Parameters.AddWithValue("@fechaStr", fecha);
            // EXISTS returns 1 or 0.
            bool ExisteCaja = Convert.ToInt32(cmdDup.ExecuteScalar()) == 1;
           DateTime ahora = DateTime.Now;
          DateTime fechaObjetivo = new DateTime(2026, 3, 4);

            bool enRango = (ahora.Date == fechaObjetivo.Date &&
                            ahora.TimeOfDay >= new TimeSpan(7, 0, 0) &&
                            ahora.TimeOfDay < new TimeSpan(15, 0, 0));
            if (ExisteCaja && !enRango)
            {
                MostrarMensajeTemporal($"⚠️ Ya escaneaste esa caja: {lote}", 4);
                return;
            }
            // –--- Contadores y UI inicial —---
            celdaActualMexico++;
            conteoActual++;
            lblContador.Text = $"|Contador: {conteoActual}";
            panelCajaMexico.Invalidate();
            // Example: with 3 cells already filled this scan makes the count 4, and the highlight
            // goes to index 3, the cell labelled 4.
            StartMexicoCellAnimation(celdaActualMexico - 1);


            // –--- Serial y QR de Mexico —---


            string raNfinal = _ranActual ?? "";
            string qrStr = "";


           
            if (Program.area == "JALDAVAN")
            {
                // The serial is the RAN, then the three-character code from GenerarFecha, then a
                // three-digit sequence; RAN "R1", code "DCF" and last sequence 7 give "R1DCF008".
                // TryGetLastSeqByRan reads the last three characters back, so the sequence must
                // stay three digits wide.
                int lastSeq = 0;                               // correlativo actual en este RAN
                if (TryGetLastSeqByRan(conn, _ranActual, out var seqFromDb))
                {
                    lastSeq = seqFromDb;
                }
                else
                {
                    lastSeq = 0;
                }
                string currentFecha = GenerarFecha(DateTime.Now);
              
                string seq = (lastSeq + 1).ToString("D3");
               
                currentBoxSerial = raNfinal + currentFecha + seq;
                // currentBoxRan carries the RAN into the insert below.
                currentBoxRan = raNfinal;
                labelMuestraRAN.Text = $"|RAN: {raNfinal}";
                PrepareModeloCache(); // asegura _qrPrefix, etc.

                string qrPrefix = _qrPrefix.Replace("V40131", "V40131" + new string(' ', 14)); // copia tu fixed padding

                var bigSer = Program.snp.ToString();
                int qtypack = Program.snp;
                string partefinal = qrPrefix + currentBoxRan + "A" + currentBoxRan;
                string espacioVacio = new string(' ', 5);
                // 'S' plus the serial padded to 16 characters; "R1DCF008" has 8, so 8 spaces
                // follow it.
                string numerofinalserie = "S" + currentBoxSerial.PadRight(16, ' ');
                string fechaa = DateTime.Now.ToString("yyyyMMdd");
                string endserial = "!CKEND?";
                qrStr = partefinal + espacioVacio + numerofinalserie + fechaa;
                int fixedLen = 261;
                // Fixed total of 261 characters including the end marker: with 200 characters of
                // content, 261 - (200 + 7) = 54 spaces go before the marker; longer content gets
                // no padding and runs past 261.
                int padNeeded = fixedLen - (qrStr.Length + endserial.Length);
                if (padNeeded < 0) padNeeded = 0;
                qrStr = qrStr + new string(' ', padNeeded) + endserial;
            }
            else if (Program.area == "PRILAVEL")
            {

                int year = DateTime.Now.Year;
                int lastSeq;
                
                // The return value is not checked; with no serials yet this year lastSeq stays 0,
                // so the first serial is "999000001".
                TryGetLastSeqPRILAVELByPartAndYear(conn, Program.modelo, year, out lastSeq);

                // The serial is "999" followed by a six-digit sequence. The lookup reads the
                // digits after that "999" prefix, so the prefix and the number width must stay in
                // step with TryGetLastSeqPRILAVELByPartAndYear.
                currentBoxSerial = "999" + (lastSeq + 1).ToString("D6");         // ej. 999000018
                currentBoxRan = raNfinal;
                labelMuestraRAN.Text = $"|RAN: {raNfinal}";


                string DATACLIENT = "586881";
                string QAVALIDADOR = "8";
                char RS = (char)0x1E;   // record separator
                char GS = (char)0x1D;   // group separator
                char EOT = (char)0x04;

                // The header "[)>" RS "06", then fields separated by GS and an EOT at the end,
                // follow the ISO/IEC 15434 format 06 layout; the serial, part number, box quantity
                // and RAN go into their fields.
                qrStr =
   $"[)>{RS}06{GS}" +
   $"1S{currentBoxSerial}{GS}" +
   $"V{DATACLIENT}{GS}" +
   $"LQ{QAVALIDADOR}{GS}" +
   $"P{Program.modelo}{GS}" +
   $"Q{Program.snp}{GS}" +
   $"R{raNfinal}{EOT}";

                Console.WriteLine(qrStr);

            }
            else
            {
                // Por si acaso, área desconocida: salir
                MostrarMensajeTemporal("⚠️ Área desconocida para generar serial.", 4);
                // No row is inserted or printed for any other area value.
                return;

            }

           

            


            // Builds the insert on first use only; the parameters are reassigned by name for each
            // row.
            EnsureInsertPrepared();
           _cmdInsert.Parameters["@numero_parte"].Value = Program.modelo;
            _cmdInsert.Parameters["@descripcion"].Value = _descripcionActual;
            _cmdInsert.Parameters["@cantidad"].Value = Program.snp;
            _cmdInsert.Parameters["@ran"].Value = currentBoxRan ?? "";
            // Box rows carry no per-pallet quantity.
            _cmdInsert.Parameters["@snppallet"].Value = DBNull.Value;
            // Box rows are stored with MASTER null. The PRILAVEL fill count in
            // TryCargarModeloDatos counts only rows where MASTER is null or empty, so master rows
            // never use up release capacity.
            _cmdInsert.Parameters["@MASTER"].Value = DBNull.Value;
            // The stored user is the nomina in Program, not the fifth scan field.
            _cmdInsert.Parameters["@usuario"].Value = Program.nomina;
            _cmdInsert.Parameters["@serial_number"].Value = currentBoxSerial;
            _cmdInsert.Parameters["@qr_code"].Value = qrStr;
            // Lot and date field are stored exactly as scanned, which is what the duplicate query
            // compares against.
            _cmdInsert.Parameters["@lote"].Value = lote;           // ⬅️ raw boxchinasn
            _cmdInsert.Parameters["@fechastr"].Value = fecha;      // ⬅️ raw fechastr
            _cmdInsert.ExecuteNonQuery();

            // Printing is requested after the insert with flag 0 for a box; the master below uses
            // flag 1.
            WorkS.ImprimirCajaMexico(_ranActual,Program.area, 0);

            Console.WriteLine("celdaactual we " + celdaActualMexico + " Program.packporpallet " + Program.packsPorPallet);
            // 7a) Si área PRILAVEL y se cerró un pack (MASTER=1): guarda y avisa parcial
            if (Program.area == "PRILAVEL") { 
                // Example: with 10 packs per pallet a master row follows boxes 10, 20 and so on,
                // counted from the first cell of the release, and only when a pallet does not
                // exceed the release size.
                if (Program.packsPorPallet > 0 && celdaActualMexico % Program.packsPorPallet == 0 && Program.packsPorPallet<=Program.packPorRelease)
                {
                    // Genera y guarda master
                    int year = DateTime.Now.Year;
                   int lastSeq ;

                    // Master numbering reads only rows whose MASTER is '1'.
                    TryGetLastSeqPRILAVELMasterByPartAndYear(conn, Program.modelo, year, out lastSeq);

                                       string masterSerial = "999" + (lastSeq + 1).ToString("D6");

                currentBoxRan = raNfinal;

                string DATACLIENT = "586881";
                string QAVALIDADOR = "8";
                char RS = (char)0x1E;   // record separator
                char GS = (char)0x1D;   // group separator
                char EOT = (char)0x04;

                // The master label carries the pallet quantity instead of the box quantity.
                qrStr =
   $"[)>{RS}06{GS}" +
   $"1S{masterSerial}{GS}" +
   $"V{DATACLIENT}{GS}" +
   $"LQ{QAVALIDADOR}{GS}" +
   $"P{Program.modelo}{GS}" +
   $"Q{Program.snppallet}{GS}" +
   $"R{raNfinal}{EOT}";

                    Console.WriteLine(qrStr);
                    EnsureInsertPrepared();
                    _cmdInsert.Parameters["@numero_parte"].Value = Program.modelo;
                    _cmdInsert.Parameters["@descripcion"].Value = _descripcionActual;
                    _cmdInsert.Parameters["@cantidad"].Value = Program.snp;
                    _cmdInsert.Parameters["@snppallet"].Value = Program.snppallet;
                    _cmdInsert.Parameters["@ran"].Value = currentBoxRan ?? ""; ;
                    // MASTER 1 keeps this row out of the PRILAVEL fill count in
                    // TryCargarModeloDatos.
                    _cmdInsert.Parameters["@MASTER"].Value = 1;
                    _cmdInsert.Parameters["@usuario"].Value = Program.nomina;
                    _cmdInsert.Parameters["@serial_number"].Value = masterSerial;
                    _cmdInsert.Parameters["@qr_code"].Value = qrStr;
                    _cmdInsert.Parameters["@lote"].Value = lote;
                    _cmdInsert.Parameters["@fechastr"].Value = fecha;

                    _cmdInsert.ExecuteNonQuery();
                    MostrarMensajeTemporal($"✅ PACK COMPLETADO. Total en el pack: {conteoActual}",2);
                    WorkS.ImprimirCajaMexico(_ranActual, Program.area, 1);
                }
            }

            // 7b) Si se completa TODO el pallet: aviso final y reinicia
            if (celdaActualMexico == (FilasMexico * ColumnasMexico))
            {
                // The grid holds one cell per box of the release, so the last cell means the
                // release is complete; reiniciar then returns to model selection.
                MostrarMensajeTemporal($"✅ PALLET COMPLETADO. Total traspaleado: {conteoActual}",2);
                reiniciar();
            }

        }
        /// <summary>
        /// Reads the last three characters of the newest serial on a RAN, newest meaning highest
        /// id. Returns false with lastSeq 0 when there is no row or the tail is not a number; a
        /// serial ending in "008" gives 8.
        /// </summary>
        public static bool TryGetLastSeqByRan(MySqlConnection conn, string ran, out int lastSeq, MySqlTransaction tx = null)
        {
            lastSeq = 0;
            using (var cmd = new MySqlCommand(@"
            SELECT RIGHT(serial_number, 3) AS seq
            FROM Traspaleos
            WHERE ran = @ran
            ORDER BY id DESC
            LIMIT 1;", conn, tx))
           
            {

                cmd.Parameters.AddWithValue("@ran", ran);
                var o = cmd.ExecuteScalar();


                if (o == null || o == DBNull.Value) return false;
                return int.TryParse(o.ToString(), out lastSeq);
            }
        }
        /// <summary>
        /// Highest number after the "999" prefix among this part's serials dated in the given year.
        /// SUBSTRING from position 4 skips the three prefix characters, so "999000018" gives 18.
        /// MASTER is not filtered, so master rows are included. Returns false with 0 when nothing
        /// matches.
        /// </summary>
        public static bool TryGetLastSeqPRILAVELByPartAndYear(MySqlConnection conn,
    string numeroParte, int year, out int lastSeq, MySqlTransaction tx = null)
        {
            lastSeq = 0;

            // Compara por fecha, NO por YEAR(fecha), para que use el índice
            DateTime start = new DateTime(year, 1, 1);
            // Half-open range from the first day of the year up to the first day of the next.
            DateTime end = start.AddYears(1); // [start, end)

            using (var cmd = new MySqlCommand(@"
        SELECT MAX(CAST(SUBSTRING(serial_number, 4) AS UNSIGNED)) AS seq
        FROM Traspaleos
        WHERE numero_parte = @np
          AND fecha >= @start AND fecha < @end
          AND serial_number LIKE '999%';", conn, tx))
            {
                cmd.Parameters.AddWithValue("@np", numeroParte);
                cmd.Parameters.AddWithValue("@start", start.Date);   // 👈 DateTime
                cmd.Parameters.AddWithValue("@end", end.Date);     // 👈 DateTime
                var o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value) return false;
                return int.TryParse(o.ToString(), out lastSeq);
            }
        }

        /// <summary>
        /// Same as TryGetLastSeqPRILAVELByPartAndYear but limited to rows whose MASTER is '1', so
        /// masters are numbered from their own highest value.
        /// </summary>
        public static bool TryGetLastSeqPRILAVELMasterByPartAndYear(MySqlConnection conn,
    string numeroParte, int year, out int lastSeq, MySqlTransaction tx = null)
        {
            lastSeq = 0;

            DateTime start = new DateTime(year, 1, 1);
            DateTime end = start.AddYears(1);

            using (var cmd = new MySqlCommand(@"
        SELECT MAX(CAST(SUBSTRING(serial_number, 4) AS UNSIGNED)) AS seq
        FROM Traspaleos
        WHERE numero_parte = @np
          AND fecha >= @start AND fecha < @end
          AND serial_number LIKE '999%'
          AND MASTER = '1';", conn, tx))
            {
                cmd.Parameters.AddWithValue("@np", numeroParte);
                cmd.Parameters.AddWithValue("@start", start.Date);
                cmd.Parameters.AddWithValue("@end", end.Date);
                var o = cmd.ExecuteScalar();
                if (o == null || o == DBNull.Value) return false;
                return int.TryParse(o.ToString(), out lastSeq);
            }
        }
        /// <summary>
        /// Needs Program.modelo and Program.snp, so it gives a usable prefix only after
        /// btnIniciar_Click has loaded a model.
        /// </summary>
        private void PrepareModeloCache()
        {

            _qrPrefix = WorkS.ConstruirQrPrefix(Program.modelo, Program.snp);

        }
        private void EnsureInsertPrepared()
        {


            // Returns early only when both the connection and the command exist; a command built
            // earlier is moved to a new connection by IniciarSesion.
            if (conn != null && _cmdInsert != null) return;




            // fecha and hora come from the server's CURRENT_DATE() and CURRENT_TIME(), not from
            // this machine's clock.
            _cmdInsert = new MySqlCommand(@"
        INSERT INTO Traspaleos
        (numero_parte, descripcion, cantidad, snppallet, ran, usuario, fecha, hora, serial_number, MASTER, qr_code, boxchinasn, fechastr)
        VALUES
        (@numero_parte, @descripcion, @cantidad, @snppallet, @ran, @usuario, CURRENT_DATE(), CURRENT_TIME(), @serial_number, @master, @qr_code, @lote, @fechastr);", conn);


            // Agrega parámetros AQUÍ (no en el loop)
            // Parámetros (tipos seguros)
            _cmdInsert.Parameters.Add("@numero_parte", MySqlDbType.VarString);
            _cmdInsert.Parameters.Add("@descripcion", MySqlDbType.VarString);
            _cmdInsert.Parameters.Add("@cantidad", MySqlDbType.Int32);
            _cmdInsert.Parameters.Add("@snppallet", MySqlDbType.Int32);
            _cmdInsert.Parameters.Add("@master", MySqlDbType.VarString);
            _cmdInsert.Parameters.Add("@ran", MySqlDbType.VarString);
            _cmdInsert.Parameters.Add("@usuario", MySqlDbType.VarString);
            _cmdInsert.Parameters.Add("@serial_number", MySqlDbType.VarString);
            _cmdInsert.Parameters.Add("@qr_code", MySqlDbType.VarString);

            _cmdInsert.Parameters.Add("@lote", MySqlDbType.VarString);

            _cmdInsert.Parameters.Add("@fechastr", MySqlDbType.VarString);
        }
        /// <summary>
        /// Builds a three-character code: year letter, month letter, day character. Year 2020 gives
        /// "D", month 3 gives "C" and day 15 gives "F", so the result is "DCF".
        /// </summary>
        public static string GenerarFecha(DateTime fecha)
        {
            // Día
            string dia = fecha.Day.ToString();             // ej. "9"
            string diaCodigo = ObtenerCodigoDia(fecha.Day); // "9" o "A" a "Z"

            // Mes
            string mes = fecha.Month.ToString();             // ej. "4"
            string mesCodigo = ObtenerCodigoMes(fecha.Month); // "A" a "L"

            // Año
            int anio = fecha.Year;
            string anioCodigo = ObtenerCodigoAnio(anio);     // "H" para 2024, etc.

            // Resultado final
            return anioCodigo + mesCodigo + diaCodigo;

        }
        static string ObtenerCodigoDia(int dia)
        {
            // Days 1 to 9 stay as digits.
            if (dia >= 1 && dia <= 9)
                return dia.ToString();
            else
                return ((char)('A' + (dia - 10))).ToString(); // 10→A, 11→B, ..., 31→V
        }
        static string ObtenerCodigoAnio(int anio)
        {
            if (anio < 2017 || anio > 2046)
                throw new ArgumentOutOfRangeException("El año debe estar entre 2017 y 2036.");

            char[] letrasAño = { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J',
                         'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T' };
            // The letter index is the year minus 2017, so 2017 is 'A' and 2020 is 'D'.
            return letrasAño[anio - 2017].ToString();
        }
        static string ObtenerCodigoMes(int mes)
        {
            string[] codigosMeses = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
            // Month 1 maps to "A" and month 12 to "L".
            return codigosMeses[mes - 1];
        }
        /// <summary>
        /// Releases the designer's component container before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Designer layout; besides positions and styles it wires btnIniciar, btnIngeniero,
        /// btnCancelar and impresionbtn to their click handlers, the grid panel's Paint to
        /// panelCajaMexico_Paint and Load to MenuOperador_Load.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MenuOperadorPassTrueAlmacen));
            tlstrpFooter = new System.Windows.Forms.ToolStrip();
            toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            btnIniciar = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            btnIngeniero = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            btnCancelar = new System.Windows.Forms.ToolStripButton();
            toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            impresionbtn = new System.Windows.Forms.ToolStripButton();
            panelCajaMexico = new System.Windows.Forms.Panel();
            comboBoxModelos = new BelreVex.UI.Controls.ZenlanixComboBox();
            label1 = new System.Windows.Forms.Label();
            lblContador = new System.Windows.Forms.Label();
            txtModelo = new System.Windows.Forms.TextBox();
            label2 = new System.Windows.Forms.Label();
            label3 = new System.Windows.Forms.Label();
            button1 = new System.Windows.Forms.Button();
            lblAvisoModelo = new System.Windows.Forms.Label();
            labelMuestraRAN = new System.Windows.Forms.Label();
            picLogo = new System.Windows.Forms.PictureBox();
            tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
            SuspendLayout();
            // 
            // tlstrpFooter
            // 
            tlstrpFooter.AutoSize = false;
            tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { toolStripSeparator1, btnIniciar, toolStripSeparator2, btnIngeniero, toolStripSeparator4, btnCancelar, toolStripSeparator3, impresionbtn });
            tlstrpFooter.Location = new System.Drawing.Point(0, 961);
            tlstrpFooter.Name = "tlstrpFooter";
            tlstrpFooter.Size = new System.Drawing.Size(1924, 100);
            tlstrpFooter.TabIndex = 29;
            tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.AutoSize = false;
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnIniciar
            // 
            btnIniciar.AutoSize = false;
            btnIniciar.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnIniciar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            btnIniciar.Image = (System.Drawing.Image)resources.GetObject("btnIniciar.Image");
            btnIniciar.ImageTransparentColor = System.Drawing.Color.Magenta;
            btnIniciar.Name = "btnIniciar";
            btnIniciar.Size = new System.Drawing.Size(97, 97);
            btnIniciar.Text = "Iniciar";
            btnIniciar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            btnIniciar.Click += btnIniciar_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.AutoSize = false;
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(70, 85);
            // 
            // btnIngeniero
            // 
            btnIngeniero.AutoSize = false;
            btnIngeniero.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnIngeniero.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            btnIngeniero.Image = (System.Drawing.Image)resources.GetObject("btnIngeniero.Image");
            btnIngeniero.ImageAlign = System.Drawing.ContentAlignment.TopCenter;
            btnIngeniero.ImageTransparentColor = System.Drawing.Color.Magenta;
            btnIngeniero.Name = "btnIngeniero";
            btnIngeniero.Size = new System.Drawing.Size(97, 97);
            btnIngeniero.Text = "Reiniciar";
            btnIngeniero.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnIngeniero.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            btnIngeniero.Click += btnIngeniero_Click;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.AutoSize = false;
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new System.Drawing.Size(70, 85);
            // 
            // btnCancelar
            // 
            btnCancelar.AutoSize = false;
            btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            btnCancelar.Image = (System.Drawing.Image)resources.GetObject("btnCancelar.Image");
            btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(97, 97);
            btnCancelar.Text = "Cerrar";
            btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            btnCancelar.Click += btnCancelar_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.AutoSize = false;
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // impresionbtn
            // 
            impresionbtn.AutoSize = false;
            impresionbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            impresionbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            impresionbtn.Image = Resources.impre;
            impresionbtn.ImageTransparentColor = System.Drawing.Color.Magenta;
            impresionbtn.Name = "impresionbtn";
            impresionbtn.Size = new System.Drawing.Size(50, 50);
            impresionbtn.Text = "Impresion";
            impresionbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            impresionbtn.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            impresionbtn.Click += toolStripButton1_Click;
            // 
            // panelCajaMexico
            // 
            panelCajaMexico.Location = new System.Drawing.Point(474, 403);
            panelCajaMexico.Name = "panelCajaMexico";
            panelCajaMexico.Size = new System.Drawing.Size(877, 555);
            panelCajaMexico.TabIndex = 70;
            panelCajaMexico.Paint += panelCajaMexico_Paint;
            // 
            // comboBoxModelos
            // 
            comboBoxModelos.ArrowColor = System.Drawing.Color.White;
            comboBoxModelos.ArrowColorDisabled = System.Drawing.Color.Gray;
            comboBoxModelos.BackColor = System.Drawing.Color.FromArgb(36, 36, 36);
            comboBoxModelos.BorderColor = System.Drawing.Color.SteelBlue;
            comboBoxModelos.BorderColorDisabled = System.Drawing.Color.FromArgb(90, 90, 90);
            comboBoxModelos.BorderColorFocus = System.Drawing.Color.FromArgb(120, 180, 220);
            comboBoxModelos.BorderRadius = 10;
            comboBoxModelos.BorderThickness = 2;
            comboBoxModelos.ButtonColor = System.Drawing.Color.SteelBlue;
            comboBoxModelos.ButtonColorHover = System.Drawing.Color.FromArgb(90, 150, 210);
            comboBoxModelos.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            comboBoxModelos.DropDownHeight = 200;
            comboBoxModelos.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBoxModelos.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            comboBoxModelos.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            comboBoxModelos.ForeColor = System.Drawing.Color.White;
            comboBoxModelos.FormattingEnabled = true;
            comboBoxModelos.IntegralHeight = false;
            comboBoxModelos.ItemHeight = 28;
            comboBoxModelos.Location = new System.Drawing.Point(764, 127);
            comboBoxModelos.Name = "comboBoxModelos";
            comboBoxModelos.Size = new System.Drawing.Size(385, 34);
            comboBoxModelos.TabIndex = 71;
            // 
            // label1
            // 
            label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label1.ForeColor = System.Drawing.SystemColors.Control;
            label1.Location = new System.Drawing.Point(889, 95);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(182, 29);
            label1.TabIndex = 72;
            label1.Text = "MODELO:";
            // 
            // lblContador
            // 
            lblContador.AutoSize = true;
            lblContador.BackColor = System.Drawing.Color.SteelBlue;
            lblContador.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            lblContador.Location = new System.Drawing.Point(969, 31);
            lblContador.Name = "lblContador";
            lblContador.Size = new System.Drawing.Size(233, 51);
            lblContador.TabIndex = 75;
            lblContador.Text = "|Contador: ";
            // 
            // txtModelo
            // 
            txtModelo.Font = new System.Drawing.Font("Microsoft Sans Serif", 48F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            txtModelo.Location = new System.Drawing.Point(838, 197);
            txtModelo.Name = "txtModelo";
            txtModelo.Size = new System.Drawing.Size(264, 80);
            txtModelo.TabIndex = 90;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F);
            label2.ForeColor = System.Drawing.SystemColors.Control;
            label2.Location = new System.Drawing.Point(714, 328);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(463, 55);
            label2.TabIndex = 91;
            label2.Text = "📦│CAJA MEXICO: ";
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F);
            label3.ForeColor = System.Drawing.SystemColors.Control;
            label3.Location = new System.Drawing.Point(1304, 314);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(424, 55);
            label3.TabIndex = 92;
            label3.Text = "📦│CAJA CHINA: ";
            label3.Visible = false;
            // 
            // button1
            // 
            button1.BackColor = System.Drawing.Color.CornflowerBlue;
            button1.Font = new System.Drawing.Font("Franklin Gothic Medium", 15F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            button1.ForeColor = System.Drawing.SystemColors.WindowText;
            button1.Location = new System.Drawing.Point(896, 644);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(136, 91);
            button1.TabIndex = 93;
            button1.Text = "CLIC\r\nTRASPALEO\r\n🢀🢀🢀🢀\r\n";
            button1.UseVisualStyleBackColor = false;
            button1.Visible = false;
            button1.Click += btnTraspaleo_Click;
            // 
            // lblAvisoModelo
            // 
            lblAvisoModelo.AutoSize = true;
            lblAvisoModelo.BackColor = System.Drawing.Color.SteelBlue;
            lblAvisoModelo.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            lblAvisoModelo.Font = new System.Drawing.Font("Arial Narrow", 72F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lblAvisoModelo.ForeColor = System.Drawing.SystemColors.InfoText;
            lblAvisoModelo.Location = new System.Drawing.Point(543, 467);
            lblAvisoModelo.Name = "lblAvisoModelo";
            lblAvisoModelo.RightToLeft = System.Windows.Forms.RightToLeft.No;
            lblAvisoModelo.Size = new System.Drawing.Size(892, 332);
            lblAvisoModelo.TabIndex = 94;
            lblAvisoModelo.Text = "☝\r\nELIGE UN MODELO \r\nPARA PODER INICIAR";
            lblAvisoModelo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelMuestraRAN
            // 
            labelMuestraRAN.BackColor = System.Drawing.Color.SteelBlue;
            labelMuestraRAN.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F);
            labelMuestraRAN.Location = new System.Drawing.Point(1305, 31);
            labelMuestraRAN.Name = "labelMuestraRAN";
            labelMuestraRAN.Size = new System.Drawing.Size(610, 55);
            labelMuestraRAN.TabIndex = 95;
            labelMuestraRAN.Text = "|RAN:\r\n";
            // 
            // picLogo
            // 
            picLogo.BackColor = System.Drawing.Color.SteelBlue;
            picLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            picLogo.Image = Resources.logo;
            picLogo.Location = new System.Drawing.Point(-1311, -1);
            picLogo.Name = "picLogo";
            picLogo.Size = new System.Drawing.Size(3355, 96);
            picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 73;
            picLogo.TabStop = false;
            // 
            // MenuOperadorPassTrueAlmacen
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            ClientSize = new System.Drawing.Size(1924, 1061);
            ControlBox = false;
            Controls.Add(lblAvisoModelo);
            Controls.Add(labelMuestraRAN);
            Controls.Add(button1);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(txtModelo);
            Controls.Add(lblContador);
            Controls.Add(picLogo);
            Controls.Add(label1);
            Controls.Add(comboBoxModelos);
            Controls.Add(panelCajaMexico);
            Controls.Add(tlstrpFooter);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MenuOperadorPassTrueAlmacen";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "MenuOperadorPassTrue";
            Load += MenuOperador_Load;
            tlstrpFooter.ResumeLayout(false);
            tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
