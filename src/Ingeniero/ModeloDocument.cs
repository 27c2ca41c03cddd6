/*
 * Shows, for each part number, whether each document is attached, and attaches a PDF to the one
 * picked. The constructor builds the controls and loads the grid at once. The grid shows a SI/NO
 * view built from ConsultaModeloL21C.GetDoc rather than the blobs themselves. An upload reads the
 * whole chosen file, stores it through AgregarPDF under the selected part and column, and reloads
 * the view.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Model documentation (menu "DOCUMENTACION"): shows per ModeloPaint part number which of the
    /// three documents (3Z, HOI, HOE) are attached, and attaches a PDF to the chosen column through
    /// ConsultaModeloL21C.AgregarPDF.
    /// </summary>
    public class ModeloDocument : Form
    {
        /// <summary>
        /// These names are the source table's blob columns, the view's columns and the combo items.
        /// The picked item is therefore passed unchanged to AgregarPDF as the column name.
        /// </summary>
        private static readonly string[] Columnas = { "TRES_Z", "hoi", "hoe" };

        private DataGridView dgvDocumentos;
        private Label lblDocumento;
        private ComboBox comboBoxDocumento;
        private Button btnCargar;
        private ToolStrip tlstrpFooter;
        private ToolStripButton btnCancelar;

        public ModeloDocument()
        {
            InitializeComponent();
            CargarDocumentos();
        }

        private void InitializeComponent()
        {
            dgvDocumentos = new DataGridView
            {
                Location = new Point(12, 12),
                Size = new Size(560, 420),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
            lblDocumento = new Label { Text = "Documento:", Location = new Point(590, 15), AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 14F) };
            comboBoxDocumento = new ComboBox { Location = new Point(590, 45), Size = new Size(200, 30), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft Sans Serif", 14F) };
            comboBoxDocumento.Items.AddRange(Columnas);
            comboBoxDocumento.SelectedIndex = 0;
            btnCargar = new Button { Text = "Cargar PDF", Location = new Point(590, 95), Size = new Size(200, 45), BackColor = Color.SteelBlue, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold) };
            btnCargar.Click += btnCargar_Click;

            btnCancelar = new ToolStripButton { Text = "Cerrar", ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            btnCancelar.Click += (s, e) => Close();
            tlstrpFooter = new ToolStrip { Dock = DockStyle.Bottom, AutoSize = false, Height = 60, BackColor = Color.SteelBlue, GripStyle = ToolStripGripStyle.Hidden };
            tlstrpFooter.Items.Add(btnCancelar);

            Controls.AddRange(new Control[] { dgvDocumentos, lblDocumento, comboBoxDocumento, btnCargar, tlstrpFooter });
            BackColor = Color.FromArgb(60, 60, 60);
            ClientSize = new Size(810, 510);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Documentación por modelo";
        }

        /// <summary>
        /// Replaces each document blob by "SI"/"NO" so the grid shows only what is attached.
        /// </summary>
        private void CargarDocumentos()
        {
            try
            {
                DataTable doc = ConsultaModeloL21C.GetDoc();
                DataTable vista = new DataTable();
                vista.Columns.Add("numpart");
                foreach (string c in Columnas) vista.Columns.Add(c);
                foreach (DataRow r in doc.Rows)
                {
                    DataRow v = vista.NewRow();
                    v["numpart"] = r["numpart"];
                    foreach (string c in Columnas)
                        v[c] = r[c] is byte[] b && b.Length > 0 ? "SI" : "NO";
                    vista.Rows.Add(v);
                }
                dgvDocumentos.DataSource = vista;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al cargar la documentación: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCargar_Click(object sender, EventArgs e)
        {
            // CurrentRow, not the selection, picks the part. It is null when the grid has no rows.
            if (dgvDocumentos.CurrentRow == null)
            {
                MessageBox.Show("Seleccione un número de parte.");
                return;
            }
            string numpart = Convert.ToString(dgvDocumentos.CurrentRow.Cells["numpart"].Value);
            string columna = comboBoxDocumento.SelectedItem.ToString();

            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Title = "Seleccione el documento" })
            {
                // Cancelling the dialog returns before the reload. A saved, unmatched or failed
                // upload all reload the view.
                if (ofd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // A false result from AgregarPDF is reported as the part number not being
                    // found.
                    if (ConsultaModeloL21C.AgregarPDF(numpart, columna, File.ReadAllBytes(ofd.FileName)))
                        MessageBox.Show("Documento guardado.");
                    else
                        MessageBox.Show("No se encontró el número de parte.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error al guardar el documento: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            CargarDocumentos();
        }
    }
}
