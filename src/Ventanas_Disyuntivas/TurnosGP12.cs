/*
 * Builds a full-screen window that charts hourly efficiency for one part over the current
 * 07:00-to-07:00 operating day and lists the same hours in a side grid. The constructor creates
 * the designer controls, stores the part text and calls CargarGraficaGP12 once. That method reads
 * the JPH rate from ModeloPaint, then reads hourly OK/NG/total counts and operator names from
 * ReportePaintTR, all on one MySQL connection. The counts land in three hour-keyed dictionaries
 * that both the chart series and the grid table read, so both views show the same totals. Any
 * exception during the load becomes a toast message, and the constructor still finishes.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using BelreVex.Ventanas_Disyuntivas.Dialogs;

namespace BelreVex.Ventanas_Disyuntivas
{
    public class TurnosGP12 : Form
    {
        /// <summary>
        /// Passed to the ModeloPaint lookup and, trimmed, used as the CodPieza filter of both
        /// ReportePaintTR queries. A null value turns every parameter into NULL, so no model, no
        /// JPH and no hourly rows are found, and the no-data label is shown.
        /// </summary>
        private string _codPieza; // puede ser código o nombre del modelo en la UI
        private System.Windows.Forms.DataVisualization.Charting.Chart chartGP12;
        private System.Windows.Forms.PictureBox picEncabezado;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btnCancelar3;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStrip tlstrpFooter;
        /// <summary>
        /// Receives the JPH text during the load; the designer gives it only the "JPH:" prefix.
        /// </summary>
        private Label labelEfi;
        private Label labelEfi2;
        private Label label1;
        /// <summary>
        /// Designer container freed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Order matters: InitializeComponent must create chartGP12 and labelEfi2, and _codPieza
        /// must be stored, before CargarGraficaGP12 reads them. The window settings after the load
        /// only change how the form is shown.
        /// </summary>
        public TurnosGP12(string codPieza)
        {
            InitializeComponent();
            _codPieza = codPieza; // como llega de la UI
            CargarGraficaGP12();
            WindowState = FormWindowState.Maximized;
            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            this.Text = string.Empty;
            StartPosition = FormStartPosition.CenterParent;
        }

        // =========================
        // CARGA / ARMA LA GRÁFICA
        // =========================
        private void CargarGraficaGP12()
        {
            try
            {
                // One connection, opened once, serves all four queries in turn; the using block
                // closes it even when an exception jumps to the catch.
                using (MySqlConnection connection = Conexion.ObtenerConexion())
                {
                    connection.Open();

                    // Ventana del día operativo: 07:00 → 07:00 del día siguiente
                    DateTime ahora = DateTime.Now;
                    DateTime inicioDia;
                    DateTime finDia;

                    // The operating day starts at 07:00, so before that hour the current time
                    // still belongs to the previous day's window. At 03:15 the window runs from
                    // yesterday 07:00 to today 07:00; at 07:00 or later it runs from today 07:00
                    // to tomorrow 07:00.
                    if (ahora.Hour < 7)
                    {
                        inicioDia = DateTime.Today.AddDays(-1).AddHours(7);
                        finDia = DateTime.Today.AddHours(7);
                    }
                    else
                    {
                        inicioDia = DateTime.Today.AddHours(7);
                        finDia = DateTime.Today.AddDays(1).AddHours(7);
                    }

                    // ----------------------------------------------------------------------
                    // 1) Resolver el NombreModelo desde "CodPieza" del combo de la UI
                    //    El combo trae el nombre; si alguien guardó el código por error,
                    //    este SELECT hace la normalización y evita que no haya JPH.
                    // ----------------------------------------------------------------------
                    string nombreModelo = null;
                    // Matches either an exact model name or a part number containing the given
                    // text. LIMIT 1 keeps one row when several match, and with no ORDER BY the
                    // server picks which one.
                    const string sqlNombreDesdeCod = @"
                SELECT NombreModelo
                FROM `trazabilidad`.`ModeloPaint`
                WHERE `NombreModelo` = @Cod OR `numpart` LIKE CONCAT('%', @Cod, '%')
                LIMIT 1;";

                    using (var cmdNombre = new MySqlCommand(sqlNombreDesdeCod, connection))
                    {
                        cmdNombre.Parameters.Add("@Cod", MySqlDbType.VarChar, 64).Value = _codPieza?.Trim();
                        // ExecuteScalar gives null when no row matches and DBNull when the column
                        // is NULL; both leave nombreModelo null, which skips the JPH query.
                        var dbNombre = cmdNombre.ExecuteScalar();
                        if (dbNombre != null && dbNombre != DBNull.Value)
                            nombreModelo = Convert.ToString(dbNombre);
                    }

                    // Traer JPH con el nombre normalizado
                    int jph = 0;
                    if (!string.IsNullOrEmpty(nombreModelo))
                    {
                        const string sqlJph = @"
                    SELECT JPH
                    FROM `trazabilidad`.`ModeloPaint`
                    WHERE `NombreModelo` = @Nombre
                    LIMIT 1;";

                        using (var cmd = new MySqlCommand(sqlJph, connection))
                        {
                            // The JPH query uses the normalised model name with an exact match,
                            // not the raw UI text.
                            cmd.Parameters.Add("@Nombre", MySqlDbType.VarChar, 128).Value = nombreModelo.Trim();
                            var db = cmd.ExecuteScalar();
                            if (db != null && db != DBNull.Value)
                                jph = Convert.ToInt32(db);
                        }
                    }
                    // A JPH of zero or less, including when no model was found, makes efficiency
                    // show as N/A and keeps the divisions by jph further down from running.
                    bool sinJph = (jph <= 0);

                    // Label de JPH (si ya lo tienes en el Designer, solo actualiza el texto)
                    if (labelEfi2 != null)
                        labelEfi2.Text = jph > 0 ? $"JPH: {jph}" : "JPH: N/A";

                    // ----------------------------------------------------------------------
                    // 2) Datos por HORA: OK / NG / Total
                    //    - Se toman como NG: cualquier tipo que NO sea OK
                    //    - El Total EXCLUYE folios de tipo RETRABAJO o PULIDO
                    // ----------------------------------------------------------------------
                    string sqlHoras = @"
                    SELECT 
                      HOUR(`Hora`) AS Hora,

                      SUM(CASE 
                            WHEN UPPER(TRIM(COALESCE(`Tipo`, ''))) = 'OK' THEN 1 
                            ELSE 0 
                          END) AS TotalOK,

                    SUM(CASE
                WHEN UPPER(TRIM(COALESCE(`Tipo`, ''))) = 'OK' THEN 0
                ELSE 1
            END) AS TotalNG,


                      -- Total consistente = OK + NG (sin retrabajo/pulido)
                      SUM(CASE 
                            WHEN UPPER(TRIM(COALESCE(`Tipo`, ''))) = 'OK' THEN 1
                            WHEN UPPER(TRIM(COALESCE(`Tipo`, ''))) LIKE '%RETRABAJO%' THEN 0
                            WHEN UPPER(TRIM(COALESCE(`Tipo`, ''))) LIKE '%PULIDO%' THEN 0
                            ELSE 1
                          END) AS Total

                    FROM `trazabilidad`.`ReportePaintTR`
                    WHERE TIMESTAMP(`Fecha`,`Hora`) >= @InicioDia
                      AND TIMESTAMP(`Fecha`,`Hora`) <  @FinDia
                      AND `CodPieza` = @CodPieza
                    GROUP BY HOUR(`Hora`)
                    ORDER BY Hora;";

                    // TotalOK counts rows whose trimmed, upper-cased Tipo is OK, and TotalNG
                    // counts every other row, including null Tipo and RETRABAJO or PULIDO rows.
                    // Total counts OK rows plus the other rows whose Tipo contains neither word.
                    // An hour with 10 OK, 3 NG and 2 RETRABAJO rows gives 10, 5, 13. Grouping by
                    // HOUR alone works because a 24-hour window starting on the hour holds each
                    // hour of the day once.
                    DataTable dtHoras = new DataTable();
                    using (MySqlCommand cmdHoras = new MySqlCommand(sqlHoras, connection))
                    {
                        cmdHoras.Parameters.Add("@InicioDia", MySqlDbType.DateTime).Value = inicioDia;
                        cmdHoras.Parameters.Add("@FinDia", MySqlDbType.DateTime).Value = finDia;
                        // Filters by the raw UI text, not by the normalised nombreModelo, so rows
                        // match only where CodPieza equals that text.
                        cmdHoras.Parameters.Add("@CodPieza", MySqlDbType.VarChar, 64).Value = _codPieza?.Trim();

                        using (MySqlDataAdapter da = new MySqlDataAdapter(cmdHoras))
                        {
                            da.Fill(dtHoras);
                        }
                    }

                    // ----------------------------------------------------------------------
                    // 3) Nombres de operadores por hora (EXCLUYENDO RETRABAJO/PULIDO)
                    // ----------------------------------------------------------------------
                    string sqlOps = @"
                SELECT 
                  HOUR(T.Hora) AS Hora,
                  GROUP_CONCAT(
                    DISTINCT COALESCE(
                      U.Nombre COLLATE utf8mb4_spanish_ci,
                      CONVERT(T.nomina USING utf8mb4) COLLATE utf8mb4_spanish_ci
                    ) SEPARATOR ', '
                  ) AS Operadores
                FROM `trazabilidad`.`ReportePaintTR` T
                LEFT JOIN `trazabilidad`.`Usuarios` U
                  ON U.Nomina COLLATE utf8mb4_spanish_ci
                   = CONVERT(T.nomina USING utf8mb4) COLLATE utf8mb4_spanish_ci
                WHERE TIMESTAMP(T.Fecha, T.Hora) >= @InicioDia
                  AND TIMESTAMP(T.Fecha, T.Hora) <  @FinDia
                  AND T.CodPieza = @CodPieza
                  AND UPPER(TRIM(COALESCE(T.Tipo,''))) NOT LIKE '%RETRABAJO%'
                  AND UPPER(TRIM(COALESCE(T.Tipo,''))) NOT LIKE '%PULIDO%'
                GROUP BY HOUR(T.Hora)
                ORDER BY Hora;";

                    // Operator names per hour: each row's nomina is looked up in Usuarios, and the
                    // nomina itself is used when no user matches. Both sides of the join are
                    // converted to utf8mb4 with the same Spanish collation so they compare under
                    // one collation. DISTINCT drops repeats before the comma join, and RETRABAJO
                    // and PULIDO rows are left out, as in Total.
                    DataTable dtOps = new DataTable();
                    using (MySqlCommand cmdOps = new MySqlCommand(sqlOps, connection))
                    {
                        cmdOps.Parameters.Add("@InicioDia", MySqlDbType.DateTime).Value = inicioDia;
                        cmdOps.Parameters.Add("@FinDia", MySqlDbType.DateTime).Value = finDia;
                        cmdOps.Parameters.Add("@CodPieza", MySqlDbType.VarChar, 64).Value = _codPieza?.Trim();

                        using (MySqlDataAdapter da = new MySqlDataAdapter(cmdOps))
                        {
                            da.Fill(dtOps);
                        }
                    }

                    // ----------------------------------------------------------------------
                    // 4) Mapear nombres por hora
                    // ----------------------------------------------------------------------
                    var opsByHourName = new Dictionary<int, string>();
                    // A NULL hour maps to key 0, and missing or blank names become a dash; a
                    // repeated key would overwrite, though the query returns one row per hour.
                    foreach (DataRow r in dtOps.Rows)
                    {
                        int h = r["Hora"] != DBNull.Value ? Convert.ToInt32(r["Hora"]) : 0;
                        string names = r["Operadores"] != DBNull.Value ? r["Operadores"].ToString() : "—";
                        opsByHourName[h] = string.IsNullOrWhiteSpace(names) ? "—" : names;
                    }

                    // Si no hay registros
                    if (dtHoras.Rows.Count == 0)
                    {
                        // With no hourly rows, the old series, titles and annotations are removed,
                        // but the designer's chart area stays and the operator results go unused.
                        chartGP12.Series.Clear();
                        chartGP12.Titles.Clear();
                        chartGP12.Annotations.Clear();

                        // Mostrar mensaje y salir
                        var ctrl = this.Controls["lblNoData"];
                        // The label is looked up by name on the form, so a later call makes it
                        // visible again instead of adding a second one; it is docked to Fill and
                        // brought to the front so it draws over the other controls.
                        if (ctrl == null)
                        {
                            var lbl = new System.Windows.Forms.Label
                            {
                                Name = "lblNoData",
                                Text = "⚠️ SIN REGISTROS PARA ESTE MODELO ⚠️",
                                Font = new Font("Segoe UI", 40, FontStyle.Bold),
                                ForeColor = Color.White,
                                BackColor = Color.Transparent,
                                AutoSize = false,
                                Dock = DockStyle.Fill,
                                TextAlign = ContentAlignment.MiddleCenter
                            };
                            this.Controls.Add(lbl);
                            lbl.BringToFront();
                        }
                        else
                        {
                            ctrl.Visible = true;
                        }

                        // Returning here also leaves the side panel and grid unbuilt.
                        return; // ← evita que siga y dibuje ejes/plot-area vacíos
                    }

                    // ----------------------------------------------------------------------
                    // 5) Configurar la gráfica (ChartArea, Axis, Strips y Series)
                    // ----------------------------------------------------------------------
                    chartGP12.Series.Clear();
                    // Clearing removes the designer's ChartArea1, so both series below must name
                    // MainArea, the only area left.
                    chartGP12.ChartAreas.Clear();
                    chartGP12.Titles.Clear();
                    chartGP12.Annotations.Clear();

                    ChartArea area = new ChartArea("MainArea");
                    chartGP12.ChartAreas.Add(area);
                    area.BackColor = Color.WhiteSmoke;

                    // Eje X (Tiempo)
                    area.AxisX.Title = "Hora del Día";
                    area.AxisX.TitleFont = new Font("Segoe UI", 14, FontStyle.Bold);
                    area.AxisX.LabelStyle.Font = new Font("Segoe UI", 12, FontStyle.Bold);
                    area.AxisX.LabelStyle.Format = "HH:mm";
                    area.AxisX.IntervalType = DateTimeIntervalType.Hours;
                    area.AxisX.Interval = 1;
                    area.AxisX.LabelStyle.Angle = -45;
                    area.AxisX.MajorGrid.LineColor = Color.LightGray;
                    area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
                    // The axis limits are OLE Automation dates because each point's XValue comes
                    // from ToOADate, so the X axis spans the full 24-hour window even when only a
                    // few hours have data.
                    area.AxisX.Minimum = inicioDia.ToOADate();
                    area.AxisX.Maximum = finDia.ToOADate();

                    // Eje Y (Cantidad)
                    area.AxisY.Title = "Cantidad";
                    area.AxisY.TitleFont = new Font("Segoe UI", 14, FontStyle.Bold);
                    area.AxisY.LabelStyle.Font = new Font("Segoe UI", 12, FontStyle.Bold);
                    area.AxisY.MajorGrid.LineColor = Color.LightGray;
                    area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

                    // Eje Y2 (Eficiencia %)
                    area.AxisY2.Title = "Eficiencia (%)";
                    area.AxisY2.TitleFont = new Font("Segoe UI", 14, FontStyle.Bold);
                    area.AxisY2.LabelStyle.Font = new Font("Segoe UI", 12, FontStyle.Bold);
                    area.AxisY2.MajorGrid.Enabled = false;
                    // The secondary axis is enabled because both the efficiency line and the 100%
                    // goal line are plotted against it.
                    area.AxisY2.Enabled = AxisEnabled.True;

                    // Fondos/Strips para turnos
                    area.AxisX.StripLines.Add(new StripLine
                    {
                        BackColor = Color.FromArgb(50, Color.LightGreen),
                        IntervalType = DateTimeIntervalType.Hours,
                        IntervalOffset = inicioDia.ToOADate(),
                        StripWidth = 8,
                        Text = "Turno 1",
                        TextAlignment = StringAlignment.Near,
                        Font = new Font("Segoe UI", 12, FontStyle.Bold)
                    });

                    // The second and third strips start 8 and 15.5 hours after inicioDia; with
                    // widths 8, 7.5 and 8.5 the three shifts cover exactly the 24 hours of the
                    // window.
                    area.AxisX.StripLines.Add(new StripLine
                    {
                        BackColor = Color.FromArgb(50, Color.LightBlue),
                        IntervalType = DateTimeIntervalType.Hours,
                        IntervalOffset = inicioDia.AddHours(8).ToOADate(),
                        StripWidth = 7.5,
                        Text = "Turno 2",
                        TextAlignment = StringAlignment.Near,
                        Font = new Font("Segoe UI", 12, FontStyle.Bold)
                    });

                    area.AxisX.StripLines.Add(new StripLine
                    {
                        BackColor = Color.FromArgb(50, Color.LightPink),
                        IntervalType = DateTimeIntervalType.Hours,
                        IntervalOffset = inicioDia.AddHours(15.5).ToOADate(),
                        StripWidth = 8.5,
                        Text = "Turno 3",
                        TextAlignment = StringAlignment.Near,
                        Font = new Font("Segoe UI", 12, FontStyle.Bold)
                    });

                    // Serie única: Eficiencia por hora (%)
                    Series serieEficiencia = new Series("Eficiencia x Hora (%)")
                    {
                        ChartType = SeriesChartType.Line,
                        BorderWidth = 3,
                        Color = Color.BlueViolet,
                        MarkerStyle = MarkerStyle.Triangle,
                        MarkerSize = 9,
                        IsValueShownAsLabel = true,
                        YAxisType = AxisType.Secondary,
                        ChartArea = "MainArea",
                        XValueType = ChartValueType.DateTime
                    };

                    // ----------------------------------------------------------------------
                    // 6) Calcular eficiencia por hora = Total (sin retrabajo/pulido) / JPH * 100
                    // ----------------------------------------------------------------------
                    var ht = new Dictionary<int, int>();
                    // ht holds OK counts, hrt NG counts and calidad the SQL Total, each keyed by
                    // hour of day 0–23; hours with no rows are absent and read as 0 later.
                    var hrt = new Dictionary<int, int>();
                    var calidad = new Dictionary<int, int>();

                    foreach (DataRow row in dtHoras.Rows)
                    {
                        int h = row["Hora"] != DBNull.Value ? Convert.ToInt32(row["Hora"]) : 0;
                        int okCount = row["TotalOK"] != DBNull.Value ? Convert.ToInt32(row["TotalOK"]) : 0; // Solo OK
                        int ngCount = row["TotalNG"] != DBNull.Value ? Convert.ToInt32(row["TotalNG"]) : 0; // Solo NG
                        int okMasNg = row["Total"] != DBNull.Value ? Convert.ToInt32(row["Total"]) : 0;     // OK+NG (ya excluye retrabajo/pulido)

                        ht[h] = okCount;
                        hrt[h] = ngCount;
                        calidad[h] = okMasNg;
                    }

                    // Llenar 24 horas completas
                    for (int i = 0; i < 24; i++)
                    {
                        // Turno inicia a las 7 AM (07:00 → 07:00 del día siguiente)
                        int hora = (7 + i) % 24;
                        // i counts hours from the window start, so i = 0 is 07:00, and i = 17
                        // wraps to key 0, midnight of the next calendar day. The modulo turns the
                        // offset into the dictionary key, while fechaHora keeps the real date for
                        // the X value.
                        DateTime fechaHora = inicioDia.AddHours(i);

                        int okMasNg = calidad.TryGetValue(hora, out int v) ? v : 0;

                        DataPoint ePoint = new DataPoint { XValue = fechaHora.ToOADate() };

                        // Hours with no counted total still get a point at 0 with no label, so the
                        // line stays continuous across the whole day. With data and a valid JPH
                        // the value is Total / JPH × 100; for example, 45 pieces at JPH 60 give
                        // 75.
                        if (okMasNg > 0)
                        {
                            if (sinJph)
                            {
                                // Without JPH the point still sits at 0 but is labelled N/A, which
                                // tells it apart from an hour with no pieces.
                                ePoint.YValues = new double[] { 0 };
                                ePoint.Label = "N/A";
                            }
                            else
                            {
                                double ef = ((double)okMasNg / jph) * 100.0;
                                ePoint.YValues = new double[] { ef };
                                // "0.##" prints up to two decimals without trailing zeros: 75
                                // shows as 75%, and 40 pieces at JPH 60 show as 66.67%.
                                ePoint.Label = ef.ToString("0.##") + "%";
                            }
                        }
                        else
                        {
                            ePoint.YValues = new double[] { 0 };
                        }

                        serieEficiencia.Points.Add(ePoint);
                    }

                    // Configurar fuente para las etiquetas de eficiencia
                    Action<Series> applySmartLabels = s =>
                    {
                        s.Font = new Font("Segoe UI", 14, FontStyle.Bold);
                        s.LabelBorderWidth = 1;

                        // Smart labels may move labels leftwards between 15 and 80 pixels, even
                        // outside the plot area, to avoid markers. Labels that still overlap stay
                        // visible rather than hidden.
                        s.SmartLabelStyle.Enabled = true;
                        s.SmartLabelStyle.MovingDirection =
                            LabelAlignmentStyles.Left | LabelAlignmentStyles.TopLeft | LabelAlignmentStyles.BottomLeft;
                        s.SmartLabelStyle.MinMovingDistance = 15;
                        s.SmartLabelStyle.MaxMovingDistance = 80;
                        s.SmartLabelStyle.AllowOutsidePlotArea = LabelOutsidePlotAreaStyle.Yes;
                        s.SmartLabelStyle.IsMarkerOverlappingAllowed = false;
                        s.SmartLabelStyle.IsOverlappedHidden = false;
                    };
                    applySmartLabels(serieEficiencia);

                    chartGP12.Series.Add(serieEficiencia);

                    // Serie para la línea de meta en 100%
                    Series serieMeta = new Series("Meta 100%")
                    {
                        ChartType = SeriesChartType.Line,
                        YAxisType = AxisType.Secondary,
                        BorderDashStyle = ChartDashStyle.Dash,
                        BorderWidth = 2,
                        IsVisibleInLegend = false,
                        ChartArea = "MainArea",
                        XValueType = ChartValueType.DateTime
                    };
                    // Two points at the window's start and end, on the secondary axis, draw a flat
                    // dashed line at 100% across the whole day; AddXY turns the DateTime values
                    // into the same date scale as the efficiency points.
                    serieMeta.Points.AddXY(inicioDia, 100);
                    serieMeta.Points.AddXY(finDia, 100);

                    chartGP12.Series.Add(serieMeta);

                    // Leyenda
                    chartGP12.Legends.Clear();
                    // Clearing the legends removes the designer's Legend1, so a new legend is
                    // created and both series are pointed at it below.
                    Legend leyendaPrincipal = new Legend("MainLegend")
                    {
                        Docking = Docking.Bottom,
                        Alignment = StringAlignment.Center,
                        Font = new Font("Segoe UI", 16, FontStyle.Bold),
                        BackColor = Color.Transparent,
                        ForeColor = Color.Black
                    };
                    chartGP12.Legends.Add(leyendaPrincipal);
                    serieEficiencia.Legend = "MainLegend";
                    // serieMeta is attached to the legend but stays out of it because of
                    // IsVisibleInLegend = false.
                    serieMeta.Legend = "MainLegend";

                    // ----------------------------------------------------------------------
                    // 7) Construir DataTable para el DataGridView
                    //    Hora | Operador(es) | OK | NG | Total | Eficiencia
                    // ----------------------------------------------------------------------
                    DataTable dtGrid = new DataTable();
                    // The column names must match the DataPropertyName of the grid columns built
                    // below, since AutoGenerateColumns is off.
                    dtGrid.Columns.Add("Hora", typeof(string));
                    dtGrid.Columns.Add("Operador", typeof(string));
                    dtGrid.Columns.Add("OK", typeof(int));
                    dtGrid.Columns.Add("NG", typeof(int));
                    dtGrid.Columns.Add("Total", typeof(int));
                    dtGrid.Columns.Add("Eficiencia", typeof(string));

                    // Construir filas del grid iterando SIEMPRE 24 horas (07:00 → 06:00)
                    for (int j = 0; j < 24; j++)
                    {
                        // Uses the same hour mapping as the chart loop, so grid row j shows the
                        // same hour as chart point i: j = 0 gives 07:00 and j = 23 gives 06:00.
                        int hh = (7 + j) % 24;
                        DateTime hora = inicioDia.AddHours(j);

                        string horaStr = hora.ToString("HH:00");
                        // Hours with no non-rework rows, or with blank names, show a dash.
                        string operadorStr = opsByHourName.TryGetValue(hh, out var nm) ? nm : "—";
                        int okv = ht.TryGetValue(hh, out var vbt) ? vbt : 0;
                        int ngv = hrt.TryGetValue(hh, out var vrt) ? vrt : 0;
                        // The grid's total is read from the SQL Total column, the same value the
                        // chart uses, so rows typed RETRABAJO or PULIDO are left out.
                        int totalv = calidad.TryGetValue(hh, out var vtot) ? vtot : 0;

                        // Unlike the chart, the grid shows an efficiency for every hour once JPH
                        // is valid, so an hour with no total reads 0%; without JPH every row reads
                        // N/A.
                        string efiStr = sinJph
                                        ? "N/A"
                                        : (((double)totalv / jph) * 100.0).ToString("0.##") + "%";

                        dtGrid.Rows.Add(horaStr, operadorStr, okv, ngv, totalv, efiStr);
                    }

                    // ----------------------------------------------------------------------
                    // 8) Panel derecho + DataGridView
                    // ----------------------------------------------------------------------
                    Panel panelOps = null;
                    Control existingPanel = null;

                    // Ajustes de espacios en parte superior e inferior del chart
                    int topChartSpace = 80;    // px de respiro arriba
                    int bottomChartSpace = 0;   // px de respiro abajo
                    // When the chart has a parent, the padding is set on that parent, so its
                    // docked controls start 80 pixels down, the height of the header picture. The
                    // panel is looked up in that parent because that is where it gets added.
                    if (chartGP12.Parent != null)
                    {
                        existingPanel = chartGP12.Parent.Controls["panelOps"];
                        chartGP12.Parent.Padding = new Padding(0, topChartSpace, 0, bottomChartSpace);
                        chartGP12.Dock = DockStyle.Fill;
                    }
                    else
                    {
                        existingPanel = this.Controls["panelOps"];
                    }

                    // The panel is created only when none named panelOps exists, and cleared
                    // otherwise, so a repeated load never stacks a second panel or grid.
                    if (existingPanel == null)
                    {
                        panelOps = new Panel
                        {
                            Name = "panelOps",
                            Dock = DockStyle.Right,
                            Width = 620,
                            BackColor = Color.White
                        };
                        // Añadirlo al mismo padre que el chart
                        if (chartGP12.Parent != null)
                            chartGP12.Parent.Controls.Add(panelOps);
                        else
                            this.Controls.Add(panelOps);
                        // The panel gets the same top padding, so the grid starts level with the
                        // chart below the header.
                        panelOps.Padding = new Padding(0, topChartSpace, 0, bottomChartSpace);
                    }
                    else
                    {
                        panelOps = (Panel)existingPanel;
                        panelOps.Controls.Clear();
                    }

                    // AutoGenerateColumns is false, so only the six columns defined below appear,
                    // each bound to a dtGrid column through DataPropertyName.
                    DataGridView gridOps = new DataGridView
                    {
                        Name = "gridOps",
                        Dock = DockStyle.Fill,
                        ReadOnly = true,
                        AllowUserToAddRows = false,
                        AllowUserToDeleteRows = false,
                        AllowUserToResizeRows = false,
                        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                        BackgroundColor = Color.White,
                        BorderStyle = BorderStyle.None,
                        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                        ColumnHeadersHeight = 90,
                        ShowCellToolTips = true,
                        AutoGenerateColumns = false
                    };
                    // Docking to the top with a fixed 820-pixel height replaces the Fill set in
                    // the initializer; the vertical scroll bar reaches rows that do not fit.
                    gridOps.Dock = DockStyle.Top;
                    gridOps.Height = 820;
                    // Habilitar el scroll vertical solo si es necesario por si la tabla crece más allá de la altura fija
                    gridOps.ScrollBars = ScrollBars.Vertical;

                    // Estilo de encabezado
                    gridOps.EnableHeadersVisualStyles = false;
                    // These header colours apply because EnableHeadersVisualStyles was turned off
                    // just above; the 42-pixel height set below replaces the 90 from the
                    // initializer.
                    gridOps.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 14, FontStyle.Bold);
                    gridOps.ColumnHeadersDefaultCellStyle.BackColor = Color.SteelBlue;
                    gridOps.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                    gridOps.ColumnHeadersHeight = 42;

                    // Columnas
                    var colHora = new DataGridViewTextBoxColumn
                    {
                        Name = "Hora",
                        HeaderText = "Hora",
                        DataPropertyName = "Hora",
                        FillWeight = 10
                    };
                    // Under Fill auto-size mode the fill weights 10, 50 and four times 12 share
                    // the width in proportion, so the operator column takes 50 of 108 parts,
                    // nearly half, for the comma-joined names.
                    var colOp = new DataGridViewTextBoxColumn
                    {
                        Name = "Operador",
                        HeaderText = "Operador",
                        DataPropertyName = "Operador",
                        FillWeight = 50
                    };
                    var colOk = new DataGridViewTextBoxColumn
                    {
                        Name = "OK",
                        HeaderText = "OK",
                        DataPropertyName = "OK",
                        FillWeight = 12,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    var colNg = new DataGridViewTextBoxColumn
                    {
                        Name = "NG",
                        HeaderText = "NG",
                        DataPropertyName = "NG",
                        FillWeight = 12,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    var colTot = new DataGridViewTextBoxColumn
                    {
                        Name = "Total",
                        HeaderText = "Total",
                        DataPropertyName = "Total",
                        FillWeight = 12,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };
                    var colEffi = new DataGridViewTextBoxColumn
                    {
                        Name = "Eficiencia",
                        HeaderText = "Eficiencia",
                        DataPropertyName = "Eficiencia",
                        FillWeight = 12,
                        DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
                    };

                    gridOps.Columns.AddRange(new DataGridViewColumn[] { colHora, colOp, colOk, colNg, colTot, colEffi });
                    // The DataSource is set after the columns exist, so binding goes through their
                    // DataPropertyName values.
                    gridOps.DataSource = dtGrid;

                    // With the grid in the panel docked to the right, the chart's Fill dock just
                    // after this leaves the chart the remaining space.
                    panelOps.Controls.Add(gridOps);

                    // Asegurar que el chart llene el espacio restante
                    chartGP12.Dock = DockStyle.Fill;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the connection, a query or the chart setup lands here; controls
                // changed before the exception keep their new state.
                MostrarMensajeTemporal($"Error al cargar la gráfica: {ex.Message}");
            }
        }

        // Método global para mostrar notificación tipo toast sin mensajebox estático
        public static void MostrarMensajeTemporal(string texto)
        {
            // Hands the text and the value 2 to ToastNotifier; being static, it can be called
            // without an open TurnosGP12.
            ToastNotifier.Mostrar(texto, 2);
        }

        /// <summary>
        /// Wired to the footer button in InitializeComponent; the form has no border or control
        /// box, so this button is the close control shown on screen.
        /// </summary>
        private void btnCancelar3_Click(object sender, EventArgs e)
        {
            Close(); // Cierra la ventana GP12
        }

        /// <summary>
        /// Frees the designer container when disposing is requested, then lets the base form
        /// release its own resources.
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
        /// Designer layout: the chart area, legend and series created here are replaced during the
        /// load when there is data, and the header picture, title labels and footer toolbar stay as
        /// set.
        /// </summary>
        private void InitializeComponent()
        {
            ChartArea chartArea1 = new ChartArea();
            Legend legend1 = new Legend();
            Series series1 = new Series();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TurnosGP12));
            this.chartGP12 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.picEncabezado = new System.Windows.Forms.PictureBox();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.btnCancelar3 = new ToolStripButton();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.tlstrpFooter = new ToolStrip();
            this.labelEfi = new Label();
            this.labelEfi2 = new Label();
            this.label1 = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.chartGP12)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picEncabezado)).BeginInit();
            this.tlstrpFooter.SuspendLayout();
            this.SuspendLayout();
            // 
            // chartGP12
            // 
            chartArea1.Name = "ChartArea1";
            this.chartGP12.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this.chartGP12.Legends.Add(legend1);
            this.chartGP12.Location = new Point(0, 90);
            this.chartGP12.Name = "chartGP12";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this.chartGP12.Series.Add(series1);
            this.chartGP12.Size = new Size(1664, 570);
            this.chartGP12.TabIndex = 35;
            this.chartGP12.Text = "chart1";
            // 
            // picEncabezado
            // 
            this.picEncabezado.BackColor = Color.SteelBlue;
            this.picEncabezado.BackgroundImage = (Image)resources.GetObject("a.BackgroundImage");
            this.picEncabezado.BackgroundImageLayout = ImageLayout.Zoom;
            this.picEncabezado.Location = new Point(-1258, 0);
            this.picEncabezado.Name = "picEncabezado";
            this.picEncabezado.Size = new Size(2878, 80);
            this.picEncabezado.SizeMode = PictureBoxSizeMode.Zoom;
            this.picEncabezado.TabIndex = 33;
            this.picEncabezado.TabStop = false;
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.AutoSize = false;
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(60, 85);
            // 
            // btnCancelar3
            // 
            this.btnCancelar3.AutoSize = false;
            this.btnCancelar3.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btnCancelar3.ForeColor = SystemColors.ButtonHighlight;
            this.btnCancelar3.Image = (Image)resources.GetObject("btnCancelar3.Image");
            this.btnCancelar3.ImageTransparentColor = Color.Magenta;
            this.btnCancelar3.Name = "btnCancelar3";
            this.btnCancelar3.Size = new Size(97, 97);
            this.btnCancelar3.Text = "Aceptarl";
            this.btnCancelar3.TextAlign = ContentAlignment.BottomCenter;
            this.btnCancelar3.TextImageRelation = TextImageRelation.Overlay;
            this.btnCancelar3.Click += new EventHandler(this.btnCancelar3_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.AutoSize = false;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(70, 85);
            // 
            // tlstrpFooter
            // 
            this.tlstrpFooter.BackColor = Color.SteelBlue;
            this.tlstrpFooter.Dock = DockStyle.Bottom;
            this.tlstrpFooter.ImageScalingSize = new Size(95, 95);
            this.tlstrpFooter.Items.AddRange(new ToolStripItem[] {
            this.toolStripSeparator1,
            this.btnCancelar3,
            this.toolStripSeparator3});
            this.tlstrpFooter.Location = new Point(0, 654);
            this.tlstrpFooter.Name = "tlstrpFooter";
            this.tlstrpFooter.Size = new Size(1664, 100);
            this.tlstrpFooter.TabIndex = 34;
            this.tlstrpFooter.Text = "tlstrpFooter";
            // 
            // labelEfi
            // 
            this.labelEfi.BackColor = Color.SteelBlue;
            this.labelEfi.Font = new Font("Arial", 32.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.labelEfi.ForeColor = SystemColors.Control;
            this.labelEfi.ImageAlign = ContentAlignment.BottomLeft;
            this.labelEfi.Location = new Point(678, 21);
            this.labelEfi.Name = "labelEfi";
            this.labelEfi.Size = new Size(371, 59);
            this.labelEfi.TabIndex = 66;
            this.labelEfi.Text = "Eficiencia - GP12";
            this.labelEfi.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // labelEfi2
            // 
            this.labelEfi2.BackColor = Color.SteelBlue;
            this.labelEfi2.Font = new Font("Arial", 32.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.labelEfi2.ForeColor = SystemColors.Control;
            this.labelEfi2.ImageAlign = ContentAlignment.MiddleLeft;
            this.labelEfi2.Location = new Point(1281, 21);
            this.labelEfi2.Name = "labelEfi2";
            this.labelEfi2.Size = new Size(237, 59);
            this.labelEfi2.TabIndex = 67;
            this.labelEfi2.Text = "JPH:";
            this.labelEfi2.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.BackColor = Color.SteelBlue;
            this.label1.Font = new Font("Arial", 32.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = SystemColors.Control;
            this.label1.ImageAlign = ContentAlignment.MiddleLeft;
            this.label1.Location = new Point(1598, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(1329, 80);
            this.label1.TabIndex = 68;
            this.label1.TextAlign = ContentAlignment.BottomRight;
            // 
            // TurnosGP12
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(60, 60, 60);
            this.ClientSize = new Size(1664, 754);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelEfi2);
            this.Controls.Add(this.labelEfi);
            this.Controls.Add(this.chartGP12);
            this.Controls.Add(this.tlstrpFooter);
            this.Controls.Add(this.picEncabezado);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "TurnosGP12";
            this.Text = "Turnos";
            ((System.ComponentModel.ISupportInitialize)(this.chartGP12)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picEncabezado)).EndInit();
            this.tlstrpFooter.ResumeLayout(false);
            this.tlstrpFooter.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

}
