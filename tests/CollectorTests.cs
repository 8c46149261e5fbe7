/*
 * Runs Collector.Scan end to end against files written into a temporary folder, which
 * WINDOWS_STANDIN_DIR points the Event Log and WMI stubs at. One test writes a System log, an
 * Application log and wmi.xml describing a single crash, then checks the merged incidents, the
 * application crash and the stability index. The other points at a folder that does not exist and
 * checks that Scan still returns with the failures recorded. Both set the variable process-wide
 * and clear it in finally.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace LanmeLio.CrashAnalyzer.Tests {
    /// <summary>Reads a PC through the Event Log and WMI stand-ins, fed from a folder the test writes.</summary>
    public class CollectorTests {
        /// <summary>
        /// Builds one event in the shape the stub reads. The local time becomes UTC with a trailing
        /// Z, which the stub parses as SystemTime and uses for timediff and ordering.
        /// </summary>
        private static string Ev(string provider, int id, int level, DateTime local, string data) {
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='" + provider
                + "'/><EventID>" + id + "</EventID><Level>" + level + "</Level><TimeCreated SystemTime='"
                + local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture)
                + "'/></System><EventData>" + data + "</EventData></Event>\n";
        }

        [Fact]
        public void ScanMergesOneCrashAndKeepsResetsAndApps() {
            string dir = Path.Combine(Path.GetTempPath(), "pc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Taken from the real clock because the stub measures timediff from DateTime.UtcNow
            // when the reader is built, so these events must fall inside the window Scan reads.
            DateTime crash = DateTime.Now.AddDays(-2);
            File.WriteAllText(Path.Combine(dir, "System.xml"),
                Ev("Microsoft-Windows-WER-SystemErrorReporting", 1001, 2, crash.AddMinutes(2),
                    "<Data>0x00000116 (0xffffd50c8d2e4010, 0xfffff8064a1d9ff0, 0xffffffffc000009a, 0x0000000000000004)</Data>"
                    + @"<Data>C:\Windows\Minidump\121326-9843-01.dmp</Data>")
                + Ev("Microsoft-Windows-Kernel-Power", 41, 1, crash.AddMinutes(1),
                    "<Data Name='BugcheckCode'>278</Data><Data Name='BugcheckParameter1'>0xffffd50c8d2e4010</Data>"
                    + "<Data Name='BugcheckParameter2'>0xfffff8064a1d9ff0</Data><Data Name='BugcheckParameter3'>0xffffffffc000009a</Data>"
                    + "<Data Name='BugcheckParameter4'>0x4</Data>")
                + Ev("EventLog", 6008, 2, crash.AddMinutes(1).AddSeconds(8), "<Data>22:41:00</Data>")
                + Ev("Display", 4101, 3, crash.AddDays(1), "<Data>nvlddmkm</Data>")
                // Older than the 90 days read: left out.
                + Ev("Display", 4101, 3, crash.AddDays(-100), "<Data>nvlddmkm</Data>"));
            File.WriteAllText(Path.Combine(dir, "Application.xml"),
                Ev("Application Error", 1000, 2, crash.AddHours(-3),
                    "<Data>game.exe</Data><Data>1.0.0.0</Data><Data>5f2a1b3c</Data><Data>nvwgf2umx.dll</Data>"));
            // TimeGenerated is a CIM datetime with offset +000, so the converter reads it as UTC
            // one day ago; type real64 makes 4.25 come back as a double.
            File.WriteAllText(Path.Combine(dir, "wmi.xml"),
                "<wmi><instance namespace='root\\cimv2' class='Win32_ReliabilityStabilityMetrics'><TimeGenerated type='datetime'>"
                + DateTime.UtcNow.AddDays(-1).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + ".000000+000</TimeGenerated><SystemStabilityIndex type='real64'>4.25</SystemStabilityIndex></instance></wmi>");
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", dir);
            try {
                ScanResult r = Collector.Scan();

                Assert.True(r.SystemLogOk && r.AppLogOk && r.ReliabilityOk);
                Incident blue = Assert.Single(r.Incidents, i => i.Kind == IncidentKind.BlueScreen);
                Assert.Equal(0x116u, blue.StopCode);
                Assert.Equal(0xffffd50c8d2e4010UL, blue.Params[0]);
                Assert.Contains("EventLog 6008", blue.Sources);
                Assert.Equal(Cause.Graphics, Assert.Single(r.Incidents, i => i.Kind == IncidentKind.DriverReset).Cause);
                // The three System crash events merge into one blue screen and the recent 4101
                // reset stays, giving two incidents; the 100-day-old reset is not counted.
                Assert.Equal(2, r.Incidents.Count);
                AppCrash app = Assert.Single(r.Apps);
                Assert.Equal("game.exe", app.App);
                Assert.Equal("nvwgf2umx.dll", app.TopModule);
                Assert.Equal(4.25, r.StabilityNow);
            } finally {
                Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", null);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ScanWithoutLogsStillReturns() {
            // A folder named with a fresh GUID that is never created, so every stub read fails
            // because its file does not exist.
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "no-such-pc-" + Guid.NewGuid().ToString("N")));
            try {
                ScanResult r = Collector.Scan();
                Assert.False(r.SystemLogOk);
                Assert.StartsWith("log not found", r.SystemLogError);
                Assert.Empty(r.Incidents);
                Verdict v = Analysis.Analyse(r);
                Assert.Equal("Windows logs could not be read", v.Headline);
            } finally {
                Environment.SetEnvironmentVariable("WINDOWS_STANDIN_DIR", null);
            }
        }
    }
}
