/*
 * Shows a centered, borderless, always-on-top message that closes itself. The constructor converts
 * the seconds to milliseconds, starts a WinForms timer, and its first tick stops the timer and
 * closes the form, so the message stays up about tiempoEnSegundos seconds after construction.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex
{
    public class FormMensajeTemporal : Form
    {
        private Label etiquetaMensaje;
        private Timer temporizador;

        public FormMensajeTemporal(string texto, int tiempoEnSegundos)
        {
            // For example 3 seconds becomes an Interval of 3000 ms.
            int tiempoEnMilisegundos = tiempoEnSegundos * 1000;

            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.TopMost = true;

            etiquetaMensaje = new Label
            {
                Text = texto,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 18, FontStyle.Bold),
                ForeColor = Color.White
            };

            this.Controls.Add(etiquetaMensaje);

            temporizador = new Timer();
            temporizador.Interval = tiempoEnMilisegundos;
            temporizador.Tick += (s, e) =>
            {
                // Stopped before Close so no second tick runs while the form is closing.
                temporizador.Stop();
                this.Close();
            };
            temporizador.Start();
        }
        protected override void Dispose(bool disposing)
        {
            // components is only set inside InitializeComponent; the null check covers the case
            // where it was never created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "FormMensajeTemporal";
        }

        private System.ComponentModel.IContainer components = null;

        #endregion
    }
}
