/*
 * A Windows Forms panel that shows a header and a 24-row grid for one part code. The header holds
 * the code and a target jobs-per-hour figure. The grid gives OK, NG, total, efficiency and status
 * for each hour of the 7:00-to-7:00 shift. CargarAsync paints the header at once, waits briefly
 * for a window handle, then calls CargarTablaJPHAsync. That method runs a production query and a
 * defect query in parallel on pool threads, builds all rows off the UI thread, and marshals them
 * into the grid with Invoke. The _cargando flag drops calls that arrive while a load runs, and the
 * RowPrePaint and CellFormatting handlers color rows and cells from the row Tag and the cell text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using BelreVex.UI;

namespace BelreVex.Ventanas_Disyuntivas
{
    // ═══════════════════════════════════════════════════════════════════════════
    // PANEL JPH — UserControl autocontenido.
    // Muestra el modelo, el JPH objetivo y el desglose horario por turno.
    // ═══════════════════════════════════════════════════════════════════════════
    public class JphPanelEnsamble : UserControl
    {
        // ── Colores ───────────────────────────────────────────────────────────
        static readonly Color JPH_BG_HEADER = ZenlanixTheme.C_HeaderBlue;
        static readonly Color JPH_BG_GRID = ZenlanixTheme.C_InputBg;
        static readonly Color JPH_BG_ROW_ALT = ZenlanixTheme.C_InputBg2;
        /// <summary>
        /// Background for the row whose hour equals the current clock hour; Grid_RowPrePaint picks
        /// it when that row's Tag is true.
        /// </summary>
        static readonly Color JPH_BG_HOY = Color.FromArgb(44, 58, 82);
        static readonly Color JPH_HDR_COL = ZenlanixTheme.C_HeaderBlue;
        static readonly Color JPH_CLR_OK = Color.FromArgb(70, 220, 120);
        static readonly Color JPH_CLR_NG = Color.FromArgb(255, 95, 95);
        static readonly Color JPH_CLR_GOLD = Color.FromArgb(255, 205, 80);
        static readonly Color JPH_CLR_MUTED = ZenlanixTheme.C_TextMuted;
        static readonly Color JPH_CLR_TEXT = ZenlanixTheme.C_TextStrong;

        // ── Controles hijos ───────────────────────────────────────────────────
        private DataGridView _gridJPH;

        // ── Barra superior ────────────────────────────────────────────────────
        private Label _lblJphTarget;
        private Label _lblModelo;
        private Label _lblNoData;   // ← mostrado cuando no hay producción
        private Panel _header;

        // ── Estado interno ────────────────────────────────────────────────────
        private bool _cargando = false;
        /// <summary>
        /// Set once in the constructor from Program.windowsize; every font size, header height and
        /// minimum row height below branches on it.
        /// </summary>
        private readonly bool _compactMode;
        private string _modeloCliente;

        public JphPanelEnsamble()
        {
            // Must be assigned before BuildUI runs, since the sizes chosen there read it; the
            // comparison ignores case, so "si" also turns compact mode on.
            _compactMode = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);
            Dock = DockStyle.Fill;
            BackColor = JPH_BG_GRID;
            DoubleBuffered = true;
            BuildUI();
        }

        // ── Reset del guard ─────────────────────────────────────────────────────
        public void ResetGuard()
        {
            // Clears the reentrancy flag so the next CargarAsync call is not dropped; CargarAsync
            // also clears it in its own finally block.
            _cargando = false;
        }

        // ═══════════════════════════════════════════════════════════════════
        // CONSTRUIR CONTROLES
        // ═══════════════════════════════════════════════════════════════════
        private void BuildUI()
        {
            // ── Cabecera superior del JPH ─────────────────────────────────
            _header = new Panel
            {
                Dock = DockStyle.Top,
                Height = _compactMode ? 18 : 32,
                BackColor = JPH_BG_HEADER
            };

            _lblModelo = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = Program.modelo,
                Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(_compactMode ? 3 : 10, 0, 0, 0)
            };

            _lblJphTarget = new Label
            {
                AutoSize = false,
                Width = _compactMode ? 78 : 160,
                Dock = DockStyle.Right,
                Text = "JPH Target: —",
                Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 220, 50),
                BackColor = ZenlanixTheme.C_SelectBg,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Docking is applied from the last-added control backwards, so the right-docked target
            // label takes its width first and the model label fills what remains.
            _header.Controls.Add(_lblModelo);
            _header.Controls.Add(_lblJphTarget);

            // ── Grid JPH ──────────────────────────────────────────────────
            _gridJPH = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = JPH_BG_GRID,
                BorderStyle = BorderStyle.None,
                GridColor = ZenlanixTheme.C_GridLine,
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
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = _compactMode ? 14 : 28,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = JPH_BG_GRID,
                    ForeColor = JPH_CLR_TEXT,
                    Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f),
                    SelectionBackColor = ZenlanixTheme.C_SelectBg,
                    SelectionForeColor = Color.White,
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = JPH_HDR_COL,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", _compactMode ? 5.6f : 12f, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    SelectionBackColor = JPH_HDR_COL,
                    SelectionForeColor = Color.White
                }
            };

            // These column names are the keys Grid_CellFormatting switches on; fill weights split
            // the width proportionally, e.g. EFIC. % gets 18 of the 92 total.
            AddCol("Hora", "HORA", 15);
            AddCol("OK", "OK", 14);
            AddCol("NG", "NG", 14);
            AddCol("Total", "TOTAL", 16);
            AddCol("Pct", "EFIC. %", 18);
            AddCol("Est", "ESTADO", 15);

            // Both handlers run on every repaint and read the boolean Tag that CargarTablaJPHAsync
            // puts on each row.
            _gridJPH.CellFormatting += Grid_CellFormatting;
            _gridJPH.RowPrePaint += Grid_RowPrePaint;

            // ── Etiqueta "sin datos" — centrada encima del grid ───────────
            _lblNoData = new Label
            {
                Name = "lblJphNoData",
                Dock = DockStyle.Fill,
                Text = "Sin registros para este modelo en el turno actual",
                Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold),
                ForeColor = JPH_CLR_MUTED,
                BackColor = JPH_BG_GRID,
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false
            };

            // The header, added last, docks to the top first; the grid and the no-data label then
            // both fill the remaining area, and the label, added first, sits in front of the grid
            // whenever it is visible.
            Controls.Add(_lblNoData);  // ← nivel raíz
            Controls.Add(_gridJPH);
            Controls.Add(_header);
        }

        private void AddCol(string name, string headerText, int fw)
        {
            _gridJPH.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = headerText, FillWeight = fw
            });
        }

        // ═══════════════════════════════════════════════════════════════════
        // MÉTODOS PÚBLICOS
        // ═══════════════════════════════════════════════════════════════════

        public async Task CargarAsync(string codigoQR, int jphExterno = 0, string modeloCliente = null)
        {
            // A blank code returns before any state changes, so the header keeps whatever the
            // previous load showed.
            if (string.IsNullOrWhiteSpace(codigoQR)) return;
            _modeloCliente = modeloCliente;
            Console.WriteLine(codigoQR + "   ENTRANDO ANDO EN CARGAASYNCANDO c" + (modeloCliente ?? Program.clientem));
            // A call arriving while another load is still running returns without loading and is
            // not queued, so the grid keeps the earlier data.
            if (_cargando) return;
            _cargando = true;

            try
            {
                // ── Pintar header INMEDIATAMENTE con el JPH pasado, sin esperar MySQL
                if (_lblModelo != null) _lblModelo.Text = codigoQR;
                // A zero or negative jphExterno shows N/A here and later makes every past hour
                // that has data read N/A and Sin JPH in the grid.
                if (_lblJphTarget != null)
                    _lblJphTarget.Text = jphExterno > 0
                        ? $"JPH Target: {jphExterno}"
                        : "JPH Target: N/A";

                // CargarTablaJPHAsync usa Invoke (síncrono) internamente — el Refresh()
                // del grid ocurre DENTRO del Invoke, antes de que el método retorne.

                // Si el handle aun no existe, esperar hasta que se cree
                if (!IsHandleCreated)
                {
                    // Polls up to 20 times at 10 ms, about 200 ms in all, because the Invoke
                    // inside CargarTablaJPHAsync needs the grid's handle to exist.
                    int intentos = 0;
                    while (!IsHandleCreated && intentos < 20)
                    {
                        await Task.Delay(10);
                        intentos++;
                    }
                    if (!IsHandleCreated) return; // panel destruido
                }

                await CargarTablaJPHAsync(codigoQR, jphExterno);
            }
            catch (Exception ex)
            {
                // Exceptions are only written to the console; the finally still clears the guard
                // so later loads are accepted.
                Console.WriteLine($"[JphPanelEnsamble.CargarAsync] {ex.Message}");
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// Sets the target label and, on the UI thread, reveals the grid and hides the no-data
        /// label. Without a handle it only updates the text directly, since there is no message
        /// loop to marshal to; from another thread it reposts itself with BeginInvoke and returns
        /// without waiting.
        /// </summary>
        private void PintarHeaderInmediato(string codigoQR, int jph)
        {
            if (!IsHandleCreated)
            {
                if (_lblJphTarget != null)
                    _lblJphTarget.Text = jph > 0 ? $"JPH Target: {jph}" : "JPH Target: N/A";
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => PintarHeaderInmediato(codigoQR, jph)));
                return;
            }

            if (_lblJphTarget != null)
                _lblJphTarget.Text = jph > 0 ? $"JPH Target: {jph}" : "JPH Target: N/A";

            if (_gridJPH != null && !_gridJPH.IsDisposed)
            {
                _gridJPH.Visible = true;
                _lblNoData.Visible = false;
                Refresh();
            }
        }

        /// <summary>
        /// Empties the rows, resets the target text and hides the no-data label; the model label
        /// and the grid's Visible flag stay as the last load left them.
        /// </summary>
        public void Limpiar()
        {
            if (_gridJPH != null && !_gridJPH.IsDisposed) _gridJPH.Rows.Clear();
            if (_lblJphTarget != null) _lblJphTarget.Text = "JPH Target: —";
            if (_lblNoData != null) _lblNoData.Visible = false;
        }

        // ═══════════════════════════════════════════════════════════════════
        // CARGAR TABLA JPH POR HORA (DATOS REALES)
        // SIEMPRE llama al Invoke final aunque MySQL falle,
        // para mostrar el grid o el aviso de "sin datos".
        // ═══════════════════════════════════════════════════════════════════
        private async Task CargarTablaJPHAsync(string codigoQR, int jphExterno = 0)
        {
            if (string.IsNullOrWhiteSpace(codigoQR)) return;
            if (_gridJPH == null || _gridJPH.IsDisposed) return;

            // ── Rango del turno 7am → 7am ──────────────────────────
            DateTime inicioDia, finDia;
            // Before 7:00 the current shift began yesterday: at 03:00 the range is yesterday 07:00
            // up to today 07:00, at 15:00 it is today 07:00 up to tomorrow 07:00. Both queries
            // treat the upper bound as exclusive.
            if (DateTime.Now.Hour < 7)
            {
                inicioDia = DateTime.Today.AddDays(-1).AddHours(7);
                finDia = DateTime.Today.AddHours(7);
            }
            else
            {
                inicioDia = DateTime.Today.AddHours(7);
                finDia = DateTime.Today.AddDays(1).AddHours(7);
            }

            // Both maps are keyed by clock hour 0 to 23 from HOUR(Hora), with a NULL hour stored
            // under key 0. Each is written by only one of the two tasks and read only after
            // Task.WhenAll.
            var prodPorHora = new Dictionary<int, int>();
            var defPorHora = new Dictionary<int, int>();
            // The target comes only from the caller; no query below changes it.
            int jphBD = jphExterno;

            // ── Consulta de producción — tabla Reporte ─────
            var taskProd = Task.Run(() =>
            {
                try
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        conn.Open();
                        const string sqlProd = @"
                    SELECT HOUR(Hora), COUNT(*)
                    FROM trazabilidad.Reporte
                    WHERE CodigoQR = @QR
                      AND TIMESTAMP(Fecha, Hora) >= @I
                      AND TIMESTAMP(Fecha, Hora) <  @F
                    GROUP BY HOUR(Hora);";
                        using (var cmd = new MySqlCommand(sqlProd, conn))
                        {
                            cmd.Parameters.AddWithValue("@QR", codigoQR);
                            cmd.Parameters.AddWithValue("@I", inicioDia);
                            cmd.Parameters.AddWithValue("@F", finDia);
                            // Every Reporte row for this code counts as one OK piece in its hour.
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    prodPorHora[r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0])] =
                                        r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]);
                        }
                    }
                }
                catch (Exception ex) { Console.WriteLine($"[JPH prod] {ex.Message}"); }
            });

            // ── Consulta de defectos (NG) ─────────────────────────────
            // Ensamble → Registro_Defecto por NoParte
            // Pintura  → ReportePaintTR por CodPieza donde Tipo <> 'OK'
            var taskDef = Task.Run(() =>
            {
                try
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        conn.Open();

                        if (Program.ensam_inspeccion == "SI")
                        {
                            // Detectar la columna de parte dinámicamente
                            string colParte = null;
                            // The first name in this array order that exists in Registro_Defecto
                            // wins; if none exists the lambda returns and NG stays zero for every
                            // hour.
                            var candidatos = new[] {
                        "NoParte","NumParte","NumeroParte","NumParteClave",
                        "number_part","CodPieza","ItemCode","NumPartePintura"
                    };

                            const string sqlCols = @"
                    SELECT COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_SCHEMA='trazabilidad'
                      AND TABLE_NAME='Registro_Defecto';";
                            using (var cmdCols = new MySqlCommand(sqlCols, conn))
                            using (var rc = cmdCols.ExecuteReader())
                            {
                                var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                while (rc.Read()) cols.Add(rc.GetString(0));
                                foreach (var c in candidatos)
                                { if (cols.Contains(c)) { colParte = c; break; } }
                            }
                            if (string.IsNullOrWhiteSpace(colParte)) return;

                            // The column name is spliced into the SQL text rather than passed as a
                            // parameter, and it can only be one of the fixed candidate names found
                            // above. Defect types containing RETRABAJO or PULIDO after trimming
                            // and upper-casing add 0; a NULL type becomes an empty string and is
                            // counted.
                            string sqlDef = $@"
                    SELECT 
                        HOUR(Hora) AS Hora,
                        IFNULL(SUM(
                            CASE
                                WHEN UPPER(TRIM(COALESCE(TipoDefecto,''))) NOT LIKE '%RETRABAJO%'
                                 AND UPPER(TRIM(COALESCE(TipoDefecto,''))) NOT LIKE '%PULIDO%'
                                THEN CantidadDefecto
                                ELSE 0
                            END
                        ), 0) AS TotalNG
                    FROM trazabilidad.Registro_Defecto
                    WHERE TIMESTAMP(Fecha, Hora) >= @I
                      AND TIMESTAMP(Fecha, Hora) <  @F
                      AND `{colParte}` = @Parte
                    GROUP BY HOUR(Hora);";

                            using (var cmd = new MySqlCommand(sqlDef, conn))
                            {
                                cmd.Parameters.AddWithValue("@I", inicioDia);
                                cmd.Parameters.AddWithValue("@F", finDia);
                                // Defects are matched against the same code that the production
                                // query used as CodigoQR.
                                cmd.Parameters.AddWithValue("@Parte", codigoQR);
                                using (var r = cmd.ExecuteReader())
                                    while (r.Read())
                                        defPorHora[r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0])] =
                                            r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]);
                            }
                        }
                        else if (Program.inspeccion == "SI")
                        {
                            string codPieza = null;

                            Console.WriteLine("[DEBUG PAINT] modelo='" + codigoQR + "' clientem='" + (_modeloCliente ?? Program.clientem) + "'");

                            const string sqlModelo = @"
                    SELECT NombreModelo
                    FROM ModeloPaint
                    WHERE numpart    LIKE @filtro
                       OR numpart    LIKE @filtro2
                       OR numpartens LIKE @filtro
                       OR numpartens LIKE @filtro2
                    LIMIT 1;";

                            using (var cmdM = new MySqlCommand(sqlModelo, conn))
                            {
                                // The client filter prefers the value passed to CargarAsync and
                                // falls back to Program.clientem. With no client, @filtro2 holds a
                                // literal without wildcards, so LIKE only matches a column equal
                                // to that exact text.
                                string clienteActual = string.IsNullOrWhiteSpace(_modeloCliente) ? Program.clientem : _modeloCliente;
                                string filtroCliente = string.IsNullOrWhiteSpace(clienteActual)
                                    ? "VALOR_IMPOSIBLE_QUE_NO_EXISTE"
                                    : "%" + clienteActual + "%";
                                cmdM.Parameters.AddWithValue("@filtro", "%" + codigoQR + "%");
                                cmdM.Parameters.AddWithValue("@filtro2", filtroCliente);
                                var res = cmdM.ExecuteScalar();
                                // No matching model leaves NG empty: the lambda returns and every
                                // hour shows NG 0. LIMIT 1 means only the first match is used when
                                // several rows qualify.
                                if (res == null) return;
                                codPieza = res.ToString();
                            }

                            // Each ReportePaintTR row whose Tipo is not OK, or is NULL, counts as
                            // one NG piece; the NombreModelo found above is compared with
                            // CodPieza.
                            const string sqlDef = @"
                    SELECT 
                        HOUR(Hora) AS Hora,
                        COUNT(*) AS TotalNG
                    FROM ReportePaintTR
                    WHERE TIMESTAMP(Fecha, Hora) >= @I
                      AND TIMESTAMP(Fecha, Hora) <  @F
                      AND CodPieza = @Parte
                      AND (Tipo <> 'OK' OR Tipo IS NULL)
                    GROUP BY HOUR(Hora);";

                            using (var cmd = new MySqlCommand(sqlDef, conn))
                            {
                                cmd.Parameters.AddWithValue("@I", inicioDia);
                                cmd.Parameters.AddWithValue("@F", finDia);
                                cmd.Parameters.AddWithValue("@Parte", codPieza);
                                using (var r = cmd.ExecuteReader())
                                    while (r.Read())
                                        defPorHora[r.IsDBNull(0) ? 0 : Convert.ToInt32(r[0])] =
                                            r.IsDBNull(1) ? 0 : Convert.ToInt32(r[1]);
                            }
                        }
                    }
                }
                catch (Exception ex) { Console.WriteLine($"[JPH def] {ex.Message}"); }
            });

            // Both lambdas catch their own exceptions, so a failed query just leaves its map empty
            // and this await does not throw for it.
            await Task.WhenAll(taskProd, taskDef);

            // ── Construir filas SIEMPRE (MySQL vacío también) ─────────
            // Esto garantiza que el Invoke de abajo SIEMPRE se ejecuta
            // y muestra el aviso aunque el QR no tenga datos hoy.
            var filas = new List<object[]>(24);
            int horaActual = DateTime.Now.Hour;
            int filaActual = -1;
            for (int i = 0; i < 24; i++)
            {
                // Row i is the i-th hour after 7:00: i = 0 is 07:00, i = 17 is 00:00 and i = 23 is
                // 06:00.
                int horaReal = (7 + i) % 24;
                DateTime horaX = inicioDia.AddHours(i);
                // Compares the start of the slot with the clock, so the hour in progress already
                // counts as past and shows its partial figures.
                bool futuro = horaX > DateTime.Now;
                int okVal = prodPorHora.TryGetValue(horaReal, out var vOK) ? vOK : 0;
                int ngVal = defPorHora.TryGetValue(horaReal, out var vNG) ? vNG : 0;
                // Total adds OK and NG, so the OK count taken from Reporte is not reduced by the
                // defects.
                int totVal = okVal + ngVal;
                string pctStr, estStr;
                if (futuro)
                { pctStr = "—"; estStr = "—"; }
                else if (totVal == 0)
                { pctStr = "—"; estStr = "N/A"; }
                else if (jphBD > 0)
                {
                    // Efficiency uses OK pieces only against the target: with a target of 50, 46
                    // OK gives 92% and ✔, 40 OK gives 80% and ⚠, and 30 OK gives 60% and ✖.
                    double efi = okVal * 100.0 / jphBD;
                    pctStr = $"{efi:0}%";
                    estStr = efi >= 90 ? "✔" : efi >= 70 ? "⚠" : "✖";
                }
                else
                { pctStr = "N/A"; estStr = "Sin JPH"; }
                filas.Add(new object[] {
            horaX.ToString("HH:mm"),
            futuro ? "—" : okVal.ToString(),
            futuro ? "—" : ngVal.ToString(),
            futuro ? "—" : totVal.ToString(),
            pctStr, estStr
        });
                // Remembers the row for the current clock hour, which later decides the scroll
                // position.
                if (horaReal == horaActual) filaActual = i;
            }

            // ── Pintar SIEMPRE en el hilo UI (con o sin datos) ────────
            if (_gridJPH == null || _gridJPH.IsDisposed) return;
            // Without a handle Invoke cannot run, so the method returns and leaves the grid as it
            // was.
            if (!_gridJPH.IsHandleCreated) return;
            _gridJPH.Invoke(new Action(() =>
            {
                // No data means both maps are empty, whether the code had no records or both
                // queries failed. The old rows are not cleared, only hidden behind the label.
                bool noData = prodPorHora.Count == 0 && defPorHora.Count == 0;
                _lblNoData.Visible = noData;
                _gridJPH.Visible = !noData;

                if (noData)
                    return;

                _gridJPH.SuspendLayout();
                try
                {
                    _gridJPH.Rows.Clear();
                    // Row height divides the space under the column headers among the 24 rows.
                    // With 372 pixels in normal mode, 372 / 24 = 15, raised to the minimum of 16.
                    // In compact mode, 286 / 24 = 11.9 is rounded up to 12, never below 11.
                    int contentH = _gridJPH.ClientSize.Height - _gridJPH.ColumnHeadersHeight;
                    int rowsCount = Math.Max(1, filas.Count);
                    int rh = _compactMode
                        ? Math.Max(11, (int)Math.Ceiling(contentH / (double)rowsCount))
                        : Math.Max(16, contentH / rowsCount);
                    _gridJPH.RowTemplate.Height = rh;
                    for (int i = 0; i < filas.Count; i++)
                    {
                        int horaReal = (7 + i) % 24;
                        int rowIdx = _gridJPH.Rows.Add(filas[i]);
                        // The Tag records whether this row is the current hour; both paint
                        // handlers read it to pick the highlight colors.
                        _gridJPH.Rows[rowIdx].Tag = horaReal == horaActual;
                        _gridJPH.Rows[rowIdx].Height = rh;
                    }

                    if (filaActual >= 0 && _gridJPH.Rows.Count > 0)
                    {
                        int approxVisibleRows = Math.Max(1, contentH / rh);
                        // Places the current hour near the middle of the visible rows, clamped to
                        // the list. With 372 pixels and 16-pixel rows, 23 fit, so for row 10 the
                        // first visible row is min(10 - 11, 24 - 23) = -1, raised to 0.
                        int firstVisible = Math.Max(0, Math.Min(filaActual - approxVisibleRows / 2, _gridJPH.Rows.Count - approxVisibleRows));
                        // A vertical scrollbar is enabled only while
                        // FirstDisplayedScrollingRowIndex is set and hidden again right after, so
                        // the grid scrolls without showing one.
                        _gridJPH.ScrollBars = ScrollBars.Vertical;
                        _gridJPH.FirstDisplayedScrollingRowIndex = firstVisible;
                        _gridJPH.ScrollBars = ScrollBars.None;
                    }
                }
                finally
                {
                    _gridJPH.ResumeLayout();
                    _gridJPH.Refresh();
                }
            }));
        }

        // ── Formato de filas ──────────────────────────────────────────────────
        private void Grid_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
        {
            var row = _gridJPH.Rows[e.RowIndex];
            // The current-hour highlight takes precedence over the banding, and odd row indexes
            // get the alternate color. The color is written into each cell's own style on every
            // prepaint.
            Color bg = row.Tag is bool a && a ? JPH_BG_HOY
                     : e.RowIndex % 2 == 1 ? JPH_BG_ROW_ALT
                     : JPH_BG_GRID;
            foreach (DataGridViewCell c in row.Cells) c.Style.BackColor = bg;
        }

        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells arrive with a negative row index and keep the column header style.
            if (e.RowIndex < 0) return;
            string col = _gridJPH.Columns[e.ColumnIndex].Name;
            bool hoy = _gridJPH.Rows[e.RowIndex].Tag is bool h && h;
            switch (col)
            {
                case "Hora":
                    e.CellStyle.Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold);
                    e.CellStyle.ForeColor = hoy ? JPH_CLR_GOLD : Color.FromArgb(150, 190, 255);
                    break;
                case "OK":
                    // Future hours hold "—", which fails the parse and is drawn muted; zero is
                    // muted too, and only positive counts get the OK color in bold.
                    if (e.Value != null && int.TryParse(e.Value.ToString(), out int ov))
                    {
                        e.CellStyle.ForeColor = ov > 0 ? JPH_CLR_OK : JPH_CLR_MUTED;
                        if (ov > 0)
                            e.CellStyle.Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold);
                    }
                    else e.CellStyle.ForeColor = JPH_CLR_MUTED;
                    break;
                case "NG":
                    // Same rule as the OK column, with the NG color for any positive count.
                    if (e.Value != null && int.TryParse(e.Value.ToString(), out int nv))
                    {
                        e.CellStyle.ForeColor = nv > 0 ? JPH_CLR_NG : JPH_CLR_MUTED;
                        if (nv > 0)
                            e.CellStyle.Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold);
                    }
                    else e.CellStyle.ForeColor = JPH_CLR_MUTED;
                    break;
                case "Pct":
                    if (e.Value == null) break;
                    string ps = e.Value.ToString();
                    double pv = 0;
                    // Only text ending in % is colored by value, while "—" and "N/A" stay muted.
                    // Thresholds here are 100 and 70, so a 92% hour shows gold in this column
                    // while the status column shows ✔ from its 90 threshold.
                    bool isPct = ps != "—" && ps.EndsWith("%") &&
                                 double.TryParse(ps.TrimEnd('%'), out pv);
                    if (isPct)
                    {
                        e.CellStyle.Font = new Font("Segoe UI", _compactMode ? 6.5f : 12f, FontStyle.Bold);
                        e.CellStyle.ForeColor =
                            pv >= 100 ? JPH_CLR_OK :
                            pv >= 70 ? JPH_CLR_GOLD : JPH_CLR_NG;
                    }
                    else e.CellStyle.ForeColor = JPH_CLR_MUTED;
                    break;
                case "Est":
                    if (e.Value == null) break;
                    string ev = e.Value.ToString();
                    // Status uses a smaller font than the other columns and takes its color from
                    // the leading symbol; N/A, Sin JPH and "—" fall through to muted.
                    e.CellStyle.Font = new Font("Segoe UI", _compactMode ? 6f : 10f, FontStyle.Bold);
                    e.CellStyle.ForeColor =
                        ev.StartsWith("✔") ? JPH_CLR_OK :
                        ev.StartsWith("⚠") ? JPH_CLR_GOLD :
                        ev.StartsWith("✖") ? JPH_CLR_NG : JPH_CLR_MUTED;
                    break;
            }
        }
    }
}
