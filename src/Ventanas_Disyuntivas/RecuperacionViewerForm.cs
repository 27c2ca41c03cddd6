/*
 * A maximized, borderless window that lists the Recuperacion table in a read-only grid with a
 * free-text search box. The constructor lets the designer create the header and footer, then
 * builds a content panel with a search row and the grid in code and hooks up events.
 * LayoutContenido places that panel between the header's bottom edge and the footer's top edge
 * whenever the form or either of those controls changes size. Data loads when the form is shown,
 * on F5 and on the Recargar button. Each load replaces the DataTable and DataView, and each edit
 * of the search text rebuilds the view's RowFilter across all eight columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using MySql.Data.MySqlClient;

namespace BelreVex.Ventanas_Disyuntivas
{
    public class RecuperacionViewerForm : Form
    {
        private Panel panelContenido;
        private Panel panelTopInterno;
        private TextBox txtBuscar;
        private Button btnReload;
        private DataGridView grid;
        /// <summary>
        /// Both fields are replaced on every successful LoadData. _view stays null until the first
        /// load, which ApplyFilter checks before touching it.
        /// </summary>
        private DataTable _dt;
        private DataView _view;
        private PictureBox picHeader;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnCancelar5;
        private ToolStripSeparator toolStripSeparator3;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Order matters: InitializeComponent must create picHeader and tlstrpFooter before
        /// LayoutContenido can measure them. ConectarEventos needs txtBuscar and btnReload, which
        /// only exist once ConstruirUIContenido has run. ConectarEventos subscribes LoadData to
        /// Shown before the layout handler here, so on Shown the data loads first and the layout
        /// runs second.
        /// </summary>
        public RecuperacionViewerForm()
        {
            InitializeComponent();
            ConstruirUIContenido();
            ConectarEventos();
            this.Shown += (s, e) => LayoutContenido();
            this.Resize += (s, e) => LayoutContenido();
            this.SizeChanged += (s, e) => LayoutContenido();

            // Maximizing raises the resize events, which run LayoutContenido with the new client
            // size.
            this.WindowState = FormWindowState.Maximized;

            if (picHeader != null) picHeader.SizeChanged += (s, e) => LayoutContenido();
            if (tlstrpFooter != null) tlstrpFooter.SizeChanged += (s, e) => LayoutContenido();
        }

        private void ConstruirUIContenido()
        {
            panelContenido = new Panel();
            // This padding is temporary; LayoutContenido resets it to empty and positions the
            // panel explicitly.
            panelContenido.Padding = new Padding(12, 100, 12, 110);

            panelTopInterno = new Panel();
            Label lblBuscar = new Label { Text = "Buscar:", AutoSize = true, Left = 6, Top = 14, ForeColor = Color.White };
            txtBuscar = new TextBox { Left = 65, Top = 10, Width = 420 };
            btnReload = new Button { Text = "Recargar", AutoSize = true, Left = 495, Top = 8, ForeColor = Color.White };

            panelTopInterno.Controls.Add(lblBuscar);
            panelTopInterno.Controls.Add(txtBuscar);
            panelTopInterno.Controls.Add(btnReload);

            grid = new DataGridView
            {
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoGenerateColumns = true
            };

            // The grid is added before the top panel. Docking is processed from the last-added
            // control, so the top panel claims its 48-pixel strip first and the Fill grid takes
            // the rest.
            panelContenido.Controls.Add(grid);
            panelContenido.Controls.Add(panelTopInterno);
            this.Controls.Add(panelContenido);
        }

        private void LayoutContenido()
        {
            if (panelContenido == null || grid == null) return;

            panelContenido.Dock = DockStyle.None;
            panelContenido.Margin = Padding.Empty;
            panelContenido.Padding = Padding.Empty;

            // At designer size the header's Bottom is -4 + 96 = 92 and the footer's Top is 600 in
            // a 700-high client area. That places the panel at y 92 with a height of 508.
            int top = (picHeader != null && picHeader.Visible) ? picHeader.Bottom : 0;
            int bottom = (tlstrpFooter != null && tlstrpFooter.Visible) ? tlstrpFooter.Top : ClientSize.Height;
            // If the footer sits above the header in a very small window, the panel extends to the
            // client bottom instead; a negative height is clamped to 0.
            if (bottom < top) bottom = ClientSize.Height;

            int altura = bottom - top;
            if (altura < 0) altura = 0;

            panelContenido.Location = new Point(0, top);
            panelContenido.Size = new Size(ClientSize.Width, altura);
            panelContenido.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            if (panelTopInterno != null)
            {
                panelTopInterno.Dock = DockStyle.Top;
                panelTopInterno.Height = 48;
            }

            grid.Dock = DockStyle.Fill;
            grid.Margin = Padding.Empty;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // BringToFront keeps the panel above the designer-created header and footer if they
            // overlap.
            panelContenido.BringToFront();
        }

        private void ConectarEventos()
        {
            this.Shown += (s, e) => LoadData();

            // KeyPreview lets the form see Ctrl+F and F5 even while the grid or the text box has
            // focus.
            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.F)
                {
                    txtBuscar.Focus();
                    txtBuscar.SelectAll();
                }
                if (e.KeyCode == Keys.F5)
                {
                    LoadData();
                }
            };
            txtBuscar.TextChanged += (s, e) => ApplyFilter();
            btnReload.Click += (s, e) => LoadData();
        }

        /// <summary>
        /// On any exception, the message box reports it and _dt, _view and the grid keep their
        /// previous contents, because they are only replaced after Fill succeeds.
        /// </summary>
        private void LoadData()
        {
            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    string q = @"
                        SELECT
                            Id,
                            Fecha,
                            Hora,
                            NombreOperador,
                            EtiquetaSup,
                            InfoQR,
                            EtiquetaInf,
                            TipoOperacion
                        FROM Recuperacion
                        ORDER BY Fecha DESC, Hora DESC, Id DESC;";
                    using (var adapter = new MySqlDataAdapter(q, conn))
                    {
                        var tmp = new DataTable();
                        adapter.Fill(tmp);

                        _dt = tmp;
                        _view = new DataView(_dt);

                        // Clearing the source first unbinds the old view before the new one
                        // generates its columns.
                        grid.DataSource = null;
                        grid.DataSource = _view;

                        if (grid.Columns.Contains("NombreOperador")) grid.Columns["NombreOperador"].HeaderText = "Operador";
                        if (grid.Columns.Contains("EtiquetaSup")) grid.Columns["EtiquetaSup"].HeaderText = "Etiqueta Superior";
                        if (grid.Columns.Contains("InfoQR")) grid.Columns["InfoQR"].HeaderText = "Info Etiqueta Superior";
                        if (grid.Columns.Contains("EtiquetaInf")) grid.Columns["EtiquetaInf"].HeaderText = "Etiqueta Inferior";
                        if (grid.Columns.Contains("TipoOperacion")) grid.Columns["TipoOperacion"].HeaderText = "Tipo de Operación";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error cargando tabla Recuperacion:\n" + ex.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The filter builds an OR of CONVERT-to-string LIKE tests over every column. For the input
        /// ab'c, the quote is doubled and the Id term becomes CONVERT([Id], 'System.String') LIKE
        /// '%ab''c%'.
        /// </summary>
        private void ApplyFilter()
        {
            if (_view == null) return;
            string filtroTexto = (txtBuscar.Text ?? "").Trim();

            if (string.IsNullOrEmpty(filtroTexto))
            {
                _view.RowFilter = "";
            }
            else
            {
                string esc = filtroTexto.Replace("'", "''");
                var cols = new[] { "Id", "Fecha", "Hora", "NombreOperador", "EtiquetaSup", "InfoQR", "EtiquetaInf", "TipoOperacion" };
                var or = string.Join(" OR ", cols.Select(c => $"CONVERT([{c}], 'System.String') LIKE '%{esc}%'"));
                // Setting RowFilter throws when the text makes an invalid expression, for example
                // a * or % wildcard in the middle of a LIKE pattern. The catch clears the filter
                // so that all rows show.
                try
                {
                    _view.RowFilter = or;
                }
                catch
                {
                    _view.RowFilter = "";
                }
            }
        }

        private void btnCancelar5_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout: a header picture, a bottom strip with one button between two separators
        /// wired to btnCancelar5_Click, and a 1940x700 dark gray borderless form.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RecuperacionViewerForm));
            this.picHeader = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();

            this.btnCancelar5 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            ((System.ComponentModel.ISupportInitialize)(this.picHeader)).BeginInit();

            this.tlstrpFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // picHeader
            // 
            this.picHeader.BackColor = System.Drawing.Color.SteelBlue;
            this.picHeader.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picHeader.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picHeader.Location = new System.Drawing.Point(-308, -4);
            this.picHeader.Name = "a";
            this.picHeader.Size = new System.Drawing.Size(2301, 96);
            this.picHeader.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picHeader.TabIndex = 33;
            this.picHeader.TabStop = false;
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnCancelar5,
            this.toolStripSeparator3});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 600);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1940, 100);
            this.tlstrpFooter.TabIndex = 35;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnCancelar5
            // 
            this.btnCancelar5.AutoSize = false;
            this.btnCancelar5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar5.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar5.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar5.Image")));
            this.btnCancelar5.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar5.Name = "btnCancelar5";
            this.btnCancelar5.Size = new System.Drawing.Size(97, 97);
            this.btnCancelar5.Text = "Aceptarl";
            this.btnCancelar5.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar5.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar5.Click += new System.EventHandler(this.btnCancelar5_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // RecuperacionViewerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(1940, 700);
            this.ControlBox = false;
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picHeader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "RecuperacionViewerForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RecuperacionViewerForm";
            ((System.ComponentModel.ISupportInitialize)(this.picHeader)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
