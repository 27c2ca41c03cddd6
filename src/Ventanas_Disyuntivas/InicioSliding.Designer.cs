namespace BelreVex.Ventanas_Disyuntivas
{
    partial class InicioSliding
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InicioSliding));
            System.Windows.Forms.DataGridViewCellStyle estiloEncabezado = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle estiloCeldas = new System.Windows.Forms.DataGridViewCellStyle();
            this.pictureBoxEncabezado = new System.Windows.Forms.PictureBox();
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar5 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.comboOpciones = new System.Windows.Forms.ComboBox();
            this.btnAceptar8 = new System.Windows.Forms.Button();
            this.labelSNP = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tablaHistorial = new System.Windows.Forms.DataGridView();
            this.loteTextBox = new System.Windows.Forms.TextBox();
            this.comboLinea = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEncabezado)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tablaHistorial)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxEncabezado
            // 
            this.pictureBoxEncabezado.BackColor = System.Drawing.Color.SteelBlue;
            resources.ApplyResources(this.pictureBoxEncabezado, "a");
            this.pictureBoxEncabezado.Name = "a";
            this.pictureBoxEncabezado.TabStop = false;
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            resources.ApplyResources(this.tlstrpFooter, "tlstrpFooter");
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnCancelar5,
            this.toolStripSeparator3});
            this.tlstrpFooter.Name = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // btnCancelar5
            // 
            resources.ApplyResources(this.btnCancelar5, "btnCancelar5");
            this.btnCancelar5.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar5.Name = "btnCancelar5";
            this.btnCancelar5.Click += new System.EventHandler(this.btnCancelar5_Click);
            // 
            // toolStripSeparator3
            // 
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            // 
            // comboOpciones
            // 
            this.comboOpciones.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(55)))), ((int)(((byte)(55)))), ((int)(((byte)(55)))));
            this.comboOpciones.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.comboOpciones, "comboOpciones");
            this.comboOpciones.ForeColor = System.Drawing.Color.Silver;
            this.comboOpciones.Items.AddRange(new object[] {
            resources.GetString("comboOpciones.Items")});
            this.comboOpciones.Name = "comboOpciones";
            // 
            // btnAceptar8
            // 
            this.btnAceptar8.BackColor = System.Drawing.Color.SteelBlue;
            this.btnAceptar8.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnAceptar8.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.btnAceptar8, "btnAceptar8");
            this.btnAceptar8.ForeColor = System.Drawing.Color.White;
            this.btnAceptar8.Name = "btnAceptar8";
            this.btnAceptar8.UseVisualStyleBackColor = false;
            this.btnAceptar8.Click += new System.EventHandler(this.btnAceptar_Click);
            // 
            // labelSNP
            // 
            resources.ApplyResources(this.labelSNP, "labelSNP");
            this.labelSNP.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.labelSNP.ForeColor = System.Drawing.SystemColors.Control;
            this.labelSNP.Name = "labelSNP";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.label1.ForeColor = System.Drawing.SystemColors.ActiveBorder;
            this.label1.Name = "label1";
            // 
            // tablaHistorial
            // 
            this.tablaHistorial.AllowUserToAddRows = false;
            this.tablaHistorial.AllowUserToDeleteRows = false;
            this.tablaHistorial.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.tablaHistorial.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.tablaHistorial.BackgroundColor = System.Drawing.Color.FromArgb(((int)(((byte)(45)))), ((int)(((byte)(45)))), ((int)(((byte)(45)))));
            this.tablaHistorial.BorderStyle = System.Windows.Forms.BorderStyle.None;
            estiloEncabezado.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            estiloEncabezado.BackColor = System.Drawing.Color.SteelBlue;
            estiloEncabezado.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            estiloEncabezado.ForeColor = System.Drawing.Color.White;
            estiloEncabezado.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            estiloEncabezado.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            estiloEncabezado.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.tablaHistorial.ColumnHeadersDefaultCellStyle = estiloEncabezado;
            estiloCeldas.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            estiloCeldas.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            estiloCeldas.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            estiloCeldas.ForeColor = System.Drawing.Color.White;
            estiloCeldas.SelectionBackColor = System.Drawing.Color.SteelBlue;
            estiloCeldas.SelectionForeColor = System.Drawing.Color.White;
            estiloCeldas.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.tablaHistorial.DefaultCellStyle = estiloCeldas;
            this.tablaHistorial.EnableHeadersVisualStyles = false;
            resources.ApplyResources(this.tablaHistorial, "tablaHistorial");
            this.tablaHistorial.Name = "tablaHistorial";
            this.tablaHistorial.ReadOnly = true;
            this.tablaHistorial.RowHeadersVisible = false;
            // 
            // loteTextBox
            // 
            resources.ApplyResources(this.loteTextBox, "loteTextBox");
            this.loteTextBox.Name = "loteTextBox";
            // 
            // comboLinea
            // 
            this.comboLinea.FormattingEnabled = true;
            resources.ApplyResources(this.comboLinea, "comboLinea");
            this.comboLinea.Name = "comboLinea";
            // 
            // InicioSliding
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.Controls.Add(this.comboLinea);
            this.Controls.Add(this.loteTextBox);
            this.Controls.Add(this.tablaHistorial);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelSNP);
            this.Controls.Add(this.btnAceptar8);
            this.Controls.Add(this.comboOpciones);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.pictureBoxEncabezado);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "InicioSliding";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxEncabezado)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tablaHistorial)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox pictureBoxEncabezado;
        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton btnCancelar5;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ComboBox comboOpciones;
        private System.Windows.Forms.Button btnAceptar8;
        private System.Windows.Forms.Label labelSNP;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.DataGridView tablaHistorial;
        private System.Windows.Forms.TextBox loteTextBox;
        private System.Windows.Forms.ComboBox comboLinea;
    }
}
