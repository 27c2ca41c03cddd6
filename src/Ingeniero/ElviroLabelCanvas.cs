/*
 * Draws a fixed label layout in a 1200x800 logical space and lets the user drag its data fields
 * around. OnPaint scales that space uniformly and centres it in the control, while RenderTo
 * stretches it to any given rectangle. Both paths call DrawLabel, which rebuilds the hitBoxes
 * dictionary on every draw. DrawMovable shifts each field by its entry in offsets, so dragged
 * positions appear in the preview and in RenderTo output alike. The mouse handlers convert client
 * points with ToLogicalPoint, which must stay the exact inverse of the OnPaint transform. They
 * pick a hit box, add drag deltas into offsets and invalidate to repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Estructura ELVIRO completa y escalable.
    /// Coordenadas lógicas: 1200x800 para que impresión y previsualización usen la misma proporción.
    /// </summary>
    internal sealed class ElviroLabelCanvas : Control
    {
        /// <summary>
        /// Every coordinate in DrawLabel is in this 1200x800 space, so these two values fix the
        /// label's 3:2 aspect ratio.
        /// </summary>
        private const float LogicalWidth = 1200f;
        private const float LogicalHeight = 800f;
        /// <summary>
        /// Name of the field being dragged, or null when no drag is active; mouse-up clears it.
        /// </summary>
        private string draggingElement;
        private string selectedElement;
        /// <summary>
        /// Last logical mouse position, so that each move adds only the delta since the previous
        /// event.
        /// </summary>
        private PointF lastDragPoint;
        /// <summary>
        /// Raised only when a mouse click hits a field, not by SelectElement.
        /// </summary>
        public event Action<string> SelectedElementChanged;

        /// <summary>
        /// Logical-space bounds of each movable field, including its current offset, as of the last
        /// DrawLabel call; hit testing reads this.
        /// </summary>
        private readonly Dictionary<string, RectangleF> hitBoxes = new Dictionary<string, RectangleF>();
        /// <summary>
        /// Per-field translation in logical units that persists across repaints; a missing key
        /// means the field is not shifted.
        /// </summary>
        private readonly Dictionary<string, PointF> offsets = new Dictionary<string, PointF>();

        /// <summary>
        /// Field values are looked up by the same names passed to DrawMovable, except the FSMX
        /// block, which reads the "Zenlanix RAN" key.
        /// </summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();

        public ElviroLabelCanvas()
        {
            // Double buffering avoids flicker while repainting on every drag move, and
            // ResizeRedraw is needed because the scale depends on the client size.
            DoubleBuffered = true;
            ResizeRedraw = true;
            MouseDown += Preview_MouseDown;
            MouseMove += Preview_MouseMove;
            MouseUp += (s, e) => draggingElement = null;
        }

        /// <summary>
        /// Sets the highlight without raising SelectedElementChanged, so an outside selection does
        /// not echo back to its caller.
        /// </summary>
        public void SelectElement(string element) { selectedElement = element; Invalidate(); }

        private void Preview_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            PointF logical = ToLogicalPoint(e.Location);
            // Takes the last matching key in the dictionary's enumeration when boxes overlap.
            var hit = hitBoxes.Where(pair => pair.Value.Contains(logical)).Select(pair => pair.Key).LastOrDefault();
            if (string.IsNullOrEmpty(hit)) return;
            draggingElement = hit;
            selectedElement = hit;
            lastDragPoint = logical;
            // Capturing the mouse keeps move events arriving if the pointer leaves the control
            // during a drag.
            Capture = true;
            SelectedElementChanged?.Invoke(hit);
            Invalidate();
        }

        private void Preview_MouseMove(object sender, MouseEventArgs e)
        {
            PointF logical = ToLogicalPoint(e.Location);
            // With no drag in progress the move only updates the cursor, showing SizeAll over any
            // field.
            if (string.IsNullOrEmpty(draggingElement) || e.Button != MouseButtons.Left) { Cursor = hitBoxes.Values.Any(box => box.Contains(logical)) ? Cursors.SizeAll : Cursors.Default; return; }
            PointF offset = offsets.TryGetValue(draggingElement, out var current) ? current : PointF.Empty;
            // Example: with offset (10,0), last point (100,50) and the mouse now at (112,47), the
            // new offset is (22,-3).
            offsets[draggingElement] = new PointF(offset.X + logical.X - lastDragPoint.X, offset.Y + logical.Y - lastDragPoint.Y);
            lastDragPoint = logical;
            Invalidate();
        }

        private PointF ToLogicalPoint(Point point)
        {
            // Inflate with negative values shrinks both sides horizontally by Padding.Left and
            // both sides vertically by Padding.Top.
            Rectangle area = Rectangle.Inflate(ClientRectangle, -Padding.Left, -Padding.Top);
            // Example: a 600x600 area gives min(0.5, 0.75) = 0.5, so the label is 600x400 with 100
            // pixels of space above and below it.
            float scale = Math.Min(area.Width / LogicalWidth, area.Height / LogicalHeight);
            // A zero-sized area would otherwise divide by zero below.
            if (scale <= 0) return PointF.Empty;
            float x = area.X + (area.Width - LogicalWidth * scale) / 2f;
            float y = area.Y + (area.Height - LogicalHeight * scale) / 2f;
            // Reverses the translate-then-scale that OnPaint applies.
            return new PointF((point.X - x) / scale, (point.Y - y) / scale);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle area = Rectangle.Inflate(ClientRectangle, -Padding.Left, -Padding.Top);
            // Skips painting when padding leaves no room.
            if (area.Width <= 0 || area.Height <= 0) return;
            float scale = Math.Min(area.Width / LogicalWidth, area.Height / LogicalHeight);
            float width = LogicalWidth * scale, height = LogicalHeight * scale;
            float x = area.X + (area.Width - width) / 2f;
            float y = area.Y + (area.Height - height) / 2f;
            e.Graphics.FillRectangle(Brushes.White, x, y, width, height);
            // Saving and restoring keeps the translate and scale from leaking into later painting
            // on the same Graphics.
            GraphicsState state = e.Graphics.Save();
            e.Graphics.TranslateTransform(x, y);
            e.Graphics.ScaleTransform(scale, scale);
            DrawLabel(e.Graphics);
            e.Graphics.Restore(state);
        }

        /// <summary>
        /// Renderiza la misma etiqueta lógica que se usa en la previsualización,
        /// escalada al área indicada.
        /// </summary>
        public void RenderTo(Graphics graphics, Rectangle bounds)
        {
            graphics.FillRectangle(Brushes.White, bounds);
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(bounds.X, bounds.Y);
            // Scales each axis separately, so bounds that are not 3:2 distort the label. For
            // example, 600x600 gives 0.5 across and 0.75 down.
            graphics.ScaleTransform(bounds.Width / LogicalWidth, bounds.Height / LogicalHeight);
            DrawLabel(graphics);
            graphics.Restore(state);
        }

        private void DrawLabel(Graphics g)
        {
            // Cleared first so only fields drawn in this pass can be hit. Each DrawMovable call
            // adds its own box back.
            hitBoxes.Clear();
            g.SmoothingMode = SmoothingMode.None;
            using (var outer = new Pen(Color.Black, 3f))
            using (var line = new Pen(Color.Black, 2f))
            {
                // Inset by 2 so the 3-unit border pen stays inside the logical area.
                g.DrawRectangle(outer, 2f, 2f, LogicalWidth - 4, LogicalHeight - 4);
                g.DrawLine(outer, 325, 2, 325, 160);
                g.DrawLine(outer, 700, 2, 700, 160);
                g.DrawLine(outer, 700, 160, 700, 320);
                g.DrawLine(outer, 2, 160, LogicalWidth - 2, 160);
                g.DrawLine(outer, 2, 320, LogicalWidth - 2, 320);
                g.DrawLine(outer, 2, 480, 595, 480);
                g.DrawLine(outer, 595, 320, 595, 630);
                g.DrawLine(outer, 595, 395, LogicalWidth - 2, 395);
                g.DrawLine(outer, 595, 530, LogicalWidth - 2, 530);
                g.DrawLine(outer, 840, 530, 840, 630);
                g.DrawLine(outer, 2, 630, LogicalWidth - 2, 630);

                // Headings drawn directly rather than through DrawMovable stay fixed and get no
                // hit box.
                DrawText(g, "(1) Receiver", 16, 12, 260, 26, 21, FontStyle.Regular);
                DrawMovable(g, "Receiver", new RectangleF(40, 47, 270, 105), () => DrawText(g, Value("Receiver"), 40, 47, 270, 105, 20, FontStyle.Regular));

                DrawText(g, "(2) Dock-Gate", 332, 12, 300, 26, 21, FontStyle.Regular);
                DrawMovable(g, "Dock-Gate", new RectangleF(340, 48, 330, 90), () => DrawText(g, Value("Dock-Gate"), 340, 48, 330, 90, 25, FontStyle.Regular));

                DrawText(g, "(3) Advice Note No (N)", 710, 12, 440, 26, 21, FontStyle.Regular);
                // The value text and its barcode share one movable box, so they move together.
                DrawMovable(g, "Advice Note No (N)", new RectangleF(700, 39, 485, 103), () =>
                {
                    DrawText(g, Value("Advice Note No (N)"), 700, 39, 485, 30, 20, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Advice Note No (N)"), new Rectangle(712, 70, 475, 72));
                });

                DrawText(g, "(8) Part No (P)", 15, 165, 250, 25, 21, FontStyle.Regular);
                DrawMovable(g, "Part No (P)", new RectangleF(15, 176, 660, 118), () =>
                {
                    DrawText(g, Value("Part No (P)"), 15, 176, 660, 48, 39, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Part No (P)"), new Rectangle(135, 232, 430, 62));
                });

                // The movable name "FSMX" differs from the data key it displays, "Zenlanix RAN",
                // so offsets and selection use "FSMX".
                DrawMovable(g, "FSMX", new RectangleF(720, 182, 450, 103), () =>
                {
                    DrawText(g, "FSMX Traceability (RAN)", 720, 182, 450, 24, 18, FontStyle.Regular, StringAlignment.Center);
                    DrawText(g, Value("Zenlanix RAN"), 720, 204, 450, 23, 18, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Zenlanix RAN"), new Rectangle(750, 232, 400, 53));
                });

                DrawText(g, "(9) Quantity (Q)", 15, 325, 270, 25, 21, FontStyle.Regular);
                DrawMovable(g, "Quantity (Q)", new RectangleF(315, 342, 145, 112), () =>
                {
                    DrawText(g, Value("Quantity (Q)"), 315, 342, 145, 42, 34, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Quantity (Q)"), new Rectangle(315, 401, 145, 53));
                });

                DrawText(g, "(12) Supplier (V)", 15, 485, 300, 25, 21, FontStyle.Regular);
                DrawMovable(g, "Supplier (V)", new RectangleF(270, 500, 255, 123), () =>
                {
                    DrawText(g, Value("Supplier (V)"), 270, 500, 255, 42, 34, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Supplier (V)"), new Rectangle(270, 557, 255, 66));
                });

                DrawText(g, "(10) Description", 610, 325, 570, 25, 20, FontStyle.Regular);
                DrawMovable(g, "Description", new RectangleF(625, 350, 555, 43), () => DrawText(g, Value("Description"), 625, 350, 555, 43, 20, FontStyle.Regular));

                DrawText(g, "(11) Supplier Part No (30)", 610, 399, 570, 25, 20, FontStyle.Regular);
                DrawMovable(g, "Supplier Part No (30)", new RectangleF(610, 422, 575, 94), () =>
                {
                    DrawText(g, Value("Supplier Part No (30)"), 610, 422, 575, 43, 31, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Supplier Part No (30)"), new Rectangle(630, 464, 500, 52));
                });

                DrawText(g, "(13) Date", 610, 535, 210, 25, 20, FontStyle.Regular);
                DrawText(g, "(14) Engr. change", 850, 535, 330, 25, 20, FontStyle.Regular);
                DrawMovable(g, "Date", new RectangleF(605, 574, 230, 40), () => DrawText(g, Value("Date"), 605, 574, 230, 40, 29, FontStyle.Regular, StringAlignment.Center));
                DrawMovable(g, "Engr. change", new RectangleF(850, 574, 320, 40), () => DrawText(g, Value("Engr. change"), 850, 574, 320, 40, 29, FontStyle.Regular, StringAlignment.Center));

                // This heading alone gets a white halo drawn behind black text.
                DrawOutlinedText(g, "(15) Serial No (S)", 15, 634, 350, 25, 21, FontStyle.Regular);
                DrawMovable(g, "Serial No (S)", new RectangleF(30, 657, 550, 105), () =>
                {
                    DrawText(g, Value("Serial No (S)"), 30, 657, 550, 43, 35, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Serial No (S)"), new Rectangle(100, 704, 445, 58));
                });

                DrawText(g, "(16) Batch No (H)", 610, 634, 340, 25, 21, FontStyle.Regular);
                DrawMovable(g, "Batch No (H)", new RectangleF(605, 657, 575, 99), () =>
                {
                    DrawText(g, Value("Batch No (H)"), 605, 657, 575, 32, 25, FontStyle.Regular, StringAlignment.Center);
                    DrawBarcode(g, Value("Batch No (H)"), new Rectangle(700, 698, 330, 58));
                });
            }
        }

        /// <summary>
        /// A missing Data dictionary, a missing key or a null value all yield an empty string,
        /// which DrawBarcode then skips.
        /// </summary>
        private string Value(string key) => Data != null && Data.TryGetValue(key, out string value) ? value ?? string.Empty : string.Empty;

        /// <summary>
        /// The hit box is stored already shifted by the offset, while drawing uses the original
        /// coordinates under a translated transform. The selection rectangle, drawn with
        /// originalBounds inside that transform, therefore lands exactly on the hit box.
        /// </summary>
        private void DrawMovable(Graphics g, string name, RectangleF originalBounds, Action draw)
        {
            PointF offset = offsets.TryGetValue(name, out var value) ? value : PointF.Empty;
            RectangleF hit = new RectangleF(originalBounds.X + offset.X, originalBounds.Y + offset.Y, originalBounds.Width, originalBounds.Height);
            // The indexer overwrites, so a name drawn twice keeps only its last box.
            hitBoxes[name] = hit;
            GraphicsState state = g.Save();
            g.TranslateTransform(offset.X, offset.Y);
            draw();
            if (string.Equals(name, selectedElement, StringComparison.Ordinal))
            {
                using (var selectionPen = new Pen(Color.DodgerBlue, 2f) { DashStyle = DashStyle.Dash })
                {
                    g.DrawRectangle(selectionPen, originalBounds.X, originalBounds.Y, originalBounds.Width, originalBounds.Height);
                }
            }
            g.Restore(state);
        }

        /// <summary>
        /// Text is left-aligned by default and always top-aligned within the box.
        /// </summary>
        private static void DrawText(Graphics g, string text, float x, float y, float width, float height, float size, FontStyle style, StringAlignment alignment = StringAlignment.Near)
        {
            string value = text ?? string.Empty;
            using (var format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.None })
            {
                // Ajuste automático de tipografía para que el texto no se desborde.
                float currentSize = size;
                // Shrinks the font by 0.5 pt per pass until the text fits or the size reaches 8.
                // Starting at 20 that takes at most 24 passes, and text that still overflows at 8
                // is clipped to the box.
                while (currentSize > 8)
                {
                    using (var testFont = new Font("Arial Narrow", currentSize, style, GraphicsUnit.Point))
                    {
                        // Measuring with 200 extra units of height lets wrapped text report its
                        // full height, so overflow below the box is detected. The 1-unit allowance
                        // absorbs measuring round-off.
                        SizeF proposed = g.MeasureString(value, testFont, new SizeF(width, height + 200), format);
                        if (proposed.Width <= width + 1f && proposed.Height <= height + 1f) break;
                    }
                    currentSize -= 0.5f;
                }
                using (var font = new Font("Arial Narrow", currentSize, style, GraphicsUnit.Point))
                {
                    g.DrawString(value, font, Brushes.Black, new RectangleF(x, y, width, height), format);
                }
            }
        }

        /// <summary>
        /// Unlike DrawText, this does not shrink the text to fit.
        /// </summary>
        private static void DrawOutlinedText(Graphics g, string text, float x, float y, float width, float height, float size, FontStyle style)
        {
            using (var font = new Font("Arial Narrow", size, style, GraphicsUnit.Point))
            using (var path = new GraphicsPath())
            using (var outline = new Pen(Color.White, 4f) { LineJoin = LineJoin.Round })
            {
                // AddString takes the em size in world units, so points are converted with the page
                // units per inch: 21 pt on a 96 DPI screen is 28 units.
                PointF[] inch = { new PointF(0, 0), new PointF(0, g.DpiY) };
                g.TransformPoints(CoordinateSpace.Page, CoordinateSpace.Device, inch);
                path.AddString(text ?? string.Empty, font.FontFamily, (int)font.Style, (inch[1].Y - inch[0].Y) * size / 72f, new RectangleF(x, y, width, height), StringFormat.GenericDefault);
                // Stroking the 4-unit white pen before filling lets the black fill cover the inner
                // half of the outline, leaving a white rim.
                g.DrawPath(outline, path);
                g.FillPath(Brushes.Black, path);
            }
        }

        private static void DrawBarcode(Graphics g, string value, Rectangle area)
        {
            // Empty or whitespace values draw no barcode at all rather than an empty symbol.
            if (string.IsNullOrWhiteSpace(value)) return;
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = area.Width, Height = area.Height, Margin = 0, PureBarcode = true }
            };
            // A new barcode bitmap is generated and disposed on every draw; DrawImage then
            // stretches it to fill the area.
            using (var barcode = writer.Write(value))
            {
                g.DrawImage(barcode, area);
            }
        }
    }
}
