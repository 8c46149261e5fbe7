/*
 * Turns the scan's raw event records and crash dumps into the incident list of a ScanResult. Build
 * first collects candidate blue-screen records from four sources as BugRec objects. MergeBugChecks
 * then folds records with the same normalized stop code into one incident. MergeBoots ties
 * unexpected restarts to those incidents or reports them as shutdowns, and BuildWhea attaches
 * hardware errors to either. Display resets and disk errors are grouped per day on their own. The
 * merge steps change the blue-screen incidents in place, so Build runs them in a fixed order
 * before it sets final times and causes and sorts everything newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanmeLio.CrashAnalyzer
{
    // Assembles the scan's raw evidence into incidents: blue screens merged
    // across sources, boots with no recorded cause, display driver resets,
    // and hardware and storage errors. Also assigns the likely cause of each.
    static class Incidents
    {
        /// <summary>
        /// Matches a stop code followed by four parenthesized hex parameters, each 0x-prefixed with
        /// up to 16 digits. For example, "0x000000AB (0x1, 0x2, 0x3, 0x4)" gives groups 1 to 5: the
        /// code and then the four parameters.
        /// </summary>
        static readonly Regex BugText = new Regex(
            @"0x([0-9A-Fa-f]{1,16})\s*\(\s*0x([0-9A-Fa-f]{1,16})\s*,\s*0x([0-9A-Fa-f]{1,16})\s*,\s*0x([0-9A-Fa-f]{1,16})\s*,\s*0x([0-9A-Fa-f]{1,16})\s*\)",
            RegexOptions.Compiled);
        /// <summary>
        /// Captures a file name ending in .dmp from text that may hold a full path; the name stops
        /// at the last slash, backslash or whitespace, so "C:\x\y\123.dmp" yields "123.dmp".
        /// </summary>
        static readonly Regex DumpName = new Regex(@"([^\\/\s]+\.dmp)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Takes the rest of the line after "component:", ignoring case; WheaComponent classifies
        /// that text.
        /// </summary>
        static readonly Regex Component = new Regex(@"(?i)component:\s*([^\r\n]+)", RegexOptions.Compiled);
        /// <summary>
        /// Pulls the disk number out of a device name, so "\Device\Harddisk2\DR2" gives 2.
        /// </summary>
        static readonly Regex HardDisk = new Regex(@"(?i)Harddisk(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// One blue-screen sighting from a single source, before merging; several of these may
        /// describe the same crash.
        /// </summary>
        sealed class BugRec
        {
            public DateTime Time;
            public uint Code;
            public ulong[] Params;
            public string Source;
            public string Dump;
            /// <summary>
            /// Set only for Kernel-Power 41 records; MergeBugChecks then marks the incident and
            /// uses this record's time as its restart time, which MergeBoots later matches exactly.
            /// </summary>
            public bool IsKp41;
            /// <summary>
            /// The parsed dump, present only for records built from crash dump files; it supplies
            /// the header time, the suspect driver and the stack drivers.
            /// </summary>
            public DumpInfo Info;

            public bool HasParams
            {
                // Parameters count only when all four are present and at least one is nonzero, so
                // a source that logs {0,0,0,0} is treated as having none and neither blocks nor
                // forces a merge on parameters.
                get { return Params != null && Params.Length == 4 && Params.Any(x => x != 0); }
            }
        }

        /// <summary>
        /// Fills r.Incidents from raw; r.From bounds the dumps read and the blue screens and
        /// shutdowns kept, and r.Hw supplies the GPU driver and the system disk.
        /// </summary>
        public static void Build(ScanResult r, RawSet raw)
        {
            var bugs = new List<BugRec>();

            // From System-log BugCheck events.
            foreach (var e in raw.BugChecks)
            {
                // Joins the event's data strings so the stop code text is found even when it is
                // split across fields; the message is tried only when the data gives no match.
                string t = String.Join(" ", e.Data.Where(x => x != null).ToArray());
                var m = BugText.Match(t);
                if (!m.Success && e.Message != null)
                {
                    m = BugText.Match(e.Message);
                }
                if (!m.Success)
                {
                    continue;
                }
                var b = new BugRec();
                b.Time = e.Time;
                // The code is cut to 32 bits, while the parameters keep all 64.
                b.Code = (uint)ParseHex(m.Groups[1].Value);
                b.Params = new ulong[] {
                    ParseHex(m.Groups[2].Value), ParseHex(m.Groups[3].Value),
                    ParseHex(m.Groups[4].Value), ParseHex(m.Groups[5].Value) };
                b.Source = "System log (BugCheck 1001)";
                // The dump name may appear in either the data or the message, so both are searched
                // as one string.
                var d = DumpName.Match(t + " " + (e.Message ?? ""));
                if (d.Success)
                {
                    b.Dump = d.Groups[1].Value;
                }
                if (b.Code != 0)
                {
                    bugs.Add(b);
                }
            }

            // From Kernel-Power 41, where it names a code.
            foreach (var e in raw.KernelPower)
            {
                // A missing or nonpositive BugcheckCode means the restart names no stop code; such
                // events are left to MergeBoots as plain restarts.
                long code = e.GetLong("BugcheckCode") ?? 0;
                if (code <= 0)
                {
                    continue;
                }
                var b = new BugRec();
                b.Time = e.Time;
                b.Code = (uint)code;
                // Kernel-Power stores the parameters as signed longs; Unsigned keeps their bits,
                // and missing ones become 0.
                b.Params = new ulong[] {
                    Unsigned(e.GetLong("BugcheckParameter1")), Unsigned(e.GetLong("BugcheckParameter2")),
                    Unsigned(e.GetLong("BugcheckParameter3")), Unsigned(e.GetLong("BugcheckParameter4")) };
                b.Source = "Kernel-Power 41";
                b.IsKp41 = true;
                bugs.Add(b);
            }

            // From Windows Error Reporting reports of blue screens.
            foreach (var w in raw.Wer.Where(x => String.Equals(x.At(2), "BlueScreen", StringComparison.OrdinalIgnoreCase)))
            {
                // WER fields are read by position: field 2 names the report type, 5 the code, 6 to
                // 9 the parameters and 15 the text that may name the dump. A code above 32 bits,
                // or one that will not parse (which ParseHex returns as 0), is skipped.
                ulong code = ParseHex(w.At(5));
                if (code == 0 || code > 0xFFFFFFFFUL)
                {
                    continue;
                }
                var b = new BugRec();
                b.Time = w.Time;
                b.Code = (uint)code;
                b.Params = new ulong[] {
                    ParseHex(w.At(6)), ParseHex(w.At(7)), ParseHex(w.At(8)), ParseHex(w.At(9)) };
                b.Source = "Windows Error Reporting";
                var dm = DumpName.Match(w.At(15) ?? "");
                if (dm.Success)
                {
                    b.Dump = dm.Groups[1].Value;
                }
                bugs.Add(b);
            }

            // From crash dump files, which carry the parameters, the bucket and
            // often the exact file that was on the stack.
            foreach (var d in raw.Dumps)
            {
                // Dumps with no code or older than the scan's start are skipped here; records from
                // the logs are filtered by time only after merging.
                if (d.Code == 0 || d.Time < r.From)
                {
                    continue;
                }
                var b = new BugRec();
                b.Time = d.Time;
                b.Code = d.Code;
                b.Params = d.Params;
                b.Source = "Crash dump";
                b.Dump = d.FileName;
                b.Info = d;
                bugs.Add(b);
            }

            // The order matters: MergeBoots and BuildWhea both add sources, restart times and
            // components to the blue-screen incidents from MergeBugChecks, and BuildWhea sees only
            // the shutdowns that MergeBoots left unattached.
            var blue = MergeBugChecks(bugs);
            var shutdowns = MergeBoots(r, raw, blue);
            var resets = BuildResets(r, raw);
            var hw = BuildWhea(raw, blue, shutdowns);
            var disk = BuildDisk(r, raw);

            foreach (var b in blue)
            {
                // A blue screen belongs at the moment the crash happened, which the
                // dump can state exactly; without a dump, the last moment the
                // machine was known to be running is used instead.
                if (b.DumpTime == null && b.LastAlive != null)
                {
                    b.Time = b.LastAlive.Value;
                }

                // The cause is recomputed here from the stop code, replacing what BuildWhea set,
                // so a memory cause is restored through the component in the next step.
                var c = StopCodes.CauseOf(b.StopCode);
                var d = Drivers.CauseOf(b.Driver);
                b.Cause = c;
                // A stop code whose cause is hardware is narrowed to memory only when BuildWhea
                // attached a memory error to it.
                if (b.Component == "Memory" && c == Cause.Hardware)
                {
                    b.Cause = Cause.Memory;
                }
                // For example, a dump that suspects a graphics driver on normalized code 0x50 gets
                // Cause.Graphics in place of the stop code's cause.
                if (!String.IsNullOrEmpty(b.Driver) && d != Cause.Unknown)
                {
                    if (StopCodes.DriverDecides(b.StopCode) ||
                        (d == Cause.Graphics && StopCodes.Normalize(b.StopCode) == 0x50u))
                    {
                        b.Cause = d;
                    }
                }
            }

            // Blue screens are filtered by their final time, set in the loop above, so a crash
            // whose dump time falls before r.From is dropped even if one of its log records is
            // later.
            r.Incidents.AddRange(blue.Where(i => i.Time >= r.From));
            // Shutdowns we could not tie to a blue screen still belong in the count.
            r.Incidents.AddRange(shutdowns.Where(i => i.Time >= r.From || (i.RestartTime != null && i.RestartTime.Value >= r.From)));
            r.Incidents.AddRange(hw);
            r.Incidents.AddRange(resets);
            r.Incidents.AddRange(disk);
            // Newest first, because b is compared with a.
            r.Incidents.Sort((a, b) => b.Time.CompareTo(a.Time));
        }

        // ------------------------------------- blue screens

        static List<Incident> MergeBugChecks(List<BugRec> recs)
        {
            // Records are taken in time order, so each one is compared only with incidents started
            // by earlier records, and the first incident that qualifies takes it even if a later
            // one fits better.
            var list = new List<Incident>();
            foreach (var b in recs.OrderBy(x => x.Time))
            {
                // Codes are compared after StopCodes.Normalize, so variants that it maps to one
                // code can merge.
                uint code = StopCodes.Normalize(b.Code);

                Incident match = null;
                foreach (var i in list)
                {
                    if (i.StopCode != code)
                    {
                        continue;
                    }
                    // Two records with equal real parameters merge when any time of the incident
                    // lies within three days of the record.
                    const double win = 3; // days
                    bool sameDump = b.Dump != null && i.DumpFile != null &&
                        String.Equals(b.Dump, i.DumpFile, StringComparison.OrdinalIgnoreCase);
                    bool sameParams = b.HasParams && i.HasParams && b.Params.SequenceEqual(i.Params);
                    bool close = i.Times.Any(t => Math.Abs((t - b.Time).TotalDays) <= win);

                    // Records a few hours apart still describe one crash when they
                    // lie close together or a dump time ties them together.
                    bool nearDump = i.Times.Any(t => Math.Abs((t - b.Time).TotalHours) <= 2) ||
                        (i.DumpTime != null && Math.Abs((i.DumpTime.Value - b.Time).TotalHours) <= 6) ||
                        (b.Info != null && b.Info.TimeFromHeader &&
                            i.Times.Any(t => t >= b.Time && (t - b.Time).TotalHours <= 6));

                    // Example: an incident from a dump at 09:58 with parameters, and a
                    // Kernel-Power record at 10:30 with all-zero parameters. nearDump holds
                    // because they are within two hours, and the record has no parameters, so they
                    // merge. Had both carried different parameters, only a shared dump file could
                    // join them.
                    if (sameDump || (sameParams && close) || (nearDump && (!b.HasParams || !i.HasParams || sameParams)))
                    {
                        match = i;
                        break;
                    }
                }

                if (match == null)
                {
                    // No incident fits, so this record starts one; its cause is the stop code's
                    // own, which Build later recomputes.
                    match = new Incident();
                    match.Kind = IncidentKind.BlueScreen;
                    match.StopCode = code;
                    match.Time = b.Time;
                    match.Cause = StopCodes.CauseOf(code);
                    list.Add(match);
                }

                match.Times.Add(b.Time);
                match.AddSource(b.Source);
                // Parameters and dump file are filled only while the incident lacks them, so the
                // earliest record in time that has them wins.
                if (!match.HasParams && b.HasParams)
                {
                    match.Params = b.Params;
                }
                if (match.DumpFile == null && b.Dump != null)
                {
                    match.DumpFile = b.Dump;
                }
                if (b.IsKp41)
                {
                    match.HasKernelPower = true;
                    // With several Kernel-Power records on one incident, the latest one's time
                    // becomes the restart time, since records arrive in time order.
                    match.RestartTime = b.Time;
                }

                if (b.Info != null)
                {
                    if (b.Info.TimeFromHeader)
                    {
                        // Only a time read from the dump header counts as the exact crash time;
                        // Build falls back to LastAlive when it is absent.
                        match.DumpTime = b.Info.Time;
                    }
                    if (!String.IsNullOrEmpty(b.Info.Suspect))
                    {
                        // A later dump's suspect replaces an earlier one's, while stack drivers
                        // from every dump are collected once each, ignoring case.
                        match.Driver = b.Info.Suspect;
                        match.DriverHow = b.Info.SuspectHow;
                    }
                    foreach (var dv in b.Info.StackDrivers)
                    {
                        if (!match.StackDrivers.Contains(dv, StringComparer.OrdinalIgnoreCase))
                        {
                            match.StackDrivers.Add(dv);
                        }
                    }
                }
            }
            foreach (var i in list)
            {
                // Example: records at 10:05 and 10:40 with a header time of 09:58 give 09:58;
                // without a header time they give 10:05.
                i.Time = i.DumpTime ?? i.Times.Min();
            }
            return list;
        }

        // ------------------------------------- unexpected restarts

        // Unexpected restarts, merged from Kernel-Power 41 and the
        // unexpected-shutdown record (6008), and linked to the blue screen that
        // ended them.
        static List<Incident> MergeBoots(ScanResult r, RawSet raw, List<Incident> bsods)
        {
            // Every Kernel-Power 41 event starts a boot, whether or not it names a stop code.
            var boots = new List<Boot>();
            foreach (var e in raw.KernelPower)
            {
                var b = new Boot();
                b.Time = e.Time;
                b.Kp = e;
                boots.Add(b);
            }
            // The two lines of a boot are written within minutes of each other.
            foreach (var ev in raw.Unexpected.OrderBy(x => x.Time))
            {
                // Each 6008 record pairs with the first boot within five minutes that has no 6008
                // yet; an unpaired one becomes a boot of its own, timed by the 6008 record.
                Boot b = boots.FirstOrDefault(x => x.Ev6008 == null && Math.Abs((x.Time - ev.Time).TotalMinutes) <= 5);
                if (b == null)
                {
                    b = new Boot();
                    b.Time = ev.Time;
                    boots.Add(b);
                }
                b.Ev6008 = ev;
                b.LastAlive = LastAlive(ev);
            }

            var attached = new HashSet<Incident>();
            var list = new List<Incident>();
            foreach (var b in boots.OrderBy(x => x.Time))
            {
                // Only a boot whose Kernel-Power event names a positive code looks for the exact
                // restart match.
                long code = b.Kp == null ? 0 : (b.Kp.GetLong("BugcheckCode") ?? 0);
                Incident match = null;
                if (code > 0)
                {
                    // A blue screen that rebooted us names its own reboot exactly;
                    // only after that do we fall back to the clock.
                    match = bsods.FirstOrDefault(i => i.HasKernelPower && i.RestartTime != null && i.RestartTime.Value == b.Time);
                }
                if (match == null)
                {
                    // Example: a boot at 10:00 takes a blue screen with any time from 09:58 to
                    // 11:00, or one whose dump time is from 04:00 to 10:02. Blue screens already
                    // attached are skipped here, so two boots do not claim one crash by the clock.
                    DateTime t = b.Time;
                    match = bsods.FirstOrDefault(i => !attached.Contains(i) &&
                        // The restart comes shortly after the event that caused it,
                        // or the dump ties the crash to this boot.
                        (i.Times.Any(x => x >= t.AddMinutes(-2) && x <= t.AddMinutes(60)) ||
                        (i.DumpTime != null && i.DumpTime.Value >= t.AddHours(-6) && i.DumpTime.Value <= t.AddMinutes(2))));
                }

                if (match != null)
                {
                    // The blue screen has the stop code and the driver; this boot is
                    // reported under the crash it produced.
                    attached.Add(match);
                    // The blue screen now stands for this boot and takes its sources; no shutdown
                    // incident is made for it.
                    if (b.Kp != null)
                    {
                        match.AddSource("Kernel-Power 41");
                        match.HasKernelPower = true;
                    }
                    if (b.Ev6008 != null)
                    {
                        match.AddSource("EventLog 6008");
                    }
                    // An exact restart time already set by MergeBugChecks is kept.
                    if (match.RestartTime == null)
                    {
                        match.RestartTime = b.Time;
                    }
                    if (b.LastAlive != null)
                    {
                        match.LastAlive = b.LastAlive;
                    }
                    continue;
                }

                // A boot with no blue screen becomes a shutdown, placed at the last-alive time
                // when the 6008 record gives one, and otherwise at the restart.
                var s = new Incident();
                s.Kind = IncidentKind.Shutdown;
                s.Cause = Cause.Power;
                s.RestartTime = b.Time;
                s.LastAlive = b.LastAlive;
                s.Time = b.LastAlive ?? b.Time;
                s.Times.Add(b.Time);
                if (b.Kp != null)
                {
                    s.HasKernelPower = true;
                    s.AddSource("Kernel-Power 41");
                    // A recorded power button timestamp or a long press marks the restart as ended
                    // by the power button, so the cause becomes a freeze instead of power.
                    long btn = b.Kp.GetLong("PowerButtonTimestamp") ?? 0;
                    bool longPress = String.Equals(b.Kp.Get("LongPowerButtonPressDetected"), "true", StringComparison.OrdinalIgnoreCase);
                    if (btn > 0 || longPress)
                    {
                        s.PowerButton = true;
                        s.Cause = Cause.Freeze;
                        // Only timestamps inside this fixed FILETIME range are converted; others
                        // leave PowerButtonTime unset while PowerButton stays true.
                        if (btn > 125911584000000000 && btn < 157766016000000000)
                        {
                            try
                            {
                                var t = DateTime.FromFileTimeUtc(btn);
                                s.PowerButtonTime = t.ToLocalTime();
                            }
                            catch (ArgumentOutOfRangeException) { }
                        }
                    }
                    // A positive SleepInProgress sets DuringSleep; zero or missing leaves it
                    // false.
                    long sleep = b.Kp.GetLong("SleepInProgress") ?? 0;
                    if (sleep > 0)
                    {
                        s.DuringSleep = true;
                    }
                }
                if (b.Ev6008 != null)
                {
                    s.AddSource("EventLog 6008");
                }
                list.Add(s);
            }
            return list;
        }

        // The time the unexpected-shutdown record (6008) carries in its binary
        // data: the last moment the machine was known to be running.
        static DateTime? LastAlive(RawEvent ev)
        {
            // If HexBytes yields null or fewer than 32 bytes, no time is returned.
            byte[] b = EventSource.HexBytes(ev.Binary);
            if (b == null || b.Length < 32)
            {
                return null;
            }
            // Recorded in UTC; everything else in this tool is local time.
            DateTime? u = SystemTime(b, 16);
            // The UTC time at offset 16 is preferred and converted to local; the time at offset 0,
            // taken as local, is used only when that one fails validation.
            DateTime? t = u != null ? u.Value.ToLocalTime() : SystemTime(b, 0);
            if (t == null)
            {
                return null;
            }
            // A time more than a minute after the 6008 record, or more than 40 days before it, is
            // rejected as implausible.
            if (t.Value > ev.Time.AddMinutes(1) || t.Value < ev.Time.AddDays(-40))
            {
                return null;
            }
            return t;
        }

        /// <summary>
        /// Reads 16-bit words from offset o as year, month, day (skipping the word at o+4), hour,
        /// minute and second. Values out of range, or a date such as 31 February that DateTime
        /// rejects, give null. Only offset 16 is marked UTC.
        /// </summary>
        static DateTime? SystemTime(byte[] b, int o)
        {
            int y = BitConverter.ToUInt16(b, o), mo = BitConverter.ToUInt16(b, o + 2), d = BitConverter.ToUInt16(b, o + 6);
            int h = BitConverter.ToUInt16(b, o + 8), mi = BitConverter.ToUInt16(b, o + 10), s = BitConverter.ToUInt16(b, o + 12);
            if (y < 2000 || y > 2100 || mo < 1 || mo > 12 || d < 1 || d > 31 || h > 23 || mi > 59 || s > 59)
            {
                return null;
            }
            try { return new DateTime(y, mo, d, h, mi, s, o == 16 ? DateTimeKind.Utc : DateTimeKind.Local); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>
        /// One unexpected restart, built from a Kernel-Power 41 event, a 6008 record, or both.
        /// </summary>
        sealed class Boot
        {
            public DateTime Time;
            public RawEvent Kp;
            public RawEvent Ev6008;
            public DateTime? LastAlive;
        }

        // ------------------------------------- display driver resets

        static List<Incident> BuildResets(ScanResult r, RawSet raw)
        {
            // Each display reset event becomes one Reset with Code 0; WER events then either fill
            // in a code or add a Reset of their own.
            var recs = new List<Reset>();
            foreach (var e in raw.Display)
            {
                var x = new Reset();
                x.Time = e.Time;
                string d = e.At(0);
                if (!String.IsNullOrWhiteSpace(d))
                {
                    // The event sometimes carries a full path. Windows resets one
                    // file, not every driver that lives in that folder.
                    d = Path.GetFileName(d.Trim());
                    // Example: "C:\Windows\System32\drivers\x" becomes "x.sys", while "y.SYS"
                    // stays as it is.
                    x.Driver = d.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ? d : d + ".sys";
                }
                x.Sources.Add("Display 4101");
                recs.Add(x);
            }

            // Live kernel events reported to Windows Error Reporting; a graphics
            // one joins a display reset logged within three minutes of it.
            foreach (var w in raw.Wer.Where(x => String.Equals(x.At(2), "LiveKernelEvent", StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.Time))
            {
                ulong c = ParseHex(w.At(5));
                if (c == 0 || c > 0xFFFFFFFFUL)
                {
                    continue;
                }
                uint code = StopCodes.Normalize((uint)c);
                ulong p1 = ParseHex(w.At(6));
                var t = w.Time;
                // A WER event with the same code and first parameter within ten minutes of one
                // already taken is a repeat and is skipped.
                if (recs.Any(x => x.Code == code && x.P1 == p1 && Math.Abs((x.Time - t).TotalMinutes) <= 10))
                {
                    continue;
                }
                bool gfx = StopCodes.IsGraphics(code);
                // A graphics event joins only a reset that still has no code, so each display
                // reset absorbs at most one WER event; a non-graphics event always gets its own
                // Reset.
                var near = gfx ? recs.FirstOrDefault(x => x.Code == 0 && Math.Abs((x.Time - t).TotalMinutes) <= 3) : null;
                if (near == null)
                {
                    near = new Reset();
                    near.Time = t;
                    // A new graphics Reset takes the GPU kernel driver from the hardware info,
                    // when that is known.
                    near.Driver = gfx && r.Hw != null ? r.Hw.GpuKernelDriver : null;
                    recs.Add(near);
                }
                near.Code = code;
                near.P1 = p1;
                if (!near.Sources.Contains("Windows Error Reporting"))
                {
                    near.Sources.Add("Windows Error Reporting");
                }
            }

            var list = new List<Incident>();
            // Resets are grouped per calendar day, with graphics ones (display resets and graphics
            // codes) apart from other live kernel events; each group becomes one incident with a
            // count.
            foreach (var g in recs.GroupBy(x => new { Day = x.Time.Date, Gfx = x.Code == 0 || StopCodes.IsGraphics(x.Code) }))
            {
                var all = g.OrderBy(x => x.Time).ToList();
                var i = new Incident();
                i.Kind = IncidentKind.DriverReset;
                i.Time = all[0].Time;
                i.Count = all.Count;
                foreach (var x in all)
                {
                    i.Times.Add(x.Time);
                    foreach (var s in x.Sources)
                    {
                        i.AddSource(s);
                    }
                }
                // The driver named most often wins, ignoring case; example: a.sys, A.SYS, b.sys
                // gives a.sys, the first spelling seen.
                i.Driver = all.Where(x => x.Driver != null)
                    .GroupBy(x => x.Driver, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault();
                // The first nonzero code in time order is reported; a group made only of display
                // resets has code 0.
                i.StopCode = all.Select(x => x.Code).FirstOrDefault(c => c != 0);
                i.Cause = g.Key.Gfx ? Cause.Graphics : StopCodes.CauseOf(i.StopCode);
                // A non-graphics code whose cause StopCodes does not know is reported as a driver
                // fault.
                if (i.Cause == Cause.Unknown)
                {
                    i.Cause = Cause.Driver;
                }
                list.Add(i);
            }
            return list;
        }

        // ------------------------------------- hardware errors

        static string WheaComponent(RawEvent e)
        {
            // The message names the failing part after "Component:".
            if (e.Message != null)
            {
                var m = Component.Match(e.Message);
                if (m.Success)
                {
                    // Matching is by substring in this order, so text naming both memory and cache
                    // counts as memory.
                    string v = m.Groups[1].Value.Trim().ToLowerInvariant();
                    if (v.Contains("memory"))
                    {
                        return "Memory";
                    }
                    if (v.Contains("pci"))
                    {
                        return "PCI Express";
                    }
                    if (v.Contains("cache"))
                    {
                        return "Processor cache";
                    }
                    if (v.Contains("processor") || v.Contains("cpu"))
                    {
                        return "Processor";
                    }
                }
            }
            // Without a usable message, the event id and named fields decide, and anything else is
            // generic hardware.
            if (e.Id == 46 || e.Id == 47)
            {
                return "Memory";
            }
            if (e.Id == 17)
            {
                return "PCI Express";
            }
            if (e.Named.ContainsKey("MCABank") || e.Named.ContainsKey("MciStat") || e.Id == 18 || e.Id == 19)
            {
                return "Processor";
            }
            return "Hardware";
        }

        static List<Incident> BuildWhea(RawSet raw, List<Incident> bsods, List<Incident> shutdowns)
        {
            var list = new List<Incident>();
            var warnings = new List<KeyValuePair<RawEvent, string>>();
            // Events are handled in time order, so when several errors fall near one blue screen,
            // each is attached and the last one's component stays.
            foreach (var e in raw.Whea.OrderBy(x => x.Time))
            {
                string comp = WheaComponent(e);
                Cause cause = comp == "Memory" ? Cause.Memory : Cause.Hardware;

                // A warning, never acted on; they build up into a count.
                if (e.Level >= 3)
                {
                    // In event log levels, 3 and above are warnings and information, so only lower
                    // levels go on to matching.
                    warnings.Add(new KeyValuePair<RawEvent, string>(e, comp));
                    continue;
                }

                // A fatal hardware error is usually the cause of the blue screen
                // that follows it.
                var bug = bsods.FirstOrDefault(i =>
                {
                    // Only blue screens whose stop code alone points to hardware are candidates.
                    if (StopCodes.CauseOf(i.StopCode) != Cause.Hardware)
                    {
                        return false;
                    }
                    // Within the hour: the kernel can wait minutes before it
                    // finally faults on memory an error corrupted.
                    if (i.Times.Any(x => x >= e.Time.AddMinutes(-10) && x <= e.Time.AddMinutes(60)))
                    {
                        return true;
                    }
                    // Or the dump makes the link directly.
                    return i.DumpTime != null && i.DumpTime.Value >= e.Time.AddHours(-6) && i.DumpTime.Value <= e.Time.AddMinutes(2);
                });
                if (bug != null)
                {
                    // This component is what Build later uses to narrow a hardware stop code to
                    // memory.
                    bug.Component = comp;
                    bug.AddSource("WHEA-Logger " + e.Id);
                    if (cause == Cause.Memory)
                    {
                        bug.Cause = Cause.Memory;
                    }
                    continue;
                }

                // Or a shutdown, because the machine went down without recording a
                // blue screen. That is only true when the boot happened within ten
                // minutes of the error; otherwise the error is unrelated to that boot.
                var s = shutdowns.FirstOrDefault(i => i.Kind == IncidentKind.Shutdown &&
                    i.RestartTime != null && Math.Abs((i.RestartTime.Value - e.Time).TotalMinutes) <= 10);
                // Requiring Kind Shutdown means a shutdown already turned into a hardware error by
                // an earlier event is not matched again.
                if (s != null)
                {
                    // The shutdown is reclassified in place and stays in the list Build adds to
                    // the result, so it is not added here a second time.
                    s.Kind = IncidentKind.HardwareError;
                    s.Component = comp;
                    s.Cause = cause;
                    s.AddSource("WHEA-Logger " + e.Id);
                    continue;
                }

                // An error near neither a blue screen nor a shutdown becomes its own incident.
                var inc = new Incident();
                inc.Kind = IncidentKind.HardwareError;
                inc.Time = e.Time;
                inc.Times.Add(e.Time);
                inc.Component = comp;
                inc.Cause = cause;
                inc.AddSource("WHEA-Logger " + e.Id);
                list.Add(inc);
            }
            // Example: three processor warnings and one memory warning on one day give two
            // incidents, with counts 3 and 1.
            foreach (var g in warnings.GroupBy(x => new { Day = x.Key.Time.Date, Comp = x.Value }))
            {
                // Warnings are summarized once a day per component.
                var all = g.Select(x => x.Key).OrderBy(x => x.Time).ToList();
                var w = new Incident();
                w.Kind = IncidentKind.HardwareWarning;
                w.Time = all[0].Time;
                w.Count = all.Count;
                foreach (var e in all)
                {
                    w.Times.Add(e.Time);
                    w.AddSource("WHEA-Logger " + e.Id);
                }
                w.Component = g.Key.Comp;
                w.Cause = g.Key.Comp == "Memory" ? Cause.Memory : Cause.Hardware;
                list.Add(w);
            }
            return list;
        }

        // ------------------------------------- storage and file system

        static string DiskKind(RawEvent e)
        {
            // Provider names are compared lowercased: exactly "disk", or any name containing
            // "ntfs"; every other provider is read as a controller reset. Example: provider Disk
            // with id 51 gives "Paging error".
            string p = (e.Provider ?? "").ToLowerInvariant();
            if (p == "disk")
            {
                return e.Id == 7 ? "Bad block" : e.Id == 51 ? "Paging error" : "Read or write retried";
            }
            if (p.Contains("ntfs"))
            {
                return e.Id == 55 ? "File system corruption" : "Volume needs repair";
            }
            return "Storage controller reset";
        }

        static List<Incident> BuildDisk(ScanResult r, RawSet raw)
        {
            var list = new List<Incident>();
            // Disk events are grouped per calendar day and kind, so one day's repeated errors make
            // one incident.
            foreach (var g in raw.Disk.GroupBy(x => new { Day = x.Time.Date, Kind = DiskKind(x) }))
            {
                var all = g.OrderBy(x => x.Time).ToList();
                var i = new Incident();
                i.Kind = IncidentKind.DiskWarning;
                i.Time = all[0].Time;
                i.Count = all.Count;
                i.Component = g.Key.Kind;
                i.Cause = Cause.Disk;
                var disks = new HashSet<int>();
                foreach (var e in all)
                {
                    i.Times.Add(e.Time);
                    i.AddSource(e.Provider + " " + e.Id);
                    // The disk number comes from the first Harddisk name in the event's data;
                    // events without one add no note.
                    var h = HardDisk.Match(String.Join(" ", e.Data.Where(x => x != null).ToArray()));
                    int n;
                    if (h.Success && Int32.TryParse(h.Groups[1].Value, out n))
                    {
                        disks.Add(n);
                    }
                }
                // Name the drives the errors were on: the one Windows runs from,
                // or another disk.
                int sys = r.Hw != null ? r.Hw.SystemDiskNumber : -1;
                // When the system disk is unknown, sys is -1, so every disk found is listed as
                // another disk.
                if (disks.Count > 0)
                {
                    if (sys >= 0 && disks.Contains(sys))
                    {
                        i.AddNote("On the drive Windows runs from.");
                    }
                    foreach (int d in disks.Where(x => x != sys).OrderBy(x => x))
                    {
                        i.AddNote("On disk " + d + " (another internal or USB drive).");
                    }
                }
                list.Add(i);
            }
            return list;
        }

        // ------------------------------------- helpers

        static ulong ParseHex(string s)
        {
            // Blank input, malformed input or a value beyond 64 bits gives 0, which callers treat
            // as absent; example: " 0x1A " gives 26.
            if (String.IsNullOrWhiteSpace(s))
            {
                return 0UL;
            }
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(2);
            }
            ulong v;
            return UInt64.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0UL;
        }

        static ulong Unsigned(long? v)
        {
            // Null gives 0; a negative value is reinterpreted, so -1 gives 0xFFFFFFFFFFFFFFFF.
            return v == null ? 0UL : (ulong)v.Value;
        }

        /// <summary>
        /// One display reset or live kernel event before daily grouping; Code 0 means no WER code
        /// has been attached.
        /// </summary>
        sealed class Reset
        {
            public DateTime Time;
            public string Driver;
            public uint Code;
            public ulong P1;
            public readonly List<string> Sources = new List<string>();
        }
    }
}
