/*
 * Shows, for one QR code, the hourly production and defects of the current 07:00-to-07:00 shift
 * window. CargarGraficaPorQR opens one connection and fixes the window in _inicioDia and _finDia.
 * It then resolves the defect table's part column and the part value, queries hourly counts, draws
 * two line series and fills an hourly table in a right-hand panel. Clicking a row of that table
 * calls CargarDefectosPorHora, which reuses the stored window, column and value to list defect
 * types for that hour in a second grid. Control changes go through UI, and SetCodPieza can rerun
 * the whole load.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex.Ventanas_Disyuntivas
{
    public partial class EnsambleJPH : Form
    {
        /// <summary>
        /// Trimmed QR code. Null input becomes an empty string, so comparisons and queries never
        /// receive null.
        /// </summary>
        private string _codigoQR;
        /// <summary>
        /// Start of the shift window. It is set at each load and reused by the hour drill-down.
        /// </summary>
        private DateTime _inicioDia;
        private DateTime _finDia;
        /// <summary>NumParte obtenido de Reporte.CodigoQR → se usa para buscar en Registro_Defecto.</summary>
        private string _noParte;
        /// <summary>Nombre de la columna de parte en Registro_Defecto (resuelto en runtime).</summary>
        private string _colParteRegistroDefecto;

        /// <summary>
        /// Data is loaded inside the constructor, so the database queries run before the form is
        /// shown. A failure is reported through MostrarMensajeTemporal rather than thrown to the
        /// caller.
        /// </summary>
        public EnsambleJPH(string codigoQR)
        {
            InitializeComponent();
            _codigoQR = (codigoQR ?? "").Trim();

            // Maximized, borderless window with no control box. The footer button is the visible
            // way to close it.
            this.WindowState = FormWindowState.Maximized;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ControlBox = false;
            this.Text = string.Empty;
            this.StartPosition = FormStartPosition.CenterParent;

            CargarGraficaPorQR();
        }
        /// <summary>
        /// Compares the stored code with the trimmed argument, ignoring case. Null on either side
        /// counts as empty, so a null argument matches a form loaded with a null or blank code.
        /// </summary>
        public bool CodPiezaEquals(string otra) => string.Equals(_codigoQR ?? "", (otra ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces the code and reruns the full load. When the new load finds data, the right
        /// panel's grids are rebuilt, which discards any hour drill-down already shown.
        /// </summary>
        public void SetCodPieza(string nueva)
        {
            _codigoQR = (nueva ?? "").Trim();
            CargarGraficaPorQR();
        }
        private void UI(Action a)
        {
            // Marshals to the UI thread with BeginInvoke only when a handle exists and the caller
            // is on another thread. Otherwise the action runs immediately, inline, including any
            // time before the handle is created.
            if (this.IsHandleCreated && this.InvokeRequired) this.BeginInvoke(a);
            else a();
        }

        /// <summary>
        /// Busca en INFORMATION_SCHEMA la primera columna que exista en trazabilidad.Registro_Defecto
        /// de entre los nombres conocidos.
        /// </summary>
        private static string ResolverColumnaParteRegistroDefecto(MySqlConnection conn)
        {
            // Array order sets precedence: if the table has several of these columns, the earliest
            // one here wins, e.g. NumParte over CodPieza. The name returned comes from this array,
            // not from the schema's spelling. The column name later spliced into SQL can only be
            // one of these entries.
            var candidatos = new[] { "NoParte", "NumParte", "NumeroParte", "NumParteClave",
                                     "number_part", "CodPieza", "ItemCode", "NumPartePintura" };
            using (var cmd = new MySqlCommand(@"
                SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = 'trazabilidad'
                  AND TABLE_NAME   = 'Registro_Defecto';", conn))
            using (var rd = cmd.ExecuteReader())
            {
                // The set ignores case, so a column stored as numparte still matches the candidate
                // NumParte.
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (rd.Read()) set.Add(rd.GetString(0));
                foreach (var c in candidatos)
                    if (set.Contains(c)) return c;
            }
            // Null when no candidate exists. Callers then skip every defect query, and the defect
            // counts stay at zero.
            return null;
        }

        /// <summary>
        /// Obtiene la parte desde el CodigoQR en trazabilidad.Reporte.
        /// </summary>
        private static string ResolverNoParteDesdeReporte(MySqlConnection conn, string codigoQR, DateTime i, DateTime f)
        {
            // Picks the newest Reporte row for this QR code inside the window. The selected value
            // is the CodigoQR column itself, so a matching row yields the code that was passed in.
            // With no row in the window the result is null.
            using (var cmd = new MySqlCommand(@"
                SELECT COALESCE(
                    CodigoQR
                ) AS Parte
                FROM trazabilidad.Reporte
                WHERE CodigoQR = @QR
                  AND TIMESTAMP(Fecha, Hora) >= @I
                  AND TIMESTAMP(Fecha, Hora) <  @F
                ORDER BY Fecha DESC, Hora DESC
                LIMIT 1;", conn))
            {
                cmd.Parameters.AddWithValue("@QR", codigoQR);
                cmd.Parameters.AddWithValue("@I", i);
                cmd.Parameters.AddWithValue("@F", f);
                var obj = cmd.ExecuteScalar();
                // ExecuteScalar gives null when there are no rows and DBNull for a NULL column.
                // Both map to null here.
                return (obj != null && obj != DBNull.Value) ? obj.ToString() : null;
            }
        }

        /// <summary>
        /// Returns the 500-wide, right-docked panel named panelOps, looked up in the chart's parent
        /// or else in the form. The panel is created on first use. An existing panel is emptied so
        /// that each load rebuilds its grids.
        /// </summary>
        private Panel BuscarOCrearPanelDerecho()
        {
            var panel = chartEnsamble.Parent != null
                     ? chartEnsamble.Parent.Controls["panelOps"]
                     : this.Controls["panelOps"];

            if (panel == null)
            {
                var nuevo = new Panel
                {
                    Name = "panelOps",
                    Dock = DockStyle.Right,
                    Width = 500,
                    BackColor = Color.White
                };

                if (chartEnsamble.Parent != null) chartEnsamble.Parent.Controls.Add(nuevo);
                else this.Controls.Add(nuevo);

                return nuevo;
            }

            var p = (Panel)panel;
            p.Controls.Clear(); // para refrescar cada vez
            return p;
        }

        /// <summary>
        /// Returns the bottom-docked defect-type grid in the given panel, creating it when absent.
        /// After BuscarOCrearPanelDerecho has cleared the panel, the lookup fails and a fresh grid
        /// is made.
        /// </summary>
        private DataGridView BuscarOCrearGridTipos(Panel panelDerecho)
        {
            var existente = panelDerecho.Controls["gridTipos"] as DataGridView;
            if (existente != null) return existente;

            var grid = new DataGridView
            {
                Name = "gridTipos",
                Dock = DockStyle.Bottom,
                Height = 260,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None
            };

            // para que no te lo tape el grid de arriba
            panelDerecho.Controls.Add(grid);
            // Sending the grid to the back changes its place in the panel's docking order. This
            // step docks it first at the bottom and stops the filled gridOps from covering it.
            grid.SendToBack();

            return grid;
        }

        private void CargarGraficaPorQR()
        {
            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    conn.Open();

                    // =========================
                    // Horas (turno 7am->7am)
                    // =========================
                    if (DateTime.Now.Hour < 7)
                    {
                        // Before 07:00 the current shift began yesterday. At 03:15 on day D the
                        // window is D-1 07:00 to D 07:00; at 09:00 on D it is D 07:00 to D+1
                        // 07:00. Each hour of the day therefore falls in the window exactly once.
                        _inicioDia = DateTime.Today.AddDays(-1).AddHours(7);
                        _finDia = DateTime.Today.AddHours(7);
                    }
                    else
                    {
                        _inicioDia = DateTime.Today.AddHours(7);
                        _finDia = DateTime.Today.AddDays(1).AddHours(7);
                    }

                    // Resolver columna de parte
                    _colParteRegistroDefecto = ResolverColumnaParteRegistroDefecto(conn);
                    // Both values are resolved at every load and kept in fields, because
                    // CargarDefectosPorHora needs the same ones later.
                    _noParte = ResolverNoParteDesdeReporte(conn, _codigoQR, _inicioDia, _finDia);

                    // =========================
                    // 1) PRODUCCIÓN por hora (Reporte)
                    //    filtro por CodigoQR (NOT Parte)
                    // =========================
                    const string sqlProd = @"
                        SELECT HOUR(Hora) AS Hora,
                               COUNT(*)   AS TotalProduccion
                        FROM trazabilidad.Reporte
                        WHERE TIMESTAMP(Fecha, Hora) >= @I
                          AND TIMESTAMP(Fecha, Hora) <  @F
                          AND CodigoQR = @QR
                        GROUP BY HOUR(Hora)
                        ORDER BY Hora;";

                    // Produces one row per hour of day (0 to 23) with the count of Reporte rows
                    // for this code. Hours with no rows are absent from the result.
                    var dtProduccion = new DataTable();
                    using (var cmdProd = new MySqlCommand(sqlProd, conn))
                    {
                        cmdProd.Parameters.AddWithValue("@I", _inicioDia);
                        cmdProd.Parameters.AddWithValue("@F", _finDia);
                        cmdProd.Parameters.AddWithValue("@QR", _codigoQR);

                        using (var adProd = new MySqlDataAdapter(cmdProd))
                        {
                            adProd.Fill(dtProduccion);
                        }
                    }

                    // =========================
                    // 2) DEFECTOS por hora (Registro_Defecto)
                    //    filtro por NumParte resuelto desde Reporte
                    // =========================
                    var dtDefectos = new DataTable();

                    // Defect counts need both a resolved part value and a known part column. If
                    // either is missing, dtDefectos stays empty and every NG value becomes zero.
                    if (!string.IsNullOrWhiteSpace(_noParte) &&
                        !string.IsNullOrWhiteSpace(_colParteRegistroDefecto))
                    {
                        // A column name cannot be passed as a parameter, so it is spliced into the
                        // SQL inside backquotes. Its value comes only from the candidate list in
                        // ResolverColumnaParteRegistroDefecto.
                        string sqlDef = @"
                            SELECT HOUR(Hora) AS Hora,
                                   SUM(CantidadDefecto) AS TotalDefectos
                            FROM trazabilidad.Registro_Defecto
                            WHERE TIMESTAMP(Fecha, Hora) >= @I
                              AND TIMESTAMP(Fecha, Hora) <  @F
                              AND `" + _colParteRegistroDefecto + @"` = @Parte
                            GROUP BY HOUR(Hora)
                            ORDER BY Hora;";

                        using (var cmdDef = new MySqlCommand(sqlDef, conn))
                        {
                            cmdDef.Parameters.AddWithValue("@I", _inicioDia);
                            cmdDef.Parameters.AddWithValue("@F", _finDia);
                            cmdDef.Parameters.AddWithValue("@Parte", _noParte);

                            using (var adDef = new MySqlDataAdapter(cmdDef))
                            {
                                adDef.Fill(dtDefectos);
                            }
                        }
                    }

                    // =========================
                    // Diccionarios por hora
                    // =========================
                    var prodPorHora = new Dictionary<int, int>();
                    // Keys are hours of the day. A NULL hour lands on key 0, and because
                    // assignment replaces rather than adds, it overwrites any count already stored
                    // there.
                    foreach (DataRow row in dtProduccion.Rows)
                    {
                        int hora = row["Hora"] != DBNull.Value ? Convert.ToInt32(row["Hora"]) : 0;
                        int total = row["TotalProduccion"] != DBNull.Value ? Convert.ToInt32(row["TotalProduccion"]) : 0;
                        prodPorHora[hora] = total;
                    }

                    var defPorHora = new Dictionary<int, int>();
                    foreach (DataRow row in dtDefectos.Rows)
                    {
                        int hora = row["Hora"] != DBNull.Value ? Convert.ToInt32(row["Hora"]) : 0;
                        int total = row["TotalDefectos"] != DBNull.Value ? Convert.ToInt32(row["TotalDefectos"]) : 0;
                        defPorHora[hora] = total;
                    }

                    // Si no hay nada, avisar
                    if (prodPorHora.Count == 0 && defPorHora.Count == 0)
                    {
                        // With neither production nor defects, the chart is cleared and a
                        // full-form label is created or unhidden. The return below skips the table
                        // and the QR label, so a panel from an earlier load stays as it was.
                        UI(() =>
                        {
                            chartEnsamble.Series.Clear();
                            chartEnsamble.Titles.Clear();
                            chartEnsamble.Annotations.Clear();

                            var lbl = this.Controls["lblNoData"];
                            if (lbl == null)
                            {
                                lbl = new Label
                                {
                                    Name = "lblNoData",
                                    Text = "⚠️ SIN REGISTROS PARA ESTE CÓDIGO ⚠️",
                                    Font = new Font("Segoe UI", 40f, FontStyle.Bold),
                                    ForeColor = Color.White,
                                    BackColor = Color.Transparent,
                                    AutoSize = false,
                                    Dock = DockStyle.Fill,
                                    TextAlign = ContentAlignment.MiddleCenter
                                };
                                this.Controls.Add(lbl);
                                lbl.BringToFront();
                            }
                            else lbl.Visible = true;
                        });

                        return; // 👈 IMPORTANTÍSIMO: detener aquí
                    }

                    // =========================
                    // Gráfica (24 h)
                    // =========================
                    UI(() =>
                    {
                        chartEnsamble.Series.Clear();
                        // The chart areas are rebuilt at each load, replacing the designer's
                        // ChartArea1, so the axis settings below always apply to MainArea.
                        chartEnsamble.ChartAreas.Clear();
                        var lblSinDatos = this.Controls["lblNoData"];
                        if (lblSinDatos != null) lblSinDatos.Visible = false;
                        chartEnsamble.Titles.Clear();
                        chartEnsamble.Annotations.Clear();

                        var area = new ChartArea("MainArea");
                        chartEnsamble.ChartAreas.Add(area);
                        area.BackColor = Color.WhiteSmoke;

                        area.AxisX.Title = "Hora del Día";
                        area.AxisX.TitleFont = new Font("Segoe UI", 14f, FontStyle.Bold);
                        area.AxisX.LabelStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                        area.AxisX.IntervalType = DateTimeIntervalType.Hours;
                        area.AxisX.Interval = 1;
                        area.AxisX.LabelStyle.Angle = -45;
                        area.AxisX.MajorGrid.LineColor = Color.LightGray;
                        area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

                        // The X axis spans exactly the shift window in OLE Automation date units.
                        // The 24 hourly points run from _inicioDia to one hour before _finDia.
                        area.AxisX.Minimum = _inicioDia.ToOADate();
                        area.AxisX.Maximum = _finDia.ToOADate();

                        area.AxisY.Title = "Cantidad";
                        area.AxisY.TitleFont = new Font("Segoe UI", 14f, FontStyle.Bold);
                        area.AxisY.LabelStyle.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                        area.AxisY.MajorGrid.LineColor = Color.LightGray;
                        area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

                        var serieProd = new Series("Producción total")
                        {
                            ChartType = SeriesChartType.Line,
                            BorderWidth = 3,
                            MarkerStyle = MarkerStyle.Circle,
                            MarkerSize = 9,
                            IsValueShownAsLabel = true,
                            ChartArea = "MainArea",
                            XValueType = ChartValueType.DateTime
                        };

                        var serieDef = new Series("Defectos (NG)")
                        {
                            ChartType = SeriesChartType.Line,
                            BorderWidth = 3,
                            MarkerStyle = MarkerStyle.Diamond,
                            MarkerSize = 9,
                            IsValueShownAsLabel = true,
                            ChartArea = "MainArea",
                            XValueType = ChartValueType.DateTime
                        };

                        for (int i = 0; i < 24; i++)
                        {
                            // Point i sits at _inicioDia plus i hours and takes its value from
                            // hour of day (7 + i) mod 24. So i = 0 reads hour 7, i = 16 reads 23,
                            // i = 17 reads 0 and i = 23 reads 6. Missing hours plot as zero, so
                            // both series always have 24 points.
                            int horaReal = (7 + i) % 24;

                            DateTime puntoX = _inicioDia.AddHours(i);
                            var pProd = new DataPoint { XValue = puntoX.ToOADate() };
                            pProd.YValues = new double[] { prodPorHora.TryGetValue(horaReal, out var vp) ? vp : 0 };
                            serieProd.Points.Add(pProd);

                            var pDef = new DataPoint { XValue = puntoX.ToOADate() };
                            pDef.YValues = new double[] { defPorHora.TryGetValue(horaReal, out var vd) ? vd : 0 };
                            serieDef.Points.Add(pDef);
                        }

                        // Label font and smart-label placement are set on each series before it is
                        // added to the chart.
                        AplicarConfigPuntosChica(serieProd);
                        AplicarConfigPuntosChica(serieDef);

                        chartEnsamble.Series.Add(serieProd);
                        chartEnsamble.Series.Add(serieDef);

                        // The designer's legend is replaced. Each series is then bound to the new
                        // legend by its name, MainLegend.
                        chartEnsamble.Legends.Clear();
                        var leyenda = new Legend("MainLegend")
                        {
                            Docking = Docking.Bottom,
                            Alignment = StringAlignment.Center,
                            Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                            BackColor = Color.Transparent,
                            ForeColor = Color.Black
                        };
                        chartEnsamble.Legends.Add(leyenda);

                        serieProd.Legend = "MainLegend";
                        serieDef.Legend = "MainLegend";
                    });

                    // =========================
                    // Tabla por hora (DataTable)
                    // =========================
                    var dtTabla = new DataTable();

                    // Hora holds text such as 07:00, because gridOps_CellClick reads its first two
                    // characters back as the hour.
                    dtTabla.Columns.Add("Hora", typeof(string));
                    dtTabla.Columns.Add("OK", typeof(int));
                    dtTabla.Columns.Add("NG", typeof(int));
                    dtTabla.Columns.Add("Total", typeof(int));

                    for (int i = 0; i < 24; i++)
                    {
                        int horaReal = (7 + i) % 24;
                        DateTime inicioHora = _inicioDia.AddHours(i);

                        string horaStr = inicioHora.ToString("HH:00");

                        int ok = prodPorHora.TryGetValue(horaReal, out var pv) ? pv : 0;
                        int ng = defPorHora.TryGetValue(horaReal, out var dv) ? dv : 0;
                        // Total is the production count plus the defect count. For example, 40
                        // produced and 3 defects at 10:00 give the row 10:00, 40, 3, 43.
                        int total = ok + ng;

                        dtTabla.Rows.Add(horaStr, ok, ng, total);
                    }

                    // =========================
                    // Mostrar gráfica + grid a la derecha
                    // =========================
                    UI(() =>
                    {
                        // A top padding of 80 keeps the fill-docked chart below the header picture
                        // and labels, which are 80 high.
                        if (chartEnsamble.Parent != null)
                            chartEnsamble.Parent.Padding = new Padding(0, 80, 0, 0);

                        chartEnsamble.Dock = DockStyle.Fill;

                        Panel panelDerecho = BuscarOCrearPanelDerecho();

                        // The panel comes back empty, so a new table grid bound to dtTabla is
                        // created on every load.
                        var gridOps = new DataGridView
                        {
                            Name = "gridOps",
                            Dock = DockStyle.Fill,
                            ReadOnly = true,
                            AllowUserToAddRows = false,
                            AllowUserToDeleteRows = false,
                            AllowUserToResizeRows = false,
                            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                            MultiSelect = false,
                            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                            BackgroundColor = Color.White,
                            BorderStyle = BorderStyle.None,
                            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                            ColumnHeadersHeight = 42,
                            AutoGenerateColumns = true,
                            DataSource = dtTabla
                        };

                        // The click handler is wired to each newly created grid.
                        gridOps.CellClick += gridOps_CellClick;

                        panelDerecho.Controls.Add(gridOps);
                        BuscarOCrearGridTipos(panelDerecho);
                    });

                    // =========================
                    // Label superior con info
                    // =========================
                    if (labelEnsa2 != null)
                    {
                        // labelEnsa2 is hidden in the designer and stays hidden here, so this text
                        // only updates its content.
                        UI(() => labelEnsa2.Text = "QR: " + _codigoQR);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in connecting, querying or drawing ends the load with a toast
                // showing the exception message. Fields assigned before the failure keep their new
                // values.
                UI(() => MostrarMensajeTemporal("Error al cargar la gráfica: " + ex.Message));
            }
        }

        private void gridOps_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index means the header row was clicked.
            if (e.RowIndex < 0) return;
            var grid = (DataGridView)sender;

            string horaStr = grid.Rows[e.RowIndex].Cells["Hora"].Value?.ToString();
            if (string.IsNullOrWhiteSpace(horaStr)) return;

            // For example, 07:00 parses to 7. The hour of day is enough to identify the row,
            // because the stored window contains each hour only once.
            if (int.TryParse(horaStr.Substring(0, 2), out int horaReal))
            {
                CargarDefectosPorHora(horaReal);
            }
        }

        #region---->CargarDefectosPorHora
        /// <summary>
        /// Queries with the window, part column and part value stored by the last
        /// CargarGraficaPorQR. It therefore stays on that shift even after the clock passes 07:00.
        /// </summary>
        private void CargarDefectosPorHora(int horaReal)
        {
            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    conn.Open();

                    var dtDefHora = new DataTable();

                    // Without a part column or part value, the table stays empty with no columns,
                    // and the type grid shows nothing.
                    if (!string.IsNullOrWhiteSpace(_noParte) &&
                        !string.IsNullOrWhiteSpace(_colParteRegistroDefecto))
                    {
                        string sqlDefHora = @"
                            SELECT TipoDefecto, SUM(CantidadDefecto) AS Total
                            FROM trazabilidad.Registro_Defecto
                            WHERE TIMESTAMP(Fecha, Hora) >= @I
                              AND TIMESTAMP(Fecha, Hora) <  @F
                              AND `" + _colParteRegistroDefecto + @"` = @Parte
                              AND HOUR(Hora) = @H
                            GROUP BY TipoDefecto
                            ORDER BY Total DESC;";

                        using (var cmd = new MySqlCommand(sqlDefHora, conn))
                        {
                            cmd.Parameters.AddWithValue("@I", _inicioDia);
                            cmd.Parameters.AddWithValue("@F", _finDia);
                            cmd.Parameters.AddWithValue("@Parte", _noParte);
                            cmd.Parameters.AddWithValue("@H", horaReal);

                            using (var ad = new MySqlDataAdapter(cmd))
                            {
                                ad.Fill(dtDefHora);
                            }
                        }
                    }

                    UI(() =>
                    {
                        // Finds panelOps the same way BuscarOCrearPanelDerecho does, but without
                        // creating or clearing it, so the hourly table stays in place.
                        var panelDerecho = (chartEnsamble.Parent != null)
                            ? (Panel)chartEnsamble.Parent.Controls["panelOps"]
                            : (Panel)this.Controls["panelOps"];

                        var gridTipos = BuscarOCrearGridTipos(panelDerecho);
                        // The binding replaces the previous hour's rows. It shows TipoDefecto and
                        // Total, with the most frequent type first.
                        gridTipos.DataSource = dtDefHora;
                    });
                }
            }
            catch (Exception ex)
            {
                UI(() => MostrarMensajeTemporal("Error al cargar defectos por hora: " + ex.Message));
            }
        }

        #endregion

        /// <summary>
        /// Passes the text to ToastNotifier.Mostrar with a second argument of 2. It is static and
        /// needs no form instance.
        /// </summary>
        public static void MostrarMensajeTemporal(string texto)
        {
            ToastNotifier.Mostrar(texto, 2);
        }

        /// <summary>
        /// Closing is the footer button's only action.
        /// </summary>
        private void btnCancelar3_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Releases the designer components before the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Enlarges point labels to 14-point bold Segoe UI. It lets smart labeling move overlapping
        /// labels leftward, by 15 to 80, even outside the plot area, and keeps them visible rather
        /// than hiding them. It is internal static and needs no instance.
        /// </summary>
        internal static void AplicarConfigPuntosChica(Series s)
        {
            s.Font = new Font("Segoe UI", 14f, FontStyle.Bold);

            s.LabelBorderWidth = 1;

            s.SmartLabelStyle.Enabled = true;
            // Allowed directions are only left, top-left and bottom-left, so moved labels shift
            // toward earlier points.
            s.SmartLabelStyle.MovingDirection = LabelAlignmentStyles.Left | LabelAlignmentStyles.TopLeft | LabelAlignmentStyles.BottomLeft;
            s.SmartLabelStyle.MinMovingDistance = 15;
            s.SmartLabelStyle.MaxMovingDistance = 80;
            s.SmartLabelStyle.AllowOutsidePlotArea = LabelOutsidePlotAreaStyle.Yes;
            s.SmartLabelStyle.IsMarkerOverlappingAllowed = false;
            s.SmartLabelStyle.IsOverlappedHidden = false;
        }
    }
}
