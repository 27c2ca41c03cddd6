/*
 * Displays a DataTable of work orders in a read-only, dark-themed grid inside a borderless window
 * with a title panel, a banner and a footer button that closes it. The constructor overrides the
 * designer layout, places the grid between banner and footer, and binds the table, whose column
 * names drive everything after that. A CellFormatting handler rewrites date and quantity cells as
 * they are painted. After binding completes, AplicarEstilosWOP sets headers, frozen columns,
 * widths, formats and alignment through helpers that skip missing columns, then sorts by the
 * hidden rn column.
 */
using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using System.Linq;

namespace BelreVex
{
    public class WOPForm : Form
    {
        private DataGridView dataGridView1;
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnAcSal;
        private ToolStripSeparator toolStripSeparator3;
        private PictureBox picBanner;
        private System.ComponentModel.IContainer components = null;

        public WOPForm(DataTable dt)
        {
            InitializeComponent();

            // These run after InitializeComponent, so they replace the designer's client size and
            // border. With no border, Size is also the client area used for the grid maths below.
            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            Text = string.Empty;
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(1700, 1030);
            this.BackColor = Color.FromArgb(60, 60, 60);

            // HEADER LABEL
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = Color.SteelBlue
            };

            var lblTitle = new Label
            {
                Text = "WOs elegibles por prioridad",
                ForeColor = Color.White,
                Font = new Font("Arial", 14, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };

            header.Controls.Add(lblTitle);
            // The grid's top offset below counts this panel's 50 pixels plus the banner height, so
            // changing either height moves the grid.
            this.Controls.Add(header);
            picBanner.Dock = DockStyle.Top;

            // DataGridView
            dataGridView1.Parent = this;

            // Sets the non-public DoubleBuffered property through reflection to cut flicker while
            // scrolling. Any failure is swallowed, and the grid then works without buffering.
            try { typeof(DataGridView).InvokeMember("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty, null, dataGridView1, new object[] { true }); } catch { }

            // top = 50 + 85 + 14 = 149. With a 1700x1030 client area the grid is 1700 - 28 = 1672 wide
            // and 1030 - 149 - 96 - 14 = 771 high.
            int top = header.Height + picBanner.Height + 14;
            // Used for the left, right and bottom margins alike.
            int pad = 14;

            dataGridView1.Location = new Point(pad, top);
            dataGridView1.Size = new Size(ClientSize.Width - pad * 2, ClientSize.Height - top - tlstrpFooter.Height - 14);
            // Anchoring to all four sides keeps these margins if the form is resized.
            dataGridView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            // Grid behavior
            dataGridView1.ReadOnly = true;
            // Columns are generated from the DataTable, so each column's Name equals the table's
            // column name, and every string lookup in this class depends on that.
            dataGridView1.AutoGenerateColumns = true;
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridView1.MultiSelect = false;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.ShowCellToolTips = true;

            // Prevent conflicting auto-size modes
            dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Rows start with a fixed 26-pixel template height, but AplicarEstilosWOP switches
            // them to AllCellsExceptHeaders once binding completes.
            dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            dataGridView1.RowTemplate.Height = 26;

            // Header style
            dataGridView1.EnableHeadersVisualStyles = false;
            dataGridView1.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            dataGridView1.ColumnHeadersDefaultCellStyle.BackColor = Color.SteelBlue;
            dataGridView1.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dataGridView1.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            dataGridView1.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridView1.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // Auto header height lets the header text that the helpers set to wrap take more than
            // one line.
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

            // Dark theme
            dataGridView1.BackgroundColor = Color.FromArgb(50, 50, 50);
            dataGridView1.BorderStyle = BorderStyle.None;
            dataGridView1.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            dataGridView1.GridColor = Color.FromArgb(80, 80, 80);

            dataGridView1.DefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            dataGridView1.DefaultCellStyle.ForeColor = Color.WhiteSmoke;
            dataGridView1.DefaultCellStyle.BackColor = Color.FromArgb(36, 36, 36);
            dataGridView1.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 130, 180);
            dataGridView1.DefaultCellStyle.SelectionForeColor = Color.White;
            dataGridView1.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridView1.DefaultCellStyle.Padding = new Padding(4, 2, 4, 2);
            dataGridView1.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            dataGridView1.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(46, 46, 46);

            dataGridView1.DataSource = dt;
            dataGridView1.CellToolTipTextNeeded += dataGridView1_CellToolTipTextNeeded;

            // Runs for each cell every time it is painted, and header cells arrive with index -1
            // and are skipped. When FormattingApplied is set, the grid shows e.Value as given and
            // does not use the column's Format string.
            dataGridView1.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var grid = (DataGridView)s;
                string col = grid.Columns[e.ColumnIndex].Name;

                // Dates: show as date only
                DateTime date;
                // Date columns take three routes. A DateTime value is written as yyyy-MM-dd. A
                // string that DateTime.TryParse reads under the current culture is rewritten the
                // same way. Any other string keeps only the text before its first space.
                if ((col == "SHIPDATE" || col == "CreateDate") && e.Value != null && e.Value != DBNull.Value)
                {
                    if (e.Value is DateTime d)
                    {
                        date = d;
                        e.Value = date.ToString("yyyy-MM-dd");
                        e.FormattingApplied = true;
                    }
                    else
                    {
                        string str = e.Value.ToString();
                        if (DateTime.TryParse(str, out var parsed))
                        {
                            e.Value = parsed.ToString("yyyy-MM-dd");
                            e.FormattingApplied = true;
                        }
                        else
                        {
                            // truncate anything after a space
                            int idx = str.IndexOf(' ');
                            // Requiring idx > 0 leaves text with no space, or text starting with a
                            // space, to the grid's normal formatting. For example, "abc def" shows
                            // as "abc".
                            if (idx > 0)
                            {
                                e.Value = str.Substring(0, idx);
                                e.FormattingApplied = true;
                            }
                        }
                    }
                }

                // Numeric columns: show integers
                if (col == "FGCantPlan" || col == "FGCantOK" || col == "FGCantScr" || col == "QuantityRealese" || col == "PassedQtySum")
                {
                    // A value whose text decimal.TryParse accepts is cut toward zero and shown
                    // with group separators: 1234.9 becomes "1,234" and -2.7 becomes "-2" under
                    // en-US. DBNull and non-numeric text are left to the column style from
                    // SetIntFormatSafe.
                    if (e.Value != null && e.Value != DBNull.Value && decimal.TryParse(e.Value.ToString(), out decimal val))
                    {
                        e.Value = Decimal.Truncate(val).ToString("N0");
                        e.FormattingApplied = true;
                    }
                }
            };

            dataGridView1.DataBindingComplete += (s, e) => AplicarEstilosWOP(dataGridView1);
        }

        /// <summary>
        /// Every step looks columns up by the table's names and skips any the table lacks.
        /// </summary>
        private void AplicarEstilosWOP(DataGridView grid)
        {
            if (grid == null || grid.Columns == null) return;

            // Clear all frozen columns first
            foreach (DataGridViewColumn col in grid.Columns)
            {
                // Clearing Frozen and AutoSizeMode first lets repeated runs start from the same
                // state. This matters because SetupFillWrapSafe chooses Fill or DisplayedCells
                // from the Frozen flag.
                col.Frozen = false;
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.NotSet;
            }

            // Apply friendly headers
            if (grid.Columns.Contains("Work Order")) grid.Columns["Work Order"].HeaderText = "WO";
            // Only HeaderText changes and the Name stays, so later lookups still use the table's
            // names.
            if (grid.Columns.Contains("Número Parte")) grid.Columns["Número Parte"].HeaderText = "No. Parte";
            if (grid.Columns.Contains("SHIPDATE")) grid.Columns["SHIPDATE"].HeaderText = "Ship Date";

            // Freeze key read-only columns
            if (grid.Columns.Contains("Work Order")) grid.Columns["Work Order"].Frozen = true;
            // A DataGridView also freezes every column displayed to the left of a frozen one, so
            // those columns stay fixed while scrolling as well.
            if (grid.Columns.Contains("Número Parte")) grid.Columns["Número Parte"].Frozen = true;

            // Apply AutoSize / FillWeight AFTER freezing
            SetupFillWrapSafe(grid, "Work Order", fillWeight: 140f, minWidth: 120, align: DataGridViewContentAlignment.MiddleCenter);
            SetupFillWrapSafe(grid, "Número Parte", fillWeight: 220f, minWidth: 180, align: DataGridViewContentAlignment.MiddleLeft);
            // SHIPDATE is not frozen, so it gets Fill with weight 160. The two frozen columns
            // above fall back to DisplayedCells with their minimum widths.
            SetupFillWrapSafe(grid, "SHIPDATE", fillWeight: 160f, minWidth: 140, align: DataGridViewContentAlignment.MiddleCenter);

            // RAN preferred
            if (grid.Columns.Contains("U_OPTM_RAN"))
                SetupFillWrapSafe(grid, "U_OPTM_RAN", fillWeight: 180f, minWidth: 160, align: DataGridViewContentAlignment.MiddleCenter);
            else if (grid.Columns.Contains("RAN"))
                SetupFillWrapSafe(grid, "RAN", fillWeight: 180f, minWidth: 160, align: DataGridViewContentAlignment.MiddleCenter);

            // Long description column
            if (grid.Columns.Contains("Descripción"))
            {
                var c = grid.Columns["Descripción"];
                if (c.DefaultCellStyle == null) c.DefaultCellStyle = new DataGridViewCellStyle();
                c.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                // Raises the weight to at least 220 and keeps a larger one, so a default 100
                // becomes 220.
                if (c.FillWeight < 220f) c.FillWeight = 220f;
            }

            // Row height
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            // Format date and numeric columns
            SetDateOnlyFormatSafe(grid, "SHIPDATE", "yyyy-MM-dd");
            SetDateOnlyFormatSafe(grid, "CreateDate", "yyyy-MM-dd");
            // Format N0 and NullValue "0" apply to cells the CellFormatting handler leaves alone,
            // so a DBNull quantity shows as 0.
            SetIntFormatSafe(grid, "FGCantPlan");
            SetIntFormatSafe(grid, "FGCantOK");
            SetIntFormatSafe(grid, "FGCantScr");
            SetIntFormatSafe(grid, "QuantityRealese");
            SetIntFormatSafe(grid, "PassedQtySum");

            // Align text/date columns to center
            AlignCenterSafe(grid, "DocNum");
            AlignCenterSafe(grid, "OLS");
            AlignCenterSafe(grid, "FGAlm");
            AlignCenterSafe(grid, "SHIPDATE");
            AlignCenterSafe(grid, "U_PO");
            AlignCenterSafe(grid, "U_PO_Line");
            if (grid.Columns.Contains("U_OPTM_RAN")) AlignCenterSafe(grid, "U_OPTM_RAN");
            if (grid.Columns.Contains("RAN")) AlignCenterSafe(grid, "RAN");

            // Hide internal columns
            if (grid.Columns.Contains("rn"))
            {
                grid.Columns["rn"].Visible = false;
                // Sorting ascending by the hidden rn column shows rows in rn order, whatever order
                // the table supplied them in.
                grid.Sort(grid.Columns["rn"], ListSortDirection.Ascending);
            }
        }


        // ================== Helper Functions ==================
        private static void SetupFillWrapSafe(DataGridView grid, string name, float fillWeight, int minWidth, DataGridViewContentAlignment align)
        {
            if (grid == null || string.IsNullOrWhiteSpace(name)) return;
            if (grid.Columns == null || !grid.Columns.Contains(name)) return;

            DataGridViewColumn col = grid.Columns[name];
            if (col == null) return;

            if (col.DefaultCellStyle == null)
                col.DefaultCellStyle = new DataGridViewCellStyle();

            if (col.HeaderCell == null) return;
            if (col.HeaderCell.Style == null)
                col.HeaderCell.Style = new DataGridViewCellStyle(grid.ColumnHeadersDefaultCellStyle);

            // Layout is suspended while the settings change and resumed in finally, even if a
            // setter throws.
            grid.SuspendLayout();
            try
            {
                if (col.Frozen)
                {
                    // Frozen columns cannot be Fill
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                    col.MinimumWidth = Math.Max(0, minWidth);
                }
                else
                {
                    // Normal columns can use Fill
                    try
                    {
                        col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        // A weight of 0 or below becomes the default 100, and a negative minimum
                        // width becomes 0. For example, fillWeight -5 gives 100.
                        col.FillWeight = fillWeight > 0 ? fillWeight : 100f;
                        col.MinimumWidth = Math.Max(0, minWidth);
                    }
                    catch (System.InvalidOperationException)
                    {
                        // fallback if Fill cannot be applied
                        col.AutoSizeMode = DataGridViewAutoSizeColumnMode.DisplayedCells;
                        col.MinimumWidth = Math.Max(0, minWidth);
                    }
                }

                col.DefaultCellStyle.Alignment = align;
                col.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
                col.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            }
            finally
            {
                grid.ResumeLayout();
            }
        }

        /// <summary>
        /// Gives a quantity column a thousands-grouped whole-number format, centered, with "0"
        /// shown for null values.
        /// </summary>
        private static void SetIntFormatSafe(DataGridView grid, string colName)
        {
            if (grid == null || string.IsNullOrWhiteSpace(colName)) return;
            if (grid.Columns == null || !grid.Columns.Contains(colName)) return;

            DataGridViewColumn col = grid.Columns[colName];
            if (col == null) return; // safety check

            if (col.DefaultCellStyle == null)
                col.DefaultCellStyle = new DataGridViewCellStyle();

            col.DefaultCellStyle.Format = "N0";
            col.DefaultCellStyle.NullValue = "0";
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        private static void AlignCenterSafe(DataGridView grid, string colName)
        {
            if (grid == null || string.IsNullOrWhiteSpace(colName)) return;
            if (grid.Columns == null || !grid.Columns.Contains(colName)) return;

            DataGridViewColumn col = grid.Columns[colName];
            if (col == null) return; // safety check

            if (col.DefaultCellStyle == null)
                col.DefaultCellStyle = new DataGridViewCellStyle();

            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        private static void SetDateOnlyFormatSafe(DataGridView grid, string colName, string format = "yyyy-MM-dd")
        {
            if (grid == null || string.IsNullOrWhiteSpace(colName)) return;
            if (grid.Columns == null || !grid.Columns.Contains(colName)) return;

            DataGridViewColumn col = grid.Columns[colName];
            if (col == null) return;

            if (col.DefaultCellStyle == null)
                col.DefaultCellStyle = new DataGridViewCellStyle();

            // Only a column typed DateTime or DateTime? gets the date Format. Any other type gets
            // an empty Format, so its text shows as stored unless the CellFormatting handler
            // rewrites it. Both cases show empty text for nulls.
            if (col.ValueType == typeof(DateTime) || col.ValueType == typeof(DateTime?))
            {
                col.DefaultCellStyle.Format = format;
                col.DefaultCellStyle.NullValue = "";
            }
            else
            {
                col.DefaultCellStyle.Format = "";
                col.DefaultCellStyle.NullValue = "";
            }
        }

        /// <summary>
        /// Gives a cell a tooltip only when its text does not fit. It measures the raw value's
        /// text, not the formatted display, in the cell's inherited font against the cell size less
        /// 8 pixels across and 4 down, which matches the 4,2,4,2 default padding. A 100-pixel-wide
        /// cell whose text measures 95 exceeds 92 and gets the tooltip.
        /// </summary>
        private void dataGridView1_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var grid = (DataGridView)sender;
            var cell = grid[e.ColumnIndex, e.RowIndex];

            string txt = cell?.Value?.ToString();
            if (string.IsNullOrEmpty(txt)) return;

            // A Graphics object is created and disposed for each request.
            using (var g = grid.CreateGraphics())
            {
                var size = g.MeasureString(txt, cell.InheritedStyle.Font);

                e.ToolTipText =
                    (size.Width > cell.Size.Width - 8 ||
                     size.Height > cell.Size.Height - 4)
                    ? txt
                    : string.Empty;
            }
        }

        /// <summary>
        /// Closes the form without setting DialogResult.
        /// </summary>
        private void btnAcSal_Click(object sender, EventArgs e) => Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The constructor later replaces its client size, border and grid
        /// geometry.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WOPForm));
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAcSal = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.picBanner = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(1617, 742);
            this.dataGridView1.TabIndex = 0;
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnAcSal,
            this.toolStripSeparator3});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 733);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1617, 96);
            this.tlstrpFooter.TabIndex = 34;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnAcSal
            // 
            this.btnAcSal.AutoSize = false;
            this.btnAcSal.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.btnAcSal.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnAcSal.Image = ((System.Drawing.Image)(resources.GetObject("btnAcSal.Image")));
            this.btnAcSal.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAcSal.Name = "btnAcSal";
            this.btnAcSal.Size = new System.Drawing.Size(97, 97);
            this.btnAcSal.Text = "Aceptar/Salir";
            this.btnAcSal.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAcSal.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnAcSal.Click += new System.EventHandler(this.btnAcSal_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // picBanner
            // 
            this.picBanner.BackColor = System.Drawing.Color.SteelBlue;
            this.picBanner.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picBanner.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picBanner.Location = new System.Drawing.Point(-207, 0);
            this.picBanner.Name = "a";
            this.picBanner.Size = new System.Drawing.Size(1824, 85);
            this.picBanner.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picBanner.TabIndex = 35;
            this.picBanner.TabStop = false;
            // 
            // WOPForm
            // 
            this.ClientSize = new System.Drawing.Size(1617, 829);
            this.Controls.Add(this.picBanner);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.dataGridView1);
            this.Name = "WOPForm";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBanner)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
