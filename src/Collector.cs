/*
 * Scans the local machine once for crash evidence and fills a ScanResult. Scan reads the System
 * and Application event logs into a RawSet, counting successful reads per log so that a log that
 * could not be read is told apart from one with no matches. It then reads the crash-dump settings
 * and files and the daily stability index. Finally it passes the result and the raw set to
 * Incidents.Build and BuildApps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using LanmeLio.Kit;
using Microsoft.Win32;

namespace LanmeLio.CrashAnalyzer;

/// <summary>What was gathered once, so the sections do not read it repeatedly.</summary>
internal sealed class RawSet
{
    public List<RawEvent> BugChecks { get; set; } = new();
    public List<RawEvent> KernelPower { get; set; } = new();
    public List<RawEvent> Unexpected { get; set; } = new();      // 6008
    public List<RawEvent> Whea { get; set; } = new();
    public List<RawEvent> Display { get; set; } = new();
    public List<RawEvent> Disk { get; set; } = new();             // 7 / 51 / 153
    public List<RawEvent> Wer { get; set; } = new();              // blue screen and hang reports
    public List<RawEvent> Apps { get; set; } = new();             // 1000 / 1002
    /// <summary>
    /// Filled by ReadCrashControl, and only with dumps that DumpReader marks valid.
    /// </summary>
    public List<DumpInfo> Dumps { get; set; } = new();
}

/// <summary>
/// Gathering, and nothing else. Interpreting is kept out of here so a
/// single condition can be tested without a whole machine present.
/// </summary>
internal static class Collector
{
    /// <summary>
    /// The look-back window passed to every query built with EventSource.Query. The WER query
    /// builds its own 90-day span in milliseconds, so changing this value alone does not move that
    /// one.
    /// </summary>
    public const int Days = 90;

    public static ScanResult Scan()
    {
        var r = new ScanResult();
        r.Now = DateTime.Now;
        r.Days = Days;
        r.Elevated = IsElevated();
        r.Machine = MachineInfo.Collect();
        // HardwareProbe takes the machine info, so MachineInfo.Collect has to run first.
        r.Hw = HardwareProbe.Collect(r.Machine);
        var raw = new RawSet();

        var errs = new List<string>();
        // ok counts System-log reads that came back without an error, and errs keeps each error
        // text in the order the reads ran.
        var ok = 0;

        string err;
        raw.BugChecks = EventSource.Read("System",
            EventSource.Query("Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck']" +
                              " and EventID=1001", Days), 200, true, out err);
        Track(err, errs, ref ok);

        raw.KernelPower = EventSource.Read("System",
            EventSource.Query("Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41", Days), 300, false, out err);
        Track(err, errs, ref ok);

        raw.Unexpected = EventSource.Read("System",
            EventSource.Query("Provider[@Name='EventLog'] and EventID=6008", Days), 300, false, out err);
        Track(err, errs, ref ok);

        raw.Whea = EventSource.Read("System",
            EventSource.Query("Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2 or Level=3)",
                              Days), 300, true, out err);
        Track(err, errs, ref ok);

        raw.Display = EventSource.Read("System",
            EventSource.Query("Provider[@Name='Display'] and EventID=4101", Days), 300, false, out err);
        Track(err, errs, ref ok);

        raw.Disk = EventSource.Read("System",
            EventSource.Query("(Provider[@Name='disk'] and (EventID=7 or EventID=51 or EventID=153))" +
                              " or (Provider[@Name='Ntfs' or @Name='Microsoft-Windows-Ntfs']" +
                              " and (EventID=55 or EventID=98) and (Level=1 or Level=2 or Level=3))" +
                              " or (Provider[@Name='stornvme' or @Name='storahci'" +
                              " or @Name='iaStorA' or @Name='iaStorAC' or @Name='iaStorAVC'] and EventID=129)", Days),
            500, false, out err);
        Track(err, errs, ref ok);

        // volmgr 161 is the one failure here that says, plainly, that no
        // dump file could be created. Kept apart from the general disk set
        // because it answers a different question: not "did the disk fail"
        // but "could a crash even be recorded" - the cause of a machine that
        // restarts with no evidence at all.
        var dumpGone = EventSource.Read("System",
            EventSource.Query("Provider[@Name='volmgr'] and EventID=161", Days), 50, false, out err);
        Track(err, errs, ref ok);

        // The volmgr 161 events are used only as this count and are left out of SystemEvents.
        r.DumpWriteFailures = dumpGone.Count;
        // The System log counts as readable if any one of the seven reads succeeded. The error
        // text is set only when all of them failed, and it is the first one. For example, three
        // failures and four successes give SystemLogOk true and no error text.
        r.SystemLogOk = ok > 0;
        r.SystemLogError = ok == 0 && errs.Count > 0 ? errs[0] : null;
        r.SystemEvents = raw.BugChecks.Count + raw.KernelPower.Count + raw.Unexpected.Count +
                         raw.Whea.Count + raw.Display.Count + raw.Disk.Count;

        var appOk = 0;
        var appErrs = new List<string>();
        // 90 × 24 × 3600 × 1000 = 7,776,000,000, which is beyond int range, so the value is a
        // long. Invariant culture writes it with no group separators in any locale.
        const long ninetyDaysMs = 90L * 24 * 3600 * 1000;
        // Written out in full because it also filters on EventData: only reports whose data holds
        // BlueScreen or LiveKernelEvent are kept.
        raw.Wer = EventSource.Read("Application",
            "*[System[Provider[@Name='Windows Error Reporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= " +
            ninetyDaysMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "]] and EventData[Data='BlueScreen' or Data='LiveKernelEvent']]", 200, false, out err);
        Track(err, appErrs, ref appOk);

        raw.Apps = EventSource.Read("Application",
            EventSource.Query("(Provider[@Name='Application Error'] and EventID=1000)" +
                              " or (Provider[@Name='Application Hang'] and EventID=1002)", Days), 1000, false, out err);
        Track(err, appErrs, ref appOk);
        // True if either of the two Application-log reads succeeded.
        r.AppLogOk = appOk > 0;
        r.WerReports = raw.Wer.Count;

        ReadCrashControl(r, raw);

        ReadStability(r);

        // Incidents.Build receives the raw set after ReadCrashControl has added the dumps to it.
        Incidents.Build(r, raw);
        BuildApps(r, raw.Apps);

        return r;
    }

    /// <summary>
    /// A null error counts as a successful read, and any other value is kept as a failure.
    /// </summary>
    private static void Track(string err, List<string> errors, ref int ok)
    {
        if (err == null) ok++; else errors.Add(err);
    }

    /// <summary>
    /// Returns true when the current Windows identity is in the Administrators role. Security or
    /// access exceptions give false instead of propagating.
    /// </summary>
    public static bool IsElevated()
    {
        try
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (System.Security.SecurityException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static void ReadCrashControl(ScanResult r, RawSet raw)
    {
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Falls back to the usual Windows folder when the special folder path comes back empty.
        if (string.IsNullOrEmpty(windir)) windir = @"C:\Windows";

        // These defaults are replaced by the CrashControl MinidumpDir and DumpFile values when
        // those are set and not blank, with environment variables in them expanded.
        var dir = System.IO.Path.Combine(windir, "Minidump");
        var full = System.IO.Path.Combine(windir, "MEMORY.DMP");

        try
        {
            using (var k = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Control\CrashControl"))
            {
                if (k != null)
                {
                    var v = k.GetValue("CrashDumpEnabled");
                    // Taken only when stored as a 32-bit integer. Otherwise the setting on r is
                    // left unchanged.
                    if (v is int) r.CrashDumpSetting = (int)v;
                    var m = k.GetValue("MinidumpDir") as string;
                    if (!string.IsNullOrWhiteSpace(m))
                        dir = Environment.ExpandEnvironmentVariables(m);
                    var d = k.GetValue("DumpFile") as string;
                    if (!string.IsNullOrWhiteSpace(d))
                        full = Environment.ExpandEnvironmentVariables(d);
                }
            }
        }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.IO.IOException) { }

        var denied = false;
        var looked = false;
        var seen = 0;
        var fileCount = 0;
        // Only files written at or after r.From are opened. Older files are still counted.
        var cutoff = r.From;

        try
        {
            if (System.IO.Directory.Exists(dir))
            {
                looked = true;
                var di = new System.IO.DirectoryInfo(dir);
                // fileCount counts every .dmp in the folder, while at most the 40 newest inside
                // the window are read. For example, 55 files with 48 recent ones give fileCount 55
                // and up to 40 reads.
                var all = di.GetFiles("*.dmp");
                fileCount = all.Length;
                foreach (var f in all.Where(x => x.LastWriteTime >= cutoff)
                                     .OrderByDescending(x => x.LastWriteTime).Take(40))
                {
                    try
                    {
                        // A denial on one file marks denied but does not stop the loop over the
                        // rest.
                        var du = DumpReader.Read(f.FullName);
                        if (du.Valid)
                        {
                            raw.Dumps.Add(du);
                            seen++;
                        }
                        // A false result is not kept as a dump at all: the
                        // file extension is no guarantee, and listing a text
                        // file as a crash dump is worse than listing none.
                    }
                    catch (UnauthorizedAccessException) { denied = true; }
                }
            }
        }
        catch (UnauthorizedAccessException) { denied = true; }
        catch (System.IO.IOException) { }
        catch (System.Security.SecurityException) { denied = true; }

        try
        {
            // The full dump counts toward fileCount and FullDumpPresent even when it is older than
            // the cutoff. It is read only when it is recent.
            if (System.IO.File.Exists(full))
            {
                looked = true;
                fileCount++;
                r.FullDumpPresent = true;
                var info = new System.IO.FileInfo(full);
                if (info.LastWriteTime >= cutoff)
                {
                    try
                    {
                        var du = DumpReader.Read(full);
                        if (du.Valid) { raw.Dumps.Add(du); seen++; }
                    }
                    catch (UnauthorizedAccessException) { denied = true; }
                }
            }
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { denied = true; }

        // A failed look is not a looked-at empty folder: denied access is
        // kept apart from none found.
        r.DumpFilesFound = fileCount;
        r.DumpFilesRead = seen;
        // Any valid dump wins, then denial, then None when a folder or file was seen but nothing
        // usable came of it, and NoFolder when neither existed. For example, a folder holding only
        // two old dumps with no access error gives None.
        r.Dumps = seen > 0 ? DumpState.Read
                : denied ? DumpState.NeedsAdmin
                : (looked ? DumpState.None : DumpState.NoFolder);
    }

    private static void ReadStability(ScanResult r)
    {
        var stab = Wmi.Query(@"root\cimv2",
            "SELECT TimeGenerated, SystemStabilityIndex FROM Win32_ReliabilityStabilityMetrics", 20000);

        // Maps each calendar day to that day's latest reading, stored as its timestamp and value.
        var latest = new Dictionary<DateTime, KeyValuePair<DateTime, double>>();
        foreach (var o in stab)
        {
            var t = HardwareProbe.CimDate(Wmi.Str(o, "TimeGenerated"));
            object v;
            // Rows with no parsable time or a null index are skipped.
            if (!t.HasValue || !o.TryGetValue("SystemStabilityIndex", out v) || v == null) continue;

            double val;
            try
            {
                val = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException) { continue; }
            catch (InvalidCastException) { continue; }

            // The metric runs 1-10; anything outside that is a bad reading.
            if (val < 0 || val > 10) continue;

            var day = t.Value.Date;
            KeyValuePair<DateTime, double> prev;
            // Keeps the later reading of a day. Readings at 08:00 (6.2) and 17:00 (5.1) on the
            // same day keep 5.1.
            if (!latest.TryGetValue(day, out prev) || prev.Key < t.Value)
                latest[day] = new KeyValuePair<DateTime, double>(t.Value, val);
        }
        // True when any day has a valid reading, even if every such day is older than the 30-day
        // chart window.
        r.ReliabilityOk = latest.Count > 0;

        // Only days from 30 days before today onward are added, oldest first.
        var cut = r.Now.Date.AddDays(-30);
        foreach (var kv in latest.OrderBy(x => x.Key))
            if (kv.Key >= cut) r.Stability.Add(new StabilityPoint(kv.Key, kv.Value.Value));
    }

    /// <summary>One row per program, with the module that keeps coming up.</summary>
    private static void BuildApps(ScanResult r, List<RawEvent> events)
    {
        // Keyed case-insensitively on the masked file name, so App.exe and app.exe share a row, as
        // do any names that mask to the same text.
        var map = new Dictionary<string, AppCrash>(StringComparer.OrdinalIgnoreCase);

        foreach (var e in events)
        {
            // The first event data field is taken as the program. A path is cut down to its file
            // name before masking.
            var name = e.At(0);
            if (string.IsNullOrWhiteSpace(name)) continue;
            name = name.Trim();
            name = Privacy.Mask(System.IO.Path.GetFileName(name));

            AppCrash ac;
            if (!map.TryGetValue(name, out ac))
            {
                ac = new AppCrash();
                ac.App = name;
                map[name] = ac;
            }

            // Event 1002 counts as a hang. Every other event from the query counts as a crash, and
            // only crashes record a module, read from the fourth data field.
            if (e.Id == 1002)
            {
                ac.Hangs++;
            }
            else
            {
                ac.Crashes++;
                var mod = e.At(3);
                if (!string.IsNullOrWhiteSpace(mod) &&
                    !mod.Equals("unknown", StringComparison.OrdinalIgnoreCase))
                {
                    mod = Privacy.Mask(System.IO.Path.GetFileName(mod.Trim()));
                    int cnt;
                    // TryGetValue leaves cnt at 0 when the module is new, so its first sighting
                    // stores 1.
                    ac.Modules.TryGetValue(mod, out cnt);
                    ac.Modules[mod] = cnt + 1;
                }
            }

            if (e.Time > ac.Last) ac.Last = e.Time;
        }

        // Counts every event, including those skipped for a blank name, so it can exceed the sum
        // over the rows.
        r.AppCrashTotal = events.Count;
        // Rows are ordered by Total, highest first, with ties broken by the most recent Last.
        r.Apps.AddRange(map.Values.OrderByDescending(a => a.Total).ThenByDescending(a => a.Last));
    }
}
