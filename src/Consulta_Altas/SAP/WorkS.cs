/*
 * Shows and closes a borderless progress overlay for a backflush run, and works out which SAP HANA
 * production record a physical box number points to. MostrarLoadingBackflush gets a target
 * duration from EstimarTiempoBackflush, and a WinForms timer moves an arc, a percentage, a
 * stopwatch and step labels toward that target. CerrarLoadingBackflush stops the timer, shows 100%
 * and the measured phase times, and passes the measured total to RegistrarTiempoBackflush so later
 * estimates use it. Timing history is static state guarded by _backflushTimingLock, while the
 * overlay fields are touched on the UI thread. ObtenerCajaProduccionSapPorSecuencia either uses
 * the receipt-log resolver or numbers OPTM_SFES_MO rows by date, and reports the result as a
 * SapCajaProduccionInfo with Found and Message.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Media;
using Newtonsoft.Json.Linq;
using BelreVex.ConexionIxnedor;

namespace BelreVex.Consulta_Altas.SAP
{
    public partial class WorkS
    {
        /// <summary>
        /// Builds the rounded-corner window shape: the first four arguments are the rectangle and
        /// the last two are the corner ellipse size (20 x 20 wherever it is called here).
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        /// <summary>
        /// Estima el tiempo total de backflush (en ms) basándose en los tiempos
        /// reales capturados de las últimas ejecuciones con la misma cantidad de componentes.
        /// Si no hay historial, usa una fórmula calibrada de respaldo.
        /// </summary>
        private static int EstimarTiempoBackflush(int componentCount)
        {
            // Piso de cordura: nunca menos de 5000ms aunque el historial sea muy
            // optimista (una primera ejecución en frío con muchos componentes
            // siempre tardará más que una ejecución cacheada).
            const int PISO_COLD_START_MS = 5000;

            // A component count of zero or less is filed under key 1, so both the history lookup
            // and the fallback formula always use a positive count.
            int n = componentCount > 0 ? componentCount : 1;
            // The lookup and median run under the same lock that RegistrarTiempoBackflush uses to
            // add and trim samples, so the list cannot change while it is read.
            lock (_backflushTimingLock)
            {
                // An exact bucket with samples is preferred; an empty or missing bucket falls
                // through to the nearest-key search.
                if (!_backflushTimingHistory.TryGetValue(n, out List<double> muestras) || muestras.Count == 0)
                {
                    // Picks the non-empty bucket whose key is closest to n. Example: with buckets
                    // 8 and 14 and n = 10 the distances are 2 and 4, so bucket 8 is used. With no
                    // non-empty bucket, FirstOrDefault yields a default pair whose Value is null.
                    var keyCercano = _backflushTimingHistory
                        .Where(p => p.Value != null && p.Value.Count > 0)
                        .OrderBy(p => Math.Abs(p.Key - n))
                        .FirstOrDefault()
                        .Value;
                    muestras = keyCercano;
                }

                if (muestras != null && muestras.Count > 0)
                {
                    // MostrarLoadingBackflush reads this flag right after the call to choose the
                    // estimate label text ("historial reciente" or the component count).
                    _progressUsesHistory = true;
                    // The samples are sorted into a new list, so the stored history keeps its
                    // insertion order, which the oldest-first trimming relies on.
                    var ordenadas = muestras.OrderBy(x => x).ToList();
                    int mid = ordenadas.Count / 2;
                    // Median of the samples. Example: 9000, 7000, 12000, 8000 sort to 7000, 8000,
                    // 9000, 12000; mid = 2 and the count is even, so the result is (8000 + 9000) /
                    // 2 = 8500 ms. With an odd count the middle element is used directly.
                    double mediana = ordenadas.Count % 2 == 0
                        ? (ordenadas[mid - 1] + ordenadas[mid]) / 2.0
                        : ordenadas[mid];
                    // The floor only applies to history-based estimates: a median of 3200 ms
                    // returns 5000.
                    return Math.Max(PISO_COLD_START_MS, (int)Math.Round(mediana));
                }
            }

            _progressUsesHistory = false;
            // Fallback with no history at all. Example: 12 components gives 14500 + 12 * 2500 =
            // 44500 ms. The smallest possible result (n = 1) is 17000, so no floor is needed here.
            return 14500 + n * 2500;
        }

        private static void RegistrarTiempoBackflush(int componentCount, double totalMs)
        {
            // Measurements of zero or less are not stored, so a run with no captured timing cannot
            // drag the median down.
            if (totalMs <= 0) return;
            int n = componentCount > 0 ? componentCount : 1;
            lock (_backflushTimingLock)
            {
                // The first sample for a component count creates its bucket, which later exact
                // lookups in EstimarTiempoBackflush will find.
                if (!_backflushTimingHistory.TryGetValue(n, out List<double> muestras))
                {
                    muestras = new List<double>();
                    _backflushTimingHistory[n] = muestras;
                }

                muestras.Add(totalMs);
                // Keeps only the five most recent samples per count: Add appends, so index 0 is
                // the oldest, and a sixth sample pushes out the first.
                while (muestras.Count > 5)
                {
                    muestras.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Actualiza el indicador visual de pasos según el avance actual del progreso.
        /// </summary>
        private static void ActualizarPasosBackflush(double visual, bool completado = false)
        {
            // Nothing to update before the overlay is built, or after a close, which leaves an
            // empty list.
            if (_progressStepLabels == null || _progressStepLabels.Count == 0) return;

            int pasoActivo;
            // A completed run sets the active index past the last step so every label counts as
            // done. The visual thresholds 0.2, 0.4 and 0.8 match the sub-messages in the timer
            // tick. Because the linear phase stops at 0.92, step 4 (at 0.94 or above) is only
            // reached in the slow phase, at about t ≥ 1.17, roughly 17% past the target time.
            if (completado) pasoActivo = BackflushStepTexts.Length;
            else if (visual < 0.2) pasoActivo = 0;
            else if (visual < 0.4) pasoActivo = 1;
            else if (visual < 0.8) pasoActivo = 2;
            else if (visual < 0.94) pasoActivo = 3;
            else pasoActivo = 4;

            for (int i = 0; i < _progressStepLabels.Count; i++)
            {
                var lbl = _progressStepLabels[i];
                if (lbl == null || lbl.IsDisposed) continue;

                // Steps before the active one get a green check, the active one a blue bullet, and
                // later ones a grey hollow circle. Example: visual 0.5 gives pasoActivo 2, so
                // steps 0 and 1 are done, step 2 is current and the rest are pending.
                bool hecho = completado || i < pasoActivo;
                bool actual = !completado && i == pasoActivo;
                // Indexes BackflushStepTexts by the label's position; this matches because
                // MostrarLoadingBackflush creates exactly one label per entry of that array.
                lbl.Text = (hecho ? "✓ " : (actual ? "• " : "○ ")) + BackflushStepTexts[i];
                lbl.ForeColor = hecho
                    ? Color.FromArgb(0, 220, 100)
                    : (actual ? Color.FromArgb(0, 180, 255) : Color.FromArgb(125, 132, 150));
            }
        }

        /// <summary>Muestra un overlay con barra de progreso del backflush.</summary>
        private static void MostrarLoadingBackflush(string mensaje = "Procesando caja...", int componentCount = 12)
        {
            try
            {
                // The first open form is used only to reach the UI thread. With no open form the
                // method returns without an overlay, timer or estimate.
                var parentForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (parentForm == null) return;

                Action uiAction = () =>
                {
                    // Runs the full close path first, stopping any leftover timer and clearing the
                    // shared fields. Because it runs before EstimarTiempoBackflush, any sample it
                    // records is already visible to the new estimate.
                    CerrarLoadingBackflush();
                    // _progressTargetMs is the divisor in every tick; EstimarTiempoBackflush never
                    // returns less than 5000, so that division is never by zero.
                    _progressTargetMs = EstimarTiempoBackflush(componentCount);
                    _progressElapsedMs = 0;
                    _progressVisual = 0;

                    _backflushLoadingForm = new Form
                    {
                        FormBorderStyle = FormBorderStyle.None,
                        BackColor       = Color.FromArgb(20, 20, 28),
                        StartPosition   = FormStartPosition.CenterScreen,
                        TopMost         = true,
                        Size            = new Size(460, 500),
                        ShowInTaskbar   = false,
                        Tag             = "FS_NO_THEME"
                    };

                    // The region is sized to match the 460 x 500 form; CerrarLoadingBackflush
                    // rebuilds it when it enlarges the form.
                    _backflushLoadingForm.Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, 460, 500, 20, 20));

                    var titleLabel = new Label
                    {
                        Text = "Carga del backflush",
                        AutoSize = false,
                        Size = new Size(420, 26),
                        Location = new Point(20, 14),
                        ForeColor = Color.White,
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI Semibold", 13f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    var logoBox = new PictureBox
                    {
                        Size = new Size(160, 120),
                        Location = new Point(150, 42),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image =Properties.Resources.lo,
                        BackColor = Color.Transparent,
                        Tag = "FS_NO_THEME"
                    };

                    // Panel con arco de progreso.
                    var circlePanel = new CircleProgressPanel
                    {
                        Size      = new Size(100, 100),
                        Location  = new Point(180, 164),
                        BackColor = Color.Transparent,
                        Progress  = 0.0,
                        Tag       = "FS_NO_THEME"
                    };
                    // Kept in a field so the tick handler and CerrarLoadingBackflush can reach it;
                    // both cast it back to CircleProgressPanel before setting Progress and
                    // ArcColor.
                    _circlePanel = circlePanel;

                    // Positioned inside the 100 x 100 circle (x 190 to 270 lies within 180 to 280)
                    // so the percentage sits in the middle of the arc.
                    _progressPctLabel = new Label
                    {
                        Text = "0%",
                        AutoSize = false,
                        Size = new Size(80, 30),
                        Location = new Point(190, 199),
                        ForeColor = Color.FromArgb(0, 200, 120),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI Bold", 14f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    _progressLabel = new Label
                    {
                        Text = mensaje,
                        AutoSize = false,
                        Size = new Size(380, 30),
                        Location = new Point(40, 274),
                        ForeColor = Color.FromArgb(200, 200, 210),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI Semibold", 11f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    _progressTimeLabel = new Label
                    {
                        Text = "Cronometro: 00:00",
                        AutoSize = false,
                        Size = new Size(380, 24),
                        Location = new Point(40, 303),
                        ForeColor = Color.FromArgb(0, 180, 255),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI Semibold", 9.5f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    // Integer division truncates: 44500 ms is shown as ~44s.
                    int totalApproxS = _progressTargetMs / 1000;
                    var estimateLabel = new Label
                    {
                        Text = $"Estimado: ~{totalApproxS}s  •  " +
                               (_progressUsesHistory
                                    ? "historial reciente"
                                    : $"{componentCount} componentes"),
                        AutoSize = false,
                        Size = new Size(380, 24),
                        Location = new Point(40, 328),
                        ForeColor = Color.FromArgb(120, 120, 140),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI", 9f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    // A new list replaces the empty one left by the close. Each label starts as
                    // pending and is stacked at y = 364 + i * 24.
                    _progressStepLabels = new List<Label>();
                    for (int i = 0; i < BackflushStepTexts.Length; i++)
                    {
                        var stepLabel = new Label
                        {
                            Text = "○ " + BackflushStepTexts[i],
                            AutoSize = false,
                            Size = new Size(390, 22),
                            Location = new Point(40, 364 + i * 24),
                            ForeColor = Color.FromArgb(125, 132, 150),
                            BackColor = Color.Transparent,
                            Font = new Font("Segoe UI Semibold", 9.2f),
                            TextAlign = ContentAlignment.MiddleLeft,
                            Tag = "FS_NO_THEME"
                        };
                        _progressStepLabels.Add(stepLabel);
                    }
                    // Paints the initial state, with step 0 marked as current.
                    ActualizarPasosBackflush(0, false);

                    _backflushLoadingForm.Controls.Add(titleLabel);
                    _backflushLoadingForm.Controls.Add(logoBox);
                    _backflushLoadingForm.Controls.Add(_progressPctLabel);
                    _backflushLoadingForm.Controls.Add(circlePanel);
                    _backflushLoadingForm.Controls.Add(_progressLabel);
                    _backflushLoadingForm.Controls.Add(_progressTimeLabel);
                    _backflushLoadingForm.Controls.Add(estimateLabel);
                    foreach (var stepLabel in _progressStepLabels)
                    {
                        _backflushLoadingForm.Controls.Add(stepLabel);
                    }
                    // The percentage label overlaps the circle panel, so it is brought to the
                    // front to keep the number visible over the arc.
                    _progressPctLabel.BringToFront();

                    // A WinForms timer raises Tick on the UI thread, so the handler can set
                    // control properties without Invoke.
                    _progressTimer = new System.Windows.Forms.Timer { Interval = PROGRESS_TICK_MS };
                    _progressTimer.Tick += (s, e) =>
                    {
                        // Elapsed time is added up from ticks of PROGRESS_TICK_MS each, not read
                        // from a clock.
                        _progressElapsedMs += PROGRESS_TICK_MS;

                        // Curva lineal hasta el objetivo, luego asíntota lenta hasta 0.99
                        double t = (double)_progressElapsedMs / _progressTargetMs;
                        // Up to the target the bar runs linearly to 0.92; after it, the bar creeps
                        // toward 0.99. Example with a 20000 ms target: at 10000 ms, t = 0.5,
                        // giving 0.46 (46%). At 30000 ms, t = 1.5, giving 0.92 + (1 − e^−1) * 0.07
                        // ≈ 0.964 (96%).
                        if (t < 1.0)
                            _progressVisual = t * 0.92;
                        else
                            _progressVisual = 0.92 + (1.0 - Math.Exp(-(t - 1.0) * 2.0)) * 0.07;

                        // The limit of the slow curve is exactly 0.99, and the cap keeps it there.
                        // Only CerrarLoadingBackflush ever shows 100%.
                        if (_progressVisual > 0.99) _progressVisual = 0.99;

                        // The cast truncates, so 0.964 shows as 96%.
                        int pct = (int)(_progressVisual * 100);

                        try
                        {
                            // Actualizar arco de progreso
                            if (_circlePanel != null && !_circlePanel.IsDisposed)
                            {
                                var cp = (CircleProgressPanel)_circlePanel;
                                cp.Progress = _progressVisual;
                                // Once the target is passed (t > 1), the arc, percentage and
                                // stopwatch switch from green or blue to amber to show the run is
                                // taking longer than estimated.
                                cp.ArcColor = t > 1.0
                                    ? Color.FromArgb(220, 180, 30)
                                    : Color.FromArgb(0, 200, 120);
                                cp.Invalidate();
                            }

                            if (_progressPctLabel != null && !_progressPctLabel.IsDisposed)
                            {
                                _progressPctLabel.Text = pct + "%";
                                _progressPctLabel.ForeColor = t > 1.0
                                    ? Color.FromArgb(220, 180, 30)
                                    : Color.FromArgb(0, 200, 120);
                            }

                            if (_progressTimeLabel != null && !_progressTimeLabel.IsDisposed)
                            {
                                var elapsed = TimeSpan.FromMilliseconds(_progressElapsedMs);
                                var target = TimeSpan.FromMilliseconds(_progressTargetMs);
                                // Clamped at zero so an overrun cannot produce a negative
                                // remaining time.
                                int remainingMs = Math.Max(0, _progressTargetMs - _progressElapsedMs);
                                var remaining = TimeSpan.FromMilliseconds(remainingMs);

                                // Minutes come from (int)TotalMinutes and seconds from Seconds.
                                // Example: 75000 ms reads "Transcurrido 01:15". Past the target,
                                // the remaining time is replaced by a "still processing" note.
                                _progressTimeLabel.Text =
                                    t > 1.0
                                    ? $"Transcurrido {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}  •  SAP continúa procesando"
                                    : $"Transcurrido {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}  •  Restante ~{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
                                _progressTimeLabel.ForeColor = t > 1.0
                                    ? Color.FromArgb(220, 180, 30)
                                    : Color.FromArgb(0, 180, 255);
                            }

                            if (_progressLabel != null && !_progressLabel.IsDisposed)
                            {
                                string subMessage;
                                // Being past the target overrides the phase message; otherwise the
                                // same 0.2, 0.4 and 0.8 thresholds as the step labels pick the
                                // text.
                                if (t > 1.0)
                                    subMessage = "⏳ SAP procesando, casi listo...";
                                else if (_progressVisual < 0.2)
                                    subMessage = "🔎 Consultando Work Order y BOM...";
                                else if (_progressVisual < 0.4)
                                    subMessage = "📍 Validando materiales por subalmacén...";
                                else if (_progressVisual < 0.8)
                                    subMessage = "📦 Reportando consumo de componentes a SAP...";
                                else
                                    subMessage = "✅ Recibiendo producto terminado...";

                                _progressLabel.Text = subMessage;
                            }

                            // The step labels are refreshed on every tick from the same visual
                            // value, so they stay in step with the sub-message.
                            ActualizarPasosBackflush(_progressVisual, false);
                        }
                        catch { /* los controles pueden estar desechados, ignorar */ }
                    };
                    // The form is shown modelessly; Refresh and DoEvents force its first paint
                    // before control returns to the caller.
                    _progressTimer.Start();
                    _backflushLoadingForm.Show();
                    _backflushLoadingForm.Refresh();
                    Application.DoEvents();
                };

                // Invoke is synchronous, so the overlay and timer exist by the time this method
                // returns.
                if (parentForm.InvokeRequired)
                    parentForm.Invoke(uiAction);
                else
                    uiAction();
            }
            catch (Exception overlayEx)
            {
                // Failures are only written to the console; the caller goes on without an overlay.
                Console.WriteLine($"[MostrarLoadingBackflush] {overlayEx.Message}");
            }
        }

        /// <summary>Muestra 100%, check verde y luego cierra el overlay.</summary>
        private static void CerrarLoadingBackflush()
        {
            try
            {
                Action uiAction = () =>
                {
                    if (_progressTimer != null)
                    {
                        // The timer is stopped before anything is set to 100%, so no later tick
                        // can overwrite the final state.
                        _progressTimer.Stop();
                        _progressTimer.Dispose();
                        _progressTimer = null;
                    }

                    // Llenar la barra al 100% y mostrar check verde
                    if (_circlePanel != null && !_circlePanel.IsDisposed)
                    {
                        var cp = (CircleProgressPanel)_circlePanel;
                        cp.Progress = 1.0;
                        cp.ArcColor = Color.FromArgb(0, 220, 100);
                        cp.Invalidate();
                    }
                    if (_progressPctLabel != null && !_progressPctLabel.IsDisposed)
                    {
                        _progressPctLabel.Text = "100%";
                        _progressPctLabel.ForeColor = Color.FromArgb(0, 220, 100);
                    }
                    // completado = true marks every step as done, whatever value is passed for
                    // visual.
                    ActualizarPasosBackflush(1, completado: true);

                    // Registrar el tiempo real medido para mejorar estimaciones futuras
                    double realTotalMs = ConexionIxnedor.IxnedorApiClient.UltimoBackflushTotalMs;
                    RegistrarTiempoBackflush(UltimoComponentCount, realTotalMs);

                    // A positive total or any phase entry counts as real data. This flag picks the
                    // final message, whether the breakdown is added, and the pause length (3500 vs
                    // 500 ms).
                    bool hayReal = realTotalMs > 0 || (ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases?.Count > 0);

                    if (_progressLabel != null && !_progressLabel.IsDisposed)
                    {
                        _progressLabel.Text = hayReal
                            ? $"✔ Backflush completado en {realTotalMs / 1000.0:0.0}s"
                            : "✔ Completado";
                    }

                    // Mostrar tiempo real en el cronómetro
                    if (_progressTimeLabel != null && !_progressTimeLabel.IsDisposed)
                    {
                        // Without a measured total, the overlay's own tick-based elapsed time is
                        // shown. Format example: 83450 ms gives "01:23.4", since Milliseconds 450
                        // / 100 = 4.
                        double mostrarMs = realTotalMs > 0 ? realTotalMs : _progressElapsedMs;
                        var ts = TimeSpan.FromMilliseconds(mostrarMs);
                        _progressTimeLabel.Text = $"Tiempo real: {(int)ts.TotalMinutes:00}:{ts.Seconds:00}.{ts.Milliseconds / 100:0}";
                        _progressTimeLabel.ForeColor = Color.FromArgb(0, 220, 100);
                    }

                    // Expandir el form para mostrar el desglose de tiempos reales por fase
                    if (hayReal && _backflushLoadingForm != null && !_backflushLoadingForm.IsDisposed)
                    {
                        // One line for the total, one per phase (key passed through FaseAmigable,
                        // value in ms shown in seconds, so 2300 becomes 2.3s), then two fixed
                        // lines that are always added.
                        var detallesBuilder = new System.Text.StringBuilder();
                        detallesBuilder.AppendLine($"✓ Tiempo real del backflush: {realTotalMs / 1000.0:0.0}s");
                        if (ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases != null)
                        foreach (var fase in ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases)
                        {
                            detallesBuilder.AppendLine($"✓ {ConexionIxnedor.IxnedorApiClient.FaseAmigable(fase.Key)}: {fase.Value / 1000.0:0.0}s");
                        }
                        detallesBuilder.AppendLine("✓ SAP OK: material reportado correctamente");
                        detallesBuilder.AppendLine("✓ Si la impresora falla, la etiqueta queda para reimpresion");

                        // The breakdown starts at y = 348, over the area the step labels use from
                        // y = 364, which is why those labels are hidden below. It ends at y = 493,
                        // inside the enlarged 520-pixel form.
                        var detallesLabel = new Label
                        {
                            Text = detallesBuilder.ToString(),
                            AutoSize = false,
                            Size = new Size(420, 145),
                            Location = new Point(20, 348),
                            ForeColor = Color.FromArgb(200, 200, 210),
                            BackColor = Color.Transparent,
                            Font = new Font("Segoe UI", 8.5f),
                            TextAlign = ContentAlignment.TopLeft,
                            Tag = "FS_NO_THEME"
                        };
                        // Ampliar el form y la región redondeada para mostrar el desglose sin recortarlo
                        _backflushLoadingForm.Size = new Size(460, 520);
                        // The region is rebuilt for the new height; keeping the old 500-pixel
                        // region would clip the bottom 20 pixels of the form.
                        _backflushLoadingForm.Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, 460, 520, 20, 20));
                        foreach (var lbl in _progressStepLabels)
                        {
                            if (lbl != null && !lbl.IsDisposed) lbl.Visible = false;
                        }
                        _backflushLoadingForm.Controls.Add(detallesLabel);
                        detallesLabel.BringToFront();
                    }

                    // Dejar el check visible un momento antes de cerrar (más tiempo si hay desglose)
                    if (_backflushLoadingForm != null && !_backflushLoadingForm.IsDisposed)
                    {
                        // This code runs on the UI thread, so nothing repaints during the Sleep;
                        // Refresh and DoEvents paint the final state first so it stays visible for
                        // the pause.
                        _backflushLoadingForm.Refresh();
                        Application.DoEvents();
                        Thread.Sleep(hayReal ? 3500 : 500);
                        _backflushLoadingForm.Close();
                        _backflushLoadingForm.Dispose();
                    }
                    // The fields are cleared even when the form was already gone. The step list
                    // becomes an empty list, not null, so the guard in ActualizarPasosBackflush
                    // and the loop that hides step labels still work.
                    _backflushLoadingForm = null;
                    _circlePanel = null;
                    _progressPctLabel = null;
                    _progressLabel = null;
                    _progressTimeLabel = null;
                    _progressStepLabels = new List<Label>();
                };

                // The form's Invoke is used only when called from another thread; with no form,
                // the action runs inline on the calling thread.
                if (_backflushLoadingForm != null && _backflushLoadingForm.InvokeRequired)
                    _backflushLoadingForm.Invoke(uiAction);
                else
                    uiAction();
            }
            catch (Exception overlayEx)
            {
                Console.WriteLine($"[CerrarLoadingBackflush] {overlayEx.Message}");
                // After a failure the same fields are cleared, so the next MostrarLoadingBackflush
                // starts from a clean state.
                _backflushLoadingForm = null;
                _circlePanel = null;
                _progressPctLabel = null;
                _progressLabel = null;
                _progressTimeLabel = null;
                _progressStepLabels = new List<Label>();
            }
        }

        /// <summary>
        /// Numeric text is zero-padded to three digits: "7" gives "007", " 12 " gives "012", "1234"
        /// stays "1234", and "-5" gives "-005". Non-numeric text is only left-padded ("A" gives
        /// "00A"). A null value becomes an empty string, so it yields "000".
        /// </summary>
        private static string FormatPoLineD3(object value)
        {
            string texto = Convert.ToString(value)?.Trim() ?? string.Empty;
            return int.TryParse(texto, out int linea) ? linea.ToString("D3") : texto.PadLeft(3, '0');
        }

        /// <summary>
        /// Trims the work order and drops a leading "WO" in any case, then parses the rest:
        /// "wo0045" gives 45. Null, empty or non-numeric input gives 0.
        /// </summary>
        public static int GetNativeDocNumFromWorkOrder(string workOrder)
        {
            string texto = (workOrder ?? string.Empty).Trim();
            if (texto.StartsWith("WO", StringComparison.OrdinalIgnoreCase))
                texto = texto.Substring(2);

            return int.TryParse(texto, out int docNum) ? docNum : 0;
        }

        // Helpers
        private static string GetDataRowValue(DataRow row, string columnName)
        {
            // Returns an empty string for a null row, a row with no table, a missing column or a
            // DBNull value; otherwise the trimmed text.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName))
                return string.Empty;

            return Convert.ToString(row[columnName])?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Any value that does not parse as an int, including an empty one, becomes 0, so 0 also
        /// stands for a missing value.
        /// </summary>
        private static int GetDataRowInt(DataRow row, string columnName)
        {
            string valueStr = GetDataRowValue(row, columnName);
            return int.TryParse(valueStr, out int value) ? value : 0;
        }

        public static SapCajaProduccionInfo ObtenerCajaProduccionSapPorSecuencia(string workOrder, int box, bool aceptarNewBackflush = false, int snp = 0)
        {
            SapCajaProduccionInfo infoNewBackflush = null;
            // The receipt-log resolver runs when the mode is active or the caller accepts it. In
            // the active mode its result is returned even when nothing was found. Otherwise it is
            // returned only when found, and the code falls back to the sequence lookup below.
            if (Program.ModoNewBackflushActivo() || aceptarNewBackflush)
            {
                infoNewBackflush = ObtenerCajaProduccionNewBackflush(workOrder, box, snp);
                if (Program.ModoNewBackflushActivo() || infoNewBackflush.Found)
                    return infoNewBackflush;
            }

            SapCajaProduccionInfo info = new SapCajaProduccionInfo
            {
                Found = false,
                WorkOrder = workOrder,
                Box = box,
                TotalBoxes = 0,
                Message = string.Empty
            };

            // This check covers only the sequence path; the receipt-log resolver validates its own
            // input.
            if (string.IsNullOrWhiteSpace(workOrder) || box <= 0)
            {
                info.Message = "WorkOrder o caja invalida.";
                return info;
            }

            try
            {
                // Each call opens its own connection, and the using block disposes it on every
                // return path, including the early ones.
                using (OdbcConnection connection = HanaConnectionManager.OpenNewConnection())
                {
                    if (connection == null || connection.State != ConnectionState.Open)
                    {
                        info.Message = "No se pudo establecer conexion con SAP HANA.";
                        return info;
                    }

                    // Numbers every OPTM_SFES_MO row of the work order by end date and time
                    // (falling back to start when end is null), with DocEntry as the tie-break.
                    // The box number is the 1-based position. COUNT(*) OVER () is taken before the
                    // outer filter, so it is the total for the work order. Example: with three
                    // rows, box 2 returns the second-oldest row with TotalBoxes 3.
                    string query = @"
SELECT *
FROM (
    SELECT
        ""DocEntry"",
        ""OPTM_WO"",
        ""OPTM_START_DATE"",
        ""OPTM_START_TIME"",
        ""OPTM_END_DATE"",
        ""OPTM_END_TIME"",
        ROW_NUMBER() OVER (
            ORDER BY
                COALESCE(""OPTM_END_DATE"", ""OPTM_START_DATE"") ASC,
                COALESCE(""OPTM_END_TIME"", ""OPTM_START_TIME"") ASC,
                ""DocEntry"" ASC
        ) AS ""BoxSeq"",
        COUNT(*) OVER () AS ""TotalBoxes""
    FROM ""OPTM_SFES_MO""
    WHERE ""OPTM_WO"" = ?
) X
WHERE X.""BoxSeq"" = ?";

                    using (OdbcCommand cmd = new OdbcCommand(query, connection))
                    {
                        // ODBC binds "?" placeholders by position, so the work order must be added
                        // before the box number.
                        cmd.Parameters.AddWithValue("?", workOrder.Trim());
                        cmd.Parameters.AddWithValue("?", box);

                        using (OdbcDataReader reader = cmd.ExecuteReader())
                        {
                            if (!reader.Read())
                            {
                                // A separate count tells an empty work order apart from a box
                                // number past the end. Example: TotalBoxes 5 and box 7 gives "Caja
                                // no encontrada en SAP."
                                info.TotalBoxes = ObtenerTotalCajasSap(workOrder.Trim(), connection);
                                info.Message = info.TotalBoxes <= 0
                                    ? "No hay registros de produccion en SAP para esta WorkOrder."
                                    : "Caja no encontrada en SAP.";
                                // When the receipt-log resolver also ran and missed, its message
                                // comes first so both reasons are reported.
                                if (infoNewBackflush != null && !string.IsNullOrWhiteSpace(infoNewBackflush.Message))
                                    info.Message = infoNewBackflush.Message + " " + info.Message;
                                return info;
                            }

                            info.TotalBoxes = ToSafeInt(reader["TotalBoxes"]);
                            info.DocEntry = ToSafeInt(reader["DocEntry"]);

                            object fechaFin = reader["OPTM_END_DATE"];
                            object horaFin = reader["OPTM_END_TIME"];
                            object fechaInicio = reader["OPTM_START_DATE"];
                            object horaInicio = reader["OPTM_START_TIME"];

                            DateTime fechaProduccion;
                            // The end date and time are preferred; SourceField records which pair
                            // produced the date. If neither pair is usable, Found stays false.
                            if (TryBuildSapDateTime(fechaFin, horaFin, out fechaProduccion))
                            {
                                info.SourceField = "END";
                            }
                            else if (TryBuildSapDateTime(fechaInicio, horaInicio, out fechaProduccion))
                            {
                                info.SourceField = "START";
                            }
                            else
                            {
                                info.Message = "SAP no regreso fecha/hora valida para esta caja.";
                                return info;
                            }

                            info.Found = true;
                            info.ProductionDateTime = fechaProduccion;
                            return info;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are folded into Message and Found stays false; nothing is thrown to the
                // caller.
                info.Message = "Error al consultar SAP HANA: " + ex.Message;
                return info;
            }
        }

        private static SapCajaProduccionInfo ObtenerCajaProduccionNewBackflush(string workOrder, int box, int qrSnp)
        {
            SapCajaProduccionInfo info = new SapCajaProduccionInfo
            {
                Found = false,
                WorkOrder = workOrder,
                Box = box,
                TotalBoxes = 0,
                Message = string.Empty
            };

            // The text is trimmed and upper-cased, then must be "WO" followed by a positive
            // integer parsed with the invariant culture: "wo15" passes as 15, "WO0" and "15" are
            // rejected.
            string wo = (workOrder ?? string.Empty).Trim().ToUpperInvariant();
            int docNum;
            bool woValida = wo.StartsWith("WO", StringComparison.Ordinal)
                && int.TryParse(wo.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out docNum)
                && docNum > 0;

            if (!woValida || box <= 0)
            {
                info.Message = "WorkOrder o caja NEWBACKFLUSH invalida.";
                return info;
            }

            // Parsed again because, under the language's definite-assignment rules, docNum is not
            // assigned after the short-circuited condition. The text has already passed the same
            // parse, so this cannot throw.
            docNum = int.Parse(wo.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture);

            try
            {
                using (OdbcConnection connection = HanaConnectionManager.OpenNewConnection())
                {
                    if (connection == null || connection.State != ConnectionState.Open)
                    {
                        info.Message = "No se pudo establecer conexion con SAP HANA.";
                        return info;
                    }

                    // Reads the receipt rows for the document number (MovType compared after trim
                    // and lower-case) in creation order, with Code as the tie-break. This order is
                    // what defines the physical box numbering.
                    string query = @"
SELECT
    ""U_OperationSerial"" AS ""OperationSerial"",
    ""U_SapDocEntry"" AS ""SapDocEntry"",
    ""U_CreatedAt""   AS ""CreatedAt"",
    ""U_Quantity""    AS ""Quantity"",
    ""U_SNP""         AS ""Snp"",
    ""U_Boxes""       AS ""Boxes""
FROM ""@SELREREL_MOVLOG""
WHERE ""U_DocNum"" = ?
  AND LOWER(TRIM(""U_MovType"")) = 'receipt'
ORDER BY ""U_CreatedAt"" ASC, ""Code"" ASC";

                    using (OdbcCommand cmd = new OdbcCommand(query, connection))
                    {
                        // The document number is bound as an integer to the single placeholder.
                        cmd.Parameters.AddWithValue("?", docNum);

                        List<NewBackflushReceiptGroup> grupos = new List<NewBackflushReceiptGroup>();
                        using (OdbcDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows with no operation serial are skipped. Serials are trimmed
                                // and upper-cased so rows that differ only in case or spacing land
                                // in the same group.
                                string serial = reader["OperationSerial"] == DBNull.Value
                                    ? string.Empty
                                    : reader["OperationSerial"].ToString().Trim().ToUpperInvariant();
                                if (string.IsNullOrWhiteSpace(serial))
                                    continue;

                                // A linear search keeps the groups in first-seen order, which the
                                // box-range loop below depends on.
                                NewBackflushReceiptGroup grupo = grupos.FirstOrDefault(x => string.Equals(x.OperationSerial, serial, StringComparison.OrdinalIgnoreCase));
                                if (grupo == null)
                                {
                                    // SapDocEntry, CreatedAt and the first SNP come from the
                                    // group's first row; Quantity and Boxes start at zero and are
                                    // summed over every row of the serial.
                                    grupo = new NewBackflushReceiptGroup
                                    {
                                        OperationSerial = serial,
                                        SapDocEntry = ToSafeInt(reader["SapDocEntry"]),
                                        CreatedAt = reader["CreatedAt"] == DBNull.Value ? string.Empty : reader["CreatedAt"].ToString(),
                                        Quantity = 0m,
                                        Snp = ToSafeInt(reader["Snp"]),
                                        Boxes = 0
                                    };
                                    grupos.Add(grupo);
                                }

                                string cantidadTxt = reader["Quantity"] == DBNull.Value ? string.Empty : reader["Quantity"].ToString();
                                // Quantity text that does not parse under the invariant culture
                                // adds nothing to the group.
                                if (decimal.TryParse(cantidadTxt, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal cantidad))
                                {
                                    grupo.Quantity += cantidad;
                                }

                                grupo.Boxes += ToSafeInt(reader["Boxes"]);
                                // If the first row had no SNP, a later row of the same serial can
                                // supply it.
                                if (grupo.Snp <= 0)
                                    grupo.Snp = ToSafeInt(reader["Snp"]);
                            }
                        }

                        if (grupos.Count == 0)
                        {
                            info.Message = "No hay receipts NEWBACKFLUSH en MOVLOG para esta WorkOrder.";
                            return info;
                        }

                        // Acumular cajas por receipt hasta encontrar el rango que contiene la caja física
                        int acumulado = 0;
                        NewBackflushReceiptGroup encontrado = null;
                        int rangoDesde = 0;
                        int rangoHasta = 0;
                        foreach (NewBackflushReceiptGroup grupo in grupos)
                        {
                            // The group's own SNP is preferred; the SNP from the QR code is used
                            // only when the group has none.
                            int snpGrupo = grupo.Snp > 0 ? grupo.Snp : qrSnp;
                            int cajas = grupo.Boxes;
                            // Without a box count, boxes are derived as ceil(Quantity / SNP), with
                            // a minimum of 1. Groups that still have no boxes are skipped and take
                            // no box numbers. Example: group A has Boxes 3; group B has Boxes 0,
                            // Quantity 250 and SNP 100, so 3 boxes. A covers 1–3, B covers 4–6,
                            // and box 5 resolves to B with range 4–6.
                            if (cajas <= 0 && snpGrupo > 0 && grupo.Quantity > 0m)
                                cajas = Math.Max(1, (int)Math.Ceiling(grupo.Quantity / snpGrupo));

                            if (cajas <= 0)
                                continue;

                            int inicio = acumulado + 1;
                            int fin = acumulado + cajas;
                            if (box >= inicio && box <= fin)
                            {
                                encontrado = grupo;
                                rangoDesde = inicio;
                                rangoHasta = fin;
                            }

                            acumulado = fin;
                            if (encontrado != null)
                                break;
                        }

                        // When a match is found, the loop stops at it, so TotalBoxes counts only
                        // up to and including that group. Without a match it is the total over all
                        // groups that have boxes.
                        info.TotalBoxes = acumulado;

                        if (encontrado == null)
                        {
                            // The message depends only on whether the QR SNP is positive, even
                            // when the groups carry their own box counts.
                            info.Message = qrSnp <= 0
                                ? "No se pudo calcular la caja fisica porque el QR no contiene un SNP valido."
                                : "No se encontro la caja fisica " + box.ToString(CultureInfo.InvariantCulture)
                                  + " en el historial acumulado de MOVLOG (calculadas: " + acumulado.ToString(CultureInfo.InvariantCulture) + ").";
                            return info;
                        }

                        DateTimeOffset creado;
                        // CreatedAt is parsed with the invariant culture; text with no offset is
                        // taken as UTC, and the result is normalized to UTC.
                        if (!DateTimeOffset.TryParse(encontrado.CreatedAt, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out creado))
                        {
                            info.Message = "MOVLOG no regreso una fecha UTC valida para " + encontrado.OperationSerial + ".";
                            return info;
                        }

                        info.DocEntry = encontrado.SapDocEntry;
                        // Both the UTC instant and its Mexico City local time are stored;
                        // SourceField names the serial that supplied them.
                        info.ProductionDateTimeUtc = creado.UtcDateTime;
                        info.ProductionDateTime = ConvertUtcToMexicoCity(creado.UtcDateTime);
                        info.SourceField = "MOVLOG " + encontrado.OperationSerial + " MEX";
                        info.Message = "Caja fisica " + box.ToString(CultureInfo.InvariantCulture)
                            + " resuelta por " + encontrado.OperationSerial
                            + " (rango " + rangoDesde.ToString(CultureInfo.InvariantCulture)
                            + "-" + rangoHasta.ToString(CultureInfo.InvariantCulture) + ").";
                        info.Found = true;
                        return info;
                    }
                }
            }
            catch (Exception ex)
            {
                info.Message = "Error al consultar receipt NEWBACKFLUSH en SAP HANA: " + ex.Message;
                return info;
            }
        }

        private static DateTime ConvertUtcToMexicoCity(DateTime utcDateTime)
        {
            // Marking the value as UTC means a Local or Unspecified kind is treated as UTC;
            // ConvertTimeFromUtc would reject a Local kind.
            DateTime utc = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
            TimeZoneInfo zona;
            try
            {
                // The Windows time zone ID is tried first, then the IANA ID when that is not
                // found. The last resort is a fixed UTC−6 zone with no daylight-saving rules.
                zona = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time (Mexico)");
            }
            catch (TimeZoneNotFoundException)
            {
                try
                {
                    zona = TimeZoneInfo.FindSystemTimeZoneById("America/Mexico_City");
                }
                catch
                {
                    zona = TimeZoneInfo.CreateCustomTimeZone("Mexico City UTC-06", TimeSpan.FromHours(-6), "Mexico City UTC-06", "Mexico City UTC-06");
                }
            }
            catch (InvalidTimeZoneException)
            {
                // A corrupt Windows zone entry goes straight to the fixed UTC−6 zone, without
                // trying the IANA ID.
                zona = TimeZoneInfo.CreateCustomTimeZone("Mexico City UTC-06", TimeSpan.FromHours(-6), "Mexico City UTC-06", "Mexico City UTC-06");
            }

            return TimeZoneInfo.ConvertTimeFromUtc(utc, zona);
        }
    }
}
