/*
 * Draws the operator screen's box grid into a bitmap, one cell per part position, colored by that
 * cell's state, with an optional next-box signal bar under each cell. It also builds a side status
 * panel and a color legend panel below the box panel. GetCajaRenderArea leaves a left column of
 * the canvas free, and GetCajaStatusArea and DrawCajaFlowStatusPanel fill it with texts chosen
 * from Program settings and from the alert stored by SetCajaFlowAlert. Alert, blink and layout
 * changes call InvalidarCaja so the box is drawn again. The file also handles model input, looks
 * up a model in MySQL, sizes the grid for a part count and saves per-defect totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using System.Linq;
using System.Media;
using System.Timers;
using BelreVex.Classes_Modelo_labels;
using System.Drawing.Drawing2D;
using Label = System.Windows.Forms.Label;
using System.Text;
using System.Xml.Linq;
using System.Threading.Tasks;
using ZXing;

namespace BelreVex
{
    public partial class MenuOperador : BaseScaledForm
    {
        /// <summary>
        /// Paints every cell of the Filas by Columnas grid inside the render area. Each cell is
        /// painted in layers: shadow, colored rounded body, translucent top bar, centered 1-based
        /// number, and then the next-box signal bar. For example, a 300x200 area with 3 rows and 4
        /// columns gives 75 by about 66.7 pixel cells. That is not compact, so the font is about
        /// 22.2 and the inset is 14.
        /// </summary>
        private void DibujarCajaEnBitmap(Bitmap bmp)
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Clearing to the panel's own back color makes the margins and the status column
                // blend with panelCaja.
                g.Clear(panelCaja.BackColor);

                int filas = Filas;
                int columnas = Columnas;
                RectangleF cajaRenderArea = GetCajaRenderArea(bmp.Size);
                // The signal bars are drawn only in Fina integration with a positive Program.snp.
                // In that case each cell gives 18 percent of its height to the bar.
                bool showNextBoxSignals = IsFinaIntegrationActive() && Program.snp > 0;

                float cellWidth = cajaRenderArea.Width / columnas;
                float cellHeight = cajaRenderArea.Height / filas;
                // Cells narrower or shorter than 30 pixels switch to a compact style: smaller
                // gaps, no shadow, thinner border, smaller radius and a relatively larger font.
                bool compactBops = cellWidth < 30 || cellHeight < 30;

                float fontSize = Math.Min(cellWidth, cellHeight) / (compactBops ? 2.2f : 3f);
                // Very small cells would give a font size below 1. Clamping to 1 keeps the Font
                // constructor valid, and the text step further down skips such sizes anyway.
                if (fontSize < 1f) fontSize = 1f;
                float gap = compactBops ? 1f : 4f;
                float shadowOffset = compactBops ? 0f : 6f;
                float border = compactBops ? 1f : 2f;
                float radius = compactBops ? 4f : 16f;

                using (Font font = new Font("Segoe UI", fontSize, FontStyle.Bold))
                using (Brush shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                using (Brush topBar = new SolidBrush(Color.FromArgb(40, Color.White)))
                using (Brush darkText = new SolidBrush(Color.FromArgb(40, 40, 40)))
                using (Brush whiteText = new SolidBrush(Color.White))
                using (Pen borderPen = new Pen(Color.FromArgb(44, 62, 80), border))
                using (Brush emptyBrush = new SolidBrush(Color.FromArgb(189, 195, 199)))
                using (Brush alertYellow = new SolidBrush(Color.FromArgb(230, 185, 70)))
                using (Brush greenBrush = new SolidBrush(Color.FromArgb(39, 174, 96)))
                using (Brush alertYellowAlt = new SolidBrush(Color.FromArgb(242, 203, 122)))
                using (Brush printedBlueBrush = new SolidBrush(Color.FromArgb(91, 141, 166)))
                {
                    // --- DIBUJO DE FONDO DE CAJAS ---
                    for (int fila = 0; fila < filas; fila++)
                    {
                        for (int col = 0; col < columnas; col++)
                        {
                            float x = cajaRenderArea.X + col * cellWidth;
                            float y = cajaRenderArea.Y + fila * cellHeight;
                            // Cells are numbered row by row. In a 4-column grid, row 1 column 2 is
                            // index 6 and shows the number 7.
                            int currentIndex = fila * columnas + col;
                            float singleSignalHeight = showNextBoxSignals ? cellHeight * 0.82f : cellHeight;

                            if (!compactBops)
                            {
                                g.FillRectangle(shadow, x + shadowOffset, y + shadowOffset, cellWidth - 10, Math.Max(1, singleSignalHeight - 8));
                            }

                            // A missing state list, or an index beyond its end, counts as state 0
                            // and is drawn as an empty cell.
                            int estado = (estadoCeldas != null && currentIndex < estadoCeldas.Count) ? estadoCeldas[currentIndex] : 0;
                            Brush ColorAsignado;
                            switch (estado)
                            {
                                case 1:
                                    // State 1 is yellow. Only the blinking cell swaps to the
                                    // lighter yellow, and only while Timerlayout_Tick has
                                    // mostrarColorAlternativo on. States 2 and 3 are green and
                                    // blue, and any other value is grey.
                                    ColorAsignado = currentIndex == celdaParpadeante && mostrarColorAlternativo ? alertYellowAlt : alertYellow;
                                    break;
                                case 2:
                                    ColorAsignado = greenBrush;
                                    break;
                                case 3:
                                    ColorAsignado = printedBlueBrush;
                                    break;
                                default:
                                    ColorAsignado = emptyBrush;
                                    break;
                            }

                            // --- ANIMACIÓN ---
                            float scale = (currentIndex == celdaAnimada) ? animScale : 1f;
                            // With the normal gap of 4 the inset is 14 pixels, and with the
                            // compact gap of 1 it is 4. It is taken once from the width and once
                            // from the body height.
                            float inset = gap * 2f + (compactBops ? 2f : 6f);
                            // A scale below 1 shrinks the animated cell around its center. For
                            // example, with scale 0.8 and width 75, the rectangle moves right by
                            // 7.5 and its width becomes (75-14)*0.8 = 48.8.
                            RectangleF rect = new RectangleF(x + gap + cellWidth * (1 - scale) / 2, y + gap + singleSignalHeight * (1 - scale) / 2, (cellWidth - inset) * scale, Math.Max(1, (singleSignalHeight - inset) * scale));

                            // Below 15 pixels the body is a plain rectangle instead of a rounded
                            // path. The corner arcs would not fit in such a cell.
                            if (cellWidth < 15 || singleSignalHeight < 15)
                            {
                                g.FillRectangle(ColorAsignado, rect);
                                g.DrawRectangle(borderPen, rect.X, rect.Y, rect.Width, rect.Height);
                            }
                            else
                            {
                                using (GraphicsPath path = RoundedRect(rect, radius))
                                {
                                    g.FillPath(ColorAsignado, path);
                                    g.DrawPath(borderPen, path);
                                }
                            }

                            // --- TOP BAR ---
                            if (!compactBops && singleSignalHeight > 20f)
                            {
                                // The top bar covers the upper half of the unscaled body, so it
                                // does not follow the animation scale.
                                RectangleF topBarRect = new RectangleF(x + gap, y + gap, cellWidth - inset, (singleSignalHeight - inset) / 2);
                                using (GraphicsPath topBarPath = RoundedRect(topBarRect, radius))
                                {
                                    g.FillPath(topBar, topBarPath);
                                }
                            }

                            // --- TEXTO ---
                            if (fontSize > 3f && cellWidth > 12f && singleSignalHeight > 12f)
                            {
                                int digito = currentIndex + 1;
                                // White text goes on the yellow and green states, and dark text on
                                // the grey and blue ones.
                                Brush textColor = (estado == 1|| estado == 2) ? whiteText : darkText;
                                string text = digito.ToString();
                                SizeF sizeTxt = g.MeasureString(text, font);
                                g.DrawString(text, font, textColor, x + (cellWidth - sizeTxt.Width) / 2, y + (singleSignalHeight - sizeTxt.Height) / 2);
                            }

                            // Only the first Program.snp cells carry a signal bar, even when the
                            // grid has more cells.
                            if (showNextBoxSignals && currentIndex < Program.snp)
                            {
                                float signalGap = compactBops ? 1f : 4f;
                                RectangleF nextBoxSignalRect = new RectangleF(
                                    x + signalGap,
                                    y + singleSignalHeight + 1f,
                                    Math.Max(1f, cellWidth - (signalGap * 2f) - (compactBops ? 1f : 6f)),
                                    Math.Max(2f, cellHeight - singleSignalHeight - signalGap - 2f));

                                // The operator-confirmed count is checked first, so a cell below
                                // both counts shows yellow. A cell below only _finaNextBoxSignals
                                // shows blue, and the rest stay grey.
                                Brush signalColor = currentIndex < _finaNextBoxOperatorConfirmed ? alertYellow
                                    : currentIndex < _finaNextBoxSignals ? printedBlueBrush
                                    : emptyBrush;

                                if (nextBoxSignalRect.Width < 15f || nextBoxSignalRect.Height < 9f)
                                {
                                    g.FillRectangle(signalColor, nextBoxSignalRect);
                                    g.DrawRectangle(borderPen, nextBoxSignalRect.X, nextBoxSignalRect.Y, nextBoxSignalRect.Width, nextBoxSignalRect.Height);
                                }
                                else
                                {
                                    float signalRadius = Math.Min(6f, radius);
                                    using (GraphicsPath nextBoxSignalPath = RoundedRect(nextBoxSignalRect, signalRadius))
                                    {
                                        g.FillPath(signalColor, nextBoxSignalPath);
                                        g.DrawPath(borderPen, nextBoxSignalPath);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the strip left of the box grid that holds the status panel, or Empty when there
        /// is no room. That happens when the grid starts within 20 pixels of the left edge, or when
        /// the strip would be under 120 pixels tall.
        /// </summary>
        private RectangleF GetCajaStatusArea(RectangleF cajaRenderArea, Size canvasSize)
        {
            if (cajaRenderArea.X <= 20)
                return RectangleF.Empty;

            float width = Math.Max(1, cajaRenderArea.X - 6f);
            float bottom = canvasSize.Height - 8;
            // A visible footer button moves the bottom up to 4 pixels above the button, so the
            // panel does not overlap it.
            if (_btnFooterMenu != null && !_btnFooterMenu.IsDisposed && _btnFooterMenu.Visible)
                bottom = Math.Min(bottom, _btnFooterMenu.Top - 4);
            float height = Math.Max(1, bottom - 4f);
            if (height < 120f)
                return RectangleF.Empty;

            return new RectangleF(2f, 4f, width, height);
        }

        /// <summary>
        /// Draws the status panel as a vertical stack: count in box, next part, flow text, and mode
        /// text at the bottom. Areas smaller than 46 by 100 are skipped.
        /// </summary>
        private void DrawCajaFlowStatusPanel(Graphics g, RectangleF area)
        {
            if (area.IsEmpty || area.Width < 46f || area.Height < 100f)
                return;

            int totalCajaPartes = Math.Max(0, Filas * Columnas);
            int confirmadasCaja = estadoCeldas == null
                ? 0
                : estadoCeldas.Count(x => x == 2);
            // Without a current cell, the next part is one past the confirmed count, capped at the
            // total. With 3 of 12 confirmed it shows 4, and with all 12 it stays at 12.
            int siguienteParte = celdaActual > 0
                ? celdaActual
                : Math.Min(totalCajaPartes, confirmadasCaja + 1);
            string flowStatusText = GetCajaFlowStatusText();
            string flowModeText = GetCajaFlowModeText();
            bool hasAlert = HasCajaFlowAlert();

            // While an alert is set, the border is thicker, and it turns orange only on blink-on
            // phases.
            using (Brush bg = new SolidBrush(Color.FromArgb(230, 10, 27, 38)))
            using (Pen border = new Pen(hasAlert && _cajaFlowAlertBlinkOn
                                        ? Color.FromArgb(245, 194, 95, 56)
                                        : Color.FromArgb(220, 124, 199, 227), hasAlert ? 3f : 2f))
            using (Font labelFont = new Font("Segoe UI", 6.5f, FontStyle.Bold))
            using (Font valueFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font flowFont = new Font("Segoe UI", 5.6f, FontStyle.Bold))
            using (Font modeFont = new Font("Segoe UI", 5.8f, FontStyle.Bold))
            {
                g.FillRectangle(bg, area);
                g.DrawRectangle(border, area.X, area.Y, area.Width - 1f, area.Height - 1f);

                int x = (int)area.X + 5;
                int y = (int)area.Y + 4;
                int w = (int)area.Width - 10;

                DrawStatusText(g, "EN CAJA", labelFont, Color.FromArgb(170, 218, 235, 244), x, y, w, 12);
                y += 12;
                DrawStatusText(g, confirmadasCaja + "/" + totalCajaPartes, valueFont, Color.White, x, y, w, 18);
                y += 20;
                DrawStatusText(g, "SIG.", labelFont, Color.FromArgb(170, 218, 235, 244), x, y, w, 12);
                y += 12;
                DrawStatusText(g, siguienteParte > 0 ? siguienteParte.ToString() : "-", valueFont, Color.FromArgb(255, 241, 196, 15), x, y, w, 18);
                y += 20;
                DrawStatusText(g, "FLUJO", labelFont, Color.FromArgb(170, 218, 235, 244), x, y, w, 12);
                y += 12;
                int modeHeight = 34;
                int textBottom = (int)area.Bottom - 5;
                // The flow text gets what remains above the 34-pixel mode block, clamped to
                // between 40 and 96 pixels, so long alerts wrap instead of pushing the mode off
                // the panel.
                int flowHeight = Math.Min(96, Math.Max(40, textBottom - y - modeHeight - 3));
                Color flowColor = hasAlert && _cajaFlowAlertBlinkOn
                    ? Color.FromArgb(255, 245, 200, 90)
                    : Color.White;
                DrawStatusText(g, flowStatusText, flowFont, flowColor, x, y, w, flowHeight);
                y += flowHeight + 2;
                int modeBottom = (int)area.Bottom - 4;
                DrawStatusText(g, flowModeText, modeFont, Color.FromArgb(190, 218, 235, 244), x, y, w, Math.Max(24, Math.Min(modeHeight, modeBottom - y)));
            }
        }

        /// <summary>
        /// An alert counts as set only when its text has visible characters.
        /// </summary>
        private bool HasCajaFlowAlert()
        {
            return !string.IsNullOrWhiteSpace(_cajaFlowAlertText);
        }

        /// <summary>
        /// Stores the alert in compacted form and starts with the blink on, so it is visible on the
        /// next redraw.
        /// </summary>
        private void SetCajaFlowAlert(string text)
        {
            _cajaFlowAlertText = CompactCajaFlowText(text);
            _cajaFlowAlertBlinkOn = true;
            InvalidarCaja();
        }

        private void ClearCajaFlowAlert()
        {
            // Returns early when there is no alert, which avoids a redraw when nothing changes.
            if (string.IsNullOrWhiteSpace(_cajaFlowAlertText))
                return;

            _cajaFlowAlertText = null;
            _cajaFlowAlertBlinkOn = false;
            InvalidarCaja();
        }

        /// <summary>
        /// Shortens the known tokens and caps the text at 90 characters. A 100-character message
        /// becomes its first 87 characters plus "...".
        /// </summary>
        private string CompactCajaFlowText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            string value = text.Trim().Replace("QAPROCESSOK", "QAOK").Replace("QAPROCESSNG", "QANG").Replace("scanner", "scan").Replace("Scanner", "scan");
            return value.Length > 90 ? value.Substring(0, 87) + "..." : value;
        }

        /// <summary>
        /// Creates the legend panel lazily, hidden and outside tab order, and creates it again if
        /// the previous one was disposed. Its Paint handler is hooked once per instance.
        /// </summary>
        private void EnsureCajaColorLegendPanel()
        {
            if (_cajaColorLegendPanel != null && !_cajaColorLegendPanel.IsDisposed)
                return;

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

        /// <summary>
        /// Shows the legend only in PrinterSingle or Fina flows while panelCaja is visible. It then
        /// places the legend under panelCaja, to the right of a visible footer button, and keeps it
        /// inside the client area.
        /// </summary>
        private void UpdateCajaColorLegendPanel()
        {
            EnsureCajaColorLegendPanel();
            if (_cajaColorLegendPanel == null || _cajaColorLegendPanel.IsDisposed)
                return;

            bool shouldShow = (IsPrinterSingleFlowActive() || IsFinaIntegrationActive()) && panelCaja != null
                && !panelCaja.IsDisposed
                && panelCaja.Visible;
            _cajaColorLegendPanel.Visible = shouldShow;
            if (!shouldShow)
                return;

            int left = _btnFooterMenu != null && !_btnFooterMenu.IsDisposed && _btnFooterMenu.Visible
                ? _btnFooterMenu.Right + 8
                : panelCaja.Left;
            // The legend starts at least 82 pixels into panelCaja, even when no footer button
            // pushes it further right.
            int locationLeft = Math.Max(left, panelCaja.Left + 82);
            int locationTop = panelCaja.Bottom + 4;
            int maxRight = Math.Min(panelCaja.Right, ClientSize.Width - 8);
            bool compact = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);
            bool finaLayout = IsFinaIntegrationActive();
            int minWidth = finaLayout ? (compact ? 240 : 360) : (compact ? 170 : 260);
            int width = Math.Max(minWidth, maxRight - locationLeft);
            int height = finaLayout ? (compact ? 34 : 38) : (compact ? 38 : 30);
            // When the minimum width would run past the right edge, the width is cut back to fit.
            // It never drops below 170 in compact mode or 240 otherwise.
            if (locationLeft + width > ClientSize.Width - 8)
                width = Math.Max(compact ? 170 : 240, ClientSize.Width - 8 - locationLeft);

            if ((!compact || finaLayout) && panelCaja != null && !panelCaja.IsDisposed)
            {
                // Outside compact mode, or in Fina layout, panelCaja is shortened so the legend
                // fits below it. The height stays at least 80. For example, with a client height
                // of 700 and a legend height of 38, a panelCaja at Top 100 is cut to a Height of
                // 552.
                int maxPanelBottom = ClientSize.Height - height - 10;
                if (panelCaja.Bottom > maxPanelBottom)
                {
                    panelCaja.Height = Math.Max(80, maxPanelBottom - panelCaja.Top);
                    InvalidarCaja();
                }
                locationTop = panelCaja.Bottom + 4;
            }

            if (locationTop + height > ClientSize.Height - 4)
                locationTop = Math.Max(4, ClientSize.Height - height - 4);

            _cajaColorLegendPanel.SetBounds(locationLeft, locationTop, width, height);
            // The legend is raised, then the footer button is raised above it, so the button stays
            // on top where they overlap.
            _cajaColorLegendPanel.BringToFront();
            if (_btnFooterMenu != null && !_btnFooterMenu.IsDisposed)
                _btnFooterMenu.BringToFront();
            _cajaColorLegendPanel.Invalidate();
        }

        /// <summary>
        /// Paints a border and the legend entries. In Fina integration there is a header line and
        /// four swatches whose colors match the cell and signal brushes of the grid drawing.
        /// Otherwise there are three equal-width swatches.
        /// </summary>
        private void CajaColorLegendPanel_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Panel panel))
                return;

            e.Graphics.Clear(panel.BackColor);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen border = new Pen(Color.FromArgb(150, 124, 199, 227), 1f))
            {
                e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1);
            }

            bool compact = string.Equals(Program.windowsize, "SI", StringComparison.OrdinalIgnoreCase);
            if (IsFinaIntegrationActive())
            {
                int textHeight = compact ? 11 : 13;
                using (Font textFont = new Font("Segoe UI", compact ? 6.5f : 7.5f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(
                        e.Graphics,
                        "ARRIBA: CAJA ACTUAL   |   ABAJO: SIGUIENTE CAJA",
                        textFont,
                        new Rectangle(4, 1, Math.Max(1, panel.Width - 8), textHeight),
                        Color.FromArgb(190, 218, 235, 244),
                        TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                }

                int itemY = textHeight;
                int itemHeight = Math.Max(16, panel.Height - itemY - 2);
                int innerWidth = Math.Max(4, panel.Width - 10);
                // The four Fina items take 16, 29 and 34 percent of the inner width, and the last
                // takes the remainder so rounding loses no pixels. An inner width of 350 gives 56,
                // 101, 119 and 74.
                int emptyWidth = (int)(innerWidth * 0.16f);
                int printedWidth = (int)(innerWidth * 0.29f);
                int operatorWidth = (int)(innerWidth * 0.34f);
                int okWidth = innerWidth - emptyWidth - printedWidth - operatorWidth;
                int x = 5;

                DrawLegendItem(e.Graphics, x, itemY, emptyWidth, itemHeight, Color.FromArgb(189, 195, 199), "Vacío", "", compact);
                x += emptyWidth;
                DrawLegendItem(e.Graphics, x, itemY, printedWidth, itemHeight, Color.FromArgb(91, 141, 166), "Etiqueta", "impresa", compact);
                x += printedWidth;
                DrawLegendItem(e.Graphics, x, itemY, operatorWidth, itemHeight, Color.FromArgb(230, 185, 70), "Operador", "confirmó", compact);
                x += operatorWidth;
                DrawLegendItem(e.Graphics, x, itemY, okWidth, itemHeight, Color.FromArgb(39, 174, 96), "Pieza", "OK", compact);
                return;
            }

            // Each of the three items gets a third of the width, but never less than 52 compact or
            // 80 normal pixels. On narrow panels the last item can therefore be clipped.
            int itemWidth = Math.Max(compact ? 52 : 80, (panel.Width - 8) / 3);
            int y = 0;
            DrawLegendItem(e.Graphics, 5, y, itemWidth, panel.Height, Color.FromArgb(91, 141, 166), "Impresa", "etiqueta", compact);
            DrawLegendItem(e.Graphics, 5 + itemWidth, y, itemWidth, panel.Height, Color.FromArgb(230, 185, 70), "Escaneada", "pendiente", compact);
            DrawLegendItem(e.Graphics, 5 + itemWidth * 2, y, itemWidth, panel.Height, Color.FromArgb(39, 174, 96), "Liberada", "OK", compact);
        }

        /// <summary>
        /// Draws a square swatch, vertically centered, and then the label text to its right, cut
        /// with an ellipsis if it does not fit.
        /// </summary>
        private void DrawLegendItem(Graphics g, int x, int y, int width, int height, Color color, string label, string detail, bool compact = true)
        {
            int swatchSize = compact ? 11 : 13;
            float fontSize = compact ? 7.2f : 9.5f;
            int textOffset = compact ? 15 : 18;
            // Trimming drops the trailing space when the detail is empty, as for the empty-cell
            // entry.
            string text = (label + " " + detail).Trim();
            using (Brush brush = new SolidBrush(color))
            using (Font font = new Font("Segoe UI", fontSize, FontStyle.Bold))
            {
                int swatchY = y + (height - swatchSize) / 2;
                g.FillRectangle(brush, x, swatchY, swatchSize, swatchSize);
                TextRenderer.DrawText(g, text, font, new Rectangle(x + textOffset, y, Math.Max(1, width - textOffset), height), Color.FromArgb(210, 232, 241, 246), TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Draws wrapped, centered text inside a fixed box. Null text is drawn as empty, and
        /// NoPrefix keeps an ampersand from being shown as an underline marker.
        /// </summary>
        private void DrawStatusText(Graphics g, string text, Font font, Color color, int x, int y, int width, int height)
        {
            TextFormatFlags flags = TextFormatFlags.WordBreak
                | TextFormatFlags.EndEllipsis
                | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(
                g,
                text ?? "",
                font,
                new Rectangle(x, y, width, height),
                color,
                flags);
        }

        /// <summary>
        /// Picks the status line in a fixed priority: the alert first, then a pending QA part, then
        /// the PrinterSingle state, then vision, then automatic input, and last the plain wait for
        /// a scan.
        /// </summary>
        private string GetCajaFlowStatusText()
        {
            if (HasCajaFlowAlert())
                return "ATENCION\r\n" + _cajaFlowAlertText;

            if (IsQaSinglePartFlow() && qaTemp != null)
                return "QA pendiente: " + (string.IsNullOrWhiteSpace(qaTemp.Parametro) ? "sin seriado" : qaTemp.Parametro);

            if (IsPrinterSingleFlowActive())
            {
                // In PrinterSingle, any live printed label still to be scanned takes precedence
                // over waiting for the next print trigger.
                int pending = CountPrinterSingleLiveLabels();
                if (pending > 0)
                    return "Escanear etiqueta impresa";

                return HasAutomaticInputConfigured()
                    ? "Esperando senal para imprimir etiqueta"
                    : "Escanear QR para imprimir etiqueta";
            }

            if (IsVisionFlowActiveForStatus())
                return "Vision activa: validar pieza";

            if (HasAutomaticInputConfigured())
                return "Esperando senal OK";

            return "Esperando escaneo";
        }

        /// <summary>
        /// Returns the mode label. Vision or FRONTIER mode wins over PrinterSingle, and
        /// PrinterSingle wins over plain automatic input. Automatic input shows COM when
        /// Program.COM is "SI" and PLC otherwise.
        /// </summary>
        private string GetCajaFlowModeText()
        {
            if (IsVisionFlowActiveForStatus())
                return string.Equals(Program.modo, "FRONTIER", StringComparison.OrdinalIgnoreCase)
                    ? "FRONTIER"
                    : "VISION";

            if (IsPrinterSingleFlowActive())
                return HasAutomaticInputConfigured() ? "PrinterSingle\r\nPLC/COM" : "PrinterSingle\r\nmanual";

            if (HasAutomaticInputConfigured())
                return string.Equals(Program.COM, "SI", StringComparison.OrdinalIgnoreCase) ? "COM" : "PLC";

            return "Manual";
        }

        /// <summary>
        /// Vision counts as active in FRONTIER mode or when Program.sistemavision is "SI", compared
        /// without regard to case.
        /// </summary>
        private bool IsVisionFlowActiveForStatus()
        {
            return string.Equals(Program.modo, "FRONTIER", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Program.sistemavision, "SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reserves a left column of 52 to 76 pixels plus a 6-pixel gap for the status panel. For
        /// example, a width of 400 gives a column of 76, and the grid starts at 82 with a width of
        /// 318. Canvases under 150 wide, or grids narrower than 70 or a third of the canvas, get
        /// the full area.
        /// </summary>
        private RectangleF GetCajaRenderArea(Size canvasSize)
        {
            RectangleF full = new RectangleF(0f, 0f, canvasSize.Width, canvasSize.Height);
            if (canvasSize.Width < 150)
                return full;

            int statusWidth = Math.Min(76, Math.Max(52, canvasSize.Width / 4));
            int gap = statusWidth + 6;
            int boxWidth = canvasSize.Width - gap;
            if (boxWidth < Math.Max(70, canvasSize.Width / 3))
                return full;

            return new RectangleF(gap, 0f, boxWidth, canvasSize.Height);
        }

        /// <summary>
        /// Each tick flips the alternate yellow of the blinking cell and uses up one remaining
        /// blink. When none are left, the timer stops and the normal color is restored, so the cell
        /// never stays in the alternate color.
        /// </summary>
        private void Timerlayout_Tick(object sender, EventArgs e)
        {
            if (parpadeosRestantes > 0)
            {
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

        /// <summary>
        /// Disposes the QR image before clearing it, which releases the bitmap's GDI resources
        /// right away instead of waiting for finalization.
        /// </summary>
        private void LimpiarQR()
        {
            StopQrAutoScroll();
            if (qrsinglelabel.Image != null)
            {
                qrsinglelabel.Image.Dispose();
                qrsinglelabel.Image = null;
            }
            qrsinglelabel.Visible = false;
        }

        /// <summary>
        /// Builds a closed path from four quarter arcs of the given radius, one per corner. The
        /// caller owns the returned path and must dispose it, as every caller here does with using.
        /// </summary>
        private static GraphicsPath RoundedRect(RectangleF bounds, float radius)
        {
            float diameter = radius * 2;
            SizeF size = new SizeF(diameter, diameter);
            RectangleF arc = new RectangleF(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            // Esquina superior izquierda
            path.AddArc(arc, 180, 90);
            // Esquina superior derecha
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            // Esquina inferior derecha
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            // Esquina inferior izquierda
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }
        private async void txtModelo_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                    // Only Enter starts a model. In multi-part mode the key is swallowed and the
                    // single input is ignored.
                    if (e.KeyChar == Convert.ToChar(Keys.Return))
                {
                    if (IsMultiPartMode)
                    {
                        e.Handled = true;
                        return;
                    }

                    TryStartModelFromSingleInput(txtModelo.Text);
                }
            }
            catch (Exception ex)
            {
                // After an error the text box is enabled again, so the operator can retry.
                txtModelo.Enabled = true;
                MessageBox.Show("Error: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Finds the injection part number for the current assembly model and stores it in
        /// Program.modeloiny. It opens the connection when needed and leaves it open for the
        /// caller.
        /// </summary>
        private void CargarNumpartIny(MySqlConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();

            using (var cmd = new MySqlCommand(@"
        SELECT numpartiny
        FROM ModeloPaint
        WHERE numpartens = @modeloEns
        LIMIT 1;
    ", conn))
            {
                cmd.Parameters.AddWithValue("@modeloEns", Program.modelo);
                var result = cmd.ExecuteScalar();
                // When there is no matching row, or the column is NULL, Program.modeloiny is set
                // to null rather than keeping the previous model's value.
                Program.modeloiny = (result != null && result != DBNull.Value) ? result.ToString() : null;
            }
        }
        /// <summary>
        /// Stops the piece timer when it is running. The loading and label-update flags are cleared
        /// even if stopping the timer throws.
        /// </summary>
        private void DetenerActualizador()
        {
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

       
        private void LimpiarYOcultarPanelQR()
        {
            StopQrAutoScroll();
            panelQR.Visible = false; // Oculta el panel
        }

        /// <summary>
        /// Chooses the most square grid with at least as many columns as rows for the given part
        /// count. Each divisor up to the square root replaces the previous choice, so the last one
        /// wins. For 12 the choices are 1x12, 2x6 and then 3x4. A prime such as 7 stays at 1x7, and
        /// 0 gives 1 row with 0 columns.
        /// </summary>
        private void CalcularFilasColumnas(int snp, out int filas, out int columnas)
        {
            // Caso base: una sola fila
            filas = 1;
            columnas = snp;

            // Buscar divisores para hacer cuadrícula más cuadrada
            for (int i = 1; i <= Math.Sqrt(snp); i++)
            {
                if (snp % i == 0)
                {
                    int f = i;
                    int c = snp / i;

                    // Preferir columnas >= filas
                    if (c >= f)
                    {
                        filas = f;
                        columnas = c;
                    }
                }
            }
        }
        
        /// <summary>
        /// Counts defects per name for the collected records, adds them to the running Program OK
        /// and NG totals, sends the counts to the server, and shows a short summary message.
        /// </summary>
        private async Task GuardarRegistrosEnBaseDeDatoAsyncgp12(string modinser)
        {
            try
            {
                // Diccionario con contador de defectos
                Dictionary<string, int> contadorDefectos = new Dictionary<string, int>();
                foreach (DataRow row in defecto.Rows)
                {
                    string nombreDefecto = row["NombreDefecto"].ToString();
                    // Every known defect starts at zero so it appears in the report even with no
                    // hits. Duplicate names in the table collapse into one entry.
                    contadorDefectos[nombreDefecto] = 0;
                }

                // Actualizar totales y contar defectos
                foreach (RegistroDefecto registro in registrosDefectos)
                {
                    Console.WriteLine(registro.Defecto);
                    // Any value other than "OK" counts as NG. A defect name that is not in the
                    // table still raises ngtotal but gets no entry in the per-defect count.
                    if (registro.Defecto != "OK")
                    {
                        if (contadorDefectos.ContainsKey(registro.Defecto))
                        {
                            contadorDefectos[registro.Defecto]++;
                        }
                        Program.ngtotal++;
                    }
                    else
                    {
                        // The totals are incremented, not reset, so they build up across calls.
                        Program.oktotal++;
                    }
                }
                Console.WriteLine(Program.ngtotal);
                Console.WriteLine(Program.oktotal);
                // Mostrar totales en mensaje
                StringBuilder mensajeTotales = new StringBuilder();
                mensajeTotales.AppendLine("Totales de defectos:");
                int piezastotal = Program.ngtotal + Program.oktotal;

                DateTime horaActual = DateTime.Now;
                string horaFormato = horaActual.ToString("HH:mm:ss");  // Formato 24 horas

                // fecha
                DateTime fechaHoy = DateTime.Now;
                string fechaFormateada = fechaHoy.ToString("yyyy-MM-dd");

                RegistroDefecto registroUnico = registrosDefectos.FirstOrDefault();
                bool registroExitoso = true;
                
                if (registroUnico != null)
                {

                    int totalOk = Program.oktotal > 0 ? Program.oktotal : 0;
                    //Guardar el resultado
                    Console.WriteLine("entrando a gp12 insert");
                    if (Program.inspeccion == "SI" && Program.ensam_inspeccion == "NO")
                    {

                    }
                    else
                    {
                        // Ejecutar consulta al servidor en hilo aparte
                        registroExitoso = await Task.Run(() =>
                        ConsultaReporte.AltaRegistroDefecto(modinser, fechaFormateada, horaFormato, contadorDefectos, Program.nomina, Program.nominaCalidad));

                    }

                    if (registroExitoso)
                    {
                        mensajeTotales.AppendLine($"Datos de producción registrados para {registroUnico.NumSerie}.\n TOTAL DE OK:  {Program.oktotal}  TOTAL DE NG: {Program.ngtotal}");
                        registroExitoso = false;
                    }
                    else
                    {
                        mensajeTotales.AppendLine($"Error al registrar datos de producción.");
                    }
                }
                
                // The summary is shown through MostrarMensajeTemporal with 2 as its duration
                // argument.
                MostrarMensajeTemporal(mensajeTotales.ToString()+ "Conteo de Defectos", 2);
            }
            catch (MySqlException ex)
            {
                // Captura específica para fallos de red, timeout o servidor caído
                MessageBox.Show("Hubo un problema al conectar con la base de datos para guardar. Por favor, verifique que el servidor esté disponible y las credenciales sean correctas.\n\nDetalles técnicos: " + ex.Message, "Error de Conexión", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // Captura de seguridad para cualquier otro error inesperado
                MessageBox.Show("Ocurrió un error inesperado:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Shows the QR codes for the model list read from SQLite by passing that list to the
        /// overload that takes it.
        /// </summary>
        private void MostrarQRCodigosDeModelos()
        {
            MostrarQRCodigosDeModelos(ConsultaModelo.ObtenerModelosDesdeSQLite());
        }

    }

}
