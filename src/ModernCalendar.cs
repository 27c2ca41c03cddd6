/*
 * An owner-drawn month calendar with Monday-first weeks, where two arrows page through months and
 * a click picks any day up to today, raising DateSelected. OnPaint, OnMouseClick and OnMouseMove
 * each rebuild the same fixed grid of 40×35 cells starting at y 75, so any change to the geometry
 * must be made in all three. Hover and selection live in fields and are shown by calling
 * Invalidate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class ModernCalendar : Control
{
    /// <summary>
    /// Raised only for a click on a day that is not after today, after selectedDate has been set.
    /// </summary>
    public event Action<DateTime> DateSelected;
    /// <summary>
    /// Only Year and Month are used, so AddMonths moving a day 31 to the end of a shorter month
    /// does no harm.
    /// </summary>
    private DateTime currentMonth = DateTime.Today;
    /// <summary>
    /// While null, today's cell gets the orange ring. Once a date is chosen, the ring is no longer
    /// drawn.
    /// </summary>
    private DateTime? selectedDate = null;

    /// <summary>
    /// Day number under the pointer in the shown month, or -1 for none.
    /// </summary>
    private int hoverDay = -1; // día resaltado al pasar el mouse

    public ModernCalendar()
    {
        // Drawing goes to an off-screen buffer first, because every hover change repaints the
        // whole control.
        DoubleBuffered = true;
        Size = new Size(280, 300);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.Clear(Color.White);

        // Cabecera
        Rectangle headerRect = new Rectangle(0, 0, Width, 40);
        using (Brush headerBrush = new SolidBrush(Color.FromArgb(245, 245, 245)))
            g.FillRectangle(headerBrush, headerRect);

        // Month name and year follow the current culture's format and are upper-cased.
        string monthYear = currentMonth.ToString("MMMM yyyy").ToUpper();
        using (Font headerFont = new Font(Font.FontFamily, 10, FontStyle.Bold))
            TextRenderer.DrawText(g, monthYear, headerFont,
                headerRect, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        // These rectangles must match the ones hit-tested in OnMouseClick.
        DrawArrow(g, new Rectangle(10, 10, 20, 20), true);
        DrawArrow(g, new Rectangle(Width - 30, 10, 20, 20), false);

        // Días de la semana
        string[] days = { "L", "M", "M", "J", "V", "S", "D" };
        for (int i = 0; i < 7; i++)
        {
            // Columns are 40 px wide with no left offset, so seven of them fill the default 280 px
            // width. The cells do not rescale when the control is resized.
            Rectangle dayRect = new Rectangle(i * 40, 45, 40, 25);
            TextRenderer.DrawText(g, days[i], Font, dayRect, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        DateTime firstDay = new DateTime(currentMonth.Year, currentMonth.Month, 1);
        // DayOfWeek counts Sunday as 0; adding 6 modulo 7 puts Monday in column 0, so Sunday maps
        // to 6 and Wednesday to 2.
        int startDay = ((int)firstDay.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(currentMonth.Year, currentMonth.Month);

        int row = 0, col = 0;

        for (int day = 1; day <= daysInMonth; day++)
        {
            int index = startDay + day - 1;
            col = index % 7;
            row = index / 7;

            // Example: a month starting on Wednesday puts day 10 at index 11, column 4, row 1,
            // cell (160, 110). At most 6 rows end at y 285, inside the 300 px height.
            Rectangle dayRect = new Rectangle(col * 40, row * 35 + 75, 40, 35);

            DateTime date = new DateTime(currentMonth.Year, currentMonth.Month, day);
            bool isSelected = selectedDate.HasValue && selectedDate.Value.Date == date;
            bool isToday = !selectedDate.HasValue && date == DateTime.Today;

            // Highlight al pasar el mouse
            if (hoverDay == day)
            {
                using (Brush hoverBrush = new SolidBrush(Color.LightBlue))
                    g.FillEllipse(hoverBrush, dayRect);
            }

            // Selección final
            if (isSelected)
            {
                using (Brush selectBrush = new SolidBrush(ColorTranslator.FromHtml("#0d6efd"))) // azul fuerte
                    g.FillEllipse(selectBrush, dayRect);
            }
            else if (isToday)
            {
                using (Pen pen = new Pen(Color.OrangeRed, 2))
                    g.DrawEllipse(pen, dayRect);
            }

            // The grey fill for future days is painted after the hover ellipse, so hovering them
            // shows no highlight.
            bool isFuture = date > DateTime.Today;

            Color textColor = isSelected ? Color.White :
                              isFuture ? Color.LightGray : Color.Black;

            // Deshabilitar días futuros
            if (isFuture)
            {
                using (Brush disableBrush = new SolidBrush(ColorTranslator.FromHtml("#f1f1f1")))
                    g.FillRectangle(disableBrush, dayRect);
            }

            TextRenderer.DrawText(g, day.ToString(), Font, dayRect, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        Rectangle prevRect = new Rectangle(10, 10, 20, 20);
        Rectangle nextRect = new Rectangle(Width - 30, 10, 20, 20);

        // Arrows are tested first and do not overlap the day grid. Paging has no limit, so months
        // lying wholly in the future can be shown.
        if (prevRect.Contains(e.Location))
        {
            currentMonth = currentMonth.AddMonths(-1);
            Invalidate();
            return;
        }
        if (nextRect.Contains(e.Location))
        {
            currentMonth = currentMonth.AddMonths(1);
            Invalidate();
            return;
        }

        DateTime firstDay = new DateTime(currentMonth.Year, currentMonth.Month, 1);
        int startDay = ((int)firstDay.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(currentMonth.Year, currentMonth.Month);

        for (int day = 1; day <= daysInMonth; day++)
        {
            int index = startDay + day - 1;
            int col = index % 7;
            int row = index / 7;

            Rectangle dayRect = new Rectangle(col * 40, row * 35 + 75, 40, 35);

            if (dayRect.Contains(e.Location))
            {
                DateTime selected = new DateTime(currentMonth.Year, currentMonth.Month, day);
                // Future days ignore clicks and leave the current selection unchanged.
                if (selected > DateTime.Today) return; // evitar fechas futuras
                selectedDate = selected;
                DateSelected?.Invoke(selectedDate.Value);
                Invalidate();
                return;
            }
        }
    }

    // Resaltar día al pasar el mouse
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Repaints on every move over a day, and once more when the pointer leaves all days.
        DateTime firstDay = new DateTime(currentMonth.Year, currentMonth.Month, 1);
        int startDay = ((int)firstDay.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(currentMonth.Year, currentMonth.Month);

        bool found = false;

        for (int day = 1; day <= daysInMonth; day++)
        {
            int index = startDay + day - 1;
            int col = index % 7;
            int row = index / 7;
            Rectangle rect = new Rectangle(col * 40, row * 35 + 75, 40, 35);

            if (rect.Contains(e.Location))
            {
                hoverDay = day;
                found = true;
                Invalidate();
                break;
            }
        }

        if (!found && hoverDay != -1)
        {
            hoverDay = -1;
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    /// <summary>
    /// Fills a gray triangle pointing left or right, with its tip at the middle of the rectangle's
    /// opposite side.
    /// </summary>
    private void DrawArrow(Graphics g, Rectangle rect, bool left)
    {
        Point[] pts;
        if (left)
            pts = new Point[] {
                new Point(rect.Right, rect.Top),
                new Point(rect.Left, rect.Top + rect.Height/2),
                new Point(rect.Right, rect.Bottom)
            };
        else
            pts = new Point[] {
                new Point(rect.Left, rect.Top),
                new Point(rect.Right, rect.Top + rect.Height/2),
                new Point(rect.Left, rect.Bottom)
            };

        using (Brush b = new SolidBrush(Color.Gray))
            g.FillPolygon(b, pts);
    }
}
