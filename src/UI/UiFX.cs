using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace BelreVex.UI
{
    /// <summary>
    /// Efectos cortos de respuesta al operador (escaneo aceptado/rechazado, realce, aparición).
    /// Usa el motor de animación de ZenlanixMotion (un timer por control: un efecto nuevo sobre el
    /// mismo control reemplaza al anterior).
    /// </summary>
    public static class UiFX
    {
        private const int TICK = 15;

        /// <summary>Color de reposo de cada control mientras un destello está en curso.</summary>
        private static readonly Dictionary<Control, Color> _restBack = new Dictionary<Control, Color>();
        private static readonly Dictionary<Control, Color> _restFore = new Dictionary<Control, Color>();
        private static readonly Dictionary<Control, Rectangle> _restBounds = new Dictionary<Control, Rectangle>();

        /// <summary>Escaneo aceptado: destello azul y luego verde, vuelve a su fondo.</summary>
        public static void AcceptScan(Control c)
        {
            Flash(c, 420, 0, ZenlanixColors.BLUE_LIGHT, ZenlanixColors.GREEN_OK);
        }

        /// <summary>Escaneo rechazado: destello rojo y naranja con una sacudida corta.</summary>
        public static void ErrorScan(Control c)
        {
            Flash(c, 480, 8, ZenlanixColors.RED_ALERT, Color.DarkOrange);
        }

        /// <summary>Realza dónde debe ir la captura: destello cian suave.</summary>
        public static void FocusHint(Control c)
        {
            if (c == null) return;
            Settle(c);
            Flash(c, 600, 0, ZenlanixMotion.Blend(c.BackColor, ZenlanixColors.CYAN, 0.45f));
        }

        /// <summary>Pulso del texto: el color de letra va a cian y regresa.</summary>
        public static void Pulse(Control c)
        {
            if (c == null || c.IsDisposed) return;
            Settle(c);
            Color rest = c.ForeColor;
            _restFore[c] = rest;
            int steps = Math.Max(1, 500 / TICK), i = 0;
            ZenlanixMotion.StartTimer(c, t =>
            {
                double p = i / (double)steps;
                double k = p < 0.5 ? p * 2 : (1 - p) * 2;
                c.ForeColor = ZenlanixMotion.Lerp(rest, ZenlanixColors.CYAN, k);
                if (++i > steps) { c.ForeColor = rest; _restFore.Remove(c); ZenlanixMotion.StopTimer(c); }
            });
        }

        /// <summary>Pop: el control crece unos píxeles alrededor de su centro y vuelve a su tamaño.</summary>
        public static void Pop(Control c)
        {
            if (c == null || c.IsDisposed) return;
            Settle(c);
            Rectangle rest = c.Bounds;
            _restBounds[c] = rest;
            int grow = Math.Max(3, Math.Min(rest.Width, rest.Height) / 25);
            int steps = Math.Max(1, 220 / TICK), i = 0;
            ZenlanixMotion.StartTimer(c, t =>
            {
                double p = i / (double)steps;
                int g = (int)Math.Round(grow * (p < 0.4 ? p / 0.4 : 1 - ZenlanixMotion.EaseOutCubic((p - 0.4) / 0.6)));
                c.SetBounds(rest.X - g, rest.Y - g, rest.Width + 2 * g, rest.Height + 2 * g);
                if (++i > steps) { c.Bounds = rest; _restBounds.Remove(c); ZenlanixMotion.StopTimer(c); }
            });
        }

        /// <summary>Muestra el panel con la entrada suave de ZenlanixMotion (baja 10 px y sube).</summary>
        public static void ShowPanel(Control c)
        {
            if (c == null || c.IsDisposed) return;
            Settle(c);
            if (!c.Visible) c.Visible = true;
            int targetY = c.Top;
            _restBounds[c] = c.Bounds;
            c.Top = targetY + 10;
            int steps = Math.Max(1, 160 / TICK), i = 0;
            ZenlanixMotion.StartTimer(c, t =>
            {
                double p = ZenlanixMotion.EaseOutCubic(i / (double)steps);
                c.Top = (int)(targetY + 10 - 10 * p);
                if (++i > steps) { c.Top = targetY; _restBounds.Remove(c); ZenlanixMotion.StopTimer(c); }
            });
        }

        /// <summary>Las barras de la serie crecen desde 0 hasta su valor en ms milisegundos.</summary>
        public static void FillChartBars(Chart chart, Series bars, int ms)
        {
            if (chart == null || bars == null || bars.Points.Count == 0) return;
            double[] target = new double[bars.Points.Count];
            for (int k = 0; k < target.Length; k++)
            {
                target[k] = bars.Points[k].YValues[0];
                bars.Points[k].YValues[0] = 0;
            }
            // Timer propio (no el del control): un Pop del mismo chart no corta el llenado.
            int steps = Math.Max(1, ms / TICK), i = 0;
            var timer = new Timer { Interval = TICK };
            timer.Tick += (s, e) =>
            {
                double p = chart.IsDisposed ? 1 : ZenlanixMotion.EaseOutCubic(++i / (double)steps);
                for (int k = 0; k < target.Length && k < bars.Points.Count; k++)
                    bars.Points[k].YValues[0] = target[k] * p;
                if (!chart.IsDisposed) chart.Invalidate();
                if (p >= 1) { timer.Stop(); timer.Dispose(); }
            };
            timer.Start();
        }

        /// <summary>Corta el efecto en curso del control y le devuelve sus valores de reposo.</summary>
        private static void Settle(Control c)
        {
            ZenlanixMotion.StopTimer(c);
            if (_restBack.TryGetValue(c, out Color back)) { c.BackColor = back; _restBack.Remove(c); }
            if (_restFore.TryGetValue(c, out Color fore)) { c.ForeColor = fore; _restFore.Remove(c); }
            if (_restBounds.TryGetValue(c, out Rectangle b)) { c.Bounds = b; _restBounds.Remove(c); }
        }

        /// <summary>
        /// Destello del fondo por las paradas dadas y regreso al color de reposo; shake = píxeles de
        /// sacudida horizontal (0 sin sacudida).
        /// </summary>
        private static void Flash(Control c, int ms, int shake, params Color[] stops)
        {
            if (c == null || c.IsDisposed) return;
            Settle(c);
            Color rest = c.BackColor;
            _restBack[c] = rest;
            Point origin = c.Location;
            if (shake > 0) _restBounds[c] = c.Bounds;

            var path = new List<Color> { rest };
            path.AddRange(stops);
            path.Add(rest);
            int steps = Math.Max(1, ms / TICK), i = 0;
            ZenlanixMotion.StartTimer(c, t =>
            {
                double p = i / (double)steps;
                double pos = p * (path.Count - 1);
                int seg = Math.Min(path.Count - 2, (int)pos);
                c.BackColor = ZenlanixMotion.Lerp(path[seg], path[seg + 1], pos - seg);
                if (shake > 0)
                    c.Location = new Point(origin.X + (int)(Math.Sin(p * Math.PI * 6) * shake * (1 - p)), origin.Y);
                if (++i > steps)
                {
                    c.BackColor = rest;
                    _restBack.Remove(c);
                    if (shake > 0) { c.Location = origin; _restBounds.Remove(c); }
                    ZenlanixMotion.StopTimer(c);
                }
            });
        }
    }
}
