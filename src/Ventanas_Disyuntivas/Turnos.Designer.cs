namespace BelreVex.Ventanas_Disyuntivas
{
    partial class Turnos
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Turnos));
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar3 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.chartJPH = new System.Windows.Forms.DataVisualization.Charting.Chart();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartJPH)).BeginInit();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.SteelBlue;
            this.picLogo.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picLogo.Location = new System.Drawing.Point(-212, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(1833, 99);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 33;
            this.picLogo.TabStop = false;
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnCancelar3,
            this.toolStripSeparator3});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 587);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(1424, 106);
            this.tlstrpFooter.TabIndex = 34;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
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
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            // 
            // chartJPH
            // 
            chartArea1.Name = "ChartArea1";
            this.chartJPH.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chartJPH.Legends.Add(legend1);
            this.chartJPH.Location = new System.Drawing.Point(0, 97);
            this.chartJPH.Name = "chartJPH";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chartJPH.Series.Add(series1);
            this.chartJPH.Size = new System.Drawing.Size(1424, 493);
            this.chartJPH.TabIndex = 35;
            this.chartJPH.Text = "chart1";
            // 
            // Turnos
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(1424, 693);
            this.Controls.Add(this.chartJPH);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picLogo);
            this.Name = "Turnos";
            this.Text = "Turnos";
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.chartJPH)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnCancelar3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartJPH;
    }
}
