/*
 * Shows a borderless, topmost dialog with no control box, raised while the printer reports ribbon
 * out. Pressing Enter in the ribbon box checks the code prefix, re-reads the printer status
 * directly, and records the scan only if the printer is online and no longer ribbon out. The admin
 * path compares a password with the AdminPassword app setting and records an override instead. On
 * both paths the form sets WasResolved and closes only when the MySQL save succeeded, with
 * DialogResult OK for a scan and Ignore for an override. Otherwise the message is shown in
 * lblStatus and focus returns to the relevant box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex.ZebraMonitor
{
    public sealed class ZebraRibbonValidationForm : Form
    {
        /// <summary>
        /// Read once, when the type is first used, from the appSettings key AdminPassword. All
        /// instances share the value.
        /// </summary>
        private static readonly string AdminPassword = System.Configuration.ConfigurationManager.AppSettings["AdminPassword"];
        private readonly string printerName;
        private readonly ZebraPrinterStatus status;
        private readonly TextBox txtRibbon;
        private readonly TextBox txtPassword;
        private readonly Label lblStatus;

        /// <summary>
        /// Set to true just before Close on either successful path, and false on every other path.
        /// </summary>
        public bool WasResolved { get; private set; }

        /// <summary>
        /// The layout uses absolute coordinates sized for the fixed 940x620 minimum. Every working
        /// control sits on the dark inner panel inside a six-pixel white border.
        /// </summary>
        public ZebraRibbonValidationForm(string printerName, ZebraPrinterStatus status)
        {
            this.printerName = printerName ?? string.Empty;
            this.status = status;

            Text = "Validacion de ribbon";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(940, 620);
            MinimumSize = new Size(940, 620);
            BackColor = Color.White;
            ForeColor = Color.White;
            Font = new Font("Arial", 12F, FontStyle.Bold);
            // With no border and ControlBox false there is no title bar or close button. The scan
            // and admin paths are the form's own ways to close.
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            TopMost = true;

            Panel outer = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6) };
            Controls.Add(outer);
            Panel inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(60, 60, 60) };
            outer.Controls.Add(inner);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.SteelBlue };
            inner.Controls.Add(header);
            header.Controls.Add(new Label
            {
                Text = "ZENLANIX",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 22F, FontStyle.Bold)
            });

            Label title = new Label
            {
                Text = "IMPRESORA SIN RIBBON",
                Location = new Point(38, 112),
                Size = new Size(852, 58),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 30F, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 230, 135)
            };
            inner.Controls.Add(title);

            Label lblMsg = new Label
            {
                Text = BuildStatusText(),
                Location = new Point(54, 184),
                Size = new Size(820, 84),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 15F, FontStyle.Bold),
                ForeColor = Color.White
            };
            inner.Controls.Add(lblMsg);

            inner.Controls.Add(new Label
            {
                Text = "Escanee el codigo de barras del ribbon nuevo",
                Location = new Point(72, 300),
                Size = new Size(784, 34),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 17F, FontStyle.Bold),
                ForeColor = Color.White
            });

            txtRibbon = new TextBox
            {
                Location = new Point(92, 350),
                Size = new Size(744, 44),
                Font = new Font("Consolas", 20F, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center
            };
            // Enter in this box drives SaveRibbon, so a scanned code that ends with Enter submits
            // without a click.
            txtRibbon.KeyDown += txtRibbon_KeyDown;
            inner.Controls.Add(txtRibbon);

            inner.Controls.Add(new Label
            {
                Text = "Falsa alarma / error del sistema",
                Location = new Point(272, 424),
                Size = new Size(384, 28),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 13F, FontStyle.Bold),
                ForeColor = Color.WhiteSmoke
            });

            txtPassword = new TextBox
            {
                Location = new Point(318, 462),
                Size = new Size(168, 34),
                PasswordChar = '*',
                Font = new Font("Arial", 14F, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center
            };
            txtPassword.KeyDown += txtPassword_KeyDown;
            inner.Controls.Add(txtPassword);

            Button btnAdmin = CreateButton("ADMIN", 506, 456, 150, 44, Color.FromArgb(168, 84, 44));
            btnAdmin.Click += (s, e) => AdminOverride();
            inner.Controls.Add(btnAdmin);

            lblStatus = new Label
            {
                Location = new Point(52, 520),
                Size = new Size(824, 54),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 14F, FontStyle.Bold),
                ForeColor = Color.White
            };
            inner.Controls.Add(lblStatus);

            // Focus goes to the ribbon box when the form first appears, so scanner input lands
            // there immediately.
            Shown += (s, e) => { txtRibbon.Focus(); txtRibbon.SelectAll(); };
        }

        private Button CreateButton(string text, int x, int y, int w, int h, Color backColor)
        {
            Button btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = backColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 12F, FontStyle.Bold)
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Falls back to "N/D" and "Sin ribbon" when status is null or a field is blank. Example: a
        /// null status and printer "P1" give "Status: Sin ribbon" and, on the next line,
        /// "Impresora: P1 | Endpoint: N/D".
        /// </summary>
        private string BuildStatusText()
        {
            string endpoint = status != null && !string.IsNullOrWhiteSpace(status.Endpoint) ? status.Endpoint : "N/D";
            string msg = status != null && !string.IsNullOrWhiteSpace(status.Message) ? status.Message : "Sin ribbon";
            return "Status: " + msg + Environment.NewLine + "Impresora: " + printerName + " | Endpoint: " + endpoint;
        }

        private void txtRibbon_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // SuppressKeyPress stops the Enter key from also reaching the TextBox as a keystroke.
            e.SuppressKeyPress = true;
            SaveRibbon();
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            AdminOverride();
        }

        /// <summary>
        /// Checks run in order: empty code, wrong prefix, live printer recheck, then save. Each
        /// failure leaves the form open with a message, so the operator can fix the cause and press
        /// Enter again.
        /// </summary>
        private void SaveRibbon()
        {
            string code = (txtRibbon.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "Escanee el codigo del ribbon.";
                txtRibbon.Focus();
                return;
            }

            if (!IsResinRibbonCode(code))
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "Ribbon incorrecto. Debe ser ribbon de resina e iniciar con JXB.";
                txtRibbon.SelectAll();
                txtRibbon.Focus();
                return;
            }

            ZebraPrinterStatus currentStatus;
            if (!TryConfirmRibbonRecovered(out currentStatus))
                return;

            // A LocalOnly result still counts as failure, so the form stays open. Each retry calls
            // Save again, so repeated MySQL failures leave one local row per attempt.
            ZebraRibbonRepository.RibbonSaveResult result = ZebraRibbonRepository.SaveRibbonScan(code, printerName, "Cambio validado por alerta de impresora sin ribbon.");
            if (!result.MySqlSaved)
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = result.Message;
                txtRibbon.SelectAll();
                txtRibbon.Focus();
                return;
            }
            WasResolved = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The check trims the code and ignores case. Example: " jxb123 " passes, while "ABC123"
        /// fails.
        /// </summary>
        private static bool IsResinRibbonCode(string code)
        {
            return !string.IsNullOrWhiteSpace(code) &&
                code.Trim().StartsWith("JXB", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This builds a fresh provider and reads status synchronously on the UI thread. It returns
        /// false with a message on an exception, a null status, an offline printer, or a printer
        /// still reporting ribbon out. Only an online read without ribbon out returns true.
        /// </summary>
        private bool TryConfirmRibbonRecovered(out ZebraPrinterStatus currentStatus)
        {
            currentStatus = null;
            lblStatus.ForeColor = Color.White;
            lblStatus.Text = "Verificando senal de ribbon...";

            // The previous cursor is restored in the finally block, even when the read throws.
            Cursor previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // DoEvents lets the "Verificando" text and wait cursor paint before the blocking
                // read starts.
                Application.DoEvents();
                currentStatus = new ZebraStatusProvider(printerName).ReadRibbonStatus();
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "No pude confirmar la senal de la impresora: " + ex.Message;
                txtRibbon.SelectAll();
                txtRibbon.Focus();
                return false;
            }
            finally
            {
                Cursor.Current = previous;
            }

            if (currentStatus == null)
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "No pude leer el status actual de la impresora.";
                txtRibbon.SelectAll();
                txtRibbon.Focus();
                return false;
            }

            if (!currentStatus.IsOnline)
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "No pude confirmar la impresora en linea: " + currentStatus.Message;
                txtRibbon.SelectAll();
                txtRibbon.Focus();
                return false;
            }

            if (currentStatus.IsRibbonOut)
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "La impresora aun manda RIBBON OUT. Cambie el ribbon y escanee de nuevo.";
                txtRibbon.SelectAll();
                txtRibbon.Focus();
                return false;
            }

            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [ZebraRibbonValidation] Ribbon recuperado. Endpoint=" +
                currentStatus.Endpoint + " Status=" + currentStatus.Message);
            System.Diagnostics.Debug.WriteLine("[ZebraRibbonValidation] Ribbon recuperado. Endpoint=" +
                currentStatus.Endpoint + " Status=" + currentStatus.Message);
            return true;
        }

        /// <summary>
        /// The entered text must equal the configured password exactly, with an ordinal,
        /// case-sensitive comparison. On a match, an override is recorded with an empty ribbon code
        /// and no printer recheck. As with a scan, only a MySQL save closes the form.
        /// </summary>
        private void AdminOverride()
        {
            if (!string.Equals(txtPassword.Text, AdminPassword, StringComparison.Ordinal))
            {
                lblStatus.Text = "Password incorrecto.";
                txtPassword.SelectAll();
                txtPassword.Focus();
                return;
            }

            ZebraRibbonRepository.RibbonSaveResult result = ZebraRibbonRepository.SaveAdminOverride(printerName, "Falsa alarma o error confirmado por password admin.");
            if (!result.MySqlSaved)
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = result.Message;
                txtPassword.SelectAll();
                txtPassword.Focus();
                return;
            }
            WasResolved = true;
            DialogResult = DialogResult.Ignore;
            Close();
        }
    }
}
