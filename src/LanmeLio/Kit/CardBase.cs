using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit {

/// <summary>
/// A card paints its own frame, title and buttons. Buttons are not child controls: PaintButton
/// records where each one was drawn, and the mouse handlers look those rectangles up. The list is
/// rebuilt on every paint, so it always matches what is on screen.
/// </summary>
internal abstract class CardBase : Control {
    private readonly List<KeyValuePair<Rectangle, Action>> hits = new List<KeyValuePair<Rectangle, Action>>();
    private int span = 12;
    private Color accent = Color.Empty;
    private string title;
    private string titleNote;

    protected CardBase(Theme t) {
        T = t;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        // The corners outside the rounded frame show the page behind the card.
        BackColor = Palette.Page;
    }

    public Theme T { get; private set; }
    public int Pad { get { return T.S(20); } }

    public int Span {
        get { return span; }
        set { span = Math.Max(1, Math.Min(12, value)); }
    }

    public Color Accent {
        get { return accent; }
        set { accent = value; Invalidate(); }
    }

    public string Title {
        get { return title; }
        set { title = value; Invalidate(); }
    }

    public string TitleNote {
        get { return titleNote; }
        set { titleNote = value; Invalidate(); }
    }

    public virtual int MeasureHeight(int width) { return T.S(120); }

    protected abstract void PaintContent(Graphics g);

    /// <summary>
    /// Independent of the width, so MeasureHeight(width) can use it before the card is sized.
    /// </summary>
    protected int ContentTop {
        get { return title == null ? Pad : Pad + Ui.Measure("A", T.Title).Height + T.S(14); }
    }

    protected int ButtonHeight { get { return T.S(32); } }

    protected int ButtonWidth(string text, string glyph) { return FlatButton.Measure(T, text, glyph); }

    protected int PaintButton(Graphics g, string text, string glyph, ButtonKind kind, int x, int y, Action click) {
        Rectangle r = new Rectangle(x, y, ButtonWidth(text, glyph), ButtonHeight);
        FlatButton.Draw(g, T, r, text, glyph, kind, false, true);
        if (click != null) hits.Add(new KeyValuePair<Rectangle, Action>(r, click));
        return r.Width;
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        hits.Clear();
        float radius = T.F(12);
        RectangleF frame = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Ui.RoundPath(frame, radius)) {
            using (SolidBrush b = new SolidBrush(Palette.Card)) g.FillPath(b, path);
            if (!accent.IsEmpty) {
                // The bar is clipped to the frame so it follows the rounded corners.
                Region old = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                using (SolidBrush b = new SolidBrush(accent)) g.FillRectangle(b, 0, 0, T.S(4), Height);
                g.Clip = old;
            }
            using (Pen p = new Pen(Palette.Line)) g.DrawPath(p, path);
        }

        if (title != null) {
            int w = Width - Pad * 2;
            Ui.TextFit(g, title, T.Title, Palette.Text, Pad, Pad, w);
            if (!string.IsNullOrEmpty(titleNote)) {
                // The note sits on the title's line, bottom-aligned with it, and is cut to fit.
                int tw = Math.Min(w, Ui.Measure(title, T.Title).Width) + T.S(10);
                int dy = Ui.Measure("A", T.Title).Height - Ui.Measure("A", T.Small).Height;
                Ui.TextFit(g, titleNote, T.Small, Palette.Muted, Pad + tw, Pad + dy - T.S(1), w - tw);
            }
        }
        PaintContent(g);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        Cursor c = Find(e.Location) != null ? Cursors.Hand : Cursors.Default;
        if (Cursor != c) Cursor = c;
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        Cursor = Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        // The action is taken out first: running it may repaint the card and rebuild the list.
        Action a = Find(e.Location);
        if (a != null) a();
    }

    private Action Find(Point p) {
        foreach (KeyValuePair<Rectangle, Action> h in hits) if (h.Key.Contains(p)) return h.Value;
        return null;
    }
}

}
