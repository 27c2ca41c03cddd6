/*
 * Resizes a form to a fraction of the primary screen, places it near the right edge, and scales
 * every descendant control's bounds and font from the layout recorded on the first call. Original
 * bounds and font sizes are stored once per form in a LayoutStore kept in a ConditionalWeakTable.
 * Repeated calls therefore scale from the same originals instead of compounding. ApplyScale walks
 * the control tree while the form's layout is suspended, scaling positions and sizes by separate
 * horizontal and vertical factors. It uses the smaller factor for fonts and ComboBox item heights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace BelreVex.UI
{
    /// <summary>
    /// Escalado "responsive" seguro para WinForms sin depender de AutoScaleMode.
    /// Escala:
    /// - Location / Size de controles
    /// - Fuentes (acotadas con un mínimo)
    /// - ItemHeight de ComboBox
    /// </summary>
    public static class ZenlanixFormScaler
    {
        /// <summary>
        /// Stored marks that the snapshot was taken. Original maps each control to its bounds and
        /// font size at that moment.
        /// </summary>
        private sealed class LayoutStore
        {
            public bool Stored;
            public readonly Dictionary<Control, LayoutInfo> Original = new Dictionary<Control, LayoutInfo>();
        }

        private sealed class LayoutInfo
        {
            public Rectangle Bounds;
            public float FontSize;
        }

        /// <summary>
        /// Keyed weakly by form, so a store does not keep its form alive and disappears with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, LayoutStore> _stores = new ConditionalWeakTable<Form, LayoutStore>();

        /// <summary>
        /// Invalid arguments fall back: a non-positive base size becomes 1920 × 1080, a fraction of
        /// 0 or less becomes 0.5, and above 1 becomes 1.
        /// </summary>
        public static void ScaleToScreenFraction(Form form, int baseWidth = 1920, int baseHeight = 1080, float fraction = 0.50f, bool useWorkingArea = true)
        {
            if (form == null) return;
            if (baseWidth <= 0) baseWidth = 1920;
            if (baseHeight <= 0) baseHeight = 1080;
            if (fraction <= 0f) fraction = 0.50f;
            if (fraction > 1f) fraction = 1f;

            var store = _stores.GetOrCreateValue(form);
            // Only the first call records the layout. Controls added later have no entry and are
            // not resized, although their children are still visited.
            if (!store.Stored)
            {
                StoreOriginalLayout(form, store.Original);
                store.Stored = true;
            }

            // Only the primary screen is used, either its working area (excluding the taskbar) or
            // its full bounds.
            Rectangle screen = useWorkingArea ? Screen.PrimaryScreen.WorkingArea : Screen.PrimaryScreen.Bounds;

            int newW = (int)Math.Round(screen.Width * fraction);
            int newH = (int)Math.Round(screen.Height * fraction);

            // The window is never smaller than 400 × 300, whatever the fraction.
            if (newW < 400) newW = 400;
            if (newH < 300) newH = 300;

            // Posiciona la ventana al lado derecho de la pantalla principal
            form.StartPosition = FormStartPosition.Manual;
            int dockMargin = 20;
            // Example: a 1920 × 1040 working area at the origin with fraction 0.5 gives 960 × 520,
            // left = 1920 − 960 − 20 = 940, and top = (1040 − 520) / 2 = 260.
            int newLeft = screen.Right - newW - dockMargin;
            int newTop  = screen.Top + (screen.Height - newH) / 2;
            form.Location = new Point(newLeft, newTop);
            form.Size = new Size(newW, newH);

            // Factors compare the new window size to the base design size; 960 / 1920 = 0.5 and
            // 520 / 1080 ≈ 0.481.
            float sx = (float)newW / (float)baseWidth;
            float sy = (float)newH / (float)baseHeight;

            // Evitar flicker
            form.SuspendLayout();
            try
            {
                ApplyScale(form, store.Original, sx, sy);
            }
            finally
            {
                // ResumeLayout(true) runs the layout deferred while the children were being moved.
                form.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Records bounds and font size depth-first for every descendant. Existing entries are
        /// kept, and 8 pt is used when a control has no font.
        /// </summary>
        private static void StoreOriginalLayout(Control parent, Dictionary<Control, LayoutInfo> dict)
        {
            foreach (Control c in parent.Controls)
            {
                if (!dict.ContainsKey(c))
                {
                    dict[c] = new LayoutInfo
                    {
                        Bounds = c.Bounds,
                        FontSize = (c.Font != null ? c.Font.Size : 8f)
                    };
                }

                if (c.HasChildren)
                    StoreOriginalLayout(c, dict);
            }
        }

        private static void ApplyScale(Control parent, Dictionary<Control, LayoutInfo> dict, float sx, float sy)
        {
            foreach (Control c in parent.Controls)
            {
                if (dict.TryGetValue(c, out var info))
                {
                    Rectangle b = info.Bounds;

                    // Example: original (100, 50, 200, 30) with sx 0.5 and sy 0.481 becomes (50,
                    // 24, 100, 14).
                    int x = (int)Math.Round(b.X * sx);
                    int y = (int)Math.Round(b.Y * sy);
                    int w = (int)Math.Round(b.Width * sx);
                    int h = (int)Math.Round(b.Height * sy);

                    c.SetBounds(x, y, w, h);

                    // === Fuentes: escalar ligeramente con mínimo para no deformar ===
                    float scale = Math.Min(sx, sy);   // que no se deforme si la pantalla es muy distinta
                    // Fonts use the smaller factor so text keeps its proportions, with a 6 pt
                    // floor; 9 pt × 0.481 = 4.33 is raised to 6.
                    float newFont = Math.Max(6.0f, info.FontSize * scale);
                    if (c.Font != null)
                        c.Font = new Font(c.Font.FontFamily, newFont, c.Font.Style);

                    // === ComboBox: garantizar que el texto seleccionado se vea ===
                    if (c is ComboBox cb)
                    {
                        // Asegura buen alto visual para items
                        int desired = (int)Math.Round(28 * Math.Min(sx, sy));
                        // Item height is 28 × the smaller factor with a floor of 16; a factor of
                        // 0.481 gives 13, raised to 16. Box height is then at least 22.
                        cb.ItemHeight = Math.Max(16, desired);

                        if (cb.Height < cb.ItemHeight + 6)
                            cb.Height = cb.ItemHeight + 6;

                        cb.Invalidate();
                    }
                }

                // Recursion happens whether or not this control had a stored entry.
                if (c.HasChildren)
                    ApplyScale(c, dict, sx, sy);
            }
        }
    }
}
