/*
 * Keeps two MySQL-backed lists in step with the screen through ConsultaModeloPintura: paint models
 * with a name, a line and an optional image, and part numbers, each with a required image. On Load
 * the form fills the line combo and both grids. Selecting a grid row copies its values into the
 * edit fields and into the image byte fields, which the buttons then send back. Every write goes
 * through Ejecutar, which shows the outcome and reloads the grid. The raw bytes are kept apart
 * from the picture box, so a save sends exactly the bytes that were loaded or picked.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using static BelreVex.Ingeniero.ControlesAdmin;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Model admin of the paint inspection (GP12) over MySQL through ConsultaModeloPintura: the
    /// ModeloPaint models with their paint line and image, and the part-number images (NoPaIMG)
    /// the inspection screen shows for a scanned part number.
    /// </summary>
    public class ModeloPaint : Form
    {
        private DataGridView gridModelos;
        private TextBox txtModelo;
        private ComboBox cboLinea;
        private PictureBox picModelo;
        /// <summary>
        /// Bytes sent on Agregar and Modificar: set from the selected row or from the Imagen...
        /// button, and cleared by LimpiarModelo. They can be null.
        /// </summary>
        private byte[] imagenModelo;
        /// <summary>
        /// Name of the selected row, used as the key for Modificar and Eliminar. It is null when
        /// nothing is selected, which disables both buttons.
        /// </summary>
        private string modeloSeleccionado;

        private DataGridView gridNumeros;
        private TextBox txtNumParte;
        private PictureBox picNumero;
        /// <summary>
        /// Bytes sent on Guardar. They must be non-null there, so a part number is never stored
        /// without an image.
        /// </summary>
        private byte[] imagenNumero;

        public ModeloPaint()
        {
            InitializeComponent();
            // Runs after the controls exist. Each loader reports its own error, so one failing
            // query does not stop the other two.
            Load += (s, e) => { CargarLineas(); CargarModelos(); CargarNumeros(); };
        }

        private void CargarLineas()
        {
            try
            {
                // Cleared first so a second call does not duplicate entries.
                cboLinea.Items.Clear();
                foreach (DataRow fila in ConsultaModeloPintura.GetLineas().Rows)
                    cboLinea.Items.Add(fila["Linea"].ToString());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar las líneas: " + ex.Message, "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarModelos()
        {
            try
            {
                gridModelos.DataSource = ConsultaModeloPintura.GetModelos();
                // Must run after binding, since it inspects the grid's current columns.
                OcultarBinarios(gridModelos);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los modelos: " + ex.Message, "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarNumeros()
        {
            try
            {
                gridNumeros.DataSource = ConsultaModeloPintura.GetNumPart();
                OcultarBinarios(gridNumeros);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los números de parte: " + ex.Message, "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Images and documents are shown in the picture box, not in the grid.
        /// </summary>
        private static void OcultarBinarios(DataGridView grid)
        {
            // Any byte[] column is hidden, whatever its name, e.g. both Imagen and IMG.
            foreach (DataGridViewColumn columna in grid.Columns)
                if (columna.ValueType == typeof(byte[])) columna.Visible = false;
        }

        private static byte[] Bytes(DataRowView fila, string columna)
        {
            // Returns null when the column is missing or the value is DBNull, because the as-cast
            // yields null.
            return fila.Row.Table.Columns.Contains(columna) ? fila[columna] as byte[] : null;
        }

        private static void Mostrar(PictureBox pic, byte[] datos)
        {
            // The previous bitmap is disposed before being replaced, so its GDI+ resources are
            // released on every selection change.
            pic.Image?.Dispose();
            pic.Image = null;
            // Null or empty bytes just leave the box blank.
            if (datos == null || datos.Length == 0) return;
            try
            {
                // An image from FromStream needs its stream kept open. Copying it into a new
                // Bitmap lets both the stream and the source image be disposed here.
                using (var ms = new MemoryStream(datos))
                using (var img = Image.FromStream(ms))
                    pic.Image = new Bitmap(img);
            }
            catch (ArgumentException)
            {
                // Bytes that are not an image are kept as stored but not shown.
            }
        }

        private static byte[] ElegirImagen(IWin32Window dueno)
        {
            // Returns null on cancel, and callers then keep the current image.
            using (var dialogo = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp|Todos|*.*" })
                return dialogo.ShowDialog(dueno) == DialogResult.OK ? File.ReadAllBytes(dialogo.FileName) : null;
        }

        private void Ejecutar(Func<bool> accion, string mensaje, Action recargar)
        {
            try
            {
                // A false result shows the no-change message instead of the success text. The
                // reload runs in both cases, but it is skipped when anything throws.
                MessageBox.Show(accion() ? mensaje : "No se realizó ningún cambio.", "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Information);
                recargar();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al guardar: " + ex.Message, "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---- Modelos ----

        private void gridModelos_SelectionChanged(object sender, EventArgs e)
        {
            // Continues only for a selected row bound to a DataRowView. When the selection is
            // cleared, the fields keep whatever they hold.
            if (!((gridModelos.SelectedRows.Count > 0 ? gridModelos.SelectedRows[0] : null)?.DataBoundItem is DataRowView fila)) return;
            modeloSeleccionado = fila["NombreModelo"].ToString();
            txtModelo.Text = modeloSeleccionado;
            // Text is set directly because the DropDown style accepts a line that is not in the
            // list.
            cboLinea.Text = fila["Linea"].ToString();
            // The stored image is kept so a modification without a new image does not clear it.
            imagenModelo = Bytes(fila, "Imagen");
            Mostrar(picModelo, imagenModelo);
        }

        private bool ModeloCompleto()
        {
            // Only presence is checked here; callers trim the values before saving.
            if (string.IsNullOrWhiteSpace(txtModelo.Text) || string.IsNullOrWhiteSpace(cboLinea.Text))
            {
                MessageBox.Show("Captura el modelo y la línea.", "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private void btnAgregarModelo_Click(object sender, EventArgs e)
        {
            if (!ModeloCompleto()) return;
            string nombre = txtModelo.Text.Trim();
            try
            {
                // A failed lookup aborts the insert instead of risking a duplicate.
                if (ConsultaModeloPintura.Existe(nombre))
                {
                    MessageBox.Show("El modelo " + nombre + " ya existe.", "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al buscar el modelo: " + ex.Message, "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The current imagenModelo is sent. For example, select model A with an image, type B
            // and press Agregar, and B is stored with A's image.
            Ejecutar(() => ConsultaModeloPintura.Alta(nombre, imagenModelo, cboLinea.Text.Trim()), "Modelo agregado.", () => { CargarModelos(); LimpiarModelo(); });
        }

        private void btnModificarModelo_Click(object sender, EventArgs e)
        {
            // The old name is the key and the text box gives the new one, so selecting M1, typing
            // M2 and pressing Modificar renames M1 to M2.
            if (string.IsNullOrWhiteSpace(modeloSeleccionado) || !ModeloCompleto()) return;
            string anterior = modeloSeleccionado;
            Ejecutar(() => ConsultaModeloPintura.Modificar(anterior, txtModelo.Text.Trim(), imagenModelo, cboLinea.Text.Trim()), "Modelo modificado.", () => { CargarModelos(); LimpiarModelo(); });
        }

        private void btnEliminarModelo_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(modeloSeleccionado)) return;
            if (MessageBox.Show("¿Eliminar el modelo " + modeloSeleccionado + "?", "Modelos pintura", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            string nombre = modeloSeleccionado;
            Ejecutar(() => ConsultaModeloPintura.Baja(nombre), "Modelo eliminado.", CargarModelos);
            // Runs after Ejecutar whether or not the delete succeeded.
            LimpiarModelo();
        }

        private void LimpiarModelo()
        {
            modeloSeleccionado = null;
            txtModelo.Text = cboLinea.Text = "";
            imagenModelo = null;
            Mostrar(picModelo, null);
            // Clearing fires SelectionChanged, but the handler returns early with no selected row,
            // so the emptied fields stay empty.
            gridModelos.ClearSelection();
        }

        // ---- Números de parte ----

        private void gridNumeros_SelectionChanged(object sender, EventArgs e)
        {
            if (!((gridNumeros.SelectedRows.Count > 0 ? gridNumeros.SelectedRows[0] : null)?.DataBoundItem is DataRowView fila)) return;
            // Shows the key and the IMG bytes. Editing the text then saving stores the image under
            // the typed number.
            txtNumParte.Text = fila["NumParteClave"].ToString();
            imagenNumero = Bytes(fila, "IMG");
            Mostrar(picNumero, imagenNumero);
        }

        private void btnGuardarNumero_Click(object sender, EventArgs e)
        {
            string numero = txtNumParte.Text.Trim();
            // Unlike models, a part number cannot be saved without an image.
            if (string.IsNullOrWhiteSpace(numero) || imagenNumero == null)
            {
                MessageBox.Show("Captura el número de parte y elige su imagen.", "Modelos pintura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            byte[] datos = imagenNumero;
            // Upsert: ExisteNum picks update or insert. It runs inside the action, so a failed
            // lookup is reported as a save error.
            Ejecutar(() => ConsultaModeloPintura.ExisteNum(numero)
                    ? ConsultaModeloPintura.ModificarNum(numero, datos)
                    : ConsultaModeloPintura.AltaNum(numero, datos),
                "Imagen del número de parte guardada.", () => { CargarNumeros(); gridNumeros.ClearSelection(); LimpiarNumero(); });
        }

        private void btnEliminarNumero_Click(object sender, EventArgs e)
        {
            // Deletes by the typed text, which may differ from the selected row.
            string numero = txtNumParte.Text.Trim();
            if (string.IsNullOrWhiteSpace(numero)) return;
            if (MessageBox.Show("¿Eliminar el número de parte " + numero + "?", "Modelos pintura", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Ejecutar(() => ConsultaModeloPintura.BajaNum(numero), "Número de parte eliminado.", CargarNumeros);
            // Clears the fields even when the delete failed.
            LimpiarNumero();
        }

        private void LimpiarNumero()
        {
            txtNumParte.Text = "";
            imagenNumero = null;
            Mostrar(picNumero, null);
        }

        // ---- Diseño ----

        private static TabPage CrearPestana(string titulo, DataGridView grid, Control[] datos, Button[] botones)
        {
            // Data fields stack top-down without wrapping in a 330-pixel panel docked right.
            // Buttons sit in a 56-pixel strip docked at the bottom.
            var panelDatos = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 330, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8) };
            panelDatos.Controls.AddRange(datos);
            var panelBotones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6) };
            panelBotones.Controls.AddRange(botones);
            var pestana = new TabPage(titulo) { BackColor = Color.FromArgb(60, 60, 60) };
            pestana.Controls.Add(grid);
            pestana.Controls.Add(panelDatos);
            pestana.Controls.Add(panelBotones);
            return pestana;
        }

        /// <summary>
        /// The Fill tab control is added before the docked footer and header. WinForms docks the
        /// last-added controls first, so the edges are reserved and the tabs take the remaining
        /// space.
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
                Text = "Modelos de pintura",
                TextAlign = ContentAlignment.MiddleCenter
            };
            var fuente = new Font("Microsoft Sans Serif", 12F);

            gridModelos = CrearGrid();
            gridModelos.SelectionChanged += gridModelos_SelectionChanged;
            txtModelo = new TextBox { Width = 300, Font = fuente };
            cboLinea = new ComboBox { Width = 300, Font = fuente, DropDownStyle = ComboBoxStyle.DropDown };
            picModelo = new PictureBox { Width = 300, Height = 220, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DimGray };
            var pestanaModelos = CrearPestana("Modelos", gridModelos,
                new Control[] { CrearEtiqueta("Modelo"), txtModelo, CrearEtiqueta("Línea"), cboLinea, CrearEtiqueta("Imagen"), picModelo },
                new[]
                {
                    CrearBoton("Agregar", btnAgregarModelo_Click),
                    CrearBoton("Modificar", btnModificarModelo_Click),
                    CrearBoton("Eliminar", btnEliminarModelo_Click),
                    CrearBoton("Imagen...", (s, e) => { byte[] datos = ElegirImagen(this); if (datos != null) { imagenModelo = datos; Mostrar(picModelo, datos); } }),
                    CrearBoton("Limpiar", (s, e) => LimpiarModelo())
                });

            gridNumeros = CrearGrid();
            gridNumeros.SelectionChanged += gridNumeros_SelectionChanged;
            txtNumParte = new TextBox { Width = 300, Font = fuente };
            picNumero = new PictureBox { Width = 300, Height = 220, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.DimGray };
            var pestanaNumeros = CrearPestana("Números de parte", gridNumeros,
                new Control[] { CrearEtiqueta("Número de parte"), txtNumParte, CrearEtiqueta("Imagen"), picNumero },
                new[]
                {
                    CrearBoton("Guardar", btnGuardarNumero_Click),
                    CrearBoton("Eliminar", btnEliminarNumero_Click),
                    CrearBoton("Imagen...", (s, e) => { byte[] datos = ElegirImagen(this); if (datos != null) { imagenNumero = datos; Mostrar(picNumero, datos); } })
                });

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = fuente };
            tabs.TabPages.Add(pestanaModelos);
            tabs.TabPages.Add(pestanaNumeros);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6), FlowDirection = FlowDirection.RightToLeft };
            pie.Controls.Add(CrearBoton("Cerrar", (s, e) => Close()));

            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1200, 720);
            Controls.Add(tabs);
            Controls.Add(pie);
            Controls.Add(header);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "ModeloPaint";
            Text = "Modelos de pintura";
        }
    }
}
