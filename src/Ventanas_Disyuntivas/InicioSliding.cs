/*
 * Records which material, line and lot is in use by inserting rows into the local SQLite table
 * SlidingTraza, and shows the rows of the current 07:00-to-07:00 window in a grid. On Load the
 * form positions and styles its controls and fills the line combo with fixed entries. It fills the
 * material combo from the local BomOffline table, keyed by Program.modelo and then
 * Program.clientem, sets up placeholder handling, and loads the history. Accept validates the
 * inputs, inserts a row stamped with the current date and time, raises RegistroGuardado, reloads
 * the history and resets the inputs. Validation and error messages go out through MensajeAlMenu
 * rather than message boxes.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex.Ventanas_Disyuntivas
{
    public partial class InicioSliding : Form
    {
        /// <summary>
        /// Holds the combined "component - description" text of the last accepted material. It is
        /// assigned before the insert runs, so it keeps that value even when the insert then fails.
        /// </summary>
        public string OpcionSeleccionada { get; private set; } = "";
        /// <summary>
        /// Raised with the material text only after the insert has completed without an exception,
        /// and before the history is reloaded.
        /// </summary>
        public event Action<string> RegistroGuardado;
        /// <summary>
        /// Every raise is null-conditional, so with no subscriber the validation and error messages
        /// are silently dropped.
        /// </summary>
        public event Action<string> MensajeAlMenu;

        public InicioSliding()
        {
            InitializeComponent();
            // Setup runs on Load rather than in the constructor, so positioning uses the form size
            // that the resources have already applied.
            Load += InicioSliding_Load;
        }

        // ============================================================
        //              CARGA INICIAL
        // ============================================================
        private void InicioSliding_Load(object sender, EventArgs e)
        {
            // Centering reads the controls' current widths and heights, and each one is stacked
            // below the previous control's Bottom.
            CentrarControles();
            EstilizarCombos();

            // ------------------ CARGAR COMBO LINEA ------------------
            comboLinea.Items.Clear();
            // Index 0 is a prompt entry, and accept rejects SelectedIndex <= 0, so leaving this
            // entry selected counts as no line chosen.
            comboLinea.Items.Add("Seleccione línea...");
            comboLinea.Items.Add("Línea 1");
            comboLinea.Items.Add("Línea 2");
            comboLinea.SelectedIndex = 0;
            comboLinea.ForeColor = Color.Silver;
            // --------------------------------------------------------

            string modeloActual = Program.modelo ?? "";
            // A null model becomes an empty string, so the query parameter is never null.
            CargarOpcionesDesdeSAP(modeloActual);

            // When the editable material combo is left blank, the prompt text comes back in gray,
            // and accept treats a gray combo as unselected.
            comboOpciones.LostFocus += (s, ev) =>
            {
                if (string.IsNullOrWhiteSpace(comboOpciones.Text))
                {
                    comboOpciones.Text = "Seleccione el MATERIAL a usar";
                    comboOpciones.ForeColor = Color.Gray;
                }
            };

            // Only picking a real material (index > 0) turns the text black; choosing the prompt
            // entry again leaves the color as it was.
            comboOpciones.SelectedIndexChanged += (s, ev) =>
            {
                if (comboOpciones.SelectedIndex > 0)
                    comboOpciones.ForeColor = Color.Black;
            };

            // The gray color, not the text, is what marks the placeholder. GotFocus clears the box
            // only while it is gray, so text the user typed is never wiped, and accept rejects a
            // gray box.
            loteTextBox.Text = "Ingrese el LOTE";
            loteTextBox.ForeColor = Color.Gray;

            loteTextBox.GotFocus += (s, ev) =>
            {
                if (loteTextBox.ForeColor == Color.Gray)
                {
                    loteTextBox.Text = "";
                    loteTextBox.ForeColor = Color.Black;
                }
            };

            loteTextBox.LostFocus += (s, ev) =>
            {
                if (string.IsNullOrWhiteSpace(loteTextBox.Text))
                {
                    loteTextBox.Text = "Ingrese el LOTE";
                    loteTextBox.ForeColor = Color.Gray;
                }
            };
            // The history grid is filled from the local SQLite copy of SlidingTraza.
            CargarHistorial24hlocal();
        }

        // ============================================================
        //               ESTILO: SOLO GUIÑES + TEXTO GRANDE
        // ============================================================
        private void EstilizarCombos()
        {
            // A single Font instance is shared by both combos.
            Font f = new Font("Segoe UI", 18, FontStyle.Bold);

            comboOpciones.Font = f;
            comboLinea.Font = f;

            // >>>> GUIÑES GRANDES <<<<<
            comboOpciones.ItemHeight = 40;   // altura real del item (dropdown)
            comboLinea.ItemHeight = 40;

            // Drop-down list heights in pixels: 300 for materials, 200 for lines.
            comboOpciones.DropDownHeight = 300;
            comboLinea.DropDownHeight = 200;

            // Replaces the designer's DropDownList so the material text can be typed. Accept still
            // needs an entry picked from the list, because typed text with SelectedIndex -1 fails
            // its check. The line combo stays pick-only.
            comboOpciones.DropDownStyle = ComboBoxStyle.DropDown;
            comboLinea.DropDownStyle = ComboBoxStyle.DropDownList;
        }

        // ============================================================
        //              CENTRAR CONTROLES
        // ============================================================
        private void CentrarControles()
        {
            // All three input controls share the left edge computed from the material combo's
            // width. For example, a 1024-wide form with a 600-wide combo gives Left = 212.
            int cxMain = (this.Width - comboOpciones.Width) / 2;

            comboOpciones.Left = cxMain;
            // The stack starts 160 px above the vertical middle. Each next control sits 20 px
            // below the previous Bottom, and the button sits 25 px below the lot box.
            comboOpciones.Top = (this.Height / 2) - 160;

            comboLinea.Left = cxMain;
            comboLinea.Top = comboOpciones.Bottom + 20;

            loteTextBox.Left = cxMain;
            loteTextBox.Top = comboLinea.Bottom + 20;

            btnAceptar8.Left = (this.Width - btnAceptar8.Width) / 2;
            btnAceptar8.Top = loteTextBox.Bottom + 25;
        }

        // =====================================================================
        //     CARGAR OPCIONES DESDE SAP → SI NO EXISTE → LOCAL → (NUEVO)
        // =====================================================================
        private void CargarOpcionesDesdeSAP(string parent)
        {
            Console.WriteLine("========== CARGAR OPCIONES (SAP → LOCAL) ==========");
            Console.WriteLine("Parent enviado: [" + parent + "]");
            Console.WriteLine("================================================");

            // Because data starts null, the branch below always runs and the rows come from the
            // local BomOffline table.
            DataTable data = null;

            // ===========================================================
            //   SI SAP NO TIENE → USAR BOM LOCAL
            // ===========================================================
            if (data == null || data.Rows.Count == 0)
            {
                Console.WriteLine("❌ SAP no devolvió datos. Intentando cargar BOM local con parent...");

                data = new DataTable();   // vaciar por seguridad

                string sql = @"
        SELECT Component1, Description1
        FROM BomOffline
        WHERE Parent = @parent
        ORDER BY Component1 ASC;
    ";

                // One connection serves both lookups, and it is disposed when the using block
                // ends.
                using (var cn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                {
                    cn.Open();

                    // 👉 1) Intentar cargar con el parent normal
                    using (var cmd = new SQLiteCommand(sql, cn))
                    {
                        // The first lookup uses the parent passed in, which is the current model
                        // text.
                        cmd.Parameters.AddWithValue("@parent", parent);

                        using (var da = new SQLiteDataAdapter(cmd))
                            da.Fill(data);
                    }

                    // 👉 2) Si sigue vacío, usar modelocliente
                    if (data.Rows.Count == 0 && !string.IsNullOrWhiteSpace(Program.clientem))
                    {
                        Console.WriteLine("⚠ Nada con parent. Intentando con Program.modelocliente = [" + Program.clientem + "]");

                        using (var cmd = new SQLiteCommand(sql, cn))
                        {
                            cmd.Parameters.AddWithValue("@parent", Program.clientem);

                            using (var da = new SQLiteDataAdapter(cmd))
                                da.Fill(data);
                        }
                    }
                }

                // When neither lookup finds rows, the method returns without clearing the combo,
                // so its previous items stay.
                if (data.Rows.Count == 0)
                {
                    Console.WriteLine("❌ No se encontró BOM ni con SAP, ni con parent local, ni con Program.modelocliente.");
                    return;
                }
            }

            // ============================================================
            // LIMPIAR COMBO Y CARGAR
            // ============================================================
            if (data == null || data.Rows.Count == 0)
            {
                Console.WriteLine("❌ No se encontraron registros ni en SAP ni en tabla local.");
                return;
            }

            // Rebuilds the list with the prompt at index 0 and one "Component1 - Description1"
            // entry per row, sorted by Component1. Component "A1" with description "Tube" shows as
            // "A1 - Tube", and accept stores exactly that text.
            comboOpciones.Items.Clear();
            comboOpciones.Items.Add("Seleccione material...");
            comboOpciones.ForeColor = Color.Silver;

            Console.WriteLine("✔ Registros encontrados: " + data.Rows.Count);

            foreach (DataRow row in data.Rows)
            {
                string comp = row["Component1"].ToString();
                string desc = row["Description1"].ToString();
                comboOpciones.Items.Add(comp + " - " + desc);
            }

            comboOpciones.SelectedIndex = 0;

            Console.WriteLine("========== FIN DE CARGA OPCIONES ==========\n");
        }

        // ============================================================
        //                  HISTORIAL 24H
        // ============================================================
        private void CargarHistorial24h()
        {
            // MySQL variant of the history load. TIMESTAMP(FechaCompleta, Hora) joins the date and
            // time columns so the row can be compared to the window, and any exception is logged
            // and reported, leaving the grid unchanged.
            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    var (inicio, fin) = ObtenerRango();

                    string sql = @"
                        SELECT 
                            OpcionSeleccionada AS 'Opción',
                            Lote AS 'Lote',
                            Linea AS 'Línea',
                            FechaCompleta AS 'Fecha',
                            Hora AS 'Hora'
                        FROM SlidingTraza
                        WHERE TIMESTAMP(FechaCompleta, Hora) >= @inicio
                        AND TIMESTAMP(FechaCompleta, Hora) < @fin
                        ORDER BY FechaCompleta DESC, Hora DESC
                    ";

                    using (MySqlDataAdapter da = new MySqlDataAdapter(sql, conn))
                    {
                        da.SelectCommand.Parameters.Add(
                            "@inicio", MySqlDbType.DateTime).Value = inicio;

                        da.SelectCommand.Parameters.Add(
                            "@fin", MySqlDbType.DateTime).Value = fin;

                        DataTable dt = new DataTable();
                        da.Fill(dt);

                        // Replacing DataSource rebuilds the columns, whose headers come from the
                        // SQL aliases.
                        tablaHistorial.DataSource = dt;

                        // Rows are ordered newest first, so row 0 is the most recent record; it is
                        // selected and briefly flashed.
                        if (dt.Rows.Count > 0)
                        {
                            tablaHistorial.ClearSelection();
                            tablaHistorial.Rows[0].Selected = true;
                            ResaltarFilaNueva(0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al cargar historial: " + ex.Message);
                MensajeAlMenu?.Invoke("❌ Error al cargar historial");
            }
        }

        /// <summary>
        /// SQLite variant. The date and time text columns are joined with a space and parsed by
        /// datetime(). The bounds are passed as text in the same shape so both sides compare as
        /// datetimes within the half-open window [inicio, fin).
        /// </summary>
        private void CargarHistorial24hlocal()
        {
            try
            {
                using (SQLiteConnection conn =
                    new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
                {
                    conn.Open();

                    var (inicio, fin) = ObtenerRango();

                    // Formato sqlite-friendly
                    string sql = @"
                SELECT 
                    OpcionSeleccionada AS 'Opción',
                    Lote AS 'Lote',
                    Linea AS 'Línea',
                    FechaCompleta AS 'Fecha',
                    Hora AS 'Hora'
                FROM SlidingTraza
                WHERE datetime(FechaCompleta || ' ' || Hora) >= datetime(@inicio)
                AND   datetime(FechaCompleta || ' ' || Hora) <  datetime(@fin)
                ORDER BY FechaCompleta DESC, Hora DESC;
            ";

                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        // "yyyy-MM-dd HH:mm:ss" matches how accept writes FechaCompleta and Hora.
                        // The zero-padded text also makes the DESC ordering chronological.
                        cmd.Parameters.AddWithValue(
                            "@inicio",
                            inicio.ToString("yyyy-MM-dd HH:mm:ss"));

                        cmd.Parameters.AddWithValue(
                            "@fin",
                            fin.ToString("yyyy-MM-dd HH:mm:ss"));

                        using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            da.Fill(dt);

                            tablaHistorial.DataSource = dt;

                            if (dt.Rows.Count > 0)
                            {
                                tablaHistorial.ClearSelection();
                                tablaHistorial.Rows[0].Selected = true;
                                ResaltarFilaNueva(0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with details, and the menu only receives a generic message.
                Console.WriteLine("❌ Error al cargar historial local: " + ex.Message);
                MensajeAlMenu?.Invoke("❌ Error al cargar historial");
            }
        }
        /// <summary>
        /// Builds a 24-hour window that starts at 07:00. At 05:30 on day D it returns D-1 07:00 to
        /// D 07:00. At 07:00 or later on D it returns D 07:00 to D+1 07:00, so exactly 07:00
        /// already belongs to the new window.
        /// </summary>
        private (DateTime inicio, DateTime fin) ObtenerRango()
        {
            var ahora = DateTime.Now;

            if (ahora.Hour < 7)
            {
                var inicioP = ahora.Date.AddDays(-1).AddHours(7);
                var finP = ahora.Date.AddHours(7);

                return (inicioP, finP);
            }
            else
            {
                var inicioP = ahora.Date.AddHours(7);
                var finP = ahora.Date.AddDays(1).AddHours(7);

                return (inicioP, finP);
            }
        }

        // ============================================================
        //                  BOTÓN ACEPTAR
        // ============================================================
        private async void btnAceptar_Click(object sender, EventArgs e)
        {
            // ===== VALIDACIONES =====
            if (comboOpciones.ForeColor == Color.Gray || comboOpciones.SelectedIndex <= 0)
            {
                // The checks run in order and stop at the first failure, so only one message is
                // sent per click.
                MensajeAlMenu?.Invoke("❗ Seleccione un material válido");
                return;
            }

            if (comboLinea.ForeColor == Color.Gray || comboLinea.SelectedIndex <= 0)
            {
                MensajeAlMenu?.Invoke("❗ Seleccione la línea");
                return;
            }

            if (loteTextBox.ForeColor == Color.Gray || string.IsNullOrWhiteSpace(loteTextBox.Text))
            {
                MensajeAlMenu?.Invoke("❗ Ingrese un lote válido");
                return;
            }

            // ===== OBTENER DATOS =====
            string opcion = comboOpciones.SelectedItem.ToString();
            // Stored as shown, for example "Línea 1", not as an index.
            string linea = comboLinea.SelectedItem.ToString();
            // The lot is saved with surrounding whitespace removed.
            string lote = loteTextBox.Text.Trim();

            // Set before the try block, so a failed insert still leaves this value updated.
            OpcionSeleccionada = opcion;

            try
            {
                using (var conn = new SQLiteConnection(
                    "Data Source=" + Program.dbPath + ";Version=3;"))
                {
                    conn.Open();

                    // Date and time are written as separate text columns, in the formats the
                    // history query joins and parses.
                    string fechaSolo = DateTime.Now.ToString("yyyy-MM-dd");
                    string horaLocal = DateTime.Now.ToString("HH:mm:ss");
                    string sql = @"
            INSERT INTO SlidingTraza
            (OpcionSeleccionada, Lote, Linea, FechaCompleta, Hora)
            VALUES (@opc, @lote, @linea, @fecha, @hora);
        ";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@opc", opcion);
                        cmd.Parameters.AddWithValue("@lote", lote);
                        cmd.Parameters.AddWithValue("@linea", linea);
                        cmd.Parameters.AddWithValue("@fecha", fechaSolo);
                        cmd.Parameters.AddWithValue("@hora", horaLocal);

                        // The connection is opened and disposed for this single insert.
                        cmd.ExecuteNonQuery();
                    }
                }

                // Reached only when the insert did not throw.
                RegistroGuardado?.Invoke(opcion);

                // The await resumes on the UI thread through the WinForms synchronization context,
                // so the reload and the resets below update the controls from that thread.
                await Task.Delay(300);

                // === ACTUALIZAR HISTORIAL LOCAL ===
                CargarHistorial24hlocal();

                // Reset campos
                comboOpciones.SelectedIndex = 0;
                // Both combos go back to their prompt entries at index 0.
                comboLinea.SelectedIndex = 0;
                // The lot box is left empty in black; the gray placeholder returns only after it
                // gains and then loses focus while blank.
                loteTextBox.Text = "";
            }
            catch (Exception ex)
            {
                // Any failure to open the database or insert leaves the fields as the user entered
                // them, and the exception goes to the console.
                MensajeAlMenu?.Invoke("❌ Error al guardar");
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// Tints the row blue for 600 ms, then sets it to 60,60,60, the grid's default cell back
        /// color. Callers don't await it, so the load method returns while the flash is still
        /// running.
        /// </summary>
        private async Task ResaltarFilaNueva(int rowIndex)
        {
            // An out-of-range index, including any index when the grid is empty, does nothing.
            if (rowIndex < 0 || rowIndex >= tablaHistorial.Rows.Count) return;

            var fila = tablaHistorial.Rows[rowIndex];

            // Color de resaltado (un azul clarito)
            Color highlight = Color.FromArgb(30, 144, 255);

            // Cambiar color
            fila.DefaultCellStyle.BackColor = highlight;

            // Esperar 600 ms
            await Task.Delay(600);

            // Regresar al color original
            fila.DefaultCellStyle.BackColor = Color.FromArgb(60, 60, 60);
        }
        private void btnCancelar5_Click(object sender, EventArgs e)
        {
            // Closing the form disposes it, and its Dispose releases the designer components
            // container.
            Close();
        }
    }
}
