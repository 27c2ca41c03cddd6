/*
 * Runs a full-screen inspection screen for recording pieces as OK or as a numbered defect. The
 * operator picks or types a model and presses Iniciar. Each piece is then recorded by keyboard
 * code, by a defect button or by the OK image. Every route ends by putting text in txtDefectos and
 * calling Next. Next appends a Registro to registrosTemporales, mirrors it in listHistorial,
 * raises con and rebuilds the chart and the OK/NG/percentage labels. Guardar sends per-defect
 * totals to the database and resets the session. Restart, delete and close while a session runs
 * first show a ModeloCambio prompt and only proceed when it leaves Program.cambio equal to "SI".
 */
using DirectShowLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Ventanas_Disyuntivas;

namespace BelreVex
{
    public partial class MenuOperadorQA : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        /// <summary>
        /// The floating zone-picker window, or null when none is open. It is static, so it is
        /// shared by every instance of this form. The keyboard and button handlers use null to
        /// choose between opening the picker and flashing the one already shown. Every reset path
        /// closes it and sets it back to null.
        /// </summary>
        private static Form formZona;
        int celdaActual = 0;
        private const int Filas = 6;
        private const int Columnas = 6;
        /// <summary>
        /// Blink budget for Timer_Tick: each tick spends one and flips mostrarColorAlternativo
        /// until the count reaches zero.
        /// </summary>
        int parpadeosRestantes = 10;
        bool mostrarColorAlternativo = false;
        int celdaParpadeante = -1;
        /// <summary>
        /// Lock for keyboard registrations. It is cleared after each Enter, Space or two-digit
        /// registration and set again by TimerOK_Tick 400 ms later, so a held or repeated key
        /// records only one entry per window.
        /// </summary>
        private bool puedeRegistrarOK = true;
        /// <summary>
        /// When true, the plain "Daño" code opens the zone picker instead of being recorded, and
        /// "Daño (…)" entries get codes but no buttons. When false, those zone entries are left out
        /// of the numbering entirely.
        /// </summary>
        private bool esModelo;
        /// <summary>
        /// Maps the sequential code typed by the operator (starting at 1) to the defect name. It is
        /// filled by LoadDefectos in the same order as the buttons are numbered.
        /// </summary>
        public Dictionary<int, string> mapaDefectos = new Dictionary<int, string>();
        private string valorWOGlobal = "";
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// One-shot 400 ms timer that re-enables puedeRegistrarOK.
        /// </summary>
        private System.Windows.Forms.Timer timerOK;
        public string id;
        /// <summary>
        /// Count of registrations in the current session, and the Id of the most recent Registro.
        /// Deletion renumbers the records and recomputes it; save, restart and Iniciar set it to 0.
        /// </summary>
        public int con;
        /// <summary>
        /// Next fills fecha and hora just before building a Registro, then clears them right after.
        /// </summary>
        public static string fecha;
        public static string hora;
        public static string numserie;
        private DateTime lastRegisterTime;
        private int caseSwitch = 0;
        private Bitmap imgNormalSi;
        private Bitmap imgIluminadoSi;
        private Bitmap imgNormalNo;
        private Bitmap imgIluminadoNo;
        private bool isMouseOverBtnSi = false;
        private bool isMouseOverBtnNo = false;
        private bool isMouseOver = false;
        /// <summary>
        /// Unsaved registrations of the current session, in entry order. Each one's Id matches the
        /// leading number of its line in listHistorial. This list is the only input to
        /// GraficarDefectos and GuardarRegistrosEnBaseDeDatos.
        /// </summary>
        private List<Registro> registrosTemporales = new List<Registro>();

        /// <summary>
        /// Model catalog read once at construction, with an added DescripcionCompleta column. A
        /// sorted DataView over it is the data source of comboBoxModelos.
        /// </summary>
        DataTable modelos;
        DataTable Numimg;
        public MenuOperadorQA()
        {
            
            // InitializeComponent must run first, because LoadDefectos sizes its buttons from
            // panelDefectos' client width (1271 in the designer).
            InitializeComponent();
            LoadDefectos();
            // The closing handler is attached here rather than in the designer code.
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MenuOperadorQA_FormClosing);

            // CargarModelos sets SelectedIndex to -1. comboBoxModelos_SelectedIndexChanged is only
            // attached on the next line, so that initial reset does not run it.
            CargarModelos();
            comboBoxModelos.SelectedIndexChanged += new EventHandler(comboBoxModelos_SelectedIndexChanged);
            // Configurar estilo y colores del ComboBox y texto
            comboBoxModelos.DrawMode = DrawMode.OwnerDrawFixed;
            // With OwnerDrawFixed the combo paints nothing by itself, so item and control drawing
            // come entirely from these two Stylos handlers.
            comboBoxModelos.DrawItem += Stylos.comboBoxModelos_DrawItem;
            comboBoxModelos.Paint += Stylos.comboBoxModelos_Paint;


            // Turns txtModelo into a placeholder box. The gray text "Ingrese el modelo..." stands
            // for empty, and btnIniciar_Click rejects that exact string as well as "". The Size
            // set here replaces the designer's 558x49.
            txtModelo.Multiline = true;
            txtModelo.BorderStyle = BorderStyle.None; // Quitar el borde
            txtModelo.Font = new Font("Segoe UI", 28, FontStyle.Regular); // Letras más grandes
            txtModelo.ForeColor = Color.Gray;  // Color de letra gris (placeholder)
            txtModelo.Text = "Ingrese el modelo...";
            txtModelo.Size = new Size(500, 50); // Ancho y alto del TextBox
            txtModelo.BackColor = Color.White;

            // Cambiar borde cuando el control está activo o inactivo
            txtModelo.Paint += (s, e) =>
            {
                // Draws a 2-pixel gray frame just inside the control's bounds each time Paint
                // fires.
                using (Pen borderPen = new Pen(Color.Gray, 2))
                {
                    e.Graphics.DrawRectangle(borderPen, new Rectangle(0, 0, txtModelo.Width - 1, txtModelo.Height - 1));
                }
            };

            // Cuando se hace clic dentro, borrar texto placeholder
            txtModelo.Enter += (s, e) =>
            {
                // Only the exact placeholder text is cleared on entry, so a real model already
                // typed stays in place.
                if (txtModelo.Text == "Ingrese el modelo...")
                {
                    txtModelo.Text = "";
                    txtModelo.ForeColor = Color.Black;
                }
                txtModelo.Invalidate(); // Actualizar borde
            };

            // Cuando se sale del control, si está vacío, poner texto placeholder
            txtModelo.Leave += (s, e) =>
            {
                // Whitespace-only text counts as empty and is turned back into the placeholder.
                // btnIniciar_Click will then refuse to start.
                if (string.IsNullOrWhiteSpace(txtModelo.Text))
                {
                    txtModelo.Text = "Ingrese el modelo...";
                    txtModelo.ForeColor = Color.Gray;
                }
                txtModelo.Invalidate(); // Actualizar borde
            };

            //Aplicar estilo y colores
            lblContador.ForeColor = Color.White;

            //estilo para labels en footer
            label11.Paint += (s, e) => {
                // Fakes an outlined number. The text is drawn four times in white, offset by one
                // pixel left, right, up and down, then drawn once in chartreuse at the origin on
                // top. label12 below repeats this in pure red.
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                string texto = label11.Text;
                Font fuente = new Font("Segoe UI", 32, FontStyle.Bold);

                using (Brush bordeBrush = new SolidBrush(Color.White))
                {
                    // Simulación del borde con offsets (para imitar outline)
                    e.Graphics.DrawString(texto, fuente, bordeBrush, -1, 0);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 1, 0);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 0, -1);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 0, 1);
                }

                using (Brush textoBrush = new SolidBrush(Color.Chartreuse))
                {
                    e.Graphics.DrawString(texto, fuente, textoBrush, 0, 0);
                }
            };

            //estilo para labels en footer
            label12.Paint += (s, e) => {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                string texto = label12.Text;
                Font fuente = new Font("Segoe UI", 32, FontStyle.Bold);
                Color interior = Color.FromArgb(255, 0, 0);

                using (Brush bordeBrush = new SolidBrush(Color.White))
                {
                    // Simulación del borde con offsets (para imitar outline)
                    e.Graphics.DrawString(texto, fuente, bordeBrush, -1, 0);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 1, 0);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 0, -1);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 0, 1);
                }

                using (Brush textoBrush = new SolidBrush(interior))
                {
                    e.Graphics.DrawString(texto, fuente, textoBrush, 0, 0);
                }
            };

            //estilo para labels en footer
            label14.Paint += (s, e) =>
            {
                // Unlike label11 and label12, the inner color is read from ForeColor on every
                // paint. GraficarDefectos sets it to chartreuse or red, so the background is
                // filled first to erase the previous drawing.
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                // Dibujar fondo SteelBlue
                using (Brush fondoBrush = new SolidBrush(Color.SteelBlue))
                {
                    e.Graphics.FillRectangle(fondoBrush, label14.ClientRectangle);
                }

                string texto = label14.Text;
                Font fuente = new Font("Segoe UI", 32, FontStyle.Bold);

                // Obtener color actual del texto dinámicamente
                Color textoColor = label14.ForeColor;

                // Dibujar borde blanco (outline simulado)
                using (Brush bordeBrush = new SolidBrush(Color.White))
                {
                    e.Graphics.DrawString(texto, fuente, bordeBrush, -1, 0);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 1, 0);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 0, -1);
                    e.Graphics.DrawString(texto, fuente, bordeBrush, 0, 1);
                }

                // Dibujar texto interior con color actual
                using (Brush textoBrush = new SolidBrush(textoColor))
                {
                    e.Graphics.DrawString(texto, fuente, textoBrush, 0, 0);
                }
            };


            // The designer sets listHistorial to OwnerDrawFixed, so rows only appear through this
            // handler.
            listHistorial.DrawItem += new DrawItemEventHandler(ListHistorial_DrawItem);
            // A timer created in code and not placed in components; it only gates keyboard
            // registrations.
            timerOK = new System.Windows.Forms.Timer();
            timerOK.Interval = 400; // Tiempo de bloqueo
            timerOK.Tick += TimerOK_Tick;
            // Suscribir eventos al nuevo control de texto
            txtDefectos.KeyDown += txtDefectos_KeyDown;
            // txtDefectos_TextChanged is attached to KeyDown, not TextChanged. It therefore runs
            // on each key-down, after txtDefectos_KeyDown, and sees the text before the pressed
            // key is inserted.
            txtDefectos.KeyDown += txtDefectos_TextChanged;
            txtDefectos.KeyPress += txtDefectos_KeyPress;

            // Drives Timer_Tick every 500 ms while it is running.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 500; // Cambia cada 500ms
            timer.Tick += Timer_Tick;

        }

        /// <summary>
        /// SetGlobalClickFocus attaches this handler to every control in the form. A click anywhere
        /// sends focus back to txtDefectos, so typed codes keep landing there.
        /// </summary>
        void MenuOperadorQA_Click(object sender, EventArgs e)
        {
            txtDefectos.Focus();
        }

        /// <summary>
        /// Builds the floating zone picker. It has one button for every mapaDefectos entry whose
        /// name starts with "Daño (" and ends with ")". Clicking a button records that name through
        /// Next and leaves the window open, so several zones can be recorded in a row.
        /// </summary>
        public void MostrarSeleccionZona(Button btnDefecto, TextBox txtDefectos, Dictionary<int, string> mapaDefectos)
        {
            // Filtramos los defectos
            var defectosZona = mapaDefectos
                .Where(d => d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && d.Value.EndsWith(")"))
                .ToList();

            // The sizes fit exactly two buttons per row. The borderless 270-pixel form loses 5+5
            // to the panel padding and 5+5 to the flow padding, leaving 250. Each button needs 120
            // + 2 + 2 = 124, so two take 248.
            int anchoBoton = 120;
            int altoBoton = 40;
            int columnas = 2;
            int espaciado = 2;

            int anchoForm = 270;
            int altoForm = 170;

            // Calcular número de filas necesarias
            int totalZonas = defectosZona.Count;
            // Rows are rounded up, for example 7 zones give ceil(3.5) = 4. The panel below only
            // scrolls when rows exceed 170 / 40 = 4 (integer division), that is with 9 or more
            // zones.
            int filas = (int)Math.Ceiling((double)totalZonas / columnas);

            // Crear formulario sin bordes
            formZona = new Form()
            {
                Text = "Seleccionar Daño",
                Size = new Size(anchoForm, altoForm),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(40, 40, 40)
            };

            // Panel con scrolling interno
            Panel panelScroll = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5),
                AutoScroll = (filas > (altoForm / altoBoton)) // Scrolling solo si hace falta
            };

            // FlowLayoutPanel para organizar botones automáticamente
            FlowLayoutPanel flow = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };

            // Crear cada botón
            foreach (var defecto in defectosZona)
            {
                // The foreach variable is a fresh copy on each pass, so each button's click lambda
                // keeps its own defecto.
                Button btnZona = new Button()
                {
                    Text = $"{defecto.Key} - {defecto.Value}",
                    Width = anchoBoton,
                    Height = altoBoton,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(2),
                    Margin = new Padding(espaciado, espaciado, espaciado, espaciado),
                    BackColor = Color.FromArgb(50, 150, 255),
                    FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
                };

                // Hover
                btnZona.MouseEnter += (sender, e) => { btnZona.BackColor = Color.FromArgb(70, 180, 255); btnZona.ForeColor = Color.Yellow; };
                btnZona.MouseLeave += (sender, e) => { btnZona.BackColor = Color.FromArgb(50, 150, 255); btnZona.ForeColor = Color.White; };

                // Evento click
                btnZona.Click += (sender, e) =>
                {
                    txtDefectos.Text = defecto.Value;   // Insertamos el defecto
                    Next();                             // Llamamos a tu función Next()
                    txtDefectos.Focus();                // Devolvemos el foco
                };

                flow.Controls.Add(btnZona);
            }

            // Añadir FlowLayoutPanel dentro del panel con scroll
            panelScroll.Controls.Add(flow);

            // Añadir panel al form
            formZona.Controls.Add(panelScroll);

            // Mostrar el form en una posición fija
            formZona.Location = new Point(370, 546);
            // Shown modeless and TopMost at a fixed screen point (Manual start position), so the
            // main form keeps keyboard input while the picker stays on top.
            formZona.Show();
        }

        /// <summary>
        /// Opens the list on any mouse-down over the combo, not only on its arrow.
        /// </summary>
        private void ComboBox_MouseDown(object sender, MouseEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox != null)
            {
                // Forzar despliegue del ComboBox al hacer clic
                comboBox.DroppedDown = true;
            }
        }

        private void CargarLineas()
        {
            DataTable dtLineas = ConsultaModeloPintura.GetLineas(); // Obtiene las líneas de pintura
            foreach (DataRow row in dtLineas.Rows)
            {
            }
        }

        private void CargarPintores()
        {
            DataTable dt = ConsultaUsuarios.GetPintores(); // Obtener lista de pintores
            DataView dv = new DataView(dt);
            dv.Sort = "Nombre ASC"; // Ordenar alfabéticamente
        }

        private void Btnsi_MouseEnter(object sender, EventArgs e)
        {
            isMouseOverBtnSi = true;
            btnsi.Invalidate(); // Forzar repintado
        }

        private void Btnsi_MouseLeave(object sender, EventArgs e)
        {
            isMouseOverBtnSi = false;
            btnsi.Invalidate(); // Forzar repintado
        }

        /// <summary>
        /// Runs after the PictureBox has drawn its own zoomed Image. The resource is drawn again
        /// stretched over the whole client area, and a black fill at alpha 100 of 255 darkens it
        /// while the mouse is over it.
        /// </summary>
        private void Btnsi_Paint(object sender, PaintEventArgs e)
        {      // Dibujar la imagen principal
            e.Graphics.DrawImage(BelreVex.Properties.Resources.corre, 0, 0, btnsi.Width, btnsi.Height);

            // Dibujar overlay oscuro si el mouse está encima
            if (isMouseOverBtnSi)
            {
                using (SolidBrush overlayBrush = new SolidBrush(Color.FromArgb(100, Color.Black))) // 100 = transparencia
                {
                    e.Graphics.FillRectangle(overlayBrush, btnsi.ClientRectangle);
                }
            }
        }

        private void ListHistorial_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when the list has no items but still gets a draw call; there is nothing
            // to paint then.
            if (e.Index < 0) return;

            var listbox = (ListBox)sender;

            // Colores alternados: gris claro y blanco
            Color bgColor = (e.Index % 2 == 0) ? Color.LightGray : Color.White;

            // Si está seleccionado, pintamos en azul confianza
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                bgColor = Color.FromArgb(50, 150, 255); // Azul confianza
            }

            // Color del texto según si está seleccionado o no
            Color textColor = ((e.State & DrawItemState.Selected) == DrawItemState.Selected) ? Color.White : Color.Black;

            // Pintar fondo
            using (var bgBrush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            // Obtener el texto del item
            string text = listbox.Items[e.Index].ToString();

            // Dibujar el texto alineado a la izquierda con el color adecuado
            using (var textBrush = new SolidBrush(textColor))
            {
                e.Graphics.DrawString(text, e.Font, textBrush, e.Bounds);
            }

            // Dibujar el foco si el control tiene el foco
            e.DrawFocusRectangle();
        }

        private void comboBoxpintura_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            // Colores según el estado
            Color bgColor = isSelected ? Color.SteelBlue : Color.LightSteelBlue;
            Color textColor = isSelected ? Color.White : Color.Black;

            // Fondo
            e.Graphics.FillRectangle(new SolidBrush(bgColor), e.Bounds);

            e.DrawFocusRectangle();
        }
        private void comboBoxpintura_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// SelectedValue is the row's numpart, because ValueMember is numpart. The search below
        /// matches rows whose Descripcion or numpart contains it, ignoring case. The selected row
        /// always matches itself, so txtModelo receives the numpart whenever the catalog has rows.
        /// </summary>
        private void comboBoxModelos_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxModelos.SelectedIndex != -1)
            {
                string modeloSeleccionado = comboBoxModelos.SelectedValue.ToString();
                String modeloconm = comboBoxModelos.Text;


                Console.WriteLine("Modelo seleccionado (ValueMember): " + modeloSeleccionado);
                Console.WriteLine("Modelo mostrado (DescripcionCompleta): " + modeloconm);
              
                DataRow[] rowsFound = modelos.Select().Where(row =>
                   row["Descripcion"].ToString().IndexOf(modeloSeleccionado, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   row["numpart"].ToString().IndexOf(modeloSeleccionado, StringComparison.OrdinalIgnoreCase) >= 0
               ).ToArray();



                Console.WriteLine("Modelo seleccionado: " + modeloSeleccionado);
                Console.WriteLine($"Filas encontradas: {rowsFound.Length}");

                if (rowsFound.Length > 0)
                {
                    txtModelo.Text = modeloSeleccionado;
                }
                    
            }
            else
            {
                // Index -1 is set by save and restart. Here the model box is emptied directly
                // instead of showing the placeholder.
                txtModelo.Text = string.Empty; // Limpia si no hay selección
                pictureBoxModelo.Image = null;
            }
        }

        private void CargarModelos()
        {
            // Expects the columns Descripcion and numpart. If the table is empty, the combo is
            // left unbound and unstyled.
            modelos = ConsultaModeloQA.GetModelos(); // Llamada una sola vez

            if (modelos.Rows.Count > 0)
            {
                modelos.Columns.Add("DescripcionCompleta", typeof(string));

                foreach (DataRow row in modelos.Rows)
                {
                    // Builds the display text "Descripcion (numpart)", for example "Tapa (X-10)".
                    // GuardarRegistrosEnBaseDeDatos later splits that same format at the last
                    // parentheses.
                    row["DescripcionCompleta"] = $"{row["Descripcion"]} ({row["numpart"]})";
                }

                DataView dv = new DataView(modelos);
                dv.Sort = "Descripcion ASC"; // Ordenar alfabéticamente
                comboBoxModelos.DataSource = dv;
                comboBoxModelos.DisplayMember = "DescripcionCompleta";
                comboBoxModelos.ValueMember = "numpart";
                comboBoxModelos.Font = new Font("Arial", 28, FontStyle.Bold);
                comboBoxModelos.BackColor = Color.SteelBlue;
                comboBoxModelos.ForeColor = Color.Black;
                comboBoxModelos.DropDownHeight = 200;
                comboBoxModelos.FlatStyle = FlatStyle.Flat;
                // Starts with no selection, so no model is chosen until the operator picks one.
                comboBoxModelos.SelectedIndex = -1;
            }
        }
        /// <summary>
        /// Enter submits whatever code is typed, which is the only keyboard route for one-digit
        /// codes other than a leading zero. Space records "OK". Both routes respect the 400 ms
        /// puedeRegistrarOK lock.
        /// </summary>
        private void txtDefectos_KeyDown(object sender, KeyEventArgs e)
        {

            if (e.KeyCode == Keys.Return) // Detectar solo la tecla Enter
            {
                if (int.TryParse(txtDefectos.Text, out int codigo))
                {
                    if (mapaDefectos.ContainsKey(codigo))
                    {
                        // While the lock is on, a valid code is dropped without a message; the box
                        // is still cleared below.
                        if (puedeRegistrarOK)
                        {
                            string defecto = mapaDefectos.ContainsKey(codigo) ? mapaDefectos[codigo] : "";

                            // Verificamos si el defecto es "Daño"
                            if (esModelo && defecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                            {
                                // Parpadeo visual del WinForm
                                if (formZona != null)
                                {
                                    // Flashes the open picker instead of opening a second one:
                                    // three cycles of 100 ms at half opacity and 100 ms at full.
                                    // The loop runs on a pool thread, and Invoke applies each
                                    // opacity change on the UI thread.
                                    Task.Run(() =>
                                    {
                                        for (int i = 0; i < 3; i++) // parpadeo más visible (3 ciclos)
                                        {
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                            System.Threading.Thread.Sleep(100); // esperar 100 ms
                                            formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1));
                                            System.Threading.Thread.Sleep(100); // esperar 100 ms
                                        }
                                    });
                                }
                                else
                                    MostrarSeleccionZona(null, txtDefectos, mapaDefectos);

                                // Limpiar el campo de texto y devolver el foco
                                txtDefectos.Clear();
                                txtDefectos.Focus();
                                return; // Salimos para evitar continuar el registro normal
                            }

                            // Si no es "Daño" entonces seguimos el flujo normal
                            txtDefectos.Text = defecto;
                            // Moves the caret to the end of the defect name; Next then records the
                            // text and clears it.
                            txtDefectos.SelectionStart = txtDefectos.Text.Length;
                            Next();

                            puedeRegistrarOK = false;
                            timerOK.Start();
                        }
                    }
                    else
                    {
                        MostrarMensajeTemporal("No existe un defecto con ese número.");
                    }
                }
                else
                {
                    MostrarMensajeTemporal("Por favor, introduce un número válido.");
                }
                // Reached for every Enter outside the Daño path. The key is swallowed and the box
                // emptied whether the code was valid, unknown or locked out.
                e.Handled = true;  // Evita que el TextBox registre la tecla
                e.SuppressKeyPress = true;  // Evita el sonido de "beep"
                txtDefectos.Text = "";
            }
            // Space records an OK. KeyPress then rejects the space character because it is not a
            // digit, so nothing is left in the box.
            if (e.KeyCode == Keys.Space)
            {

                if (puedeRegistrarOK)
                {
                    txtDefectos.Text = "OK"; // Se registra una sola vez
                    Next();
                    puedeRegistrarOK = false; // Bloquear el evento hasta que pase el tiempo
                    timerOK.Start();
                }
            }
        }
        /// <summary>
        /// One-shot: it stops itself and lifts the lock 400 ms after a keyboard registration.
        /// </summary>
        private void TimerOK_Tick(object sender, EventArgs e)
        {
            timerOK.Stop();
            puedeRegistrarOK = true; // Se vuelve a permitir el evento
            Console.WriteLine("Timer ejecutado.");
        }
        /// <summary>
        /// Walks the control tree as it exists at the time of the call. Each call adds another
        /// subscription, so after n starts a single click runs MenuOperadorQA_Click n times.
        /// </summary>
        private void SetGlobalClickFocus(Control control)
        {
            control.Click += MenuOperadorQA_Click;

            foreach (Control child in control.Controls)
            {
                SetGlobalClickFocus(child);
            }
        }

        /// <summary>
        /// Auto-registers as soon as two characters form a number. "0" then "7" gives "07", which
        /// parses to 7 and records code 7. Codes 10 and up need no Enter.
        /// </summary>
        private void txtDefectos_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Permitir solo números y tecla Backspace (para borrar)
            if (!char.IsDigit(e.KeyChar) && e.KeyChar != (char)Keys.Back)
            {
                // Marks a non-digit as rejected, but the check below still runs on it. "1" plus
                // "a" gives "1a", which fails to parse, so nothing more happens.
                e.Handled = true; // Bloquea caracteres no válidos (letras, símbolos, etc.)
            }

            // Construir el texto que quedaría después de press key antes de modificar el textbox
            string textoFinal = txtDefectos.Text + e.KeyChar.ToString();

            // Verificar si el texto es una cadena, si tiene longitud 2, y si el número está en el diccionario
            if (textoFinal.Length == 2 && int.TryParse(textoFinal, out int codigo))
            {
                // An unknown two-digit code shows a toast and empties the box. A known code while
                // the lock is on only swallows the second digit, so the first digit stays.
                if (mapaDefectos.ContainsKey(codigo))
                {
                    if (puedeRegistrarOK)
                    {
                        string defecto = mapaDefectos.ContainsKey(codigo) ? mapaDefectos[codigo] : "";

                        if (esModelo && defecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                        {
                            // Mostrar zona de daño si corresponde
                            if (formZona != null)
                            {
                                // Same three-cycle flash as the Enter path, here with Task.Delay
                                // between the Invoke calls.
                                _ = Task.Run(async () =>
                                {
                                    for (int i = 0; i < 3; i++)
                                    {
                                        formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                        await Task.Delay(100);
                                        formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1));
                                        await Task.Delay(100);
                                    }
                                });
                            }
                            else
                                MostrarSeleccionZona(null, txtDefectos, mapaDefectos);
                            txtDefectos.Clear();
                            txtDefectos.Focus();
                            return;
                        }
                        else
                        {
                            txtDefectos.Text = defecto;
                            txtDefectos.SelectionStart = txtDefectos.Text.Length;
                            Next();

                            puedeRegistrarOK = false; // Bloquear el evento hasta que pase el tiempo
                            timerOK.Start();
                        }
                    }
                }
                else
                {
                    MostrarMensajeTemporal("No existe un defecto con ese número.");
                    txtDefectos.Clear();
                }

                // Swallows the second digit. Without this it would be appended after Next had
                // already cleared the box.
                e.Handled = true; // Evita que el TextBox registre la tecla
            }
        }

        /// <summary>
        /// Runs on key-down, before the key's character is added. It only acts when the box already
        /// holds exactly two digits. Unlike the KeyDown and KeyPress handlers, it registers without
        /// checking or setting the puedeRegistrarOK lock.
        /// </summary>
        private void txtDefectos_TextChanged(object sender, EventArgs e)
        {
            // Verificar si el texto es una cadena, si tiene longitud 2, y si el número está en el diccionario
            if (txtDefectos.Text.Length == 2 && int.TryParse(txtDefectos.Text, out int codigo))
            {
                if (mapaDefectos.ContainsKey(codigo))
                {
                    // Reemplazar por el equivalente y avanzar a la siguiente celda
                    string defecto = mapaDefectos.ContainsKey(codigo) ? mapaDefectos[codigo] : "";
                    if (esModelo && defecto.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                    {
                        if (formZona != null)
                        {
                            _ = Task.Run(async () =>
                            {
                                for (int i = 0; i < 3; i++)
                                {
                                    formZona.Opacity = 0.5;
                                    await Task.Delay(100);
                                    formZona.Opacity = 1;
                                    await Task.Delay(100);
                                }
                            });
                        }
                        else
                            MostrarSeleccionZona(null, txtDefectos, mapaDefectos);

                        txtDefectos.Clear();
                        txtDefectos.Focus();
                        return;
                    }
                    else
                    {
                        txtDefectos.Text = defecto;
                        txtDefectos.SelectionStart = txtDefectos.Text.Length;
                        Next();
                    }

                }
                else
                {
                    MostrarMensajeTemporal("No existe un defecto con ese número.");
                    txtDefectos.Clear();
                }

            }
        }
        private void LoadDefectos()
        {
            // Re-reads the defect catalog and rebuilds both the button grid and mapaDefectos from
            // it. Button order, code numbers and map order all follow the row order of the
            // returned table.
            DataTable dt = ConsultaModeloQA.GetDefectos();
            if (dt.Rows.Count > 0)
            {
                panelDefectos.Controls.Clear();
                panelDefectos.AutoScroll = true;
                panelDefectos.Padding = new Padding(10);

                // Dimensiones básicas del panel
                int panelWidth = panelDefectos.ClientSize.Width;
                int spacing = 15;
                int columns = 6;
                // Width is shared across six columns. With the designer's 1271-pixel panel this
                // gives (1271 − 15×5 − 10 − 10) / 6 = 1176 / 6 = 196 pixels per button.
                int buttonWidth = (panelWidth - (spacing * (columns - 1)) - panelDefectos.Padding.Left - panelDefectos.Padding.Right) / columns;
                int buttonHeight = 60;
                int marginY = 10;

                int index = 0;
                int posX, posY;

                // Only advances for rows that are kept, so codes stay contiguous. With rows A,
                // "Daño (x)", B: when esModelo is false, A=1 and B=2. When it is true, A=1, "Daño
                // (x)"=2 and B=3.
                int defectoContador = 1; // Empezar en 1 según tu requerimiento

                foreach (DataRow row in dt.Rows)
                {
                    // Crear el botón y configurar propiedades principales
                    Button btnDefecto = new Button();
                    btnDefecto.Text = $"{defectoContador}-{row["NombreDefecto"].ToString()}"; // Mostrar el número y el nombre
                    btnDefecto.Width = buttonWidth;
                    btnDefecto.Height = buttonHeight;
                    //Color de los botones
                    string[] partes = btnDefecto.Text.Split(new char[] { '-' });
                    // Retrabajo, and any name starting with Pulido, get orange; all other defects
                    // get blue. The MouseLeave handler below reapplies the same rule.
                    if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                    {
                        btnDefecto.BackColor = Color.Orange;
                    }
                    else
                        btnDefecto.BackColor = Color.FromArgb(30, 144, 255);

                    string wo;
                    if (comboBoxModelos.SelectedItem is DataRowView selectedRow)
                    {
                        wo = selectedRow["NombreModelo"].ToString();
                    }
                    else
                    {
                        wo = comboBoxModelos.SelectedItem?.ToString();
                    }
                    bool isZonaDano = partes.Length > 1 && partes[1].StartsWith("Daño (", StringComparison.OrdinalIgnoreCase) && partes[1].EndsWith(")");
                    if (esModelo == false)
                    {
                        if (isZonaDano == true)
                        {
                            // When esModelo is false, zone entries get neither a code nor a
                            // button.
                            continue;
                        }
                    }
                    mapaDefectos[defectoContador] = row["NombreDefecto"].ToString();
                    defectoContador++; // Aumentar contador



                    // Estilos y propiedades adicionales
                    btnDefecto.ForeColor = System.Drawing.Color.White;
                    btnDefecto.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
                    btnDefecto.FlatAppearance.BorderSize = 0; // Sin bordes adicionales
                    btnDefecto.Font = new System.Drawing.Font("Arial", 10, System.Drawing.FontStyle.Bold);
                    btnDefecto.Padding = new System.Windows.Forms.Padding(5);
                    btnDefecto.FlatAppearance.BorderSize = 0; // Sin borde adicional

                    // Efecto hover para los botones
                    btnDefecto.MouseEnter += (sender, e) =>
                    {
                        btnDefecto.BackColor = Color.FromArgb(70, 130, 180); // Azul oscuro al pasar el mouse
                        btnDefecto.ForeColor = Color.Yellow;
                    };
                    btnDefecto.MouseLeave += (sender, e) =>
                    {
                        // Restituir colores
                        if (partes[1] == "Retrabajo" || partes[1].StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                        {
                            btnDefecto.BackColor = Color.Orange;
                        }
                        else
                            btnDefecto.BackColor = Color.FromArgb(30, 144, 255);
                        btnDefecto.ForeColor = System.Drawing.Color.White;
                };

                    // Eventos del botón
                    string defectoc = partes[1].Trim();
                    // Evento click del botón
                    btnDefecto.Click += (sender, e) =>
                    {
                        // The plain "Daño" button opens or flashes the zone picker instead of
                        // recording. Other buttons record their name through Next with no lock.
                        // Every click path ends by returning focus to txtDefectos.
                        if (esModelo && defectoc.Equals("Daño", StringComparison.OrdinalIgnoreCase))
                        {
                            // ParpAdeo visual del WinForm de zonas
                            if (formZona != null)
                            {
                                _ = Task.Run(() =>
                                {
                                    for (int i = 0; i < 3; i++)
                                    {
                                        formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 0.5));
                                        System.Threading.Thread.Sleep(100); // Espera mínima visual
                                        formZona.Invoke((MethodInvoker)(() => formZona.Opacity = 1));
                                        System.Threading.Thread.Sleep(100);
                                    }
                                });
                            }
                            else
                                MostrarSeleccionZona(btnDefecto, txtDefectos, mapaDefectos);

                            txtDefectos.Clear();
                            txtDefectos.Focus();

                            return; // Salimos del evento
                        }

                        // Si es otro defecto normal, procedemos como antes:
                        if (partes.Length > 1)
                        {
                            txtDefectos.Text = partes[1].Trim();
                        }
                        Next();
                        txtDefectos.Focus();

                    };

                    if (esModelo && isZonaDano)
                    {
                        // Zone entries are numbered and mapped, so their codes work from the
                        // keyboard, but they only appear as buttons in the zone picker.
                        continue; //para no dibujarlo en el panelDefectos
                    }

                    // Calcular la posición (X, Y) y agregar el botón al panel
                    posX = (index % columns) * (buttonWidth + spacing);
                    posY = marginY + (index / columns) * (buttonHeight + spacing);
                    btnDefecto.Location = new Point(posX, posY);

                    panelDefectos.Controls.Add(btnDefecto);
                    index++;
                }//FIn del foreach
            }
        }
        /// <summary>
        /// Flips mostrarColorAlternativo on each 500 ms tick while parpadeosRestantes is above
        /// zero, then stops the timer and leaves the flag false.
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
        /// Rebuilds the chart from scratch from registrosTemporales on every call, and refreshes
        /// the OK, NG and percentage labels in the header.
        /// </summary>
        private void GraficarDefectos()
        {
            // Limpiar controles previos
            chart1.Series.Clear();
            chart1.ChartAreas.Clear();
            chart1.Legends.Clear();
            chart1.Titles.Clear();

            // Obtener el número de serie
            string numSerie = registrosTemporales.FirstOrDefault()?.NumSerie ?? "Desconocido";

            // Set up modern ChartArea with gradient background
            ChartArea chartArea = new ChartArea("ChartArea1")
            {
                BackColor = Color.LightGray,
                BorderColor = Color.White,
                BorderWidth = 1,
                BackGradientStyle = GradientStyle.TopBottom,
                BackSecondaryColor = Color.White,
                AxisX =
        {
            Title = "Tipos de Defectos",
            Interval = 1,
            TitleFont = new Font("Arial", 12, FontStyle.Bold),
            LabelStyle =
            {
                Font = new Font("Arial", 10, FontStyle.Regular),
                Angle = -45
            }
        },
                AxisY =
        {
            Title = "Cantidad",
            LabelStyle = { Font = new Font("Arial", 10, FontStyle.Bold) },
            MajorGrid = { LineColor = Color.LightGray, LineDashStyle = ChartDashStyle.Dash }
        }
            };
            chart1.ChartAreas.Add(chartArea);

            // Set up modern legend
            Legend legend = new Legend("Leyenda")
            {
                BackColor = Color.Transparent, // Fondo transparente
                ForeColor = Color.Black,       // Letras negras
                Title = "Defectos",
                TitleForeColor = Color.Black,
                Docking = Docking.Top,
                ItemColumnSpacing = 10
            };
            chart1.Legends.Add(legend);

            // Set up chart title with the series name
            Title chartTitle = new Title()
            {
                Text = $"Defectos registrados para la pieza: {numSerie}",
                Font = new Font("Arial", 14, FontStyle.Bold),
                ForeColor = Color.Black,
                Docking = Docking.Top,
                Alignment = ContentAlignment.MiddleCenter
            };
            chart1.Titles.Add(chartTitle);

            // Diccionario para contar los defectos
            Dictionary<string, int> defectoContador = new Dictionary<string, int>();
            int okCount = 0;       // Contador para 'OK'
            int retrabajoCount = 0; // Contador para 'Retrabajo' 
            int totalDefectos = 0; // Contador para 'NG'

            foreach (Registro registro in registrosTemporales)
            {
                string defecto = registro.Defecto;

                // Omitir registros vacíos
                if (string.IsNullOrWhiteSpace(defecto))
                    continue;

                // "OK" is matched ignoring case. Every other non-blank entry is counted once by
                // name and once in totalDefectos, so Retrabajo and Pulido entries also count as
                // NG.
                if (defecto.Equals("OK", StringComparison.OrdinalIgnoreCase))
                {
                    okCount++;
                }
                else
                {
                    if (defectoContador.ContainsKey(defecto))
                    {
                        defectoContador[defecto]++;
                    }
                    else
                    {
                        defectoContador[defecto] = 1;
                    }
                    totalDefectos++;
                }
            }

            // Create series for bar chart
            Series series = new Series("Defectos")
            {
                ChartType = SeriesChartType.Column,
                IsValueShownAsLabel = true,
                Font = new Font("Arial", 10, FontStyle.Bold),
                LabelForeColor = Color.Black, // Etiquetas negras
                BorderWidth = 3,
                BorderColor = Color.White,
                ShadowOffset = 4
            };

            // Agregar defectos al gráfico
            int re = 0;
            foreach (var item in defectoContador)
            {
                // Retrabajo and every name starting with Pulido are pooled into one orange bar.
                // For example, one Retrabajo and two "Pulido fino" entries give a single Retrabajo
                // bar of 3. Other defects each get a red bar, in first-seen order.
                if (item.Key.Equals("Retrabajo", StringComparison.OrdinalIgnoreCase) || item.Key.StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                {
                    re += item.Value; // Sumar el valor de "Retrabajo" o "Pulido" a la variable re
                }
                else
                {
                    int pointIndex = series.Points.AddXY(item.Key, item.Value);
                    series.Points[pointIndex].Color = Color.Red; // Default color for defects
                    series.Points[pointIndex].LabelForeColor = Color.Black; // Etiquetas negras
                    series.Points[pointIndex].Font = new Font("Arial", 10, FontStyle.Regular);
                }
            }

            // Agregar la barra retrabajo al gráfico con el valor acumulado
            if (re > 0) // Solo agregar si se acumularon valores
            {
                int pointIndex = series.Points.AddXY("Retrabajo", re);
                series.Points[pointIndex].Color = Color.Orange; // Color específico para retrabajo o pulido
                series.Points[pointIndex].LabelForeColor = Color.Black;
                series.Points[pointIndex].Font = new Font("Arial", 10, FontStyle.Bold);
            }

            // Add 'OK' column in green
            int okIndex = series.Points.AddXY("OK", okCount);
            series.Points[okIndex].Color = Color.Green;
            series.Points[okIndex].LabelForeColor = Color.Black; // Etiquetas negras
            series.Points[okIndex].Font = new Font("Arial", 12, FontStyle.Bold);
            chart1.Series.Add(series);


            double Eficiencia;
            if (okCount != 0)
            {
                // Share of OK among all counted entries. 8 OK and 2 NG give 80.00%, shown in
                // chartreuse; 7 OK and 3 NG give 70.00%, shown in red.
                Eficiencia = ((double)okCount / (okCount + totalDefectos)) * 100;
                if(Eficiencia >= 80)
                {
                    label14.ForeColor = Color.Chartreuse;
                }
                else
                {
                    label14.ForeColor = Color.FromArgb(255, 0, 0);
                }
                label14.Text = Eficiencia.ToString("F2") + "%";
            }
            else
            {
                // With no OK entries the label shows 0.00%, and its color is left as it was.
                Eficiencia = 0.00;

                label14.Text = Eficiencia.ToString("F2") + "%";
            }
            label14.Invalidate(); // Forzar repintado con nuevo color

            // Actualizar Labels de OK y NG
            label11.Text = $"{okCount}"; // Total de registros OK
            label12.Text = $"{totalDefectos}"; // Total de registros con defectos (NG)
            // These settings are applied after the area is built; they turn off the dashed Y grid
            // defined in its initializer.
            chart1.ChartAreas[0].AxisX.LabelStyle.Angle = -45; // Etiquetas rotadas
            chart1.ChartAreas[0].AxisX.IsMarginVisible = false; // Quitar margen
            chart1.ChartAreas[0].AxisY.MajorGrid.Enabled = false; // Quitar líneas de tope
            chart1.ChartAreas[0].AxisX.MajorGrid.Enabled = false;  // Quitar líneas de tope
        }

        private void GuardarRegistrosEnBaseDeDatos()
        {
            try
            {
                // Reiniciar variables
                celdaActual = 0;
                celdaParpadeante = -1;
                //Obtener listado defectos
                DataTable dtDefectos = ConsultaModeloQA.GetDefectos();
                // Diccionario para contar la frecuencia de cada defecto
                var defectoCount = new Dictionary<string, int>();
                foreach (DataRow row in dtDefectos.Rows)
                {
                    string defecto = row["NombreDefecto"].ToString();
                    defectoCount[defecto] = 0;
                }

                // Crear un StringBuilder para construir el mensaje
                StringBuilder mensaje = new StringBuilder();
                mensaje.AppendLine("Totales de defectos:");

                // Contar cada defecto en la lista
                foreach (var registro in registrosTemporales)
                {
                    // Any entry other than exactly "OK" is NG. A name not found in the catalog
                    // still raises Program.ngtotal but adds to no per-defect count.
                    if (registro.Defecto != "OK")
                    {                        
                        if (defectoCount.ContainsKey(registro.Defecto))
                            defectoCount[registro.Defecto]++;
                        Program.ngtotal++;
                    }
                    else
                    {
                        Program.oktotal++;
                    }
                }
                int total = Program.ngtotal + Program.oktotal;

                // These locals shadow the static hora field, so saving leaves the static values
                // untouched.
                string hora = DateTime.Now.ToString("HH:mm:ss");
                string dia = DateTime.Now.ToString("yyyy-MM-dd");
                // Insertar en la base de datos
                Registro registro1 = registrosTemporales.FirstOrDefault();

                if (registro1 != null)
                {

                    int registrosOk = Program.oktotal > 0 ? Program.oktotal : 0;
                    //Agregar nuevo registro QA
                    string modeloseleccionado = comboBoxModelos.Text;
                    // The combo text is empty when the model was typed instead of picked. The
                    // "Descripcion (numpart)" string is then rebuilt from the catalog. If the
                    // typed numpart is not in the catalog, the description part is empty, giving "
                    // (typed)".
                    if (string.IsNullOrWhiteSpace(modeloseleccionado))
                    {
                        // Modelo tecleado sin elegirlo en la lista: se arma "Descripcion (numpart)" como en la lista.
                        DataRow filaModelo = modelos?.Select().FirstOrDefault(r => string.Equals(r["numpart"].ToString(), txtModelo.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                        modeloseleccionado = (filaModelo != null ? filaModelo["Descripcion"].ToString() : "") + " (" + txtModelo.Text.Trim() + ")";
                    }
                    string descripcion = "";
                    string wo = "";

                    // Buscar paréntesis
                    int startIndex = modeloseleccionado.LastIndexOf('(');  // Capturar último par de paréntesis si es necesario
                    int endIndex = modeloseleccionado.LastIndexOf(')');

                    // Splits at the last "(" and ")". "Tapa (X-10)" yields wo "X-10" and
                    // descripcion "Tapa". Text without a closing pair keeps the whole string as
                    // the description and uses "DESCONOCIDO" as wo.
                    if (startIndex >= 0 && endIndex > startIndex)
                    {
                        wo = modeloseleccionado.Substring(startIndex + 1, endIndex - startIndex - 1).Trim();
                        descripcion = modeloseleccionado.Substring(0, startIndex).Trim();
                    }
                    else
                    {
                        // No se encontró número → marcar como desconocido
                        descripcion = modeloseleccionado;
                        wo = "DESCONOCIDO";
                    }

                    // Sends model, date, time, operator number, OK total and per-defect counts in
                    // one call. Only a true result clears the session; on failure everything stays
                    // so Guardar can be pressed again.
                    bool success = ConsultaReporteQA.Alta(wo, descripcion, dia, hora, Program.nomina, Program.oktotal, defectoCount);

                    if (success == true)
                    {
                        // Mostrar mensaje con la información recopilada
                        mensaje.AppendLine(string.Format("Datos registrados para {0}.\n TOTAL OK: {1} TOTAL NG: {2}", registro1.NumSerie, Program.oktotal, Program.ngtotal));                       
                        panelDefectos.Visible = false;
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }

                        comboBoxModelos.SelectedIndex = -1;
                        comboBoxModelos.Enabled = true;                      
                        btnsi.Visible = false;
                        btnIniciar.Enabled = true;
                        chart1.Series.Clear();
                        // Also removes the chart area and legend; the next GraficarDefectos call
                        // recreates them.
                        LimpiarChart();
                        listHistorial.Items.Clear();
                        txtDefectos.Visible = false;//Visibilidad de los botonos de SI NO OK y 
                        label2.Visible = false;
                        label5.Visible = false;
                        label6.Visible = false;
                        label7.Visible = false;
                        label8.Visible = false;
                        label9.Visible = false;
                        label10.Text = "|Total OK:           |Total NG:";
                        label11.Text = "0";//limpiar labels OK y NS
                        label12.Text = "0";
                        label14.Text = "0.00%";
                        btnsi.Visible = false;
                        registrosTemporales.Clear();
                        txtModelo.Text = "";
                        txtModelo.Enabled = true;
                        con = 0;
                        pictureBoxModelo.Image = null;
                        pictureBoxModelo.Visible = false;
                        lblContador.Text = "Contador: " + con.ToString();
                        btnEditar.Enabled = true;

                    }
                    else
                        mensaje.AppendLine(string.Format("Error al registrar datos QA."));
                }
                // Shown on both success and failure. On success it holds the summary line with the
                // OK and NG totals.
                MostrarMensajeTemporal(mensaje.ToString() + "Conteo de Defectos");

            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                MessageBox.Show("Hubo un problema con la BD:\n" + ex.Message, "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {

                MessageBox.Show("Error inesperado:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit, including exceptions, so the global totals start from zero
                // for the next save.
                Program.ngtotal = 0;
                Program.oktotal = 0;
            }
        }

        private void LimpiarChart()
        {
            // Limpiar todas las series del gráfico
            chart1.Series.Clear();

            // Si deseas limpiar también las áreas del gráfico (por ejemplo, para reiniciar los ejes), puedes limpiar las áreas del gráfico:
            chart1.ChartAreas.Clear();

            // Si deseas limpiar la leyenda, puedes hacerlo de la siguiente manera:
            chart1.Legends.Clear();

            // Si deseas limpiar las anotaciones (por ejemplo, si usas textos o marcos personalizados), puedes hacerlo de la siguiente forma:
            chart1.Annotations.Clear();

            // Si tienes algún título en el gráfico, puedes eliminarlo también:
            chart1.Titles.Clear();
        }
        /// <summary>
        /// Every status and error message on this screen goes through this one toast call.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto)
        {
            BelreVex.Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, 2);
        }
        /// <summary>
        /// Only user-initiated closes are handled. While a session runs, closing needs the
        /// supervisor prompt, and an answer other than "SI" cancels the close. Unsaved
        /// registrations are not saved on any path here.
        /// </summary>
        private void MenuOperadorQA_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detecta si el usuario presiona la X
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (btnIniciar.Enabled == false)
                {
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    ModeloCambio modelocambio = new ModeloCambio("Numero de Nomina de Supervisor para cerrar", 0);
                    modelocambio.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        pictureBoxModelo.Image = null;

                        hora = "";
                        id = "";
                        fecha = "";
                        Program.nombre = "";
                        Program.modelo = "";
                        Program.nomina = "";
                        Program.snp = 0;
                        Program.cambio = "";
                        if (formZona != null)
                        {
                            formZona.Close();
                            formZona = null;
                        }
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        // Re-enabling btnIniciar makes the next check true as well, so an approved
                        // close also runs the idle-state cleanup below.
                        btnIniciar.Enabled = true;                   
                    }
                    else
                    {
                        e.Cancel = true;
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
                    Program.snp = 0;
                    pictureBoxModelo.Image = null;
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    btnIniciar.Enabled = true;
                }

            }


        }
               
        /// <summary>
        /// The Cerrar button goes through the same prompt-and-clear logic as ResetearPrograma
        /// before closing.
        /// </summary>
        private void btnCancelar_Click(object sender, EventArgs e)
        {
            ResetearPrograma();
        }

        private void MenuOperador_Load(object sender, EventArgs e)
        {
            // Asignar el valor de "con" al label
            lblContador.Text = "Contador: " + con.ToString();
             // Posicionar el foco en el TextBox del modelo
            txtModelo.Focus();

            // Seleccionar el contenido del modelo si ya tiene algún valor
            txtModelo.Select();

            // timer1 has no Tick handler attached in this class or its designer code.
            timer1.Start();
        }

        /// <summary>
        /// Starts a session: locks the model inputs and shows the defect entry controls, the grid,
        /// the OK image and the hint labels. It then resets the header counters and routes clicks
        /// back to txtDefectos.
        /// </summary>
        private void btnIniciar_Click(object sender, EventArgs e)
        {
            if(txtModelo.Text != "" && txtModelo.Text != "Ingrese el modelo...")
            {
                if (formZona != null)
                {
                    formZona.Close();
                    formZona = null;
                }
                // Keeps only the text before the first '¡'. "X-10¡abc" becomes "X-10"; text
                // without '¡' is kept whole.
                string[] myRow1 = txtModelo.Text.Split(new char[] { '¡' });
                txtModelo.Text = myRow1[0];
                Program.modelo = myRow1[0];
                pictureBoxModelo.Visible = true;
                btnIniciar.Enabled = false;
                txtModelo.Enabled = false; //Bloquear el TEXTBOX
                comboBoxModelos.Enabled = false;
                txtDefectos.Enabled = true;
                txtDefectos.Visible = true;
                btnsi.Visible = true;
                label5.Visible = true;
                label6.Visible = true;
                panelDefectos.Visible = true;
                // Searches the whole control tree by Name. If no Button with that name exists,
                // nothing is shown.
                var button = this.Controls.Find("rewokr", true).FirstOrDefault() as Button; //Buscar el boton RETRABAJO y hacerlo visitble
                if (button != null)
                {
                    button.Visible = true;
                }
                label2.Visible = true; //Mostrar labels
                label7.Visible = true;
                label8.Visible = true;
                label9.Visible = true;
                label11.Text = "0";//limpiar labels OK y NS
                label12.Text = "0";
                label14.Text = "0.00%";

                con = 0;


                txtDefectos.Focus();
                btnEditar.Enabled = false;

                SetGlobalClickFocus(this);

            }
            else
                MostrarMensajeTemporal("Introduzca un modelo para iniciar");
        }

            /// <summary>
            /// One-shot 90-second timer (interval set in the designer) that clears picModelo's
            /// image.
            /// </summary>
            private void timerFoto_Tick(object sender, EventArgs e)
        {
            picModelo.Image = null;

            timerFoto.Stop();
        }

        /// <summary>
        /// Stops both timers before the modal Alerta2 so no further ticks queue up while it is
        /// open. Polling resumes only when the dialog leaves Program.alerta equal to "SI", which is
        /// then cleared.
        /// </summary>
        private void timerCodigo_Tick(object sender, EventArgs e)
        {
            timerCodigo.Stop();
            timerFoto.Stop();
            Alerta2 alerta2 = new Alerta2();
            alerta2.ShowDialog();
            if (Program.alerta == "SI")
            {
                Program.alerta = "";
                fecha = ""; //limpiar fecha
                hora = ""; //limpiar hora
                timerCodigo.Start();
            }
        }

        private void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                }
            }
            catch (Exception)
            {
                MostrarMensajeTemporal("El modelo no existe");
                txtModelo.Text = "";
                txtModelo.Focus();
                txtModelo.Select();
            }
        }

 
        /// <summary>
        /// Restarts the session after the supervisor prompt and discards registrosTemporales
        /// without saving. The placeholder text counts as non-empty, so the prompt appears then
        /// too. Unlike the close paths, Program.nomina and Program.nombre are kept.
        /// </summary>
        private void btnIngeniero_Click(object sender, EventArgs e)
        {
             if (txtModelo.Text != "")
            {
                ModeloCambio modelocambio = new ModeloCambio("Numero de Nomina de supervisor para reiniciar", 0);
                modelocambio.ShowDialog();
                if (Program.cambio == "SI")
                {
                    // Reiniciar variables
                    celdaActual = 0;
                    celdaParpadeante = -1;
                    timerCodigo.Stop();
                    timerFoto.Stop();

                    hora = "";
                    id = "";
                    fecha = "";
                    con = 0;
                    picModelo.Visible = false;
                    lblContador.Text = "Contador: " + con.ToString(); ;
                    Program.modelo = "";

                    Program.snp = 0;
                    // Resets the prompt result so that a later check does not see this "SI".
                    Program.cambio = "";

                    label11.Text = "0";//limpiar labels OK y NS
                    label12.Text = "0";
                    label14.Text = "0.00%";

                    comboBoxModelos.SelectedIndex = -1;
                    comboBoxModelos.Enabled = true;

                    //Limpiar controles
                    panelDefectos.Visible = false;
                    if (formZona != null)
                    {
                        formZona.Close();
                        formZona = null;
                    }
                    pictureBoxModelo.Visible = false;
                    pictureBoxModelo.Image = null;
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    listHistorial.Items.Clear();
                    txtDefectos.Visible = false;
                    label2.Visible = false;
                    label5.Visible = false;                    
                    label6.Visible = false;
                    label7.Visible = false;
                    label8.Visible = false;
                    label9.Visible = false;
                    btnsi.Visible = false;
                    //Limpiar Grafica
                    LimpiarChart();
                    btnIniciar.Enabled = true;
                    txtModelo.Enabled = true;
                    btnEditar.Enabled = true;
                    txtModelo.Text = "";
                    txtModelo.Focus();
                    txtModelo.Select();

                    //Limpiar los temporales
                    registrosTemporales.Clear();
                }
            }                            
        }

        /// <summary>
        /// Saving an empty session does nothing and shows no message.
        /// </summary>
        private void btnAgregar_Click(object sender, EventArgs e)
        {
            if (registrosTemporales.Count != 0)
            {
                GuardarRegistrosEnBaseDeDatos();
            }
        }

        /// <summary>
        /// With a session running, closing requires the supervisor prompt; any answer other than
        /// "SI" leaves the form open. With no session, the shared Program fields are cleared and
        /// the form closes without a prompt. In both cases the Process.Close calls only release
        /// this program's Process objects.
        /// </summary>
        private void ResetearPrograma()
        {
            try
            {
                if (btnIniciar.Enabled == false)
                {
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    ModeloCambio modelocambio = new ModeloCambio("Numero de Nomina de supervisor para cerrar", 0);
                    modelocambio.ShowDialog();
                    if (Program.cambio == "SI")
                    {
                        pictureBoxModelo.Image = null;
                        hora = "";
                        id = "";
                        fecha = "";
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
                        label11.Text = "0";//limpiar labels OK y NS
                        label12.Text = "0";
                        label14.Text = "0.00%";
                        timerCodigo.Stop();
                        timerFoto.Stop();
                        btnIniciar.Enabled = true;
                        System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                        foreach (System.Diagnostics.Process process in processes)
                        {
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
                    label11.Text = "0";//limpiar labels OK y NS
                    label12.Text = "0";
                    label14.Text = "0.00%";
                    timerCodigo.Stop();
                    timerFoto.Stop();
                    pictureBoxModelo.Visible = false;
                    pictureBoxModelo.Image = null;
                    btnIniciar.Enabled = true;
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                    foreach (System.Diagnostics.Process process in processes)
                    {
                        process.Close();
                    }
                    this.Close();
                }
            }
            catch (SqlException ex)
            {
                MessageBox.Show("Hubo un problema al conectar con la base de datos para la nomina. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + ex.Message, "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            catch (Exception ex)
            {

                MessageBox.Show("Ocurrió un error inesperado:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            
        }

        private void txtModelo_TextChanged(object sender, EventArgs e)
        {

        }

        private void txtCodigoWO_TextChanged(object sender, EventArgs e)
        {
        }

        private void label3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// This is the handler the designer attaches, and it is empty; the working selection logic
        /// is comboBoxModelos_SelectedIndexChanged, attached in the constructor.
        /// </summary>
        private void comboBoxModelos_SelectedIndexChanged_1(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Records the text of txtDefectos as one registration. An empty box only restores focus.
        /// </summary>
        private void Next()
        {
            if (txtDefectos.Text != "")
            {

                fecha = DateTime.Now.ToString("yyyy-MM-dd");
                // The time is kept to the minute, so entries made in the same minute share the
                // same hora.
                hora = DateTime.Now.ToString("HH:mm");
                con++;

                // NumSerie stores the combo's display text, which is empty when the model was
                // typed instead of picked.
                registrosTemporales.Add(new Registro { Id = con, NumSerie = comboBoxModelos.Text, Fecha = fecha, Hora = hora, Defecto = txtDefectos.Text });

                // Agregar el registro al ListBox
                int consecutivo = con;
                // Line format "Id / Defecto / model / fecha / hora", for example "3 / OK / Tapa
                // (X-10) / …". btnEliminar_Click reads the Id back by splitting on " / ".
                listHistorial.Items.Add($"{consecutivo.ToString()} / {txtDefectos.Text} / {comboBoxModelos.Text} / {fecha} / {hora}");
                int historialCount = listHistorial.Items.Count;
                int lastHistorialIndex = historialCount - 1; // Guardar la posición antes de modificar la lista
                // Selecting the newest line scrolls it into view. Focus moves to the list only for
                // a moment; the last line of Next puts it back in txtDefectos.
                listHistorial.SelectedIndex = listHistorial.Items.Count - 1;
                listHistorial.Focus();
                numserie = "";
                consecutivo = 0;
                fecha = "";
                hora = "";
                // Actualizar el contador
                lblContador.Text = "Contador: " + con.ToString();
                lastRegisterTime = DateTime.Now;
                txtDefectos.Text = "";
                // Every registration redraws the chart and the header totals from the full list.
                GraficarDefectos(); // Graficar defectos cada vez que se agrega un nuevo registro
                txtDefectos.Clear(); // Limpiar el campo de texto
            }
            txtDefectos.Focus();
        }

        /// <summary>
        /// Records an OK from a click. Unlike the Space key, it ignores the 400 ms lock.
        /// </summary>
        private void btnsi_Click(object sender, EventArgs e)
        {
            txtDefectos.Text = "OK";
            Next();
            txtDefectos.Focus();
        }

        private void btngraficar_Click(object sender, EventArgs e)
        {
        }

        private void listHistorial_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Opens the OperadorRes dialog modally; the designer keeps this button hidden.
        /// </summary>
        private void btnRep_Click(object sender, EventArgs e)
        {
            OperadorRes operadorRes = new OperadorRes();
            operadorRes.ShowDialog();
            txtDefectos.Focus();
        }

        /// <summary>
        /// Deletes the selected history line after the ModeloCambio prompt answers "SI". The
        /// remaining records are renumbered 1..n in list order. For example, deleting Id 2 from
        /// 1,2,3,4 turns 3 and 4 into 2 and 3 and sets con to 3, so the next entry gets 4.
        /// </summary>
        private void btnEliminar_Click(object sender, EventArgs e)
        {
            // Verificar si hay algún ítem seleccionado
            if (listHistorial.SelectedIndex >= 0)
            {

                    ModeloCambio modelocambio = new ModeloCambio("Numero de Nomina para Eliminar", 0);
                    modelocambio.ShowDialog();
                if (Program.cambio == "SI")
                    {
                        // Clears the prompt result right away so later prompts start clean.
                        Program.cambio = "";
                  

                        // Obtener el índice del elemento seleccionado
                        int selectedIndex = listHistorial.SelectedIndex;

                        // Obtener el texto completo del elemento seleccionado
                        string selectedItem = listHistorial.SelectedItem.ToString();

                        // Separar la cadena por el delimitador " / "
                        string[] items = selectedItem.Split(new string[] { " / " }, StringSplitOptions.None);

                        // Obtener el ID del registro seleccionado (el 1er valor de la cadena)
                        int idToDelete = int.Parse(items[0]);

                        // Buscar el registro en registrosTemporales que tenga el mismo Id
                        var registroEliminar = registrosTemporales.FirstOrDefault(r => r.Id == idToDelete);
                        if (registroEliminar != null)
                        {
                            registrosTemporales.Remove(registroEliminar);  // Eliminar el registro
                        }

                        // Eliminarlo visualmente de listHistorial
                        listHistorial.Items.RemoveAt(selectedIndex);

                        // Reordenar los Ids en registrosTemporales y reiniciar el contador `con`
                        int newId = 1;  // Reiniciar el contador desde 1
                        foreach (var registro in registrosTemporales)
                        {
                            registro.Id = newId++;  // Reasignar nuevo Id secuencial
                        }

                        con = newId - 1;  // Actualizar 'con' con la cantidad de elementos en la lista

                        // Actualizar la selección en la lista
                        if (listHistorial.Items.Count > 0)
                        {
                            if (selectedIndex == listHistorial.Items.Count)
                            {
                                listHistorial.SelectedIndex = selectedIndex - 1;
                            }
                            else
                            {
                                listHistorial.SelectedIndex = selectedIndex;
                            }
                        }
                        else
                        {
                            listHistorial.SelectedIndex = -1;
                        }
                    // Limpiar y reconstruir la lista en listHistorial con los nuevos Ids
                    listHistorial.Items.Clear();
                    foreach (var registro in registrosTemporales)
                    {
                        listHistorial.Items.Add($"{registro.Id} / {registro.Defecto} / {registro.NumSerie} / {registro.Fecha} / {registro.Hora}");
                    }
                    listHistorial.Focus();
                    txtDefectos.Focus();
                }
            }
            else
            {
                MostrarMensajeTemporal("No hay ningún elemento seleccionado para eliminar.");
            }
            // Refreshes the counter on every path, including when nothing was deleted.
            lblContador.Text = "Contador: " + con.ToString();
        }


        /// <summary>
        /// Opens the Resumen dialog only when no session is running, which is when btnIniciar is
        /// enabled.
        /// </summary>
        private void btnEditar_Click(object sender, EventArgs e)
        {
            if (btnIniciar.Enabled == true)
            {
                Resumen formResumen = new Resumen();
                formResumen.ShowDialog();
            }
            txtDefectos.Focus();
        }

        /// <summary>
        /// Opens the Turnos dialog modally, then returns focus to defect entry.
        /// </summary>
        private void btnTurnos_Click(object sender, EventArgs e)
        {
            Turnos turnos = new Turnos();
            turnos.ShowDialog();
            txtDefectos.Focus();
        }
    }
}
