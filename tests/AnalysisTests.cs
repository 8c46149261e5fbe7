/*
 * Checks the verdict and fix list that Analysis builds from a ScanResult, and checks that
 * Incidents.Build folds related raw events into one incident. The scan results are built in memory
 * by Result, which marks both logs as read and sets a nonzero dump setting, and by Blue, which
 * places a blue screen a given number of days before the fixed Now. DemoData supplies a full
 * sample scan. The tests pin exact wording, tone and counts, so any change to those strings or
 * thresholds shows up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.CrashAnalyzer.Tests {
    public class AnalysisTests {
        /// <summary>
        /// A fixed instant rather than DateTime.Now, so every daysAgo offset sits at the same
        /// distance from the clock the analysis receives as ScanResult.Now on every run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 15, 15, 0, 0);

        private static ScanResult Result(params Incident[] incidents) {
            // Both logs count as read and the dump setting is not 0, so the verdict depends only
            // on the incidents passed in; SingleCrashAndNoCrashWording relies on this to see no
            // crash-dump fix.
            var r = new ScanResult { Now = Now, Days = 90, SystemLogOk = true, AppLogOk = true, CrashDumpSetting = 7 };
            r.Incidents.AddRange(incidents);
            return r;
        }

        private static Incident Blue(uint code, Cause cause, int daysAgo) {
            return new Incident { Kind = IncidentKind.BlueScreen, StopCode = code, Cause = cause, Time = Now.AddDays(-daysAgo) };
        }

        [Fact]
        public void DemoPointsAtTheGraphicsDriver() {
            ScanResult r = DemoData.Create();
            Verdict v = Analysis.Analyse(r);
            Assert.Equal(6, v.Crashes);
            Assert.Equal(5, v.BlueScreens);
            Assert.Equal("Most likely cause", v.Label);
            Assert.Equal(Cause.Graphics, v.Top.Cause);
            Assert.Equal(Tone.Bad, v.Tone);
            Assert.Equal("Most of your crashes point to the graphics driver", v.Headline);
            Assert.Equal(0x116u, v.TopStopCode);

            // The first fix is a header carrying the top cause; after it come actions such as
            // opening devmgmt.msc and a RAM link whose query carries the demo's memory type and
            // form factor.
            List<Fix> fixes = Analysis.Fixes(r, v);
            Assert.True(fixes[0].IsHeader);
            Assert.Equal(Cause.Graphics, fixes[0].Cause);
            Assert.Contains(fixes, f => f.Kind == FixKind.Command && f.Target == "devmgmt.msc");
            Assert.Contains(fixes, f => f.Kind == FixKind.Url && f.Target.StartsWith("https://lanmelio.com/go/ram?type=DDR4&form=dimm"));
        }

        [Fact]
        public void TwoCrashesOfDifferentCausesAreMixed() {
            // A memory crash two days ago and a driver crash five days ago give two causes with
            // one crash each, so no cause leads and the verdict is Mixed with a warning tone.
            Verdict v = Analysis.Analyse(Result(Blue(0x1A, Cause.Memory, 2), Blue(0x7E, Cause.Driver, 5)));
            Assert.True(v.Mixed);
            Assert.Equal("Possible causes", v.Label);
            Assert.Equal("Your 2 crashes have different causes", v.Headline);
            Assert.Equal(Tone.Warn, v.Tone);
        }

        [Fact]
        public void SingleCrashAndNoCrashWording() {
            Verdict one = Analysis.Analyse(Result(Blue(0xD1, Cause.Driver, 1)));
            Assert.Equal("Your only crash points to a faulty driver", one.Headline);

            ScanResult calm = Result();
            Verdict v = Analysis.Analyse(calm);
            Assert.Equal(Tone.Good, v.Tone);
            Assert.Equal("No crashes in the last 90 days", v.Headline);
            List<Fix> fixes = Analysis.Fixes(calm, v);
            Assert.Equal("Nothing to fix right now", fixes[0].Title);
            // The dump setting was read and is not 0, so no "Turn on crash dumps" fix.
            Assert.DoesNotContain(fixes, f => f.Title == "Turn on crash dumps");

            // A value that was never read is not "no dump".
            Assert.DoesNotContain(Analysis.Fixes(new ScanResult(), v), f => f.Title == "Turn on crash dumps");
            // Only a setting actually read as 0 brings the crash-dump fix in.
            calm.CrashDumpSetting = 0;
            Assert.Contains(Analysis.Fixes(calm, v), f => f.Title == "Turn on crash dumps");
        }

        [Fact]
        public void BundledResetsCountEveryOccurrence() {
            var resets = new Incident { Kind = IncidentKind.DriverReset, Cause = Cause.Graphics, Time = Now.AddDays(-1), Count = 3 };
            // Count is 3 and Times holds all three occurrences. The one 40 days back lies outside
            // the last 30 days, so Resets is 3 but Resets30 is 2, and with no crash the verdict
            // speaks of warning signs.
            resets.Times.AddRange(new[] { Now.AddDays(-1), Now.AddDays(-1).AddMinutes(5), Now.AddDays(-40) });
            Verdict v = Analysis.Analyse(Result(resets));
            Assert.Equal(3, v.Resets);
            Assert.Equal(2, v.Resets30);
            Assert.Equal("Warning signs", v.Label);
            Assert.Equal("No crashes, but a few warning signs", v.Headline);
        }

        [Fact]
        public void BugCheckKernelPowerAnd6008MergeIntoOneBlueScreen() {
            DateTime crash = Now.AddDays(-2);
            // Relative to the crash, the BugCheck report comes two minutes after, Kernel-Power 41
            // one minute after, and the 6008 event one minute ten seconds after; the test expects
            // all three to become one blue screen.
            var bug = new RawEvent { Provider = "Microsoft-Windows-WER-SystemErrorReporting", Id = 1001, Time = crash.AddMinutes(2) };
            bug.Data.Add("0x00000116 (0xffffd50c8d2e4010, 0xfffff8064a1d9ff0, 0xffffffffc000009a, 0x0000000000000004)");
            bug.Data.Add(@"C:\Windows\Minidump\121326-9843-01.dmp");
            var kp = new RawEvent { Provider = "Microsoft-Windows-Kernel-Power", Id = 41, Time = crash.AddMinutes(1) };
            // 278 is 0x116 in decimal, and the four parameters repeat those of the 1001 report, so
            // both events carry the same stop.
            kp.Named["BugcheckCode"] = "278";
            kp.Named["BugcheckParameter1"] = "0xffffd50c8d2e4010";
            kp.Named["BugcheckParameter2"] = "0xfffff8064a1d9ff0";
            kp.Named["BugcheckParameter3"] = "0xffffffffc000009a";
            kp.Named["BugcheckParameter4"] = "0x4";
            var unexpected = new RawEvent { Provider = "EventLog", Id = 6008, Time = crash.AddMinutes(1).AddSeconds(10) };
            var raw = new RawSet { BugChecks = { bug }, KernelPower = { kp }, Unexpected = { unexpected } };

            ScanResult r = Result();
            Incidents.Build(r, raw);

            Incident i = Assert.Single(r.Incidents);
            Assert.Equal(IncidentKind.BlueScreen, i.Kind);
            Assert.Equal(0x116u, i.StopCode);
            Assert.Equal(Cause.Graphics, i.Cause);
            Assert.Equal("121326-9843-01.dmp", i.DumpFile);
            // The expected Sources are not in time order, since the 6008 event precedes the 1001
            // report, so they follow the kind of source; DumpFile keeps only the file name from
            // the dump path.
            Assert.Equal(new[] { "Kernel-Power 41", "System log (BugCheck 1001)", "EventLog 6008" }, i.Sources);
            Assert.True(i.HasKernelPower && i.IsCrash);
        }
    }
}
