using System;
using System.Drawing;
using System.Drawing.Text;

namespace LanmeLio.Kit {

/// <summary>
/// Sizes are given at 96 dpi and scaled here, so every card uses one rule. Fonts use pixel units for
/// the same reason: their size follows S/F and not the DPI of whatever Graphics draws them.
/// </summary>
internal sealed class Theme {
    private readonly float dpi;

    public Theme(float dpi) {
        // A broken or missing reading falls back to the standard 96 dpi.
        this.dpi = dpi > 0 ? dpi : 96f;
        string[] installed = InstalledFamilies();
        FontFamily text = Has(installed, "Segoe UI") ? new FontFamily("Segoe UI") : FontFamily.GenericSansSerif;
        // Semibold is its own family on Windows; elsewhere bold stands in for it.
        bool semi = Has(installed, "Segoe UI Semibold");
        FontFamily strong = semi ? new FontFamily("Segoe UI Semibold") : text;
        FontStyle strongStyle = semi ? FontStyle.Regular : FontStyle.Bold;

        Label = Make(text, 11, FontStyle.Bold);
        AppTitle = Make(strong, 22, strongStyle);
        Body = Make(text, 14, FontStyle.Regular);
        Small = Make(text, 12, FontStyle.Regular);
        Title = Make(strong, 15, strongStyle);
        Number = Make(strong, 34, strongStyle);

        // Mono swaps a missing family for a default one without saying so, so the icon font is
        // looked up among the installed names instead of trusting new Font().
        string icons = Has(installed, "Segoe Fluent Icons") ? "Segoe Fluent Icons"
            : Has(installed, "Segoe MDL2 Assets") ? "Segoe MDL2 Assets" : null;
        if (icons != null) {
            FontFamily f = new FontFamily(icons);
            Icons = Make(f, 16, FontStyle.Regular);
            IconsLarge = Make(f, 26, FontStyle.Regular);
        }
    }

    public float Dpi { get { return dpi; } }

    public int S(int v) { return (int)Math.Round(v * dpi / 96.0); }
    public int S(double v) { return (int)Math.Round(v * dpi / 96.0); }
    public float F(float v) { return v * dpi / 96f; }

    public Font Label { get; private set; }
    public Font AppTitle { get; private set; }
    public Font Body { get; private set; }
    public Font Small { get; private set; }
    public Font Title { get; private set; }
    public Font Number { get; private set; }
    public Font IconsLarge { get; private set; }
    public Font Icons { get; private set; }

    private Font Make(FontFamily family, float px, FontStyle style) {
        return new Font(family, F(px), style, GraphicsUnit.Pixel);
    }

    private static string[] InstalledFamilies() {
        using (InstalledFontCollection fonts = new InstalledFontCollection()) {
            FontFamily[] families = fonts.Families;
            string[] names = new string[families.Length];
            for (int i = 0; i < families.Length; i++) names[i] = families[i].Name;
            return names;
        }
    }

    private static bool Has(string[] names, string name) {
        foreach (string n in names) if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

/// <summary>
/// Of is the strong colour of a tone (icons, bars), Soft its pale tint behind content, Ink its dark
/// text colour on that tint.
/// </summary>
internal static class Palette {
    public static Color Text { get { return Color.FromArgb(0x1F, 0x23, 0x30); } }
    public static Color Muted { get { return Color.FromArgb(0x5B, 0x61, 0x70); } }
    public static Color Faint { get { return Color.FromArgb(0x8A, 0x90, 0x9E); } }
    public static Color Indigo { get { return Color.FromArgb(0x4F, 0x46, 0xE5); } }
    public static Color Red { get { return Color.FromArgb(0xDC, 0x26, 0x26); } }
    public static Color Amber { get { return Color.FromArgb(0xD9, 0x77, 0x06); } }
    public static Color Page { get { return Color.FromArgb(0xF3, 0xF4, 0xF8); } }
    public static Color Card { get { return Color.White; } }
    public static Color Line { get { return Color.FromArgb(0xE2, 0xE5, 0xEC); } }

    public static Color Of(Tone t) {
        switch (t) {
            case Tone.Good: return Color.FromArgb(0x16, 0xA3, 0x4A);
            case Tone.Warn: return Amber;
            case Tone.Bad: return Red;
            case Tone.Info: return Indigo;
            default: return Color.FromArgb(0x6B, 0x72, 0x80);
        }
    }

    public static Color Soft(Tone t) {
        switch (t) {
            case Tone.Good: return Color.FromArgb(0xE6, 0xF6, 0xEC);
            case Tone.Warn: return Color.FromArgb(0xFD, 0xF3, 0xE1);
            case Tone.Bad: return Color.FromArgb(0xFD, 0xEC, 0xEC);
            case Tone.Info: return Color.FromArgb(0xEE, 0xED, 0xFD);
            default: return Color.FromArgb(0xF0, 0xF1, 0xF4);
        }
    }

    public static Color Ink(Tone t) {
        switch (t) {
            case Tone.Good: return Color.FromArgb(0x16, 0x65, 0x34);
            case Tone.Warn: return Color.FromArgb(0x92, 0x40, 0x0E);
            case Tone.Bad: return Color.FromArgb(0x99, 0x1B, 0x1B);
            case Tone.Info: return Color.FromArgb(0x37, 0x30, 0xA3);
            default: return Color.FromArgb(0x37, 0x41, 0x51);
        }
    }
}

}
