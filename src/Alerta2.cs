/*
 * Blocking alert for a missing label scan. No data labels are passed to Aplicar, so its fixed
 * message fills the data panel and the designer labels are dropped. The window can close only
 * after an Ingeniero credential sets the shared Program.alerta flag. A timer pulses the icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex
{
    public class Alerta2 : Form
    {
        private AlertPulseIcon _iconoAlerta;

        public Alerta2()
        {
            InitializeComponent();
            _iconoAlerta = AlertVisualStyle.Aplicar(
                this,
                tbNomina,
                "ETIQUETA NO ESCANEADA",
                "Debe escanear la etiqueta requerida antes de continuar con la producción.");
            // Replaces the designer's 1000 ms interval so the icon pulses every 420 ms.
            timer1.Interval = 420;
            this.FormClosing += new FormClosingEventHandler(Alerta2_FormClosing);
        }

        public string nombre;
        public string nomina;
        public string tipo;
        int caseSwitch = 0;

        private void timer1_Tick(object sender, EventArgs e)
        {
            _iconoAlerta?.AlternarPulso();
        }

        private void Alerta2_Load(object sender, EventArgs e)
        {
            timer1.Start();
        }

        /// <summary>
        /// Cancels every close attempt until Program.alerta is "SI"; that flag is shared with
        /// Alerta.
        /// </summary>
        private void Alerta2_FormClosing(object sender, FormClosingEventArgs e)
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
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                    // Unlike Alerta, the whole text is used as the payroll number; no "$*" suffix
                    // is stripped or required.
                    Usuarios.Nomina = tbNomina.Text;
                    List<Usuarios.Us> usuario = new List<Usuarios.Us>();
                    usuario = ConsultaUsuarios.buscar(Usuarios.Nomina);

                    foreach (Usuarios.Us item in usuario)
                    {
                        this.nomina = item.Nomina;
                        this.nombre = item.Nombre;
                        this.tipo = item.tipoUsuario;
                    }

                    // Accepts any existing user whose last returned row has type Ingeniero.
                    if (ConsultaUsuarios.Existe(Usuarios.Nomina) && tipo == "Ingeniero")
                    {
                        // Must be set before Close(), or Alerta2_FormClosing cancels the close.
                        Program.alerta = "SI";
                        this.Close();
                    }
                    else
                    {
                        // Clears the input and the cached user so a failed scan does not carry
                        // over.
                        tbNomina.Text = "";
                        this.nombre = "";
                        this.nomina = "";
                        this.tipo = "";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.ToString());
            }
        }

        private IContainer components = null;
        private TextBox tbNomina;
        private Label label2;
        private Label label1;
        private Timer timer1;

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
            this.components = new Container();
            this.tbNomina = new TextBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.timer1 = new Timer(this.components);
            this.SuspendLayout();
            // 
            // tbNomina
            // 
            this.tbNomina.Font = new Font("Arial Rounded MT Bold", 40F);
            this.tbNomina.Location = new Point(55, 259);
            this.tbNomina.MaxLength = 20;
            this.tbNomina.Name = "tbNomina";
            this.tbNomina.PasswordChar = '*';
            this.tbNomina.Size = new Size(420, 69);
            this.tbNomina.TabIndex = 35;
            this.tbNomina.TextAlign = HorizontalAlignment.Center;
            this.tbNomina.KeyPress += new KeyPressEventHandler(this.tbNomina_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Arial Rounded MT Bold", 36F);
            this.label2.Location = new Point(112, 162);
            this.label2.Name = "label2";
            this.label2.RightToLeft = RightToLeft.No;
            this.label2.Size = new Size(283, 55);
            this.label2.TabIndex = 34;
            this.label2.Text = "escaneada";
            this.label2.TextAlign = ContentAlignment.TopCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial Rounded MT Bold", 36F);
            this.label1.Location = new Point(112, 107);
            this.label1.Name = "label1";
            this.label1.RightToLeft = RightToLeft.No;
            this.label1.Size = new Size(290, 55);
            this.label1.TabIndex = 33;
            this.label1.Text = "Etiqueta no";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // Alerta2
            // 
            this.ControlBox = false;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(192, 0, 0);
            this.ClientSize = new Size(537, 435);
            this.Controls.Add(this.tbNomina);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "Alerta2";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Alerta2";
            this.Load += new EventHandler(this.Alerta2_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
