/*
 * Blocking alert window that shows either a wrong-model message or a PLC alarm message, and stays
 * open until a valid engineer credential is scanned. FormClosing cancels every close attempt
 * unless the shared Program.alerta flag is "SI" or AutorizacionAlarmaAceptada has been set. In PLC
 * mode the credential is refused while the alarm delegate still reports the alarm as active. Timer
 * ticks pulse the icon returned by AlertVisualStyle.Aplicar.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex
{
    public class Alerta : Form
    {
        private AlertPulseIcon _iconoAlerta;
        private readonly Func<bool> _alarmaPlcActiva;
        public Alerta()
        {
            InitializeComponent();
            // label2 and label3 are handed over as the data labels; Alerta_Load fills in their
            // text later.
            _iconoAlerta = AlertVisualStyle.Aplicar(
                this,
                tbNomina,
                "MODELO INCORRECTO",
                "El modelo escaneado no coincide con el modelo activo de la estación.",
                label2,
                label3);
            // 420 ms replaces the designer's interval and sets the icon's pulse rate.
            timer1.Interval = 420;
            this.FormClosing += new FormClosingEventHandler(Alerta_FormClosing);
        }

        /// <summary>
        /// PLC-alarm variant. this() has already built the wrong-model layout; the second Aplicar
        /// clears it and rebuilds with the PLC title. The non-null delegate is what switches Load
        /// and KeyPress into PLC mode.
        /// </summary>
        public Alerta(Func<bool> alarmaPlcActiva)
            : this()
        {
            _alarmaPlcActiva = alarmaPlcActiva;
            _iconoAlerta = AlertVisualStyle.Aplicar(
                this,
                tbNomina,
                "PLC ALARMADO",
                "PLC Alarmado: Posible Falta de Clip. Libérela y escanee una credencial de Ingeniero para continuar.",
                label2,
                label3);
        }
        public string nombre;
        public string nomina;
        public string tipo;
        int caseSwitch = 0;

        /// <summary>
        /// Any close is cancelled, including one from code, unless one of the two authorization
        /// flags was set before Close() was called.
        /// </summary>
        private void Alerta_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.alerta == "SI" || AutorizacionAlarmaAceptada)
            {

            }
            else
            {
                e.Cancel = true;
            }
        }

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
            // Wrong-model mode shows the active and scanned models; the PLC branch below
            // overwrites both texts.
            label2.Text = "Actual: " + Program.modelo;
            label3.Text = "Escaneado: " + Program.modEscaneado;
            if (_alarmaPlcActiva != null)
            {
                label2.Text = "PLC Alarmado: Posible Falta de Clip";
                // The delegate is sampled once, at load; label3 is only updated again when a
                // credential is rejected.
                label3.Text = _alarmaPlcActiva()
                    ? "Estado: ACTIVA"
                    : "Estado: liberada; requiere autorización";
            }
        }

        public bool AutorizacionAlarmaAceptada { get; private set; }

        /// <summary>
        /// Acts only on Enter. Looks up the scanned payroll number and, on success, sets the
        /// authorization flag and closes. Any exception is reported in a message box and the window
        /// stays open.
        /// </summary>
        private void tbNomina_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                    if (tbNomina.Text.EndsWith("$*"))
                    {
                        // A trailing "$*" is removed before lookup, so "12345$*" is looked up as
                        // "12345".
                        Usuarios.Nomina = tbNomina.Text.Substring(0, tbNomina.Text.Length - 2);
                    }
                    else
                    {
                        Usuarios.Nomina = tbNomina.Text;
                    }
                    List<Usuarios.Us> usuario = new List<Usuarios.Us>();
                    usuario = ConsultaUsuarios.buscar(Usuarios.Nomina);

                    // If the lookup returns several rows, the last one wins. If it returns none,
                    // the fields keep the values from the last attempt, which a failed attempt
                    // resets to "".
                    foreach (Usuarios.Us item in usuario)
                    {
                        this.nomina = item.Nomina;
                        this.nombre = item.Nombre;
                        this.tipo = item.tipoUsuario;
                    }

                    // Acceptance requires an existing user of type Ingeniero and the raw text
                    // ending in "$*"; typing the same number without the suffix is rejected.
                    if (ConsultaUsuarios.Existe(Usuarios.Nomina) && tipo == "Ingeniero" && tbNomina.Text.EndsWith("$*"))
                    {
                        if (_alarmaPlcActiva != null)
                        {
                            // The alarm is checked again at the moment of the scan; while it is
                            // active the credential is refused and the window stays locked.
                            if (_alarmaPlcActiva())
                            {
                                label3.Text = "Estado: ACTIVA; no se puede desbloquear";
                                BelreVex.Services.SystemEventLogService.Info(
                                    "PLC",
                                    "Alerta",
                                    "S7_ALARMA_AUTORIZACION_RECHAZADA",
                                    "Ingeniero intentó liberar PLC S7 con %M3.5 activa.",
                                    Program.WO,
                                    Program.modelo,
                                    Program.snp <= 0 ? null : (int?)Program.snp,
                                    Program.operationSerial,
                                    null,
                                    "Nomina=" + nomina);
                                tbNomina.Clear();
                                tbNomina.Focus();
                                return;
                            }
                            // Must be set before Close(): Alerta_FormClosing reads it and would
                            // otherwise cancel the close. In this path Program.alerta is not
                            // touched.
                            AutorizacionAlarmaAceptada = true;
                            this.Close();
                        }
                        else
                        {
                            // Wrong-model mode authorizes through the shared static flag; while it
                            // stays "SI", Alerta2's FormClosing also lets its window close.
                            Program.alerta = "SI";
                            this.Close();
                        }
                    }
                    else
                    {
                        if (_alarmaPlcActiva != null)
                        {
                            BelreVex.Services.SystemEventLogService.Info(
                                "PLC",
                                "Alerta",
                                "S7_ALARMA_AUTORIZACION_INVALIDA",
                                "Intento de autorización PLC S7 inválido.",
                                Program.WO,
                                Program.modelo,
                                Program.snp <= 0 ? null : (int?)Program.snp,
                                Program.operationSerial,
                                null,
                                null);
                        }
                        // A rejected credential clears the box and the cached user fields so the
                        // next scan starts fresh.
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
        private Label label2;
        private Label label1;
        private Timer timer1;
        private TextBox tbNomina;
        private Label label3;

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
            this.label2 = new Label();
            this.label1 = new Label();
            this.timer1 = new Timer(this.components);
            this.tbNomina = new TextBox();
            this.label3 = new Label();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Arial Rounded MT Bold", 26.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new Point(23, 87);
            this.label2.Name = "label2";
            this.label2.RightToLeft = RightToLeft.No;
            this.label2.Size = new Size(146, 40);
            this.label2.TabIndex = 5;
            this.label2.Text = "Actual: ";
            this.label2.TextAlign = ContentAlignment.TopCenter;
            this.label2.Click += new EventHandler(this.label2_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial Rounded MT Bold", 26.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(23, 9);
            this.label1.Name = "label1";
            this.label1.RightToLeft = RightToLeft.No;
            this.label1.Size = new Size(284, 40);
            this.label1.TabIndex = 4;
            this.label1.Text = "Modelo erroneo";
            this.label1.TextAlign = ContentAlignment.TopCenter;
            // 
            // timer1
            // 
            this.timer1.Interval = 10000;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // tbNomina
            // 
            this.tbNomina.Font = new Font("Arial Rounded MT Bold", 40F);
            this.tbNomina.Location = new Point(55, 272);
            this.tbNomina.MaxLength = 20;
            this.tbNomina.Name = "tbNomina";
            this.tbNomina.PasswordChar = '*';
            this.tbNomina.Size = new Size(420, 69);
            this.tbNomina.TabIndex = 32;
            this.tbNomina.TextAlign = HorizontalAlignment.Center;
            this.tbNomina.KeyPress += new KeyPressEventHandler(this.tbNomina_KeyPress);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Arial Rounded MT Bold", 26.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new Point(23, 163);
            this.label3.Name = "label3";
            this.label3.RightToLeft = RightToLeft.No;
            this.label3.Size = new Size(218, 40);
            this.label3.TabIndex = 33;
            this.label3.Text = "Escaneado:";
            this.label3.TextAlign = ContentAlignment.TopCenter;
            // 
            // Alerta
            // 
            this.ControlBox = false;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(192, 0, 0);
            this.ClientSize = new Size(537, 435);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbNomina);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "Alerta";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Alerta";
            this.Load += new EventHandler(this.Alerta_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
