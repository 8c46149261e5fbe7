/*
 * Draws the verdict card: a round mark holding a glyph or a drawn status icon, an uppercased
 * label, a wrapped headline and body, a row of chips that wraps, and an optional footnote. Set
 * stores the content, recolours the accent and asks for a repaint. MeasureHeight and PaintContent
 * both follow the same vertical steps, so ContentHeight and ChipsHeight have to stay in step with
 * the drawing code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer {

internal sealed class VerdictCard : CardBase {
    private Tone tone = Tone.Info;
    private string glyph;
    private string label;
    private string headline;
    private string body;
    private string footnote;
    private readonly List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();

    public VerdictCard(Theme t) : base(t) { Span = 9; }

    public void Set(Tone newTone, string newGlyph, string newLabel, string newHeadline,
                    string newBody, string newFootnote, IEnumerable<KeyValuePair<string, Tone>> newChips) {
        tone = newTone;
        glyph = newGlyph;
        label = newLabel;
        headline = newHeadline;
        body = newBody;
        footnote = newFootnote;
        chips.Clear();
        // The chips are copied into the card's own list, and a null sequence leaves the card with
        // no chips.
        if (newChips != null) chips.AddRange(newChips);
        // Neutral maps to Info here and again in PaintContent.
        Accent = Palette.Of(tone == Tone.Neutral ? Tone.Info : tone);
        Invalidate();
    }

    private int IconSize { get { return T.S(52); } }
    /// <summary>
    /// The text column starts after the pad, an 8 px offset, the 52 px mark and an 18 px gap, all
    /// scaled by T.S.
    /// </summary>
    private int TextLeft { get { return Pad + T.S(8) + IconSize + T.S(18); } }
    /// <summary>
    /// The floor of 120 scaled px keeps a usable column on a narrow card, even if the text then
    /// runs past the card's edge.
    /// </summary>
    private int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

    /// <summary>
    /// Runs the chip flow without drawing. A chip starts a new row when it would overflow and the
    /// row already holds something, so a chip wider than w stays alone on its row. With w=200 and
    /// chips 120 and 90 wide: x becomes 126, and 126+90&gt;200, so there are 2 rows.
    /// </summary>
    private int ChipsHeight(int w) {
        if (chips.Count == 0) return 0;
        int rows = 1, x = 0, gap = T.S(6);
        foreach (var c in chips) {
            int cw = Ui.ChipWidth(T, c.Key);
            if (x > 0 && x + cw > w) { rows++; x = 0; }
            x += cw + gap;
        }
        return rows * Ui.ChipHeight(T) + (rows - 1) * T.S(6);
    }

    /// <summary>
    /// Mirrors PaintContent step by step: 2 px top, the label line plus 8, the headline plus 8, the
    /// body, then 14 plus chips and 12 plus footnote only when present.
    /// </summary>
    private int ContentHeight(int width) {
        int w = TextWidth(width), h = T.S(2);
        h += Ui.Measure("A", T.Label).Height + T.S(8);
        h += Ui.WrappedHeight(headline, T.AppTitle, w) + T.S(8);
        h += Ui.WrappedHeight(body, T.Body, w);
        if (chips.Count > 0) h += T.S(14) + ChipsHeight(w);
        if (!string.IsNullOrEmpty(footnote)) h += T.S(12) + Ui.WrappedHeight(footnote, T.Small, w);
        return h;
    }

    public override int MeasureHeight(int width) {
        // The 150 px minimum leaves room for the mark when the text is short.
        return Math.Max(T.S(150), Pad * 2 + ContentHeight(width));
    }

    protected override void PaintContent(Graphics g) {
        Tone kind = tone == Tone.Neutral ? Tone.Info : tone;
        // On a card taller than its content, the block is centred vertically, but never above Pad.
        int top = Math.Max(Pad, (Height - ContentHeight(Width)) / 2);

        // Mark: a soft disc, with a mono glyph when one is given, else the drawn status mark.
        RectangleF icon = new RectangleF(Pad + T.S(8), top + T.S(4), IconSize, IconSize);
        Ui.Dot(g, Palette.Soft(kind), icon.X + icon.Width / 2f, icon.Y + icon.Height / 2f,
               icon.Width / 2f);
        // The drawn status icon is used when no glyph is given or the large icon font is missing.
        if (!string.IsNullOrEmpty(glyph) && T.IconsLarge != null) {
            Size gs = Ui.Measure(glyph, T.IconsLarge);
            Ui.TextAt(g, glyph, T.IconsLarge, Palette.Ink(kind),
                      (int)(icon.X + (icon.Width - gs.Width) / 2f),
                      (int)(icon.Y + (icon.Height - gs.Height) / 2f + T.F(1)));
        } else {
            // A 13 px inset on each side shrinks the 52 px mark to a 26 px box.
            float inset = T.F(13);
            Ui.StatusIcon(g, kind, new RectangleF(icon.X + inset, icon.Y + inset,
                                                  icon.Width - inset * 2, icon.Height - inset * 2));
        }

        int left = TextLeft, w = TextWidth(Width);
        int y = top + T.S(2);
        Ui.TextFit(g, (label ?? "").ToUpperInvariant(), T.Label, Palette.Ink(kind), left, y, w);
        y += Ui.Measure("A", T.Label).Height + T.S(8);

        int headH = Ui.WrappedHeight(headline, T.AppTitle, w);
        Ui.Wrapped(g, headline, T.AppTitle, Palette.Text, new Rectangle(left, y, w, headH));
        y += headH + T.S(8);

        int bodyH = Ui.WrappedHeight(body, T.Body, w);
        Ui.Wrapped(g, body, T.Body, Palette.Muted, new Rectangle(left, y, w, bodyH));
        y += bodyH;

        if (chips.Count > 0) {
            y += T.S(14);
            int x = left, gap = T.S(6);
            foreach (var c in chips) {
                int cw = Ui.ChipWidth(T, c.Key);
                if (x > left && x + cw > left + w) { x = left; y += Ui.ChipHeight(T) + T.S(6); }
                // Ui.Chip returns the width it drew, which moves x along.
                x += Ui.Chip(g, T, c.Key, c.Value, x, y) + gap;
            }
            y += Ui.ChipHeight(T);
        }

        if (!string.IsNullOrEmpty(footnote)) {
            y += T.S(12);
            int fh = Ui.WrappedHeight(footnote, T.Small, w);
            Ui.Wrapped(g, footnote, T.Small, Palette.Faint, new Rectangle(left, y, w, fh));
        }
    }
}

}
