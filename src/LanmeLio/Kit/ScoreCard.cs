using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit {

/// <summary>
/// A 0–100 gauge: a 270° ring open at the bottom, the value text in its middle, the label in the
/// opening and the sub text under it.
/// </summary>
internal sealed class ScoreCard : CardBase {
    private double value;
    private string valueText;
    private string label;
    private Tone tone = Tone.Neutral;
    private string sub;

    public ScoreCard(Theme t, string title) : base(t) {
        Title = title;
        Span = 3;
    }

    public void Set(double value0to100, string newValueText, string newLabel, Tone newTone, string newSub) {
        // NaN fails both comparisons and ends up as an empty ring.
        value = value0to100 > 0 ? Math.Min(100, value0to100) : 0;
        valueText = newValueText;
        label = newLabel;
        tone = newTone;
        sub = newSub;
        Accent = Palette.Of(tone);
        Invalidate();
    }

    private int TextWidth(int width) { return Math.Max(T.S(80), width - Pad * 2); }

    private int Diameter(int width) { return Math.Min(T.S(132), TextWidth(width)); }

    private int LabelHeight { get { return Ui.Measure("A", T.Label).Height; } }

    public override int MeasureHeight(int width) {
        int h = ContentTop + Diameter(width) + T.S(4);
        if (!string.IsNullOrEmpty(sub)) h += T.S(12) + Ui.WrappedHeight(sub, T.Small, TextWidth(width));
        return h + Pad;
    }

    protected override void PaintContent(Graphics g) {
        int d = Diameter(Width), w = TextWidth(Width);
        float stroke = T.F(10);
        RectangleF ring = new RectangleF((Width - d) / 2f + stroke / 2f, ContentTop + stroke / 2f, d - stroke, d - stroke);
        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen track = new Pen(Palette.Line, stroke)) {
            track.StartCap = LineCap.Round;
            track.EndCap = LineCap.Round;
            g.DrawArc(track, ring, 135f, 270f);
        }
        // A zero sweep would draw only a round cap, so nothing is drawn below a hair.
        float sweep = (float)(270.0 * value / 100.0);
        if (sweep >= 0.5f) {
            using (Pen arc = new Pen(Palette.Of(tone), stroke)) {
                arc.StartCap = LineCap.Round;
                arc.EndCap = LineCap.Round;
                g.DrawArc(arc, ring, 135f, sweep);
            }
        }
        g.SmoothingMode = old;

        float cx = Width / 2f, cy = ContentTop + d / 2f;
        if (!string.IsNullOrEmpty(valueText)) {
            Size vs = Ui.Measure(valueText, T.Number);
            Ui.TextAt(g, valueText, T.Number, Palette.Text, (int)(cx - vs.Width / 2f), (int)(cy - vs.Height / 2f));
        }
        // The label sits in the ring's opening, its baseline near the ring's bottom edge.
        if (!string.IsNullOrEmpty(label)) {
            string text = label.ToUpperInvariant();
            int lw = Math.Min(Ui.Measure(text, T.Label).Width, w);
            Ui.TextFit(g, text, T.Label, Palette.Ink(tone), (int)(cx - lw / 2f), ContentTop + d - LabelHeight + T.S(4), lw + T.S(2));
        }
        if (!string.IsNullOrEmpty(sub)) {
            int y = ContentTop + d + T.S(16);
            int sh = Ui.WrappedHeight(sub, T.Small, w);
            Ui.Wrapped(g, sub, T.Small, Palette.Muted, new Rectangle(Pad, y, w, sh));
        }
    }
}

}
