/*
 * Edits the individual label of each model. Loading starts the flow: the form fills the model
 * list, and choosing a model reads that model's label rows into one DataTable bound to the grid.
 * The same table feeds the preview, the adding and deleting of rows, saving and the test print.
 * Any edit, deletion or size change redraws the preview through CrearImagen, and the test print
 * uses that method too. Saving pushes each pending row change back to MySQL and then reloads the
 * table.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using ZXing;
using ZXing.Common;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Label layout of a model (MySQL datosEtiquetaModelo), the individual label the operator
    /// screens print: one row per element with position and size in mm, type (TEXTO, QR, QRDM,
    /// BARCODE, FECHA), font, size in points and angle. The preview and the test print draw the
    /// rows as the operator print does. Stations take the saved layout at their next login sync.
    /// </summary>
    public class UIPRINTER : Form
    {
        private ComboBox cboModelo;
        private NumericUpDown nudAncho;
        private NumericUpDown nudAlto;
        private DataGridView grid;
        private PictureBox picPreview;
        /// <summary>
        /// The selected model's label rows, replaced on each load; null until a model is loaded,
        /// which the add and save buttons check first.
        /// </summary>
        private DataTable etiqueta;
        private DataTable modelos;

        public UIPRINTER()
        {
            InitializeComponent();
            // Models are read on Load, once InitializeComponent has built the combo they are bound
            // to.
            Load += (s, e) => CargarModelos();
        }

        private void CargarModelos()
        {
            try
            {
                modelos = new DataTable();
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (var adapter = new MySqlDataAdapter("SELECT NombreModelo, dimx, dimy FROM Modelo ORDER BY NombreModelo", conn))
                    adapter.Fill(modelos);
                cboModelo.DisplayMember = "NombreModelo";
                // Binding selects the first model, which raises SelectedIndexChanged and so loads
                // that model's label.
                cboModelo.DataSource = modelos;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los modelos: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Null when nothing is selected, which btnGuardar_Click treats as no model.
        /// </summary>
        private string ModeloSeleccionado => (cboModelo.SelectedItem as DataRowView)?["NombreModelo"]?.ToString();

        private void cboModelo_SelectedIndexChanged(object sender, EventArgs e)
        {
            var fila = cboModelo.SelectedItem as DataRowView;
            if (fila == null) return;
            // A model with no size keeps the size shown before.
            if (fila["dimx"] != DBNull.Value && Convert.ToDecimal(fila["dimx"]) > 0)
                nudAncho.Value = Math.Min(nudAncho.Maximum, Convert.ToDecimal(fila["dimx"]));
            if (fila["dimy"] != DBNull.Value && Convert.ToDecimal(fila["dimy"]) > 0)
                nudAlto.Value = Math.Min(nudAlto.Maximum, Convert.ToDecimal(fila["dimy"]));
            // The model's name is the key the label rows are matched on.
            CargarEtiqueta(ModeloSeleccionado);
        }

        private void CargarEtiqueta(string modelo)
        {
            try
            {
                etiqueta = new DataTable();
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (var cmd = new MySqlCommand(@"
SELECT id, Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle
FROM datosEtiquetaModelo
WHERE NumeroParteModelo = @NumeroParteModelo
ORDER BY id", conn))
                {
                    cmd.Parameters.AddWithValue("@NumeroParteModelo", modelo);
                    using (var adapter = new MySqlDataAdapter(cmd))
                        adapter.Fill(etiqueta);
                }
                // Defaults fill rows made with NewRow in btnAgregar_Click, so a new row is an 8 pt
                // Arial text at the origin with no nulls to save.
                etiqueta.Columns["Tipo"].DefaultValue = "TEXTO";
                etiqueta.Columns["Font"].DefaultValue = "Arial";
                etiqueta.Columns["FontNumber"].DefaultValue = 8;
                etiqueta.Columns["angle"].DefaultValue = 0;
                foreach (string columna in new[] { "dimXDato", "dimYDato", "tamXDato", "tamYDato" })
                    etiqueta.Columns[columna].DefaultValue = 0;
                grid.DataSource = etiqueta;
                // The id stays in the table as the key for UPDATE and DELETE but is not editable.
                grid.Columns["id"].Visible = false;
                // Each load builds a new table, so these handlers belong to that table only and
                // redraw the preview on every committed edit or deletion.
                etiqueta.RowChanged += (s, e) => ActualizarVista();
                etiqueta.RowDeleted += (s, e) => ActualizarVista();
                ActualizarVista();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los datos de la etiqueta: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ActualizarVista()
        {
            // If drawing fails, the preview is left empty rather than showing a stale image.
            Bitmap imagen = null;
            try
            {
                imagen = CrearImagen(etiqueta, (float)nudAncho.Value, (float)nudAlto.Value);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UIPRINTER] Vista previa: " + ex.Message);
            }
            // The old bitmap is disposed here because the PictureBox does not dispose an image
            // that is replaced.
            picPreview.Image?.Dispose();
            picPreview.Image = imagen;
        }

        /// <summary>The label at 8 dots/mm, the resolution of the label printers.</summary>
        private static Bitmap CrearImagen(DataTable datos, float ancho, float alto)
        {
            // At 8 px per mm, a 50 x 25 mm label gives a 400 x 200 bitmap; the minimum of 1 keeps
            // the bitmap size valid.
            var imagen = new Bitmap(Math.Max(1, (int)(ancho * 8)), Math.Max(1, (int)(alto * 8)));
            using (Graphics g = Graphics.FromImage(imagen))
            {
                g.ScaleTransform(8f, 8f);
                DibujarEtiqueta(g, datos, ancho, alto);
            }
            return imagen;
        }

        /// <summary>
        /// Draws the rows on a Graphics whose world unit is the millimetre (set by the caller's
        /// transform). Font sizes are points, turned into mm; a row with an angle turns about its
        /// own top-left point.
        /// </summary>
        private static void DibujarEtiqueta(Graphics g, DataTable datos, float anchoMm, float altoMm)
        {
            // The whole label is painted white first, so a null table still gives a blank label of
            // the right size.
            g.FillRectangle(Brushes.White, 0, 0, anchoMm, altoMm);
            if (datos == null) return;

            foreach (DataRow row in datos.Rows)
            {
                // Deleted rows stay in the table until saved, and reading their fields would
                // throw, so they are skipped.
                if (row.RowState == DataRowState.Deleted) continue;
                string texto = Convert.ToString(row["Texto"]);
                float x = Numero(row["dimXDato"]), y = Numero(row["dimYDato"]);
                float w = Numero(row["tamXDato"]), h = Numero(row["tamYDato"]);
                float angulo = Numero(row["angle"]);
                string fuente = row["Font"] == DBNull.Value ? "Arial" : Convert.ToString(row["Font"]);
                // The table defaults do not cover rows loaded with nulls, so nulls fall back to
                // Arial, 8 pt and 0 through Numero.
                float tamFuente = row["FontNumber"] == DBNull.Value ? 8f : Numero(row["FontNumber"]);

                // Save and Restore keep one row's rotation from carrying over to the rows after
                // it.
                GraphicsState state = g.Save();
                if (angulo != 0f)
                {
                    // Moving to (x, y), rotating and moving back turns the element in degrees
                    // about its own top-left corner.
                    g.TranslateTransform(x, y);
                    g.RotateTransform(angulo);
                    g.TranslateTransform(-x, -y);
                }

                // The type is trimmed and upper-cased, so "qr " matches QR; an unknown type draws
                // nothing.
                switch (Convert.ToString(row["Tipo"]).Trim().ToUpperInvariant())
                {
                    case "TEXTO":
                    case "FECHA":
                        // FECHA ignores Texto and prints today's date, such as 20240131 for that
                        // day.
                        string valor = Convert.ToString(row["Tipo"]).Trim().ToUpperInvariant() == "FECHA"
                            ? DateTime.Now.ToString("yyyyMMdd") : texto;
                        // Points become millimetres: 8 pt × 25.4 / 72 ≈ 2.82 mm. A size of zero or
                        // below falls back to 8 pt.
                        using (var font = new Font(fuente, (tamFuente > 0 ? tamFuente : 8f) * 25.4f / 72f, FontStyle.Bold, GraphicsUnit.World))
                            g.DrawString(valor, font, Brushes.Black, x, y);
                        break;
                    case "QR":
                        DibujarCodigo(g, BarcodeFormat.QR_CODE, texto, x, y, w, h);
                        break;
                    case "QRDM":
                        DibujarCodigo(g, BarcodeFormat.DATA_MATRIX, texto, x, y, w, h);
                        break;
                    case "BARCODE":
                        DibujarCodigo(g, BarcodeFormat.CODE_128, texto, x, y, w, h);
                        break;
                }
                g.Restore(state);
            }
        }

        private static void DibujarCodigo(Graphics g, BarcodeFormat formato, string texto, float x, float y, float w, float h)
        {
            // An element with no text or no area is skipped rather than encoded.
            if (string.IsNullOrWhiteSpace(texto) || w <= 0 || h <= 0) return;
            // The code is made as a 300 px bitmap, 100 px tall for CODE_128, then stretched into w
            // × h mm. PureBarcode leaves out the printed text line.
            var writer = new BarcodeWriter
            {
                Format = formato,
                Options = new EncodingOptions { Width = 300, Height = formato == BarcodeFormat.CODE_128 ? 100 : 300, Margin = 0, PureBarcode = true }
            };
            using (Bitmap codigo = writer.Write(texto))
                g.DrawImage(codigo, x, y, w, h);
        }

        private static float Numero(object valor)
        {
            // Nulls count as 0. Text that is not a number throws, and the preview then shows empty
            // through ActualizarVista.
            return valor == null || valor == DBNull.Value ? 0f : Convert.ToSingle(valor);
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            string modelo = ModeloSeleccionado;
            if (etiqueta == null || string.IsNullOrWhiteSpace(modelo))
            {
                MessageBox.Show("Selecciona un modelo.", "Etiqueta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Commits the cell being edited so its value is in the table before Update reads it.
            grid.EndEdit();

            try
            {
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                using (var adapter = new MySqlDataAdapter())
                {
                    const string campos = "Texto, dimXDato, dimYDato, tamXDato, tamYDato, Tipo, Font, FontNumber, angle";
                    adapter.InsertCommand = new MySqlCommand(
                        "INSERT INTO datosEtiquetaModelo (NumeroParteModelo, " + campos + ") VALUES " +
                        "(@NumeroParteModelo, @Texto, @dimXDato, @dimYDato, @tamXDato, @tamYDato, @Tipo, @Font, @FontNumber, @angle)", conn);
                    // The model is a fixed value rather than a mapped column, so every inserted
                    // row goes to the selected model.
                    adapter.InsertCommand.Parameters.AddWithValue("@NumeroParteModelo", modelo);
                    AgregarParametros(adapter.InsertCommand);

                    adapter.UpdateCommand = new MySqlCommand(
                        "UPDATE datosEtiquetaModelo SET Texto = @Texto, dimXDato = @dimXDato, dimYDato = @dimYDato, " +
                        "tamXDato = @tamXDato, tamYDato = @tamYDato, Tipo = @Tipo, Font = @Font, FontNumber = @FontNumber, " +
                        "angle = @angle WHERE id = @id", conn);
                    AgregarParametros(adapter.UpdateCommand);
                    adapter.UpdateCommand.Parameters.Add("@id", MySqlDbType.Int32, 0, "id");

                    adapter.DeleteCommand = new MySqlCommand("DELETE FROM datosEtiquetaModelo WHERE id = @id", conn);
                    adapter.DeleteCommand.Parameters.Add("@id", MySqlDbType.Int32, 0, "id");

                    // Update sends each row by its state: Added rows to INSERT, Modified rows to
                    // UPDATE and Deleted rows to DELETE. Unchanged rows send nothing.
                    adapter.Update(etiqueta);
                }
                MessageBox.Show("Etiqueta guardada para " + modelo + ".", "Etiqueta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The INSERT does not read back the new ids, so the reload gives inserted rows
                // their ids before they can be updated or deleted.
                CargarEtiqueta(modelo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar la etiqueta: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void AgregarParametros(MySqlCommand cmd)
        {
            // Each parameter takes its value from the row column of the same name. The sizes are
            // the lengths of the VarChar fields.
            cmd.Parameters.Add("@Texto", MySqlDbType.VarChar, 255, "Texto");
            cmd.Parameters.Add("@dimXDato", MySqlDbType.Float, 0, "dimXDato");
            cmd.Parameters.Add("@dimYDato", MySqlDbType.Float, 0, "dimYDato");
            cmd.Parameters.Add("@tamXDato", MySqlDbType.Float, 0, "tamXDato");
            cmd.Parameters.Add("@tamYDato", MySqlDbType.Float, 0, "tamYDato");
            cmd.Parameters.Add("@Tipo", MySqlDbType.VarChar, 10, "Tipo");
            cmd.Parameters.Add("@Font", MySqlDbType.VarChar, 50, "Font");
            cmd.Parameters.Add("@FontNumber", MySqlDbType.Float, 0, "FontNumber");
            cmd.Parameters.Add("@angle", MySqlDbType.Float, 0, "angle");
        }

        /// <summary>
        /// Adds a row with the column defaults. Rows are added here and not through the grid's
        /// own new row, which Mono's DataGridView cannot hand over to a bound table (it throws
        /// on the first Tab out of that row).
        /// </summary>
        private void btnAgregar_Click(object sender, EventArgs e)
        {
            if (etiqueta == null)
            {
                MessageBox.Show("Selecciona un modelo.", "Etiqueta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            grid.EndEdit();
            // NewRow takes the column defaults set in CargarEtiqueta, and adding it raises
            // RowChanged, which redraws the preview.
            etiqueta.Rows.Add(etiqueta.NewRow());
            grid.Focus();
            // Puts the operator straight into the Texto cell of the row just added, the last one.
            grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells["Texto"];
            grid.BeginEdit(true);
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            // The bound table rows are deleted (Guardar then deletes them in MySQL); removing only
            // the grid rows leaves them in the table under Mono.
            foreach (DataGridViewRow row in grid.SelectedRows.Cast<DataGridViewRow>().ToList())
            {
                // Delete removes a row added since the last load outright and marks a loaded row
                // for the DELETE on save.
                if (!row.IsNewRow) (row.DataBoundItem as DataRowView)?.Row.Delete();
            }
        }

        /// <summary>Prints the layout shown on the individual label printer of slot 1.</summary>
        private void btnImprimir_Click(object sender, EventArgs e)
        {
            grid.EndEdit();
            // The test goes to the printer assigned to slot 1; if it is not ready, nothing is
            // printed.
            string impresora = Program.GetSinglePrinterForSlot(1);
            if (!LabelPrinter.CheckPrinter(impresora))
            {
                MessageBox.Show("La impresora " + impresora + " no esta lista o no esta disponible.", "Impresora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            float ancho = (float)nudAncho.Value, alto = (float)nudAlto.Value;
            try
            {
                using (var documento = new PrintDocument())
                {
                    documento.PrinterSettings.PrinterName = impresora;
                    // PaperSize is in hundredths of an inch.
                    documento.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", (int)Math.Round(ancho / 25.4f * 100), (int)Math.Round(alto / 25.4f * 100));
                    documento.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // StandardPrintController prints without the default progress dialog.
                    documento.PrintController = new StandardPrintController();
                    // Print runs the PrintPage handler before returning, so the bitmap is still
                    // alive when the handler draws it.
                    using (Bitmap imagen = CrearImagen(etiqueta, ancho, alto))
                    {
                        // The page is in hundredths of an inch, as PaperSize above.
                        documento.PrintPage += (s, ev) => ev.Graphics.DrawImage(imagen, 0f, 0f, ancho / 25.4f * 100f, alto / 25.4f * 100f);
                        documento.Print();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir la etiqueta: " + ex.Message, "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static Button CrearBoton(string texto, EventHandler click)
        {
            var boton = new Button
            {
                Text = texto,
                Size = new Size(150, 40),
                BackColor = Color.SteelBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(6)
            };
            boton.Click += click;
            return boton;
        }

        /// <summary>
        /// The Fill split container is added before the docked bars, so the header, the filter bar
        /// and the button bar take their edges first and the grid and preview fill the rest.
        /// </summary>
        private void InitializeComponent()
        {
            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.SteelBlue,
                ForeColor = Color.White,
                Font = new Font("Microsoft Sans Serif", 18F),
                Text = "UIPRINTER - Etiqueta individual por modelo",
                TextAlign = ContentAlignment.MiddleCenter
            };

            var barra = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6) };
            cboModelo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, Font = new Font("Microsoft Sans Serif", 12F) };
            cboModelo.SelectedIndexChanged += cboModelo_SelectedIndexChanged;
            nudAncho = new NumericUpDown { DecimalPlaces = 1, Minimum = 1, Maximum = 300, Value = 50, Width = 80, Font = new Font("Microsoft Sans Serif", 12F) };
            nudAlto = new NumericUpDown { DecimalPlaces = 1, Minimum = 1, Maximum = 300, Value = 25, Width = 80, Font = new Font("Microsoft Sans Serif", 12F) };
            nudAncho.ValueChanged += (s, e) => ActualizarVista();
            nudAlto.ValueChanged += (s, e) => ActualizarVista();
            foreach (Control c in new Control[]
            {
                new Label { Text = "Modelo", AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F), Margin = new Padding(3, 6, 3, 3) }, cboModelo,
                new Label { Text = "Ancho mm", AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F), Margin = new Padding(12, 6, 3, 3) }, nudAncho,
                new Label { Text = "Alto mm", AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F), Margin = new Padding(12, 6, 3, 3) }, nudAlto
            })
                barra.Controls.Add(c);

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.FromArgb(50, 50, 50)
            };
            grid.DataError += (s, e) => MessageBox.Show("Valor no valido: " + e.Exception.Message, "Etiqueta", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            picPreview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DimGray };
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 640 };
            split.Panel1.Controls.Add(grid);
            split.Panel2.Controls.Add(picPreview);

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6) };
            botones.Controls.Add(CrearBoton("Guardar", btnGuardar_Click));
            botones.Controls.Add(CrearBoton("Agregar fila", btnAgregar_Click));
            botones.Controls.Add(CrearBoton("Eliminar fila", btnEliminar_Click));
            botones.Controls.Add(CrearBoton("Imprimir prueba", btnImprimir_Click));
            botones.Controls.Add(CrearBoton("Cerrar", (s, e) => Close()));

            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1200, 700);
            Controls.Add(split);
            Controls.Add(botones);
            Controls.Add(barra);
            Controls.Add(header);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "UIPRINTER";
            Text = "UIPRINTER";
        }
    }
}
