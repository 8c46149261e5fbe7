using System.Collections.Generic;

namespace LanmeLio.Kit {

/// <summary>
/// The LanmeLio apps that the fixes link to, one row each with a button that opens its page.
/// </summary>
internal sealed class ToolsCard : ItemsCard {
    public ToolsCard(Theme t, AppWindow window) : base(t, "Tools") {
        Span = 12;
        List<Item> items = new List<Item>();
        items.Add(Tool(window, Glyphs.Processor, "Driver Inspector", "/apps/driver-inspector",
            "Lists every driver with its device, version and date — handy when a crash names a .sys file."));
        items.Add(Tool(window, Glyphs.HardDrive, "Disk Health", "/apps/disk-health",
            "Reads the drive's own health data (SMART / NVMe) and shows wear and warnings."));
        items.Add(Tool(window, Glyphs.Fan, "Cool Check", "/apps/cool-check",
            "Runs a short load test and shows the temperatures, to catch a PC that overheats."));
        SetItems(items);
    }

    private static Item Tool(AppWindow window, string glyph, string name, string path, string text) {
        string url = AppInfo.SiteUrl(path);
        Item it = new Item(Tone.Info, name, text);
        it.Glyph = glyph;
        return it.WithAction("Open page", Glyphs.Globe, () => Links.Open(window, url));
    }
}

}
