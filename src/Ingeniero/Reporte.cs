/*
 * Loads the whole report table into a DataView bound to the grid and narrows it in memory as the
 * user types, so searching sends no further queries. In GP12 mode the rows come from a direct
 * query here; otherwise Reporte_esta.GetReportes supplies them. Reload and delete both end in
 * CargarReporte, which reapplies the current search text to the new view.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Production records (menu "Reportes"): shows the station's report table (ReportePaint in GP12,
    /// Reporte otherwise) with a text filter, and empties it through ConsultaReportePintura.Eliminar
    /// or ConsultaReporte.Eliminar.
    /// </summary>
    public class Reporte : Form
    {
        private DataGridView dgvReporte;
        private Label lblBuscar;
        private TextBox txtBuscar;
        private Label lblTotal;
        private ToolStrip tlstrpFooter;
        private ToolStripButton btnRecargar;
        private ToolStripButton btnEliminar;
        private ToolStripButton btnCancelar;
        /// <summary>
        /// View over the last loaded table. It stays null until the first load succeeds, and
        /// AplicarFiltro does nothing while it is null.
        /// </summary>
        private DataView _vista;

        /// <summary>
        /// Read on every use, so loading and deleting follow the mode current at that moment.
        /// </summary>
        private static bool EsPintura => Program.modo == "GP12";

        public Reporte()
        {
            InitializeComponent();
            CargarReporte();
        }

        private void InitializeComponent()
        {
            lblBuscar = new Label { Text = "Buscar:", Location = new Point(12, 15), AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 14F) };
            txtBuscar = new TextBox { Location = new Point(100, 12), Size = new Size(400, 30), Font = new Font("Microsoft Sans Serif", 14F) };
            txtBuscar.TextChanged += (s, e) => AplicarFiltro();
            lblTotal = new Label { Location = new Point(520, 15), Size = new Size(300, 25), ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            dgvReporte = new DataGridView
            {
                Location = new Point(12, 55),
                Size = new Size(1000, 500),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                RowHeadersVisible = false
            };

            btnRecargar = new ToolStripButton { Text = "Recargar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnEliminar = new ToolStripButton { Text = "Eliminar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCancelar = new ToolStripButton { Text = "Cerrar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnRecargar.Click += (s, e) => CargarReporte();
            btnEliminar.Click += btnEliminar_Click;
            btnCancelar.Click += (s, e) => Close();
            tlstrpFooter = new ToolStrip { Dock = DockStyle.Bottom, AutoSize = false, Height = 60, BackColor = Color.SteelBlue, GripStyle = ToolStripGripStyle.Hidden };
            tlstrpFooter.Items.AddRange(new ToolStripItem[] { btnRecargar, new ToolStripSeparator(), btnEliminar, new ToolStripSeparator(), btnCancelar });

            Controls.AddRange(new Control[] { lblBuscar, txtBuscar, lblTotal, dgvReporte, tlstrpFooter });
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(1024, 630);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Reportes";
        }

        private void CargarReporte()
        {
            try
            {
                DataTable dt;
                if (EsPintura)
                {
                    dt = new DataTable();
                    using (MySqlConnection conn = Conexion.ObtenerConexion())
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter("SELECT * FROM ReportePaint ORDER BY id DESC", conn))
                        adapter.Fill(dt);
                }
                else
                {
                    dt = Reporte_esta.GetReportes();
                }
                // A new view is built on each load, so the filter must be reapplied below.
                _vista = new DataView(dt);
                dgvReporte.DataSource = _vista;
                AplicarFiltro();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar el reporte: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Keeps the rows where any text column contains the typed text.
        /// </summary>
        private void AplicarFiltro()
        {
            if (_vista == null) return;
            // Escapes the text for a RowFilter LIKE literal: a quote is doubled, and [, % and *
            // are bracketed so they match literally. For example, "50%" becomes "50[%]".
            string texto = txtBuscar.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
            var columnas = _vista.Table.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(string));
            // Only string columns are searched. If the table has none, the joined filter is empty
            // and every row stays visible.
            _vista.RowFilter = texto == "" ? "" : string.Join(" OR ", columnas.Select(c => $"[{c.ColumnName}] LIKE '%{texto}%'"));
            lblTotal.Text = "Registros: " + _vista.Count;
        }

        private void btnEliminar_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("¿Eliminar TODOS los registros del reporte?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            try
            {
                bool ok = EsPintura ? ConsultaReportePintura.Eliminar() : ConsultaReporte.Eliminar();
                MessageBox.Show(ok ? "Registros eliminados." : "No había registros que eliminar.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reloads even after an error, so the grid shows what the table now holds.
            CargarReporte();
        }
    }
}
