/*
 * Shows one printer's status in a borderless, always-on-top window and refreshes it on a timer.
 * The constructor builds nested panels and absolutely positioned controls. It connects one refresh
 * routine to the refresh button, the timer tick and the first Shown event. RefreshStatusAsync
 * stops the shared timer and reads status on a thread-pool thread through the provider. It then
 * writes the result to the labels and raw text box on the UI thread and restarts the timer, so
 * timer ticks never start a second read while one is pending.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreVex.ZebraMonitor
{
    public sealed class ZebraStatusFloatingForm : Form
    {
        /// <summary>
        /// Created once from the printer name and reused for every read.
        /// </summary>
        private readonly ZebraStatusProvider provider;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread; each refresh stops and restarts
        /// it, so the 5000 ms wait is counted from the end of the previous read.
        /// </summary>
        private readonly Timer timer;
        private readonly Label lblTitle;
        private readonly Label lblState;
        private readonly Label lblSignals;
        private readonly TextBox txtRaw;

        public ZebraStatusFloatingForm(string printerName)
        {
            provider = new ZebraStatusProvider(printerName);

            Text = "Zebra Monitor";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(940, 640);
            MinimumSize = new Size(940, 640);
            TopMost = true;
            BackColor = Color.White;
            ForeColor = Color.White;
            Font = new Font("Arial", 12F, FontStyle.Bold);
            // Without a border the window has no title bar, so the CERRAR button supplies the
            // close action.
            FormBorderStyle = FormBorderStyle.None;

            // The white outer panel with 6 px padding shows as a thin white frame around the dark
            // main panel.
            Panel outer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(6)
            };
            Controls.Add(outer);

            Panel main = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60)
            };
            outer.Controls.Add(main);

            // Docked to the top of the main panel with height 86, which is why the title label
            // below starts at y = 112.
            Panel brand = new Panel
            {
                Dock = DockStyle.Top,
                Height = 86,
                BackColor = Color.SteelBlue
            };
            main.Controls.Add(brand);

            Label lblBrand = new Label
            {
                Text = "NORTHLINE",
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 22F, FontStyle.Bold)
            };
            brand.Controls.Add(lblBrand);

            lblTitle = new Label
            {
                Text = "ZEBRA MONITOR - " + printerName,
                Location = new Point(38, 112),
                Size = new Size(852, 42),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 22F, FontStyle.Bold),
                ForeColor = Color.White
            };
            main.Controls.Add(lblTitle);

            lblState = new Label
            {
                Text = "Consultando...",
                Location = new Point(52, 168),
                Size = new Size(824, 58),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 26F, FontStyle.Bold),
                ForeColor = Color.FromArgb(187, 225, 250)
            };
            main.Controls.Add(lblState);

            lblSignals = new Label
            {
                Location = new Point(72, 244),
                Size = new Size(784, 142),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 15F, FontStyle.Bold),
                ForeColor = Color.WhiteSmoke
            };
            main.Controls.Add(lblSignals);

            txtRaw = new TextBox
            {
                Location = new Point(92, 406),
                Size = new Size(744, 112),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.FromArgb(38, 38, 38),
                ForeColor = Color.FromArgb(210, 230, 240),
                Font = new Font("Consolas", 10F)
            };
            main.Controls.Add(txtRaw);

            Button btnRefresh = CreateButton("REFRESCAR", 222, 542, 190, 48, Color.FromArgb(41, 108, 155));
            btnRefresh.Click += async (s, e) => await RefreshStatusAsync();
            main.Controls.Add(btnRefresh);

            Button btnClose = CreateButton("CERRAR", 516, 542, 190, 48, Color.FromArgb(168, 84, 44));
            btnClose.Click += (s, e) => Close();
            main.Controls.Add(btnClose);

            timer = new Timer();
            timer.Interval = 5000;
            timer.Tick += async (s, e) => await RefreshStatusAsync();

            // The timer is started before the first read, but RefreshStatusAsync stops it at once,
            // so the first tick comes 5 s after that read completes.
            Shown += async (s, e) =>
            {
                timer.Start();
                await RefreshStatusAsync();
            };

            // Stops further ticks; a read already in progress can still finish, which is why the
            // refresh checks IsDisposed before restarting.
            FormClosed += (s, e) => timer.Stop();
        }

        private Button CreateButton(string text, int x, int y, int w, int h, Color color)
        {
            Button btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Arial", 12F, FontStyle.Bold)
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        private async Task RefreshStatusAsync()
        {
            // Prevents ticks from starting another read while this one is awaited.
            timer.Stop();

            try
            {
                // The read runs off the UI thread; the await resumes on the UI thread, so
                // ApplyStatus may touch controls. Exceptions are not caught here; only the timer
                // restart in finally runs.
                ZebraPrinterStatus status = await Task.Run(() => provider.ReadStatus());
                ApplyStatus(status);
            }
            finally
            {
                // Once the form is closed and disposed, the timer stays stopped.
                if (!IsDisposed)
                    timer.Start();
            }
        }

        private void ApplyStatus(ZebraPrinterStatus status)
        {
            // A null status leaves the previous display unchanged.
            if (status == null) return;

            lblState.Text = status.Message;
            // Ribbon or paper out takes precedence: an online printer that is out of paper shows
            // amber, not green. Otherwise the text is green when online and red when offline.
            lblState.ForeColor = status.IsRibbonOut || status.IsPaperOut
                ? Color.FromArgb(255, 205, 86)
                : status.IsOnline ? Color.FromArgb(88, 214, 141) : Color.FromArgb(242, 102, 102);

            lblSignals.Text =
                "Online: " + ToSiNo(status.IsOnline) + Environment.NewLine +
                "Ribbon out: " + ToSiNo(status.IsRibbonOut) + Environment.NewLine +
                "Media/Papel out: " + ToSiNo(status.IsPaperOut) + Environment.NewLine +
                "Pausada: " + ToSiNo(status.IsPaused) + Environment.NewLine +
                "Endpoint: " + (status.Endpoint ?? "N/D") + Environment.NewLine +
                "Hora: " + status.CheckedAt.ToString("HH:mm:ss");

            // Falls back to Message when RawStatus is null, empty or whitespace, so the box always
            // shows some text above the debug log.
            string raw = string.IsNullOrWhiteSpace(status.RawStatus) ? status.Message : status.RawStatus;
            txtRaw.Text = raw + Environment.NewLine + Environment.NewLine + status.DebugLog;
        }

        private static string ToSiNo(bool value)
        {
            return value ? "SI" : "NO";
        }
    }
}
