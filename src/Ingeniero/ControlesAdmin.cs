/*
 * Factory methods that give the admin screens buttons, labels and grids with the same flat
 * white-on-dark look, so each screen only adds its own text and handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelreVex.Ingeniero
{
    /// <summary>
    /// Controls shared by the engineer's admin screens (MenuUsuarios, Modelo, ModeloPaint).
    /// </summary>
    internal static class ControlesAdmin
    {
        /// <summary>
        /// The caller's handler is attached before the button is returned; AutoSize lets the width
        /// follow the text, while the height starts at 40.
        /// </summary>
        internal static Button CrearBoton(string texto, EventHandler click)
        {
            var boton = new Button { Text = texto, AutoSize = true, Height = 40, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F) };
            boton.Click += click;
            return boton;
        }

        internal static Label CrearEtiqueta(string texto, int margenIzquierdo = 3)
        {
            return new Label { Text = texto, AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft Sans Serif", 12F), Margin = new Padding(margenIzquierdo, 8, 3, 3) };
        }

        internal static DataGridView CrearGrid()
        {
            // Read-only, with one full row selected at a time; edits go through the screen's own
            // fields, not through the cells.
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.FromArgb(50, 50, 50)
            };
        }
    }
}
