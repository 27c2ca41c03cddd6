using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex
{
    /// <summary>
    /// Supervisor authorization prompt. The caller reads the answer from Program.cambio: "SI" once
    /// the scanned nómina belongs to an Ingeniero (the level the log calls the authorizer), with
    /// Program.nominasup holding that nómina; "NO" when the prompt is refused or closed.
    /// The second argument is passed as 0 by every caller and selects nothing.
    /// </summary>
    public class ModeloCambio : Form
    {
        private readonly Label lblMensaje;
        private readonly TextBox tbNomina;
        private readonly Label lblEstado;
        private readonly Button btnAceptar;
        private readonly Button btnCancelar;

        public ModeloCambio(string mensaje, int modo = 0)
        {
            // A stale "SI" from an earlier prompt must not authorize this one.
            Program.cambio = "NO";

            Text = "Autorización de supervisor";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(560, 220);

            lblMensaje = new Label
            {
                Text = mensaje,
                Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 8, 540, 72)
            };
            tbNomina = new TextBox
            {
                Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold),
                PasswordChar = '*',
                Bounds = new Rectangle(120, 86, 320, 36)
            };
            lblEstado = new Label
            {
                ForeColor = Color.Firebrick,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 130, 540, 24)
            };
            btnAceptar = new Button { Text = "Aceptar", Bounds = new Rectangle(180, 165, 95, 34) };
            btnCancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(285, 165, 95, 34) };

            btnAceptar.Click += (s, e) => Validar();
            tbNomina.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                Validar();
            };
            Shown += (s, e) => tbNomina.Focus();

            Controls.AddRange(new Control[] { lblMensaje, tbNomina, lblEstado, btnAceptar, btnCancelar });
            CancelButton = btnCancelar;
        }

        private void Validar()
        {
            string nomina = tbNomina.Text.Trim();
            tbNomina.Clear();
            if (nomina.Length == 0) return;

            Usuarios.Us usuario = ConsultaUsuarios.buscar(nomina)?.FirstOrDefault();
            if (usuario == null || !string.Equals(usuario.tipoUsuario, "Ingeniero", StringComparison.OrdinalIgnoreCase))
            {
                Program.cambio = "NO";
                lblEstado.Text = usuario == null ? "Nómina no encontrada" : "La nómina no es de un supervisor";
                tbNomina.Focus();
                return;
            }

            Program.cambio = "SI";
            Program.nominasup = usuario.Nomina;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
