/*
 * UI tests that create real windows and drive them by pumping the message loop. PumpUntil spins
 * DoEvents until a condition holds or 60 seconds pass, and Cards walks the control tree collecting
 * visible cards. One test opens the demo with export and checks the file, then the cards at a wide
 * and a narrow size. The other checks that a failing background job reports back on the window's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.CrashAnalyzer.Tests {
    /// <summary>Starts the program's window the way a user does; needs a display (xvfb-run).</summary>
    public class WindowTests {
        /// <summary>
        /// Returns at the deadline even if done() is still false, so the asserts that follow report
        /// the failure; the final DoEvents handles messages queued during the last sleep.
        /// </summary>
        private static void PumpUntil(Func<bool> done) {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Application.DoEvents();
        }

        /// <summary>
        /// Recurses into every child, cards included, but keeps only cards whose Visible is true,
        /// so hidden layout variants aren't counted.
        /// </summary>
        private static List<CardBase> Cards(Control c) {
            var all = new List<CardBase>();
            foreach (Control child in c.Controls) {
                if (child is CardBase card && card.Visible) all.Add(card);
                all.AddRange(Cards(child));
            }
            return all;
        }

        [Fact]
        public void DemoRendersEveryCardExportsAndSwitchesLayout() {
            string file = Path.Combine(Path.GetTempPath(), "crash-report-" + Guid.NewGuid().ToString("N") + ".html");
            try {
                using (var w = new MainWindow(new[] { "--demo", "--export", file })) {
                    w.Show();
                    // Waits for both the exported file and more than ten visible cards, since
                    // export and layout finish at separate times.
                    PumpUntil(() => File.Exists(file) && Cards(w).Count > 10);

                    string html = File.ReadAllText(file);
                    Assert.Contains("Most of your crashes point to the graphics driver", html);
                    Assert.Contains("VIDEO_TDR_FAILURE", html);
                    Assert.Contains("MEMORY_MANAGEMENT", html);

                    List<CardBase> wide = Cards(w);
                    Assert.Contains(wide, c => c is ScoreCard);
                    Assert.Contains(wide, c => c is VerdictCard);
                    Assert.Contains(wide, c => c is NoticeCard);
                    Assert.Equal(4, wide.Count(c => c is StatCard));

                    // At 900 wide the compact layout is expected: the score card disappears and
                    // the stat cards go from four to six.
                    w.ClientSize = new Size(900, 800);
                    PumpUntil(() => !Cards(w).Any(c => c is ScoreCard));
                    List<CardBase> compact = Cards(w);
                    Assert.DoesNotContain(compact, c => c is ScoreCard);
                    Assert.Equal(6, compact.Count(c => c is StatCard));
                }
            } finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void FailedReadReachesTheFailurePathOnTheWindowThread() {
            using (var w = new AppWindow(MarkStyle.Crash)) {
                w.Show();
                Exception seen = null;
                int thread = 0;
                // The work throws at once; the failure callback records its thread, which must
                // match this test's thread, the one that created the window and pumps its
                // messages.
                w.RunAsync<ScanResult>(() => throw new InvalidOperationException("log service stopped"), r => { },
                    e => { seen = e; thread = System.Threading.Thread.CurrentThread.ManagedThreadId; });
                PumpUntil(() => seen != null);
                Assert.Equal("log service stopped", seen.Message);
                Assert.Equal(System.Threading.Thread.CurrentThread.ManagedThreadId, thread);
            }
        }
    }
}
