using System;
using System.Drawing;

namespace LanmeLio.Kit {

/// <summary>
/// A full-width strip in the tone's pale colour: status mark, text, and an optional button on the
/// right. The text wraps in whatever width the button leaves.
/// </summary>
internal sealed class NoticeCard : CardBase {
    private Tone tone = Tone.Info;
    private string text;
    private string actionText;
    private Action action;

    public NoticeCard(Theme t) : base(t) { Span = 12; }

    public void Set(Tone tone, string text, string actionText, Action action) {
        this.tone = tone;
        this.text = text;
        this.actionText = actionText;
        this.action = action;
        Invalidate();
    }

    private int VPad { get { return T.S(14); } }
    private int IconSize { get { return T.S(22); } }
    private int TextLeft { get { return Pad + IconSize + T.S(12); } }
    private bool HasAction { get { return !string.IsNullOrEmpty(actionText) && action != null; } }

    private int TextWidth(int width) {
        int right = HasAction ? ButtonWidth(actionText, null) + T.S(16) : 0;
        return Math.Max(T.S(80), width - TextLeft - Pad - right);
    }

    public override int MeasureHeight(int width) {
        int inner = Math.Max(Math.Max(IconSize, HasAction ? ButtonHeight : 0), Ui.WrappedHeight(text, T.Body, TextWidth(width)));
        return inner + VPad * 2;
    }

    protected override void PaintContent(Graphics g) {
        // Inset by a pixel so the frame's border line stays visible around the tint.
        Ui.FillRound(g, Palette.Soft(tone), new RectangleF(1, 1, Width - 2, Height - 2), T.F(11));
        Ui.StatusIcon(g, tone, new RectangleF(Pad, (Height - IconSize) / 2f, IconSize, IconSize));
        int w = TextWidth(Width);
        int th = Ui.WrappedHeight(text, T.Body, w);
        Ui.Wrapped(g, text, T.Body, Palette.Ink(tone), new Rectangle(TextLeft, (Height - th) / 2, w, th));
        if (HasAction) {
            int bw = ButtonWidth(actionText, null);
            PaintButton(g, actionText, null, tone == Tone.Bad || tone == Tone.Warn ? ButtonKind.Secondary : ButtonKind.Primary,
                        Width - Pad - bw, (Height - ButtonHeight) / 2, action);
        }
    }
}

}
