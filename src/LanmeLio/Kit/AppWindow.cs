using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit {

internal enum MarkStyle { Crash }

/// <summary>
/// The program's window: a header strip with the app's mark, name, subtitle and buttons, and below
/// it a scrolling page that lays cards out on a 12-column grid.
/// </summary>
internal class AppWindow : Form {
    private const int Columns = 12;
    private readonly Header header;
    private readonly Page page;
    private readonly BusyCard busy;
    private CardBase[] cards = new CardBase[0];
    // A busy or message card stands alone, centred, instead of on the grid.
    private bool single;
    private bool placing;
    private int runId;
    private Size initialSize;

    public AppWindow(MarkStyle style) {
        // The DPI comes from a Graphics because Mono has no DeviceDpi.
        float dpi;
        using (Graphics g = CreateGraphics()) dpi = g.DpiX;
        T = new Theme(dpi);
        Text = AppInfo.ProductName;
        BackColor = Palette.Page;
        StartPosition = FormStartPosition.CenterScreen;

        page = new Page(T.S(100));
        page.Dock = DockStyle.Fill;
        page.Resize += (s, e) => Relayout();
        header = new Header(T, style);
        header.Dock = DockStyle.Top;
        header.Height = T.S(76);
        Controls.Add(page);
        Controls.Add(header);
        // The fill control must be docked last, which is the front of the z-order.
        page.BringToFront();
        busy = new BusyCard(T);
    }

    public Theme T { get; private set; }
    public Header Header { get { return header; } }
    public string PrivacyText { get; set; }

    /// <summary>
    /// Given at 96 dpi; scaled, and kept inside the screen's working area.
    /// </summary>
    public Size InitialSize {
        get { return initialSize; }
        set {
            initialSize = value;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(T.S(value.Width), area.Width), Math.Min(T.S(value.Height), area.Height));
        }
    }

    public void SetSubtitle(string text) { header.Subtitle = text; }

    public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action click) {
        FlatButton b = new FlatButton(T, text, glyph, kind, tooltip, click);
        header.Add(b);
        return b;
    }

    public void AddStandardButtons(string sitePath) {
        AddHeaderButton("Privacy", Glyphs.Shield, ButtonKind.Link, "What the app reads, and what stays on this PC", () =>
            MessageBox.Show(this, PrivacyText ?? "", "Privacy · " + AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information));
        string url = AppInfo.SiteUrl(sitePath);
        AddHeaderButton("Website", Glyphs.Globe, ButtonKind.Link, url, () => Links.Open(this, url));
    }

    public void ShowBusy(string title, string text) {
        busy.Set(title, text);
        busy.Running = true;
        Replace(true, true, new CardBase[] { busy });
    }

    public MessageCard ShowMessage(Tone tone, string title, string text) {
        MessageCard m = new MessageCard(T, tone, title, text);
        Replace(true, true, new CardBase[] { m });
        return m;
    }

    public void ContentReady() {
        busy.Running = false;
        Relayout();
    }

    public void ShowCards(params CardBase[] cards) { ShowCards(true, cards); }

    public void ShowCards(bool scrollToTop, params CardBase[] cards) { Replace(false, scrollToTop, cards); }

    public void Relayout() {
        Point at = page.AutoScrollPosition;
        Place(new Point(-at.X, -at.Y));
    }

    /// <summary>
    /// Only the newest call delivers its result: an older read that finishes later (say a scan
    /// started before the user switched to the demo) is dropped. An exception thrown by done goes
    /// to failed as well, so a broken render still ends in a message instead of a crash.
    /// </summary>
    public void RunAsync<TResult>(Func<TResult> work, Action<TResult> done, Action<Exception> failed) {
        int id = ++runId;
        Thread thread = new Thread(() => {
            TResult result = default(TResult);
            Exception error = null;
            try { result = work(); } catch (Exception ex) { error = ex; }
            Action deliver = () => {
                if (id != runId || IsDisposed) return;
                if (error != null) { failed(error); return; }
                try { done(result); } catch (Exception ex) { failed(ex); }
            };
            // The window may have closed while the work ran.
            try { BeginInvoke(deliver); } catch (InvalidOperationException) { }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    private void Replace(bool alone, bool scrollToTop, CardBase[] next) {
        Point at = page.AutoScrollPosition;
        next = next ?? new CardBase[0];
        page.SuspendLayout();
        foreach (CardBase old in cards) {
            if (Array.IndexOf(next, old) >= 0) continue;
            page.Controls.Remove(old);
            // Message cards belong to the window; every other card is the caller's to reuse.
            if (old is MessageCard) old.Dispose();
        }
        if (Array.IndexOf(next, busy) < 0) busy.Running = false;
        cards = (CardBase[])next.Clone();
        single = alone;
        foreach (CardBase c in cards) if (c != null && c.Parent != page) page.Controls.Add(c);
        page.ResumeLayout(false);
        Place(scrollToTop ? Point.Empty : new Point(-at.X, -at.Y));
    }

    /// <summary>
    /// Cards fill a row until the next would pass 12 columns. Each row shares the full width in
    /// proportion to its spans, so a short row stretches, and it is as tall as its tallest card.
    /// The scrollbar's width is always held back, so the layout does not jump when it appears.
    /// </summary>
    private void Place(Point scroll) {
        if (placing) return;
        placing = true;
        try {
            int margin = T.S(22), gap = T.S(16);
            int width = Math.Max(T.S(120), page.Width - SystemInformation.VerticalScrollBarWidth - margin * 2);
            List<CardBase> shown = new List<CardBase>();
            foreach (CardBase c in cards) if (c != null) shown.Add(c);
            Rectangle[] spots = new Rectangle[shown.Count];
            int y = margin;
            if (single && shown.Count == 1) {
                int w = Math.Min(width, T.S(620));
                int h = shown[0].MeasureHeight(w);
                spots[0] = new Rectangle(margin + (width - w) / 2, margin + T.S(40), w, h);
                y = spots[0].Bottom;
            } else {
                int start = 0;
                while (start < shown.Count) {
                    int end = start, sum = 0;
                    while (end < shown.Count && (end == start || sum + shown[end].Span <= Columns)) sum += shown[end++].Span;
                    int free = width - gap * (end - start - 1), height = 0, done = 0;
                    for (int i = start; i < end; i++) {
                        // Edges come from running totals, so rounding never leaves the last card short.
                        int left = free * done / sum;
                        done += shown[i].Span;
                        int w = Math.Max(1, free * done / sum - left);
                        spots[i] = new Rectangle(margin + left + gap * (i - start), y, w, 0);
                        height = Math.Max(height, shown[i].MeasureHeight(w));
                    }
                    for (int i = start; i < end; i++) spots[i].Height = height;
                    y += height + gap;
                    start = end;
                }
                if (shown.Count > 0) y -= gap;
            }

            page.AutoScrollMinSize = new Size(0, y + margin);
            page.AutoScrollPosition = scroll;
            Point off = page.AutoScrollPosition;
            for (int i = 0; i < shown.Count; i++) {
                Rectangle r = spots[i];
                r.Offset(off);
                if (shown[i].Bounds != r) shown[i].Bounds = r;
            }
            page.Invalidate();
        } finally {
            placing = false;
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) busy.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        page.Focus();
    }

    /// <summary>
    /// The scrolling area; double-buffered so cards moving during a scroll or resize do not flicker.
    /// It takes the focus because Mono sends the mouse wheel to the focused control only.
    /// </summary>
    private sealed class Page : Panel {
        private readonly int wheelStep;

        public Page(int wheelStep) {
            this.wheelStep = wheelStep;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            BackColor = Palette.Page;
            AutoScroll = true;
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();
        }

        /// <summary>
        /// A fixed step per notch: Mono's own handler jumps a whole page.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) {
            Point at = AutoScrollPosition;
            AutoScrollPosition = new Point(-at.X, Math.Max(0, -at.Y - e.Delta * wheelStep / 120));
        }
    }

    /// <summary>
    /// A spinning arc beside a title and a line of text while work runs in the background.
    /// </summary>
    private sealed class BusyCard : CardBase {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private string heading;
        private string text;
        private int angle;

        public BusyCard(Theme t) : base(t) {
            Accent = Palette.Indigo;
            timer.Interval = 50;
            timer.Tick += (s, e) => { angle = (angle + 20) % 360; Invalidate(); };
        }

        public bool Running {
            get { return timer.Enabled; }
            set { timer.Enabled = value; Invalidate(); }
        }

        public void Set(string heading, string text) {
            this.heading = heading;
            this.text = text;
            Invalidate();
        }

        private int Spin { get { return T.S(36); } }
        private int TextLeft { get { return Pad + Spin + T.S(18); } }
        private int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

        public override int MeasureHeight(int width) {
            int w = TextWidth(width);
            int h = Ui.WrappedHeight(heading, T.Title, w) + T.S(6) + Ui.WrappedHeight(text, T.Body, w);
            return Pad * 2 + Math.Max(Spin, h);
        }

        protected override void PaintContent(Graphics g) {
            float stroke = T.F(4);
            RectangleF ring = new RectangleF(Pad + stroke / 2, Pad + stroke / 2, Spin - stroke, Spin - stroke);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen track = new Pen(Palette.Soft(Tone.Info), stroke)) g.DrawEllipse(track, ring);
            if (Running) {
                using (Pen arc = new Pen(Palette.Indigo, stroke)) {
                    arc.StartCap = LineCap.Round;
                    arc.EndCap = LineCap.Round;
                    g.DrawArc(arc, ring, angle, 100);
                }
            }
            int w = TextWidth(Width), y = Pad;
            int hh = Ui.WrappedHeight(heading, T.Title, w);
            Ui.Wrapped(g, heading, T.Title, Palette.Text, new Rectangle(TextLeft, y, w, hh));
            y += hh + T.S(6);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(TextLeft, y, w, Ui.WrappedHeight(text, T.Body, w)));
        }

        protected override void Dispose(bool disposing) {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}

/// <summary>
/// The strip at the top of the window. Buttons are real controls, right-aligned in the order they
/// were added; the name and subtitle are cut short where the buttons begin.
/// </summary>
internal sealed class Header : Control {
    private readonly Theme t;
    private readonly MarkStyle style;
    private readonly List<FlatButton> buttons = new List<FlatButton>();
    private string subtitle;

    public Header(Theme t, MarkStyle style) {
        this.t = t;
        this.style = style;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw, true);
        BackColor = Palette.Card;
    }

    public void Relabel(FlatButton button, string text) {
        button.Text = text;
        Arrange();
    }

    internal string Subtitle {
        get { return subtitle; }
        set { subtitle = value; Invalidate(); }
    }

    internal void Add(FlatButton b) {
        buttons.Add(b);
        Controls.Add(b);
        Arrange();
    }

    private int Edge { get { return t.S(22); } }
    private int MarkSize { get { return t.S(40); } }

    private void Arrange() {
        int x = Width - Edge, gap = t.S(8);
        for (int i = buttons.Count - 1; i >= 0; i--) {
            FlatButton b = buttons[i];
            Size s = b.GetPreferredSize(Size.Empty);
            x -= s.Width;
            b.Bounds = new Rectangle(x, (Height - s.Height) / 2, s.Width, s.Height);
            x -= gap;
        }
        Invalidate();
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        Arrange();
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        using (Pen p = new Pen(Palette.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);

        int m = MarkSize, top = (Height - m) / 2;
        if (style == MarkStyle.Crash) PaintCrashMark(g, new RectangleF(Edge, top, m, m));

        int left = Edge + m + t.S(14);
        int right = buttons.Count > 0 ? buttons[0].Left - t.S(16) : Width - Edge;
        int titleH = Ui.Measure("A", t.AppTitle).Height;
        int subH = string.IsNullOrEmpty(subtitle) ? 0 : Ui.Measure("A", t.Small).Height + t.S(2);
        int y = (Height - titleH - subH) / 2;
        Ui.TextFit(g, AppInfo.ProductName, t.AppTitle, Palette.Text, left, y, right - left);
        Ui.TextFit(g, subtitle, t.Small, Palette.Muted, left, y + titleH + t.S(2), right - left);
    }

    /// <summary>
    /// A red rounded square with a white jagged bolt, drawn in unit coordinates of the square.
    /// </summary>
    private void PaintCrashMark(Graphics g, RectangleF r) {
        using (LinearGradientBrush fill = new LinearGradientBrush(r, Color.FromArgb(0xF0, 0x4D, 0x4D), Palette.Ink(Tone.Bad), 45f))
        using (GraphicsPath square = Ui.RoundPath(r, r.Width * 0.26f)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(fill, square);
        }
        float[] unit = { 0.56f, 0.14f, 0.28f, 0.55f, 0.47f, 0.55f, 0.38f, 0.86f, 0.74f, 0.42f, 0.54f, 0.42f, 0.64f, 0.14f };
        PointF[] bolt = new PointF[unit.Length / 2];
        for (int i = 0; i < bolt.Length; i++) bolt[i] = new PointF(r.X + unit[i * 2] * r.Width, r.Y + unit[i * 2 + 1] * r.Height);
        using (SolidBrush white = new SolidBrush(Color.White)) g.FillPolygon(white, bolt);
    }
}

}
