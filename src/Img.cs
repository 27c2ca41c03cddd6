using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex
{
    /// <summary>
    /// Station set-up: the mode is picked from its picture (the values Login dispatches on) and
    /// the other columns of the `modo` row are edited as name/value pairs, starting from the
    /// stored row or the column defaults. Saving replaces the single `modo` row and reloads the
    /// Program fields through Program.LeerModo, so the program runs in the new mode.
    /// </summary>
    public class Img : Form
    {
        /// <summary>
        /// Each mode text is both the button caption and the value stored in modo.valor, and
        /// SeleccionarModo matches buttons by that caption, so the two must stay equal. Each image
        /// is read only when its button is built.
        /// </summary>
        private static readonly (string Modo, Func<Image> Imagen)[] Modos =
        {
            ("FRONTIER", () => Properties.Resources.IMG_FRONTIER),
            ("FINES", () => Properties.Resources.IMG_FINES),
            ("HIGH", () => Properties.Resources.IMG_HIGHLAND),
            ("SLIDING", () => Properties.Resources.IMG_SLIDING),
            ("INYECCION", () => Properties.Resources.IMG_INYECCION),
            ("VENTILAS", () => Properties.Resources.IMG_VENTILAS),
            ("PIVAET", () => Properties.Resources.IMG_PIVAETIQ),
            ("WRAPPING", () => Properties.Resources.IMG_WRAPPING),
            ("BOOKERON", () => Properties.Resources.IMG_ALVITOR),
            ("GP12", () => Properties.Resources.IMG_GP12),
            ("QA", () => Properties.Resources.IMG_QA),
            ("POKAYOKE", () => Properties.Resources.IMG_POKAYOKE),
            ("PASSTRUE", () => Properties.Resources.IMG_PASSTRUE),
            ("PASSTRUEALMACEN", () => Properties.Resources.IMG_PASSTRUEALMACEN),
            ("RECUPERACIONOPAL", () => Properties.Resources.IMG_RECUPERACION),
            ("LinePaint", () => Properties.Resources.IMG_LINEPAINT),
            ("KIOSKOPRINTER", () => Properties.Resources.IMG_KIOSCO)
        };

        private readonly FlowLayoutPanel pnlModos;
        private readonly DataGridView dgvAjustes;
        private readonly Label lblModo;
        /// <summary>
        /// Null or empty until a mode is clicked or loaded; Guardar refuses to save in that state.
        /// </summary>
        private string modoSeleccionado;

        public Img()
        {
            Text = "Configuración de estación";
            ClientSize = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;

            lblModo = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font("Segoe UI", 13F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            pnlModos = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 560, AutoScroll = true };
            dgvAjustes = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            dgvAjustes.Columns.Add("Columna", "Ajuste");
            dgvAjustes.Columns.Add("Valor", "Valor");
            // The column names are read-only; only the value column can be edited.
            dgvAjustes.Columns[0].ReadOnly = true;

            Button btnGuardar = new Button { Text = "Guardar", Dock = DockStyle.Bottom, Height = 44, Font = new Font("Segoe UI", 12F, FontStyle.Bold) };
            btnGuardar.Click += (s, e) => Guardar();

            foreach (var m in Modos)
            {
                string modo = m.Modo;
                // Each picture is scaled to 150 × 110 inside a 170 × 150 button, with the image at
                // the top and the caption at the bottom, and each click handler selects the mode
                // of its own button.
                Button btn = new Button
                {
                    Text = modo,
                    Size = new Size(170, 150),
                    Image = new Bitmap(m.Imagen(), new Size(150, 110)),
                    ImageAlign = ContentAlignment.TopCenter,
                    TextAlign = ContentAlignment.BottomCenter
                };
                btn.Click += (s, e) => SeleccionarModo(modo);
                pnlModos.Controls.Add(btn);
            }

            // The Fill grid is added first. WinForms docks the last-added controls first, so the
            // label, the mode panel and the button take their edges and the grid gets the space
            // that is left.
            Controls.Add(dgvAjustes);
            Controls.Add(pnlModos);
            Controls.Add(btnGuardar);
            Controls.Add(lblModo);
            Load += (s, e) => CargarAjustes();
        }

        private SQLiteConnection AbrirConexion()
        {
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// One grid row per column of `modo` except valor, holding the stored value, or the
        /// column default when there is no row yet.
        /// </summary>
        private void CargarAjustes()
        {
            try
            {
                using (SQLiteConnection conn = AbrirConexion())
                {
                    DataTable actual = new DataTable();
                    // LIMIT 1 reads only the first row; Guardar keeps the table at one row.
                    using (SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM modo LIMIT 1;", conn))
                        da.Fill(actual);
                    DataRow fila = actual.Rows.Count > 0 ? actual.Rows[0] : null;

                    // table_info yields one row per column with its name and declared default, in
                    // declaration order, so the grid lists the columns as the table defines them.
                    using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA table_info(modo);", conn))
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string columna = reader["name"].ToString();
                            // valor is chosen with the picture buttons, not in the grid.
                            if (columna == "valor") continue;
                            string valor = fila != null
                                ? Convert.ToString(fila[columna])
                                : DefaultDeColumna(reader["dflt_value"]);
                            dgvAjustes.Rows.Add(columna, valor);
                        }
                    }
                    // A stored mode with no matching button is still shown in the label and saved
                    // again, but no button turns green.
                    if (fila != null) SeleccionarModo(fila["valor"].ToString());
                    else SeleccionarModo(null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al leer la configuración: " + ex.Message, "Modo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The column default as text: quotes dropped, a NULL default gives an empty value.
        /// </summary>
        private static string DefaultDeColumna(object dflt)
        {
            // For example, a default of '5' becomes 5, a default of NULL becomes empty, and a
            // column with no default (DBNull) also becomes empty.
            string texto = dflt == DBNull.Value ? "" : dflt.ToString().Trim('\'');
            return string.Equals(texto, "NULL", StringComparison.OrdinalIgnoreCase) ? "" : texto;
        }

        private void SeleccionarModo(string modo)
        {
            modoSeleccionado = modo;
            lblModo.Text = string.IsNullOrEmpty(modo) ? "Seleccione el modo de la estación" : "MODO: " + modo;
            foreach (Button btn in pnlModos.Controls.OfType<Button>())
            {
                // The others go back to the themed colour, which keeps their white text readable.
                btn.BackColor = btn.Text == modo ? Color.LightGreen : SystemColors.Control;
                if (btn.Text != modo) UI.ZenlanixTheme.Apply(btn);
            }
        }

        private void Guardar()
        {
            if (string.IsNullOrEmpty(modoSeleccionado))
            {
                MessageBox.Show("Seleccione un modo.", "Modo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Commits a cell that is still being edited, so its typed value is saved too.
            dgvAjustes.EndEdit();

            // valor comes first, then each grid row as its column name and text. An empty cell is
            // stored as an empty string, never as NULL.
            var valores = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("valor", modoSeleccionado) };
            foreach (DataGridViewRow row in dgvAjustes.Rows)
                valores.Add(new KeyValuePair<string, string>(row.Cells[0].Value.ToString(), Convert.ToString(row.Cells[1].Value) ?? ""));

            try
            {
                using (SQLiteConnection conn = AbrirConexion())
                using (SQLiteTransaction tx = conn.BeginTransaction())
                {
                    // The delete and the insert share one transaction. After the commit modo has
                    // exactly one row, and a failed insert leaves the old row in place.
                    using (SQLiteCommand del = new SQLiteCommand("DELETE FROM modo;", conn, tx))
                        del.ExecuteNonQuery();

                    // The names come from the table's own columns and are double-quoted as SQLite
                    // identifiers, while the values go through parameters. For valor plus two
                    // columns a and b, the text is INSERT INTO modo ("valor", "a", "b") VALUES
                    // (@p0, @p1, @p2).
                    string columnas = string.Join(", ", valores.Select(v => "\"" + v.Key + "\""));
                    string parametros = string.Join(", ", valores.Select((v, i) => "@p" + i));
                    using (SQLiteCommand ins = new SQLiteCommand("INSERT INTO modo (" + columnas + ") VALUES (" + parametros + ");", conn, tx))
                    {
                        for (int i = 0; i < valores.Count; i++)
                            ins.Parameters.AddWithValue("@p" + i, valores[i].Value);
                        ins.ExecuteNonQuery();
                    }
                    tx.Commit();

                    // Runs after the commit on the same connection, so Program.modo in the message
                    // below is the value just stored.
                    Program.LeerModo(conn);
                    Program.LoadMultiPartInputAssignments(conn);
                }
                MessageBox.Show("Configuración guardada. Modo: " + Program.modo, "Modo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar la configuración: " + ex.Message, "Modo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
