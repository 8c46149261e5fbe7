/*
 * Shows a figure tile whose height MeasureHeight computes with the same steps PaintContent draws:
 * the number line, an optional bar, then optional wrapped text. Set fills the figure, unit, text
 * and tone and tints the accent; setting Fraction clamps it and makes the bar appear.
 */
using System;
using System.Drawing;

namespace LanmeLio.Kit {

/// <summary>
/// A big figure with its unit beside it, an optional thin bar, and a wrapped line of text.
/// </summary>
internal sealed class StatCard : CardBase {
    private string value;
    private string unit;
    private string text;
    private Tone tone = Tone.Neutral;
    // NaN until Fraction is first set, so the bar only appears for cards that use it.
    private double fraction = double.NaN;

    public StatCard(Theme t, string title) : base(t) {
        Title = title;
        Span = 3;
    }

    public void Set(string newValue, string newUnit, string newText, Tone newTone) {
        value = newValue;
        unit = newUnit;
        text = newText;
        tone = newTone;
        Accent = Palette.Of(tone);
        Invalidate();
    }

    public double Fraction {
        set {
            // NaN becomes 0 here, so once the bar is shown it stays; other values clamp to 0–1,
            // e.g. 1.7 gives 1 and -0.2 gives 0.
            fraction = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
            Invalidate();
        }
    }

    private bool HasBar { get { return !double.IsNaN(fraction); } }
    private int TextWidth(int width) { return Math.Max(T.S(80), width - Pad * 2); }
    private int NumberHeight { get { return Ui.Measure("0", T.Number).Height; } }

    public override int MeasureHeight(int width) {
        int h = ContentTop + NumberHeight;
        // The bar's gap and thickness, matching the two steps PaintContent adds.
        if (HasBar) h += T.S(8) + T.S(4);
        if (!string.IsNullOrEmpty(text)) h += T.S(8) + Ui.WrappedHeight(text, T.Small, TextWidth(width));
        return h + Pad;
    }

    protected override void PaintContent(Graphics g) {
        int w = TextWidth(Width), y = ContentTop;
        int vw = 0;
        if (!string.IsNullOrEmpty(value)) {
            Ui.TextAt(g, value, T.Number, Palette.Ink(tone), Pad, y);
            vw = Ui.Measure(value, T.Number).Width;
        }
        // The unit shares the figure's bottom edge, roughly its baseline.
        if (!string.IsNullOrEmpty(unit)) {
            int uh = Ui.Measure(unit, T.Body).Height;
            // Unit top is the figure's bottom minus the unit height minus 4; its width is whatever
            // the figure leaves, floored at 0.
            Ui.TextFit(g, unit, T.Body, Palette.Muted, Pad + vw + T.S(4), y + NumberHeight - uh - T.S(4),
                       Math.Max(0, w - vw - T.S(4)));
        }
        y += NumberHeight;
        if (HasBar) {
            y += T.S(8);
            int bh = T.S(4);
            Ui.FillRound(g, Palette.Line, new RectangleF(Pad, y, w, bh), bh / 2f);
            if (fraction > 0) {
                // The fill is at least bh wide, so a tiny fraction still shows a round dot: w=200
                // and fraction 0.01 give 2, raised to bh.
                Ui.FillRound(g, Palette.Of(tone), new RectangleF(Pad, y, Math.Max(bh, (float)(w * fraction)), bh), bh / 2f);
            }
            y += bh;
        }
        if (!string.IsNullOrEmpty(text)) {
            y += T.S(8);
            int th = Ui.WrappedHeight(text, T.Small, w);
            Ui.Wrapped(g, text, T.Small, Palette.Muted, new Rectangle(Pad, y, w, th));
        }
    }
}

}
