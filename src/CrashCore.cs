using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer {
    /// <summary>
    /// Everything one read found: filled by Collector (or DemoData) and only read afterwards.
    /// </summary>
    internal sealed class ScanResult {
        public DateTime Now { get; set; }
        public int Days { get; set; }
        /// <summary>The start of the read window; older evidence is left out.</summary>
        public DateTime From { get { return Now.AddDays(-Days); } }
        public bool Demo { get; set; }
        public bool Elevated { get; set; }
        public MachineInfo Machine { get; set; }
        public HardwareInfo Hw { get; set; }
        public List<Incident> Incidents { get; } = new List<Incident>();
        public List<AppCrash> Apps { get; } = new List<AppCrash>();
        public int AppCrashTotal { get; set; }
        /// <summary>One reading a day, oldest first.</summary>
        public List<StabilityPoint> Stability { get; } = new List<StabilityPoint>();
        /// <summary>The newest Reliability Monitor reading, or null when there is none.</summary>
        public double? StabilityNow { get { return Stability.Count > 0 ? Stability[Stability.Count - 1].Index : (double?)null; } }
        public bool SystemLogOk { get; set; }
        public string SystemLogError { get; set; }
        public bool AppLogOk { get; set; }
        public bool ReliabilityOk { get; set; }
        public int SystemEvents { get; set; }
        public int WerReports { get; set; }
        public DumpState Dumps { get; set; }
        public int DumpFilesFound { get; set; }
        public int DumpFilesRead { get; set; }
        public int DumpWriteFailures { get; set; }
        public bool FullDumpPresent { get; set; }
        /// <summary>
        /// CrashControl's CrashDumpEnabled. 0 means Windows saves no dump, so -1 stands for a
        /// value that was not read.
        /// </summary>
        public int CrashDumpSetting { get; set; } = -1;
    }

    /// <summary>One crash or warning as the timeline shows it, merged from every source.</summary>
    internal sealed class Incident {
        public IncidentKind Kind { get; set; }
        public DateTime Time { get; set; }
        public List<DateTime> Times { get; } = new List<DateTime>();
        /// <summary>How many events this entry stands for; resets and warnings are bundled per day.</summary>
        public int Count { get; set; } = 1;
        public uint StopCode { get; set; }
        public ulong[] Params { get; set; }
        /// <summary>All-zero parameters count as none, as in Incidents.BugRec.</summary>
        public bool HasParams { get { return Params != null && Params.Length == 4 && Params.Any(x => x != 0); } }
        public Cause Cause { get; set; }
        public string Driver { get; set; }
        public string DriverHow { get; set; }
        public List<string> StackDrivers { get; } = new List<string>();
        public string DumpFile { get; set; }
        public DateTime? DumpTime { get; set; }
        public DateTime? RestartTime { get; set; }
        public DateTime? LastAlive { get; set; }
        public DateTime? PowerButtonTime { get; set; }
        public bool HasKernelPower { get; set; }
        public string Component { get; set; }
        public bool PowerButton { get; set; }
        public bool DuringSleep { get; set; }
        public List<string> Sources { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();

        /// <summary>A blue screen, an unexpected shutdown or a fatal hardware error: Windows stopped.</summary>
        public bool IsCrash {
            get { return Kind == IncidentKind.BlueScreen || Kind == IncidentKind.Shutdown || Kind == IncidentKind.HardwareError; }
        }

        public void AddSource(string source) { if (!Sources.Contains(source)) Sources.Add(source); }
        public void AddNote(string note) { Notes.Add(note); }
    }

    internal sealed class Verdict {
        public int Crashes { get; set; }
        public int Crashes30 { get; set; }
        public int BlueScreens { get; set; }
        public int BlueScreens30 { get; set; }
        public int Shutdowns { get; set; }
        public int Shutdowns30 { get; set; }
        public int HardwareErrors { get; set; }
        public int Resets { get; set; }
        public int Resets30 { get; set; }
        public int HwWarnings { get; set; }
        public int DiskWarnings { get; set; }
        /// <summary>Every cause with any weight; Stats keeps those that count as findings.</summary>
        public List<CauseStat> AllStats { get; } = new List<CauseStat>();
        public List<CauseStat> Stats { get; } = new List<CauseStat>();
        public CauseStat Top { get; set; }
        public uint TopStopCode { get; set; }
        public bool Mixed { get; set; }
        public Tone Tone { get; set; }
        public string Glyph { get; set; }
        public string Label { get; set; }
        public string Headline { get; set; }
        public string Body { get; set; }
        public string Footnote { get; set; }
        public List<KeyValuePair<string, Tone>> Chips { get; } = new List<KeyValuePair<string, Tone>>();
    }

    /// <summary>The evidence gathered for one cause.</summary>
    internal sealed class CauseStat {
        public CauseStat(Cause cause) { Cause = cause; }

        public Cause Cause { get; private set; }
        public DateTime Last { get; set; }
        public double CrashWeight { get; set; }
        public double SignalWeight { get; set; }
        public double Weight { get { return CrashWeight + SignalWeight; } }
        public int Crashes { get; set; }
        public int BlueScreens { get; set; }
        public int Shutdowns { get; set; }
        public int HardwareErrors { get; set; }
        public int Resets { get; set; }
        public int HwWarnings { get; set; }
        public int DiskWarnings { get; set; }
        /// <summary>The soft signs: resets, corrected hardware errors and disk warnings.</summary>
        public int Signals { get { return Resets + HwWarnings + DiskWarnings; } }
        public Dictionary<uint, int> Codes { get; } = new Dictionary<uint, int>();
        public Dictionary<string, int> DriverCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Components { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The most frequent stop code, 0 when there is none; a tie goes to the one seen first.</summary>
        public uint TopCode { get { return Codes.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault(); } }
        /// <summary>The most frequent driver, null when there is none.</summary>
        public string TopDriver { get { return DriverCounts.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault(); } }
    }

    /// <summary>A row of "Causes &amp; fixes": a cause header or a fix with an optional action.</summary>
    internal sealed class Fix {
        public Cause Cause { get; set; }
        public bool IsHeader { get; set; }
        public Tone Tone { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Value { get; set; }
        public string Glyph { get; set; }
        public List<KeyValuePair<string, Tone>> Chips { get; } = new List<KeyValuePair<string, Tone>>();
        public FixKind Kind { get; set; }
        public string ActionText { get; set; }
        public string ActionGlyph { get; set; }
        /// <summary>The URL, the command to run or the text to copy, by Kind.</summary>
        public string Target { get; set; }
        public string Args { get; set; }
        public bool Primary { get; set; }
    }

    internal sealed class AppCrash {
        public string App { get; set; }
        public int Crashes { get; set; }
        public int Hangs { get; set; }
        public int Total { get { return Crashes + Hangs; } }
        public DateTime Last { get; set; }
        public Dictionary<string, int> Modules { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The module named most often in the crashes, null when none was named.</summary>
        public string TopModule { get { return Modules.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault(); } }
    }

    internal sealed class StabilityPoint {
        public StabilityPoint(DateTime day, double index) { Day = day; Index = index; }
        public DateTime Day { get; private set; }
        public double Index { get; private set; }
    }

    internal sealed class StopCodeInfo {
        public StopCodeInfo(uint code, string name, Cause cause, string meaning, string typicalCauses) {
            Code = code; Name = name; Cause = cause; Meaning = meaning; TypicalCauses = typicalCauses;
        }
        public uint Code { get; private set; }
        public string Name { get; private set; }
        public Cause Cause { get; private set; }
        public string Meaning { get; private set; }
        public string TypicalCauses { get; private set; }
    }

    /// <summary>What the PC is built from, as far as HardwareProbe could read it.</summary>
    internal sealed class HardwareInfo {
        public string CpuName { get; set; }
        public string GpuName { get; set; }
        public string GpuVendor { get; set; }
        public string GpuDriverVersion { get; set; }
        public DateTime? GpuDriverDate { get; set; }
        public string GpuKernelDriver { get; set; }
        public string RamType { get; set; }
        public string RamForm { get; set; }
        public int RamSpeed { get; set; }
        public int RamBaseSpeed { get; set; }
        public int RamModules { get; set; }
        public int RamModuleGb { get; set; }
        public long RamTotalBytes { get; set; }
        public string DiskInterface { get; set; }
        public string DiskForm { get; set; }
        public string DiskMedia { get; set; }
        public long DiskBytes { get; set; }
        /// <summary>The disk Windows runs from, -1 when unknown.</summary>
        public int SystemDiskNumber { get; set; } = -1;
        public double ScreenInches { get; set; }
        public double BatteryWh { get; set; }
        public int LoadWatts { get; set; }
        public int PsuWatts { get; set; }

        private const double GiB = 1024.0 * 1024 * 1024;

        /// <summary>"16 GB DDR4-3200 (2 × 8 GB)", or null when nothing is known.</summary>
        public string RamText {
            get {
                var parts = new List<string>();
                double gb = Math.Round(RamTotalBytes / GiB);
                if (RamTotalBytes > 0) parts.Add(gb.ToString(CultureInfo.InvariantCulture) + " GB");
                if (RamType != null) parts.Add(RamType + (RamSpeed > 0 ? "-" + RamSpeed.ToString(CultureInfo.InvariantCulture) : ""));
                // RamModuleGb is the largest module: "N × X GB" only when the modules are alike.
                if (RamModules > 1 && RamModuleGb > 0 && RamModules * RamModuleGb == gb) parts.Add("(" + RamModules + " × " + RamModuleGb + " GB)");
                return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : null;
            }
        }

        /// <summary>DiskBytes in whole GiB, as Windows shows a drive's size; 0 when unknown.</summary>
        public int DiskGb { get { return (int)(DiskBytes / (long)GiB); } }

        /// <summary>"931 GB NVMe SSD", or null when nothing is known.</summary>
        public string DiskText {
            get {
                var parts = new List<string>();
                if (DiskGb > 0) parts.Add(DiskGb.ToString(CultureInfo.InvariantCulture) + " GB");
                if (DiskInterface != null) parts.Add(DiskInterface == "nvme" ? "NVMe" : DiskInterface.ToUpperInvariant());
                if (DiskMedia != null) parts.Add(DiskMedia.ToUpperInvariant());
                return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : null;
            }
        }
    }

    /// <summary>The wording and icon of each cause, used by the verdict, the fixes and the timeline.</summary>
    internal static class Causes {
        public static string Name(Cause c) {
            switch (c) {
                case Cause.Graphics: return "Graphics driver";
                case Cause.Driver: return "Driver";
                case Cause.Memory: return "Memory (RAM)";
                case Cause.Disk: return "Drive";
                case Cause.Hardware: return "Hardware";
                case Cause.Power: return "Power";
                case Cause.Freeze: return "Freezes";
                case Cause.System: return "Windows system files";
                case Cause.Manual: return "Triggered on purpose";
                default: return "Unknown cause";
            }
        }

        public static string Glyph(Cause c) {
            switch (c) {
                case Cause.Graphics: return Glyphs.Display;
                case Cause.Driver: return Glyphs.Settings;
                case Cause.Memory: return Icons.Ram;
                case Cause.Disk: return Glyphs.HardDrive;
                case Cause.Hardware: return Glyphs.Processor;
                case Cause.Power: return Icons.Power;
                case Cause.Freeze: return Glyphs.Clock;
                case Cause.System: return Glyphs.Shield;
                case Cause.Manual: return Glyphs.Keyboard;
                default: return Glyphs.Help;
            }
        }

        /// <summary>One sentence on where to start, closing the verdict's body.</summary>
        public static string Advice(Cause c, bool laptop) {
            switch (c) {
                case Cause.Graphics: return "Start with the graphics driver: update it, or roll it back if the trouble began after an update, then check the card's temperature.";
                case Cause.Driver: return "Update or roll back the driver involved, starting with devices and software added shortly before the crashes began.";
                case Cause.Memory: return "Test the RAM first, and turn off any memory overclock (XMP/EXPO) while you test.";
                case Cause.Disk: return "Back up your files now, then check the drive's health.";
                case Cause.Hardware: return "Remove overclocks, update the BIOS and check the temperatures under load.";
                case Cause.Power: return laptop ? "Check the battery and the charger, and keep the vents free." : "Check the power cables and the power supply, and watch the temperatures under load.";
                case Cause.Freeze: return "Check the temperatures first, then the graphics driver and the RAM.";
                case Cause.System: return "Repair the Windows system files and install the latest updates.";
                case Cause.Manual: return "Nothing is broken: the crash was started on purpose, by a key combination or a tool.";
                default: return "Install the latest Windows and driver updates, and run the app again right after the next crash.";
            }
        }

        /// <summary>
        /// The rest of a sentence whose subject is "Your only crash" (single) or "All 5 crashes",
        /// "Most of your crashes", "Warning signs" (plural). A module is named when one is given.
        /// </summary>
        public static string Predicate(Cause c, bool single, string module) {
            string point = single ? "points to " : "point to ";
            switch (c) {
                case Cause.Graphics: return point + "the graphics driver";
                case Cause.Driver: return point + (string.IsNullOrEmpty(module) ? "a faulty driver" : "the driver " + Drivers.Label(module));
                case Cause.Memory: return point + "the memory (RAM)";
                case Cause.Disk: return point + "the drive";
                case Cause.Hardware: return point + "a hardware problem";
                case Cause.Power: return point + "a loss of power";
                case Cause.Freeze: return point + "a frozen PC that was turned off by hand";
                case Cause.System: return point + "damaged Windows system files";
                case Cause.Manual: return (single ? "was" : "were") + " started on purpose";
                default: return (single ? "has" : "have") + " no clear cause";
            }
        }
    }
}
