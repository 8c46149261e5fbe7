/*
 * Tests of the HTML report and its sources table. One seeds demo data with the real user and
 * computer names and checks that neither survives in the built report. Another runs the built
 * program under mono with USER set to "User" and polls for the exported file. The last checks
 * which rows Report.Sources yields when the log, dump and RAM data change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LanmeLio.CrashAnalyzer.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportMasksUserAndComputerNames()
        {
            string user = Environment.UserName, machine = Environment.MachineName;
            ScanResult r = DemoData.Create();
            // The app name and dump path carry both names where the report shows them, so masking
            // has to reach app names and file paths too.
            r.Apps.Insert(0, new AppCrash { App = user + "-" + machine + ".exe", Crashes = 2, Last = r.Now.AddDays(-1) });
            r.Incidents.First(i => !string.IsNullOrEmpty(i.DumpFile)).DumpFile = @"C:\Users\" + user + @"\Minidump\" + machine + "-01.dmp";
            Verdict v = Analysis.Analyse(r);

            string html = Report.Build(r, v, Analysis.Fixes(r, v));

            // Whole words only: a short computer name such as "vm" is also part of "nvme".
            Assert.DoesNotMatch(@"\b" + Regex.Escape(user) + @"\b", html);
            Assert.DoesNotMatch(@"\b" + Regex.Escape(machine) + @"\b", html);
        }

        [Fact]
        public void ExportOfAUserNamedUserKeepsTheFooter() {
            // Mono takes the user's name from USER when it starts, so the program runs here as "User".
            string file = Path.Combine(Path.GetTempPath(), "crash-report-" + Guid.NewGuid().ToString("N") + ".html"), html = "";
            // A separate process is used so the USER override is in place from startup, which the
            // test's own process can't change.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Report).Assembly.Location + "\" --demo --export \"" + file + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["USER"] = "User";
            using (Process p = Process.Start(start)) {
                // Polls every 100 ms for up to about 60 seconds until the closing tag is present,
                // since the file may be read while still partly written.
                for (int i = 0; i < 600 && !html.Contains("</html>"); i++) {
                    System.Threading.Thread.Sleep(100);
                    if (File.Exists(file)) html = File.ReadAllText(file);
                }
                // Kill runs even after success, because the program is never asked to exit.
                p.Kill();
            }
            File.Delete(file);
            // A user literally named "User" must not make masking rewrite that word in the
            // footer's own text.
            Assert.Contains(" User and computer names are masked.</footer>", html);
        }

        [Fact]
        public void SourcesNameTheLogErrorDumpProblemsAndSetting()
        {
            // Unchanged demo data has no dump-problems row; it appears only once write failures
            // are set below.
            Assert.DoesNotContain(Report.Sources(DemoData.Create()), p => p.Key == "Dump problems");

            ScanResult r = DemoData.Create();
            r.SystemLogOk = false;
            r.SystemLogError = "The RPC server is unavailable";
            r.DumpWriteFailures = 2;
            // A setting of zero is expected to read as "None" in the dump setting row.
            r.CrashDumpSetting = 0;
            r.Hw.RamModuleGb = 16;
            r.Hw.RamTotalBytes = 24L << 30; // one 8 GB and one 16 GB module
            var rows = Report.Sources(r).ToDictionary(p => p.Key, p => p.Value);

            Assert.Contains("The RPC server is unavailable", rows["System event log"]);
            Assert.True(rows.ContainsKey("Dump problems"));
            Assert.StartsWith("None", rows["Dump setting"]);
            // The RAM row shows the 24 GB total, not the 16 GB module size.
            Assert.Equal("24 GB DDR4-3200", rows["RAM"]);
        }
    }
}
