/*
 * Draws a horizontal progress bar on a WinForms Panel: a green OK segment from the left edge, a
 * red scrap segment right after it, and three outlined captions for OK, overall progress and
 * scrap. Each panel's data lives in a private State object stored in its Tag, which Attach creates
 * while hooking the Paint handler. UpdateFromWorkOrder sums plan, OK and scrap columns from a
 * DataTable and turns them into fractions of the plan. StartAnim then eases the drawn fractions
 * toward those targets on a WinForms timer, invalidating the panel on each tick. Panel_Paint reads
 * only State, so counts and captions change at once while segment widths follow the animation.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Reflection;

namespace BelreVex.UI
{
    /// <summary>
    /// Barra de avance (tipo porcentaje) para PelmeRo KPI.
    /// - Centro: Avance (OK + SCRAP)
    /// - Izquierda: OK
    /// - Derecha: SCRAP
    /// Agrega animación suave (easing) entre estados.
    /// </summary>
    public static class ZenlanixFillBar
    {
        // Tamaños "base" de fuente
        private const float BASE_SIDE_FONT = 9f;
        /// <summary>
        /// Both base sizes are also passed to CreateResponsiveFont as the minimum, so captions can
        /// only grow from them, up to 15 and 18 points.
        /// </summary>
        private const float BASE_CENTER_FONT = 11f;

        // timers (milisegundos)
        private const int TICK_MS = 15;
        /// <summary>
        /// With a 15 ms tick, one animation runs 220 / 15 = 14 ticks under integer division, about
        /// 210 ms.
        /// </summary>
        private const int ANIM_MS = 220;

        // ===== Paleta SQUARE TRAZABILIDAD (PelmeRo-like) =====
        private static readonly Color BG        = ZenlanixTheme.C_PanelBg;
        /// <summary>
        /// Background, empty-track and border colours are read from ZenlanixTheme once, when this
        /// class is first used.
        /// </summary>
        private static readonly Color TRACK     = ZenlanixTheme.C_InputBg;
        private static readonly Color BORDER    = ZenlanixTheme.C_HeaderBlue;

        // OK: verde suave
        private static readonly Color OKC       = Color.FromArgb(46, 139, 87); // SeaGreen-like
        // SCRAP: rojo coral
        private static readonly Color SCRC      = Color.FromArgb(200, 60, 60);
        private static readonly Color TEXTW = Color.White;
        /// <summary>
        /// Semi-transparent black used for the four offset copies drawn behind each caption to
        /// outline it.
        /// </summary>
        private static readonly Color SHADOW    = Color.FromArgb(180, 0, 0, 0);

        /// <summary>
        /// Per-panel data kept in Panel.Tag: the fractions currently drawn, the fractions being
        /// animated toward, the raw summed counts, and the animation timer.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Fractions of the track width, 0 to 1, that Panel_Paint actually fills; only the
            /// animation tick or a non-animated Clear changes them.
            /// </summary>
            public float okNow, scrNow;
            public float okTarget, scrTarget;
            /// <summary>
            /// Raw, unclamped column sums; used for the caption percentages and the end-marker
            /// colour.
            /// </summary>
            public int plan, ok, scr;

            /// <summary>
            /// Created by the first StartAnim call and reused by every later animation on the same
            /// panel.
            /// </summary>
            public Timer timer;
        }

        /// <summary>
        /// Prepares a panel for drawing. The Paint handler is hooked only when a new State is
        /// created, so repeated calls add no second handler. A Tag holding any other object is
        /// replaced by the State.
        /// </summary>
        public static void Attach(Panel panel)
        {
            if (panel == null) return;
            EnableDoubleBuffer(panel);

            var st = panel.Tag as State;
            if (st == null)
            {
                st = new State();
                panel.Tag = st;
                panel.Paint += Panel_Paint;
            }

            // Forzar look
            panel.BackColor = BG;
        }

        /// <summary>
        /// Lee SUM(FGCantPlan/OK/SCR) desde DataTable dtWorkOrder y anima el relleno.
        /// </summary>
        public static void UpdateFromWorkOrder(Panel panel, DataTable dtWorkOrder)
        {
            if (panel == null) return;
            // Attaching here lets callers update a panel that was never attached explicitly.
            Attach(panel);

            var st = (State)panel.Tag;

            // SumCol returns 0 for a null or empty table or a missing column, so with no data the
            // plan is 0 and both targets stay 0.
            int plan = SumCol(dtWorkOrder, "FGCantPlan");
            int ok   = SumCol(dtWorkOrder, "FGCantOK");
            int scr  = SumCol(dtWorkOrder, "FGCantScr");

            // Raw counts are stored before the targets are computed; the next paint shows the new
            // text even while the fill is still animating.
            st.plan = plan;
            st.ok = ok;
            st.scr = scr;

            // PelmeRo-like progress:
            // - OK: solo cantidad OK / WO
            // - SCR: solo cantidad SCR / WO
            // - WO Avance: OK + SCR / WO
            float okTarget = 0f;
            float scrTarget = 0f;

            // A plan of 0 or less leaves both targets at 0, so no segment is drawn.
            if (plan > 0)
            {
                // Each fraction is clamped to 0..1 on its own before the two are checked together.
                float okRaw = Math.Max(0f, Math.Min(1f, (float)ok / (float)plan));
                float scrRaw = Math.Max(0f, Math.Min(1f, (float)scr / (float)plan));

                okTarget = okRaw;
                scrTarget = scrRaw;

                // Protección: nunca permitir que la suma de segmentos supere 100%.
                // Esto evita desbordes visuales si por error OK + SCR es mayor que el Plan.
                float sum = okTarget + scrTarget;
                // Example: plan 100, OK 80, scrap 40 gives 0.8 and 0.4, sum 1.2, so the targets
                // become 0.667 and 0.333 and fill the track exactly. The captions still show 80%
                // and 40%.
                if (sum > 1f)
                {
                    okTarget = okTarget / sum;
                    scrTarget = scrTarget / sum;
                }
            }

            st.okTarget = okTarget;
            st.scrTarget = scrTarget;

            // The animation starts from whatever fractions are currently drawn, so an update
            // during a running animation continues from the bar's present position.
            StartAnim(panel, st);
        }

        private static void Panel_Paint(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            var st = p.Tag as State;
            // Panels whose Tag holds no State are left to their default painting.
            if (st == null) return;

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            int w = p.ClientSize.Width;
            int h = p.ClientSize.Height;
            // Client areas of 2 px or less are skipped because the padded track would have no
            // positive size.
            if (w <= 2 || h <= 2) return;

            // padding y track area
            int pad = Math.Max(6, Math.Min(12, h / 8));
            // Padding is h / 8 kept within 6..12; h = 40 gives 5, raised to 6, and h = 120 gives
            // 12. The outer rectangle is 1 px smaller so the border drawn with DrawRectangle stays
            // inside the client area.
            Rectangle outer = new Rectangle(0, 0, w - 1, h - 1);
            // The track is inset by the padding on every side; w = 400, h = 40, pad 6 gives a 387
            // × 27 track at (6, 6).
            Rectangle track = new Rectangle(pad, pad, (w - 1) - pad * 2, (h - 1) - pad * 2);

            // fondo
            using (var b = new SolidBrush(BG))
                e.Graphics.FillRectangle(b, outer);

            // track
            using (var b = new SolidBrush(TRACK))
                e.Graphics.FillRectangle(b, track);

            // ===== Segmentos OK y SCRAP: cada uno usa su cantidad contra el WO =====
            // OK: OKCantidad / WO
            // SCR: SCRCantidad / WO
            int okWidth  = (int)Math.Round(track.Width * st.okNow);
            // Widths come from the animated fractions; 387 × 0.667 rounds to 258 px.
            int scrWidth = (int)Math.Round(track.Width * st.scrNow);

            // OK segment (izquierda)
            if (okWidth > 0)
            {
                // The OK segment always starts at the track's left edge.
                using (var b = new SolidBrush(OKC))
                    e.Graphics.FillRectangle(b, track.X, track.Y, okWidth, track.Height);
            }

            // SCR segment (derecha del OK)
            if (scrWidth > 0)
            {
                // Scrap begins where the drawn OK segment ends. Because the targets sum to at most
                // 1, the two segments together stay within the track width, apart from rounding.
                using (var b = new SolidBrush(SCRC))
                    e.Graphics.FillRectangle(b, track.X + okWidth, track.Y, scrWidth, track.Height);
            }

            // --- Línea vertical al final del track (verde cuando OK + SCRAP alcanza el WO) ---
            Color lineColor = (st.plan > 0 && (st.ok + st.scr) >= st.plan)
                ? OKC
                : Color.FromArgb(120, 120, 120);
            // The marker colour is chosen from the raw counts, not the animated widths. It turns
            // green once OK + scrap reaches the plan, even before the fill finishes, and is grey
            // otherwise.
            using (var pen = new Pen(lineColor, 3f))
            {
                // The marker sits on the track's last pixel column and is inset 2 px at the top
                // and 3 px at the bottom.
                int x = track.Right - 1;
                e.Graphics.DrawLine(pen, x, track.Top + 2, x, track.Bottom - 3);
            }

            // borde
            using (var pen = new Pen(BORDER, 2f))
                e.Graphics.DrawRectangle(pen, outer);

            // ===== textos (con fuente adaptable) =====
            double totalPct = st.plan > 0 ? ((double)(st.ok + st.scr) / st.plan) * 100.0 : 0.0;
            // Percentages use raw counts and are not capped, so plan 100, OK 80, scrap 40 shows WO
            // AVANCE 120% while the bar is just full.
            double okPct = st.plan > 0 ? ((double)st.ok / st.plan) * 100.0 : 0.0;
            double scrPct = st.plan > 0 ? ((double)st.scr / st.plan) * 100.0 : 0.0;

            // Formato:
            // OK: ok% + cantidad de OK
            // WO: avance total (OK + SCRAP) / Plan
            // SCRAP: scrap% + cantidad de scrap
            string leftText = $"OK {okPct:0.#}% ({st.ok})";
            // The "0.#" format keeps at most one decimal: 66.666 shows as 66.7 and 50 as 50.
            string centerText = $"WO AVANCE {totalPct:0.#}%";
            string rightText = $"SCRAP {scrPct:0.#}% ({st.scr})";

            // The track is split into three equal columns. Captions are placed in those columns
            // regardless of segment widths, so text is drawn over the fill.
            float third = track.Width / 3f;
            RectangleF leftRect  = new RectangleF(track.X, track.Y, third, track.Height);
            RectangleF centerRect= new RectangleF(track.X + third, track.Y, third, track.Height);
            RectangleF rightRect = new RectangleF(track.X + (third * 2), track.Y, third, track.Height);

            // Indicadores de color para que el operador identifique cada métrica
            using (Font fs = CreateResponsiveFont(track.Height, BASE_SIDE_FONT, BASE_SIDE_FONT, 15f))
            using (Font fc = CreateResponsiveFont(track.Height, BASE_CENTER_FONT, BASE_CENTER_FONT, 18f))
            using (Brush shadow = new SolidBrush(SHADOW))
            using (Brush txt = new SolidBrush(TEXTW))
            using (Brush okBr = new SolidBrush(OKC))
            using (Brush scrBr = new SolidBrush(SCRC))
            {
                // Tamaño del cuadro de color (responsivo)
                float chipW = Math.Max(10f, Math.Min(16f, track.Height * 0.34f));
                // The chip side is 0.34 × track height, kept within 10..16 and centred vertically;
                // a 27 px track gives 9.18, raised to 10.
                float chipY = track.Y + (track.Height - chipW) / 2f;
                // Chips sit 8 px into the left and right columns. The left caption is shifted 24
                // px so it clears a chip of up to 16 px.
                DrawLegendChip(e.Graphics, okBr, leftRect.X + 8f, chipY, chipW, chipW);
                DrawLegendChip(e.Graphics, scrBr, rightRect.X + 8f, chipY, chipW, chipW);

                // Texto desplazado a la derecha (deja espacio al cuadro)
                DrawLeftOutlined(e.Graphics, leftText, fs, txt, shadow, new RectangleF(leftRect.X + 24f, leftRect.Y, leftRect.Width - 24f, leftRect.Height));
                DrawCenteredOutlined(e.Graphics, centerText, fc, txt, shadow, centerRect);
                // The right caption is right-aligned 10 px in from the end of its column, away
                // from the chip at the column's left side.
                DrawRightOutlined(e.Graphics, rightText, fs, txt, shadow, new RectangleF(rightRect.X, rightRect.Y, rightRect.Width - 10f, rightRect.Height));
            }
        }

        /// <summary>
        /// Together with the left and right variants below, this differs only in horizontal
        /// alignment; all three centre the text vertically.
        /// </summary>
        private static void DrawCenteredOutlined(Graphics g, string text, Font font, Brush brText, Brush brShadow, RectangleF rect)
        {
            StringFormat sf = new StringFormat()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            DrawOutlinedString(g, text, font, brText, brShadow, rect, sf);
        }

        private static void DrawLeftOutlined(Graphics g, string text, Font font, Brush brText, Brush brShadow, RectangleF rect)
        {
            StringFormat sf = new StringFormat()
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center
            };
            DrawOutlinedString(g, text, font, brText, brShadow, rect, sf);
        }

        private static void DrawRightOutlined(Graphics g, string text, Font font, Brush brText, Brush brShadow, RectangleF rect)
        {
            StringFormat sf = new StringFormat()
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Center
            };
            DrawOutlinedString(g, text, font, brText, brShadow, rect, sf);
        }

        /// <summary>
        /// Draws the text four times in the shadow brush, shifted 1 px left, right, up and down,
        /// then once in the text brush on top. The text must be drawn last or the shadow would
        /// cover it.
        /// </summary>
        private static void DrawOutlinedString(Graphics g, string text, Font font, Brush brText, Brush brShadow, RectangleF rect, StringFormat sf)
        {
            RectangleF r2 = rect;
            r2.X -= 1f; g.DrawString(text, font, brShadow, r2, sf);
            r2 = rect; r2.X += 1f; g.DrawString(text, font, brShadow, r2, sf);
            r2 = rect; r2.Y -= 1f; g.DrawString(text, font, brShadow, r2, sf);
            r2 = rect; r2.Y += 1f; g.DrawString(text, font, brShadow, r2, sf);
            g.DrawString(text, font, brText, rect, sf);
        }

        /// <summary>
        /// Fills the chip, then outlines it with a 1 px dark pen; DrawRectangle with the same width
        /// and height reaches one pixel past the fill on the right and bottom.
        /// </summary>
        private static void DrawLegendChip(Graphics g, Brush br, float x, float y, float w, float h)
        {
            var r = new RectangleF(x, y, w, h);
            g.FillRectangle(br, r);
            using (Pen pen = new Pen(Color.FromArgb(200, 0, 0, 0), 1f))
                g.DrawRectangle(pen, x, y, w, h);
        }

        /// <summary>
        /// Scales by track height over 15 px, then clamps. For a 27 px track, base 11 gives 19.8,
        /// capped at 18, and base 9 gives 16.2, capped at 15. A 12 px track gives 8.8, raised to
        /// the minimum 11. The caller disposes the returned font.
        /// </summary>
        private static Font CreateResponsiveFont(int trackHeight, float baseSize, float minSize, float maxSize)
        {
            // Escala proporcional al alto del track vs 15px
            float scale = trackHeight / 15f;
            float size = baseSize * scale;
            if (size < minSize) size = minSize;
            if (size > maxSize) size = maxSize;
            return new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point);
        }

        private static void StartAnim(Panel panel, State st)
        {
            if (st.timer == null)
            {
                st.timer = new Timer();
                st.timer.Interval = TICK_MS;
            }

            // ANIM_MS / TICK_MS = 14, with at least one step if the constants change.
            int steps = Math.Max(1, ANIM_MS / TICK_MS);
            int i = 0;

            // Start values are captured in the closure, so each tick interpolates from the
            // position at the moment this animation began.
            float okStart = st.okNow, scrStart = st.scrNow;

            st.timer.Stop();
            // The handler is declared as null first so the lambda can refer to itself and
            // unsubscribe when it finishes.
            EventHandler h = null;

            h = (s, e) =>
            {
                i++;
                // t runs 1/14, 2/14 … 1 over the ticks, so the first tick already moves the bar.
                float t = i / (float)steps;

                float eased = EaseOutCubic(t);

                // Targets are read from State on every tick, so they are the values set before
                // this call.
                st.okNow  = Lerp(okStart,  st.okTarget,  eased);
                st.scrNow = Lerp(scrStart, st.scrTarget, eased);

                panel.Invalidate();

                if (i >= steps)
                {
                    // The last step snaps exactly to the targets so no rounding remainder is left
                    // in the drawn fractions.
                    st.okNow = st.okTarget;
                    st.scrNow = st.scrTarget;
                    panel.Invalidate();
                    st.timer.Stop();
                    // Unsubscribing lets the reused timer take a fresh handler on the next
                    // StartAnim call.
                    st.timer.Tick -= h;
                }
            };

            st.timer.Tick += h;
            st.timer.Start();
        }

        /// <summary>
        /// Computes 1 − (1 − t)³ with t clamped to 0..1; t = 0.5 gives 0.875, so most of the
        /// movement happens early.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            float x = 1f - t;
            return 1f - (x * x * x);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        /// <summary>
        /// Adds one integer column across all rows. DBNull cells are skipped, and cells that
        /// Convert.ToInt32 rejects are silently ignored; rows holding 5, DBNull and "x" sum to 5.
        /// Decimal values are rounded by Convert.ToInt32.
        /// </summary>
        private static int SumCol(DataTable dt, string col)
        {
            if (dt == null || dt.Rows.Count == 0) return 0;
            if (!dt.Columns.Contains(col)) return 0;

            int sum = 0;
            foreach (DataRow r in dt.Rows)
            {
                try
                {
                    if (r[col] != DBNull.Value) sum += Convert.ToInt32(r[col]);
                }
                catch {}
            }
            return sum;
        }

        /// <summary>
        /// Control.DoubleBuffered is protected, so it is set through reflection. Any failure is
        /// swallowed and the bar then paints unbuffered.
        /// </summary>
        private static void EnableDoubleBuffer(Panel p)
        {
            try
            {
                typeof(Panel).InvokeMember("DoubleBuffered",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty,
                    null, p, new object[] { true });
            }
            catch { }
        }

        /// <summary>
        /// Limpia la barra (sin DataTable / sin WO seleccionada).
        /// Deja el estado en neutro y retorna a la normalidad visual.
        /// </summary>
        public static void Clear(Panel panel, bool animate = true)
        {
            if (panel == null) return;
            // Attaching first means Clear also works on a panel that was never updated.
            Attach(panel);

            var st = (State)panel.Tag;

            // Zeroing the counts makes the captions read 0% and the marker grey on the next paint.
            st.plan = 0;
            st.ok   = 0;
            st.scr  = 0;

            st.okTarget  = 0f;
            st.scrTarget = 0f;

            // Without animation, the drawn fractions jump to zero and the panel repaints once.
            // With animation, StartAnim eases the current widths down to zero.
            if (!animate)
            {
                st.okNow  = 0f;
                st.scrNow = 0f;
                panel.Invalidate();
                return;
            }

            StartAnim(panel, st);
        }
    }
}
