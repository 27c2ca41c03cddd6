/*
 * Tallies defect records into a dark-themed Pareto chart on a WinForms Chart, and optionally
 * updates OK, NG and DPR labels and raises or hides a GP12 warning. GraficarDefectos clears the
 * chart, reads each record through dynamic members Defecto, NumSerie and LineaPintura, and counts
 * OK pieces, all defects, and true NG (defects whose name contains neither Retrabajo nor Pulido).
 * It then computes DPR, against a per-line target in GP12 mode or against 95% otherwise. Finally
 * it draws count bars sorted by count, an OK bar, and a cumulative-percent line built from true NG
 * only. ApplyChartTheme styles only the chart areas and legends that exist when it is called, so
 * when it runs matters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms;

namespace BelreVex.Operador
{
    public class DefectoManager : IDisposable
    {
        // Patrón IDisposable
        public void Dispose()
        {
            // Runs the managed-disposal path, then suppresses finalization so the finalizer does
            // not call Dispose(false) afterwards.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes second and later calls do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // Liberar recursos gestionados
                }
                disposed = true;
            }
        }

        ~DefectoManager()
        {
            // The finalizer passes false, so the managed branch is skipped.
            Dispose(false);
        }

        // ===================== Limpieza del Chart =====================
        public void LimpiarChart(Chart chart1)
        {
            // After everything is removed, ApplyChartTheme can only set the chart-level background
            // and border, because no areas or legends remain to style.
            chart1.Series.Clear();
            chart1.ChartAreas.Clear();
            chart1.Legends.Clear();
            chart1.Annotations.Clear();
            chart1.Titles.Clear();
            ApplyChartTheme(chart1);
        }

        // ===================== Estilo del Chart (Dark) =====================
        private void ApplyChartTheme(Chart chart1)
        {
            // A null chart leaves the method with no change.
            if (chart1 == null) return;
            // Fondo del contenedor (misma superficie del panel)
            chart1.BackColor = (chart1.Parent != null &&
                                chart1.Parent.BackColor.A > 0 &&
                                chart1.Parent.BackColor != Color.Transparent)
                                    ? chart1.Parent.BackColor
                                    : UI.ZenlanixTheme.C_FormBg;
            chart1.BorderlineColor = Color.FromArgb(42, 76, 92);
            chart1.BorderlineDashStyle = ChartDashStyle.Solid;
            chart1.BorderlineWidth = 1;

            // Only areas already in the collection are styled. An area added later keeps its
            // defaults unless this method runs again.
            foreach (var area in chart1.ChartAreas)
            {
                area.BackColor = Color.Transparent; // sigue heredando el fondo del Chart
                area.BorderColor = Color.FromArgb(42, 76, 92);

                area.AxisX.LineColor = Color.FromArgb(90, 130, 150);
                area.AxisY.LineColor = Color.FromArgb(90, 130, 150);
                area.AxisY2.LineColor = Color.FromArgb(90, 130, 150);

                area.AxisX.MajorGrid.LineColor = Color.FromArgb(35, 58, 70);
                area.AxisY.MajorGrid.LineColor = Color.FromArgb(35, 58, 70);

                area.AxisX.LabelStyle.ForeColor = Color.WhiteSmoke;
                area.AxisY.LabelStyle.ForeColor = Color.WhiteSmoke;
                area.AxisY2.LabelStyle.ForeColor = Color.WhiteSmoke;

                area.AxisX.TitleForeColor = Color.White;
                area.AxisY.TitleForeColor = Color.White;
                area.AxisY2.TitleForeColor = Color.White;
            }

            foreach (var legend in chart1.Legends)
            {
                legend.BackColor = Color.Transparent;
                legend.ForeColor = Color.White;
                legend.BorderColor = Color.Transparent;
            }
        }



        // ===================== Graficado Dinámico =====================
        public void GraficarDefectos(
            Chart chart1,
            IEnumerable<object> registrosDefectos,
            Label labelDpr = null,
            Label labelOK = null,
            Label labelNG = null,
            Action<MenuOperadorPintura.PreventiveInfo> mostrarWarning = null,
            Action ocultarWarning = null)
        {
            // Limpia chart
            chart1.Series.Clear();
            chart1.ChartAreas.Clear();
            chart1.Legends.Clear();
            chart1.Titles.Clear();
            chart1.Annotations.Clear();
            ApplyChartTheme(chart1);

            string titulo = "Pareto de Defectos Y Okays";

            // Keys ignore case, so "Grumo" and "grumo" fall into one bar, labelled with whichever
            // spelling was seen first.
            var acum = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int okCount = 0;
            int ngTotal = 0;              // acumula TODOS los defectos (incluye Retrabajo/Pulido)
            int registrosRealesNG = 0;    // acumula solo los NG verdaderos
            string numParteActual = "";   // guardar NumParte
            string linea = ""; // para GP12

            // A null source is treated as empty. Each record is bound at runtime, and any of the
            // three members that is not a string becomes "".
            foreach (dynamic registro in registrosDefectos ?? Enumerable.Empty<dynamic>())
            {
                string defecto = registro.Defecto as string ?? "";

                // Capturar NumParte y Linea si no están guardados
                if (string.IsNullOrWhiteSpace(numParteActual)) numParteActual = registro.NumSerie as string ?? "";
                if (string.IsNullOrWhiteSpace(linea)) linea = registro.LineaPintura as string ?? "";

                // Records with a blank defect affect no count.
                if (string.IsNullOrWhiteSpace(defecto))
                {
                    continue;
                }
                // Only an exact "OK", ignoring case, counts as good. " OK" with a space is tallied
                // as a defect named " OK".
                if (defecto.Equals("OK", StringComparison.OrdinalIgnoreCase))
                {
                    okCount++;
                    continue;
                }

                // This is a substring test, so a name like "Retrabajo pintura" is also treated as
                // rework or polish.
                bool esRetrabPulido = (defecto.IndexOf("Retrabajo", StringComparison.OrdinalIgnoreCase) >= 0
                                       || defecto.IndexOf("Pulido", StringComparison.OrdinalIgnoreCase) >= 0);

                // Every non-OK defect, rework included, gets a bar and adds to ngTotal, while only
                // the rest add to registrosRealesNG. Example: 3 OK, 2 "Grumo" and 1 "Pulido" give
                // okCount 3, ngTotal 3 and registrosRealesNG 2.
                acum[defecto] = acum.TryGetValue(defecto, out var prev) ? prev + 1 : 1;
                ngTotal++;
                if (!esRetrabPulido) registrosRealesNG++;
            }

            // Actualiza OK/NG
            if (labelOK != null) labelOK.Text = okCount.ToString();
            if (labelNG != null) labelNG.Text = registrosRealesNG.ToString();

            // DPR y alerta GP12
            if (labelDpr != null)
            {
                // The mode is trimmed and compared without case, so " gp12" also selects this
                // branch.
                if (string.Equals(Program.modo?.Trim(), "GP12", StringComparison.OrdinalIgnoreCase))
                {
                    // GP12 leaves rework out of the denominator. With the example above, 3 / (3 +
                    // 2) = 60.00%, which is compared to the line's target.
                    int totalPicked = okCount + registrosRealesNG;
                    double dpr = totalPicked > 0 ? (double)okCount * 100.0 / totalPicked : 0;
                    double objetivoDpr = ObtenerObjetivoGP12(linea);

                    labelDpr.Text = dpr.ToString("F2") + "%";
                    labelDpr.ForeColor = (dpr >= objetivoDpr) ? Color.Chartreuse : Color.Red;

                    // The warning is raised only from 100 counted pieces upward and only when DPR
                    // is below target. In every other case, including 90 OK plus 10 NG on "Linea
                    // 2" (90% against a 90 target), the hide callback runs instead.
                    if (totalPicked >= 100 && dpr < objetivoDpr && mostrarWarning != null)
                    {
                        mostrarWarning.Invoke(new MenuOperadorPintura.PreventiveInfo
                        {
                            NumeroParte = numParteActual,
                            Operador = Program.nombre ?? "",
                            Fecha = DateTime.Now.ToString("yyyy-MM-dd"),
                            Hora = DateTime.Now.ToString("HH:mm"),
                            NG = registrosRealesNG,
                            OK = okCount,
                            Total = totalPicked,
                            DPR = dpr,
                            Linea = linea,
                            Estacion = Program.estacion ?? "?"
                        });
                    }
                    else
                    {
                        ocultarWarning?.Invoke();
                    }
                }
                else
                {

                    // Outside GP12, rework counts as a failure. The same example gives 3 / (3 + 3)
                    // = 50.00%, shown in red against the fixed 95.
                    int total = okCount + ngTotal;
                    double dprValue = (total > 0) ? ((double)okCount * 100.0 / total) : 0;
                    labelDpr.Text = dprValue.ToString("F2") + "%";
                    labelDpr.ForeColor = (dprValue >= 95.0) ? Color.Chartreuse : Color.Red;
                    ocultarWarning?.Invoke();
                }
            }

            // Sin datos, Se muestra vacío y salimos
            if (ngTotal == 0 && okCount == 0)
            {
                var area = new ChartArea("CA") { BackColor = Color.Transparent };
                chart1.ChartAreas.Add(area);
                ApplyChartTheme(chart1);
                chart1.Titles.Add(new Title("Sin datos para mostrar",
                    Docking.Top, new Font("Arial", 12, FontStyle.Bold), Color.White));
                chart1.Invalidate();
                chart1.Update();
                return;
            }

            // Ordenar defectos (desc)
            var ordenadosDef = acum.OrderByDescending(kv => kv.Value).ToList();

            // Áreas (doble eje Y + StripLine 95%)
            var ca = new ChartArea("CA") { BackColor = Color.Transparent };

            // Eje X
            ca.AxisX.Title = "Defectos";
            // An interval of 1 draws a label under every category, not just some of them.
            ca.AxisX.Interval = 1;
            ca.AxisX.LabelStyle.Angle = -45;
            ca.AxisX.MajorGrid.Enabled = false;

            // Eje Y izquierdo (cantidades)
            ca.AxisY.Title = "Cantidad";
            ca.AxisY.MajorGrid.LineColor = Color.Gainsboro;
            ca.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;

            // Eje Y derecho (porcentaje acumulado 0..100)
            ca.AxisY2.Title = "Acumulado (%)";
            ca.AxisY2.MajorGrid.Enabled = false;
            // Quoting the percent sign makes it literal text, so 80 shows as "80%" and is not
            // multiplied by 100.
            ca.AxisY2.LabelStyle.Format = "0'%'";
            ca.AxisY2.Minimum = 0;
            ca.AxisY2.Maximum = 100;

            // ApplyChartTheme ran before this area existed, so these lines and the grid settings
            // above are what colour the axes here.
            ca.AxisX.TitleForeColor = Color.White;
            ca.AxisX.LabelStyle.ForeColor = Color.White;
            ca.AxisY.TitleForeColor = Color.White;
            ca.AxisY.LabelStyle.ForeColor = Color.White;
            ca.AxisY2.TitleForeColor = Color.White;
            ca.AxisY2.LabelStyle.ForeColor = Color.White;

            // StripLine 95% en el eje derecho
            var sl95 = new StripLine
            {
                IntervalOffset = 95,
                StripWidth = 0,
                BorderColor = Color.OrangeRed,
                BorderWidth = 2,
                BorderDashStyle = ChartDashStyle.Dash,
                Text = "95%",
                TextAlignment = StringAlignment.Far,
                TextLineAlignment = StringAlignment.Near,
                ForeColor = Color.OrangeRed
            };
            // A strip of width zero at offset 95 draws a single dashed line at 95 on the 0 to 100
            // right axis.
            ca.AxisY2.StripLines.Add(sl95);

            chart1.ChartAreas.Add(ca);

            // Serie de barras (eje izquierdo)
            var bars = new Series("Defectos")
            {
                ChartType = SeriesChartType.Column,
                ChartArea = "CA",
                IsValueShownAsLabel = true, // barras: número en cada barra
                BorderWidth = 1,
                Color = Color.FromArgb(70, 130, 180),
                LabelForeColor = Color.White,
            };
            bars.LabelBackColor = Color.Transparent;
            bars.LabelForeColor = Color.White;

            foreach (var kv in ordenadosDef)
            {
                // X is the 1-based bar position: the first bar is at 1, the second at 2, and so
                // on. The cumulative line reuses these positions to stay aligned.
                int idx = bars.Points.AddXY(bars.Points.Count + 1, kv.Value);
                bars.Points[idx].AxisLabel = kv.Key;
                bars.Points[idx].Label = kv.Value.ToString(); // SIEMPRE el número (no porcentaje)

                // Colores por tipo
                if (kv.Key.IndexOf("Retrabajo", StringComparison.OrdinalIgnoreCase) >= 0
                    || kv.Key.IndexOf("Pulido", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    bars.Points[idx].Color = Color.Orange;
                }
                else
                {
                    bars.Points[idx].Color = Color.Red;
                }
            }

            // Barra OK al final
            if (okCount > 0)
            {
                // The OK bar always comes last and is never part of the cumulative line.
                int idx = bars.Points.AddXY(bars.Points.Count + 1, okCount);
                bars.Points[idx].AxisLabel = "OK";
                bars.Points[idx].Label = okCount.ToString(); // número también para OK
                bars.Points[idx].Color = Color.Green;
                bars.Points[idx].Font = new Font("Arial", 12, FontStyle.Bold);
            }
            chart1.Series.Add(bars);


            // Serie de línea acumulada (eje derecho) con marcador circular
            var cum = new Series("Acumulado %")
            {
                ChartType = SeriesChartType.Line,
                ChartArea = "CA",
                YAxisType = AxisType.Secondary,
                BorderWidth = 3,
                MarkerStyle = MarkerStyle.Circle,
                MarkerSize = 7,
                Color = Color.FromArgb(46, 139, 87),
            };
            cum.IsValueShownAsLabel = true; // líneas: porcentaje en cada punto
            cum.LabelFormat = "0.##'%'";    // sufijo % + hasta 2 decimales
            cum.LabelBackColor = Color.Transparent;
            cum.LabelForeColor = Color.White;

            double accPct = 0.0;
            int cross95Index = -1; // X (categoría) donde se cruza 95%

            // iterar SOLO defectos NG auténticos 
            int endExclusive = bars.Points.Count - ((okCount > 0) ? 1 : 0);
            // The registrosRealesNG guard prevents division by zero when only OK or rework records
            // exist. In that case the line series is added empty.
            if (registrosRealesNG > 0 && endExclusive > 0)
            {
                for (int i = 0; i < endExclusive; i++)
                {

                    double yVal = bars.Points[i].YValues[0];     // cantidad del defecto
                    string catLabel = bars.Points[i].AxisLabel;

                    // Retrabajo/Pulido NO deben sumar al acumulado
                    if (catLabel.IndexOf("Retrabajo", StringComparison.OrdinalIgnoreCase) >= 0
                        || catLabel.IndexOf("Pulido", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Rework bars keep their index slot, so later true defects still use their
                        // own bar position for X.
                        continue; // ni les suma NGReal, ni crean punto en línea %
                    }
                    // Acumula SOLO con ---> registrosRealesNG  <---
                    accPct += (yVal / registrosRealesNG) * 100.0;

                    // Punto en X = posición 1-based de la barra para mantener alineación exacta con barras
                    string xCat = bars.Points[i].AxisLabel; // mismo nombre que la barra
                    int cumIdxPt = cum.Points.AddXY(i + 1, accPct);
                    cum.Points[cumIdxPt].AxisLabel = xCat;
                    cum.Points[cumIdxPt].Label = accPct.ToString("0.##") + "%";

                    // Primer cruce >= 95% por X (categoría)
                    if (cross95Index == -1 && accPct >= 95.0)
                        cross95Index = i; // i corresponde a X de defectos (y a la barra i)
                }
            }
            chart1.Series.Add(cum);

            // Línea vertical en cruce 95% + texto
            if (cross95Index >= 0)
            {
                // Cruce en el EJE X de CATEGORÍAS → AnchorX debe ser 1-based: índice lógico + 1
                double category = cross95Index + 1;

                var vline = new VerticalLineAnnotation
                {
                    AxisX = chart1.ChartAreas["CA"].AxisX,
                    AxisY = chart1.ChartAreas["CA"].AxisY2, // eje derecho
                    ClipToChartArea = "CA",
                    LineColor = Color.OrangeRed,
                    LineDashStyle = ChartDashStyle.Dash,
                    LineWidth = 2,
                    IsInfinitive = true,
                    AnchorX = category,
                    AnchorY = 0
                };
                chart1.Annotations.Add(vline);

                var tx = new TextAnnotation
                {
                    AxisX = chart1.ChartAreas["CA"].AxisX,
                    AxisY = chart1.ChartAreas["CA"].AxisY2,
                    ClipToChartArea = "CA",
                    Text = "Cruce 95%",
                    ForeColor = Color.OrangeRed,
                    Font = new Font("Arial", 9, FontStyle.Bold),
                    AnchorX = category + 0.1,
                    AnchorY = 96
                };
                chart1.Annotations.Add(tx);
            }

            // Leyenda arriba
            var legend = new Legend("Leyenda")
            {
                Docking = Docking.Top,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                BorderColor = Color.Transparent,
                ShadowOffset = 0
            };
            chart1.Legends.Add(legend);

            // Título
            chart1.Titles.Add(new Title(titulo,
                Docking.Top, new Font("Arial", 14, FontStyle.Bold), Color.White));

            // With margins off, the first bar starts at the axis edge. The Y minima and the 0 to
            // 100 right-axis range are then set again after the scale is recalculated.
            chart1.ChartAreas["CA"].AxisX.IsMarginVisible = false;
            chart1.ChartAreas["CA"].RecalculateAxesScale();

            chart1.ChartAreas["CA"].AxisY.Minimum = 0;
            chart1.ChartAreas["CA"].AxisY2.Minimum = 0;
            chart1.ChartAreas["CA"].AxisY2.Maximum = 100;

            // Animación suave 
            UI.UiFX.FillChartBars(chart1, bars, 700);
            // Invalidate followed by Update repaints the chart at once instead of waiting for the
            // next paint message.
            chart1.Invalidate();
            chart1.Update();
        }

        private double ObtenerObjetivoGP12(string linea)
        {
            if (linea == "Linea 1") return 85.0;
            else if (linea == "Linea 2") return 90.0;
            else if (linea == "Linea 3") return 95.0;
            else if (linea == "Linea 4") return 95.0;
            else return 0.0;
        }

        /// <summary>
        /// The flag is read and set only by Dispose(bool).
        /// </summary>
        private bool disposed = false;
    }
}
