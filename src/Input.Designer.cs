namespace BelreVex
{
    partial class Input
    {
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Input));
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAccept = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.impresionbtn = new System.Windows.Forms.ToolStripButton();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.txtInput = new System.Windows.Forms.TextBox();
            this.a = new System.Windows.Forms.PictureBox();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.a)).BeginInit();
            this.SuspendLayout();
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.AutoSize = false;
            this.tlstrpFooter.BackColor = System.Drawing.Color.SteelBlue;
            this.tlstrpFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new System.Drawing.Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnAccept,
            this.toolStripSeparator3,
            this.impresionbtn,
            this.btnCancelar});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 376);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(688, 100);
            this.tlstrpFooter.TabIndex = 28;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnAccept
            // 
            this.btnAccept.AutoSize = false;
            this.btnAccept.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAccept.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnAccept.Image = ((System.Drawing.Image)(resources.GetObject("btnAccept.Image")));
            this.btnAccept.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size(97, 97);
            this.btnAccept.Text = "Aceptarl";
            this.btnAccept.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnAccept.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnAccept.Click += new System.EventHandler(this.btnAccept_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            this.toolStripSeparator3.Click += new System.EventHandler(this.toolStripSeparator3_Click);
            // 
            // impresionbtn
            // 
            this.impresionbtn.AutoSize = false;
            this.impresionbtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.impresionbtn.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.impresionbtn.Image = global::BelreVex.Properties.Resources.impre;
            this.impresionbtn.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.impresionbtn.Name = "impresionbtn";
            this.impresionbtn.Size = new System.Drawing.Size(97, 97);
            this.impresionbtn.Text = "Impresion";
            this.impresionbtn.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.impresionbtn.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.impresionbtn.Visible = false;
            this.impresionbtn.Click += new System.EventHandler(this.toolStripButton1_Click);
            // 
            // lblPrompt
            // 
            this.lblPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 32F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPrompt.ForeColor = System.Drawing.SystemColors.Control;
            this.lblPrompt.Location = new System.Drawing.Point(12, 99);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(676, 222);
            this.lblPrompt.TabIndex = 33;
            this.lblPrompt.Text = "Modelo:";
            // 
            // txtInput
            // 
            this.txtInput.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtInput.Location = new System.Drawing.Point(128, 324);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new System.Drawing.Size(390, 49);
            this.txtInput.TabIndex = 46;
            this.txtInput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtInput_KeyPress);
            // 
            // a
            // 
            this.a.BackColor = System.Drawing.Color.SteelBlue;
            this.a.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.a.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.a.Location = new System.Drawing.Point(-572, 0);
            this.a.Name = "a";
            this.a.Size = new System.Drawing.Size(1614, 96);
            this.a.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.a.TabIndex = 32;
            this.a.TabStop = false;
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(40, 40);
            this.btnCancelar.Text = "Cerrar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // Input
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(60)))), ((int)(((byte)(60)))), ((int)(((byte)(60)))));
            this.ClientSize = new System.Drawing.Size(688, 476);
            this.Controls.Add(this.txtInput);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.a);
            this.Controls.Add(this.tlstrpFooter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Input";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Cancelar";
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.a)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolStrip tlstrpFooter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.PictureBox a;
        private System.Windows.Forms.Label lblPrompt;
        private System.Windows.Forms.TextBox txtInput;
        private System.Windows.Forms.ToolStripButton btnAccept;
        private System.Windows.Forms.ToolStripButton impresionbtn;
        private System.Windows.Forms.ToolStripButton btnCancelar;
    }
}
