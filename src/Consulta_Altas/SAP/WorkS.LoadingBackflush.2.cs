/*
 * Shows a borderless, always-on-top progress overlay while a backflush runs, and provides helpers
 * that find a production box's date and time by its sequence within a work order, normalize row
 * and text values, and gate piece processing behind a periodic QR scan. MostrarLoadingBackflush
 * builds the overlay and starts a WinForms timer that advances an estimated, eased percentage.
 * CerrarLoadingBackflush stops that timer, shows 100% with the real timings kept by
 * IxnedorApiClient, and then closes the overlay. Both share the static form, label, panel and
 * timer fields, so each show needs a matching close, and a show that finds an open form first
 * closes any earlier overlay. The box lookup numbers the OPTM_SFES_MO rows of a work order over
 * ODBC and falls back to a count query to explain a miss.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data; // Librería necesaria para manejo de datos y DataRow
using System.Drawing;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using BelreVex.ConexionIxnedor; // Para comunicación con API IXNEDOR
using Newtonsoft.Json;
using BelreVex.Etiquetas_Reales;

namespace BelreVex.Consulta_Altas.SAP {
    public partial class WorkS {
        // CreateRoundRectRgn import — must be at class level, NOT method level
        [System.Runtime.InteropServices.DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        // Cálculo del tiempo estimado según componentes:
        // base 5.5s + 3s por componente.
        private static int EstimarTiempoBackflush(int componentCount) {
            // A count of zero or less is treated as one component, so the estimate never drops
            // below 8500 ms; for 12 components it is 5500 + 12 × 3000 = 41500 ms.
            int n = componentCount > 0 ? componentCount : 1;
            return 5500 + (n * 3000);
        }

        /// <summary>
        /// Maps a visual progress fraction to one of five stages and restyles every step label:
        /// earlier steps get a check mark in green, the current one a bullet in blue, and later
        /// ones a hollow circle in grey. With completado set, every label is marked done.
        /// </summary>
        private static void ActualizarPasosBackflush(double visual, bool completado = false) {
            if (_progressStepLabels == null || _progressStepLabels.Count == 0) return;
            // For visual 0.5 the stage is 2, so labels 0 and 1 are done and label 2 is current. On
            // completion the stage is set past the last label, though isDone already covers that
            // case.
            int etapaActiva = completado ? BackflushStepTexts.Length : (visual < 0.20 ? 0 : visual < 0.40 ? 1 : visual < 0.80 ? 2 : visual < 0.94 ? 3 : 4);
            for (int i = 0; i < _progressStepLabels.Count; i++) {
                Label lbl = _progressStepLabels[i];
                // Null or disposed labels are skipped, so a call after the overlay is gone leaves
                // them alone.
                if (lbl == null || lbl.IsDisposed) continue;
                bool isDone = completado || i < etapaActiva;
                bool isCurrent = !completado && i == etapaActiva;
                // Label i always takes its text from BackflushStepTexts[i]. The list is built with
                // one label per text, so the indexes stay aligned.
                lbl.Text = (isDone ? "✓ " : (isCurrent ? "• " : "○ ")) + BackflushStepTexts[i];
                lbl.ForeColor = isDone
                    ? Color.FromArgb(0, 220, 100)
                    : (isCurrent ? Color.FromArgb(0, 180, 255) : Color.FromArgb(125, 132, 150));
            }
        }

        /// <summary>
        /// Builds and shows the overlay on the thread that owns the first open form and starts the
        /// timer that animates it. The call returns once the form is shown, not when the work ends,
        /// so CerrarLoadingBackflush must be called afterward to stop the timer and remove the
        /// overlay. componentCount only sizes the time estimate and its caption.
        /// </summary>
        private static void MostrarLoadingBackflush(string mensaje = "Procesando caja...", int componentCount = 12) {
            try {
                // The first open form is used only to reach the UI thread. With no forms open,
                // nothing is shown and no state changes.
                Form owner = (Application.OpenForms.Count > 0) ? Application.OpenForms[0] : null;
                if (owner == null) return;

                Action showAction = () => {
                    // Closing first stops any earlier timer and disposes any earlier overlay, so
                    // only one overlay and one timer exist at a time. An overlay still on screen
                    // is briefly shown at 100% before it goes.
                    CerrarLoadingBackflush();

                    // Inicializar timer
                    _progressTargetMs = EstimarTiempoBackflush(componentCount);
                    // The counters restart at zero for each show. The tick handler reads and
                    // updates these shared static fields.
                    _progressElapsedMs = 0;
                    _progressVisual = 0;

                    _backflushLoadingForm = new Form {
                        FormBorderStyle = FormBorderStyle.None,
                        BackColor = Color.FromArgb(20, 20, 28),
                        StartPosition = FormStartPosition.CenterScreen,
                        TopMost = true,
                        Size = new Size(460, 500),
                        ShowInTaskbar = false,
                        Tag = "FS_NO_THEME" // opt-out del theming global
                    };
                    // The window region is clipped to the form size with 20 px rounded corners.
                    // The close path rebuilds the region when it enlarges the form.
                    _backflushLoadingForm.Region = Region.FromHrgn(
                        CreateRoundRectRgn(0, 0, _backflushLoadingForm.Width, _backflushLoadingForm.Height, 20, 20));

                    Label title = new Label {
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

                    // Imagen arriba del círculo
                    PictureBox logoImage = new PictureBox {
                        Size = new Size(160, 120),
                        Location = new Point(150, 42),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = Properties.Resources.lo,
                        BackColor = Color.Transparent,
                        Tag = "FS_NO_THEME"
                    };

                    // The panel is also stored in _circlePanel so the tick and close handlers can
                    // update its Progress and ArcColor.
                    CircleProgressPanel circlePanel = new CircleProgressPanel {
                        Size = new Size(100, 100),
                        Location = new Point(180, 164),
                        BackColor = Color.Transparent,
                        Progress = 0,
                        Tag = "FS_NO_THEME"
                    };
                    _circlePanel = circlePanel;

                    // Labels de progreso
                    _progressPctLabel = new Label {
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

                    _progressLabel = new Label {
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

                    _progressTimeLabel = new Label {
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

                    // Integer division truncates, so 41500 ms is shown as ~41s.
                    int estimadoSegundos = _progressTargetMs / 1000;
                    Label estimLabel = new Label {
                        Text = $"Estimado: ~{estimadoSegundos}s  •  {componentCount} componentes",
                        AutoSize = false,
                        Size = new Size(380, 24),
                        Location = new Point(40, 328),
                        ForeColor = Color.FromArgb(120, 120, 140),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI", 9f),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Tag = "FS_NO_THEME"
                    };

                    // Labels de pasos visuales
                    _progressStepLabels = new List<Label>();
                    // Creates one step label per stage text, stacked 24 px apart from y 364.
                    for (int i = 0; i < BackflushStepTexts.Length; i++) {
                        Label step = new Label {
                            Text = "○ " + BackflushStepTexts[i],
                            AutoSize = false,
                            Size = new Size(390, 22),
                            Location = new Point(40, 364 + (i * 24)),
                            ForeColor = Color.FromArgb(125, 132, 150),
                            BackColor = Color.Transparent,
                            Font = new Font("Segoe UI Semibold", 9.2f),
                            TextAlign = ContentAlignment.MiddleLeft,
                            Tag = "FS_NO_THEME"
                        };
                        _progressStepLabels.Add(step);
                    }
                    // Paints the initial state, with the first step marked current.
                    ActualizarPasosBackflush(0, false);

                    _backflushLoadingForm.Controls.Add(title);
                    _backflushLoadingForm.Controls.Add(logoImage);
                    _backflushLoadingForm.Controls.Add(_progressPctLabel);
                    _backflushLoadingForm.Controls.Add(circlePanel);
                    _backflushLoadingForm.Controls.Add(_progressLabel);
                    _backflushLoadingForm.Controls.Add(_progressTimeLabel);
                    _backflushLoadingForm.Controls.Add(estimLabel);
                    foreach (var l in _progressStepLabels) { _backflushLoadingForm.Controls.Add(l); }
                    // The percentage label lies inside the circle panel's bounds, so it is raised
                    // to stay drawn above it.
                    _progressPctLabel.BringToFront();

                    // Iniciar timer
                    _progressTimer = new System.Windows.Forms.Timer { Interval = PROGRESS_TICK_MS };
                    // Each tick adds the fixed interval instead of measuring the clock, so elapsed
                    // time equals the tick count times PROGRESS_TICK_MS.
                    _progressTimer.Tick += (s, e) => {
                        _progressElapsedMs += PROGRESS_TICK_MS;
                        double pct = (double)_progressElapsedMs / (double)_progressTargetMs;

                        // Easing: avanza linealmente hasta 92%; desde 92% en adelante usa curva exponencial decreciente.
                        // Resultado: crece lento al final pero NUNCA llega a 100% solo (espera respuesta real).
                        if (pct < 1.0) {
                            // Until the estimate is reached, the display rises linearly to 92%.
                            // With a 41500 ms estimate, 20750 ms elapsed gives pct 0.5 and 46%.
                            _progressVisual = pct * 0.92;
                        } else {
                            // Past the estimate, the last 7% is approached exponentially, starting
                            // exactly at 92% so there is no jump. pct 1.5 gives extra 1.0 and 0.92
                            // + 0.632 × 0.07 ≈ 0.964, shown as 96%. Stage 4 (0.94) is reached near
                            // pct 1.17, about 48.5 s for a 41500 ms estimate.
                            double extra = (pct - 1.0) * 2.0;
                            _progressVisual = 0.92 + ((1 - Math.Exp(-extra)) * 0.07);
                        }

                        // Techo de seguridad: nunca pasar de 99% hasta que SAP responda
                        if (_progressVisual > 0.99) _progressVisual = 0.99;

                        // The value is truncated, not rounded: 0.9642 shows as 96, and with the
                        // cap the tick never displays 100.
                        int pctDisplay = (int)(_progressVisual * 100);
                        // Any exception while updating the controls is swallowed here, so it never
                        // leaves the tick handler. Once pct exceeds 1.0 (the estimate has passed),
                        // the arc, percentage and stopwatch switch to gold.
                        try {
                            if (_circlePanel != null && !_circlePanel.IsDisposed) {
                                // The cast relies on _circlePanel holding the CircleProgressPanel
                                // stored by the show action.
                                CircleProgressPanel cpp = (CircleProgressPanel)_circlePanel;
                                cpp.Progress = _progressVisual;
                                // Cambiar color del arco si está en modo "esperando SAP"
                                cpp.ArcColor = (pct > 1.0)
                                    ? Color.FromArgb(220, 180, 30)  // amarillo/dorado al estar esperando
                                    : Color.FromArgb(0, 200, 120);   // verde normal
                                // Invalidate requests a repaint so the new Progress and ArcColor
                                // appear.
                                cpp.Invalidate();
                            }
                            if (_progressPctLabel != null && !_progressPctLabel.IsDisposed) {
                                _progressPctLabel.Text = pctDisplay.ToString() + "%";
                                _progressPctLabel.ForeColor = (pct > 1.0)
                                    ? Color.FromArgb(220, 180, 30)
                                    : Color.FromArgb(0, 200, 120);
                            }
                            if (_progressTimeLabel != null && !_progressTimeLabel.IsDisposed) {
                                TimeSpan transcurrido = TimeSpan.FromMilliseconds(_progressElapsedMs);
                                TimeSpan estimado = TimeSpan.FromMilliseconds(_progressTargetMs);
                                // Minutes come from TotalMinutes, so they keep counting past an
                                // hour, while seconds wrap at 60; for example, 75 s reads 01:15.
                                _progressTimeLabel.Text = $"Cronometro: {(int)transcurrido.TotalMinutes:00}:{transcurrido.Seconds:00}  /  estimado {(int)estimado.TotalMinutes:00}:{estimado.Seconds:00}";
                                _progressTimeLabel.ForeColor = (pct > 1.0)
                                    ? Color.FromArgb(220, 180, 30)
                                    : Color.FromArgb(0, 180, 255);
                            }
                            if (_progressLabel != null && !_progressLabel.IsDisposed) {
                                string stageText;
                                // Once the estimate has passed, the waiting text wins whatever the
                                // stage. Otherwise the text follows the same 0.20, 0.40 and 0.80
                                // thresholds used for the step labels.
                                if (pct > 1.0) stageText = "⏳ SAP procesando, casi listo...";
                                else if (_progressVisual < 0.20) stageText = "🔎 Consultando Work Order y BOM...";
                                else if (_progressVisual < 0.40) stageText = "📍 Validando materiales por subalmacén...";
                                else if (_progressVisual < 0.80) stageText = "📦 Reportando consumo de componentes a SAP...";
                                else stageText = "✅ Recibiendo producto terminado...";
                                _progressLabel.Text = stageText;
                            }
                            ActualizarPasosBackflush(_progressVisual, false);
                        } catch { }
                    };
                    // Show is non-modal. Refresh and DoEvents paint the overlay at once, before
                    // the caller's work continues on this thread.
                    _progressTimer.Start();
                    _backflushLoadingForm.Show();
                    _backflushLoadingForm.Refresh();
                    Application.DoEvents();
                };

                // When called from another thread, Invoke runs the action synchronously on the
                // owner's UI thread. The form and timer are therefore created there, and the timer
                // ticks on that thread.
                if (owner.InvokeRequired) {
                    owner.Invoke(showAction);
                } else {
                    showAction();
                }
            } catch (Exception ex) {
                // Failures are only written to the console, and the caller goes on without an
                // overlay.
                Console.WriteLine("[MostrarLoadingBackflush] " + ex.Message);
            }
        }

        /// <summary>
        /// Finishes the overlay: it shows 100% and the real timings from IxnedorApiClient, keeps
        /// them visible briefly, then closes the form and resets every shared field. With no
        /// overlay open, nothing is shown, there is no pause, and the fields are simply reset.
        /// </summary>
        private static void CerrarLoadingBackflush() {
            try {
                // The timer is stopped before anything else, so no later tick can overwrite the
                // final 100% state.
                Action closeAction = () => {
                    // Detener timer
                    if (_progressTimer != null) { _progressTimer.Stop(); _progressTimer.Dispose(); _progressTimer = null; }

                    // 100% final
                    if (_circlePanel != null && !_circlePanel.IsDisposed) {
                        CircleProgressPanel cpp = (CircleProgressPanel)_circlePanel;
                        cpp.Progress = 1.0;
                        cpp.ArcColor = Color.FromArgb(0, 220, 100); // verde éxito
                        cpp.Invalidate();
                    }
                    if (_progressPctLabel != null && !_progressPctLabel.IsDisposed) {
                        _progressPctLabel.Text = "100%";
                        _progressPctLabel.ForeColor = Color.FromArgb(0, 220, 100);
                    }
                    ActualizarPasosBackflush(1.0, true);

                    // Tiempo real del backflush (calculado por IXNEDOR API)
                    double totalReal = BelreVex.ConexionIxnedor.IxnedorApiClient.UltimoBackflushTotalMs;
                    // A summary is shown when the API client reports a positive total or at least
                    // one phase timing. These values are whatever the client last recorded.
                    bool tieneResumenReal = totalReal > 0
                        || (BelreVex.ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases != null
                            && BelreVex.ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases.Count > 0);

                    // Mostrar resumen con tiempo real ANTES de cerrar
                    if (_progressLabel != null && !_progressLabel.IsDisposed) {
                        _progressLabel.Text = tieneResumenReal
                            ? $"✔ Backflush completado en {(totalReal / 1000.0):0.0}s"
                            : "✔ Completado";
                    }
                    // Mostrar el tiempo real en el label del cronómetro
                    if (_progressTimeLabel != null && !_progressTimeLabel.IsDisposed) {
                        // Falls back to the tick-based elapsed time when there is no real total.
                        // The format adds tenths, so 41500 ms reads 00:41.5.
                        double tr = totalReal > 0 ? totalReal : _progressElapsedMs;
                        TimeSpan real = TimeSpan.FromMilliseconds(tr);
                        _progressTimeLabel.Text = $"Tiempo real: {(int)real.TotalMinutes:00}:{real.Seconds:00}.{(real.Milliseconds/100):0}";
                        _progressTimeLabel.ForeColor = Color.FromArgb(0, 220, 100);
                    }

                    // Agregar breakdown por fase debajo
                    if (tieneResumenReal && _backflushLoadingForm != null && !_backflushLoadingForm.IsDisposed) {
                        // The summary lists the total, then one line per phase with its name from
                        // FaseAmigable and its milliseconds converted to seconds, then two fixed
                        // lines.
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        sb.AppendLine($"✓ Tiempo real del backflush: {(totalReal/1000.0):0.0}s");
                        if (BelreVex.ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases != null)
                        foreach (var par in BelreVex.ConexionIxnedor.IxnedorApiClient.UltimoBackflushFases) {
                            sb.AppendLine($"✓ {BelreVex.ConexionIxnedor.IxnedorApiClient.FaseAmigable(par.Key)}: {(par.Value/1000.0):0.0}s");
                        }
                        sb.AppendLine("✓ SAP OK: material reportado correctamente");
                        sb.AppendLine("✓ Si la impresora falla, la etiqueta queda para reimpresion");

                        Label resumenLabel = new Label {
                            Text = sb.ToString(),
                            AutoSize = false,
                            Size = new Size(420, 145),
                            Location = new Point(20, 348),
                            ForeColor = Color.FromArgb(200, 200, 210),
                            BackColor = Color.Transparent,
                            Font = new Font("Segoe UI", 8.5f),
                            TextAlign = ContentAlignment.TopLeft,
                            Tag = "FS_NO_THEME"
                        };

                        // Ocultar pasos visuales y agrandar form para mostrar resumen
                        foreach (var l in _progressStepLabels) {
                            // The step labels are hidden rather than removed, because the summary
                            // label takes over their area from y 348.
                            if (l != null && !l.IsDisposed) l.Visible = false;
                        }
                        // The form grows from 500 to 520 px. The rounded region must be rebuilt at
                        // the new size, or the extra strip would stay clipped.
                        _backflushLoadingForm.Size = new Size(460, 520);
                        _backflushLoadingForm.Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, 460, 520, 20, 20));
                        _backflushLoadingForm.Controls.Add(resumenLabel);
                        resumenLabel.BringToFront();
                    }

                    // Refresh and DoEvents paint the final state before the pause. The pause (3.5
                    // s with a summary, 0.5 s without) holds this thread until the form is closed
                    // and disposed.
                    if (_backflushLoadingForm != null && !_backflushLoadingForm.IsDisposed) {
                        _backflushLoadingForm.Refresh();
                        Application.DoEvents();
                        // Mostrar el resumen por 3.5s antes de cerrar (a 100%)
                        System.Threading.Thread.Sleep(tieneResumenReal ? 3500 : 500);
                        _backflushLoadingForm.Close();
                        _backflushLoadingForm.Dispose();
                    }
                    // The fields are reset even when no form existed. The step list becomes an
                    // empty list rather than null.
                    _backflushLoadingForm = null;
                    _circlePanel = null;
                    _progressPctLabel = null;
                    _progressLabel = null;
                    _progressTimeLabel = null;
                    _progressStepLabels = new List<Label>();
                };
                // The form's own thread is used when the form exists and the caller is on another
                // thread. With no form, the action runs directly on the caller's thread.
                if (_backflushLoadingForm != null && _backflushLoadingForm.InvokeRequired) {
                    _backflushLoadingForm.Invoke(closeAction);
                } else {
                    closeAction();
                }
            } catch (Exception ex) {
                // On failure, the form, panel and label fields are still cleared so the next show
                // builds a new overlay.
                Console.WriteLine("[CerrarLoadingBackflush] " + ex.Message);
                _backflushLoadingForm = null;
                _circlePanel = null;
                _progressPctLabel = null;
                _progressLabel = null;
                _progressTimeLabel = null;
                _progressStepLabels = new List<Label>();
            }
        }

        /// <summary>
        /// Formats a line number with at least three digits: "7" becomes "007" and "1234" stays
        /// "1234". Non-numeric text is left-padded with zeros to three characters, so "A" gives
        /// "00A" and null gives "000".
        /// </summary>
        private static string FormatPoLineD3(object value) {
            string raw = (Convert.ToString(value)?.Trim() ?? string.Empty);
            if (int.TryParse(raw, out int lineNum)) {
                return lineNum.ToString("D3");
            }

            return raw.PadLeft(3, '0');
        }

        /// <summary>
        /// Drops an optional WO prefix in any letter case and parses the rest. "WO12345" and
        /// "wo12345" give 12345, while null, empty, a bare "WO" or non-numeric input gives 0.
        /// </summary>
        public static int GetNativeDocNumFromWorkOrder(string workOrder) {
            string wo = (workOrder ?? string.Empty).Trim();
            if (wo.StartsWith("WO", StringComparison.OrdinalIgnoreCase)) {
                wo = wo.Substring(2);
            }

            return int.TryParse(wo, out int nativeValue) ? nativeValue : 0;
        }

        /// <summary>
        /// Returns an empty string for a null row, a missing column or a database null, and the
        /// trimmed text otherwise, so callers never handle DBNull.
        /// </summary>
        private static string GetDataRowValue(DataRow row, string columnName) {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName) || row.IsNull(columnName)) {
                return string.Empty;
            }

            return (Convert.ToString(row[columnName])?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Returns 0 both for a missing value and for unparsable text such as "12.5".
        /// </summary>
        private static int GetDataRowInt(DataRow row, string columnName) {
            return int.TryParse(GetDataRowValue(row, columnName), out int value) ? value : 0;
        }

        /// <summary>
        /// Finds the box-th production record of a work order and resolves its date and time. Found
        /// is true only when a row exists and a date can be built. Every other outcome, including a
        /// failed connection or an exception, leaves Found false and explains the reason in
        /// Message.
        /// </summary>
        public static SapCajaProduccionInfo ObtenerCajaProduccionSapPorSecuencia(string workOrder, int box) {
            var info = new SapCajaProduccionInfo {
                Found = false,
                WorkOrder = workOrder,
                Box = box,
                TotalBoxes = 0,
                Message = string.Empty
            };

            // Rejects blank work orders and non-positive box numbers before connecting, since
            // BoxSeq starts at 1.
            if (string.IsNullOrWhiteSpace(workOrder) || box <= 0) {
                info.Message = "WorkOrder o caja invalida.";
                return info;
            }

            try {
                using (var hana = HanaConnectionManager.OpenNewConnection()) {
                    // A null or unopened connection returns a message instead of throwing.
                    if (hana == null || hana.State != System.Data.ConnectionState.Open) {
                        info.Message = "No se pudo establecer conexion con SAP HANA.";
                        return info;
                    }

                    // Rows are ordered by end date and time, falling back to the start values
                    // where the end is null, with DocEntry breaking ties, so box 1 is the earliest
                    // record. The window COUNT puts the work order's total on every row.
                    const string sql = @"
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

                    using (var cmd = new OdbcCommand(sql, hana)) {
                        // ODBC placeholders are positional, so the work order must be added before
                        // the box number.
                        cmd.Parameters.AddWithValue("?", workOrder.Trim());
                        cmd.Parameters.AddWithValue("?", box);

                        using (var reader = cmd.ExecuteReader()) {
                            if (!reader.Read()) {
                                // When no row has that sequence, a separate count tells an empty
                                // work order apart from a box past the total. For example, 10
                                // records and box 12 give TotalBoxes 10 and "not found".
                                info.TotalBoxes = ObtenerTotalCajasSap(workOrder.Trim(), hana);
                                info.Message = info.TotalBoxes <= 0
                                    ? "No hay registros de produccion en SAP para esta WorkOrder."
                                    : "Caja no encontrada en SAP.";
                                return info;
                            }

                            info.TotalBoxes = ToSafeInt(reader["TotalBoxes"]);
                            info.DocEntry = ToSafeInt(reader["DocEntry"]);

                            object startFecha = reader["OPTM_START_DATE"];
                            object startHora = reader["OPTM_START_TIME"];
                            object endFecha = reader["OPTM_END_DATE"];
                            object endHora = reader["OPTM_END_TIME"];

                            DateTime resolved;
                            // The end timestamp is preferred and the start is the fallback;
                            // SourceField records which one was used. DocEntry and TotalBoxes stay
                            // set even when neither date is usable.
                            if (TryBuildSapDateTime(endFecha, endHora, out resolved)) {
                                info.SourceField = "END";
                            } else if (TryBuildSapDateTime(startFecha, startHora, out resolved)) {
                                info.SourceField = "START";
                            } else {
                                info.Message = "SAP no regreso fecha/hora valida para esta caja.";
                                return info;
                            }

                            info.Found = true;
                            info.ProductionDateTime = resolved;
                            return info;
                        }
                    }
                }
            } catch (Exception ex) {
                // Query and connection exceptions become the message, and Found stays false.
                info.Message = "Error al consultar SAP HANA: " + ex.Message;
                return info;
            }
        }

        /// <summary>
        /// Runs on the caller's already open connection and neither opens nor closes it.
        /// </summary>
        private static int ObtenerTotalCajasSap(string workOrder, OdbcConnection hana) {
            using (var cmd = new OdbcCommand("SELECT COUNT(*) FROM \"OPTM_SFES_MO\" WHERE \"OPTM_WO\" = ?", hana)) {
                cmd.Parameters.AddWithValue("?", workOrder);
                object value = cmd.ExecuteScalar();
                return ToSafeInt(value);
            }
        }

        /// <summary>
        /// Null and database null give 0. Other values are formatted with the invariant culture and
        /// parsed allowing spaces, a sign and comma group separators, so "1,234" gives 1234 while a
        /// decimal such as "12.5" gives 0.
        /// </summary>
        private static int ToSafeInt(object value) {
            if (value == null || value == DBNull.Value) {
                return 0;
            }

            string raw = Convert.ToString(value, CultureInfo.InvariantCulture);

            int parsed;
            return int.TryParse(raw, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0;
        }

        /// <summary>
        /// Combines a date value and an optional time value into one DateTime. Only a missing or
        /// unparsable date returns false; a missing or unreadable time yields midnight.
        /// </summary>
        private static bool TryBuildSapDateTime(object dateValue, object timeValue, out DateTime dateTime) {
            dateTime = DateTime.MinValue;

            if (dateValue == null || dateValue == DBNull.Value) {
                return false;
            }

            DateTime datePart;
            if (dateValue is DateTime) {
                datePart = ((DateTime)dateValue).Date;
            } else if (!DateTime.TryParse(Convert.ToString(dateValue, CultureInfo.InvariantCulture), out datePart)) {
                return false;
            }

            TimeSpan timePart = TimeSpan.Zero;
            if (timeValue != null && timeValue != DBNull.Value) {
                if (timeValue is TimeSpan) {
                    timePart = (TimeSpan)timeValue;
                } else if (timeValue is DateTime) {
                    timePart = ((DateTime)timeValue).TimeOfDay;
                } else {
                    string rawTime = (Convert.ToString(timeValue, CultureInfo.InvariantCulture) ?? string.Empty)
                        .Trim();

                    // Text such as "14:30" parses directly. Bare digits like "1430" parse as a
                    // number of days, which the one-day check rejects, so they fall through to the
                    // HHmm reading below.
                    if (!TimeSpan.TryParse(rawTime, CultureInfo.InvariantCulture, out timePart) || timePart.TotalDays >= 1) {
                        // Commas are dropped and short values are padded, so "930" becomes "0930"
                        // and reads as 09:30. Only the first four digits are used, so "143000"
                        // gives 14:30 and its seconds are ignored.
                        rawTime = rawTime.Replace(",", string.Empty).PadLeft(4, '0');
                        if (rawTime.Length >= 4) {
                            int hh;
                            int mm;
                            if (int.TryParse(rawTime.Substring(0, 2), out hh) && int.TryParse(rawTime.Substring(2, 2), out mm)) {
                                timePart = new TimeSpan(hh, mm, 0);
                            } else {
                                timePart = TimeSpan.Zero;
                            }
                        } else {
                            timePart = TimeSpan.Zero;
                        }
                    }
                }
            }

            // Only the date part of datePart is kept, so any time carried by a parsed date string
            // is discarded.
            dateTime = datePart.Date.Add(timePart);
            return true;
        }


        // Método para mostrar un mensaje temporal en la interfaz gráfica
        public static void MostrarMensajeTemporal(string texto, int tiempoEnSegundos = 2)
        {
            // Passes the text and its duration in seconds to ToastNotifier.Mostrar.
            BelreVex.Ventanas_Disyuntivas.Dialogs.ToastNotifier.Mostrar(texto, tiempoEnSegundos);
        }

        /// <summary>
        /// Asks the operator to scan a QR for the part and work order in the table's first row.
        /// This happens only when a stored QR exists and either the part or work order changed or
        /// the two-hour window has lapsed. The last validated part, work order and deadline are
        /// static fields, so they are shared across all calls.
        /// </summary>
        public static async Task ProcesarPieza(DataTable dtWorkOrder, int counter, int snp)
        {
            try
            {
                // Only the first row is read. An empty table throws here and ends in the catch
                // below, which only logs.
                string numeroParte    = dtWorkOrder.Rows[0]["Número Parte"].ToString();
                string workOrderValue = dtWorkOrder.Rows[0]["Work Order"].ToString();

                // 1) Traemos el último QR de report_realease
                string ultimoQr = null;
                // Looks up the most recent qr_code by created for this part and work order. When
                // none is stored, no validation is requested at all.
                using (MySqlConnection conn = Conexion.ObtenerConexion())
                {
                    conn.Open();
                    const string sql = @"
            SELECT qr_code
              FROM report_realease
             WHERE number_part = @np
               AND work_order  = @wo
         ORDER BY created DESC
            LIMIT 1";
                    using (var cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@np", numeroParte);
                        cmd.Parameters.AddWithValue("@wo", workOrderValue);
                        var o = cmd.ExecuteScalar();
                        if (o != null && o != DBNull.Value)
                            ultimoQr = o.ToString();
                    }
                }

                // 2) Si hay QR en la BD, validamos cuando cambia la pieza/WO o venció el intervalo de 2 horas
                if (ultimoQr != null && (_ultimaPiezaValida != numeroParte || _ultimaWoValida != workOrderValue || DateTime.Now >= _nextQrValidation))
                {
                    // The dialog is modal and receives the whole table. Any result other than OK
                    // returns before the fields are updated, so the next call asks again.
                    using (var frm = new BelreVex.Ventanas_Disyuntivas.QrValidationForm(
                                "Validación de QR",
                                "Por favor escanea el QR para la pieza " + numeroParte + " (WO " + workOrderValue + ")",
                                dtWorkOrder))
                    {
                        if (frm.ShowDialog() != DialogResult.OK)
                            return;
                    }
                    _ultimaPiezaValida = numeroParte;
                    _ultimaWoValida = workOrderValue;
                    // After an OK, the same part and work order skip the prompt until two hours
                    // from now, while a different part or work order prompts at once.
                    _nextQrValidation = DateTime.Now.AddHours(2);
                }
            }
            catch (Exception ex)
            {
                // Errors from the query or the dialog are only written to the console, so the
                // returned task completes normally.
                Console.WriteLine("El Capo" + ex?.ToString());
            }
        }
    }
}
