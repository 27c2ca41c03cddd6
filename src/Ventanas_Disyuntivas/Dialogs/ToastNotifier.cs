/*
 * Shows borderless, topmost notification windows that do not take focus, styled by an emoji prefix
 * at the start of the message. `Mostrar` finds the first visible non-toast form and moves onto its
 * UI thread. `MostrarInterno` classifies the text, drops duplicates, measures and sizes the
 * window, and wires four timers for lifetime, fade-in, fade-out and icon pulse. The static
 * `ToastsActivos` list is the shared state: adding or closing a toast calls `ReacomodarToasts`,
 * which lays out every toast on that screen in centred columns. `FormClosed` removes the toast,
 * re-lays out the rest and disposes its timers and fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace BelreVex.Ventanas_Disyuntivas.Dialogs
{
    public static class ToastNotifier
    {
        /// <summary>
        /// A toast is added just before it is shown and removed in `FormClosed`. Readers also skip
        /// any disposed entries.
        /// </summary>
        private static readonly List<ToastForm> ToastsActivos = new List<ToastForm>();

        /// <summary>
        /// All sizes are in pixels. The width clamp bounds the toast's width, and the padding and
        /// icon width are used in both the text measurement and the window size.
        /// </summary>
        private const int AnchoMinimo = 560;
        private const int AnchoMaximo = 960;
        private const int AltoEncabezado = 52;
        private const int AltoFranjaAcento = 7;
        private const int AnchoIcono = 82;
        private const int Relleno = 28;
        private const int MargenPantalla = 28;
        private const int Separacion = 18;
        private static readonly string[] PrefijosError = { "❌", "⛔" };
        /// <summary>
        /// Order matters because `TryQuitarPrefijo` takes the first match. The variation-selector
        /// forms come before the bare symbols; otherwise a leftover selector character would stay
        /// at the start of the message, since `TrimStart` does not remove it.
        /// </summary>
        private static readonly string[] PrefijosExito = { "✅", "✔️", "✔" };
        private static readonly string[] PrefijosAdvertencia = { "⚠️", "⚠" };

        /// <summary>
        /// Each toast records its screen's device name for layout, its normalized text for
        /// duplicate checks, the driver-alert flag and the target Y used by the entry slide.
        /// </summary>
        private sealed class ToastForm : Form
        {
            public string Pantalla { get; set; }
            public string MensajeNormalizado { get; set; }
            public bool EsAlertaDriver { get; set; }
            public int PosicionFinalY { get; set; }

            /// <summary>
            /// The toast appears without taking focus from the form the user is working in.
            /// </summary>
            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams parameters = base.CreateParams;
                    // OR-ing adds one class-style bit and one extended-style bit while keeping
                    // every style the base `Form` already set.
                    parameters.ClassStyle |= 0x00020000;
                    parameters.ExStyle |= 0x08000000;
                    return parameters;
                }
            }
        }

        /// <summary>
        /// If no visible non-toast form exists, the call returns and nothing is shown. `Invoke` is
        /// synchronous, so a background caller blocks until the toast is built.
        /// </summary>
        public static void Mostrar(string texto, int tiempoEnSegundos = 2)
        {
            Form formPrincipal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !(f is ToastForm));

            if (formPrincipal == null) return;

            if (formPrincipal.InvokeRequired)
                formPrincipal.Invoke(new Action(() => MostrarInterno(formPrincipal, texto, tiempoEnSegundos)));
            else
                MostrarInterno(formPrincipal, texto, tiempoEnSegundos);
        }

 private static void MostrarInterno(Form formPrincipal, string texto, int tiempoEnSegundos)
        {
            Color acento;
            string icono, mensaje;
            ClasificarMensaje(texto, out acento, out icono, out mensaje);

            // If only a prefix was supplied, for example "✅   ", the stripped text is empty and
            // this placeholder is shown instead.
            if (string.IsNullOrWhiteSpace(mensaje)) mensaje = "Sin detalle disponible.";

            // Normalization collapses whitespace and uppercases the text, so "error  de\nred" and
            // "ERROR DE RED" count as the same toast.
            string mensajeNormalizado = NormalizarMensaje(mensaje);
            bool esMensajeDriverSap = EsMensajeDriverSap(mensaje);

            // No repetir el mismo toast mientras todavía esté visible.
            if (ToastsActivos.Any(t =>
                !t.IsDisposed &&
                t.MensajeNormalizado == mensajeNormalizado))
            {
                // A duplicate is dropped silently and the caller receives no signal.
                return;
            }

            // Si ese toast ya está visible, no se agrega el aviso genérico de conexión.
            if (!esMensajeDriverSap &&
                EsMensajeGenericoConexionSap(mensaje) &&
                ToastsActivos.Any(t => !t.IsDisposed && t.EsAlertaDriver))
            {
                // Driver messages themselves are never suppressed here. For example, "Error de
                // conexion a HANA" is skipped while a driver alert is on screen.
                return;
            }

            // Four fonts are created per toast; all are disposed in `FormClosed`. The pulse font
            // is swapped into `lblIcono` by the icon timer.
            Font fuenteMensaje = new Font("Segoe UI", 16f, FontStyle.Regular);
            Font fuenteTitulo = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
            Font fuenteIcono = new Font("Segoe UI Emoji", 30f);
            Font fuenteIconoPulso = new Font("Segoe UI Emoji", 35f);
            Screen pantalla = Screen.FromControl(formPrincipal);
            // The target is 72% of the working width, clamped to 560–960. A 1920-wide screen gives
            // 1382, capped to 960; a 1024-wide screen gives 737.
            int anchoObjetivo = Math.Min(AnchoMaximo, Math.Max(AnchoMinimo, (int)(pantalla.WorkingArea.Width * 0.72)));
            // This value, 55% of the working height with a minimum of 230, bounds both the
            // measured text height and the total toast height. A 1080-high screen gives 594.
            int anchoMaximoMensaje = Math.Max(230, (int)(pantalla.WorkingArea.Height * 0.55));
            // A short single-line message (at most 110 characters, no newline) is capped at 760
            // px.
            int anchoToast = mensaje.Length <= 110 && !mensaje.Contains("\n") ? Math.Min(anchoObjetivo, 760) : anchoObjetivo;
            // With a toast width of 960, the text may use 960 - 56 - 82 = 822 px.
            int anchoTextoMaximo = anchoToast - Relleno * 2 - AnchoIcono;
            Size tamanoMensaje;

            using (Graphics medidor = Graphics.FromHwnd(IntPtr.Zero))
            {
                tamanoMensaje = TextRenderer.MeasureText(medidor, mensaje, fuenteMensaje, new Size(anchoTextoMaximo, anchoMaximoMensaje), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            }

            // The window shrinks to fit the measured text plus padding, icon and 20 px of slack,
            // but never below 560. Measured text 300 px wide gives 458, which is raised to 560.
            int anchoRealToast = Math.Max(AnchoMinimo, Math.Min(anchoToast, tamanoMensaje.Width + Relleno * 2 + AnchoIcono + 20));
            int altoCuerpo = Math.Max(105, tamanoMensaje.Height + 56);
            // Text that exceeds the height cap is clipped, and `AutoEllipsis` on `lblMensaje`
            // marks the cut.
            int altoToast = Math.Min(anchoMaximoMensaje, AltoEncabezado + AltoFranjaAcento + altoCuerpo);

            // The toast starts at opacity 0 so the entry timer can fade it in.
            ToastForm toast = new ToastForm
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                Size = new Size(anchoRealToast, altoToast),
                BackColor = Color.White,
                Opacity = 0
            };

            toast.Pantalla = pantalla.DeviceName;
            toast.MensajeNormalizado = mensajeNormalizado;
            toast.EsAlertaDriver = esMensajeDriverSap;

            // The region clips the window to a 12 px-radius rounded shape. The Paint handler below
            // draws the border 1 px inside it.
            toast.Region = new Region(CrearRectanguloRedondeado(new Rectangle(0, 0, anchoRealToast, altoToast), 12));

            Panel pnlEncabezado = new Panel { Dock = DockStyle.Top, Height = AltoEncabezado, BackColor = Color.FromArgb(246, 248, 251) };
            Label lblTitulo = new Label
            {
                Text = esMensajeDriverSap ? "SAP HANA · CONFIGURACION REQUERIDA" : ObtenerTitulo(acento),
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(43, 49, 58),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(28, 0, 0, 0),
                Font = fuenteTitulo
            };
            pnlEncabezado.Controls.Add(lblTitulo);

            Panel pnlAcento = new Panel { Dock = DockStyle.Top, Height = AltoFranjaAcento, BackColor = acento };

            Label lblIcono = new Label
            {
                Text = icono,
                Dock = DockStyle.Left,
                Width = AnchoIcono,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = fuenteIcono,
                ForeColor = acento,
                BackColor = Color.FromArgb(250, 251, 253)
            };

            Label lblMensaje = new Label
            {
                Text = mensaje,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = fuenteMensaje,
                ForeColor = Color.FromArgb(30, 36, 44),
                Padding = new Padding(6, 28, 28, 28),
                AutoEllipsis = true
            };

            toast.Paint += (s, e) =>
            {
                using (Pen pluma = new Pen(Color.FromArgb(205, 211, 220), 2f))
                using (GraphicsPath ruta = CrearRectanguloRedondeado(new Rectangle(1, 1, toast.Width - 3, toast.Height - 3), 12))
                {
                    e.Graphics.DrawPath(pluma, ruta);
                }
            };

            // Docking is applied starting from the last-added control. The stripe therefore takes
            // the top edge, the header sits below it, and the icon column docks left. The fill
            // label, added first, gets the remaining space.
            toast.Controls.Add(lblMensaje);
            toast.Controls.Add(lblIcono);
            toast.Controls.Add(pnlEncabezado);
            toast.Controls.Add(pnlAcento);

            var temporizador = new Timer
            {
                Interval = Math.Max(500, tiempoEnSegundos * 1000)
            };

            // At 16 ms per tick, opacity reaches 1 after 9 steps of 0.12. The 28 px drop is closed
            // at 4 px per tick in 7 steps.
            var animacionEntrada = new Timer
            {
                Interval = 16
            };

            var animacionSalida = new Timer
            {
                Interval = 22
            };

            var animacionIcono = new Timer
            {
                Interval = 340
            };

            bool iconoGrande = false;

            // The entry timer stops only when both the fade and the slide have finished.
            animacionEntrada.Tick += (s, e) =>
            {
                toast.Opacity = Math.Min(1, toast.Opacity + 0.12);

                if (toast.Top > toast.PosicionFinalY)
                    toast.Top = Math.Max(toast.PosicionFinalY, toast.Top - 4);

                if (toast.Opacity >= 1 && toast.Top <= toast.PosicionFinalY)
                    animacionEntrada.Stop();
            };

            animacionIcono.Tick += (s, e) =>
            {
                iconoGrande = !iconoGrande;
                lblIcono.Font = iconoGrande ? fuenteIconoPulso : fuenteIcono;
                lblIcono.ForeColor = iconoGrande ? ControlPaint.Light(acento, 0.22f) : acento;
            };

            // Each tick lowers opacity by 0.1 and moves the toast down 2 px, so it fades in 10
            // ticks (about 220 ms). `Close` then triggers the cleanup in `FormClosed`.
            animacionSalida.Tick += (s, e) =>
            {
                toast.Opacity = Math.Max(0, toast.Opacity - 0.1);
                toast.Top += 2;

                if (toast.Opacity <= 0)
                {
                    animacionSalida.Stop();
                    toast.Close();
                }
            };

            // The lifetime is counted from `Show`, so it overlaps the entry animation.
            temporizador.Tick += (s, e) =>
            {
                temporizador.Stop();
                animacionIcono.Stop();
                animacionSalida.Start();
            };

            // The location was already set by `ReacomodarToasts` before `Show`. That position
            // becomes the slide target, and the toast then starts 28 px lower.
            toast.Shown += (s, e) =>
            {
                toast.BringToFront();
                toast.PosicionFinalY = toast.Top;
                toast.Top += 28;
                animacionEntrada.Start();
                animacionIcono.Start();
            };

            // The remaining toasts on the same screen are re-laid out, so they close the gap left
            // by this one.
            toast.FormClosed += (s, e) =>
            {
                ToastsActivos.Remove(toast);
                ReacomodarToasts(pantalla);
                temporizador.Dispose();
                animacionEntrada.Dispose();
                animacionSalida.Dispose();
                animacionIcono.Dispose();
                fuenteMensaje.Dispose();
                fuenteTitulo.Dispose();
                fuenteIcono.Dispose();
                fuenteIconoPulso.Dispose();
                toast.Dispose();
            };

            // The toast is added first so the layout includes it. Its `Location` is set before
            // `Show` because `StartPosition` is `Manual`.
            ToastsActivos.Add(toast);
            ReacomodarToasts(pantalla);
            toast.Show();
            temporizador.Start();
        }

        /// <summary>
        /// Toasts on the given screen are packed in list order into columns, each fitting the
        /// working height minus both margins. The block of columns is centred horizontally, each
        /// column is centred vertically, and each toast is centred within its column's width. With
        /// an available height of 984 and toasts 200 px tall, the running heights are 200, 418,
        /// 636, 854 and then 1072, so the fifth toast starts a new column.
        /// </summary>
        private static void ReacomodarToasts(Screen pantalla)
        {
            List<ToastForm> activos = ToastsActivos.Where(t => !t.IsDisposed && t.Pantalla == pantalla.DeviceName).ToList();
            if (activos.Count == 0) return;

            int alturaDisponible = pantalla.WorkingArea.Height - MargenPantalla * 2;
            List<List<ToastForm>> columnas = new List<List<ToastForm>>();
            List<ToastForm> columnaActual = new List<ToastForm>();
            int alturaColumnaActual = 0;

            foreach (ToastForm toast in activos)
            {
                int alturaConNuevo = alturaColumnaActual + (columnaActual.Count > 0 ? Separacion : 0) + toast.Height;

                // The non-empty check means a toast taller than the available height still gets a
                // column of its own.
                if (columnaActual.Count > 0 && alturaConNuevo > alturaDisponible)
                {
                    columnas.Add(columnaActual);
                    columnaActual = new List<ToastForm>();
                    alturaColumnaActual = 0;
                }

                columnaActual.Add(toast);
                alturaColumnaActual += (columnaActual.Count > 1 ? Separacion : 0) + toast.Height;
            }

            columnas.Add(columnaActual);

            int anchoBloque = columnas.Sum(c => c.Max(t => t.Width)) + Separacion * (columnas.Count - 1);
            // The `Max` keeps at least a 28 px left margin; a block wider than the screen extends
            // past the right edge.
            int x = pantalla.WorkingArea.Left + Math.Max(MargenPantalla, (pantalla.WorkingArea.Width - anchoBloque) / 2);

            foreach (List<ToastForm> columna in columnas)
            {
                int anchoColumna = columna.Max(t => t.Width);
                int alturaColumna = columna.Sum(t => t.Height) + Separacion * (columna.Count - 1);
                int y = pantalla.WorkingArea.Top + Math.Max(MargenPantalla, (pantalla.WorkingArea.Height - alturaColumna) / 2);

                foreach (ToastForm toast in columna)
                {
                    toast.Location = new Point(x + (anchoColumna - toast.Width) / 2, y);
                    // Resetting the target lets a toast that is still sliding in head for its new
                    // slot.
                    toast.PosicionFinalY = y;
                    y += toast.Height + Separacion;
                }

                x += anchoColumna + Separacion;
            }
        }

        /// <summary>
        /// The title is chosen by comparing against the exact ARGB values set in
        /// `ClasificarMensaje`. If either side changes, the colour falls through to INFORMACION.
        /// </summary>
        private static string ObtenerTitulo(Color acento)
        {
            if (acento == Color.FromArgb(220, 53, 69)) return "ERROR · REQUIERE ATENCION";
            if (acento == Color.FromArgb(40, 167, 69)) return "PROCESO CORRECTO";
            if (acento == Color.FromArgb(255, 176, 32)) return "ADVERTENCIA";
            return "INFORMACION";
        }

        private static string NormalizarMensaje(string mensaje)
        {
            // An empty separator array splits on any whitespace. For example, "  hola\n mundo "
            // becomes "HOLA MUNDO", and null becomes an empty string.
            return string.Join(" ", (mensaje ?? string.Empty).Split(new char[0], StringSplitOptions.RemoveEmptyEntries)).Trim().ToUpperInvariant();
        }

        private static bool EsMensajeDriverSap(string mensaje)
        {
            string texto = NormalizarMensaje(mensaje);
            return texto.Contains("DRIVER DE SAP HANA") || texto.Contains("HDBODBC");
        }

        private static bool EsMensajeGenericoConexionSap(string mensaje)
        {
            string texto = NormalizarMensaje(mensaje);
            bool hablaDeSap = texto.Contains("SAP") || texto.Contains("HANA");
            bool hablaDeConexion = texto.Contains("CONEXION") || texto.Contains("CONECTAR") || texto.Contains("NO SE PUDO ESTABLECER");

            return hablaDeSap && hablaDeConexion;
        }

        /// <summary>
        /// Four 90° arcs are traced clockwise from the top-left corner, and `CloseFigure` joins
        /// them with the straight edges. The caller owns the returned path.
        /// </summary>
        private static GraphicsPath CrearRectanguloRedondeado(Rectangle area, int radio)
        {
            int diametro = radio * 2;
            GraphicsPath ruta = new GraphicsPath();
            ruta.StartFigure();
            ruta.AddArc(area.X, area.Y, diametro, diametro, 180, 90);
            ruta.AddArc(area.Right - diametro, area.Y, diametro, diametro, 270, 90);
            ruta.AddArc(area.Right - diametro, area.Bottom - diametro, diametro, diametro, 0, 90);
            ruta.AddArc(area.X, area.Bottom - diametro, diametro, diametro, 90, 90);
            ruta.CloseFigure();
            return ruta;
        }

        /// <summary>
        /// The checks run in the order error, success, then warning, and the first match wins. A
        /// prefix counts only at the start of the text after leading whitespace. The icon shown is
        /// always the canonical one for that class, whichever variant matched. Text with no
        /// recognised prefix, including null, is classed as information.
        /// </summary>
        private static void ClasificarMensaje(string textoOriginal, out Color acento, out string icono, out string mensajeSinPrefijo)
        {
            string texto = (textoOriginal ?? string.Empty).TrimStart();

            if (TryQuitarPrefijo(texto, PrefijosError, out mensajeSinPrefijo))
            {
                acento = Color.FromArgb(220, 53, 69);
                icono = "❌";
                return;
            }

            if (TryQuitarPrefijo(texto, PrefijosExito, out mensajeSinPrefijo))
            {
                acento = Color.FromArgb(40, 167, 69);
                icono = "✅";
                return;
            }

            if (TryQuitarPrefijo(texto, PrefijosAdvertencia, out mensajeSinPrefijo))
            {
                acento = Color.FromArgb(255, 176, 32);
                icono = "⚠️";
                return;
            }

            acento = Color.SteelBlue;
            icono = "ℹ️";
            mensajeSinPrefijo = texto;
        }

        private static bool TryQuitarPrefijo(string texto, string[] prefijos, out string resto)
        {
            foreach (string prefijo in prefijos)
            {
                // The ordinal comparison matches the exact code points, with no culture rules. The
                // first matching prefix in array order is removed, along with any whitespace after
                // it.
                if (texto.StartsWith(prefijo, StringComparison.Ordinal))
                {
                    resto = texto.Substring(prefijo.Length).TrimStart();
                    return true;
                }
            }

            resto = texto;
            return false;
        }
    }
}
