/*
 * Builds its controls in code and loads the defect names into the grid at once. Picking a row
 * copies its NombreDefecto into the text box and into _seleccionado, the name that Modificar and
 * Eliminar act on. Agregar uses only the typed text. Every action that reaches the database ends
 * by reloading the grid, so the list shows the table after the change or after the failed attempt.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Paint defect catalogue (GP12, menu "Defectos"): lists DefectoPaint and adds, renames and
    /// deletes defect names through Consultadefectos. The operator screens number the defects in
    /// the order this table returns them.
    /// </summary>
    public class Defectos : Form
    {
        private DataGridView dgvDefectos;
        private Label lblNombre;
        private TextBox txtNombre;
        private Button btnAgregar;
        private Button btnModificar;
        private Button btnEliminar;
        private ToolStrip tlstrpFooter;
        private ToolStripButton btnCancelar;
        /// <summary>
        /// Name of the row last picked, used as the key for renaming and deleting; it is null after
        /// each reload until a row is selected.
        /// </summary>
        private string _seleccionado;

        public Defectos()
        {
            InitializeComponent();
            CargarDefectos();
        }

        private void InitializeComponent()
        {
            dgvDefectos = new DataGridView
            {
                Location = new Point(12, 12),
                Size = new Size(460, 420),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
            dgvDefectos.SelectionChanged += dgvDefectos_SelectionChanged;

            lblNombre = new Label { Text = "Defecto:", Location = new Point(490, 15), AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 14F) };
            txtNombre = new TextBox { Location = new Point(490, 45), Size = new Size(280, 30), Font = new Font("Microsoft Sans Serif", 14F) };
            btnAgregar = new Button { Text = "Agregar", Location = new Point(490, 95), Size = new Size(280, 45), BackColor = Color.SteelBlue, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold) };
            btnModificar = new Button { Text = "Modificar", Location = new Point(490, 150), Size = new Size(280, 45), BackColor = Color.SteelBlue, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold) };
            btnEliminar = new Button { Text = "Eliminar", Location = new Point(490, 205), Size = new Size(280, 45), BackColor = Color.Firebrick, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold) };
            btnAgregar.Click += btnAgregar_Click;
            btnModificar.Click += btnModificar_Click;
            btnEliminar.Click += btnEliminar_Click;

            btnCancelar = new ToolStripButton { Text = "Cerrar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCancelar.Click += (s, e) => Close();
            tlstrpFooter = new ToolStrip { Dock = DockStyle.Bottom, AutoSize = false, Height = 60, BackColor = Color.SteelBlue, GripStyle = ToolStripGripStyle.Hidden };
            tlstrpFooter.Items.Add(btnCancelar);

            Controls.AddRange(new Control[] { dgvDefectos, lblNombre, txtNombre, btnAgregar, btnModificar, btnEliminar, tlstrpFooter });
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(790, 510);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Defectos";
        }

        /// <summary>
        /// Clears the selection before binding, so the row the grid selects on binding is the one
        /// shown in the text box.
        /// </summary>
        private void CargarDefectos()
        {
            txtNombre.Clear();
            _seleccionado = null;
            try
            {
                dgvDefectos.DataSource = Consultadefectos.GetDefectos();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los defectos: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void dgvDefectos_SelectionChanged(object sender, EventArgs e)
        {
            // Ignores events with no current row or before the NombreDefecto column exists, such
            // as when the grid is empty or not yet bound.
            if (dgvDefectos.CurrentRow == null || !dgvDefectos.Columns.Contains("NombreDefecto")) return;
            _seleccionado = Convert.ToString(dgvDefectos.CurrentRow.Cells["NombreDefecto"].Value);
            txtNombre.Text = _seleccionado;
        }

        private void btnAgregar_Click(object sender, EventArgs e)
        {
            string nombre = txtNombre.Text.Trim();
            if (nombre == "")
            {
                MessageBox.Show("Escriba el nombre del defecto.");
                return;
            }
            // Checked first, so a name already in the list is refused before Alta runs.
            if (Consultadefectos.Existe(nombre))
            {
                MessageBox.Show("El defecto ya existe.");
                return;
            }
            if (Consultadefectos.Alta(nombre))
                MessageBox.Show("Defecto agregado.");
            CargarDefectos();
        }

        private void btnModificar_Click(object sender, EventArgs e)
        {
            string nombre = txtNombre.Text.Trim();
            if (string.IsNullOrEmpty(_seleccionado) || nombre == "")
            {
                MessageBox.Show("Seleccione un defecto y escriba el nuevo nombre.");
                return;
            }
            // The old name, taken from the selected row, finds the defect; the text box gives the
            // new name.
            if (Consultadefectos.Modificar(_seleccionado, nombre))
                MessageBox.Show("Defecto modificado.");
            CargarDefectos();
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_seleccionado))
            {
                MessageBox.Show("Seleccione un defecto.");
                return;
            }
            // Only an explicit Yes goes on to the delete.
            if (MessageBox.Show("¿Eliminar el defecto \"" + _seleccionado + "\"?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // The grid is reloaded whether or not Baja reports success.
            if (Consultadefectos.Baja(_seleccionado))
                MessageBox.Show("Defecto eliminado.");
            CargarDefectos();
        }
    }
}
