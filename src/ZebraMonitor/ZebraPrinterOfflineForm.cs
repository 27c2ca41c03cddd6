/*
 * A borderless, always-on-top dialog reports that a Zebra printer cannot be reached and holds the
 * user there until communication returns or an admin password is entered. The constructor builds
 * every control and shows the status passed in. When shown, the form polls
 * ZebraStatusProvider.ReadRibbonStatus every five seconds on a worker thread, and the REFRESCAR
 * button polls on demand. An online result closes the form with DialogResult.OK and WasRecovered
 * set. A matching password closes it with DialogResult.Ignore and WasAdminReleased set.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreVex.ZebraMonitor
{
    public sealed class ZebraPrinterOfflineForm : Form
    {
        /// <summary>
        /// Compared ordinally, so exact and case-sensitive, against the password box text on ADMIN
        /// click or Enter.
        /// </summary>
        private const string AdminPassword = "<admin-password>";

        private readonly string printerName;
        private readonly Label lblStatus;
        private readonly Label lblSignals;
        private readonly TextBox txtPassword;
        private readonly Button btnRefresh;
        private readonly System.Windows.Forms.Timer autoRefreshTimer;
        /// <summary>
        /// Timer ticks, button clicks and the Shown event can all start a poll. While one is
        /// running, this flag makes the others return at once. All callers run on the UI thread, so
        /// a plain bool is enough.
        /// </summary>
        private bool refreshing;

        public bool WasRecovered { get; private set; }
        public bool WasAdminReleased { get; private set; }

        public ZebraPrinterOfflineForm(string printerName, ZebraPrinterStatus status)
        {
            // A null name becomes empty so the label text and each provider get a string.
            this.printerName = printerName ?? string.Empty;

            Text = "Zebra no detectada";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(940, 620);
            MinimumSize = new Size(940, 620);
            BackColor = Color.White;
            ForeColor = Color.White;
            Font = new Font("Arial", 12F, FontStyle.Bold);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            TopMost = true;

            var border = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(6)
            };
            // The white border panel has 6 pixels of padding, and the dark content panel fills the
            // inside, leaving a 6-pixel white frame.
            Controls.Add(border);

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            border.Controls.Add(content);

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 86,
                BackColor = Color.SteelBlue
            };
            // The header is 86 pixels tall and docked to the top. The fixed-position labels start
            // at y=112, below it.
            content.Controls.Add(header);

            var zenlanix = new Label
            {
                Text = "ZENLANIX",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 22F, FontStyle.Bold)
            };
            header.Controls.Add(zenlanix);

            var warning = new Label
            {
                Text = "IMPRESORA NO DETECTADA",
                Location = new Point(38, 112),
                Size = new Size(852, 58),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 30F, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 205, 86)
            };
            content.Controls.Add(warning);

            lblStatus = new Label
            {
                Location = new Point(54, 184),
                Size = new Size(820, 90),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 15F, FontStyle.Bold),
                ForeColor = Color.White
            };
            content.Controls.Add(lblStatus);

            lblSignals = new Label
            {
                Location = new Point(72, 286),
                Size = new Size(784, 76),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 14F, FontStyle.Bold),
                ForeColor = Color.WhiteSmoke
            };
            content.Controls.Add(lblSignals);

            btnRefresh = CreateButton("REFRESCAR", 178, 390, 190, 48, Color.FromArgb(41, 108, 155));
            // Any failure of the check is caught inside RefreshStatusAsync and shown in lblStatus.
            btnRefresh.Click += async (s, e) => await RefreshStatusAsync();
            content.Controls.Add(btnRefresh);

            var lblPassword = new Label
            {
                Text = "Salida admin",
                Location = new Point(432, 372),
                Size = new Size(220, 26),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 13F, FontStyle.Bold),
                ForeColor = Color.WhiteSmoke
            };
            content.Controls.Add(lblPassword);

            txtPassword = new TextBox
            {
                Location = new Point(434, 404),
                Size = new Size(168, 34),
                PasswordChar = '*',
                Font = new Font("Arial", 14F, FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center
            };
            // Pressing Enter in the password box runs the same release as the ADMIN button.
            txtPassword.KeyDown += txtPassword_KeyDown;
            content.Controls.Add(txtPassword);

            var btnAdmin = CreateButton("ADMIN", 622, 398, 150, 44, Color.FromArgb(168, 84, 44));
            btnAdmin.Click += (s, e) => AdminRelease();
            content.Controls.Add(btnAdmin);

            var note = new Label
            {
                Text = "La produccion queda bloqueada hasta recuperar comunicacion con la impresora.",
                Location = new Point(52, 500),
                Size = new Size(824, 54),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 14F, FontStyle.Bold),
                ForeColor = Color.White
            };
            content.Controls.Add(note);

            // The caller's status is shown at once, before any poll has run.
            ApplyStatus(status);

            // A WinForms timer ticks on the UI thread. It is started only in Shown, so no poll
            // runs before the form is visible.
            autoRefreshTimer = new System.Windows.Forms.Timer
            {
                Interval = 5000
            };
            autoRefreshTimer.Tick += async (s, e) => await RefreshStatusAsync();

            // Polls once right away instead of waiting the first five seconds of the timer.
            Shown += async (s, e) =>
            {
                txtPassword.Focus();
                autoRefreshTimer.Start();
                await RefreshStatusAsync();
            };

            // Stopping the timer keeps ticks from calling into a closed form.
            FormClosed += (s, e) => autoRefreshTimer.Stop();
        }

        private Button CreateButton(string text, int x, int y, int w, int h, Color backColor)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = backColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 12F, FontStyle.Bold)
            };
            // With no border, the flat button shows only its back colour.
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        private async Task RefreshStatusAsync()
        {
            if (refreshing) return;

            refreshing = true;
            btnRefresh.Enabled = false;
            // The previous cursor is restored in finally, even when the check throws.
            Cursor previousCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                lblStatus.Text = "Revisando comunicacion con la Zebra...";
                // Task.Run moves the blocking read off the UI thread, with a new provider for each
                // check. The await then resumes on the UI thread, so the controls can be touched
                // afterwards.
                ZebraPrinterStatus currentStatus = await Task.Run(() => new ZebraStatusProvider(printerName).ReadRibbonStatus());
                // The form can be closed and disposed during the await. Returning skips all
                // control updates, and finally leaves the button alone in that case.
                if (IsDisposed) return;

                ApplyStatus(currentStatus);

                // A null result counts as offline, so the form stays open and keeps polling.
                if (currentStatus != null && currentStatus.IsOnline)
                {
                    WasRecovered = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // A failed check only shows the message in amber; the next tick tries again.
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "No pude revisar la impresora: " + ex.Message;
            }
            finally
            {
                Cursor.Current = previousCursor;
                if (!IsDisposed) btnRefresh.Enabled = true;
                refreshing = false;
            }
        }

        /// <summary>
        /// Every field read is null-safe. A null status shows "N/D", the no-TCP/IP message,
        /// "Online: NO" and the current time, all in amber.
        /// </summary>
        private void ApplyStatus(ZebraPrinterStatus status)
        {
            string endpoint = status == null || string.IsNullOrWhiteSpace(status.Endpoint) ? "N/D" : status.Endpoint;
            string message = status == null || string.IsNullOrWhiteSpace(status.Message) ? "Sin comunicacion TCP/IP." : status.Message;

            lblStatus.ForeColor = status != null && status.IsOnline ? Color.FromArgb(88, 214, 141) : Color.FromArgb(255, 205, 86);
            lblStatus.Text = "Status: " + message + Environment.NewLine +
                "Impresora: " + printerName + " | Endpoint: " + endpoint;

            lblSignals.Text = "Online: " + ToSiNo(status != null && status.IsOnline) + Environment.NewLine +
                "Hora: " + (status == null ? DateTime.Now : status.CheckedAt).ToString("HH:mm:ss");
        }

        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            // Suppressing the key press keeps Enter from reaching the text box.
            e.SuppressKeyPress = true;
            AdminRelease();
        }

        private void AdminRelease()
        {
            if (!string.Equals(txtPassword.Text, AdminPassword, StringComparison.Ordinal))
            {
                lblStatus.ForeColor = Color.FromArgb(255, 205, 86);
                lblStatus.Text = "Password incorrecto.";
                // Selecting the wrong text lets the next attempt overwrite it directly.
                txtPassword.SelectAll();
                txtPassword.Focus();
                return;
            }

            WasAdminReleased = true;
            // Ignore marks an admin release, as opposed to the OK used for recovery.
            DialogResult = DialogResult.Ignore;
            Close();
        }

        private static string ToSiNo(bool value)
        {
            return value ? "SI" : "NO";
        }
    }
}
