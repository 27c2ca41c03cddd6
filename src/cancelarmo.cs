/*
 * A borderless form that stays open until an employee number is accepted. Pressing Enter in the
 * number box looks the number up. If the user exists and the last returned type is "Ingeniero",
 * the form sets the shared Program.cancelar flag to "SI" and closes. Any other entry gets a
 * message, and the box is cleared and refocused. Every close request is cancelled until the flag
 * reads "SI".
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class cancelarmo : Form
    {
        public string tipoUsuario;
        ToolStrip tlstrpFooter;
        ToolStripSeparator toolStripSeparator1;
        ToolStripSeparator toolStripSeparator3;
        private PictureBox picLogo;
        private TextBox tbNomina;
        private Label label1;
        private System.ComponentModel.IContainer components = null;

        public cancelarmo()
        {
            InitializeComponent();
            FormClosing += new FormClosingEventHandler(cancelarmo_FormClosing);
            tbNomina.Focus();
            tbNomina.Select();
        }

        private void toolStripSeparator3_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Blocks every close, including this form's own Close calls, unless Program.cancelar is
        /// exactly "SI".
        /// </summary>
        private void cancelarmo_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.cancelar == "SI")
            {
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void tbNomina_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {// Determina si la tecla pulsada es un retorno de carro
                if (e.KeyChar == (char)Keys.Return)
                {
                    // The text is looked up exactly as typed, with no suffix handling.
                    Usuarios.Nomina = tbNomina.Text;
                    // aqui se busca
                    List<Usuarios.Us> usuarios = new List<Usuarios.Us>();
                    usuarios = ConsultaUsuarios.buscar(Usuarios.Nomina);
                    // tipoUsuario takes the user type of the last row returned.
                    foreach (Usuarios.Us i in usuarios)
                    {
                        this.tipoUsuario = i.tipoUsuario;

                    }


                    // Both checks must pass. tipoUsuario is not cleared between attempts.
                    if (ConsultaUsuarios.Existe(Usuarios.Nomina) && tipoUsuario == "Ingeniero")
                    {
                        // The flag must be set before Close, otherwise cancelarmo_FormClosing
                        // cancels the close.
                        Program.cancelar = "SI";
                        this.Close();
                    }
                    else
                    {
                        // On rejection, the box is emptied and refocused so the next scan or entry
                        // replaces the old text.
                        MessageBox.Show("Ingrese un numero de nomina con nivel superior");
                        tbNomina.Text = "";
                        tbNomina.Focus();
                        tbNomina.Select();
                    }


                }


            }
            catch (System.IO.IOException error)
            {
                // Only an IOException is reported here. Any other exception leaves the handler
                // uncaught.
                MessageBox.Show("[tbNomina_KeyPress]..." + error.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(cancelarmo));
            this.tlstrpFooter = new System.Windows.Forms.ToolStrip();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.tbNomina = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tlstrpFooter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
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
            this.toolStripSeparator3});
            this.tlstrpFooter.Location = new System.Drawing.Point(0, 478);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new System.Drawing.Size(652, 100);
            this.tlstrpFooter.TabIndex = 28;
            this.tlstrpFooter.Text = "tlstrpFooter";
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
            this.toolStripSeparator3.Click += new System.EventHandler(this.toolStripSeparator3_Click);
            // 
            // picLogo
            // 
            this.picLogo.BackColor = System.Drawing.Color.SteelBlue;
            this.picLogo.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("a.BackgroundImage")));
            this.picLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.picLogo.Location = new System.Drawing.Point(-572, 0);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(1545, 96);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 32;
            this.picLogo.TabStop = false;
            // 
            // tbNomina
            // 
            this.tbNomina.Font = new System.Drawing.Font("Arial Rounded MT Bold", 40F);
            this.tbNomina.Location = new System.Drawing.Point(111, 279);
            this.tbNomina.MaxLength = 20;
            this.tbNomina.Name = "tbNomina";
            this.tbNomina.PasswordChar = '*';
            this.tbNomina.Size = new System.Drawing.Size(420, 69);
            this.tbNomina.TabIndex = 34;
            this.tbNomina.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbNomina.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbNomina_KeyPress);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Arial Rounded MT Bold", 35F, System.Drawing.FontStyle.Bold);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(24, 114);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(574, 153);
            this.label1.TabIndex = 33;
            this.label1.Text = "No de Nómina para cancelar:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // cancelarmo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(60, 60, 60);
            this.ClientSize = new System.Drawing.Size(652, 578);
            this.Controls.Add(this.tbNomina);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.tlstrpFooter);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "cancelarmo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Cancelar";
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
