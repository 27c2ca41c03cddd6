using System.Windows.Forms;

namespace BelreVex
{
    public class FrmPassword : Form
    {
        private System.ComponentModel.IContainer components = null;


        public string Password { get; private set; }
        public FrmPassword()
        {
            Text = "Verificación de Seguridad";
            this.Size = new System.Drawing.Size(350, 200);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = System.Drawing.Color.White;
            this.TopMost = true;

            // Label
            lblMensaje = new Label()
            {
                Text = "Ingrese la contraseña:",
                Font = new System.Drawing.Font("Segoe UI", 11F),
                AutoSize = true,
                Location = new System.Drawing.Point(30, 30)
            };
            Controls.Add(lblMensaje);

            // TextBox
            txtPassword = new TextBox()
            {
                UseSystemPasswordChar = true,
                Font = new System.Drawing.Font("Segoe UI", 12F),
                Size = new System.Drawing.Size(200, 30),
                Location = new System.Drawing.Point(30, 60)
            };
            txtPassword.KeyPress += (sender, e) =>
            {
                if (e.KeyChar == (char)Keys.Enter)
                {
                    e.Handled = true;
                    btnAceptar.PerformClick(); // Dispara el click del botón Aceptar
                }
            };
            Controls.Add(txtPassword);

            // Botón para mostrar/ocultar contraseña
            btnMostrar = new Button()
            {
                Text = "👁",
                Font = new System.Drawing.Font("Segoe UI",10F),
                Size = new System.Drawing.Size(40, 30),
                Location = new System.Drawing.Point(240, 60),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.LightGray
            };
            btnMostrar.Click += (sender, e) =>
            {
                txtPassword.UseSystemPasswordChar = !txtPassword.UseSystemPasswordChar;
            };
            Controls.Add(btnMostrar);

            // Botón Aceptar
            btnAceptar = new Button()
            {
                Text = "Aceptar",
                Font = new System.Drawing.Font("Segoe UI", 10F),
                Size = new System.Drawing.Size(120, 35),
                Location = new System.Drawing.Point(30, 110),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.DodgerBlue,
                ForeColor = System.Drawing.Color.White
            };
            btnAceptar.Click += (sender, e) =>
            {
                Password = txtPassword.Text;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(btnAceptar);

            // Botón Cancelar
            btnCancelar = new Button()
            {
                Text = "Cancelar",
                Font = new System.Drawing.Font("Segoe UI", 10F),
                Size = new System.Drawing.Size(120, 35),
                Location = new System.Drawing.Point(170, 110),
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.Gray,
                ForeColor = System.Drawing.Color.White
            };
            btnCancelar.Click += (sender, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(btnCancelar);
        }
        private TextBox txtPassword;
        private Button btnMostrar;
        private Button btnAceptar;
        private Button btnCancelar;
        private Label lblMensaje;


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "FrmPassword";
        }

        #endregion
    }
}
