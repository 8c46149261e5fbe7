using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer {
    internal enum IncidentKind { BlueScreen, Shutdown, HardwareError, DriverReset, HardwareWarning, DiskWarning }
    internal enum Cause { Unknown, Graphics, Driver, Memory, Disk, Hardware, Power, Freeze, System, Manual }
    internal enum DumpState { NotChecked, NoFolder, None, NeedsAdmin, Read, Failed }
    internal enum FixKind { None, Url, Command, Copy, Admin }

    /// <summary>
    /// Ram has the same codepoint as Glyphs.Memory.
    /// </summary>
    internal static class Icons {
        public const string Ram    = "\uE964";   // memory
        public const string Power  = "\uE7E8";
        public const string Report = "\uE9F9";
    }

}
