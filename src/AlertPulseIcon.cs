/*
 * Draws a red warning badge: a translucent halo, a solid red disc inset within it and a white
 * exclamation mark centred on the disc. Each AlternarPulso call flips between a wider, stronger
 * halo and a narrower, fainter one and repaints, so a timer calling it repeatedly makes the badge
 * pulse.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelreVex
{
    internal sealed class AlertPulseIcon : Control
    {
        private bool _expandido;

        internal void AlternarPulso()
        {
            _expandido = !_expandido;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // The expanded state uses a 3-pixel margin and the collapsed state uses 10, so on the
            // 118-pixel icon the halo is 112 or 98 pixels across.
            int exterior = _expandido ? 3 : 10;
            Rectangle anillo = new Rectangle(exterior, exterior, Width - exterior * 2, Height - exterior * 2);
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(_expandido ? 46 : 30, 220, 53, 69)))
                e.Graphics.FillEllipse(halo, anillo);

            // Shrinks the halo rectangle by 13 on each side, so the disc is 86 or 72 pixels
            // across.
            anillo.Inflate(-13, -13);
            using (SolidBrush circulo = new SolidBrush(Color.FromArgb(220, 53, 69)))
                e.Graphics.FillEllipse(circulo, anillo);

            using (Font signo = new Font("Segoe UI Black", 42F, FontStyle.Bold))
            using (SolidBrush blanco = new SolidBrush(Color.White))
            {
                StringFormat centro = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                e.Graphics.DrawString("!", signo, blanco, anillo, centro);
            }
        }
    }
}
