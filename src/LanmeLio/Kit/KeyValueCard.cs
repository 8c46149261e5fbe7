using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit {

/// <summary>
/// Rows of a tone dot, a key and a wrapped value. Keys share one column as wide as the widest key,
/// but never more than 40% of the card.
/// </summary>
internal sealed class KeyValueCard : CardBase {
    private sealed class Row {
        public string Key;
        public string Value;
        public Tone Tone;
    }

    private readonly List<Row> rows = new List<Row>();

    public KeyValueCard(Theme t, string title) : base(t) {
        Title = title;
        Span = 6;
    }

    public void Clear() {
        rows.Clear();
        Invalidate();
    }

    public void Add(string key, string value, Tone tone) {
        rows.Add(new Row { Key = key, Value = value, Tone = tone });
        Invalidate();
    }

    public override int MeasureHeight(int width) {
        return ContentTop + Flow(null, width) + Pad;
    }

    protected override void PaintContent(Graphics g) {
        Flow(g, Width);
    }

    /// <summary>
    /// Measures (g == null) or paints with the same steps; returns the height below ContentTop.
    /// </summary>
    private int Flow(Graphics g, int width) {
        int dotW = T.S(18), gap = T.S(12);
        int inner = Math.Max(T.S(120), width - Pad * 2);
        int keyW = 0;
        foreach (Row r in rows) keyW = Math.Max(keyW, Ui.Measure(r.Key, T.Body).Width + T.S(2));
        keyW = Math.Min(keyW, (inner - dotW) * 2 / 5);
        int valueX = Pad + dotW + keyW + gap;
        int valueW = Math.Max(T.S(60), Pad + inner - valueX);
        int lineH = Ui.Measure("A", T.Body).Height;

        int y = ContentTop;
        for (int i = 0; i < rows.Count; i++) {
            Row r = rows[i];
            if (i > 0) y += T.S(9);
            int kh = Math.Max(lineH, Ui.WrappedHeight(r.Key, T.Body, keyW));
            int vh = Math.Max(lineH, Ui.WrappedHeight(r.Value, T.Body, valueW));
            if (g != null) {
                // The palette's Neutral is grey, so it needs no case of its own.
                Ui.Dot(g, Palette.Of(r.Tone), Pad + T.F(4), y + lineH / 2f, T.F(4));
                Ui.Wrapped(g, r.Key, T.Body, Palette.Text, new Rectangle(Pad + dotW, y, keyW, kh));
                Ui.Wrapped(g, r.Value, T.Body, Palette.Muted, new Rectangle(valueX, y, valueW, vh));
            }
            y += Math.Max(kh, vh);
        }
        return y - ContentTop;
    }
}

}
