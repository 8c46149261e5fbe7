using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace LanmeLio.Kit {

/// <summary>
/// One named series of a chart. NaN values are gaps: a break in a line, no bar.
/// </summary>
internal sealed class ChartSeries {
    public ChartSeries(string name, Color color, IList<double> values) {
        Name = name;
        Color = color;
        Values = values ?? new double[0];
    }

    internal string Name { get; private set; }
    internal Color Color { get; private set; }
    internal IList<double> Values { get; private set; }
}

/// <summary>
/// A line or grouped-bar chart over labelled x slots, with y grid lines from YMin to YMax.
/// </summary>
internal sealed class ChartCard : CardBase {
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private ChartSeries[] series;
    private IList<string> labels;
    private double[] lines;

    public ChartCard(Theme t, string title) : base(t) {
        Title = title;
        Span = 6;
        Kind = ChartKind.Line;
        YMin = 0;
        YMax = 10;
        YFormat = "0";
    }

    public ChartKind Kind { get; set; }
    public double YMin { get; set; }
    public double YMax { get; set; }
    public string YFormat { get; set; }
    public string EmptyText { get; set; }

    /// <summary>
    /// Null series shows EmptyText instead of a plot.
    /// </summary>
    public void SetData(ChartSeries[] newSeries, IList<string> newLabels) {
        series = newSeries;
        labels = newLabels;
        Invalidate();
    }

    /// <summary>
    /// Dashed horizontal reference lines at these y values; null clears them.
    /// </summary>
    public void SetLines(double[] values) {
        lines = values;
        Invalidate();
    }

    private bool HasData { get { return series != null && series.Length > 0 && Slots > 0; } }

    private int Slots {
        get {
            int n = labels != null ? labels.Count : 0;
            foreach (ChartSeries s in series) n = Math.Max(n, s.Values.Count);
            return n;
        }
    }

    // The legend takes its room from the plot, so every chart card has the same height and two
    // side by side line up.
    private int AreaHeight { get { return T.S(200); } }
    private int SmallLine { get { return Ui.Measure("0", T.Small).Height; } }
    private int LegendHeight { get { return HasData && series.Length > 1 ? SmallLine + T.S(10) : 0; } }
    private int PlotHeight { get { return AreaHeight - LegendHeight; } }

    public override int MeasureHeight(int width) {
        return ContentTop + AreaHeight + T.S(6) + SmallLine + Pad;
    }

    protected override void PaintContent(Graphics g) {
        int top = ContentTop + LegendHeight;
        if (!HasData) {
            Rectangle area = new Rectangle(Pad, top, Math.Max(T.S(60), Width - Pad * 2), PlotHeight);
            if (!string.IsNullOrEmpty(EmptyText)) {
                int h = Ui.WrappedHeight(EmptyText, T.Body, area.Width);
                Size one = Ui.Measure(EmptyText, T.Body);
                // A single line is centred; longer text wraps from the left edge.
                int x = one.Width < area.Width ? area.X + (area.Width - one.Width) / 2 : area.X;
                Ui.Wrapped(g, EmptyText, T.Body, Palette.Muted,
                           new Rectangle(x, area.Y + (area.Height - h) / 2, area.Right - x, h));
            }
            return;
        }

        double min = YMin, max = YMax > YMin ? YMax : YMin + 1;
        double step = Ui.NiceStep((max - min) / 5.0);
        string fmt = string.IsNullOrEmpty(YFormat) ? "0" : YFormat;

        // Grid values come from a counter, so repeated adding cannot drift past max. The axis
        // column is as wide as the widest grid label.
        int steps = (int)Math.Floor((max - min) / step + 1e-6);
        int axisW = 0;
        for (int k = 0; k <= steps; k++) axisW = Math.Max(axisW, Ui.Measure((min + k * step).ToString(fmt, C), T.Small).Width);
        Rectangle plot = new Rectangle(Pad + axisW + T.S(8), top + SmallLine / 2, 0, PlotHeight - SmallLine / 2);
        plot.Width = Math.Max(T.S(40), Width - Pad - plot.X);
        Func<double, float> yOf = v => plot.Bottom - (float)((Math.Max(min, Math.Min(max, v)) - min) / (max - min)) * plot.Height;

        if (series.Length > 1) PaintLegend(g, ContentTop);

        using (Pen grid = new Pen(Palette.Line)) {
            for (int k = 0; k <= steps; k++) {
                double v = min + k * step;
                float y = yOf(v);
                g.DrawLine(grid, plot.Left, y, plot.Right, y);
                string s = v.ToString(fmt, C);
                Ui.TextAt(g, s, T.Small, Palette.Faint, plot.Left - T.S(8) - Ui.Measure(s, T.Small).Width, (int)(y - SmallLine / 2f));
            }
        }
        if (lines != null) {
            using (Pen dash = new Pen(Palette.Faint, T.F(1))) {
                dash.DashStyle = DashStyle.Dash;
                foreach (double v in lines) if (!double.IsNaN(v)) g.DrawLine(dash, plot.Left, yOf(v), plot.Right, yOf(v));
            }
        }

        int n = Slots;
        // Lines put points on the slot edges (first and last at the plot's ends); bars sit in the
        // middle of equal slots.
        float pitch = Kind == ChartKind.Bars ? plot.Width / (float)n : n > 1 ? plot.Width / (float)(n - 1) : 0;
        Func<int, float> xOf = i => Kind == ChartKind.Bars ? plot.Left + (i + 0.5f) * pitch
                                  : n > 1 ? plot.Left + i * pitch : plot.Left + plot.Width / 2f;

        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Kind == ChartKind.Bars) PaintBars(g, pitch, xOf, yOf, min);
        else PaintLines(g, xOf, yOf);
        g.SmoothingMode = old;

        PaintLabels(g, n, Kind == ChartKind.Bars ? pitch : Math.Max(pitch, 1), xOf, plot.Bottom + T.S(6));
    }

    private void PaintLines(Graphics g, Func<int, float> xOf, Func<double, float> yOf) {
        foreach (ChartSeries s in series) {
            List<PointF> run = new List<PointF>();
            using (Pen pen = new Pen(s.Color, T.F(2))) {
                pen.LineJoin = LineJoin.Round;
                for (int i = 0; i <= s.Values.Count; i++) {
                    bool gap = i == s.Values.Count || double.IsNaN(s.Values[i]);
                    if (!gap) { run.Add(new PointF(xOf(i), yOf(s.Values[i]))); continue; }
                    if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                    run.Clear();
                }
            }
            for (int i = 0; i < s.Values.Count; i++) {
                if (!double.IsNaN(s.Values[i])) Ui.Dot(g, s.Color, xOf(i), yOf(s.Values[i]), T.F(3));
            }
        }
    }

    private void PaintBars(Graphics g, float pitch, Func<int, float> xOf, Func<double, float> yOf, double min) {
        // The group fills 70% of its slot, and each bar leaves a little air to its neighbour.
        float groupW = pitch * 0.7f, barW = groupW / series.Length;
        float inset = barW > T.F(6) ? T.F(1) : 0;
        for (int k = 0; k < series.Length; k++) {
            ChartSeries s = series[k];
            using (SolidBrush b = new SolidBrush(s.Color)) {
                for (int i = 0; i < s.Values.Count; i++) {
                    double v = s.Values[i];
                    if (double.IsNaN(v)) continue;
                    float y0 = yOf(min), y1 = yOf(v);
                    float x = xOf(i) - groupW / 2f + k * barW + inset;
                    g.FillRectangle(b, x, Math.Min(y0, y1), Math.Max(1f, barW - inset * 2), Math.Abs(y0 - y1));
                }
            }
        }
    }

    /// <summary>
    /// Blank labels are skipped; when labels would touch, only every k-th slot is labelled.
    /// </summary>
    private void PaintLabels(Graphics g, int n, float pitch, Func<int, float> xOf, int y) {
        if (labels == null) return;
        int widest = 0;
        foreach (string l in labels) if (!string.IsNullOrEmpty(l)) widest = Math.Max(widest, Ui.Measure(l, T.Small).Width);
        int every = Math.Max(1, (int)Math.Ceiling((widest + T.S(10)) / pitch));
        for (int i = 0; i < labels.Count && i < n; i += every) {
            string l = labels[i];
            if (string.IsNullOrEmpty(l)) continue;
            int w = Ui.Measure(l, T.Small).Width;
            // Kept inside the card at both ends.
            int x = Math.Max(Pad, Math.Min(Width - Pad - w, (int)(xOf(i) - w / 2f)));
            Ui.TextAt(g, l, T.Small, Palette.Muted, x, y);
        }
    }

    private void PaintLegend(Graphics g, int y) {
        int x = Pad, lineH = SmallLine;
        foreach (ChartSeries s in series) {
            Ui.Dot(g, s.Color, x + T.F(5), y + lineH / 2f, T.F(5));
            Ui.TextAt(g, s.Name, T.Small, Palette.Muted, x + T.S(14), y);
            x += T.S(14) + Ui.Measure(s.Name, T.Small).Width + T.S(16);
        }
    }
}

}
