/*
 * Adds small animations to WinForms controls. Forms fade in on first show; buttons and panels
 * shift their back colour on hover; text boxes and combo boxes do so on focus. Controls of at
 * least 120 × 35 slide up 10 px when they become visible, and Shake provides a horizontal jitter.
 * Wire walks a control tree, skips any control excluded by its own or an ancestor's tag or name,
 * and marks each control it wires so later calls add no handlers again. Colour animations and
 * Shake share one timer per control, so starting one stops the previous; AnimateY and the fade use
 * their own timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace BelreVex.UI
{
    /// <summary>
    /// Zenlanix Motion - "solo si se nota".
    /// - Fade-in al mostrar forms
    /// - Hover suave en Button/Panel (back color)
    /// - Focus glow en TextBox/ComboBox
    /// - Entrada suave al hacer visible (Panel de detalle / grids)
    ///
    /// IMPORTANTE: Este helper NO se conecta controles dinámicos a eventos.
    /// Se aplica 1 sola vez por control y se marca con Tag.
    /// </summary>
    public static class ZenlanixMotion
    {
        /// <summary>
        /// The marker is appended to a string Tag after a pipe and detected with Contains.
        /// </summary>
        private const string TAG_KEY = "FS_MOTION";

        /// <summary>
        /// At 15 ms per tick, a 160 ms animation has 10 steps.
        /// </summary>
        private const int TICK = 15; // ms (más fluido)

        // Timers por control (hover/focus)
        private static readonly Dictionary<Control, Timer> _timers = new Dictionary<Control, Timer>();

        // Controls whose Tag holds a non-string object are marked here instead of in Tag.
        private static readonly ConditionalWeakTable<Control, object> _wired = new ConditionalWeakTable<Control, object>();

        /// <summary>
        /// An excluded root is ignored entirely. The root only receives the form fade; hover, focus
        /// and entry effects go to its descendants.
        /// </summary>
        public static void Wire(Control root)
        {
            if (root == null) return;

            if (IsMotionExcluded(root))
                return;

            // Fade-in cuando sea Form
            if (root is Form f)
                AttachFormFadeIn(f);

            // Recorre recursivo (sin conectar a dinámicos)
            WireRecursive(root);
        }

        /// <summary>
        /// Shake suave (para error). Úsalo sólo en tu catch de login si quieres.
        /// </summary>
        public static void Shake(Control c, int px = 10, int ms = 280)
        {
            // Offset is sin(p·8π) · px · (1 − p), which gives four full oscillations whose
            // amplitude shrinks linearly to zero. After steps + 1 ticks the original location is
            // restored. The shared per-control timer is used, so starting a colour animation on
            // the same control stops the shake.
            if (c == null) return;

            Point orig = c.Location;
            int steps = Math.Max(1, ms / TICK);
            int i = 0;

            StartTimer(c, t =>
            {
                double p = (double)i / steps;
                int offset = (int)(Math.Sin(p * Math.PI * 8) * px * (1.0 - p));
                c.Location = new Point(orig.X + offset, orig.Y);
                i++;
                if (i > steps)
                {
                    c.Location = orig;
                    StopTimer(c);
                }
            });
        }

        // ============================================================
        // Privados
        // ============================================================

        private static void WireRecursive(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // An excluded control's whole subtree is skipped, because the recursion below is
                // not reached.
                if (IsMotionExcluded(c))
                    continue;

                AttachCommon(c);

                if (c.HasChildren)
                    WireRecursive(c);
            }
        }

        private static void AttachFormFadeIn(Form f)
        {
            // A form that already carries the marker is left as it is.
            if (f.Tag != null && f.Tag.ToString().Contains(TAG_KEY)) return;

            // Si ya está visible, no animar (evitar parpadeos raros)
            if (f.Visible || f.IsHandleCreated)
            {
                // A form that is already shown or has a handle gets full opacity and no fade, only
                // the marker.
                f.Opacity = 1;
                f.Tag = (f.Tag?.ToString() + "|FS_MOTION");
                return;
            }

            // The form starts invisible. On Shown, opacity rises by 1/14 per 15 ms tick until it
            // reaches 1, and then the timer is disposed.
            f.Opacity = 0;

            f.Shown += (s, e) =>
            {
                int steps = 14; // ~210ms
                int i = 0;

                var timer = new Timer { Interval = TICK };
                timer.Tick += (ss, ee) =>
                {
                    i++;
                    f.Opacity = Math.Min(1.0, i / (double)steps);
                    if (i >= steps)
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                };
                timer.Start();
            };

            // The Tag becomes a string: any previous value is replaced by its ToString text plus
            // the marker.
            f.Tag = (f.Tag?.ToString() + "|FS_MOTION");
        }

        private static void AttachCommon(Control c)
        {
            if (IsMotionExcluded(c)) return;
            if (c.Tag != null && c.Tag.ToString().Contains(TAG_KEY)) return;
            // Controls whose non-string Tag cannot carry the marker are recognised through the
            // weak table instead.
            if (_wired.TryGetValue(c, out _)) return;

            // --- Hover (Button) sin conectar a dinámicos ---
            if (c is Button)
            {
                // The hover colour is fixed at wiring time, 35% toward SteelBlue; black becomes
                // (24, 45, 63). Leaving returns to the colour the control had when it was wired.
                AttachHoverColor(c, c.BackColor, Blend(c.BackColor, Color.SteelBlue, 0.35f));
            }

            // --- Hover (Panel) más sutil ---
            if (c is Panel)
            {
                // Panels get a faint 8% blend toward white.
                AttachHoverColor(c, c.BackColor, Blend(c.BackColor, Color.White, 0.08f));
            }

            // --- Focus glow (TextBox/ComboBox) ---
            if (c is TextBox || c is ComboBox)
            {
                // The focus colour is 25% toward SteelBlue, and leaving restores the colour from
                // wiring time.
                AttachFocusGlow(c, c.BackColor, Blend(c.BackColor, Color.SteelBlue, 0.25f));
            }

            // --- Entrada suave cuando se vuelve visible ---
            c.VisibleChanged += (s, e) =>
            {
                // Runs each time the control becomes visible, not only the first time.
                if (!c.Visible) return;

                // En grids suele haber demasiados controles; filtra por tamaño razonable
                if (c.Width < 120 || c.Height < 35) return;

                Point startLoc = c.Location;
                // The control is moved 10 px down, then AnimateY slides it back to its original Y
                // over 160 ms.
                c.Location = new Point(startLoc.X, startLoc.Y + 10);

                AnimateY(c, startLoc.Y, 160);
            };

            // String or null Tags get the marker appended; any other Tag object stays untouched
            // and the control goes into the weak table.
            if (c.Tag == null || c.Tag is string)
                c.Tag = (c.Tag?.ToString() + "|FS_MOTION");
            else
                _wired.Add(c, TAG_KEY);
        }

        /// <summary>
        /// Controls with a fully transparent back colour get no hover handlers.
        /// </summary>
        private static void AttachHoverColor(Control c, Color from, Color to)
        {
            // Sin hover en controles transparentes
            if (c.BackColor.A == 0)
                return;

            // Each animation starts from the current BackColor, so an interrupted animation
            // continues from the colour it had reached.
            c.MouseEnter += (s, e) => AnimateBackColor(c, c.BackColor, to, 160);
            c.MouseLeave += (s, e) => AnimateBackColor(c, c.BackColor, from, 180);
        }

        private static void AttachFocusGlow(Control c, Color normal, Color focus)
        {
            c.Enter += (s, e) => AnimateBackColor(c, c.BackColor, focus, 140);
            c.Leave += (s, e) => AnimateBackColor(c, c.BackColor, normal, 180);
        }

        // ============================================================
        // Animación genérica por timer (por control)
        // ============================================================

        internal static void AnimateBackColor(Control c, Color a, Color b, int ms)
        {
            // Ticks run i from 0 to steps, so the first tick shows colour a and the tick at i =
            // steps shows b. The timer stops on the tick after that.
            int steps = Math.Max(1, ms / TICK);
            int i = 0;

            StartTimer(c, t =>
            {
                double p = EaseOutCubic(i / (double)steps);
                c.BackColor = Lerp(a, b, p);
                i++;
                if (i > steps) StopTimer(c);
            });
        }

        /// <summary>
        /// Uses its own timer outside the shared dictionary, so it can run alongside a colour
        /// animation. At i = steps, p is 1 and the control lands on targetY; values in between are
        /// truncated.
        /// </summary>
        internal static void AnimateY(Control c, int targetY, int ms)
        {
            int startY = c.Location.Y;
            int steps = Math.Max(1, ms / TICK);
            int i = 0;

            var timer = new Timer { Interval = TICK };
            timer.Tick += (s, e) =>
            {
                if (c.IsDisposed)
                {
                    timer.Stop();
                    timer.Dispose();
                    return;
                }
                double p = EaseOutCubic(i / (double)steps);
                int y = (int)(startY + (targetY - startY) * p);
                c.Location = new Point(c.Location.X, y);
                i++;
                if (i > steps)
                {
                    timer.Stop();
                    timer.Dispose();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Stops any running animation for this control before starting the new one. The tick
        /// callback receives the timer, and the timer stops itself once the control is disposed.
        /// </summary>
        internal static void StartTimer(Control c, Action<Timer> tick)
        {
            StopTimer(c);

            var timer = new Timer { Interval = TICK };
            _timers[c] = timer;

            timer.Tick += (s, e) =>
            {
                if (c.IsDisposed)
                {
                    timer.Stop();
                    timer.Dispose();
                    return;
                }
                tick(timer);
            };

            timer.Start();
        }

        /// <summary>
        /// Removes the control's timer from the dictionary before stopping and disposing it, and
        /// ignores any exception while doing so.
        /// </summary>
        internal static void StopTimer(Control c)
        {
            if (_timers.TryGetValue(c, out var t))
            {
                _timers.Remove(c);
                try
                {
                    t.Stop();
                    t.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Computes 1 − (1 − t)³ with t clamped to 0..1; t = 0.5 gives 0.875.
        /// </summary>
        internal static double EaseOutCubic(double t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            t = 1 - t;
            return 1 - (t * t * t);
        }

        /// <summary>
        /// Interpolates only red, green and blue and keeps a's alpha; channel values are truncated.
        /// </summary>
        internal static Color Lerp(Color a, Color b, double t)
        {
            int r = (int)(a.R + (b.R - a.R) * t);
            int g = (int)(a.G + (b.G - a.G) * t);
            int bb = (int)(a.B + (b.B - a.B) * t);
            return Color.FromArgb(a.A, r, g, bb);
        }

        /// <summary>
        /// Does the same as Lerp, but clamps the amount to 0..1 first.
        /// </summary>
        internal static Color Blend(Color a, Color b, float amount)
        {
            if (amount < 0) amount = 0;
            if (amount > 1) amount = 1;

            int r = (int)(a.R + (b.R - a.R) * amount);
            int g = (int)(a.G + (b.G - a.G) * amount);
            int bb = (int)(a.B + (b.B - a.B) * amount);
            return Color.FromArgb(a.A, r, g, bb);
        }

        /// <summary>
        /// Walks from the control up through its parents. It is excluded if any of them has a Tag
        /// containing FS_NO_THEME, in any letter case, or is named panelDefectos.
        /// </summary>
        internal static bool IsMotionExcluded(Control c)
        {
            for (Control x = c; x != null; x = x.Parent)
            {
                string tag = x.Tag == null ? "" : x.Tag.ToString();
                if (tag.IndexOf("FS_NO_THEME", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (string.Equals(x.Name, "panelDefectos", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
