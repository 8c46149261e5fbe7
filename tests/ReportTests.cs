using System;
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
            r.Apps.Insert(0, new AppCrash { App = user + "-" + machine + ".exe", Crashes = 2, Last = r.Now.AddDays(-1) });
            r.Incidents.First(i => !string.IsNullOrEmpty(i.DumpFile)).DumpFile = @"C:\Users\" + user + @"\Minidump\" + machine + "-01.dmp";
            Verdict v = Analysis.Analyse(r);

            string html = Report.Build(r, v, Analysis.Fixes(r, v));

            // Whole words only: a short computer name such as "vm" is also part of "nvme".
            Assert.DoesNotMatch(@"\b" + Regex.Escape(user) + @"\b", html);
            Assert.DoesNotMatch(@"\b" + Regex.Escape(machine) + @"\b", html);
        }

        [Fact]
        public void SourcesNameTheLogErrorDumpProblemsAndSetting()
        {
            Assert.DoesNotContain(Report.Sources(DemoData.Create()), p => p.Key == "Dump problems");

            ScanResult r = DemoData.Create();
            r.SystemLogOk = false;
            r.SystemLogError = "The RPC server is unavailable";
            r.DumpWriteFailures = 2;
            r.CrashDumpSetting = 0;
            var rows = Report.Sources(r).ToDictionary(p => p.Key, p => p.Value);

            Assert.Contains("The RPC server is unavailable", rows["System event log"]);
            Assert.True(rows.ContainsKey("Dump problems"));
            Assert.StartsWith("None", rows["Dump setting"]);
        }
    }
}
