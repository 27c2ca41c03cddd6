/*
 * Shows a borderless dialog that asks for a positive whole number and returns it through Result.
 * The constructor builds the designer controls and then puts the caller's title and prompt in
 * place of their default texts. Clicking Accept or pressing Enter in the text box runs the same
 * check: only a value that int.TryParse accepts and that is above 0 sets Result and closes the
 * dialog with OK. Cancel closes it with DialogResult.Cancel.
 */
using System;
using System.Windows.Forms;

namespace BelreVex
{
    public class InputQuantity : Form
    {
        private ToolStrip tlstrpFooter;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator3;
        private PictureBox picBanner;
        private ToolStripButton btnCancelar;
        private Label lblPrompt;
        private TextBox txtInput;
        private ToolStripButton btnAccept;
        /// <summary>
        /// Stays 0 unless a valid entry is accepted, so read it only after an OK result.
        /// </summary>
        public int Result { get; private set; }
        private System.ComponentModel.IContainer components = null;

        public InputQuantity(string title, string prompt)
        {
            InitializeComponent();

            // WIRE UP ENTER KEY
            txtInput.KeyDown += TextBoxInput_KeyDown;

            // Set after InitializeComponent so they replace the designer's "Cancelar" caption and
            // "Modelo:" prompt.
            this.Text = title;
            lblPrompt.Text = prompt;
        }

        // Accept button logic
        private void btnAccept_Click(object sender, EventArgs e)
        {
            // "12" gives Result 12. "0", "-3", "1.5", empty text or a number above int.MaxValue
            // fails the check, shows the warning and leaves the dialog open.
            if (int.TryParse(txtInput.Text, out int value) && value > 0)
            {
                Result = value;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show("Por favor, ingrese un número válido mayor a 0.",
                                "Entrada Inválida", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        // Handles the Enter key
        private void TextBoxInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Prevent the "Windows Ding" sound
                e.SuppressKeyPress = true;

                if (int.TryParse(txtInput.Text, out int value) && value > 0)
                {
                    Result = value;
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    MessageBox.Show("Por favor, ingrese un número válido mayor a 0.",
                                    "Entrada Inválida", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                // Runs on both paths, so a rejected entry is wiped and the user types again into
                // an empty box.
                txtInput.Clear();
            }
        }

        private void toolStripSeparator3_Click(object sender, EventArgs e)
        {

        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            // Result is not touched here, so it keeps whatever it held before.
            DialogResult = DialogResult.Cancel;
            Close();
        }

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InputQuantity));
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.btnCancelar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnAccept = new System.Windows.Forms.ToolStripButton();
            this.picBanner = new System.Windows.Forms.PictureBox();
            this.lblPrompt = new System.Windows.Forms.Label();
            this.txtInput = new System.Windows.Forms.TextBox();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBanner)).BeginInit();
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
            this.btnCancelar,
            this.toolStripSeparator3,
            this.btnAccept});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 331);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(663, 100);
            this.tlstrpFooter.TabIndex = 28;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(60, 85);
            // 
            // btnCancelar
            // 
            this.btnCancelar.AutoSize = false;
            this.btnCancelar.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.btnCancelar.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.btnCancelar.Image = ((System.Drawing.Image)(resources.GetObject("btnCancelar.Image")));
            this.btnCancelar.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(97, 97);
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            this.btnCancelar.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(70, 85);
            this.toolStripSeparator3.Click += new System.EventHandler(this.toolStripSeparator3_Click);
            // 
            // btnAccept
            // 
            this.btnAccept.AutoSize = false;
            this.btnAccept.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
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
            // picBanner
            // 
            this.picBanner.BackColor = System.Drawing.Color.SteelBlue;
            this.picBanner.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picBanner.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picBanner.Location = new System.Drawing.Point(-572, 0);
            this.picBanner.Name = "a";
            this.picBanner.Size = new System.Drawing.Size(1614, 96);
            this.picBanner.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picBanner.TabIndex = 32;
            this.picBanner.TabStop = false;
            // 
            // lblPrompt
            // 
            this.lblPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 36F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblPrompt.ForeColor = System.Drawing.SystemColors.Control;
            this.lblPrompt.Location = new System.Drawing.Point(12, 99);
            this.lblPrompt.Name = "lblPrompt";
            this.lblPrompt.Size = new System.Drawing.Size(608, 160);
            this.lblPrompt.TabIndex = 33;
            this.lblPrompt.Text = "Modelo:";
            // 
            // txtInput
            // 
            this.txtInput.Font = new System.Drawing.Font("Microsoft Sans Serif", 27.75F);
            this.txtInput.Location = new System.Drawing.Point(115, 279);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new System.Drawing.Size(390, 49);
            this.txtInput.TabIndex = 46;
            // 
            // InputQuantity
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.ClientSize = new System.Drawing.Size(663, 431);
            this.Controls.Add(this.txtInput);
            this.Controls.Add(this.lblPrompt);
            this.Controls.Add(this.picBanner);
            this.Controls.Add(this.tlstrpFooter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Location = new System.Drawing.Point(2900, 143);
            this.Name = "Input";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Cancelar";
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
