/*
 * Checks a network-deployed install for a newer version, then downloads it while a dialog shows
 * percent, bytes, speed and remaining time. CheckForUpdateAsync stores the newer version in
 * AvailableVersion. ApplyWithProgressAsync reads that value only to label the dialog, so running
 * the check first gives the dialog the right target version. ApplyWithProgressAsync turns the
 * deployment's progress and completion events into one awaitable result. It passes each progress
 * event to UpdateProgressForm.SetProgress, which redraws the ring and labels on the form's own
 * thread.
 */
using System;
using System.Diagnostics;
using System.Deployment.Application;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using BelreVex.Properties;

namespace BelreVex
{
    internal static class ClickOnceUpdateService
    {
        /// <summary>
        /// Guards against overlapping calls: a second check or update started while one is running
        /// returns at once instead of starting another network operation.
        /// </summary>
        private static bool _checking, _updating;

        internal static System.Version AvailableVersion { get; private set; }
        internal static bool HasUpdate { get { return AvailableVersion != null; } }

        internal static async Task<bool> CheckForUpdateAsync()
        {
            // Outside a network deployment, or while a check is already running, this returns the
            // last known result without contacting the server.
            if (!ApplicationDeployment.IsNetworkDeployed || _checking) return HasUpdate;
            _checking = true;
            try
            {
                // The detailed update check is a blocking network call, so it runs on a pool
                // thread to keep the caller's thread responsive.
                return await Task.Run(() =>
                {
                    var info = ApplicationDeployment.CurrentDeployment.CheckForDetailedUpdate();
                    // Cleared when nothing newer exists, so HasUpdate turns false after a check
                    // that finds no update.
                    AvailableVersion = info.UpdateAvailable ? info.AvailableVersion : null;
                    return info.UpdateAvailable;
                });
            }
            catch (Exception ex)
            {
                // A failed check leaves AvailableVersion as an earlier check set it, while the
                // method itself reports false.
                Console.WriteLine("[CLICKONCE] Consulta falló: " + ex.Message);
                return false;
            }
            finally { _checking = false; }
        }

        internal static async Task<bool> ApplyWithProgressAsync(IWin32Window owner)
        {
            if (!ApplicationDeployment.IsNetworkDeployed || _updating) return false;
            _updating = true;
            try
            {
                var deployment = ApplicationDeployment.CurrentDeployment;
                // Falls back to the installed version when no check has stored a target, so the
                // header then shows the same version on both sides.
                var form = new UpdateProgressForm(deployment.CurrentVersion.ToString(), (AvailableVersion ?? deployment.CurrentVersion).ToString());
                form.Show(owner);
                // The completion handler completes this; awaiting it turns the event-based
                // download into a single true/false result.
                var done = new TaskCompletionSource<bool>();
                long lastBytes = 0;
                var clock = Stopwatch.StartNew();
                DeploymentProgressChangedEventHandler onProgress = (s, e) =>
                {
                    // Speed is the byte delta since the previous event divided by the time since
                    // that event. The time has a floor of 0.1 s so closely spaced events don't
                    // inflate it; for example, 512000 bytes after 0.5 s gives 1024000 B/s. A
                    // negative delta counts as zero.
                    var seconds = Math.Max(clock.Elapsed.TotalSeconds, .1);
                    var speed = Math.Max(0, e.BytesCompleted - lastBytes) / seconds;
                    lastBytes = e.BytesCompleted; clock.Restart();
                    form.SetProgress(e.ProgressPercentage, e.BytesCompleted, e.BytesTotal, speed);
                };
                // Declared before it is assigned so the lambda can refer to itself when
                // unsubscribing.
                System.ComponentModel.AsyncCompletedEventHandler onComplete = null;
                onComplete = (s, e) =>
                {
                    // Detaching both handlers keeps a later update on the same deployment object
                    // from reaching this closed form or this completed task.
                    deployment.UpdateProgressChanged -= onProgress;
                    deployment.UpdateCompleted -= onComplete;
                    form.Close();
                    if (e.Error != null) Console.WriteLine("[CLICKONCE] Descarga falló: " + e.Error.Message);
                    // True only when the download finished with no error and was not cancelled.
                    done.TrySetResult(e.Error == null && !e.Cancelled);
                };
                deployment.UpdateProgressChanged += onProgress;
                deployment.UpdateCompleted += onComplete;
                // If starting the download throws, the handlers and form are undone here. The
                // rethrown exception reaches the outer catch, which returns false.
                try { deployment.UpdateAsync(); }
                catch { deployment.UpdateProgressChanged -= onProgress; deployment.UpdateCompleted -= onComplete; form.Close(); throw; }
                return await done.Task;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CLICKONCE] No inició actualización: " + ex.Message);
                return false;
            }
            finally { _updating = false; }
        }
    }

    /// <summary>
    /// A fixed dialog with no control box that stays on top, so the user cannot close or hide it
    /// during the download; the update service closes it.
    /// </summary>
    internal sealed class UpdateProgressForm : Form
    {
        /// <summary>
        /// Clamped to 0 through 100 and read by the ring painter.
        /// </summary>
        private int _percent;
        private readonly Panel _ring = new Panel { Location = new Point(245, 145), Size = new Size(110, 110), BackColor = Color.Transparent };
        private readonly Label _progress = new Label { Location = new Point(42, 266), Size = new Size(515, 25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        private readonly Label _speed = new Label { Location = new Point(42, 296), Size = new Size(515, 25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gainsboro, Font = new Font("Segoe UI", 9F) };

        internal UpdateProgressForm(string current, string next)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(600, 375); MaximizeBox = false; MinimizeBox = false; ControlBox = false; TopMost = true;
            BackColor = Color.FromArgb(11, 35, 64);
            Controls.Add(new PictureBox { Image = Resources.loge, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(160, 12), Size = new Size(280, 82), BackColor = Color.Transparent });
            Controls.Add(new Label { Text = "ACTUALIZANDO SISTEMA", Location = new Point(0, 92), Size = new Size(600, 34), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 16F, FontStyle.Bold) });
            Controls.Add(new Label { Text = "Versión " + current + "  →  " + next, Location = new Point(0, 122), Size = new Size(600, 25), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Cyan, Font = new Font("Segoe UI", 10F) });
            _ring.Paint += DrawProgressRing;
            Controls.Add(_ring); Controls.Add(_progress); Controls.Add(_speed);
            _progress.Text = "Preparando descarga..."; _speed.Text = "Calculando velocidad de red...";
        }

        internal void SetProgress(int percent, long completed, long total, double bytesPerSecond)
        {
            // Progress can arrive after the completion handler has closed and disposed the form,
            // so such calls are dropped.
            if (IsDisposed) return;
            // Calls from another thread are queued onto the UI thread and return at once; the
            // queued call repeats the disposal check.
            if (InvokeRequired) { BeginInvoke((Action)(() => SetProgress(percent, completed, total, bytesPerSecond))); return; }
            _percent = Math.Max(0, Math.Min(100, percent));
            _ring.Invalidate();
            _progress.Text = string.Format("{0}% · {1} / {2}", percent, Bytes(completed), total > 0 ? Bytes(total) : "calculando");
            // Remaining time is computed only when bytes are left and a speed is known; for
            // example, 2500000 bytes left at 20000 B/s gives 125 s, shown as "Restante 2:05".
            var remaining = TimeSpan.FromSeconds(total > completed && bytesPerSecond > 0 ? (total - completed) / bytesPerSecond : 0);
            var remainingText = total > completed && bytesPerSecond > 0 ? string.Format(" · Restante {0}:{1:00}", (int)remaining.TotalMinutes, remaining.Seconds) : "";
            _speed.Text = "Velocidad de red: " + Bytes((long)bytesPerSecond) + "/s" + remainingText;
        }

        private void DrawProgressRing(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A 90-pixel circle inset 9 pixels inside the 110-pixel panel leaves room for the
            // 9-pixel pen stroke.
            var bounds = new Rectangle(9, 9, 90, 90);
            using (var track = new Pen(Color.FromArgb(42, 97, 140), 9))
            using (var progress = new Pen(Color.FromArgb(0, 210, 235), 9))
            using (var font = new Font("Segoe UI", 18F, FontStyle.Bold))
            using (var brush = new SolidBrush(Color.White))
            {
                // The track circle starts at the top (-90 degrees). The progress arc sweeps 3.6
                // degrees per percent, so 25% sweeps 90, with a 2-degree minimum so a mark still
                // shows at 0%.
                e.Graphics.DrawArc(track, bounds, -90, 360); e.Graphics.DrawArc(progress, bounds, -90, Math.Max(2, _percent * 3.6F));
                var text = _percent + "%"; var size = e.Graphics.MeasureString(text, font);
                e.Graphics.DrawString(text, font, brush, (_ring.Width - size.Width) / 2F, (_ring.Height - size.Height) / 2F);
            }
        }

        /// <summary>
        /// Picks the largest unit reached: 500 gives "500 B", and 1536 gives "2 KB" after rounding
        /// to whole kilobytes. Values from 1048576 up show megabytes with one decimal.
        /// </summary>
        private static string Bytes(long value)
        {
            return value >= 1048576 ? string.Format("{0:0.0} MB", value / 1048576.0)
                 : value >= 1024 ? string.Format("{0:0} KB", value / 1024.0)
                 : value + " B";
        }
    }
}
