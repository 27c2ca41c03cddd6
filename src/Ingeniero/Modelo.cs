/*
 * Edits the plant's model catalog. The grid lists the models from ConsultaModelo, and selecting a
 * row copies its fields and stored image into the editor on the right. The add, modify and delete
 * buttons send the editor values back through Guardar. Guardar runs the database action, reports
 * whether it changed anything, then reloads the grid and clears the editor; an exception is shown
 * instead and leaves the editor as typed. Two fields carry state between events:
 * modeloSeleccionado names the row being edited and imagen holds the bytes to be saved. A
 * successful add also lists the model in the station's local SQLite database.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static BelreVex.Ingeniero.ControlesAdmin;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Model admin over MySQL Modelo through ConsultaModelo: list, add, modify and delete a model
    /// with its SNP, area, customer model, description, label size and image. The station's SQLite
    /// ModeloEstacion lists each model added here and takes the changes of the models it holds at
    /// the next Login sync.
    /// </summary>
    public class Modelo : Form
    {
        private DataGridView grid;
        private TextBox txtModelo;
        private TextBox txtSnp;
        private ComboBox cboArea;
        private TextBox txtModeloCliente;
        private TextBox txtDescripcion;
        private TextBox txtAncho;
        private TextBox txtAlto;
        private PictureBox picImagen;
        /// <summary>
        /// Bytes sent as the model image on add or modify. They come from the selected model's
        /// stored image or a chosen file, and are null after Limpiar, so an add with no image
        /// chosen saves null.
        /// </summary>
        private byte[] imagen;
        /// <summary>
        /// Name of the grid row loaded into the editor. Modificar uses it as the key, which lets
        /// the name box rename the model. Modify and delete are refused while it is null.
        /// </summary>
        private string modeloSeleccionado;

        public Modelo()
        {
            InitializeComponent();
            Load += (s, e) => { CargarAreas(); CargarModelos(); };
        }

        private void CargarAreas()
        {
            try
            {
                DataTable areas = ConsultaModelo.GetAreas();
                cboArea.Items.Clear();
                // Each AreaP value becomes a suggestion. The combo is DropDown style, so an area
                // missing from the list can still be typed.
                foreach (DataRow fila in areas.Rows)
                    cboArea.Items.Add(fila["AreaP"].ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar las áreas: " + ex.Message, "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarModelos()
        {
            try
            {
                grid.DataSource = ConsultaModelo.GetModelos();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los modelos: " + ex.Message, "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void grid_SelectionChanged(object sender, EventArgs e)
        {
            if (!((grid.SelectedRows.Count > 0 ? grid.SelectedRows[0] : null)?.DataBoundItem is DataRowView fila)) return;
            modeloSeleccionado = fila["NombreModelo"].ToString();
            txtModelo.Text = modeloSeleccionado;
            txtSnp.Text = fila["snp"].ToString();
            cboArea.Text = fila["Area"].ToString();
            txtModeloCliente.Text = fila["modeloCliente"].ToString();
            txtDescripcion.Text = fila["descripcion"].ToString();
            txtAncho.Text = fila["dimx"].ToString();
            txtAlto.Text = fila["dimy"].ToString();
            // The stored image is kept so a modification without a new image does not clear it.
            MostrarImagen(ConsultaModelo.ObtenerImagen(modeloSeleccionado));
        }

        private void MostrarImagen(byte[] datos)
        {
            // imagen is set before decoding, which is why bytes that fail to decode still survive
            // the catch below.
            imagen = datos;
            // The previous bitmap is disposed to release its GDI resources before the box is
            // cleared or refilled.
            picImagen.Image?.Dispose();
            picImagen.Image = null;
            if (datos == null || datos.Length == 0) return;
            try
            {
                // Image.FromStream needs its stream open for the image's lifetime, so a Bitmap
                // copy is shown and the stream and the source image are disposed here.
                using (var ms = new MemoryStream(datos))
                using (var img = Image.FromStream(ms))
                    picImagen.Image = new Bitmap(img);
            }
            catch (ArgumentException)
            {
                // Bytes that are not an image are kept as stored but not shown.
            }
        }

        private void btnImagen_Click(object sender, EventArgs e)
        {
            using (var dialogo = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp|Todos|*.*" })
            {
                if (dialogo.ShowDialog(this) == DialogResult.OK)
                    MostrarImagen(File.ReadAllBytes(dialogo.FileName));
            }
        }

        private static double? LeerMedida(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            // The current culture is tried first, then the invariant one. Under a culture with
            // comma decimals, "12,5" parses on the first try. "12.5" fails there, because Float
            // allows no group separators, and parses as 12.5 on the second try. Text that neither
            // accepts returns null, the same as a blank box.
            if (double.TryParse(texto.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double valor)
                || double.TryParse(texto.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out valor))
                return valor;
            return null;
        }

        private bool DatosCompletos()
        {
            // The SNP must parse as an int, though the trimmed text, not the number, is what gets
            // sent. Model name and area only need non-blank text.
            if (string.IsNullOrWhiteSpace(txtModelo.Text) || !int.TryParse(txtSnp.Text.Trim(), out _) || string.IsNullOrWhiteSpace(cboArea.Text))
            {
                MessageBox.Show("Captura el modelo, el SNP (número) y el área.", "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private void btnAgregar_Click(object sender, EventArgs e)
        {
            if (!DatosCompletos()) return;
            string nombre = txtModelo.Text.Trim();
            // Duplicate names are checked against the loaded grid table, ignoring case. When the
            // grid holds no DataTable this check does not run.
            if (grid.DataSource is DataTable modelos && modelos.Rows.Cast<DataRow>().Any(r => string.Equals(r["NombreModelo"].ToString(), nombre, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("El modelo " + nombre + " ya existe.", "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // && runs AgregarAModeloEstacion only after Alta returns true, and the add counts as a
            // change only when both succeed. A blank customer model or description goes as null,
            // and so does an unreadable measure.
            Guardar(() => ConsultaModelo.Alta(nombre, imagen, txtSnp.Text.Trim(), cboArea.Text.Trim(),
                NullSiVacio(txtModeloCliente.Text), NullSiVacio(txtDescripcion.Text), LeerMedida(txtAncho.Text), LeerMedida(txtAlto.Text))
                && AgregarAModeloEstacion(nombre),
                "Modelo agregado.");
        }

        private void btnModificar_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(modeloSeleccionado))
            {
                MessageBox.Show("Selecciona el modelo a modificar.", "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!DatosCompletos()) return;
            string anterior = modeloSeleccionado;
            // The previously selected name is the key and the name box holds the new value, so
            // this can rename. No description is passed, so the one set on add is kept.
            Guardar(() => ConsultaModelo.Modificar(anterior, txtModelo.Text.Trim(), imagen, txtSnp.Text.Trim(), cboArea.Text.Trim(),
                NullSiVacio(txtModeloCliente.Text), LeerMedida(txtAncho.Text), LeerMedida(txtAlto.Text)),
                "Modelo modificado.");
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(modeloSeleccionado)) return;
            if (MessageBox.Show("¿Eliminar el modelo " + modeloSeleccionado + "?", "Modelos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string nombre = modeloSeleccionado;
            Guardar(() => ConsultaModelo.Baja(nombre), "Modelo eliminado.");
            // Guardar already clears the editor after a call that does not throw. This Limpiar
            // also clears it when the call throws.
            Limpiar();
        }

        private void Guardar(Func<bool> accion, string mensaje)
        {
            try
            {
                if (accion())
                    MessageBox.Show(mensaje, "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("No se realizó ningún cambio.", "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The reload runs whether or not anything changed. Limpiar then drops the
                // selection, so the next modify needs a fresh pick.
                CargarModelos();
                Limpiar();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar el modelo: " + ex.Message, "Modelos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lists a new model in this station's ModeloEstacion, which the Login sync only updates;
        /// that sync fills in the rest of the row from MySQL.
        /// </summary>
        private static bool AgregarAModeloEstacion(string modelo)
        {
            // Opens the station database at Program.dbPath. INSERT ... WHERE NOT EXISTS fills only
            // the modelo column and skips a model already listed, so repeating an add does not
            // create a second row.
            using (var conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Program.dbPath + ";Version=3;"))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(
                "INSERT INTO ModeloEstacion (modelo) SELECT @modelo WHERE NOT EXISTS (SELECT 1 FROM ModeloEstacion WHERE modelo = @modelo);", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@modelo", modelo);
                cmd.ExecuteNonQuery();
            }
            // Returns true whenever the statement ran without throwing, including when the model
            // was already listed.
            return true;
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null, and other text is trimmed: "  X1 " gives
        /// "X1".
        /// </summary>
        private static string NullSiVacio(string texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        private void Limpiar()
        {
            modeloSeleccionado = null;
            txtModelo.Text = txtSnp.Text = cboArea.Text = txtModeloCliente.Text = txtDescripcion.Text = txtAncho.Text = txtAlto.Text = "";
            MostrarImagen(null);
            grid.ClearSelection();
        }

        /// <summary>
        /// The Fill grid is added first and the Right, Bottom and Top panels after it. Docking
        /// therefore gives those panels their edges and the grid takes the rest.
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
                Text = "Modelos",
                TextAlign = ContentAlignment.MiddleCenter
            };

            grid = CrearGrid();
            grid.SelectionChanged += grid_SelectionChanged;

            var fuente = new Font("Microsoft Sans Serif", 12F);
            txtModelo = new TextBox { Width = 300, Font = fuente };
            txtSnp = new TextBox { Width = 300, Font = fuente };
            cboArea = new ComboBox { Width = 300, Font = fuente, DropDownStyle = ComboBoxStyle.DropDown };
            txtModeloCliente = new TextBox { Width = 300, Font = fuente };
            txtDescripcion = new TextBox { Width = 300, Font = fuente };
            txtAncho = new TextBox { Width = 300, Font = fuente };
            txtAlto = new TextBox { Width = 300, Font = fuente };
            picImagen = new PictureBox { Width = 300, Height = 180, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DimGray };

            var datos = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 350, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
            datos.Controls.AddRange(new Control[]
            {
                CrearEtiqueta("Modelo"), txtModelo,
                CrearEtiqueta("SNP"), txtSnp,
                CrearEtiqueta("Área"), cboArea,
                CrearEtiqueta("Modelo cliente"), txtModeloCliente,
                CrearEtiqueta("Descripción (solo al agregar)"), txtDescripcion,
                CrearEtiqueta("Ancho etiqueta (mm)"), txtAncho,
                CrearEtiqueta("Alto etiqueta (mm)"), txtAlto,
                CrearEtiqueta("Imagen"), picImagen
            });

            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6) };
            botones.Controls.Add(CrearBoton("Agregar", btnAgregar_Click));
            botones.Controls.Add(CrearBoton("Modificar", btnModificar_Click));
            botones.Controls.Add(CrearBoton("Eliminar", btnEliminar_Click));
            botones.Controls.Add(CrearBoton("Imagen...", btnImagen_Click));
            botones.Controls.Add(CrearBoton("Limpiar", (s, e) => Limpiar()));
            botones.Controls.Add(CrearBoton("Cerrar", (s, e) => Close()));

            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1200, 720);
            Controls.Add(grid);
            Controls.Add(datos);
            Controls.Add(botones);
            Controls.Add(header);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "Modelo";
            Text = "Modelos";
        }
    }
}
