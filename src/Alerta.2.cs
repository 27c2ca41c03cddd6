/*
 * A locking alert for a scanned model that differs from the active one. The constructor builds the
 * designer controls and passes the form, credential box and both data labels to
 * AlertVisualStyle.Aplicar, which replaces the layout. On Load the labels show the current and
 * scanned models from Program, and the timer starts pulsing the icon. Closing is cancelled until
 * the shared Program.alerta flag reads "SI". The credential handler sets that flag only for an
 * accepted user, just before closing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using Google.Protobuf.WellKnownTypes;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class Alerta : Form
    {
        private AlertPulseIcon _iconoAlerta;
        public string nombre;
        public string nomina;
        public string tipo;
        private Label label2;
        private Label label1;
        private Timer timer1;
        private TextBox tbNomina;
        private Label label3;

        int caseSwitch = 0;


        private System.ComponentModel.IContainer components = null;

        public Alerta()
        {
            InitializeComponent();
            _iconoAlerta = AlertVisualStyle.Aplicar(
                this,
                tbNomina,
                "MODELO INCORRECTO",
                "El modelo escaneado no coincide con el modelo activo de la estación.",
                label2,
                label3);
            // Overrides the designer's 10000 ms, so the icon toggles every 420 ms and completes a
            // full expand-collapse cycle every 840 ms.
            timer1.Interval = 420;
            FormClosing += new FormClosingEventHandler(Form1_FormClosing);
        }

        /// <summary>
        /// Every close request, including this form's own Close calls, is cancelled unless
        /// Program.alerta is exactly "SI".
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

        /// <summary>
        /// The ?. skips the call if the icon was never assigned.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            _iconoAlerta?.AlternarPulso();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void Alerta_Load(object sender, EventArgs e)
        {
            timer1.Start();
            label2.Text = "Actual: " + Program.modelo;
            label3.Text = "Escaneado: " + Program.modEscaneado;
        }

        private void tbNomina_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {// Determina si la tecla pulsada es un retorno de carro
                if (e.KeyChar == (char)Keys.Return)
                {
                    // A trailing "$*" is stripped before the lookup: "1234$*" searches for "1234".
                    // Text without the suffix is searched as typed.
                    if (tbNomina.Text.EndsWith("$*"))
                        Usuarios.Nomina = tbNomina.Text.Substring(0, tbNomina.Text.Length - 2);
                    else
                        Usuarios.Nomina = tbNomina.Text;
                    
                    // aqui se busca
                    List<Usuarios.Us> prueba = new List<Usuarios.Us>();
                    prueba = ConsultaUsuarios.buscar(Usuarios.Nomina);
                    // When several rows come back, the last one wins. An empty list leaves the
                    // fields as they were, which after a rejected attempt is empty.
                    foreach (Usuarios.Us i in prueba)
                    {
                        this.nomina = i.Nomina;
                        this.nombre = i.Nombre;
                        this.tipo = i.tipoUsuario;

                    }


                    // Acceptance needs all three conditions: the number exists, the type is
                    // "Ingeniero", and the raw text ended with "$*". A valid number typed without
                    // the suffix is rejected.
                    if (ConsultaUsuarios.Existe(Usuarios.Nomina) && tipo == "Ingeniero" && tbNomina.Text.EndsWith("$*") == true)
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
                // Any failure, including one from the lookups, is shown in a message box and the
                // form stays open.
                MessageBox.Show("Error: " + ex.ToString());
            }
        }


        /// <summary>
        /// The container holds timer1, so disposing the form also disposes the pulse timer.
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
        /// AlertVisualStyle.Aplicar discards this layout right away. Only tbNomina with its
        /// KeyPress wiring, label2, label3 and timer1 carry over.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.tbNomina = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Arial Rounded MT Bold", 26.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(23, 87);
            this.label2.Name = "label2";
            this.label2.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label2.Size = new System.Drawing.Size(146, 40);
            this.label2.TabIndex = 5;
            this.label2.Text = "Actual: ";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial Rounded MT Bold", 26.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(23, 9);
            this.label1.Name = "label1";
            this.label1.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label1.Size = new System.Drawing.Size(284, 40);
            this.label1.TabIndex = 4;
            this.label1.Text = "Modelo erroneo";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // timer1
            // 
            this.timer1.Interval = 10000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // tbNomina
            // 
            this.tbNomina.Font = new System.Drawing.Font("Arial Rounded MT Bold", 40F);
            this.tbNomina.Location = new System.Drawing.Point(55, 272);
            this.tbNomina.MaxLength = 20;
            this.tbNomina.Name = "tbNomina";
            this.tbNomina.PasswordChar = '*';
            this.tbNomina.Size = new System.Drawing.Size(420, 69);
            this.tbNomina.TabIndex = 32;
            this.tbNomina.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tbNomina.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbNomina_KeyPress);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Arial Rounded MT Bold", 26.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(23, 163);
            this.label3.Name = "label3";
            this.label3.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.label3.Size = new System.Drawing.Size(218, 40);
            this.label3.TabIndex = 33;
            this.label3.Text = "Escaneado:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // Alerta
            // 
            this.ControlBox = false;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.ClientSize = new System.Drawing.Size(537, 435);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbNomina);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Alerta";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Alerta";
            this.Load += new System.EventHandler(this.Alerta_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        
    }
}
