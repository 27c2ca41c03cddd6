/*
 * An owner-drawn date field that paints the chosen date as dd/MM/yyyy, or a grey placeholder, next
 * to a drop arrow. Clicking toggles a ToolStripDropDown that hosts a ModernCalendar, and the
 * calendar's DateSelected handler sets SelectedDate, closes the drop-down and repaints. Clearing
 * swaps in a new calendar rather than resetting the old one. The drop-down lives as long as the
 * control and is disposed with it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Campo de fecha: muestra la fecha elegida (o "Seleccionar fecha") y al hacer clic despliega un
/// ModernCalendar; elegir un día fija SelectedDate y cierra el desplegable.
/// </summary>
public class ModernDatePicker : Control
{
    private const string Placeholder = "Seleccionar fecha";
    /// <summary>
    /// Kept for the control's whole life; only the calendar it hosts is replaced.
    /// </summary>
    private readonly ToolStripDropDown dropDown = new ToolStripDropDown { Padding = Padding.Empty };
    private ModernCalendar calendar;

    public DateTime? SelectedDate { get; private set; }

    public ModernDatePicker()
    {
        DoubleBuffered = true;
        Size = new Size(200, 34);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);
        Cursor = Cursors.Hand;
        // Built here so the first click already has a calendar to show.
        NewCalendar();
    }

    /// <summary>Quita la fecha elegida (el calendario vuelve a mostrar solo "hoy").</summary>
    public void ClearDate()
    {
        SelectedDate = null;
        NewCalendar();
        Invalidate();
    }

    private void NewCalendar()
    {
        // Items are removed before the old calendar is disposed, so the drop-down holds no host
        // for a disposed control.
        dropDown.Items.Clear();
        calendar?.Dispose();
        calendar = new ModernCalendar();
        calendar.DateSelected += d =>
        {
            SelectedDate = d;
            dropDown.Close();
            Invalidate();
        };
        // With AutoSize off and the size copied from the calendar, the host matches the calendar
        // exactly.
        dropDown.Items.Add(new ToolStripControlHost(calendar) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = calendar.Size });
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // (0, Height) places the drop-down flush under the field's bottom edge.
        if (dropDown.Visible) dropDown.Close();
        else dropDown.Show(this, new Point(0, Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        using (Pen border = new Pen(Color.FromArgb(200, 200, 200)))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        string text = SelectedDate.HasValue ? SelectedDate.Value.ToString("dd/MM/yyyy") : Placeholder;
        // The 10 px left inset plus Width - 40 leaves the right 30 px free for the arrow.
        Rectangle textRect = new Rectangle(10, 0, Width - 40, Height);
        TextRenderer.DrawText(g, text, Font, textRect, SelectedDate.HasValue ? Color.Black : Color.Gray,
            TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        // Icono: flecha hacia abajo
        int cx = Width - 18, cy = Height / 2;
        using (Brush b = new SolidBrush(Color.Gray))
            g.FillPolygon(b, new[] { new Point(cx - 5, cy - 2), new Point(cx + 5, cy - 2), new Point(cx, cy + 4) });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) dropDown.Dispose();
        base.Dispose(disposing);
    }
}
