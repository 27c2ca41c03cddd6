/*
 * Turns an existing alert form into a fixed-size, borderless, always-on-top window built in code.
 * Aplicar clears the form, builds a red-framed layout of header strip, pulsing icon, data panel,
 * instructions and warning, and moves the caller's credential TextBox and optional data labels
 * into it. The caller's own event handlers on those controls stay attached. Aplicar returns the
 * AlertPulseIcon so the form can drive it. The icon repaints only when AlternarPulso is called, so
 * the calling form has to toggle it from its own timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelreVex
{
    internal static class AlertVisualStyle
    {
        /// <summary>
        /// Rebuilds the form's whole control tree and returns the icon for the caller's pulse
        /// timer. When both labels are null, a fixed message takes the data panel instead. Calling
        /// it again on the same form throws away the previous layout and builds a new one, because
        /// it starts by clearing the form's controls.
        /// </summary>
        internal static AlertPulseIcon Aplicar(
            Form form,
            TextBox credencial,
            string titulo,
            string descripcion,
            Label datoPrincipal = null,
            Label datoSecundario = null)
        {
            form.SuspendLayout();
            // Removes every control placed by InitializeComponent; only the TextBox and labels
            // passed in come back below, so any other designer control (such as a title label)
            // disappears.
            form.Controls.Clear();
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.ClientSize = new Size(820, 570);
            // Setting both limits to the current outer size pins the window, so the hard-coded
            // coordinates below always fit.
            form.MinimumSize = form.Size;
            form.MaximumSize = form.Size;
            form.BackColor = Color.FromArgb(247, 249, 252);
            form.FormBorderStyle = FormBorderStyle.None;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.TopMost = true;
            // The 3-pixel padding leaves a thin strip of the form's pale background around the
            // white, fill-docked border panel.
            form.Padding = new Padding(3);

            Panel borde = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            // Draws a 3-pixel red frame inside the panel; a pen is centred on the path, so
            // starting at 1 and using Width - 3 keeps all three pixels in bounds (for a 814-wide
            // panel the stroke covers x 0–2 and 811–813).
            borde.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Color.FromArgb(220, 53, 69), 3f))
                {
                    e.Graphics.DrawRectangle(pen, 1, 1, borde.Width - 3, borde.Height - 3);
                }
            };
            // Thin red strip across the very top, above the header.
            Panel fondoPredominante = new Panel
            {
                Dock = DockStyle.Top,
                Height = 9,
                BackColor = Color.FromArgb(220, 53, 69)
            };

            Panel encabezado = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.FromArgb(255, 245, 246),
                Padding = new Padding(30, 16, 30, 12)
            };
            Label lblTitulo = new Label
            {
                Text = titulo,
                Dock = DockStyle.Top,
                Height = 43,
                Font = new Font("Segoe UI Semibold", 23f, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 25, 38),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Label lblDescripcion = new Label
            {
                Text = descripcion,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(77, 45, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Docked controls are laid out in reverse order of addition, so the title, added last,
            // takes the top 43 pixels first and the fill-docked description gets the rest of the
            // header.
            encabezado.Controls.Add(lblDescripcion);
            encabezado.Controls.Add(lblTitulo);

            Panel cuerpo = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(42, 20, 42, 22)
            };
            // Placed by absolute Location; the body's Padding only affects docked children, so it
            // does not move these controls.
            AlertPulseIcon icono = new AlertPulseIcon
            {
                Location = new Point(42, 26),
                Size = new Size(118, 118),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            cuerpo.Controls.Add(icono);

            Panel panelDatos = new Panel
            {
                Location = new Point(184, 20),
                Size = new Size(548, 137),
                BackColor = Color.FromArgb(248, 250, 253),
                Padding = new Padding(24, 13, 24, 13)
            };
            // One-pixel outline; Width - 1 and Height - 1 keep the right and bottom edges inside
            // the panel.
            panelDatos.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Color.FromArgb(221, 226, 234), 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, panelDatos.Width - 1, panelDatos.Height - 1);
                }
            };
            if (datoPrincipal != null)
            {
                // The two labels sit at y 0 and y 58, each 55 high, leaving a 3-pixel gap inside
                // the 137-pixel panel.
                PrepararDato(datoPrincipal, 0);
                panelDatos.Controls.Add(datoPrincipal);
            }
            if (datoSecundario != null)
            {
                PrepararDato(datoSecundario, 58);
                panelDatos.Controls.Add(datoSecundario);
            }
            // Reached only when no label was supplied, for example from Alerta2.
            if (datoPrincipal == null && datoSecundario == null)
            {
                Label mensaje = new Label
                {
                    Text = "La operación quedó detenida porque no se recibió la etiqueta requerida.",
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(39, 48, 61),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                panelDatos.Controls.Add(mensaje);
            }
            cuerpo.Controls.Add(panelDatos);

            Panel separador = new Panel
            {
                Location = new Point(42, 178),
                Size = new Size(690, 1),
                BackColor = Color.FromArgb(224, 228, 235)
            };
            cuerpo.Controls.Add(separador);

            Label lblAutorizacion = new Label
            {
                Text = "AUTORIZACION REQUERIDA",
                Location = new Point(42, 197),
                Size = new Size(690, 27),
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 25, 38),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Label lblInstruccion = new Label
            {
                Text = "Ponga la credencial de Supervisor para liberar la estación",
                Location = new Point(42, 228),
                Size = new Size(690, 31),
                Font = new Font("Segoe UI", 13.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(64, 72, 84),
                TextAlign = ContentAlignment.MiddleCenter
            };
            cuerpo.Controls.Add(lblAutorizacion);
            cuerpo.Controls.Add(lblInstruccion);

            // Assigning Parent moves the caller's TextBox into the body. Its KeyPress handler
            // stays attached, and font, size and mask are replaced by the new styling.
            credencial.Parent = cuerpo;
            credencial.Location = new Point(122, 274);
            credencial.Size = new Size(530, 66);
            credencial.Font = new Font("Segoe UI Semibold", 28f, FontStyle.Bold);
            credencial.BackColor = Color.White;
            credencial.ForeColor = Color.FromArgb(31, 41, 55);
            credencial.BorderStyle = BorderStyle.FixedSingle;
            credencial.TextAlign = HorizontalAlignment.Center;
            credencial.PasswordChar = '●';

            Label advertencia = new Label
            {
                Text = "⚠  La ventana permanecerá bloqueada hasta recibir una autorización válida.",
                Location = new Point(42, 361),
                Size = new Size(690, 34),
                Font = new Font("Segoe UI", 11f, FontStyle.Regular),
                ForeColor = Color.FromArgb(105, 62, 18),
                BackColor = Color.FromArgb(255, 249, 230),
                TextAlign = ContentAlignment.MiddleCenter
            };
            cuerpo.Controls.Add(advertencia);

            // Body (Fill) is added before header and red strip (Top), so the strip docks first at
            // the top, the header below it, and the body fills the remaining area.
            borde.Controls.Add(cuerpo);
            borde.Controls.Add(encabezado);
            borde.Controls.Add(fondoPredominante);
            form.Controls.Add(borde);
            // Runs on each Shown: focuses the credential box so a scanner can type into it at
            // once, then fades the window in from transparent.
            form.Shown += delegate
            {
                credencial.Select();
                credencial.Focus();
                form.Opacity = 0;
                // 18 ms per tick at +0.1 opacity gives full opacity after about ten ticks (roughly
                // 180 ms); the timer stops and disposes itself from inside its own Tick.
                Timer entrada = new Timer { Interval = 18 };
                entrada.Tick += delegate(object sender, EventArgs args)
                {
                    // Math.Min caps the value at 1 so the >= 1 check is reached even if the
                    // repeated additions overshoot.
                    form.Opacity = Math.Min(1, form.Opacity + 0.1);
                    if (form.Opacity >= 1)
                    {
                        entrada.Stop();
                        entrada.Dispose();
                    }
                };
                entrada.Start();
            };
            form.ResumeLayout(true);
            return icono;
        }

        /// <summary>
        /// Overrides AutoSize and designer geometry so the label fits a fixed 500×55 slot at x 10
        /// and the given y.
        /// </summary>
        private static void PrepararDato(Label label, int y)
        {
            label.AutoSize = false;
            label.Location = new Point(10, y);
            label.Size = new Size(500, 55);
            label.Font = new Font("Segoe UI Semibold", 17f, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(39, 48, 61);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.BackColor = Color.Transparent;
        }
    }

    /// <summary>
    /// Red warning badge: a translucent halo, a solid red disc inset 13 pixels, and a white "!"
    /// centred in the disc.
    /// </summary>
    internal sealed class AlertPulseIcon : Control
    {
        private bool _expandido;
        /// <summary>
        /// Flips between two sizes and forces a repaint; the owner's timer calls it at a steady
        /// rate to make the badge pulse.
        /// </summary>
        internal void AlternarPulso()
        {
            _expandido = !_expandido;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Margin 3 or 10 on the 118-pixel control gives a halo of 112 or 98 pixels and, after
            // the 13-pixel inset, a disc of 86 or 72, so both circles grow and shrink together.
            int margen = _expandido ? 3 : 10;
            Rectangle circulo = new Rectangle(
                margen,
                margen,
                Width - (margen * 2),
                Height - (margen * 2));
            // The halo alpha also rises from 30 to 46 in the expanded state, so it gets stronger
            // as it grows.
            using (SolidBrush halo = new SolidBrush(
                Color.FromArgb(_expandido ? 46 : 30, 220, 53, 69)))
            {
                e.Graphics.FillEllipse(halo, circulo);
            }
            circulo.Inflate(-13, -13);
            using (SolidBrush relleno = new SolidBrush(Color.FromArgb(220, 53, 69)))
            {
                e.Graphics.FillEllipse(relleno, circulo);
            }
            using (Font fuente = new Font("Segoe UI Black", 42f, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                StringFormat formato = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                e.Graphics.DrawString("!", fuente, brush, circulo, formato);
            }
        }
    }
}
