/*
 * Builds a complete, hand-made ScanResult so the report can be shown without reading any logs or
 * dumps. Every timestamp is computed from today's date through the at helper, so the sample always
 * looks recent. Incidents are made with the Tdr and Reset helpers or inline, then sorted newest
 * first. The stability curve is then derived by replaying those incidents day by day. App rows
 * come from App and are summed into AppCrashTotal, and the remaining log, report and dump counters
 * are fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer
{
    // A fully synthetic sample so someone grabbing the script can SEE the
    // report before committing to the full elevated run. Everything here is
    // fictional - the machine, the crashes, the dump file names.
    internal static class DemoData
    {
        public static ScanResult Create()
        {
            // Midnight today anchors every generated time, so the scan time Now is today at 15:10
            // and every incident falls before it.
            var today = DateTime.Today;
            var r = new ScanResult
            {
                Demo = true,
                Now = today.AddHours(15).AddMinutes(10),
                Days = 90,
                Elevated = true,
                Machine = new MachineInfo
                {
                    Manufacturer = "ASUSTeK COMPUTER INC.", Model = "ROG Strix G15CK", ProductCode = "G15CK",
                    OsName = "Microsoft Windows 11 Home", OsBuild = 22631, OsDisplayVersion = "23H2",
                    CpuName = "Intel Core i7-10700K @ 3.80GHz", CpuCores = 8, CpuThreads = 16,
                    TotalRamBytes = 16L * 1024 * 1024 * 1024,
                },
            };

            var hw = new HardwareInfo
            {
                CpuName = "Intel Core i7-10700K", GpuName = "NVIDIA GeForce RTX 3070",
                GpuVendor = "NVIDIA", GpuDriverVersion = "31.0.15.5222",
                GpuDriverDate = new DateTime(2024, 3, 12), GpuKernelDriver = "nvlddmkm.sys",
                RamType = "DDR4", RamForm = "dimm", RamSpeed = 3200, RamBaseSpeed = 2133,
                RamModules = 2, RamModuleGb = 8, RamTotalBytes = 16L * 1024 * 1024 * 1024,
                DiskInterface = "nvme", DiskForm = "m2-2280", DiskMedia = "ssd",
                DiskBytes = 1000204886016L, SystemDiskNumber = 0,
            };
            // hw is passed to HardwareProbe.EstimatePower before it is attached to the result, so
            // anything that call sets on it is in place when r.Hw is read.
            HardwareProbe.EstimatePower(hw, false);
            r.Hw = hw;

            // Turns days-ago, hour and minute into an absolute time: at(3, 21, 47) is three days
            // before today at 21:47.
            Func<int, int, int, DateTime> at = (daysAgo, h, min) =>
                today.AddDays(-daysAgo).AddHours(h).AddMinutes(min);

            // ---------------------------------------------- incidents
            r.Incidents.Add(Tdr(at(3, 21, 47), "112526-9843-01.dmp",
                0xFFFFD50C_8D2E4010, 0xFFFFF806_4A1D9FF0));
            // Two resets minutes apart on the same day become one DriverReset incident with Count
            // 2, and its Time is the first entry, 20:12.
            r.Incidents.Add(Reset(new[] { at(9, 20, 12), at(9, 20, 31) }));
            r.Incidents.Add(Tdr(at(12, 22, 5), "111626-10125-01.dmp",
                0xFFFFD50C_91A7A010, 0xFFFFF806_4A1D9FF0));
            // Unlike the Tdr incidents, this blue screen carries no suspected driver, no stack and
            // no Windows Error Reporting source.
            var mem = new Incident
            {
                Kind = IncidentKind.BlueScreen, Time = at(19, 10, 38), RestartTime = at(19, 10, 39),
                DumpTime = at(19, 10, 38), StopCode = 0x1A, // MEMORY_MANAGEMENT
                Params = new ulong[] { 0x41792, 0xFFFFA100_0A1B2C30, 0x00010000_00000000, 0 },
                Cause = Cause.Memory, DumpFile = "110926-8812-01.dmp",
                Times = { at(19, 10, 38) },
            };
            mem.AddSource("System log (BugCheck 1001)");
            mem.AddSource("Kernel-Power 41");
            mem.AddSource("Crash dump");
            mem.HasKernelPower = true;
            r.Incidents.Add(mem);

            r.Incidents.Add(Reset(new[] { at(24, 19, 3) }));
            r.Incidents.Add(Tdr(at(27, 23, 18), "110126-9921-01.dmp",
                0xFFFFD50C_88B13010, 0xFFFFF806_4A1D9FF0));

            // A processor hardware warning; the stability replay below gives this kind no penalty,
            // so it leaves no dip in the curve.
            var whea = new Incident
            {
                Kind = IncidentKind.HardwareWarning, Time = at(33, 14, 2), Times = { at(33, 14, 2) },
                Component = "Processor", Cause = Cause.Hardware,
            };
            whea.AddSource("WHEA-Logger 19");
            r.Incidents.Add(whea);

            // An unexpected shutdown: LastAlive and Time are the last moment the system was seen
            // running, and the restart three minutes later is what goes into Times.
            var shutdown = new Incident
            {
                Kind = IncidentKind.Shutdown, Cause = Cause.Power,
                LastAlive = at(41, 18, 26), Time = at(41, 18, 26), RestartTime = at(41, 18, 29),
                Times = { at(41, 18, 29) }, HasKernelPower = true,
            };
            shutdown.AddSource("Kernel-Power 41");
            shutdown.AddSource("EventLog 6008");
            r.Incidents.Add(shutdown);

            r.Incidents.Add(Tdr(at(55, 20, 44), "100426-10342-01.dmp",
                0xFFFFD50C_8F0C5010, 0xFFFFF806_4A1D9FF0));

            // Descending comparison puts the newest incident first; the stability loop below
            // filters by date, so it does not depend on this order.
            r.Incidents.Sort((a, b) => b.Time.CompareTo(a.Time));

            // ---------------------------------------------- applications
            r.Apps.Add(App("obs64.exe", 3, 0, at(3, 21, 40), "nvwgf2umx.dll"));
            r.Apps.Add(App("chrome.exe", 2, 1, at(15, 9, 12), "chrome.dll"));
            // A null module leaves Modules empty, which suits rows that only have hangs.
            r.Apps.Add(App("Discord.exe", 0, 2, at(8, 17, 55), null));
            r.Apps.Add(App("explorer.exe", 1, 0, at(29, 12, 30), "ntdll.dll"));
            r.Apps.Add(App("Spotify.exe", 1, 0, at(36, 8, 15), "libcef.dll"));
            r.Apps.Add(App("steam.exe", 0, 1, at(47, 22, 40), null));
            // AppCrashTotal is computed from the rows rather than written by hand, so it stays
            // consistent when a row is added or changed.
            r.AppCrashTotal = r.Apps.Sum(a => a.Total);

            // ---------------------------------------------- stability
            double score = 9.2;
            // Replays 61 days, from 60 days ago to today, so the score has a month to settle
            // before the 31 plotted days (d <= 30) begin; the incidents 41 and 55 days ago still
            // shape the starting level.
            for (int d = 60; d >= 0; d--)
            {
                // Each day recovers 0.16 points, capped at 10: from the 9.2 start the cap is
                // reached after five quiet days.
                score = Math.Min(10, score + 0.16);
                var day = today.AddDays(-d);
                foreach (var inc in r.Incidents.Where(x => x.Time.Date == day))
                {
                    // Penalties by kind: 1.9 per blue screen, Tdr incidents included, 1.2 per
                    // shutdown and 0.25 per reset event, so the two-reset incident costs 0.5;
                    // hardware warnings cost nothing.
                    if (inc.Kind == IncidentKind.BlueScreen) score -= 1.9;
                    else if (inc.Kind == IncidentKind.Shutdown) score -= 1.2;
                    else if (inc.Kind == IncidentKind.DriverReset) score -= 0.25 * inc.Count;
                }
                // The floor of 1 keeps the score within 1..10 however many incidents land on one
                // day.
                score = Math.Max(1, score);
                if (d <= 30) r.Stability.Add(new StabilityPoint(day, Math.Round(score, 2)));
            }

            r.SystemLogOk = r.AppLogOk = r.ReliabilityOk = true;
            r.SystemEvents = 23; r.WerReports = 8;
            // The dump figures say five dump files were found and all five read, matching the five
            // incidents that name a dump file.
            r.Dumps = DumpState.Read; r.DumpFilesFound = 5; r.DumpFilesRead = 5; r.CrashDumpSetting = 7;
            return r;
        }

        /// <summary>
        /// Builds a graphics blue screen whose stop code, last two parameters, driver and stack are
        /// the same for every call; only the time, the dump name and the first two parameters vary.
        /// The restart is two minutes after the crash.
        /// </summary>
        private static Incident Tdr(DateTime t, string dump, ulong p1, ulong p2)
        {
            var inc = new Incident
            {
                Kind = IncidentKind.BlueScreen, Time = t, DumpTime = t, RestartTime = t.AddMinutes(2),
                StopCode = 0x116, Params = new[] { p1, p2, 0xFFFFFFFF_C000009AUL, 4UL },
                Cause = Cause.Graphics, Driver = "nvlddmkm.sys", DriverHow = "found on the crash stack",
                StackDrivers = { "nvlddmkm.sys", "dxgkrnl.sys", "watchdog.sys" },
                DumpFile = dump, Times = { t },
            };
            inc.AddSource("System log (BugCheck 1001)");
            inc.AddSource("Kernel-Power 41");
            inc.AddSource("Windows Error Reporting");
            inc.AddSource("Crash dump");
            inc.HasKernelPower = true;
            return inc;
        }

        /// <summary>
        /// Groups reset times into one DriverReset incident; times must be non-empty because Time
        /// is taken from times[0], and Count equals the number of times.
        /// </summary>
        private static Incident Reset(DateTime[] times)
        {
            var inc = new Incident
            {
                Kind = IncidentKind.DriverReset, Time = times[0], Count = times.Length,
                Driver = "nvlddmkm.sys", StopCode = 0x141, Cause = Cause.Graphics,
            };
            // Times keeps every occurrence, not only the first.
            inc.Times.AddRange(times);
            inc.AddSource("Display 4101");
            inc.AddSource("Windows Error Reporting");
            return inc;
        }

        /// <summary>
        /// The module's count is set to the app's crash count, so all of its crashes are attributed
        /// to that one module; a null module adds nothing.
        /// </summary>
        private static AppCrash App(string name, int crashes, int hangs, DateTime last, string module)
        {
            var a = new AppCrash { App = name, Crashes = crashes, Hangs = hangs, Last = last };
            if (module != null) a.Modules[module] = crashes;
            return a;
        }
    }
}
