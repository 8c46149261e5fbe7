/*
 * Header buttons are drawn by this control, and cards reuse the same look through the static
 * Measure and Draw. CardBase.PaintButton calls both, so header and card buttons come out the same
 * size and style. The control tracks hover and enabled state, repaints when they change, and runs
 * its action on a left click. Header.Arrange reads GetPreferredSize to place it, so a new label
 * only resizes the button once the header re-arranges, as Header.Relabel does.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit {

/// <summary>
/// A painted button for the header. Cards draw the same look through CardBase.PaintButton, so the
/// measuring and drawing of a button live here once, in Measure and Draw.
/// </summary>
internal sealed class FlatButton : Control {
    private readonly Theme t;
    private readonly ButtonKind kind;
    private readonly Action click;
    /// <summary>
    /// Created only when a tooltip text is given; it stays null otherwise, which Dispose allows
    /// for.
    /// </summary>
    private readonly ToolTip tip;
    private string glyph;
    private bool hover;

    public FlatButton(Theme t, string text, string glyph, ButtonKind kind, string tooltip, Action click) {
        this.t = t;
        this.glyph = glyph;
        this.kind = kind;
        this.click = click;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Palette.Card;
        Text = text;
        Cursor = Cursors.Hand;
        if (!string.IsNullOrEmpty(tooltip)) {
            tip = new ToolTip();
            tip.SetToolTip(this, tooltip);
        }
        Size = GetPreferredSize(Size.Empty);
    }

    public string Glyph {
        get { return glyph; }
        set { glyph = value; Invalidate(); }
    }

    public override Size GetPreferredSize(Size proposedSize) {
        // The height is fixed at 32 scaled, the same as CardBase.ButtonHeight, so header and card
        // buttons match.
        return new Size(Measure(t, Text, glyph), t.S(32));
    }

    internal static int Measure(Theme t, string text, string glyph) {
        // The 28 is Draw's 14 padding on each side. At 96 dpi, text 40 wide gives 68, and a glyph
        // 16 wide adds 16 + 8, giving 92.
        int w = Ui.Measure(text, t.Body).Width + t.S(28);
        if (HasGlyph(t, glyph)) w += Ui.Measure(glyph, t.Icons).Width + t.S(8);
        return w;
    }

    internal static void Draw(Graphics g, Theme t, Rectangle r, string text, string glyph, ButtonKind kind, bool hover, bool enabled) {
        Color ink;
        float radius = t.F(8);
        RectangleF box = new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1);
        if (kind == ButtonKind.Primary) {
            // Disabled takes the line colour, and hover switches to the Info ink.
            Ui.FillRound(g, !enabled ? Palette.Line : hover ? Palette.Ink(Tone.Info) : Palette.Indigo, box, radius);
            ink = enabled ? Color.White : Palette.Faint;
        } else if (kind == ButtonKind.Secondary) {
            // A 1 px outline: the line colour filled, then the inside filled again.
            Ui.FillRound(g, Palette.Line, box, radius);
            // Shrinking the box by one pixel and the radius by one leaves an even 1 px ring of the
            // first fill.
            Ui.FillRound(g, hover && enabled ? Palette.Page : Palette.Card, RectangleF.Inflate(box, -1, -1), radius - 1);
            ink = enabled ? Palette.Text : Palette.Faint;
        } else {
            // A link button has no fill until it is hovered.
            if (hover && enabled) Ui.FillRound(g, Palette.Soft(Tone.Info), box, radius);
            ink = enabled ? Palette.Indigo : Palette.Faint;
        }

        int textW = Ui.Measure(text, t.Body).Width;
        int x = r.X + t.S(14);
        if (HasGlyph(t, glyph)) {
            Size gs = Ui.Measure(glyph, t.Icons);
            Ui.TextAt(g, glyph, t.Icons, ink, x, r.Y + (r.Height - gs.Height) / 2 + t.S(1));
            x += gs.Width + t.S(8);
        }
        // The height of "A" is used so every label sits at the same baseline, whatever its
        // letters.
        int th = Ui.Measure("A", t.Body).Height;
        Ui.TextAt(g, text, t.Body, ink, x, r.Y + (r.Height - th) / 2);
    }

    private static bool HasGlyph(Theme t, string glyph) {
        // Measure and Draw both use this test, so a missing icon font drops the glyph from the
        // width and the drawing alike.
        return t.Icons != null && !string.IsNullOrEmpty(glyph);
    }

    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e) {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        // A disabled control gets no mouse events on Windows; the check covers toolkits that differ.
        if (e.Button == MouseButtons.Left && Enabled && click != null) click();
    }

    protected override void OnPaint(PaintEventArgs e) {
        // The clear paints the corners outside the rounded fill and the background of an unhovered
        // link button.
        e.Graphics.Clear(BackColor);
        Draw(e.Graphics, t, ClientRectangle, Text, glyph, kind, hover, Enabled);
    }

    protected override void Dispose(bool disposing) {
        if (disposing && tip != null) tip.Dispose();
        base.Dispose(disposing);
    }
}

}
