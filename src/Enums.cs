/*
 * Declares the enums that sort incidents, causes, dump states and fix actions, plus a few icon
 * codepoints kept beside the shared Glyphs set.
 */
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer {
    internal enum IncidentKind { BlueScreen, Shutdown, HardwareError, DriverReset, HardwareWarning, DiskWarning }
    /// <summary>
    /// Unknown comes first, so a Cause that is never set reads as Unknown and gets the default
    /// wording in Causes.
    /// </summary>
    internal enum Cause { Unknown, Graphics, Driver, Memory, Disk, Hardware, Power, Freeze, System, Manual }
    internal enum DumpState { NotChecked, NoFolder, None, NeedsAdmin, Read, Failed }
    internal enum FixKind { None, Url, Command, Copy, Admin }

    internal static class Icons {
        public const string Ram    = Glyphs.Memory;
        public const string Power  = "\uE7E8";
        public const string Report = "\uE9F9";
    }

}
