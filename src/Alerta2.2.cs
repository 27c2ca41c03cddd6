/*
 * A locking alert for a required label that has not been scanned. It follows the same sequence as
 * Alerta: designer controls, then AlertVisualStyle.Aplicar, then a 420 ms pulse timer started on
 * Load. No data labels are passed, so the panel shows the fixed fallback message. Closing stays
 * cancelled until Program.alerta reads "SI", which the credential handler sets for an accepted
 * user before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using Google.Protobuf.WellKnownTypes;
using MySql.Data.MySqlClient;
using System.Drawing;

namespace BelreVex
{
    public class Alerta2 : Form
    {
        private AlertPulseIcon _iconoAlerta;
        public string nombre;
        public string nomina;
        public string tipo;
        private TextBox tbNomina;

        int caseSwitch = 0;
        private Label label2;
        private Label label1;
        private Timer timer1;
        private System.ComponentModel.IContainer components = null;

        public Alerta2()
        {
            InitializeComponent();
            // Without labels, the designer's label1 and label2 are cleared off the form and never
            // re-added.
            _iconoAlerta = AlertVisualStyle.Aplicar(
                this,
                tbNomina,
                "ETIQUETA NO ESCANEADA",
                "Debe escanear la etiqueta requerida antes de continuar con la producción.");
            // Replaces the designer's 1000 ms, matching Alerta's 420 ms pulse.
            timer1.Interval = 420;
            FormClosing += new FormClosingEventHandler(Form1_FormClosing);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            _iconoAlerta?.AlternarPulso();
        }

        private void Alerta2_Load(object sender, EventArgs e)
        {
            timer1.Start();
        }

        /// <summary>
        /// Cancels every close request, including this form's own Close calls, while the shared
        /// flag is anything other than "SI".
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.alerta == "SI")
            {
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void tbNomina_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {// Determina si la tecla pulsada es un retorno de carro
                if (e.KeyChar == (char)Keys.Return)
                {
                    // The text is used exactly as typed. This form neither strips nor requires a
                    // suffix.
                    Usuarios.Nomina = tbNomina.Text;
                    // aqui se busca
                    List<Usuarios.Us> prueba = new List<Usuarios.Us>();
                    prueba = ConsultaUsuarios.buscar(Usuarios.Nomina);
                    // The last returned row supplies the type checked below. An empty list leaves
                    // the fields unchanged.
                    foreach (Usuarios.Us i in prueba)
                    {
                        this.nomina = i.Nomina;
                        this.nombre = i.Nombre;
                        this.tipo = i.tipoUsuario;

                    }


                    // Accepted when the number exists and the last row's type is "Ingeniero".
                    if (ConsultaUsuarios.Existe(Usuarios.Nomina) && tipo == "Ingeniero")
                    {
                        // The flag must be set before Close, otherwise Form1_FormClosing cancels
                        // the close.
                        Program.alerta = "SI";
                        this.Close();
                    }
                    else
                    {
                        tbNomina.Text = "";
                        nombre = "";
                        nomina = "";
                        tipo = "";

                    }



                }


            }
            catch (Exception ex)
            {
                // Any exception is reported and the form stays open for another attempt.
                MessageBox.Show("Error: " + ex.ToString());
            }
        }



        /// <summary>
        /// Disposing the container also disposes timer1, stopping the pulse along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AlertVisualStyle.Aplicar clears this layout straight after. Only tbNomina and timer1
        /// remain in use.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tbNomina = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tbNomina
            // 
            this.tbNomina.Font = new System.Drawing.Font("Arial Rounded MT Bold", 40F);
            this.tbNomina.Location = new System.Drawing.Point(55, 259);
            this.tbNomina.MaxLength = 20;
            this.tbNomina.Name = "tbNomina";
            this.tbNomina.PasswordChar = '*';
            this.tbNomina.Size = new System.Drawing.Size(420, 69);
            this.tbNomina.TabIndex = 35;
            this.tbNomina.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbNomina.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbNomina_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Arial Rounded MT Bold", 36F);
            this.label2.Location = new System.Drawing.Point(112, 162);
            this.label2.Name = "label2";
            this.label2.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label2.Size = new System.Drawing.Size(283, 55);
            this.label2.TabIndex = 34;
            this.label2.Text = "escaneada";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial Rounded MT Bold", 36F);
            this.label1.Location = new System.Drawing.Point(112, 107);
            this.label1.Name = "label1";
            this.label1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label1.Size = new System.Drawing.Size(290, 55);
            this.label1.TabIndex = 33;
            this.label1.Text = "Etiqueta no";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // Alerta2
            // 
            this.ControlBox = false;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.ClientSize = new System.Drawing.Size(537, 435);
            this.Controls.Add(this.tbNomina);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Alerta2";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Alerta2";
            this.Load += new System.EventHandler(this.Alerta2_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        
    }
}
