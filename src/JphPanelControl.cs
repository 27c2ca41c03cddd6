/*
 * Shows, for one part code, hourly OK and NG counts over a 07:00-to-07:00 window against a JPH
 * target. SetModelo starts it: it resets the header, loads data, and starts the auto-refresh
 * timer, or waits for the handle to exist first. CargarDatosAsync reads two MySQL tables on a
 * thread-pool thread, then goes back to the UI thread with BeginInvoke to set the target and call
 * LlenarTabla. LlenarTabla writes 24 rows and marks the current hour through each row's Tag.
 * Grid_RowPrePaint and Grid_CellFormatting read that Tag and the cell text to color the grid.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Collections.Generic;
using System.Threading;
using MySql.Data.MySqlClient;

namespace BelreVex
{
    public class JphPanelControl : UserControl
    {
        private DataGridView _grid;
        private Panel _headerPanel;
        private Label _lblModelo, _lblJph, _lblNoData;
        private System.Windows.Forms.Timer _autoRefresh;

        /// <summary>
        /// Trimmed part code; empty means no model, and then loading and the timer are skipped.
        /// </summary>
        private string _codPieza = "";
        /// <summary>
        /// Target parts per hour from the database; 0 means unknown, and the table then shows "Sin
        /// JPH".
        /// </summary>
        private int _jph = 0;
        /// <summary>
        /// Window bounds set by ResolverVentana on the UI thread; the worker gets copies, and
        /// LlenarTabla uses _inicioDia for the row labels.
        /// </summary>
        private DateTime _inicioDia, _finDia;

        /// <summary>
        /// Values of 0 or less turn auto-refresh off in ReiniciarTimer.
        /// </summary>
        public int RefreshIntervalSeconds { get; set; } = 60;

        private static readonly Color BG_HEADER = Color.FromArgb(20, 55, 120);
        private static readonly Color BG_GRID = Color.FromArgb(245, 248, 255);
        private static readonly Color BG_ROW_ALT = Color.FromArgb(230, 238, 255);
        private static readonly Color BG_HOY = Color.FromArgb(255, 245, 160);
        private static readonly Color HDR_COL = Color.FromArgb(20, 55, 120);
        private static readonly Color CLR_OK = Color.FromArgb(0, 150, 50);
        private static readonly Color CLR_NG = Color.FromArgb(200, 20, 20);
        private static readonly Color CLR_GOLD = Color.FromArgb(160, 100, 0);
        private static readonly Color CLR_MUTED = Color.FromArgb(160, 175, 200);
        private static readonly Color CLR_TEXT = Color.FromArgb(20, 30, 60);

        public JphPanelControl()
        {
            BuildUI();
        }

        private void BuildUI()
        {
            Dock = DockStyle.Fill;
            BackColor = BG_GRID;
            DoubleBuffered = true;

            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 32,
                BackColor = BG_HEADER
            };

            _lblModelo = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "Esperando modelo...",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };

            _lblJph = new Label
            {
                AutoSize = false,
                Width = 160,
                Dock = DockStyle.Right,
                Text = "JPH Target: —",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 220, 50),
                BackColor = Color.FromArgb(10, 35, 90),
                TextAlign = ContentAlignment.MiddleCenter
            };

            _headerPanel.Controls.Add(_lblModelo);
            _headerPanel.Controls.Add(_lblJph);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = BG_GRID,
                BorderStyle = BorderStyle.None,
                GridColor = Color.FromArgb(200, 215, 240),
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.None,
                Visible = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 28,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = BG_GRID,
                    ForeColor = CLR_TEXT,
                    Font = new Font("Segoe UI", 12f),
                    SelectionBackColor = Color.FromArgb(210, 225, 255),
                    SelectionForeColor = CLR_TEXT,
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = HDR_COL,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    SelectionBackColor = HDR_COL,
                    SelectionForeColor = Color.White
                }
            };

            // Fill weights add up to 100, so each weight is that column's percent of the width;
            // ESTADO gets 28%.
            Columna("Hora", "HORA", 14);
            Columna("OK", "OK", 14);
            Columna("NG", "NG", 14);
            Columna("Total", "TOTAL", 14);
            Columna("Pct", "EFIC. %", 16);
            Columna("Est", "ESTADO", 28);

            _grid.CellFormatting += Grid_CellFormatting;
            _grid.RowPrePaint += Grid_RowPrePaint;

            _lblNoData = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Sin registros para este modelo en el turno actual",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = CLR_MUTED,
                BackColor = BG_GRID,
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };

            Controls.Add(_lblNoData);
            Controls.Add(_grid);
            Controls.Add(_headerPanel);

            _autoRefresh = new System.Windows.Forms.Timer();
            // The WinForms timer ticks on the UI thread, so CargarDatosAsync runs there and only
            // the query work goes to the pool.
            _autoRefresh.Tick += (s, e) => CargarDatosAsync();
        }

        private void Columna(string name, string header, int fw)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, FillWeight = fw
            });
        }

        /// <summary>
        /// Colors are set on every paint: the current-hour row (Tag true) is yellow, odd rows get
        /// the alternate blue, and the rest the base color.
        /// </summary>
        private void Grid_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
        {
            DataGridViewRow row = _grid.Rows[e.RowIndex];

            Color bg;
            bool esEsHora = row.Tag is bool b && b;

            if (esEsHora) bg = BG_HOY;
            else if (e.RowIndex % 2 == 1) bg = BG_ROW_ALT;
            else bg = BG_GRID;

            foreach (DataGridViewCell cell in row.Cells)
                cell.Style.BackColor = bg;
        }

        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Negative row index is the header row, which keeps its own style.
            if (e.RowIndex < 0) return;

            string col = _grid.Columns[e.ColumnIndex].Name;
            bool esHora = _grid.Rows[e.RowIndex].Tag is bool b && b;

            switch (col)
            {
                case "Hora":
                    e.CellStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                    e.CellStyle.ForeColor = esHora
                        ? Color.FromArgb(130, 80, 0)
                        : Color.FromArgb(30, 60, 140);
                    break;

                case "OK":
                    // A count is highlighted only when it parses as an integer above 0; "0" and
                    // the "—" of future hours are muted.
                    bool okVal = e.Value != null && int.TryParse(e.Value.ToString(), out int okN) && okN > 0;
                    if (okVal)
                    {
                        e.CellStyle.ForeColor = CLR_OK;
                        e.CellStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                    }
                    else e.CellStyle.ForeColor = CLR_MUTED;
                    break;

                case "NG":
                    bool ngVal = e.Value != null && int.TryParse(e.Value.ToString(), out int ngN) && ngN > 0;
                    if (ngVal)
                    {
                        e.CellStyle.ForeColor = CLR_NG;
                        e.CellStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                    }
                    else e.CellStyle.ForeColor = CLR_MUTED;
                    break;

                // Percent text below 70 shows red, 70 to under 100 gold, 100 and up green; "—",
                // "N/A" and anything that fails to parse are muted.
                case "Pct":
                    if (e.Value == null) break;
                    string pctStr = e.Value.ToString();
                    if (pctStr != "—" && pctStr.EndsWith("%"))
                    {
                        bool pctOk = double.TryParse(pctStr.TrimEnd('%'), out double pct);
                        if (pctOk)
                        {
                            e.CellStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                            e.CellStyle.ForeColor = pct >= 100 ? CLR_OK : pct >= 70 ? CLR_GOLD : CLR_NG;
                        }
                        else e.CellStyle.ForeColor = CLR_MUTED;
                    }
                    else e.CellStyle.ForeColor = CLR_MUTED;
                    break;

                case "Est":
                    if (e.Value == null) break;
                    string estVal = e.Value.ToString();
                    e.CellStyle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
                    // Color follows the leading symbol LlenarTabla writes; "Sin datos", "Sin JPH"
                    // and "—" fall through to muted.
                    e.CellStyle.ForeColor = estVal.StartsWith("✔") ? CLR_OK
                                          : estVal.StartsWith("⚠") ? CLR_GOLD
                                          : estVal.StartsWith("✖") ? CLR_NG
                                          : CLR_MUTED;
                    break;
            }
        }

        public void SetModelo(string codPieza)
        {
            _codPieza = (codPieza ?? "").Trim();
            _jph = 0;
            _lblModelo.Text = string.IsNullOrWhiteSpace(_codPieza) ? "Esperando modelo..." : _codPieza;
            _lblJph.Text = "JPH Target: —";

            // Loading needs a handle because the worker returns through BeginInvoke; before one
            // exists, the load is deferred to the first HandleCreated.
            if (IsHandleCreated)
            {
                CargarDatosAsync();
                ReiniciarTimer();
            }
            else
            {
                HandleCreated += OnHandleCreated;
            }
        }

        private void OnHandleCreated(object sender, EventArgs e)
        {
            // Unsubscribes first so this load-and-start runs once per deferred SetModelo.
            HandleCreated -= OnHandleCreated;
            CargarDatosAsync();
            ReiniciarTimer();
        }

        public void Recargar() => CargarDatosAsync();
        public void DetenerRefresh() => _autoRefresh.Stop();

        private void ReiniciarTimer()
        {
            _autoRefresh.Stop();
            // Stop runs first, so a new model or interval never leaves an old timer running;
            // nothing restarts without a model.
            if (RefreshIntervalSeconds > 0 && !string.IsNullOrWhiteSpace(_codPieza))
            {
                _autoRefresh.Interval = RefreshIntervalSeconds * 1000;
                _autoRefresh.Start();
            }
        }

        private void CargarDatosAsync()
        {
            // ResolverVentana runs on each load, so the window moves to the new day after 07:00
            // without a new SetModelo.
            if (string.IsNullOrWhiteSpace(_codPieza)) return;
            ResolverVentana();

            // Locals fixed now, so the worker uses these values even if SetModelo changes the
            // fields during the query.
            string cod = _codPieza;
            DateTime inicio = _inicioDia;
            DateTime fin = _finDia;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                var okPH = new Dictionary<int, int>();
                var ngPH = new Dictionary<int, int>();
                int jphBD = 0;
                string err = null;

                try
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        conn.Open();

                        // Takes the first model whose name equals the code or whose part number
                        // contains it; COALESCE makes a null JPH read as 0.
                        using (var cmd = new MySqlCommand(@"
                            SELECT COALESCE(JPH,0)
                            FROM `trazabilidad`.`ModeloPaint`
                            WHERE `NombreModelo`=@Cod
                               OR `numpart` LIKE CONCAT('%',@Cod,'%')
                            LIMIT 1;", conn))
                        {
                            cmd.Parameters.Add("@Cod", MySqlDbType.VarChar, 64).Value = cod;
                            var res = cmd.ExecuteScalar();
                            if (res != null && res != DBNull.Value)
                                jphBD = Convert.ToInt32(res);
                        }

                        // Groups by hour of day; the window spans exactly 24 hours, so each hour
                        // value occurs at most once. Rows whose type contains RETRABAJO or PULIDO
                        // count as neither OK nor NG, so OK + NG can be less than all rows.
                        using (var cmd = new MySqlCommand(@"
                            SELECT HOUR(`Hora`) AS Hora,
                              SUM(
                                CASE
                                  WHEN UPPER(TRIM(COALESCE(`Tipo`,''))) = 'OK'
                                  THEN 1
                                  ELSE 0
                                END
                              ) AS TotalOK,
                              SUM(
                                CASE
                                  WHEN UPPER(TRIM(COALESCE(`Tipo`,''))) <> 'OK'
                                       AND UPPER(TRIM(COALESCE(`Tipo`,''))) NOT LIKE '%RETRABAJO%'
                                       AND UPPER(TRIM(COALESCE(`Tipo`,''))) NOT LIKE '%PULIDO%'
                                  THEN 1
                                  ELSE 0
                                END
                              ) AS TotalNG
                            FROM `trazabilidad`.`ReportePaintTR`
                            WHERE TIMESTAMP(`Fecha`,`Hora`)>=@I
                              AND TIMESTAMP(`Fecha`,`Hora`)< @F
                              AND `CodPieza`=@C
                            GROUP BY HOUR(`Hora`)
                            ORDER BY Hora;", conn))
                        {
                            cmd.Parameters.Add("@I", MySqlDbType.DateTime).Value = inicio;
                            cmd.Parameters.Add("@F", MySqlDbType.DateTime).Value = fin;
                            cmd.Parameters.Add("@C", MySqlDbType.VarChar, 64).Value = cod;

                            var dt = new DataTable();
                            new MySqlDataAdapter(cmd).Fill(dt);

                            foreach (DataRow r in dt.Rows)
                            {
                                // A null hour is put under 0, and a later row with the same key
                                // would overwrite it.
                                int h = r["Hora"] != DBNull.Value ? Convert.ToInt32(r["Hora"]) : 0;
                                int ok = r["TotalOK"] != DBNull.Value ? Convert.ToInt32(r["TotalOK"]) : 0;
                                int ng = r["TotalNG"] != DBNull.Value ? Convert.ToInt32(r["TotalNG"]) : 0;

                                okPH[h] = ok;
                                ngPH[h] = ng;
                            }
                        }
                    }
                }
                catch (Exception ex) { err = ex.Message; }

                // Without a handle (e.g. after disposal) BeginInvoke cannot be used, so the
                // results are dropped.
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (err != null) return;
                        _jph = jphBD;
                        _lblJph.Text = _jph > 0 ? $"JPH Target: {_jph}" : "JPH Target: N/A";
                        LlenarTabla(okPH, ngPH);
                    }));
                }
            });
        }

        private void LlenarTabla(Dictionary<int, int> okPH, Dictionary<int, int> ngPH)
        {
            // With no hours returned the grid is hidden and the "Sin registros" label shown
            // instead.
            bool sinDatos = okPH.Count == 0 && ngPH.Count == 0;

            _lblNoData.Visible = sinDatos;
            _grid.Visible = !sinDatos;

            if (sinDatos) return;

            _grid.Rows.Clear();

            // Rows share the grid height below the header; e.g. 508 px client − 28 = 480, so
            // 480/24 = 20 px, never below 16.
            int gridAlto = _grid.ClientSize.Height - _grid.ColumnHeadersHeight;
            int filaAlto = Math.Max(16, gridAlto / 24);
            _grid.RowTemplate.Height = filaAlto;

            int horaActual = DateTime.Now.Hour;
            int indiceEscritoActual = -1;

            for (int i = 0; i < 24; i++)
            {
                // Row i is the hour starting at 07:00 + i, so i = 0 is 07:00 and i = 17 is hour 0
                // (midnight); horaValor matches the HOUR keys from the query.
                int horaValor = (7 + i) % 24;
                DateTime display = _inicioDia.AddHours(i);

                // Hours that have not started yet show dashes instead of zeros.
                bool esFuturo = display > DateTime.Now;

                int ok = okPH.TryGetValue(horaValor, out int vOk) ? vOk : 0;
                int ng = ngPH.TryGetValue(horaValor, out int vNg) ? vNg : 0;
                int total = ok + ng;

                string pct, estado;

                if (esFuturo)
                {
                    pct = "—";
                    estado = "—";
                }
                else if (total == 0)
                {
                    pct = "—";
                    estado = "Sin datos";
                }
                else if (_jph > 0)
                {
                    // Efficiency compares that hour's OK count with the target; e.g. 45 OK against
                    // JPH 60 gives 75%, shown as "75%" and "⚠ Parcial".
                    double pctVal = ok * 100.0 / _jph;
                    pct = $"{pctVal:0}%";
                    estado = pctVal >= 100 ? "✔ Cumplido"
                           : pctVal >= 70 ? "⚠ Parcial"
                           : "✖ Bajo";
                }
                else
                {
                    pct = "N/A";
                    estado = "Sin JPH";
                }

                int idx = _grid.Rows.Add(
                    display.ToString("HH:mm"),
                    esFuturo ? "—" : (ok > 0 ? ok.ToString() : "0"),
                    esFuturo ? "—" : (ng > 0 ? ng.ToString() : "0"),
                    esFuturo ? "—" : (total.ToString()),
                    pct,
                    estado
                );

                // Only the row whose hour equals the current hour gets Tag true; the paint and
                // format handlers read it.
                bool esEstaHora = (horaValor == horaActual);
                _grid.Rows[idx].Tag = esEstaHora;
                if (esEstaHora) indiceEscritoActual = idx;
            }

            if (indiceEscritoActual >= 0)
            {
                // Scrolls so the current hour sits about mid-view, clamped to the first and last
                // full page; e.g. 300 px usable at 16 px per row gives 18 rows, and index 10 gives
                // min(10−9, 24−18) = 1.
                int filasVisibles = Math.Max(1, gridAlto / filaAlto);
                int scrollTarget = Math.Max(0,
                    Math.Min(indiceEscritoActual - filasVisibles / 2,
                    _grid.Rows.Count - filasVisibles));

                // Scroll bars are turned on only while the first displayed row is set, then hidden
                // again, so the view moves without a visible bar.
                _grid.ScrollBars = ScrollBars.Vertical;
                _grid.FirstDisplayedScrollingRowIndex = scrollTarget;
                _grid.ScrollBars = ScrollBars.None;
            }
        }

        private void ResolverVentana()
        {
            DateTime now = DateTime.Now;
            // Before 07:00 the shift still belongs to the day before; e.g. at 03:00 the window is
            // yesterday 07:00 to today 07:00, and at 09:00 it is today 07:00 to tomorrow 07:00.
            if (now.Hour < 7)
            {
                _inicioDia = DateTime.Today.AddDays(-1).AddHours(7);
                _finDia = DateTime.Today.AddHours(7);
            }
            else
            {
                _inicioDia = DateTime.Today.AddHours(7);
                _finDia = DateTime.Today.AddDays(1).AddHours(7);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopped and disposed so no tick starts a new load on a disposed control.
                _autoRefresh?.Stop();
                _autoRefresh?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
