/*
 * Draws and manages the operator form's box panel extras: a status side panel, a three-color
 * legend strip, a blink timer, and QR cleanup. It also handles the model text box's Enter key,
 * looks up the injection part number in MySQL, saves defect totals, and picks grid rows and
 * columns for a cell count. The alert fields `_cajaFlowAlertText` and `_cajaFlowAlertBlinkOn` are
 * shared state. `SetCajaFlowAlert` and `ClearCajaFlowAlert` write them, and `InvalidarCaja` then
 * triggers a repaint. On that repaint, `DrawCajaFlowStatusPanel` reads them through
 * `GetCajaFlowStatusText`. Status and mode texts are chosen from `Program` settings in a fixed
 * priority order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;


using MySql.Data.MySqlClient;
using BelreVex.Classes_Modelo_labels;
using BelreVex.Forms_ET;
using BelreVex.Formularios_ET;
using BelreVex.Formularios_ET.tablero;
using BelreVex.Properties;
using BelreVex.Formularios_ET.Impresoras;
using BelreVex.Formularios_ET.cmm_compresor;
using BelreVex.Formularios_ET.Gemba;

namespace BelreVex
{
    public partial class MenuOperador : BelreVex.Classes_Modelo_labels.BaseScaledForm
    {
        private void DrawCajaFlowStatusPanel(Graphics g, RectangleF area)
        {
            // Panels smaller than 46×100 are skipped entirely, because the five stacked text rows
            // below need about that much room.
            if (area.IsEmpty || area.Width < 46f || area.Height < 100f) return;

            // `total` is the grid's cell count, and `liberadas` counts cells whose state is 2.
            // Example: a 3×4 grid with 5 such cells shows "5/12".
            int total = Math.Max(0, Filas * Columnas);
            int liberadas = estadoCeldas == null ? 0 : estadoCeldas.Count(x => x == 2);
            // When no current cell is set, the next cell is one past the released count, capped at
            // `total`. With 5 of 12 released this gives 6; with 12 of 12 it stays 12; with an
            // empty grid it is 0, which is drawn as "-".
            int siguiente = celdaActual > 0
                ? celdaActual
                : Math.Min(total, liberadas + 1);
            string statusText = GetCajaFlowStatusText();
            string modeText = GetCajaFlowModeText();
            bool hasAlert = HasCajaFlowAlert();

            using (Brush panelBrush = new SolidBrush(Color.FromArgb(230, 10, 27, 38)))
            using (Pen borderPen = new Pen(hasAlert && _cajaFlowAlertBlinkOn
                ? Color.FromArgb(245, 194, 95, 56)
                : Color.FromArgb(220, 124, 199, 227), hasAlert ? 3f : 2f))
            using (Font labelFont = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (Font valueFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font statusFont = new Font("Segoe UI", 5.6f, FontStyle.Bold))
            using (Font modeFont = new Font("Segoe UI", 5.8f, FontStyle.Bold))
            {
                g.FillRectangle(panelBrush, area);
                g.DrawRectangle(borderPen, area.X, area.Y, area.Width - 1f, area.Height - 1f);

                // Text rows stack downward from a 5 px left inset and 4 px top inset, so `y`
                // reaches `area.Y + 80` after the three label/value pairs.
                int x = (int)area.X + 5;
                int y = (int)area.Y + 4;
                int w = (int)area.Width - 10;

                DrawStatusText(g, "EN CAJA", labelFont, Color.FromArgb(170, 218, 235, 244), x, y, w, 12);
                y += 12;
                DrawStatusText(g, $"{liberadas}/{total}", valueFont, Color.White, x, y, w, 18);
                y += 20;

                DrawStatusText(g, "SIG.", labelFont, Color.FromArgb(170, 218, 235, 244), x, y, w, 12);
                y += 12;
                DrawStatusText(g, siguiente > 0 ? siguiente.ToString() : "-", valueFont, Color.FromArgb(255, 241, 196, 15), x, y, w, 18);
                y += 20;

                DrawStatusText(g, "FLUJO", labelFont, Color.FromArgb(170, 218, 235, 244), x, y, w, 12);
                y += 12;
                int modeHeight = 34;
                int statusBottom = (int)area.Bottom - 5;
                // The status block takes whatever height is left after reserving 34 px for the
                // mode text and a 3 px gap, clamped to 40..96. Example: area at Y=0, height 200
                // gives 195 − 80 − 37 = 78.
                int statusHeight = Math.Min(96, Math.Max(40, statusBottom - y - modeHeight - 3));
                Color statusColor = hasAlert && _cajaFlowAlertBlinkOn
                    ? Color.FromArgb(255, 245, 200, 90)
                    : Color.White;
                DrawStatusText(g, statusText, statusFont, statusColor, x, y, w, statusHeight);
                y += statusHeight + 2;
                int modeBottom = (int)area.Bottom - 4;
                // The mode text height is clamped to 24..34 px and trimmed so it ends 4 px above
                // the panel bottom. If the status block used its 40 px minimum on a short panel,
                // this text can run past that bottom.
                DrawStatusText(g, modeText, modeFont, Color.FromArgb(190, 218, 235, 244), x, y, w, Math.Max(24, Math.Min(modeHeight, modeBottom - y)));
            }
        }

        private bool HasCajaFlowAlert()
        {
            // Any non-blank alert text counts as an active alert. That text drives the border, the
            // status color and the "ATENCION" status message.
            return !string.IsNullOrWhiteSpace(_cajaFlowAlertText);
        }

        private void SetCajaFlowAlert(string text)
        {
            // The alert starts in its highlighted phase so it is visible on the first repaint.
            _cajaFlowAlertText = CompactCajaFlowText(text);
            _cajaFlowAlertBlinkOn = true;
            InvalidarCaja();
        }

        private void ClearCajaFlowAlert()
        {
            // Returns early when no alert is set, which avoids a needless repaint of the box.
            if (string.IsNullOrWhiteSpace(_cajaFlowAlertText)) return;
            _cajaFlowAlertText = null;
            _cajaFlowAlertBlinkOn = false;
            InvalidarCaja();
        }

        private string CompactCajaFlowText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            // Shortens the QA result tokens and the scanner wording so more of the message fits in
            // the narrow status panel.
            string clean = text.Trim()
                .Replace("QAPROCESSOK", "QAOK")
                .Replace("QAPROCESSNG", "QANG")
                .Replace("scanner", "scan")
                .Replace("Scanner", "scan");
            // Text longer than 90 characters is cut to 87 plus "..." so the result is never more
            // than 90 characters.
            return clean.Length > 90 ? clean.Substring(0, 87) + "..." : clean;
        }

        private void EnsureCajaColorLegendPanel()
        {
            // Creates the legend panel lazily and creates it again if it was disposed. It starts
            // hidden until `UpdateCajaColorLegendPanel` decides to show it.
            if (_cajaColorLegendPanel != null && !_cajaColorLegendPanel.IsDisposed) return;

            _cajaColorLegendPanel = new Panel
            {
                Name = "_cajaColorLegendPanel",
                BackColor = Color.FromArgb(10, 27, 38),
                Visible = false,
                TabStop = false
            };
            _cajaColorLegendPanel.Paint += CajaColorLegendPanel_Paint;
            Controls.Add(_cajaColorLegendPanel);
        }

        private void UpdateCajaColorLegendPanel()
        {
            EnsureCajaColorLegendPanel();
            if (_cajaColorLegendPanel == null || _cajaColorLegendPanel.IsDisposed) return;

            // The legend is shown only in the printer single flow, and only while the box panel
            // exists and is visible.
            bool show = IsPrinterSingleFlowActive()
                && panelCaja != null && !panelCaja.IsDisposed && panelCaja.Visible;
            _cajaColorLegendPanel.Visible = show;
            if (!show) return;

            // The legend starts 8 px right of the footer menu button when that button is visible.
            // It is never placed closer than 82 px to the box panel's left edge.
            int legendX = _btnFooterMenu != null && !_btnFooterMenu.IsDisposed && _btnFooterMenu.Visible
                ? _btnFooterMenu.Right + 8
                : panelCaja.Left;
            legendX = Math.Max(legendX, panelCaja.Left + 82);
            int legendY = panelCaja.Bottom + 4;
            int rightLimit = Math.Min(panelCaja.Right, ClientSize.Width - 8);
            // `Program.windowsize` equal to "SI" selects the compact layout: a minimum width of
            // 170 and a height of 38, instead of 260 and 30.
            bool compactLegend = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);
            int minUsefulWidth = compactLegend ? 170 : 260;
            int legendWidth = Math.Max(minUsefulWidth, rightLimit - legendX);
            int legendHeight = compactLegend ? 38 : 30;
            // If the minimum width would push the legend past the form's right margin, the width
            // is cut back toward that margin, but never below 170.
            if (legendX + legendWidth > ClientSize.Width - 8)
            {
                legendWidth = Math.Max(170, ClientSize.Width - 8 - legendX);
            }
            // In the full layout, the box panel is shortened (to no less than 80 px) so the legend
            // fits below it. Example: client height 600 with legend height 30 gives maxBottom 562,
            // so a panel at Top 100 becomes 462 tall and the legend is placed at Y 566.
            if (!compactLegend && panelCaja != null && !panelCaja.IsDisposed)
            {
                int maxBottom = ClientSize.Height - legendHeight - 8;
                if (panelCaja.Bottom > maxBottom)
                {
                    panelCaja.Height = Math.Max(80, maxBottom - panelCaja.Top);
                }
                legendY = panelCaja.Bottom + 4;
            }
            // As a last resort, the legend is pinned 4 px above the form's bottom edge.
            if (legendY + legendHeight > ClientSize.Height - 4)
            {
                legendY = Math.Max(4, ClientSize.Height - legendHeight - 4);
            }

            _cajaColorLegendPanel.SetBounds(legendX, legendY, legendWidth, legendHeight);
            _cajaColorLegendPanel.BringToFront();
            // The footer button is brought to front after the legend so it stays clickable where
            // the two overlap.
            if (_btnFooterMenu != null && !_btnFooterMenu.IsDisposed)
            {
                _btnFooterMenu.BringToFront();
            }
            _cajaColorLegendPanel.Invalidate();
        }

        private void CajaColorLegendPanel_Paint(object sender, PaintEventArgs e)
        {
            Panel panel = sender as Panel;
            if (panel == null) return;

            e.Graphics.Clear(panel.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen borderPen = new Pen(Color.FromArgb(150, 124, 199, 227), 1f))
            {
                e.Graphics.DrawRectangle(borderPen, 0, 0, panel.Width - 1, panel.Height - 1);
            }
            bool compact = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);

            // Splits the width into three equal slots with a per-slot minimum of 52 (compact) or
            // 80 px. Example: width 320 gives (320 − 8) / 3 = 104.
            int itemWidth = Math.Max(compact ? 52 : 80, (panel.Width - 8) / 3);
            DrawLegendItem(e.Graphics, 5, 0, itemWidth, panel.Height, Color.FromArgb(91, 141, 166), "Impresa", "etiqueta", compact);
            DrawLegendItem(e.Graphics, 5 + itemWidth, 0, itemWidth, panel.Height, Color.FromArgb(230, 185, 70), "Escaneada", "pendiente", compact);
            DrawLegendItem(e.Graphics, 5 + itemWidth * 2, 0, itemWidth, panel.Height, Color.FromArgb(39, 174, 96), "Liberada", "OK", compact);
        }

        private void DrawLegendItem(Graphics g, int x, int y, int width, int height,
            Color color, string label, string detail, bool compact = true)
        {
            // The compact layout uses a smaller swatch, font and text offset so the three items
            // fit in a narrower strip.
            int swatchSize = compact ? 11 : 13;
            float fontSize = compact ? 7.2f : 9.5f;
            int textStart = compact ? 15 : 18;
            string text = label + " " + detail;
            using (Brush swatchBrush = new SolidBrush(color))
            using (Font textFont = new Font("Segoe UI", fontSize, FontStyle.Bold))
            {
                // The swatch is centered vertically. Example: height 30 with a 13 px swatch puts
                // it at y + 8.
                int swatchY = y + (height - swatchSize) / 2;
                g.FillRectangle(swatchBrush, x, swatchY, swatchSize, swatchSize);
                TextRenderer.DrawText(g, text, textFont,
                    new Rectangle(x + textStart, y, Math.Max(1, width - textStart), height),
                    Color.FromArgb(210, 232, 241, 246),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        private void DrawStatusText(Graphics g, string text, Font font, Color color, int x, int y, int width, int height)
        {
            // Text is centered both ways and wraps within the box. Overflow ends in an ellipsis,
            // and NoPrefix keeps '&' as a literal character instead of an accelerator marker.
            TextFormatFlags flags = TextFormatFlags.EndEllipsis
                | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.WordBreak;
            TextRenderer.DrawText(
                g,
                text ?? string.Empty,
                font,
                new Rectangle(x, y, width, height),
                color,
                flags);
        }

        private string GetCajaFlowStatusText()
        {
            // Status messages follow a fixed priority: alert, then pending QA part, then printer
            // single flow, then vision, then automatic input, then manual scan.
            if (HasCajaFlowAlert())
                return "ATENCION\r\n" + _cajaFlowAlertText;
            if (IsQaSinglePartFlow() && qaTemp != null)
                return "QA pendiente: " + (string.IsNullOrWhiteSpace(qaTemp.Parametro) ? "sin seriado" : qaTemp.Parametro);
            if (IsPrinterSingleFlowActive())
            {
                // When printed labels are still live, the operator must scan them first. Only then
                // does the flow wait for the next print trigger.
                int live = CountPrinterSingleLiveLabels();
                if (live > 0) return "Escanear etiqueta impresa";
                return HasAutomaticInputConfigured()
                    ? "Esperando senal para imprimir etiqueta"
                    : "Escanear QR para imprimir etiqueta";
            }
            if (IsVisionFlowActiveForStatus()) return "Vision activa: validar pieza";
            if (HasAutomaticInputConfigured()) return "Esperando senal OK";
            return "Esperando escaneo";
        }

        private string GetCajaFlowModeText()
        {
            // The mode label uses the same priority as the status text. Vision or FRONTIER mode
            // wins over printer single flow, which wins over automatic input.
            if (IsVisionFlowActiveForStatus())
                return string.Equals(Program.modo, "FRONTIER", StringComparison.OrdinalIgnoreCase) ? "FRONTIER" : "VISION";
            if (IsPrinterSingleFlowActive())
                return HasAutomaticInputConfigured() ? "PrinterSingle\r\nPLC/COM" : "PrinterSingle\r\nmanual";
            if (HasAutomaticInputConfigured())
                return string.Equals(Program.COM, "SI", StringComparison.OrdinalIgnoreCase) ? "COM" : "PLC";
            return "Manual";
        }

        private bool IsVisionFlowActiveForStatus()
        {
            // Vision counts as active either when `Program.modo` is FRONTIER or when
            // `Program.sistemavision` is "SI", compared case-insensitively.
            return string.Equals(Program.modo, "FRONTIER", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Program.sistemavision, "SI", StringComparison.OrdinalIgnoreCase);
        }

        private RectangleF GetCajaRenderArea(Size canvasSize)
        {
            RectangleF area = new RectangleF(0f, 0f, canvasSize.Width, canvasSize.Height);
            // Canvases narrower than 150 px use the full area with no side strip.
            if (canvasSize.Width < 150) return area;

            // Reserves a left strip of a quarter of the width, clamped to 52..76 px, plus a 6 px
            // gap. Example: width 400 gives 76 + 6, so rendering starts at x = 82 with a width of
            // 318.
            int sideWidth = Math.Min(76, Math.Max(52, canvasSize.Width / 4));
            int gap = sideWidth + 6;
            int renderWidth = canvasSize.Width - gap;
            // If the remaining width would be under 70 px or under a third of the canvas, the full
            // area is used instead.
            if (renderWidth < Math.Max(70, canvasSize.Width / 3)) return area;

            return new RectangleF(gap, 0f, renderWidth, canvasSize.Height);
        }

        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            // Each tick flips the alternate color and uses up one count, so an even count ends on
            // the normal color. Once the count reaches zero, the next tick stops the timer and
            // forces the normal color.
            if (parpadeosRestantes > 0)
            {
                // Cambia entre color normal y alternativo
                mostrarColorAlternativo = !mostrarColorAlternativo;
                parpadeosRestantes--;
                InvalidarCaja();
            }
            else
            {
                timerlayout.Stop();
                mostrarColorAlternativo = false;
                InvalidarCaja();
            }
        }

        #region QR label (esquina)
        private void LimpiarQR()
        {
            StopQrAutoScroll();
            // The old image is disposed before the reference is cleared, so its GDI resources are
            // released instead of waiting for finalization.
            if (qrsinglelabel.Image != null) { qrsinglelabel.Image.Dispose(); qrsinglelabel.Image = null; }
            qrsinglelabel.Visible = false;
        }

        /// <summary>
        /// Builds a rectangle with four quarter-circle corners, each of size radius×2. The caller
        /// owns the returned path and must dispose it.
        /// </summary>
        static GraphicsPath RoundedRect(RectangleF bounds, float radius)
        {

            float diameter = radius * 2;
            var size = new SizeF(diameter, diameter);
            var arc = new RectangleF(bounds.Location, size);
            var path = new GraphicsPath();

            path.AddArc(arc, 180, 90); // top-left
            arc.X = bounds.Right - diameter; path.AddArc(arc, 270, 90); // top-right
            arc.Y = bounds.Bottom - diameter; path.AddArc(arc, 0, 90);  // bottom-right
            arc.X = bounds.Left; path.AddArc(arc, 90, 90);  // bottom-left
            path.CloseFigure();
            return path;
        }




        #endregion
        private async void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Only Enter is handled. In multi-part mode the key is swallowed so single-model
                // input does not start a model.
                if (e.KeyChar == Convert.ToChar(Keys.Return))
                { if (IsMultiPartMode) { e.Handled = true; return; }
                    TryStartModelFromSingleInput(txtModelo.Text);
                }

            }
            catch (Exception ex)
            {
                // Re-enables the text box on failure so the operator can retry.
                txtModelo.Enabled = true;
                MessageBox.Show("Error: "+ ex);
            }
        }

        /// <summary>
        /// Opens the caller's connection if needed and leaves it open, so the caller keeps
        /// ownership of its lifetime.
        /// </summary>
        private void CargarNumpartIny(MySqlConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();

            string query = @"
        SELECT numpartiny
        FROM ModeloPaint
        WHERE numpartens = @modeloEns
        LIMIT 1;
    ";
            using (var cmd = new MySqlCommand(query, conn))
            {
                cmd.Parameters.AddWithValue("@modeloEns", Program.modelo);
                object resultado = cmd.ExecuteScalar();

                // Stores the injection part number for the current assembly model. It is set to
                // null when no row matches or the column is NULL.
                Program.modeloiny = resultado != null && resultado != DBNull.Value
                    ? resultado.ToString()
                    : null;
            }
        }

        #region timers
        private void DetenerActualizador()
        {
            // Any exception from stopping the timer is only logged, so both busy flags below are
            // still reset.
            try
            {
                if (timerPiece != null && timerPiece.Enabled)
                {
                    timerPiece.Stop();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error deteniendo timerPiece: " + ex.Message);
            }

            _cargandoJPH = false;
            _actualizandoLabels = false;
        }

        #endregion
        #region SQL methods
        private async System.Threading.Tasks.Task GuardarRegistrosEnBaseDeDatoAsyncgp12(string modinser)
        {
            try
            {

               

                // Contador de defectos
                var contadorDefectos = new Dictionary<string, int>();
                // Seeds a zero count for every defect name in `defecto`, so each known defect
                // appears in the saved totals even when it did not occur.
                foreach (DataRow row in defecto.Rows)
                {
                    string nombreDefecto = row["NombreDefecto"].ToString();
                    contadorDefectos[nombreDefecto] = 0;
                }

                // Contar los defectos en los registros
                foreach (var registro in registrosDefectos)
                {
                    Console.WriteLine(registro.Defecto);
                    // Any result other than exactly "OK" counts as NG. Defects not listed in
                    // `defecto` raise `Program.ngtotal` but get no per-defect count.
                    if (registro.Defecto != "OK") // Si tiene defectos
                    {
                        if (contadorDefectos.ContainsKey(registro.Defecto))
                            contadorDefectos[registro.Defecto]++;

                        // `Program.ngtotal` and `Program.oktotal` are not reset here, so they keep
                        // accumulating across calls.
                        Program.ngtotal++;
                    }
                    else // Si no tiene defectos
                    {
                        Program.oktotal++;
                    }
                }
                Console.WriteLine(Program.ngtotal);
                Console.WriteLine(Program.oktotal);
                // Generar el mensaje con los totales
                StringBuilder mensajeTotales = new StringBuilder();
                mensajeTotales.AppendLine("Totales de defectos:");
                int piezastotal = Program.ngtotal + Program.oktotal;

                // Obtener fecha y hora actual
                DateTime horaActual = DateTime.Now;
                string horaFormato = horaActual.ToString("HH:mm:ss");
                DateTime fechaHoy = DateTime.Now;
                string fechaFormateada = fechaHoy.ToString("yyyy-MM-dd");

                // Obtener el primer registro
                var registroUnico = registrosDefectos.FirstOrDefault();

                // **Llamar a AltaRegistroDefecto en un hilo separado**
                bool registroExitoso = true;
                if (registroUnico != null)
                {

                    int totalOk = Program.oktotal > 0 ? Program.oktotal : 0;

                    Console.WriteLine("entrando a gp12 insert");
                    
                    // When inspection is "SI" and assembly inspection is "NO", the insert is
                    // skipped. `registroExitoso` then stays true and the success text is still
                    // shown.
                    if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                    {
                       
                    }
                    else
                    {
                        // Ejecutar AltaRegistroDefecto en un hilo aparte sin afectar el resultado
                        registroExitoso = await Task.Run(() => ConsultaReporte.AltaRegistroDefecto(modinser, fechaFormateada, horaFormato, contadorDefectos, Program.nomina, Program.nominaCalidad));
                    }
                    if (registroExitoso)
                    {
                        mensajeTotales.AppendLine(
                        $"Datos de producción registrados para {registroUnico.NumSerie}.\n TOTAL DE OK:  {Program.oktotal}  TOTAL DE NG: {Program.ngtotal}");
                        registroExitoso = false; // Reiniciar la variable para el siguiente uso
                    }
                    else
                    {
                        mensajeTotales.AppendLine("Error al registrar datos de producción.");
                    }
                }


                

               
                // Mostrar mensaje temporal, sin bloquear la ejecución de otras funciones
                MostrarMensajeTemporal(mensajeTotales.ToString()+ "Conteo de Defectos", 2);
            }
            catch (MySqlException mysqlEx)
            {
                MessageBox.Show($"Hubo un problema al conectar con la base de datos para guardar. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: {mysqlEx.Message}",
                                "Error de Conexión",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocurrió un error inesperado:\n{ex.Message}",
                                "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }





        #endregion

        #region QR lateral

        private void LimpiarYOcultarPanelQR()
        {
            StopQrAutoScroll();
            panelQR.Visible = false;
        }

        private void MostrarQRCodigosDeModelos()
        {
            // Loads the model list through `ConsultaModelo` and passes it to the overload that
            // builds the QR codes.
            List<Modelo> modelos = ConsultaModelo.ObtenerModelosDesdeSQLite();
            MostrarQRCodigosDeModelos(modelos);
        }
        #endregion
        /// <summary>
        /// Finds the divisor pair of `snp` closest to square, with rows ≤ columns. Example: 12
        /// tries i = 1, 2, 3 and ends at 3 rows × 4 columns; a prime such as 7 stays 1 × 7.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            filas = 1;
            columnas = snp;

            // Divisors are checked only up to √snp, so `fil >= col` always holds and the last
            // divisor found wins. For 0 the loop never runs, which leaves 1 row and 0 columns.
            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
                if (snp % i == 0)
                {
                    int col = i;
                    int fil = snp / i;

                    if (fil >= col)
                    {
                        filas = col;
                        columnas = fil;
                    }
                }
            }
        }

    }
}
