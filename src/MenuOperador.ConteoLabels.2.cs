/*
 * Refreshes the operator screen's shift counters and quality rate, and also runs the DPR alert
 * panel, the damage-zone picker and the owner-drawn SNP combo box. A 60-second timer and one
 * immediate call both run ActualizarConteoLabels, and they share the _actualizandoLabels flag so a
 * new run is skipped while one is still in progress. Depending on Program.ensam_inspeccion or
 * Program.inspeccion, that method counts OK and NG pieces for the current 07:00-to-07:00 window in
 * MySQL; the assembly branch also adds the in-memory registrosDefectos entries. It writes the
 * counts to label11 and label12 and the rate to label14, then passes the rate to
 * ShowPanelAlertIfNeeded, which shows the blinking PanelAlert below 95% and hides it otherwise.
 * The damage-zone buttons record a processed defect before advancing, and the SNP combo box asks
 * for a supervisor password before it changes _tipoCaja.
 */
using DirectShowLib; // Para obtener nombres de dispositivos
using MySql.Data.MySqlClient;
using OpenCvSharp.Extensions;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using BelreVex.Classes_Modelo_labels;
using BelreVex.UI.Controls;   // ZenlanixComboBox
using Drawing = System.Drawing;
using WF = System.Windows.Forms;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        // =====================================================
        //  MEJORA: Método para centrar texto manteniendo apariencia de Label
        // =====================================================
        private void DrawFancyLabelAligned(WF.PaintEventArgs e, WF.Label lbl,
            Drawing.Color? backgroundFill, Drawing.Color textColor, bool drawBorder)
        {
            // Draws the label's text centered on one line, optionally over a fill and with a
            // one-pixel white outline; a null label draws nothing. It draws through e.Graphics, so
            // the caller passes the PaintEventArgs of the control being painted.
            if (lbl == null) return;
            var rect = lbl.ClientRectangle;

            // Fondo
            Drawing.Color fill = backgroundFill ?? lbl.BackColor;
            // A null backgroundFill falls back to the label's own BackColor. An empty or fully
            // transparent color skips the fill, so whatever is behind the label shows through.
            if (!fill.IsEmpty && fill.A > 0)
            {
                using (var bg = new Drawing.SolidBrush(fill))
                    e.Graphics.FillRectangle(bg, rect);
            }

            // NoPadding drops TextRenderer's default side padding, so the text sits at the exact
            // center of the client rectangle and the outline copies line up with it.
            var flags = WF.TextFormatFlags.HorizontalCenter |
                        WF.TextFormatFlags.SingleLine |
                        WF.TextFormatFlags.VerticalCenter |
                        WF.TextFormatFlags.NoPadding;

            // The outline is four white copies of the text, shifted one pixel left, right, up and
            // down. They must be drawn before the main text so the colored text lands on top with
            // a white fringe around it.
            if (drawBorder)
            {
                // outline simple (4 direcciones)
                WF.TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(rect, -1, 0), Drawing.Color.White, flags);
                WF.TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(rect, 1, 0), Drawing.Color.White, flags);
                WF.TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(rect, 0, -1), Drawing.Color.White, flags);
                WF.TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, OffsetRect(rect, 0, 1), Drawing.Color.White, flags);
            }

            WF.TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, rect, textColor, flags);
        }

        /// <summary>
        /// Rectangle is a struct passed by value, so Offset moves only this copy and the caller's
        /// rect stays put; for example (0,0,100,20) with dx -1 returns (-1,0,100,20).
        /// </summary>
        private Drawing.Rectangle OffsetRect(Drawing.Rectangle rect, int dx, int dy)
        {
            rect.Offset(dx, dy);
            return rect;
        }

        #region Actualizar Labels / Conteo
        /// <summary>
        /// Creates timerPiece and starts the periodic refresh, then starts one immediate refresh so
        /// the labels do not wait a full minute for their first values.
        /// </summary>
        private void InicializarActualizadorLabel11()
        {
            // El timer de fondo refresca cada 60s; además se hace una carga inicial inmediata.
            timerPiece = new Timer { Interval = 60_000 };
            // Tick runs on the UI thread, and because the handler awaits, another tick can arrive
            // while a query is still pending. The shared _actualizandoLabels flag makes that tick
            // return without starting a second refresh. The flag is cleared in finally, so a
            // failed run does not block later ticks.
            timerPiece.Tick += async (s, e) =>
            {
                if (_actualizandoLabels) return;
                _actualizandoLabels = true;
                try { await ActualizarConteoLabels(); }
                catch (Exception ex) { Console.WriteLine($"[Timer Tick] Error: {ex}"); }
                finally { _actualizandoLabels = false; }
            };
            timerPiece.Start();
            // The call is not awaited: it runs synchronously up to its first await and then
            // returns here, and its own catch keeps exceptions from escaping.
            SafeActualizarConteoLabelsOnce();
        }

        /// <summary>
        /// Uses the same guard as the tick handler and shares _actualizandoLabels with it, so if a
        /// tick is already refreshing, this call returns and the labels update on that run instead.
        /// </summary>
        private async Task SafeActualizarConteoLabelsOnce()
        {
            if (_actualizandoLabels) return;
            _actualizandoLabels = true;
            try { await ActualizarConteoLabels(); }
            catch (Exception ex) { Console.WriteLine($"[Inicial] Error: {ex}"); }
            finally { _actualizandoLabels = false; }
        }

        /// <summary>
        /// Counts the current shift's good and defective pieces, shows them in label11 and label12,
        /// shows the rate in label14 and drives the alert panel. Only one branch runs: assembly
        /// when ensam_inspeccion is "SI", otherwise paint when inspeccion is "SI". With neither,
        /// the labels keep their current values.
        /// </summary>
        private async Task ActualizarConteoLabels()
        {
            try
            {
                var codigoQR = Program.modelo;
                var estacion = Program.estacion;

                // The window runs from 07:00 to 07:00 the next day. At 05:30 on day D, hoy7 is D
                // 07:00 and now is earlier, so the window is D-1 07:00 to D 07:00; at 08:00 it is
                // D 07:00 to D+1 07:00.
                var ahora = DateTime.Now;
                var hoy7 = ahora.Date.AddHours(7);
                var inicio = ahora < hoy7 ? hoy7.AddDays(-1) : hoy7;
                var fin = inicio.AddDays(1);

                if (Program.ensam_inspeccion == "SI")
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync();

                        // OK desde BD MySQL
                        int totalReport;
                        // Good pieces are the Reporte rows for this QR code and station whose
                        // Fecha and Hora, joined and parsed by STR_TO_DATE, fall in the window.
                        // BETWEEN includes both ends.
                        using (var cmd1 = conn.CreateCommand())
                        {
                            cmd1.CommandText = @"
                        SELECT COUNT(*) 
                          FROM Reporte
                         WHERE CodigoQR    = @codigo
                           AND numestacion = @estacion
                           AND STR_TO_DATE(CONCAT(Fecha,' ',Hora), '%Y-%m-%d %H:%i:%s')
                               BETWEEN @inicio AND @fin;
                    ";
                            cmd1.Parameters.AddWithValue("@codigo", codigoQR);
                            cmd1.Parameters.AddWithValue("@estacion", estacion);
                            cmd1.Parameters.AddWithValue("@inicio", inicio);
                            cmd1.Parameters.AddWithValue("@fin", fin);

                            // The ?? 0 only covers a null result object, since COUNT(*) returns a
                            // number even for zero rows.
                            totalReport = Convert.ToInt32(await cmd1.ExecuteScalarAsync() ?? 0);
                            label11.Text = totalReport.ToString();
                        }

                        // NG ya reportado en BD
                        int totalDefects;
                        using (var cmd2 = conn.CreateCommand())
                        {
                            // Sums CantidadDefecto rather than counting rows, so one row can stand
                            // for several pieces. IFNULL turns the NULL that SUM gives for no
                            // matching rows into 0.
                            cmd2.CommandText = @"
                        SELECT IFNULL(SUM(CantidadDefecto),0)
                          FROM Registro_Defecto
                         WHERE NoParte      = @codigo
                           AND numestacion = @estacion
                           AND STR_TO_DATE(CONCAT(Fecha,' ',Hora), '%Y-%m-%d %H:%i:%s')
                               BETWEEN @inicio AND @fin;
                    ";
                            cmd2.Parameters.AddWithValue("@codigo", codigoQR);
                            cmd2.Parameters.AddWithValue("@estacion", estacion);
                            cmd2.Parameters.AddWithValue("@inicio", inicio);
                            cmd2.Parameters.AddWithValue("@fin", fin);

                            totalDefects = Convert.ToInt32(await cmd2.ExecuteScalarAsync() ?? 0);
                        }

                        // conteoDefectos holds per-name counts with case-insensitive keys, so
                        // names that differ only in letter case share one entry.
                        var conteoDefectos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        int totalOK = 0;
                        int totalNG = 0;
                        int colapsadoRetrabajo = 0;

                        // The in-memory registrosDefectos entries are added on top of the database
                        // totals, and a null list counts as empty. Each entry is read dynamically.
                        // An entry without a readable string Defecto makes the binder throw, and
                        // the empty catch turns that into a skip; a blank value is skipped too.
                        foreach (dynamic r in ((IEnumerable<object>)registrosDefectos ?? Enumerable.Empty<object>()))
                        {
                            string defecto = null;
                            try { defecto = (string)r.Defecto; } catch { }
                            if (string.IsNullOrWhiteSpace(defecto)) continue;

                            // "OK" entries are tallied in totalOK. Entries starting with Retrabajo
                            // or Pulido raise totalNG but get no per-name entry. Any other name
                            // gets its own count in conteoDefectos and also adds to totalNG. All
                            // matching ignores case.
                            if (defecto.Equals("OK", StringComparison.OrdinalIgnoreCase))
                                totalOK++;
                            else if (defecto.StartsWith("Retrabajo", StringComparison.OrdinalIgnoreCase)
                                  || defecto.StartsWith("Pulido", StringComparison.OrdinalIgnoreCase))
                                // Retrabajo y Pulido cuentan como NG.
                                { colapsadoRetrabajo++; totalNG++; }
                            else if (!string.IsNullOrWhiteSpace(defecto))
                            {
                                // TryGetValue handles the first occurrence: a new key starts at 1,
                                // and an existing key is incremented.
                                conteoDefectos[defecto] = conteoDefectos.TryGetValue(defecto, out var c) ? c + 1 : 1;
                                totalNG++;
                            }
                        }
                        // The NG figure shown is the database defect quantity plus the local NG
                        // entries; for example, 8 in Registro_Defecto and 2 local Pulido entries
                        // give 10.
                        totalDefects += totalNG;

                        label12.Text = totalDefects.ToString();

                        // ── DPR: Buenas ÷ Total ──
                        int okCount = totalReport + totalDefects;
                        // With no pieces at all, the rate is set to 0 instead of dividing by zero.
                        double dpr = okCount > 0
                            ? (double)totalReport / okCount
                            : 0.0;
                        // Color según DPR ≥ 95%.
                        if (dpr * 100 >= 95)
                        {
                            label14.ForeColor = Color.Chartreuse; // Verde
                        }
                        else
                        {
                            label14.ForeColor = Color.FromArgb(255, 0, 0);   // Rojo
                        }
                        label14.Invalidate();
                        label14.Text = (dpr * 100).ToString("0.00") + "%";
                        // ActualizarNgDprInfoOls runs after label14 is set and before the zero
                        // check, so it runs even with no production. The early return on a zero
                        // rate leaves the alert panel as the previous run left it.
                        ActualizarNgDprInfoOls();
                        // Sin producción no se muestra el aviso de DPR bajo target.
                        if (dpr == 0.0) return;
                        ShowPanelAlertIfNeeded(dpr);
                    }
                }
                else if (Program.inspeccion == "SI")
                {
                    using (var conn = Conexion.ObtenerConexion())
                    {
                        await conn.OpenAsync();
                        // 1️⃣ Obtener nombre de modelo PAINT
                        string sqlModelo = @"
                    SELECT NombreModelo
FROM ModeloPaint
WHERE numpart     LIKE @filtro
   OR numpart     LIKE @filtro2
   OR numpartens  LIKE @filtro
   OR numpartens  LIKE @filtro2
LIMIT 1;

                ";
                        // Paint counts are keyed by a model name from ModeloPaint, found by
                        // matching Program.modelo or Program.clientem against numpart or
                        // numpartens. LIMIT 1 keeps only the first row returned.
                        string nombreModelo;
                        using (var cmdM = new MySqlCommand(sqlModelo, conn))
                        {
                            // Wrapping each value in % turns LIKE into a contains match, so a
                            // model code matches any part number that includes it anywhere.
                            cmdM.Parameters.AddWithValue("@filtro", "%" + Program.modelo + "%");
                            cmdM.Parameters.AddWithValue("@filtro2", "%" + Program.clientem + "%");
                            using (var reader = await cmdM.ExecuteReaderAsync())
                            {
                                // With no matching model, all three labels show N/A and the method
                                // returns before the rate and alert steps, so the panel keeps its
                                // previous state.
                                if (!await reader.ReadAsync())
                                {
                                    label11.Text = label12.Text = label14.Text = "N/A";
                                    return;
                                }
                                nombreModelo = reader.GetString(0);
                            }
                        }

                        // 2️⃣ Calcular ventana de turno
                        var now = DateTime.Now;
                        // Recomputes the same 07:00 window into the shared inicio and fin; before
                        // 07:00 it covers yesterday 07:00 to today 07:00.
                        if (now.TimeOfDay < TimeSpan.FromHours(7))
                        {
                            inicio = now.Date.AddDays(-1).AddHours(7);
                            fin = now.Date.AddHours(7);
                        }
                        else
                        {
                            inicio = now.Date.AddHours(7);
                            fin = inicio.AddDays(1);
                        }

                        // 3️⃣ Consulta en ReportePaintTR, agrupando por Tipo (OK u otro)
                        string sqlReporte = @"
                    SELECT
  SUM(CASE WHEN Tipo = 'OK' THEN 1 ELSE 0 END) AS TotalOK,
  SUM(CASE WHEN Tipo <> 'OK' OR Tipo IS NULL THEN 1 ELSE 0 END) AS TotalNG
FROM ReportePaintTR
WHERE CodPieza = @modelo
  AND TIMESTAMP(Fecha, Hora) BETWEEN @inicio AND @fin;

                ";
                        int totalOK = 0, totalNG = 0;
                        // Each ReportePaintTR row is one piece: Tipo 'OK' counts as good, and any
                        // other value or NULL counts as NG. Rows are matched on the model name and
                        // on a window that BETWEEN includes at both ends. The bounds are passed as
                        // yyyy-MM-dd HH:mm:ss strings to compare with TIMESTAMP(Fecha, Hora).
                        using (var cmdR = new MySqlCommand(sqlReporte, conn))
                        {
                            cmdR.Parameters.AddWithValue("@modelo", nombreModelo);
                            cmdR.Parameters.AddWithValue("@inicio", inicio.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmdR.Parameters.AddWithValue("@fin", fin.ToString("yyyy-MM-dd HH:mm:ss"));
                            using (var r = await cmdR.ExecuteReaderAsync())
                            {
                                // SUM over no rows yields NULL, so the IsDBNull checks turn an
                                // empty window into 0 good and 0 NG.
                                if (await r.ReadAsync())
                                {
                                    totalOK = r.IsDBNull(0) ? 0 : r.GetInt32(0);
                                    totalNG = r.IsDBNull(1) ? 0 : r.GetInt32(1);
                                }
                            }
                        }

                        // 4️⃣ Conteo de defectos locales
                        var conteoDefectos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        int totalNGl = 0;


                        // 5️⃣ Pintar labels
                        label11.Text = totalOK.ToString();
                        label12.Text = totalNG.ToString();
                        Console.WriteLine("[DEBUGG] NG NG" + totalNG.ToString() + " EL OTRO NGL: " + totalNGl.ToString());
                        // ── DPR: Buenas ÷ Total ──
                        int suma = totalOK + totalNG;
                        // Uses the same rate as the assembly branch, OK ÷ (OK + NG); for example,
                        // 57 OK and 3 NG give 0.95, shown as 95.00% in green.
                        double rendimiento = suma > 0
                            ? (double)totalOK / suma
                            : 0.0;
                        // The color comes from the unrounded rate while the text is rounded to two
                        // decimals. A rate of 0.94996 therefore shows as 95.00% but in red, in
                        // both branches.
                        label14.ForeColor = rendimiento * 100 >= 95
                            ? Color.Chartreuse
                            : Color.FromArgb(255, 0, 0);
                        label14.Text = ((rendimiento) * 100).ToString("0.00") + "%";
                        ActualizarNgDprInfoOls();
                        // Sin producción no se muestra el aviso de DPR bajo target.
                        if (rendimiento == 0.0) return;
                        ShowPanelAlertIfNeeded(rendimiento);
                    }
                }

            }
            catch (TimeoutException tex)
            {
                // Each failure is only logged to the console. Labels keep whatever was already
                // written before the failure, so label11 can be updated while label12 and label14
                // are not.
                Console.WriteLine("[Timeout] " + tex.Message);
            }
            catch (InvalidOperationException ioex)
            {
                Console.WriteLine("[InvalidOp] " + ioex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error actualizando labels: " + ex.Message);
            }
        }

        #endregion
        #region Panel Alert / Email
        /// <summary>
        /// Builds the alert panel hidden, fills it with a white bold label and hooks the blink
        /// timer. ShowPanelAlertIfNeeded uses labelAlert and this Tick handler, so this must run
        /// before the first refresh that can raise the alert.
        /// </summary>
        private void InitPanelAlert()
        {
            PanelAlert.Visible = false;
            PanelAlert.BackColor = Color.Red;

            labelAlert = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Arial", 14, FontStyle.Bold),
                ForeColor = Color.White,
                Text = "DPR below target! Please take action."
            };
            PanelAlert.Controls.Add(labelAlert);
            PositionDprPanelAlert();
            // These settings replace the Arial font and English text from the initializer, and
            // also the width-based font that PositionDprPanelAlert just set. The next
            // PositionDprPanelAlert call, made each time the panel is shown, sets the font again.
            labelAlert.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            labelAlert.Padding = new Padding(4, 0, 4, 0);
            labelAlert.Text = "DPR bajo target";

            // Each tick flips _blinkState and swaps the panel between red and orange, so a full
            // red-orange cycle takes 700 ms. The timer is started and stopped only in
            // ShowPanelAlertIfNeeded.
            _dprBlinkTimer.Interval = 350; // velocidad del parpadeo (ms)
            _dprBlinkTimer.Tick += (s, e) =>
            {
                _blinkState = !_blinkState;
                PanelAlert.BackColor = _blinkState ? Color.Red : Color.Orange;
            };
        }

        /// <summary>
        /// Places the panel over labelMuestraWO2, or near the top right of the form when that label
        /// is missing or disposed. Width is capped at 180, trimmed so the right edge stays left of
        /// label13 minus QrScrollBarWidth, then raised to at least 120, so the floor wins over the
        /// trim. Height is held between 28 and 38.
        /// </summary>
        private void PositionDprPanelAlert()
        {
            if (PanelAlert == null || PanelAlert.IsDisposed) return;
            var target = Rectangle.Empty;
            if (labelMuestraWO2 != null && !labelMuestraWO2.IsDisposed)
                target = labelMuestraWO2.Bounds;

            int left = target.IsEmpty ? Math.Max(8, ClientSize.Width - 320) : target.Left;
            int top = target.IsEmpty ? 8 : target.Top;
            int width = target.IsEmpty ? 180 : Math.Min(180, target.Width);
            int maxRight = label13 != null && !label13.IsDisposed ? label13.Left - QrScrollBarWidth : ClientSize.Width - 8;
            // Example: a target at Left 400 with Width 250 and Height 45, label13.Left 560 and
            // QrScrollBarWidth 17. Width goes from min(180,250)=180 to 543-400=143, stays 143
            // after the floor, and height is min(38,45)=38.
            width = Math.Min(width, maxRight - left);
            width = Math.Max(width, 120);
            int height = Math.Max(28, Math.Min(38, target.IsEmpty ? 34 : target.Height));
            PanelAlert.SetBounds(left, top, width, height);
            // Panels narrower than 260 get the 8.2 pt font, so the 143-wide example above uses
            // 8.2.
            if (labelAlert != null && !labelAlert.IsDisposed)
                labelAlert.Font = new Font("Segoe UI", width < 260 ? 8.2f : 9.5f, FontStyle.Bold);
        }

        /// <summary>
        /// A rate below 0.95 starts the alert only when the blink timer is not already running, so
        /// repeated low readings neither reposition nor restart it. A rate of 0.95 or more stops
        /// the timer and hides the panel. A rate of zero returns at once and leaves the panel
        /// unchanged.
        /// </summary>
        private void ShowPanelAlertIfNeeded(double dpr)
        {
            double threshold = 0.95;
            if (dpr == 0.0) return;
            if (dpr < threshold)
            {
                if (!_dprBlinkTimer.Enabled)
                {
                    PositionDprPanelAlert();
                    PanelAlert.Visible = true;
                    PanelAlert.BringToFront();
                    _dprBlinkTimer.Start();
                    labelAlert.Text = "DPR bajo target";
                }
            }
            else
            {
                if (_dprBlinkTimer.Enabled)
                {
                    _dprBlinkTimer.Stop();
                }
                PanelAlert.Visible = false;
                labelAlert.Text = "";
            }
        }

        /// <summary>
        /// Reads the active addresses from Correos synchronously on the caller's thread. Errors are
        /// logged and whatever was read up to that point is returned, so a failed connection gives
        /// an empty list rather than null.
        /// </summary>
        private List<string> GetEmailsFromDb()
        {
            var correos = new List<string>();

            try
            {
                using (var conn = Conexion.ObtenerConexion())
                {
                    conn.Open();

                    string query = "SELECT email FROM Correos WHERE activo = 1";
                    using (var cmd = new MySqlCommand(query, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            correos.Add(reader.GetString("email"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("❌ Error al obtener correos: " + ex.Message);
            }
            return correos;
        }

        /// <summary>
        /// Sends one HTML message to every active address, or nothing when the list is empty. The
        /// method contains no await, so it runs to completion on the calling thread, including the
        /// blocking SMTP send. Failures are logged and not rethrown.
        /// </summary>
        private async Task SendPreventiveEmail(double dpr)
        {
            var destinatarios = GetEmailsFromDb();

            if (destinatarios.Count == 0)
            {
                System.Console.WriteLine("⚠️ No hay correos activos para enviar el preventivo.");
                return;
            }

            try
            {
                string fechaActual = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string target = "95%"; // meta fija

                using (var mail = new MailMessage())
                {
                    mail.From = new MailAddress("alertas.assembly@planta.example", "QUALITY ALERTS — ASSEMBLY");
                    // Every address goes into To, so all recipients see each other. An address
                    // that MailAddress cannot parse throws here, and the catch below then drops
                    // the whole message.
                    foreach (string d in destinatarios) mail.To.Add(d);
                    mail.Subject = $"⚠️ PREVENTIVE — Assembly | {Program.modelo} | {fechaActual}";
                    mail.IsBodyHtml = true;

                    // This is an interpolated verbatim string, so the CSS braces are doubled to
                    // stay literal; the text values are HTML-encoded. The rate uses the 0.##
                    // format, so 0.9345 prints as 93.45% and 0.9 as 90%.
                    mail.Body = $@"
<!DOCTYPE html>
<html lang='en'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<title>Assembly — Preventive</title>
<style>
  body {{
    font-family: Arial, sans-serif;
    background-color: #f4f4f9;
    margin: 0; padding: 0; color: #333;
  }}
  .container {{
    width: 100%; max-width: 700px; margin: 0 auto; background-color: #fff;
    padding: 20px; border-radius: 10px;
    box-shadow: 0 4px 6px rgba(0,0,0,.1); border: 1px solid #ddd; margin-bottom: 30px;
  }}
  h1 {{ text-align: center; color: #2C3E50; font-size: 24px; margin-bottom: 8px; }}
  h2 {{ text-align: center; color: #3498db; font-size: 18px; margin: 0 0 16px; }}
  .grid {{ width:100%; border-collapse: collapse; margin: 8px 0 16px; }}
  .grid td {{
    border: 1px solid #e0e0e0; padding: 8px 10px; font-size: 14px;
  }}
  .grid td.lbl {{ background:#f6fbff; color:#1976D2; font-weight:700; width: 35%; }}
  .footer {{ margin-top: 20px; text-align: center; font-size: 14px; color: #777; }}
  .banner {{
    background:#FFF3CD; color:#856404; padding:10px 14px; border-left:6px solid #FFB300;
    margin:16px 0; border-radius:6px; text-align:center; font-weight:600;
  }}
</style>
</head>
<body>
  <div class='container'>
    <h1>PREVENTIVE — ASSEMBLY</h1>
    <h2>{System.Net.WebUtility.HtmlEncode(Program.modelo)} | Date: {fechaActual}</h2>

    <div class='banner'>⚠️ ALERT! DPR is below the target of {target}</div>

    <table class='grid'>
      <tr><td class='lbl'>Part Number</td><td>{System.Net.WebUtility.HtmlEncode(Program.modelo)}</td></tr>
      <tr><td class='lbl'>Area</td><td>{System.Net.WebUtility.HtmlEncode(Program.area)}</td></tr>
      <tr><td class='lbl'>Description</td><td>{System.Net.WebUtility.HtmlEncode(Program.descripcion)}</td></tr>
      <tr><td class='lbl'>Date</td><td>{System.Net.WebUtility.HtmlEncode(fechaActual)}</td></tr>
      <tr><td class='lbl'>Hour</td><td>{System.Net.WebUtility.HtmlEncode(System.DateTime.Now.ToString("HH:mm:ss"))}</td></tr>
    </table>

    <div class='dpr'>
      <div style='font-size:12px;color:#B71C1C;font-weight:700'>DPR (OK / TOTAL)</div>
      <div class='v'>{(dpr * 100):0.##}%</div>
    </div>

    <div class='footer'>
      <div>Best regards,<br/>The Quality Team</div>
    </div>
  </div>
</body>
</html>";

                    using (var smtp = new SmtpClient("smtp.exmail.qq.com", 587))
                    {
                        smtp.Credentials = new NetworkCredential("alertas.assembly@planta.example", "<SMTP_PASSWORD>");
                        smtp.EnableSsl = true;
                        // Timeout is in milliseconds, so Send can block for up to five minutes;
                        // EnableSsl starts TLS on port 587.
                        smtp.Timeout = 300000;

                        smtp.Send(mail);
                    }

                    System.Console.WriteLine("✅ Preventive email sent successfully.");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("❌ Error sending preventive email: " + ex.Message);
            }
        }
        #endregion
        #region Lógica de DAÑO y Botones
        /// <summary>
        /// Opens a borderless, always-on-top picker with one button per map entry whose value has
        /// the form "Daño (...)", two buttons per row. Clicking a button writes that value into
        /// txtDefectos, records a processed defect and then advances with Next.
        /// </summary>
        public void MostrarSeleccionZona(Button btnDefecto, TextBox txtDefectos, Dictionary<int, string> mapaDefectos)
        {
            const int btnWidth = 120, btnHeight = 40;
            const int multiplicarVer = 2, margen = 2;
            int formWidth = 270;
            int formHeight = 170;

            // The prefix test ignores case, and the closing parenthesis must be the last
            // character. An empty result still opens the window, just with no buttons.
            var defectosDano = mapaDefectos
                .Where(d => d.Value.StartsWith("Daño (", StringComparison.OrdinalIgnoreCase)
                         && d.Value.EndsWith(")"))
                .ToList();

            int total = defectosDano.Count;
            // Rows round up with two buttons per row, so 5 entries give 3 rows.
            int filas = (int)Math.Ceiling((double)total / multiplicarVer);

            formZona = new Form()
            {
                Text = "Seleccionar Daño",
                Size = new Size(formWidth, formHeight),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                BackColor = Color.FromArgb(40, 40, 40)
            };

            // Scrolling turns on when rows times the 40-pixel button height exceeds the 170-pixel
            // form height. Three rows need 120 and do not scroll; five rows need 200 and do.
            Panel panelDefectos = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(60, 60, 60),
                Padding = new Padding(5),
                AutoScroll = (filas * btnHeight > formHeight)
            };

            // Two 120-pixel buttons with 2-pixel margins on each side need 248 pixels. The
            // 270-pixel form minus 5-pixel padding on both sides of the panel and of this flow
            // panel leaves 250, so exactly two fit per row.
            FlowLayoutPanel flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(5),
                BackColor = Color.Transparent
            };

            foreach (var defecto in defectosDano)
            {
                Button btnZona = new Button()
                {
                    Text = $"{defecto.Key} - {defecto.Value}",
                    Width = btnWidth,
                    Height = btnHeight,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Padding = new Padding(2),
                    Margin = new Padding(margen, margen, margen, margen),
                    BackColor = Color.FromArgb(50, 150, 255),
                    FlatAppearance = { BorderSize = 1, BorderColor = Color.White }
                };

                btnZona.MouseEnter += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(70, 180, 255);
                    btnZona.ForeColor = Color.Yellow;
                };

                btnZona.MouseLeave += (sender, e) =>
                {
                    btnZona.BackColor = Color.FromArgb(50, 150, 255);
                    btnZona.ForeColor = Color.White;
                };

                // The foreach variable is fresh on each pass, so every handler keeps its own
                // defecto.
                btnZona.Click += async (sender, e) =>
                {
                    // The text box is filled before the insert, so it keeps the chosen value even
                    // when the insert fails.
                    txtDefectos.Text = defecto.Value;

                    string descripcionActual = Program.descripcion;
                    string fechaActual = DateTime.Now.ToString("yyyy-MM-dd");
                    string horaActual = DateTime.Now.ToString("HH:mm:ss");

                    // The insert is awaited; if it fails, the handler shows the error and does
                    // not move on to Next.
                    try
                    {
                        // The insert receives the current Program.descripcion, today's date and
                        // time as separate yyyy-MM-dd and HH:mm:ss strings, and the code typed in
                        // txtCodigo.
                        await ConsultaReporte.InsertarProcesadaDefectosAsync(
                            descripcionActual, fechaActual, horaActual, txtCodigo.Text);
                    }
                    catch (Exception ex)
                    {
                        MostrarMensajeTemporal("⚠️ Error al registrar defecto.\n" + ex.Message, 2);
                        return;
                    }

                    Next();
                    txtDefectos.Focus();
                };

                flowPanel.Controls.Add(btnZona);
            }

            panelDefectos.Controls.Add(flowPanel);
            formZona.Controls.Add(panelDefectos);
            // With a manual start position, the window opens at screen coordinates 530,530
            // wherever the main form is. formZona is overwritten on each call, so it refers only
            // to the most recent picker.
            formZona.Location = new Point(530, 530);
            formZona.Show();

        }
        /// <summary>
        /// Runs the vision detection once and logs the count. Any count, zero included, shows the
        /// prompt to scan the QR; only an exception shows the error message.
        /// </summary>
        private void btnCapturar_Click(object sender, EventArgs e)
        {
            try
            {
                int naranjas = vision.DetectarNaranjas();
                Console.WriteLine("Naranjas detectados: " + naranjas.ToString());
                MostrarMensajeTemporal("✅ Etiqueta detectada.\nEscanee el QR.", 2);
            }
            catch (Exception ex)
            {
                MostrarMensajeTemporal("⚠️ Error al capturar etiqueta.\n" + ex.Message, 2);
            }
        }
        #endregion
        #region Sobrecarga del ComboBox Primario y Alterno

        /// <summary>
        /// e.Index is -1 when there is no item to draw, and that case draws nothing. Each item gets
        /// a fill, text, a 2-pixel border and a small arrow at its top right.
        /// </summary>
        private void CustomDrawComboBox(object sender, DrawItemEventArgs e)
        {
            if (e.Index >= 0)
            {
                // The fill below paints over DrawBackground at once, and its color depends only on
                // the Selected state.
                e.DrawBackground();
                Color backgroundColor = e.State.HasFlag(DrawItemState.Selected)
                    ? Color.SteelBlue
                    : Color.FromArgb(60, 60, 60);

                using (Brush brush = new SolidBrush(backgroundColor))
                {
                    e.Graphics.FillRectangle(brush, e.Bounds);
                }

                Color textColor = e.State.HasFlag(DrawItemState.Selected)
                    ? Color.White
                    : Color.LightGray;

                using (Brush textBrush = new SolidBrush(textColor))
                {
                    // The text comes from snp_ele's items, not from sender, so the handler draws
                    // the right text only when attached to snp_ele.
                    e.Graphics.DrawString(snp_ele.Items[e.Index].ToString(), e.Font, textBrush, e.Bounds);
                }

                using (Pen borderPen = new Pen(Color.SteelBlue, 2))
                {
                    e.Graphics.DrawRectangle(borderPen, e.Bounds);
                }

                // A downward triangle 5 pixels wide and 3 high, placed 10 to 15 pixels in from the
                // right edge and 5 from the top.
                Point[] arrow = new Point[]
                {
            new Point(e.Bounds.Right - 15, e.Bounds.Top + 5),
            new Point(e.Bounds.Right - 10, e.Bounds.Top + 5),
            new Point(e.Bounds.Right - 12, e.Bounds.Top + 8)
                };
                e.Graphics.FillPolygon(Brushes.White, arrow);
            }
        }

        /// <summary>
        /// Every user-committed change requires the supervisor password from the
        /// OperatorSupervisorPassword app setting. A wrong password or a closed dialog resets
        /// _tipoCaja to "SNP PRIMARIO" and moves the list back to its first item.
        /// </summary>
        private void snp_ele_SelectionChangeCommitted(object sender, EventArgs e)
        {
            using (var passwordForm = new FrmPassword())
            {
                if (passwordForm.ShowDialog() == DialogResult.OK)
                {
                    if (passwordForm.Password != System.Configuration.ConfigurationManager.AppSettings["OperatorSupervisorPassword"])
                    {
                        MessageBox.Show("Contraseña incorrecta. No se agregará el modelo.",
                                        "Error de autenticación",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        _tipoCaja = "SNP PRIMARIO";
                        // The index reset is posted with BeginInvoke so it runs after this handler
                        // returns. Setting SelectedIndex from code does not raise
                        // SelectionChangeCommitted, so the reset does not prompt again.
                        BeginInvoke(new Action(() => snp_ele.SelectedIndex = 0));
                        return;
                    }

                    // Contraseña correcta: continúa
                }
                else
                {
                    _tipoCaja = "SNP PRIMARIO";
                    BeginInvoke(new Action(() => snp_ele.SelectedIndex = 0));
                    return;
                }
            }

            // Only the two exact item texts are recognized; any other selection, or none, stores
            // "nada".
            string seleccion = (sender as ComboBox)?.SelectedItem?.ToString();

            switch (seleccion)
            {
                case "SNP PRIMARIO":
                    _tipoCaja = "SNP PRIMARIO";
                    break;
                case "SNP ALTERNO":
                    _tipoCaja = "SNP ALTERNO";
                    break;
                default:
                    _tipoCaja = "nada";
                    break;
            }
        }
        #endregion
    }
}
