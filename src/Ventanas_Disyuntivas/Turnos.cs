/*
 * Draws a chart of production and defect totals per hour over one operating day that runs from
 * 07:00 to 07:00. The constructor builds the designer controls, then calls CargarGraficaJPH, which
 * opens a connection, works out the day window, runs two MySQL aggregate queries and turns their
 * rows into two line series on the chartJPH control. Each hour of the day is placed on a date-time
 * X axis, which is shaded by three shift bands. The footer button closes the form.
 */
using System;
using System.Windows.Forms;

namespace BelreVex.Ventanas_Disyuntivas
{
    public partial class Turnos : Form
    {
        public Turnos()
        {
            InitializeComponent();
            // The chart is loaded before the window styles below are set, so any error message box
            // appears while the form is still being built.
            CargarGraficaJPH();

            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            this.Text = string.Empty;
            StartPosition = FormStartPosition.CenterParent;
        }

        /// <summary>
        /// Takes its whole input from the database and the current clock. It replaces the
        /// designer's chart areas, series and titles each time it runs.
        /// </summary>
        private void CargarGraficaJPH()
        {
            try
            {
                // The using block disposes the connection on the way out, also when an exception
                // jumps to the catch below.
                using (var conexion = Conexion.ObtenerConexion())
                {
                    conexion.Open();

                    // 1. Forzar el corte del día operativo a exactamente las 07:00 AM
                    DateTime fechaHoraActual = DateTime.Now;
                    DateTime inicioDiaOperativo;
                    DateTime finDiaOperativo;

                    // Before 07:00 the clock still belongs to the operating day that began
                    // yesterday. At 05:30 on the 10th the window is 07:00 on the 9th to 07:00 on
                    // the 10th. At 07:00 sharp, Hour is 7, so the window moves to the 10th through
                    // the 11th.
                    if (fechaHoraActual.Hour < 7)
                    {
                        inicioDiaOperativo = DateTime.Today.AddDays(-1).AddHours(7);
                        finDiaOperativo = DateTime.Today.AddHours(7);
                    }
                    else
                    {
                        inicioDiaOperativo = DateTime.Today.AddHours(7);
                        finDiaOperativo = DateTime.Today.AddDays(1).AddHours(7);
                    }

                    // =====================================================================
                    // PASO 1: Extraer datos de Producción (reporteQA)
                    // =====================================================================
                    string consultaProduccion = @"
                        SELECT HOUR(hora) AS Hora, SUM(TotalOK) AS TotalProduccion
                        FROM reporteQA
                        WHERE CONCAT(fecha, ' ', hora) >= @InicioDia
                          AND CONCAT(fecha, ' ', hora) < @FinDia
                        GROUP BY HOUR(hora)
                        ORDER BY Hora;";

                    // Both bounds are sent as DateTime parameters and compared with the CONCAT of
                    // fecha and hora. The upper bound is exclusive, so a record at exactly 07:00
                    // belongs to the next day.
                    var cmdProduccion = new MySql.Data.MySqlClient.MySqlCommand(consultaProduccion, conexion);
                    cmdProduccion.Parameters.AddWithValue("@InicioDia", inicioDiaOperativo);
                    cmdProduccion.Parameters.AddWithValue("@FinDia", finDiaOperativo);

                    var adapterProduccion = new MySql.Data.MySqlClient.MySqlDataAdapter(cmdProduccion);
                    System.Data.DataTable dtProduccion = new System.Data.DataTable();
                    // Each result row is one hour of the day, 0 to 23. It holds only the hour, not
                    // the date, and the 24-hour window keeps each hour unique.
                    adapterProduccion.Fill(dtProduccion);

                    // =====================================================================
                    // PASO 2: Extraer datos de Calidad/Defectos (reporteQA_Defectos)
                    // =====================================================================
                    string consultaDefectos = @"
                        SELECT HOUR(rq.hora) AS Hora, SUM(rd.CantidadDefecto) AS TotalDefectos
                        FROM reporteQA rq
                        INNER JOIN reporteQA_Defectos rd ON rq.id = rd.reporte_id
                        WHERE CONCAT(rq.fecha, ' ', rq.hora) >= @InicioDia
                          AND CONCAT(rq.fecha, ' ', rq.hora) < @FinDia
                        GROUP BY HOUR(rq.hora)
                        ORDER BY Hora;";

                    // The inner join drops reports that have no defect rows, so hours without
                    // defects produce no row and no point.
                    var cmdDefectos = new MySql.Data.MySqlClient.MySqlCommand(consultaDefectos, conexion);
                    cmdDefectos.Parameters.AddWithValue("@InicioDia", inicioDiaOperativo);
                    cmdDefectos.Parameters.AddWithValue("@FinDia", finDiaOperativo);

                    var adapterDefectos = new MySql.Data.MySqlClient.MySqlDataAdapter(cmdDefectos);
                    System.Data.DataTable dtDefectos = new System.Data.DataTable();
                    adapterDefectos.Fill(dtDefectos);

                    // 3. Configurar la gráfica
                    chartJPH.Series.Clear();
                    // The designer's ChartArea1 is removed, so every axis setting after this line
                    // applies to MainArea only.
                    chartJPH.ChartAreas.Clear();
                    chartJPH.Titles.Clear();

                    var chartArea = new System.Windows.Forms.DataVisualization.Charting.ChartArea("MainArea");
                    chartJPH.ChartAreas.Add(chartArea);

                    chartArea.BackColor = System.Drawing.Color.WhiteSmoke;
                    chartArea.AxisX.Title = "Hora del Día";
                    chartArea.AxisX.LabelStyle.Format = "HH:mm";
                    // With a one-hour interval, the 24-hour window gives one label per hour, shown
                    // as HH:mm and tilted so they don't overlap.
                    chartArea.AxisX.IntervalType = System.Windows.Forms.DataVisualization.Charting.DateTimeIntervalType.Hours;
                    chartArea.AxisX.Interval = 1;
                    chartArea.AxisX.LabelStyle.Angle = -45;
                    chartArea.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
                    chartArea.AxisX.MajorGrid.LineDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dot;

                    chartArea.AxisY.Title = "Cantidad";
                    chartArea.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
                    chartArea.AxisY.MajorGrid.LineDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dot;

                    // The axis is limited to the operating day in OLE Automation date units, the
                    // same scale the DateTime X values below are converted to.
                    chartArea.AxisX.Minimum = inicioDiaOperativo.ToOADate();
                    chartArea.AxisX.Maximum = finDiaOperativo.ToOADate();

                    // Shift bands are measured in hours from the day start. Their widths of 8, 7.5
                    // and 8.5 add up to the 24 hours on the axis.
                    var stripLineTurno1 = new System.Windows.Forms.DataVisualization.Charting.StripLine
                    {
                        BackColor = System.Drawing.Color.FromArgb(50, System.Drawing.Color.LightGreen),
                        IntervalOffset = inicioDiaOperativo.ToOADate(),
                        StripWidth = 8,         // 07:00 a 15:00
                        IntervalType = System.Windows.Forms.DataVisualization.Charting.DateTimeIntervalType.Hours,
                        Text = "Turno 1",
                        TextAlignment = System.Drawing.StringAlignment.Near,
                        Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold)
                    };

                    // Starts 8 hours after the day start, where the first band ends.
                    var stripLineTurno2 = new System.Windows.Forms.DataVisualization.Charting.StripLine
                    {
                        BackColor = System.Drawing.Color.FromArgb(50, System.Drawing.Color.LightBlue),
                        IntervalOffset = inicioDiaOperativo.AddHours(8).ToOADate(),
                        StripWidth = 7.5,      // 15:00 a 22:30
                        IntervalType = System.Windows.Forms.DataVisualization.Charting.DateTimeIntervalType.Hours,
                        Text = "Turno 2",
                        TextAlignment = System.Drawing.StringAlignment.Near,
                        Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold)
                    };

                    // Starts at 15.5 hours, where the second band ends (8 + 7.5), and runs to the
                    // end of the window.
                    var stripLineTurno3 = new System.Windows.Forms.DataVisualization.Charting.StripLine
                    {
                        BackColor = System.Drawing.Color.FromArgb(50, System.Drawing.Color.LightPink),
                        IntervalOffset = inicioDiaOperativo.AddHours(15.5).ToOADate(),
                        StripWidth = 8.5,      // 22:30 a 07:00
                        IntervalType = System.Windows.Forms.DataVisualization.Charting.DateTimeIntervalType.Hours,
                        Text = "Turno 3",
                        TextAlignment = System.Drawing.StringAlignment.Near,
                        Font = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold)
                    };

                    chartArea.AxisX.StripLines.Add(stripLineTurno1);
                    chartArea.AxisX.StripLines.Add(stripLineTurno2);
                    chartArea.AxisX.StripLines.Add(stripLineTurno3);

                    // =====================================================================
                    // PASO 3: Crear y popular Serie 1 (Total OK) - Línea Verde
                    // =====================================================================
                    var seriesProduccion = new System.Windows.Forms.DataVisualization.Charting.Series("Total OK")
                    {
                        ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line,
                        BorderWidth = 3,
                        Color = System.Drawing.Color.SeaGreen,
                        MarkerStyle = System.Windows.Forms.DataVisualization.Charting.MarkerStyle.Circle,
                        MarkerSize = 9,
                        IsValueShownAsLabel = true
                    };

                    // Hours with no row add no point, so the line joins the neighbouring hours
                    // directly and does not drop to zero.
                    foreach (System.Data.DataRow row in dtProduccion.Rows)
                    {
                        int horaLocal = Convert.ToInt32(row["Hora"]);
                        // SUM returns NULL when every TotalOK in the group is NULL; such an hour
                        // is plotted as 0.
                        int cantidad = row["TotalProduccion"] != DBNull.Value ? Convert.ToInt32(row["TotalProduccion"]) : 0;
                        // Turns the hour of the day into an offset from 07:00. Hour 9 gives 9 - 7
                        // = 2, so 09:00 on the start date. Hour 3 gives 3 + 17 = 20, so 03:00 on
                        // the next calendar day.
                        DateTime ejeX = inicioDiaOperativo.AddHours(horaLocal >= 7 ? horaLocal - 7 : horaLocal + 17);
                        seriesProduccion.Points.AddXY(ejeX, cantidad);
                    }

                    chartJPH.Series.Add(seriesProduccion);

                    // =====================================================================
                    // PASO 4: Crear y popular Serie 2 (Defectos) - Línea Roja
                    // =====================================================================
                    var seriesDefectos = new System.Windows.Forms.DataVisualization.Charting.Series("Defectos")
                    {
                        ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line,
                        BorderWidth = 3,
                        Color = System.Drawing.Color.Red,
                        MarkerStyle = System.Windows.Forms.DataVisualization.Charting.MarkerStyle.Diamond,
                        MarkerSize = 9,
                        IsValueShownAsLabel = true
                    };

                    // Same mapping as the production series, so both lines share the X positions
                    // for any hour.
                    foreach (System.Data.DataRow row in dtDefectos.Rows)
                    {
                        int horaLocal = Convert.ToInt32(row["Hora"]);
                        int cantidad = row["TotalDefectos"] != DBNull.Value ? Convert.ToInt32(row["TotalDefectos"]) : 0;
                        DateTime ejeX = inicioDiaOperativo.AddHours(horaLocal >= 7 ? horaLocal - 7 : horaLocal + 17);
                        seriesDefectos.Points.AddXY(ejeX, cantidad);
                    }

                    chartJPH.Series.Add(seriesDefectos);

                    // Título General
                    chartJPH.Titles.Add("Producción vs Defectos (07:00 - 07:00)");
                    // Titles was cleared above and one title was just added, so index 0 is that
                    // title.
                    chartJPH.Titles[0].Font = new System.Drawing.Font("Segoe UI", 14f, System.Drawing.FontStyle.Bold);
                    chartJPH.Titles[0].ForeColor = System.Drawing.Color.DarkBlue;
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether connection, query or conversion, ends up here. The form
                // still opens, with the chart in whatever state it had reached.
                MessageBox.Show("Error al cargar la gráfica de JPH: " + ex.Message);
            }
        }

        private void btnCancelar3_Click(object sender, EventArgs e)
        {
            // Closing only shuts this window. The form keeps no data for its caller.
            Close();
        }
    }
}
