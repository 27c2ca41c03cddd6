// Stand-in for the framework's chart control (System.Windows.Forms.DataVisualization.Charting),
// which Mono ships only as a shell. Written from BelreVex's callers, not from the maker's code:
// these are the chart elements (areas, axes, series and points, legends, titles, strip lines,
// annotations) with the members the program sets; Chart.cs paints them. Settings that only tune
// the look of the framework's control (smart labels, shadows, spacing) are kept and not drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Column, Line }
    public enum ChartDashStyle { NotSet, Dash, Dot, Solid }
    public enum Docking { Top, Right, Bottom }
    public enum AxisType { Primary, Secondary }
    public enum MarkerStyle { None, Circle, Diamond, Triangle }
    public enum ChartValueType { Auto, DateTime }
    public enum DateTimeIntervalType { Auto, Hours }
    public enum AxisEnabled { Auto, True }
    public enum GradientStyle { None, TopBottom }
    public enum LabelOutsidePlotAreaStyle { Partial, Yes }
    [Flags] public enum LabelAlignmentStyles { Left = 4, TopLeft = 16, BottomLeft = 64 }

    /// <summary>A list of chart elements; the chart repaints when it changes.</summary>
    public class ChartElementCollection<T> : Collection<T>
    {
        internal Action Changed;
        internal ChartElementCollection() { }

        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); Changed?.Invoke(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); Changed?.Invoke(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Changed?.Invoke(); }
        protected override void ClearItems() { base.ClearItems(); Changed?.Invoke(); }
    }

    public class ChartAreaCollection : ChartElementCollection<ChartArea>
    {
        internal ChartAreaCollection() { }

        public ChartArea this[string name]
        {
            get
            {
                foreach (var a in this)
                    if (a.Name == name) return a;
                throw new ArgumentException("No chart area is named '" + name + "'.");
            }
        }
    }

    public class SeriesCollection : ChartElementCollection<Series>
    {
        internal SeriesCollection() { }
    }

    public class LegendCollection : ChartElementCollection<Legend>
    {
        internal LegendCollection() { }
    }

    public class TitleCollection : ChartElementCollection<Title>
    {
        internal TitleCollection() { }

        /// <summary>Adds a title docked at the top with the given text.</summary>
        public Title Add(string text)
        {
            var t = new Title(text);
            Add(t);
            return t;
        }
    }

    public class AnnotationCollection : ChartElementCollection<Annotation>
    {
        internal AnnotationCollection() { }
    }

    public class ChartArea
    {
        public ChartArea() : this("") { }
        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, AxisName.X);
            AxisY = new Axis(this, AxisName.Y);
            AxisY2 = new Axis(this, AxisName.Y2);
        }

        public string Name { get; set; }
        public Color BackColor { get; set; } = Color.Empty;
        public Color BackSecondaryColor { get; set; } = Color.Empty;
        public GradientStyle BackGradientStyle { get; set; }
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public Axis AxisX { get; }
        public Axis AxisY { get; }
        public Axis AxisY2 { get; }

        /// <summary>Set by the chart when the area is added, so a rescale can read its series.</summary>
        internal Chart Owner;

        /// <summary>
        /// Works out the automatic scale of every axis from the points now in the area's series and
        /// keeps it until the next call, so later changes of the values (the bar fill) are drawn
        /// against that scale.
        /// </summary>
        public void RecalculateAxesScale()
        {
            if (Owner == null) return;
            var series = Owner.SeriesOf(this);
            foreach (var axis in new[] { AxisX, AxisY, AxisY2 })
                axis.Frozen = null;
            foreach (var axis in new[] { AxisX, AxisY, AxisY2 })
                axis.Frozen = axis.AutoRange(series);
        }
    }

    internal enum AxisName { X, Y, Y2 }

    public class Axis
    {
        internal Axis(ChartArea area, AxisName name) { Area = area; Name = name; }
        internal readonly ChartArea Area;
        internal readonly AxisName Name;
        /// <summary>Scale kept by ChartArea.RecalculateAxesScale (min, max, interval).</summary>
        internal double[] Frozen;

        public string Title { get; set; } = "";
        public Font TitleFont { get; set; }
        public Color TitleForeColor { get; set; } = Color.Black;
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Grid MajorGrid { get; } = new Grid();
        public Color LineColor { get; set; } = Color.Black;
        /// <summary>NaN while the limit is automatic.</summary>
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        /// <summary>0 while the step between labels is automatic.</summary>
        public double Interval { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public bool IsMarginVisible { get; set; } = true;
        public AxisEnabled Enabled { get; set; }
        public List<StripLine> StripLines { get; } = new List<StripLine>();

        /// <summary>Length in axis units of one interval unit (OLE dates count in days).</summary>
        internal double Unit => IntervalType == DateTimeIntervalType.Hours ? 1.0 / 24.0 : 1.0;

        /// <summary>
        /// Scale of the axis over the given series: the set limits, else the data range (values
        /// axes start at zero), widened to whole steps of a round interval.
        /// </summary>
        internal double[] AutoRange(IList<Series> series)
        {
            bool y = Name != AxisName.X;
            double lo = double.MaxValue, hi = double.MinValue;
            int categories = y ? 0 : Chart.CategoryCount(series);
            foreach (var s in series)
            {
                if (categories > 0) break;
                if (y && s.YAxisType != (Name == AxisName.Y2 ? AxisType.Secondary : AxisType.Primary)) continue;
                foreach (var p in s.Points)
                {
                    double v = y ? (p.YValues.Length > 0 ? p.YValues[0] : 0) : p.XValue;
                    lo = Math.Min(lo, v); hi = Math.Max(hi, v);
                }
            }
            if (categories > 0)
            {
                // Categories sit at 1..N; bars need half a category on each side.
                bool columns = series.Any(s => s.ChartType == SeriesChartType.Column);
                double pad = columns || IsMarginVisible ? 0.5 : 0;
                lo = double.IsNaN(Minimum) ? 1 - pad : Minimum;
                hi = double.IsNaN(Maximum) ? Math.Max(lo + 1, categories + pad) : Maximum;
                return new[] { lo, hi, Interval > 0 ? Interval : 1 };
            }
            if (lo > hi) { lo = 0; hi = y ? 10 : 1; }
            if (y) { lo = Math.Min(lo, 0); if (hi <= lo) hi = lo + 1; }
            if (!double.IsNaN(Minimum)) lo = Minimum;
            if (!double.IsNaN(Maximum)) hi = Maximum;
            if (hi <= lo) hi = lo + 1;
            double step = Interval > 0 ? Interval * Unit : NiceStep((hi - lo) / 5);
            // An automatic top is the next whole step above the highest value, leaving room for
            // the value labels over it.
            if (y && double.IsNaN(Maximum)) hi = (Math.Floor(hi / step + 1e-9) + 1) * step;
            if (y && double.IsNaN(Minimum)) lo = Math.Floor(lo / step + 1e-9) * step;
            return new[] { lo, hi, step };
        }

        internal static double NiceStep(double raw)
        {
            if (raw <= 0) return 1;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double f = raw / mag;
            return (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * mag;
        }
    }

    public class LabelStyle
    {
        public int Angle { get; set; }
        public string Format { get; set; } = "";
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; } = Color.Gray;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    /// <summary>A band (StripWidth &gt; 0) or a line (StripWidth 0) across the area at IntervalOffset.</summary>
    public class StripLine
    {
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public DateTimeIntervalType IntervalType { get; set; }
        public Color BackColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public string Text { get; set; } = "";
        public StringAlignment TextAlignment { get; set; } = StringAlignment.Far;
        public StringAlignment TextLineAlignment { get; set; } = StringAlignment.Near;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; }
    }

    public class Series
    {
        public Series() : this("") { }
        public Series(string name) { Name = name; Points = new DataPointCollection(this); }

        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; }
        public string ChartArea { get; set; } = "";
        public string Legend { get; set; } = "";
        public DataPointCollection Points { get; }
        public Color Color { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        public bool IsValueShownAsLabel { get; set; }
        public string LabelFormat { get; set; } = "";
        public Color LabelForeColor { get; set; } = Color.Black;
        public Color LabelBackColor { get; set; } = Color.Empty;
        public int LabelBorderWidth { get; set; } = 1;
        public Font Font { get; set; }
        public int ShadowOffset { get; set; }
        public AxisType YAxisType { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; } = 5;
        public ChartValueType XValueType { get; set; }
        public bool IsVisibleInLegend { get; set; } = true;
        public SmartLabelStyle SmartLabelStyle { get; } = new SmartLabelStyle();
    }

    /// <summary>Moves of overlapping point labels in the framework's control; kept, not applied.</summary>
    public class SmartLabelStyle
    {
        public bool Enabled { get; set; } = true;
        public LabelAlignmentStyles MovingDirection { get; set; }
        public double MinMovingDistance { get; set; }
        public double MaxMovingDistance { get; set; }
        public LabelOutsidePlotAreaStyle AllowOutsidePlotArea { get; set; }
        public bool IsMarkerOverlappingAllowed { get; set; }
        public bool IsOverlappedHidden { get; set; }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; } = new double[1];
        /// <summary>Category name of a point added with a text X value.</summary>
        public string AxisLabel { get; set; } = "";
        public string Label { get; set; } = "";
        public Color Color { get; set; } = Color.Empty;
        public Color LabelForeColor { get; set; } = Color.Empty;
        public Font Font { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series _series;
        internal DataPointCollection(Series series) { _series = series; }

        /// <summary>
        /// Adds a point and returns its index. A text X makes it a category (its name is the axis
        /// label, X stays 0); a DateTime X is stored as an OLE date and makes the series' X values
        /// dates.
        /// </summary>
        public int AddXY(object xValue, object yValue)
        {
            var p = new DataPoint { YValues = new[] { Convert.ToDouble(yValue) } };
            if (xValue is string s) p.AxisLabel = s;
            else if (xValue is DateTime d)
            {
                p.XValue = d.ToOADate();
                if (_series.XValueType == ChartValueType.Auto) _series.XValueType = ChartValueType.DateTime;
            }
            else p.XValue = Convert.ToDouble(xValue);
            Add(p);
            return Count - 1;
        }
    }

    public class Legend
    {
        public Legend() : this("") { }
        public Legend(string name) { Name = name; }

        public string Name { get; set; }
        public Docking Docking { get; set; } = Docking.Right;
        public StringAlignment Alignment { get; set; } = StringAlignment.Center;
        public Font Font { get; set; }
        public Color BackColor { get; set; } = Color.Empty;
        public Color ForeColor { get; set; } = Color.Black;
        public Color BorderColor { get; set; } = Color.Empty;
        public int ShadowOffset { get; set; }
        public string Title { get; set; } = "";
        public Color TitleForeColor { get; set; } = Color.Black;
        public int ItemColumnSpacing { get; set; } = 50;
    }

    public class Title
    {
        public Title() : this("") { }
        public Title(string text) { Text = text; }
        public Title(string text, Docking docking, Font font, Color color)
        {
            Text = text; Docking = docking; Font = font; ForeColor = color;
        }

        public string Text { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; } = Color.Black;
        public Docking Docking { get; set; } = Docking.Top;
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
    }

    /// <summary>Something drawn over an area at a point given in the values of two of its axes.</summary>
    public abstract class Annotation
    {
        public Axis AxisX { get; set; }
        public Axis AxisY { get; set; }
        public string ClipToChartArea { get; set; } = "";
        public double AnchorX { get; set; } = double.NaN;
        public double AnchorY { get; set; } = double.NaN;
    }

    public class VerticalLineAnnotation : Annotation
    {
        public Color LineColor { get; set; } = Color.Black;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public int LineWidth { get; set; } = 1;
        /// <summary>True: the line crosses the whole area instead of starting at AnchorY.</summary>
        public bool IsInfinitive { get; set; }
    }

    public class TextAnnotation : Annotation
    {
        public string Text { get; set; } = "";
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get; set; }
    }
}
