/*
 * Maintains two lists on one tabbed form: plant users keyed by nómina, with a name and a user
 * type, and painters keyed by their name, each read and written through ConsultaUsuarios. Both
 * grids are filled on Load. Selecting a row copies it into the input fields. Each add, modify or
 * delete button checks those fields, calls the matching ConsultaUsuarios method and then reloads
 * its grid so it shows the stored state. The loaded users table is kept to check for a repeated
 * nómina before an insert and to seed the type list. Errors from loading and from most saves are
 * shown in a message box.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static BelreVex.Ingeniero.ControlesAdmin;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Users (MySQL Usuarios: nómina, nombre, tipo) and painters (MySQL Pintores) of the plant,
    /// listed, added, modified and deleted through ConsultaUsuarios. Stations take the user changes
    /// at their next login sync.
    /// </summary>
    public class MenuUsuarios : Form
    {
        private DataGridView gridUsuarios;
        private TextBox txtNomina;
        private TextBox txtNombre;
        private ComboBox cboTipo;
        private DataGridView gridPintores;
        private TextBox txtPintor;
        /// <summary>
        /// Last users table loaded, also bound as the grid's data source. It stays null until the
        /// first load succeeds, and while null NominaRegistrada reports no duplicate.
        /// </summary>
        private DataTable usuarios;

        public MenuUsuarios()
        {
            InitializeComponent();
            // Loading runs on Load rather than in the constructor, after InitializeComponent has
            // created the grids and the combo box it fills.
            Load += (s, e) => { CargarUsuarios(); CargarPintores(); };
        }

        private void CargarUsuarios()
        {
            try
            {
                usuarios = ConsultaUsuarios.GetUsuarios();
                gridUsuarios.DataSource = usuarios;
                // The type list offers the usual types plus any other already stored.
                cboTipo.Items.Clear();
                // Stored types "operador" and "Supervisor" give Operador, Ingeniero, Supervisor.
                // Distinct ignores case and keeps the first spelling it meets, and blank or null
                // types are dropped.
                foreach (string tipo in new[] { "Operador", "Ingeniero" }.Concat(usuarios.Rows.Cast<DataRow>()
                             .Select(r => r["TipoUsuario"]?.ToString())).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
                    cboTipo.Items.Add(tipo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los usuarios: " + ex.Message, "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CargarPintores()
        {
            try
            {
                gridPintores.DataSource = ConsultaUsuarios.GetPintores();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar los pintores: " + ex.Message, "Pintores", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void gridUsuarios_SelectionChanged(object sender, EventArgs e)
        {
            // Only a row bound to a DataRowView fills the fields. With no selection the fields
            // keep their text, so clearing the selection does not erase what was typed.
            if (!((gridUsuarios.SelectedRows.Count > 0 ? gridUsuarios.SelectedRows[0] : null)?.DataBoundItem is DataRowView fila)) return;
            txtNomina.Text = fila["Nomina"].ToString();
            txtNombre.Text = fila["Nombre"].ToString();
            cboTipo.Text = fila["TipoUsuario"].ToString();
        }

        private bool DatosUsuarioCompletos()
        {
            // All three inputs must hold non-blank text, and whitespace alone counts as missing.
            // The type may be free text because the combo box is DropDown style.
            if (string.IsNullOrWhiteSpace(txtNomina.Text) || string.IsNullOrWhiteSpace(txtNombre.Text) || string.IsNullOrWhiteSpace(cboTipo.Text))
            {
                MessageBox.Show("Captura nómina, nombre y tipo de usuario.", "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private bool NominaRegistrada(string nomina)
        {
            // The comparison ignores case, so "a100" matches a stored "A100". Only the table
            // loaded last is searched, not the database itself.
            return usuarios != null && usuarios.Rows.Cast<DataRow>().Any(r => string.Equals(r["Nomina"].ToString(), nomina, StringComparison.OrdinalIgnoreCase));
        }

        private void btnAgregar_Click(object sender, EventArgs e)
        {
            if (!DatosUsuarioCompletos()) return;
            // The nómina is trimmed before both the duplicate check and the insert, so " A100 " is
            // compared and stored as "A100".
            string nomina = txtNomina.Text.Trim();
            if (NominaRegistrada(nomina))
            {
                MessageBox.Show("La nómina " + nomina + " ya está registrada.", "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                if (ConsultaUsuarios.Alta(nomina, txtNombre.Text.Trim(), cboTipo.Text.Trim()))
                    MessageBox.Show("Usuario agregado.", "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The reload runs whether Alta returned true or false, so the grid and the
                // duplicate check reflect the database afterwards.
                CargarUsuarios();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al agregar el usuario: " + ex.Message, "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnModificar_Click(object sender, EventArgs e)
        {
            if (!DatosUsuarioCompletos()) return;
            try
            {
                // The nómina in the text box is the key, so only name and type change. A false
                // result is reported as no user with that nómina.
                if (ConsultaUsuarios.Modificar(txtNomina.Text.Trim(), txtNombre.Text.Trim(), cboTipo.Text.Trim()))
                    MessageBox.Show("Usuario modificado.", "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    MessageBox.Show("No existe un usuario con la nómina " + txtNomina.Text.Trim() + ".", "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CargarUsuarios();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al modificar el usuario: " + ex.Message, "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            string nomina = txtNomina.Text.Trim();
            if (string.IsNullOrWhiteSpace(nomina)) return;
            if (MessageBox.Show("¿Eliminar el usuario " + nomina + "?", "Usuarios", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                if (!ConsultaUsuarios.Baja(nomina))
                    MessageBox.Show("No existe un usuario con la nómina " + nomina + ".", "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Inputs are cleared before the reload whether or not Baja found a row.
                LimpiarUsuario();
                CargarUsuarios();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar el usuario: " + ex.Message, "Usuarios", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LimpiarUsuario()
        {
            txtNomina.Text = txtNombre.Text = cboTipo.Text = "";
            gridUsuarios.ClearSelection();
        }

        /// <summary>
        /// Name of the selected painter row, or null with no selection. Painter names act as their
        /// keys for rename and delete.
        /// </summary>
        private string PintorSeleccionado => ((gridPintores.SelectedRows.Count > 0 ? gridPintores.SelectedRows[0] : null)?.DataBoundItem as DataRowView)?["Nombre"]?.ToString();

        private void btnAgregarPintor_Click(object sender, EventArgs e)
        {
            string nombre = txtPintor.Text.Trim();
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                if (ConsultaUsuarios.ExistePintor(nombre))
                {
                    MessageBox.Show("El pintor " + nombre + " ya está registrado.", "Pintores", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The text box is emptied only when the insert reports success, so the typed name
                // remains on failure.
                if (ConsultaUsuarios.Altapintor(nombre)) txtPintor.Text = "";
                CargarPintores();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al agregar el pintor: " + ex.Message, "Pintores", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnModificarPintor_Click(object sender, EventArgs e)
        {
            string actual = PintorSeleccionado;
            string nuevo = txtPintor.Text.Trim();
            if (string.IsNullOrWhiteSpace(actual) || string.IsNullOrWhiteSpace(nuevo)) return;
            // The selected name identifies the painter and the text box supplies the new one.
            // Selecting a row copies its name into the text box, so the user edits that copy
            // before pressing Renombrar.
            if (ConsultaUsuarios.EditarPintor(actual, nuevo)) txtPintor.Text = "";
            CargarPintores();
        }

        private void btnEliminarPintor_Click(object sender, EventArgs e)
        {
            string nombre = PintorSeleccionado;
            if (string.IsNullOrWhiteSpace(nombre)) return;
            if (MessageBox.Show("¿Eliminar el pintor " + nombre + "?", "Pintores", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                ConsultaUsuarios.Bajapintor(nombre);
                CargarPintores();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar el pintor: " + ex.Message, "Pintores", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Each tab adds its Fill grid before its Bottom and Top panels. WinForms docks later-added
        /// controls first, so the panels claim their edges and the grid takes the space left. The
        /// form does the same with the tabs, the footer and the header.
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
                Text = "Usuarios y pintores",
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Usuarios
            gridUsuarios = CrearGrid();
            gridUsuarios.SelectionChanged += gridUsuarios_SelectionChanged;
            txtNomina = new TextBox { Width = 140, Font = new Font("Microsoft Sans Serif", 12F) };
            txtNombre = new TextBox { Width = 320, Font = new Font("Microsoft Sans Serif", 12F) };
            cboTipo = new ComboBox { Width = 180, Font = new Font("Microsoft Sans Serif", 12F), DropDownStyle = ComboBoxStyle.DropDown };
            var datosUsuario = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(6) };
            datosUsuario.Controls.AddRange(new Control[] { CrearEtiqueta("Nómina", 12), txtNomina, CrearEtiqueta("Nombre", 12), txtNombre, CrearEtiqueta("Tipo", 12), cboTipo });
            var botonesUsuario = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6) };
            botonesUsuario.Controls.Add(CrearBoton("Agregar", btnAgregar_Click));
            botonesUsuario.Controls.Add(CrearBoton("Modificar", btnModificar_Click));
            botonesUsuario.Controls.Add(CrearBoton("Eliminar", btnEliminar_Click));
            botonesUsuario.Controls.Add(CrearBoton("Limpiar", (s, e) => LimpiarUsuario()));
            var tabUsuarios = new TabPage("Usuarios") { BackColor = Color.FromArgb(60, 60, 60) };
            tabUsuarios.Controls.Add(gridUsuarios);
            tabUsuarios.Controls.Add(botonesUsuario);
            tabUsuarios.Controls.Add(datosUsuario);

            // Pintores
            gridPintores = CrearGrid();
            gridPintores.SelectionChanged += (s, e) => txtPintor.Text = PintorSeleccionado ?? "";
            txtPintor = new TextBox { Width = 320, Font = new Font("Microsoft Sans Serif", 12F) };
            var datosPintor = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(6) };
            datosPintor.Controls.AddRange(new Control[] { CrearEtiqueta("Nombre", 12), txtPintor });
            var botonesPintor = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6) };
            botonesPintor.Controls.Add(CrearBoton("Agregar", btnAgregarPintor_Click));
            botonesPintor.Controls.Add(CrearBoton("Renombrar", btnModificarPintor_Click));
            botonesPintor.Controls.Add(CrearBoton("Eliminar", btnEliminarPintor_Click));
            var tabPintores = new TabPage("Pintores") { BackColor = Color.FromArgb(60, 60, 60) };
            tabPintores.Controls.Add(gridPintores);
            tabPintores.Controls.Add(botonesPintor);
            tabPintores.Controls.Add(datosPintor);

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Microsoft Sans Serif", 12F) };
            tabs.TabPages.Add(tabUsuarios);
            tabs.TabPages.Add(tabPintores);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.SteelBlue, Padding = new Padding(6), FlowDirection = FlowDirection.RightToLeft };
            pie.Controls.Add(CrearBoton("Cerrar", (s, e) => Close()));

            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1000, 650);
            Controls.Add(tabs);
            Controls.Add(pie);
            Controls.Add(header);
            StartPosition = FormStartPosition.CenterScreen;
            Name = "MenuUsuarios";
            Text = "Usuarios";
        }
    }
}
