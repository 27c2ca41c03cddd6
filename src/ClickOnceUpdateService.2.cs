/*
 * Checks for and installs ClickOnce network-deployment updates, showing download progress in a
 * small dialog. CheckForUpdateAsync runs the blocking detailed-update query on a thread-pool
 * thread and caches any newer version in AvailableVersion. ApplyWithProgressAsync later shows that
 * cached version as the target on UpdateProgressForm. It starts the deployment's asynchronous
 * update, feeds its progress events to the form and turns the completion event into an awaited
 * bool through a TaskCompletionSource. Two static flags make a call that arrives while the same
 * operation is running return early. Failures are written to the console and returned as false
 * rather than thrown.
 */
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelreVex.Properties;
namespace BelreVex
{
    internal static class ClickOnceUpdateService
    {
        /// <summary>
        /// Set before each awaited operation and cleared in its finally, so they span the whole
        /// check or download; there is no locking around them.
        /// </summary>
        private static bool _checking, _updating;
        /// <summary>
        /// Null means no newer version is known; only CheckForUpdateAsync assigns it.
        /// </summary>
        internal static Version AvailableVersion { get; private set; }
        internal static bool HasUpdate => AvailableVersion != null;
        /// <summary>
        /// When not network-deployed or while a check is running, returns the last cached answer
        /// without querying. An exception thrown inside the query yields false and leaves
        /// AvailableVersion as it was.
        /// </summary>
        internal static async Task<bool> CheckForUpdateAsync()
        {
            if (!ApplicationDeployment.IsNetworkDeployed || _checking) return HasUpdate;
            _checking = true;
            try
            {
                return await Task.Run(() =>
                {
                    var info = ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate();
                    // Assigning null when nothing is available makes a later empty check clear a
                    // version found earlier.
                    AvailableVersion = info.UpdateAvailable ? info.AvailableVersion : null;
                    return info.UpdateAvailable;
                });
            }
            catch (Exception ex) { Console.WriteLine("[CLICKONCE] Consulta falló: " + ex.Message); return false; }
            finally { _checking = false; }
        }
        /// <summary>
        /// Returns true only when the download finished without error and was not cancelled. The
        /// dialog is created on the calling thread; progress events reaching it from other threads
        /// are marshalled back by SetProgress.
        /// </summary>
        internal static async Task<bool> ApplyWithProgressAsync(IWin32Window owner)
        {
            if (!ApplicationDeployment.IsNetworkDeployed || _updating) return false;
            _updating = true;
            try
            {
                var deployment = ApplicationDeployment.CurrentDeployment;
                // If no check has run yet, both sides of the version label show the current
                // version.
                var form = new UpdateProgressForm(deployment.CurrentVersion.ToString(),
                    (AvailableVersion ?? deployment.CurrentVersion).ToString());
                form.Show(owner);
                var done = new TaskCompletionSource<bool>();
                // Captured by the progress handler, these hold the previous event's byte count and
                // time, so each speed covers one interval rather than the whole download.
                long lastBytes = 0; var clock = Stopwatch.StartNew();
                DeploymentProgressChangedEventHandler onProgress = (s, e) =>
                {
                    // The 0.1 s floor stops closely spaced events from inflating speed: 500 000
                    // new bytes after 0.02 s give 5 000 000 B/s, not 25 000 000.
                    double seconds = Math.Max(clock.Elapsed.TotalSeconds, 0.1);
                    double speed = Math.Max(0, e.BytesCompleted - lastBytes) / seconds;
                    lastBytes = e.BytesCompleted; clock.Restart();
                    form.SetProgress(e.ProgressPercentage, e.BytesCompleted, e.BytesTotal, speed);
                };
                // Declared as null first so the lambda can name itself when it unsubscribes.
                System.ComponentModel.AsyncCompletedEventHandler onComplete = null;
                onComplete = (s, e) =>
                {
                    // Detaching both handlers keeps later events on the deployment from reaching
                    // this closed form and completed task.
                    deployment.UpdateProgressChanged -= onProgress; deployment.UpdateCompleted -= onComplete;
                    form.Close(); if (e.Error != null) Console.WriteLine("[CLICKONCE] Descarga falló: " + e.Error.Message);
                    // TrySetResult ignores any second completion instead of throwing.
                    done.TrySetResult(e.Error == null && !e.Cancelled);
                };
                deployment.UpdateProgressChanged += onProgress; deployment.UpdateCompleted += onComplete;
                // If UpdateAsync throws immediately, handlers and dialog are undone before
                // rethrowing; the outer catch then logs the error and returns false.
                try { deployment.UpdateAsync(); }
                catch { deployment.UpdateProgressChanged -= onProgress; deployment.UpdateCompleted -= onComplete; form.Close(); throw; }
                // _updating stays set until this await ends, that is, until the completion event
                // fires.
                return await done.Task;
            }
            catch (Exception ex) { Console.WriteLine("[CLICKONCE] No inició actualización: " + ex.Message); return false; }
            finally { _updating = false; }
        }
    }
    /// <summary>
    /// Fixed-size topmost dialog with no control box, showing a painted percentage ring plus
    /// byte-count and speed lines.
    /// </summary>
    internal sealed class UpdateProgressForm : Form
    {
        /// <summary>
        /// Clamped copy of the last percent, read by DrawProgressRing on each repaint.
        /// </summary>
        private int _percent;
        private readonly Panel _ring = new Panel { Location = new Point(245, 145), Size = new Size(110, 110), BackColor = Color.Transparent };
        private readonly Label _progress = new Label { Location = new Point(42, 266), Size = new Size(515, 25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        private readonly Label _speed = new Label { Location = new Point(42, 296), Size = new Size(515, 25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gainsboro, Font = new Font("Segoe UI", 9) };
        internal UpdateProgressForm(string current, string next)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(600, 375); MaximizeBox = false; MinimizeBox = false; ControlBox = false; TopMost = true; BackColor = Color.FromArgb(11, 35, 64);
            Controls.Add(new PictureBox { Image = Resources.loge, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(160, 12), Size = new Size(280, 82), BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "ACTUALIZANDO SISTEMA", Location = new Point(0, 92), Size = new Size(600, 34), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 16, FontStyle.Bold) });
            Controls.Add(new Label { Text = "Versión " + current + "  →  " + next, Location = new Point(0, 122), Size = new Size(600, 25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Cyan, Font = new Font("Segoe UI", 10) });
            _ring.Paint += DrawProgressRing; Controls.Add(_ring); Controls.Add(_progress); Controls.Add(_speed);
            _progress.Text = "Preparando descarga..."; _speed.Text = "Calculando velocidad de red...";
        }
        /// <summary>
        /// Safe to call from any thread: it returns once the form is disposed, and off the UI
        /// thread it re-posts itself with BeginInvoke.
        /// </summary>
        internal void SetProgress(int percent, long completed, long total, double bytesPerSecond)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => SetProgress(percent, completed, total, bytesPerSecond))); return; }
            // Only the ring uses the clamped value; the text line shows the percent as received.
            _percent = Math.Max(0, Math.Min(100, percent)); _ring.Invalidate();
            _progress.Text = $"{percent}% · {Bytes(completed)} / {(total > 0 ? Bytes(total) : "calculando")}";
            // The remaining time is computed only when the total is known, bytes remain and the
            // speed is positive. For example, 10 485 760 of 20 971 520 bytes at 1 048 576 B/s
            // gives 10 s, shown as "0:10".
            var eta = TimeSpan.FromSeconds(total > completed && bytesPerSecond > 0 ? (total - completed) / bytesPerSecond : 0);
            _speed.Text = $"Velocidad de red: {Bytes((long)bytesPerSecond)}/s" + (total > completed && bytesPerSecond > 0 ? $" · Restante {(int)eta.TotalMinutes}:{eta.Seconds:00}" : "");
        }
        /// <summary>
        /// Draws a full track circle, then an active arc clockwise from the top at 3.6° per
        /// percent, so 25% sweeps 90°. The arc never drops below 2°, so a small mark shows even at
        /// 0%. The percent text is centred using its measured size.
        /// </summary>
        private void DrawProgressRing(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(9, 9, 90, 90);
            using (Pen track = new Pen(Color.FromArgb(42, 97, 140), 9)) using (Pen active = new Pen(Color.FromArgb(0, 210, 235), 9))
            using (Font font = new Font("Segoe UI", 18, FontStyle.Bold)) using (SolidBrush brush = new SolidBrush(Color.White))
            { e.Graphics.DrawArc(track, r, -90, 360); e.Graphics.DrawArc(active, r, -90, Math.Max(2, _percent * 3.6f)); string t = _percent + "%"; SizeF s = e.Graphics.MeasureString(t, font); e.Graphics.DrawString(t, font, brush, (_ring.Width - s.Width) / 2, (_ring.Height - s.Height) / 2); }
        }
        /// <summary>
        /// Uses 1024-based thresholds: 1 572 864 gives "1.5 MB", 2 048 gives "2 KB" and 900 gives
        /// "900 B"; the decimal separator follows the current culture.
        /// </summary>
        private static string Bytes(long value) => value >= 1048576 ? $"{value / 1048576.0:0.0} MB" : value >= 1024 ? $"{value / 1024.0:0} KB" : value + " B";
    }
}
