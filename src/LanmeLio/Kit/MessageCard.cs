using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit {

/// <summary>
/// A card that stands alone on the page: status mark, headline, text and a row of buttons.
/// AppWindow.ShowMessage creates it; AddAction adds the buttons afterwards.
/// </summary>
internal sealed class MessageCard : CardBase {
    private readonly Tone tone;
    private readonly string heading;
    private readonly string text;
    private readonly List<Action> actions = new List<Action>();
    private readonly List<string> labels = new List<string>();
    private readonly List<string> glyphs = new List<string>();
    private readonly List<ButtonKind> kinds = new List<ButtonKind>();

    public MessageCard(Theme t, Tone tone, string title, string text) : base(t) {
        this.tone = tone;
        heading = title;
        this.text = text;
        Accent = Palette.Of(tone);
    }

    public void AddAction(string text, ButtonKind kind, string glyph, Action action) {
        labels.Add(text);
        kinds.Add(kind);
        glyphs.Add(glyph);
        actions.Add(action);
        Invalidate();
        // The buttons make the card taller, so the page is laid out again when it is already shown.
        AppWindow w = FindForm() as AppWindow;
        if (w != null) w.Relayout();
    }

    private int IconSize { get { return T.S(44); } }
    private int TextLeft { get { return Pad + IconSize + T.S(16); } }
    private int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

    /// <summary>
    /// Lays the buttons out in rows and returns the height used. With a Graphics it also paints
    /// them, so measuring and painting share one wrap rule.
    /// </summary>
    private int Buttons(Graphics g, int left, int top, int width) {
        if (labels.Count == 0) return 0;
        int x = left, y = top, gap = T.S(8);
        for (int i = 0; i < labels.Count; i++) {
            int bw = ButtonWidth(labels[i], glyphs[i]);
            if (x > left && x + bw > left + width) { x = left; y += ButtonHeight + gap; }
            if (g != null) PaintButton(g, labels[i], glyphs[i], kinds[i], x, y, actions[i]);
            x += bw + gap;
        }
        return y - top + ButtonHeight;
    }

    private int ContentHeight(int width) {
        int w = TextWidth(width);
        int h = Ui.WrappedHeight(heading, T.AppTitle, w);
        if (!string.IsNullOrEmpty(text)) h += T.S(8) + Ui.WrappedHeight(text, T.Body, w);
        if (labels.Count > 0) h += T.S(18) + Buttons(null, 0, 0, w);
        return Math.Max(IconSize, h);
    }

    public override int MeasureHeight(int width) { return Pad * 2 + T.S(4) + ContentHeight(width); }

    protected override void PaintContent(Graphics g) {
        int top = Pad + T.S(2);
        Ui.Dot(g, Palette.Soft(tone), Pad + IconSize / 2f, top + IconSize / 2f, IconSize / 2f);
        float inset = T.F(11);
        Ui.StatusIcon(g, tone, new RectangleF(Pad + inset, top + inset, IconSize - inset * 2, IconSize - inset * 2));

        int left = TextLeft, w = TextWidth(Width), y = top;
        int hh = Ui.WrappedHeight(heading, T.AppTitle, w);
        Ui.Wrapped(g, heading, T.AppTitle, Palette.Text, new Rectangle(left, y, w, hh));
        y += hh;
        if (!string.IsNullOrEmpty(text)) {
            y += T.S(8);
            int th = Ui.WrappedHeight(text, T.Body, w);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(left, y, w, th));
            y += th;
        }
        if (labels.Count > 0) Buttons(g, left, y + T.S(18), w);
    }
}

}
