using System.Windows.Forms;

namespace BelreVex.Ventanas_Disyuntivas
{
    partial class EnsambleJPH
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Se usa System.Windows.Forms.DataVisualization.Charting.Chart
        /// </summary>
        private System.Windows.Forms.DataVisualization.Charting.Chart chartEnsamble;

        // Otros controles
        private System.Windows.Forms.PictureBox a;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnCancelar3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private Label labelEnsa;
        private Label labelEnsa2;
        private Label label1;

        /// <summary>
        /// Método obligatorio para el Diseñador
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EnsambleJPH));
            this.chartEnsamble = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.btnCancelar3 = new System.Windows.Forms.ToolStripButton();
            this.labelEnsa = new System.Windows.Forms.Label();
            this.labelEnsa2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.a = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.chartEnsamble)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.a)).BeginInit();
            this.SuspendLayout();
            // 
            // chartEnsamble
            // 
            chartArea1.Name = "ChartArea1";
            this.chartEnsamble.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chartEnsamble.Legends.Add(legend1);
            this.chartEnsamble.Location = new System.Drawing.Point(0, 90);
            this.chartEnsamble.Name = "chartEnsamble";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chartEnsamble.Series.Add(series1);
            this.chartEnsamble.Size = new System.Drawing.Size(1664, 570);
            this.chartEnsamble.TabIndex = 35;
            this.chartEnsamble.Text = "chart1";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnCancelar3,
            this.toolStripSeparator3});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 654);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1664, 100);
            this.tlstrpFooter.TabIndex = 34;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // btnCancelar3
            // 
            this.btnCancelar3.AutoSize = false;
            this.btnCancelar3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar3.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar3.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar3.Image")));
            this.btnCancelar3.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar3.Name = "btnCancelar3";
            this.btnCancelar3.Size = new System.Drawing.Size(97, 97);
            this.btnCancelar3.Text = "Aceptarl";
            this.btnCancelar3.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar3.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar3.Click += new System.EventHandler(this.btnCancelar3_Click);
            // 
            // labelEnsa
            // 
            this.labelEnsa.BackColor = System.Drawing.Color.SteelBlue;
            this.labelEnsa.Font = new System.Drawing.Font("Arial", 32.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEnsa.ForeColor = System.Drawing.SystemColors.Control;
            this.labelEnsa.ImageAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.labelEnsa.Location = new System.Drawing.Point(678, 21);
            this.labelEnsa.Name = "labelEnsa";
            this.labelEnsa.Size = new System.Drawing.Size(371, 59);
            this.labelEnsa.TabIndex = 66;
            this.labelEnsa.Text = "ENSAMBLE JPH";
            this.labelEnsa.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // labelEnsa2
            // 
            this.labelEnsa2.BackColor = System.Drawing.Color.SteelBlue;
            this.labelEnsa2.Font = new System.Drawing.Font("Arial", 32.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelEnsa2.ForeColor = System.Drawing.SystemColors.Control;
            this.labelEnsa2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelEnsa2.Location = new System.Drawing.Point(1281, 21);
            this.labelEnsa2.Name = "labelEnsa2";
            this.labelEnsa2.Size = new System.Drawing.Size(237, 59);
            this.labelEnsa2.TabIndex = 67;
            this.labelEnsa2.Text = "JPH:";
            this.labelEnsa2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelEnsa2.Visible = false;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.SteelBlue;
            this.label1.Font = new System.Drawing.Font("Arial", 32.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.Control;
            this.label1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label1.Location = new System.Drawing.Point(1598, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(1329, 80);
            this.label1.TabIndex = 68;
            this.label1.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            // 
            // a
            // 
            this.a.BackColor = System.Drawing.Color.SteelBlue;
            this.a.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.a.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.a.Location = new System.Drawing.Point(-1258, 0);
            this.a.Name = "a";
            this.a.Size = new System.Drawing.Size(2878, 80);
            this.a.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.a.TabIndex = 33;
            this.a.TabStop = false;
            // 
            // EnsambleJPH
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(1664, 754);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelEnsa2);
            this.Controls.Add(this.labelEnsa);
            this.Controls.Add(this.chartEnsamble);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.a);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "EnsambleJPH";
            this.Text = "Turnos";
            ((System.ComponentModel.ISupportInitialize)(this.chartEnsamble)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.a)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
