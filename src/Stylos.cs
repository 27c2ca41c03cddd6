/*
 * Two static event handlers restyle an owner-drawn combo box. The DrawItem handler paints each
 * list item with blue or light-grey fill and centred Segoe UI text. The Paint handler fills the
 * control white and outlines it with a grey rounded rectangle. Both take the control from sender,
 * so one pair can serve any number of combo boxes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex
{
    public class Stylos : Form
    {
        public static void comboBoxModelos_DrawItem(object sender, DrawItemEventArgs e)
        {
            // An index below zero means there is no item to paint, and reading Items[-1] further
            // down would throw.
            if (e.Index < 0) return;

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            Color bgColor = isSelected
                ? Color.FromArgb(50, 150, 255)  // Azul seleccionado
                : Color.FromArgb(240, 240, 240); // Gris claro

            Color fgColor = isSelected
                ? Color.White                    // Texto blanco al seleccionar
                : Color.Black;                   // Texto negro normal

            using (SolidBrush brush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            // GetItemText applies the combo box's DisplayMember and formatting, so bound objects
            // show their display text rather than ToString.
            string text = ((ComboBox)sender).GetItemText(((ComboBox)sender).Items[e.Index]);
            using (StringFormat sf = new StringFormat()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            using (Font font = new Font("Segoe UI", 10F, FontStyle.Regular))
            using (SolidBrush textBrush = new SolidBrush(fgColor))
            {
                e.Graphics.DrawString(
                    text,
                    font,
                    textBrush,
                    e.Bounds,
                    sf
                );
            }

            // The focus rectangle is drawn only when the item's state carries focus, so unfocused
            // items stay plain.
            e.DrawFocusRectangle();
        }

        // Creación de Bordes a la derecha
        public static void comboBoxModelos_Paint(object sender, PaintEventArgs e)
        {
            // Shrinking width and height by one keeps the right and bottom border pixels inside
            // the control; a 120x24 control gives a rectangle from (0,0) to (119,23).
            Control control = (Control)sender;

            // Asegurar que el fondo del control sea blanco
            Rectangle rect = new Rectangle(0, 0, control.Width - 1, control.Height - 1);
            e.Graphics.FillRectangle(new SolidBrush(Color.White), rect);

            // Dibujar borde redondeado
            using (GraphicsPath path = new GraphicsPath())
            {
                // This value is the side of each arc's bounding square, so the visible corner
                // curve has a radius of 4 pixels. For the 119x23 rectangle, the top-right arc
                // starts at x=111.
                int radius = 8;

                // Esquina superior izquierda
                path.AddArc(rect.X, rect.Y, radius, radius, 180, 90);

                // Esquina superior derecha
                path.AddArc(rect.Right - radius, rect.Y, radius, radius, 270, 90);

                // Esquina inferior derecha
                path.AddArc(rect.Right - radius, rect.Bottom - radius, radius, radius, 0, 90);

                // Esquina inferior izquierda
                path.AddArc(rect.X, rect.Bottom - radius, radius, radius, 90, 90);

                // Consecutive AddArc calls are joined by straight top, right and bottom edges, and
                // closing the figure adds the left edge back to the first arc.
                path.CloseFigure();

                using (Pen pen = new Pen(Color.FromArgb(200, 200, 200), 1.5f))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }
    }
}
