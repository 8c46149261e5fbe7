using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit {

/// <summary>
/// One row of an ItemsCard. Everything after the constructor is optional; a row without an action
/// shows no button.
/// </summary>
internal sealed class Item {
    public Item(Tone tone, string title, string text) {
        Tone = tone;
        Title = title;
        Text = text;
        ActionKind = ButtonKind.Secondary;
    }

    internal Tone Tone { get; private set; }
    internal string Title { get; private set; }
    internal string Text { get; private set; }
    internal readonly List<KeyValuePair<string, Tone>> Chips = new List<KeyValuePair<string, Tone>>();
    internal string ActionText { get; private set; }
    internal string ActionGlyph { get; private set; }
    internal Action Action { get; private set; }

    public string Glyph { get; set; }
    public string Value { get; set; }
    public ButtonKind ActionKind { get; set; }

    public Item Chip(string text, Tone tone) {
        Chips.Add(new KeyValuePair<string, Tone>(text, tone));
        return this;
    }

    public Item WithAction(string text, string glyph, Action action) {
        ActionText = text;
        ActionGlyph = glyph;
        Action = action;
        return this;
    }
}

/// <summary>
/// A list of rows: mark, bold title, text (line breaks kept), chips, and on the right a value
/// with an action button under it. Layout runs once for measuring (g == null) and once for
/// painting, so MeasureHeight always matches what is drawn.
/// </summary>
internal class ItemsCard : CardBase {
    private readonly List<Item> items = new List<Item>();
    private readonly Font bold;

    public ItemsCard(Theme t, string title) : base(t) {
        Title = title;
        Span = 12;
        bold = new Font(t.Body, FontStyle.Bold);
    }

    public string EmptyText { get; set; }

    public void SetItems(List<Item> newItems) {
        items.Clear();
        if (newItems != null) items.AddRange(newItems);
        Invalidate();
    }

    public override int MeasureHeight(int width) {
        return ContentTop + Flow(null, width) + Pad;
    }

    protected override void PaintContent(Graphics g) {
        Flow(g, Width);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) bold.Dispose();
        base.Dispose(disposing);
    }

    private int MarkSize { get { return T.S(28); } }
    private int RowGap { get { return T.S(10); } }

    /// <summary>
    /// Returns the content height below ContentTop; paints as well when g is given.
    /// </summary>
    private int Flow(Graphics g, int width) {
        int y = ContentTop;
        int w = Math.Max(T.S(120), width - Pad * 2);
        if (items.Count == 0) {
            if (string.IsNullOrEmpty(EmptyText)) return 0;
            int eh = Ui.WrappedHeight(EmptyText, T.Body, w);
            if (g != null) Ui.Wrapped(g, EmptyText, T.Body, Palette.Muted, new Rectangle(Pad, y, w, eh));
            return eh;
        }
        for (int i = 0; i < items.Count; i++) {
            if (i > 0) {
                y += RowGap;
                if (g != null) {
                    using (Pen p = new Pen(Palette.Line)) g.DrawLine(p, Pad, y, width - Pad, y);
                }
                y += RowGap + 1;
            }
            y += Row(g, items[i], y, width);
        }
        return y - ContentTop;
    }

    private int Row(Graphics g, Item it, int top, int width) {
        int right = width - Pad;

        // The right column: value on the title line, the button under it, both right-aligned.
        int valueW = string.IsNullOrEmpty(it.Value) ? 0 : Ui.Measure(it.Value, T.Body).Width;
        bool hasButton = it.Action != null && !string.IsNullOrEmpty(it.ActionText);
        int buttonW = hasButton ? ButtonWidth(it.ActionText, it.ActionGlyph) : 0;
        int colW = Math.Max(valueW, buttonW);
        int rightH = 0;
        if (valueW > 0) {
            if (g != null) Ui.TextAt(g, it.Value, T.Body, Palette.Muted, right - valueW, top);
            rightH = Ui.Measure(it.Value, T.Body).Height;
        }
        if (hasButton) {
            if (rightH > 0) rightH += T.S(4);
            if (g != null) PaintButton(g, it.ActionText, it.ActionGlyph, it.ActionKind, right - buttonW, top + rightH, it.Action);
            rightH += ButtonHeight;
        }

        int left = Pad + MarkSize + T.S(12);
        int w = Math.Max(T.S(80), right - left - (colW > 0 ? colW + T.S(16) : 0));
        int y = top;
        int th = Ui.WrappedHeight(it.Title, bold, w);
        if (g != null) {
            PaintMark(g, it, top, th);
            Ui.Wrapped(g, it.Title, bold, Palette.Text, new Rectangle(left, y, w, th));
        }
        y += th;
        if (!string.IsNullOrEmpty(it.Text)) {
            y += T.S(3);
            int h = Ui.WrappedHeight(it.Text, T.Body, w);
            if (g != null) Ui.Wrapped(g, it.Text, T.Body, Palette.Muted, new Rectangle(left, y, w, h));
            y += h;
        }
        if (it.Chips.Count > 0) y += T.S(8) + Chips(g, it, left, y, w);

        int leftH = y - top;
        int markH = string.IsNullOrEmpty(it.Glyph) ? 0 : MarkSize;
        return Math.Max(leftH, Math.Max(rightH, markH));
    }

    /// <summary>
    /// A glyph gets a soft disc (with the drawn status mark when no icon font is installed); a row
    /// without a glyph gets a small tone dot level with the first title line.
    /// </summary>
    private void PaintMark(Graphics g, Item it, int top, int titleH) {
        float cx = Pad + MarkSize / 2f;
        if (string.IsNullOrEmpty(it.Glyph)) {
            float lineH = Math.Min(titleH, Ui.Measure("A", bold).Height);
            Ui.Dot(g, Palette.Of(it.Tone), cx, top + lineH / 2f, T.F(4.5f));
            return;
        }
        float cy = top + MarkSize / 2f;
        Ui.Dot(g, Palette.Soft(it.Tone), cx, cy, MarkSize / 2f);
        if (T.Icons != null) {
            Size gs = Ui.Measure(it.Glyph, T.Icons);
            Ui.TextAt(g, it.Glyph, T.Icons, Palette.Ink(it.Tone), (int)(cx - gs.Width / 2f), (int)(cy - gs.Height / 2f + T.F(1)));
        } else {
            float r = T.F(7);
            Ui.StatusIcon(g, it.Tone, new RectangleF(cx - r, cy - r, r * 2, r * 2));
        }
    }

    /// <summary>
    /// Wraps chips into rows; the first chip on a row never wraps. Returns the height used.
    /// </summary>
    private int Chips(Graphics g, Item it, int left, int top, int w) {
        int x = left, y = top, gap = T.S(6);
        foreach (KeyValuePair<string, Tone> c in it.Chips) {
            int cw = Ui.ChipWidth(T, c.Key);
            if (x > left && x + cw > left + w) { x = left; y += Ui.ChipHeight(T) + gap; }
            if (g != null) Ui.Chip(g, T, c.Key, c.Value, x, y);
            x += cw + gap;
        }
        return y + Ui.ChipHeight(T) - top;
    }
}

}
