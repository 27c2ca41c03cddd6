/*
 * Turns an existing form into a fixed-size, borderless, always-on-top lock screen. It discards the
 * form's controls and builds a red-bordered layout with a title header, a data panel, instructions
 * and a warning note. It also moves the caller's credential text box into that layout. Up to two
 * caller labels are restyled and stacked in the data panel, and if neither is given a fixed
 * message fills it. When the form is shown, focus goes to the credential box and the form fades
 * in. The returned pulse icon is the caller's handle for animating the badge.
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
        /// credencial is dereferenced without a check and must be non-null. Either label may be
        /// null.
        /// </summary>
        internal static AlertPulseIcon Aplicar(Form form, TextBox credencial, string titulo, string descripcion,
            Label datoPrincipal = null, Label datoSecundario = null)
        {
            // Paired with ResumeLayout(true) at the end, so the docked layout is computed once
            // after every control is in place.
            form.SuspendLayout();
            // This removes every control on the form, including the credential box and labels
            // passed in, without disposing them. Those are re-parented below, and any other
            // control is no longer shown.
            form.Controls.Clear();
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.ClientSize = new Size(820, 570);
            // Minimum and maximum are both pinned to the current outer size, so the window cannot
            // be resized.
            form.MinimumSize = form.Size;
            form.MaximumSize = form.Size;
            form.BackColor = Color.FromArgb(247, 249, 252);
            form.FormBorderStyle = FormBorderStyle.None;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.TopMost = true;
            // Leaves a 3-pixel strip of the form's pale background around the white bordered
            // panel.
            form.Padding = new Padding(3);

            var borde = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            borde.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(220, 53, 69), 3))
                {
                    // The 3-pixel pen is centred on the path. Starting at (1,1) with width and
                    // height reduced by 3 keeps the whole stroke inside the panel: the right edge
                    // covers columns Width-3 to Width-1.
                    e.Graphics.DrawRectangle(pen, 1, 1, borde.Width - 3, borde.Height - 3);
                }
            };

            var acento = new Panel
            {
                Dock = DockStyle.Top,
                Height = 9,
                BackColor = Color.FromArgb(220, 53, 69)
            };

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 112,
                BackColor = Color.FromArgb(255, 245, 246),
                Padding = new Padding(30, 16, 30, 12)
            };

            var titleLabel = new Label
            {
                Text = titulo,
                Dock = DockStyle.Top,
                Height = 43,
                Font = new Font("Segoe UI Semibold", 23F, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 25, 38),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var descriptionLabel = new Label
            {
                Text = descripcion,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 12.5F, FontStyle.Regular),
                ForeColor = Color.FromArgb(77, 45, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Docking lays out the last-added control first. The title therefore takes the top 43
            // pixels and the description fills the rest of the header.
            header.Controls.Add(descriptionLabel);
            header.Controls.Add(titleLabel);

            var body = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(42, 20, 42, 22)
            };

            var icono = new AlertPulseIcon
            {
                Location = new Point(42, 26),
                Size = new Size(118, 118),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            body.Controls.Add(icono);

            var panelDatos = new Panel
            {
                Location = new Point(184, 20),
                Size = new Size(548, 137),
                BackColor = Color.FromArgb(248, 250, 253),
                Padding = new Padding(24, 13, 24, 13)
            };
            // A 1-pixel rectangle covers width plus one pixels, so Width-1 and Height-1 keep the
            // outline on the panel's last column and row.
            panelDatos.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(221, 226, 234), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, panelDatos.Width - 1, panelDatos.Height - 1);
                }
            };

            if (datoPrincipal != null)
            {
                // The labels sit at y 0 and 58 in the 137-pixel panel. Each label is 55 tall, so
                // there is a 3-pixel gap and the pair ends at 113.
                PrepararDato(datoPrincipal, 0);
                panelDatos.Controls.Add(datoPrincipal);
            }

            if (datoSecundario != null)
            {
                PrepararDato(datoSecundario, 58);
                panelDatos.Controls.Add(datoSecundario);
            }

            // The fallback message appears only when both labels are missing. A single label is
            // shown alone.
            if (datoPrincipal == null && datoSecundario == null)
            {
                var mensaje = new Label
                {
                    Text = "La operación quedó detenida porque no se recibió la etiqueta requerida.",
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(39, 48, 61),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                panelDatos.Controls.Add(mensaje);
            }
            body.Controls.Add(panelDatos);

            var separador = new Panel
            {
                Location = new Point(42, 178),
                Size = new Size(690, 1),
                BackColor = Color.FromArgb(224, 228, 235)
            };
            body.Controls.Add(separador);

            var autorizacionLabel = new Label
            {
                Text = "AUTORIZACION REQUERIDA",
                Location = new Point(42, 197),
                Size = new Size(690, 27),
                Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 25, 38),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var instruccionLabel = new Label
            {
                Text = "Ponga la credencial de Supervisor para liberar la estación",
                Location = new Point(42, 228),
                Size = new Size(690, 31),
                Font = new Font("Segoe UI", 13.5F),
                ForeColor = Color.FromArgb(64, 72, 84),
                TextAlign = ContentAlignment.MiddleCenter
            };

            body.Controls.Add(autorizacionLabel);
            body.Controls.Add(instruccionLabel);

            // Setting Parent moves the caller's text box into body. Any KeyPress handler the
            // caller already attached stays attached, so the caller's validation keeps running.
            credencial.Parent = body;
            credencial.Location = new Point(122, 274);
            credencial.Size = new Size(530, 66);
            credencial.Font = new Font("Segoe UI Semibold", 28F, FontStyle.Bold);
            credencial.BackColor = Color.White;
            credencial.ForeColor = Color.FromArgb(31, 41, 55);
            credencial.BorderStyle = BorderStyle.FixedSingle;
            credencial.TextAlign = HorizontalAlignment.Center;
            credencial.PasswordChar = '●';

            var nota = new Label
            {
                Text = "⚠  La ventana permanecerá bloqueada hasta recibir una autorización válida.",
                Location = new Point(42, 361),
                Size = new Size(690, 34),
                Font = new Font("Segoe UI", 11F),
                ForeColor = Color.FromArgb(105, 62, 18),
                BackColor = Color.FromArgb(255, 249, 230),
                TextAlign = ContentAlignment.MiddleCenter
            };
            body.Controls.Add(nota);

            // The order matters because the last-added control docks first. acento lands at the
            // very top, the header goes beneath it, and body fills the remaining space.
            borde.Controls.Add(body);
            borde.Controls.Add(header);
            borde.Controls.Add(acento);
            form.Controls.Add(borde);

            // Runs once the form is visible, so the credential box can actually take focus and
            // scanned input goes straight into it.
            form.Shown += (s, e) =>
            {
                credencial.Select();
                credencial.Focus();
                form.Opacity = 0;
                var entrada = new Timer { Interval = 18 };
                entrada.Tick += (sender, args) =>
                {
                    // Opacity rises 0.10 per 18 ms tick from 0, so the fade takes roughly ten
                    // ticks, about 180 ms. Math.Min caps the value at 1 so the stop check below is
                    // eventually met.
                    form.Opacity = Math.Min(1, form.Opacity + 0.10);
                    if (form.Opacity >= 1)
                    {
                        entrada.Stop();
                        // The closure holds the timer, so it stops and disposes itself from its
                        // own Tick once the form is fully opaque.
                        entrada.Dispose();
                    }
                };
                entrada.Start();
            };
            form.ResumeLayout(true);
            // The caller keeps this to drive the pulse, for example from a timer.
            return icono;
        }

        /// <summary>
        /// AutoSize is turned off first so the fixed 500×55 size sticks instead of being recomputed
        /// from the text. Text is left as is, so callers can set it afterwards.
        /// </summary>
        private static void PrepararDato(Label label, int y)
        {
            label.AutoSize = false;
            label.Location = new Point(10, y);
            label.Size = new Size(500, 55);
            label.Font = new Font("Segoe UI Semibold", 17F, FontStyle.Bold);
            label.ForeColor = Color.FromArgb(39, 48, 61);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.BackColor = Color.Transparent;
        }
    }
}
