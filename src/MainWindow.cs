/*
 * Builds and drives the main Crash Analyzer window. Start runs a scan in the background, either
 * sample data or Collector.Scan, and hands the ScanResult to Render. Render derives a verdict and
 * a fix list, fills every card from that result and lays the cards out. The result, verdict and
 * fixes are kept in fields. Later actions reuse them without scanning again: expanding a timeline
 * entry, showing all entries, copying a fix, exporting HTML and switching between compact and wide
 * layouts. Header buttons, F5 and the fix actions lead back into Start, Export, RestartAsAdmin or
 * RunCommand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer {
    internal sealed class MainWindow : AppWindow {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Maximum number of timeline entries shown before the user clicks "Show all".
        /// </summary>
        private const int TimelineLimit = 25;
        /// <summary>
        /// Win32 error code for a cancelled operation, which the shell reports when the user
        /// declines the UAC prompt; such failures are ignored without a message box.
        /// </summary>
        private const int ErrorCancelled = 1223;

        private readonly string[] args;

        private readonly FlatButton demoButton;
        private readonly FlatButton exportButton;

        private readonly NoticeCard notice;
        private readonly ScoreCard stability;
        private readonly VerdictCard verdictCard;
        private readonly StatCard statBsod, statShutdown, statResets, statWarnings, statStability, statApps;

        private readonly ItemsCard fixesCard;
        private readonly ItemsCard timelineCard;
        private readonly ChartCard stabilityChart, weeklyChart;
        private readonly ItemsCard codesCard;
        private readonly ItemsCard appsCard;
        private readonly KeyValueCard sourcesCard;
        private readonly ToolsCard tools;

        /// <summary>
        /// Incidents whose timeline entry is expanded, matched by object identity; the set is
        /// cleared whenever a different ScanResult arrives.
        /// </summary>
        private readonly HashSet<Incident> expanded = new HashSet<Incident>();
        /// <summary>
        /// Cards placed before the main layout; it holds only the notice card when SetNotice chose
        /// one, and is empty otherwise.
        /// </summary>
        private CardBase[] extraCards = new CardBase[0];

        private bool demo;
        private bool showAll;
        private bool resultsShown;
        private bool compactLayout;
        /// <summary>
        /// The ScanResult currently shown. Render compares it with the next result to decide
        /// whether view state must be reset, and Export refuses to run while it is null.
        /// </summary>
        private ScanResult last;
        private Verdict verdict;
        private List<Fix> fixes = new List<Fix>();

        public MainWindow(string[] args)
            : base(MarkStyle.Crash) {
            // A null args array becomes empty so that flag lookups, AutoExport and RestartAsAdmin
            // can loop over it without checks.
            this.args = args ?? new string[0];
            demo = KitProgram.HasFlag(this.args, "--demo");

            InitialSize = new Size(1240, 860);

            PrivacyText = "Crash Analyzer reads the Windows event logs, Reliability Monitor data and (when run as administrator) "
                + "crash dump files on this PC. Everything stays on your PC: nothing is uploaded, and user and computer names are masked "
                + "in what the app shows and exports. Shopping and guide links open lanmelio.com in your browser with only part details "
                + "such as RAM type or SSD size and your PC model.";

            AddHeaderButton("Refresh", Glyphs.Refresh, ButtonKind.Secondary, "Read the logs again (F5)", Start);
            demoButton = AddHeaderButton(demo ? "My PC" : "Demo", demo ? Glyphs.Computer : Glyphs.Play, ButtonKind.Secondary, "Switch between sample data and this PC", ToggleDemo);
            exportButton = AddHeaderButton("Export", Glyphs.Save, ButtonKind.Secondary, "Save an HTML report (user names are masked)", Export);
            // The admin button is added only when the process is not already elevated, so an
            // elevated window offers no restart.
            if (!Collector.IsElevated()) {
                AddHeaderButton("Run as admin", Glyphs.Shield, ButtonKind.Secondary, "Restart as administrator to read crash dump files", RestartAsAdmin);
            }
            AddStandardButtons("/apps/crash-analyzer");

            notice = new NoticeCard(T);
            stability = new ScoreCard(T, "Stability");
            verdictCard = new VerdictCard(T);
            statBsod = new StatCard(T, "Blue screens");
            statShutdown = new StatCard(T, "Unexpected shutdowns");
            statResets = new StatCard(T, "Display driver resets");
            statWarnings = new StatCard(T, "Hardware & disk warnings");
            statStability = new StatCard(T, "Stability index");
            statApps = new StatCard(T, "App crashes & hangs");

            fixesCard = new ItemsCard(T, "Causes & fixes");
            fixesCard.TitleNote = "Start at the top";
            timelineCard = new ItemsCard(T, "Timeline");
            timelineCard.EmptyText = "No crashes, unexpected shutdowns or warnings in the last 90 days.";
            stabilityChart = new ChartCard(T, "Stability index");
            stabilityChart.TitleNote = "Reliability Monitor, 1–10";
            stabilityChart.Span = 6;
            weeklyChart = new ChartCard(T, "Crashes per week");
            weeklyChart.TitleNote = "last 13 weeks";
            weeklyChart.Kind = ChartKind.Bars;
            weeklyChart.Span = 6;

            codesCard = new ItemsCard(T, "Stop codes and events explained");
            codesCard.Span = 12;
            codesCard.EmptyText = "No stop codes in this period.";

            appsCard = new ItemsCard(T, "Apps that crash most");
            appsCard.Span = 6;
            appsCard.TitleNote = "Application log";
            appsCard.EmptyText = "No app crashes or hangs were logged in the last 90 days.";

            sourcesCard = new KeyValueCard(T, "Sources and this PC");
            sourcesCard.Span = 6;

            tools = new ToolsCard(T, this);

            // Export stays disabled until Render has produced a result to write; Start disables it
            // again for each new scan.
            exportButton.Enabled = false;
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The first scan starts only once the window is visible, so the busy screen is shown
            // while the logs are read.
            Start();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // F5 is handled here so that it refreshes whichever control has focus, and returning
            // true stops further key handling.
            if (keyData == Keys.F5) { Start(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ToggleDemo() {
            demo = !demo;
            demoButton.Glyph = demo ? Glyphs.Computer : Glyphs.Play;
            Header.Relabel(demoButton, demo ? "My PC" : "Demo");
            // Flipping demo and then calling Start means the new mode takes effect right away with
            // a fresh load.
            Start();
        }

        private void ShowDemo() { if (!demo) ToggleDemo(); }

        private void Start() {
            // Copies the mode into a local so that the background work uses the mode chosen at
            // this moment, even if demo is toggled while it runs.
            bool useDemo = demo;
            resultsShown = false;
            exportButton.Enabled = false;
            SetSubtitle(useDemo ? "Demo data" : "Reading the crash logs…");
            ShowBusy(useDemo ? "Loading the demo" : "Reading Windows crash logs",
                "Checking blue screens, unexpected shutdowns and hardware errors from the last 90 days. This takes a few seconds.");
            // On success Render runs with the result. On failure the error is logged and a message
            // card offers a retry or the demo; ContentReady still runs so the busy state ends.
            RunAsync(() => useDemo ? DemoData.Create() : Collector.Scan(), Render, ex => {
                KitProgram.LogError(ex);
                SetSubtitle("Something went wrong");
                MessageCard msg = ShowMessage(Tone.Bad, "Could not read the crash logs", ex.Message);
                msg.AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, Start);
                msg.AddAction("Show demo", ButtonKind.Secondary, Glyphs.Play, ShowDemo);
                ContentReady();
            });
        }

        private void Render(ScanResult r) {
            // Render can receive the same ScanResult object again, and then the expanded entries
            // and the "Show all" choice are kept; a new object resets them.
            bool fresh = !ReferenceEquals(r, last);
            last = r;
            verdict = Analysis.Analyse(r);
            fixes = Analysis.Fixes(r, verdict);

            if (fresh) {
                expanded.Clear();
                showAll = false;
                // For demo data the first blue screen is opened ahead of time, so its details are
                // visible without a click.
                if (r.Demo) {
                    Incident firstBlueScreen = r.Incidents.FirstOrDefault(i => i.Kind == IncidentKind.BlueScreen);
                    if (firstBlueScreen != null) expanded.Add(firstBlueScreen);
                }
            }

            Verdict v = verdict;
            string machine = r.Machine != null ? r.Machine.DisplayName : "This PC";
            // Example: a machine named DESK with 3 crashes in 90 days as administrator gives "DESK
            // · 3 crashes in 90 days · administrator"; with zero crashes it reads "no crashes in
            // 90 days".
            SetSubtitle((r.Demo ? "Demo data · " : "") + machine + " · "
                + (v.Crashes == 0 ? "no crashes" : Txt.Count(v.Crashes, "crash", "crashes")) + " in " + r.Days + " days"
                + (r.Elevated && !r.Demo ? " · administrator" : ""));

            // Must run before extraCards is built below, because its return value decides whether
            // the notice card is placed at the top.
            bool hasNotice = SetNotice(r, v);

            RenderStability(r, v);
            verdictCard.Set(v.Tone, v.Glyph, v.Label, v.Headline, v.Body, v.Footnote, v.Chips);
            RenderStats(r, v);
            RenderFixes();
            RenderTimeline();
            RenderCharts(r);
            RenderCodes(r);
            RenderApps(r);
            RenderSources(r);

            extraCards = hasNotice ? new CardBase[] { notice } : new CardBase[0];
            resultsShown = true;
            // The layout mode is stored so that OnResize only rebuilds the cards when the width
            // crosses the compact threshold.
            compactLayout = IsCompact();
            ShowCards(CardList(compactLayout));
            exportButton.Enabled = true;

            // Runs on every render, so with --export each refresh rewrites the report file.
            AutoExport();
            ContentReady();
        }

        /// <summary>
        /// The card order for both layouts. Compact mode swaps the large stability score for the
        /// small stability stat card and adds the app-crash stat. The wide layout leaves both of
        /// those out; the lower cards are the same for both.
        /// </summary>
        private CardBase[] CardList(bool compact) {
            List<CardBase> cards = new List<CardBase>(extraCards);
            if (compact) {
                cards.Add(verdictCard);
                cards.Add(statStability);
                cards.Add(statBsod);
                cards.Add(statShutdown);
                cards.Add(statResets);
                cards.Add(statWarnings);
                cards.Add(statApps);
            } else {
                cards.Add(stability);
                cards.Add(verdictCard);
                cards.Add(statBsod);
                cards.Add(statShutdown);
                cards.Add(statResets);
                cards.Add(statWarnings);
            }
            cards.Add(fixesCard);
            cards.Add(timelineCard);
            cards.Add(stabilityChart);
            cards.Add(weeklyChart);
            cards.Add(codesCard);
            cards.Add(appsCard);
            cards.Add(sourcesCard);
            cards.Add(tools);
            return cards.ToArray();
        }

        private bool IsCompact() {
            // The usable width is the client width minus the scroll bar and a 44-unit margin, and
            // it is compared with a 1000-unit threshold, both passed through T.S.
            int width = ClientSize.Width - Native.ScrollBarWidth(T.Dpi) - T.S(44d);
            return width < T.S(1000d);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // Before the first results, or while minimized, a resize has nothing to re-lay out and
            // is ignored.
            if (!resultsShown || WindowState == FormWindowState.Minimized) return;
            bool compact = IsCompact();
            // Cards are rebuilt only when the mode flips, not on every pixel of resize.
            if (compact == compactLayout) return;
            compactLayout = compact;
            ShowCards(false, CardList(compact));
        }

        /// <summary>
        /// Picks at most one notice by checking the conditions in order, so the first match wins.
        /// Demo data comes first, then unreadable logs, then blue screens whose dumps need admin,
        /// then a virtual machine without crashes, then a clean PC. Returns whether a notice was
        /// set.
        /// </summary>
        private bool SetNotice(ScanResult r, Verdict v) {
            if (r.Demo) {
                notice.Set(Tone.Info, "Demo data — a sample gaming PC with 6 crashes in the last 60 days. Click \"My PC\" to analyse this computer.", "Analyse my PC", ToggleDemo);
                return true;
            }
            // Only when both the system and application logs failed; a single readable log gives
            // no notice here.
            if (!r.SystemLogOk && !r.AppLogOk) {
                notice.Set(Tone.Bad, "Windows event logs could not be read on this PC, so crashes can't be listed. Open the demo to see what the app shows.", "Show demo", ShowDemo);
                return true;
            }
            if (v.BlueScreens > 0 && r.Dumps == DumpState.NeedsAdmin && !r.Elevated) {
                notice.Set(Tone.Info, "Restart as administrator to read crash dump files — they can name the driver involved in each blue screen.", "Restart as admin", RestartAsAdmin);
                return true;
            }
            if (r.Machine != null && r.Machine.IsVirtualMachine && v.Crashes == 0) {
                notice.Set(Tone.Info, "This looks like a virtual machine. Its crash history is usually short — open the demo to see a PC with real problems.", "Show demo", ShowDemo);
                return true;
            }
            // A notice needs both zero crashes and an empty v.Stats; a PC with no crashes but some
            // entry in v.Stats gets no notice.
            if (v.Crashes == 0 && v.Stats.Count == 0) {
                notice.Set(Tone.Good, "Good news: no crashes or unexpected restarts in the last 90 days. Want to see what the app shows when there are problems?", "Show demo", ShowDemo);
                return true;
            }
            return false;
        }

        private void RenderStability(ScanResult r, Verdict v) {
            // Prefers the Reliability Monitor value; when it is missing a score is estimated from
            // the last 30 days.
            double? now = r.StabilityNow;
            string sub;
            if (now.HasValue) {
                sub = "Windows Reliability Monitor index today (1 = unstable, 10 = no problems).";
            } else {
                // Each blue screen costs 1.5 points, each shutdown 1 and each driver reset 0.2.
                // Example: 2 blue screens, 1 shutdown and 5 resets give 10 − (3 + 1 + 1) = 5,
                // which shows as "Some problems" in the warning tone.
                double est = 10 - (1.5 * v.BlueScreens30 + 1.0 * v.Shutdowns30 + 0.2 * v.Resets30);
                // Clamped to 1–10; for example 8 blue screens would give −2 and show as 1.
                now = Math.Max(1, Math.Min(10, est));
                sub = "Estimated from the last 30 days — Reliability Monitor has no data on this PC.";
            }

            double s = now.Value;
            // Thresholds: 9 and above is very stable, 7 stable (good tone), 5 some problems
            // (warning tone), and anything below 5 is unstable (bad tone).
            Tone tone = s >= 7 ? Tone.Good : s >= 5 ? Tone.Warn : Tone.Bad;
            string label = s >= 9 ? "Very stable" : s >= 7 ? "Stable" : s >= 5 ? "Some problems" : "Unstable";

            // The score card receives the index scaled to 0–100, so 7.3 becomes 73.
            stability.Set(s * 10, s.ToString("0.0", C), label, tone, sub);
            statStability.Set(s.ToString("0.0", C), "/ 10", label + (r.StabilityNow.HasValue ? " · Windows Reliability Monitor." : " · estimated (no Reliability Monitor data)."), tone);
            statStability.Fraction = s / 10.0;
        }

        private void RenderStats(ScanResult r, Verdict v) {
            // Finds the most frequent stop code among blue screens. On a tie, the code whose first
            // blue screen comes earliest in r.Incidents wins, because GroupBy keeps first-seen
            // order and OrderByDescending is stable. With no blue screens it stays 0.
            uint topCode = v.BlueScreens > 0
                ? r.Incidents.Where(x => x.Kind == IncidentKind.BlueScreen).GroupBy(x => x.StopCode)
                    .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault()
                : 0u;

            statBsod.Set(v.BlueScreens.ToString(C), "in " + r.Days + " days",
                v.BlueScreens == 0 ? "No stop codes recorded." : v.BlueScreens30 + " in the last 30 days · mostly " + StopCodes.Name(topCode),
                v.BlueScreens > 0 ? Tone.Bad : Tone.Good);

            // Unexpected shutdowns and hardware errors are counted together as sudden stops in one
            // stat.
            int unexpected = v.Shutdowns + v.HardwareErrors;
            statShutdown.Set(unexpected.ToString(C), "in " + r.Days + " days",
                unexpected == 0 ? "No sudden power-offs." : "Power loss, freezes or resets without a blue screen.",
                unexpected > 0 ? Tone.Warn : Tone.Good);

            statResets.Set(v.Resets.ToString(C), "in " + r.Days + " days",
                v.Resets == 0 ? "The graphics driver did not stop responding." : "The driver stopped responding and recovered, no restart needed.",
                v.Resets > 0 ? Tone.Warn : Tone.Good);

            int warnings = v.HwWarnings + v.DiskWarnings;
            statWarnings.Set(warnings.ToString(C), "in " + r.Days + " days",
                warnings == 0 ? "No corrected hardware errors or disk warnings."
                    : Txt.Count(v.HwWarnings, "hardware error", "hardware errors") + " (corrected) · " + Txt.Count(v.DiskWarnings, "disk warning", "disk warnings") + ".",
                warnings > 0 ? Tone.Warn : Tone.Good);

            // The first entry of r.Apps is the one named as "Most often"; an empty list gives null
            // and the no-crash text.
            AppCrash worst = r.Apps.FirstOrDefault();
            statApps.Set(r.AppCrashTotal.ToString(C), "in " + r.Days + " days",
                worst == null ? "No app crashes or hangs logged." : "Most often " + worst.App + " (" + worst.Total + "×). These close an app, not Windows.",
                Tone.Neutral);
        }

        private void RenderFixes() {
            List<Item> items = new List<Item>();
            foreach (Fix f in fixes) {
                Item it = new Item(f.Tone, f.Title, f.Detail);
                // Header rows carry no glyph; every other fix shows its own glyph.
                if (!f.IsHeader) it.Glyph = f.Glyph;
                it.Value = f.Value;
                foreach (KeyValuePair<string, Tone> c in f.Chips) it.Chip(c.Key, c.Value);

                // A fix gets a button only if it has an action kind and button text; otherwise it
                // is shown as information only.
                if (f.Kind != FixKind.None && !string.IsNullOrEmpty(f.ActionText)) {
                    // Each button is bound to its own Fix through this local, so every button acts
                    // on the fix it was built for.
                    Fix captured = f;
                    it.WithAction(f.ActionText, f.ActionGlyph, () => DoFix(captured));
                    if (f.Primary) it.ActionKind = ButtonKind.Primary;
                }
                items.Add(it);
            }
            fixesCard.SetItems(items);
        }

        private void DoFix(Fix f) {
            switch (f.Kind) {
                // Url fixes open a page, Command fixes start a program with arguments, and Admin
                // fixes restart the app elevated; Copy fixes put the target text on the clipboard.
                case FixKind.Url: Links.Open(this, f.Target); break;
                case FixKind.Command: RunCommand(f.Target, f.Args); break;
                case FixKind.Admin: RestartAsAdmin(); break;
                case FixKind.Copy:
                    try {
                        Clipboard.SetText(f.Target);
                        // A click while "Copied" shows copies again; the first click's timer
                        // restores the label.
                        if (f.ActionText == "Copied") break;
                        string old = f.ActionText;
                        // The label is changed on the Fix itself and the card is rebuilt from the
                        // fix list, which is how the button shows "Copied".
                        f.ActionText = "Copied"; f.ActionGlyph = Glyphs.CheckMark;
                        RenderFixes(); Relayout();
                        // A WinForms timer ticks on the UI thread, so after 2 seconds it can
                        // restore the label and rebuild the card directly. The timer stops and
                        // disposes itself on its first tick.
                        Timer t = new Timer(); t.Interval = 2000;
                        // The IsDisposed check skips the redraw when the window was closed during
                        // the 2 seconds.
                        t.Tick += (s, e) => { t.Stop(); t.Dispose(); f.ActionText = old; f.ActionGlyph = Glyphs.Copy; if (!IsDisposed) { RenderFixes(); Relayout(); } };
                        t.Start();
                    } catch (ExternalException) { } catch (System.Threading.ThreadStateException) { }
                    break;
            }
        }

        private void RenderTimeline() {
            ScanResult r = last;
            List<Item> items = new List<Item>();

            List<Incident> all = r.Incidents;
            // Example: with 40 incidents and showAll off, 25 are listed and a final row reads "15
            // older entries not shown".
            int n = showAll ? all.Count : Math.Min(all.Count, TimelineLimit);
            for (int i = 0; i < n; i++) {
                Incident inc = all[i];
                bool open = expanded.Contains(inc);
                string text = Explain.Summary(inc);
                // An expanded entry appends its detail lines under the summary, separated by a
                // blank line.
                if (open) text = text + "\n\n" + string.Join("\n", Explain.Details(inc, r.Now).ToArray());
                Item it = new Item(Explain.ToneOf(inc), Explain.Title(inc), text);
                it.Value = Txt.When(inc.Time, r.Now);
                foreach (KeyValuePair<string, Tone> c in Explain.Chips(inc)) it.Chip(c.Key, c.Value);
                Incident captured = inc;
                it.WithAction(open ? "Hide details" : "Show details", null, () => ToggleDetails(captured));
                it.ActionKind = ButtonKind.Link;
                items.Add(it);
            }
            if (all.Count > n) {
                Item more = new Item(Tone.Neutral, Txt.Count(all.Count - n, "older entry", "older entries") + " not shown", "Older warnings and crashes from the last " + r.Days + " days.");
                // "Show all" sets a flag that lasts until a different ScanResult arrives, then
                // rebuilds only this card.
                more.WithAction("Show all", null, () => { showAll = true; RenderTimeline(); Relayout(); });
                more.ActionKind = ButtonKind.Link;
                items.Add(more);
            }
            int crashes = all.Count(x => x.IsCrash);
            // Everything that is not a crash counts as a warning. Example: 10 incidents with 4
            // crashes read "4 crashes · 6 warnings · newest first"; with no incidents the note is
            // cleared.
            timelineCard.TitleNote = all.Count == 0 ? null : Txt.Count(crashes, "crash", "crashes") + " · " + Txt.Count(all.Count - crashes, "warning", "warnings") + " · newest first";
            timelineCard.SetItems(items);
        }

        private void ToggleDetails(Incident i) {
            // Remove returns false when the incident was not expanded, so a single call toggles it
            // either way.
            if (!expanded.Remove(i)) expanded.Add(i);
            RenderTimeline();
            Relayout();
        }

        private void RenderCharts(ScanResult r) {
            if (r.Stability.Count > 0) {
                stabilityChart.YMin = 0;
                stabilityChart.YMax = 10;
                stabilityChart.YFormat = "0";
                stabilityChart.Kind = ChartKind.Line;
                int count = r.Stability.Count;
                // With more than 8 points, the first label and the last two are left blank.
                // Example: with 10 points, labels show at indices 1 to 7 only.
                List<string> labels = r.Stability.Select((p, i) => count <= 8 || (i != 0 && i < count - 2) ? p.Day.ToString("MMM d", C) : "").ToList();
                stabilityChart.SetData(new ChartSeries[] {
                    new ChartSeries("Stability", Palette.Indigo, r.Stability.Select(p => p.Index).ToList())
                }, labels);
                stabilityChart.SetLines(null);
            } else {
                stabilityChart.EmptyText = "Reliability Monitor has no data on this PC.";
                stabilityChart.SetData(null, null);
                stabilityChart.SetLines(null);
            }

            // Buckets end at midnight after r.Now, and the start lies 91 days (13 weeks) earlier,
            // so today falls in the last bucket.
            DateTime today = r.Now.Date.AddDays(1);
            DateTime firstWeek = today.AddDays(-91);
            double[] bsod = new double[13];
            double[] stops = new double[13];
            double[] resets = new double[13];
            foreach (Incident inc in r.Incidents) {
                if (inc.Kind == IncidentKind.DriverReset) {
                    // A driver-reset incident carries several times, and each one is placed in its
                    // own week; resets outside the 13 weeks are skipped.
                    foreach (DateTime t in inc.Times) {
                        int w = (int)Math.Floor((t - firstWeek).TotalDays / 7.0);
                        if (w >= 0 && w < 13) resets[w]++;
                    }
                    continue;
                }
                // Example: an incident 10 days after firstWeek gives floor(10 / 7) = 1, the second
                // bar. Anything before the window or after the end gives an index outside 0–12 and
                // is dropped.
                int idx = (int)Math.Floor((inc.Time - firstWeek).TotalDays / 7.0);
                if (idx < 0 || idx >= 13) continue;
                if (inc.Kind == IncidentKind.BlueScreen) bsod[idx]++;
                else if (inc.Kind == IncidentKind.Shutdown || inc.Kind == IncidentKind.HardwareError) stops[idx]++;
            }
            List<string> weekLabels = new List<string>();
            for (int w = 0; w < 13; w++) weekLabels.Add(firstWeek.AddDays(7 * w).ToString("MMM d", C));

            // The tallest bar across all three series sets the scale. The axis reaches at least 4
            // and is rounded up to a whole multiple of the step that Ui.NiceStep picks.
            double ceiling = Math.Max(bsod.Max(), Math.Max(stops.Max(), resets.Max()));
            double wStep = Ui.NiceStep(Math.Max(4, ceiling) / 4.0);
            weeklyChart.YMin = 0;
            weeklyChart.YMax = Math.Max(4, Math.Ceiling(ceiling / wStep) * wStep);
            weeklyChart.YFormat = "0";
            weeklyChart.EmptyText = "No crashes or driver resets in the last 13 weeks.";
            // With every week at zero the chart shows its empty text instead of bars.
            if (ceiling <= 0) { weeklyChart.SetData(null, null); return; }

            // Zero weeks become NaN, so they hold no value in the series rather than a zero.
            Func<double[], double[]> gaps = a => a.Select(x => x > 0 ? x : double.NaN).ToArray();
            weeklyChart.SetData(new ChartSeries[] {
                new ChartSeries("Blue screens", Palette.Red, gaps(bsod)),
                new ChartSeries("Shutdowns", Palette.Amber, gaps(stops)),
                new ChartSeries("Driver resets", Palette.Indigo, gaps(resets))
            }, weekLabels);
        }

        private void RenderCodes(ScanResult r) {
            List<Item> items = new List<Item>();
            // Groups blue screens and driver resets by non-zero stop code. A driver reset adds its
            // own Count while a blue screen adds 1, and a group is "Live" only when all its
            // members are driver resets.
            foreach (var g in r.Incidents
                .Where(i => i.StopCode != 0 && (i.Kind == IncidentKind.BlueScreen || i.Kind == IncidentKind.DriverReset))
                .GroupBy(i => i.StopCode)
                .Select(g => new { Code = g.Key, Count = g.Sum(x => x.Kind == IncidentKind.DriverReset ? x.Count : 1), Live = g.All(x => x.Kind == IncidentKind.DriverReset) })
                .OrderBy(x => x.Live).ThenByDescending(x => x.Count)) {
                StopCodeInfo info = StopCodes.Find(g.Code);
                Cause cause = info != null ? info.Cause : Cause.Unknown;
                string meaning = StopCodes.Meaning(g.Code) + (info != null ? " Typical causes: " + info.TypicalCauses + "." : "");
                if (g.Live) meaning += " Logged as a live report — Windows kept running.";
                Item it = new Item(Tone.Info, StopCodes.Name(g.Code), meaning);
                it.Glyph = Causes.Glyph(cause);
                it.Value = g.Count + "×";
                it.Chip(StopCodes.Hex(g.Code), Tone.Neutral);
                // Live-only codes get a warning chip, because Windows kept running; codes with a
                // blue screen get the bad tone.
                it.Chip(Causes.Name(cause), g.Live ? Tone.Warn : Tone.Bad);
                items.Add(it);
            }
            foreach (KeyValuePair<string, string> e in Explain.EventExplanations(r)) {
                Item it = new Item(Tone.Neutral, e.Key, e.Value);
                it.Glyph = Glyphs.Info;
                items.Add(it);
            }
            // A placeholder is added so the card is not blank when there are neither stop codes
            // nor event explanations.
            if (items.Count == 0) {
                Item ok = new Item(Tone.Good, "Nothing to explain", "No blue screens or crash events were recorded. If a blue screen shows up later, its stop code will be explained here.");
                items.Add(ok);
            }
            codesCard.SetItems(items);
        }

        private void RenderApps(ScanResult r) {
            List<Item> items = new List<Item>();
            // Only the first six apps are listed; the title note still counts every logged event.
            foreach (AppCrash ac in r.Apps.Take(6)) {
                List<string> parts = new List<string>();
                if (ac.Crashes > 0) parts.Add(Txt.Count(ac.Crashes, "crash", "crashes"));
                if (ac.Hangs > 0) parts.Add(Txt.Count(ac.Hangs, "hang", "hangs"));
                string text = string.Join(", ", parts.ToArray()) + " · last " + Txt.Date(ac.Last, r.Now);
                string mod = ac.TopModule;
                if (!string.IsNullOrEmpty(mod)) text += " · often in " + mod;
                // A module name starting with one of these prefixes gets a "graphics driver"
                // label. The check is case-insensitive and is skipped for a null module.
                if (mod != null && (mod.StartsWith("nvwgf", StringComparison.OrdinalIgnoreCase) || mod.StartsWith("nvoglv", StringComparison.OrdinalIgnoreCase)
                    || mod.StartsWith("atiu", StringComparison.OrdinalIgnoreCase) || mod.StartsWith("amdx", StringComparison.OrdinalIgnoreCase) || mod.StartsWith("igd", StringComparison.OrdinalIgnoreCase)))
                    text += " (graphics driver)";
                // Apps with 3 or more crashes and hangs together are shown in the warning tone.
                Item it = new Item(ac.Total >= 3 ? Tone.Warn : Tone.Neutral, ac.App, text);
                it.Value = ac.Total + "×";
                items.Add(it);
            }
            appsCard.TitleNote = r.AppCrashTotal > 0 ? Txt.Count(r.AppCrashTotal, "event", "events") + " · " + r.Days + " days" : "Application log";
            appsCard.SetItems(items);
        }

        private void RenderSources(ScanResult r) {
            sourcesCard.Clear();
            foreach (KeyValuePair<string, string> p in Report.Sources(r)) {
                Tone tone = Tone.Neutral;
                // Each known source row is coloured by how it was read: crash dumps show good when
                // read and a warning when admin is needed; unreadable event logs show bad. Rows
                // with other keys stay neutral.
                if (p.Key == "Crash dumps") tone = r.Dumps == DumpState.Read ? Tone.Good : r.Dumps == DumpState.NeedsAdmin ? Tone.Warn : Tone.Neutral;
                else if (p.Key == "System event log") tone = r.SystemLogOk ? Tone.Good : Tone.Bad;
                else if (p.Key == "Application log") tone = r.AppLogOk ? Tone.Good : Tone.Bad;
                else if (p.Key == "Reliability Monitor") tone = r.ReliabilityOk ? Tone.Good : Tone.Neutral;
                else if (p.Key == "Dump setting" && r.CrashDumpSetting == 0) tone = Tone.Warn;
                else if (p.Key == "Dump problems") tone = Tone.Warn;
                sourcesCard.Add(p.Key, p.Value, tone);
            }
        }

        private void Export() {
            if (last == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Title = "Save crash report";
                dlg.Filter = "HTML report (*.html)|*.html";
                dlg.FileName = "Crash report " + last.Now.ToString("yyyy-MM-dd", C) + ".html";
                dlg.OverwritePrompt = true;
                // The Documents folder is only a starting point; if looking it up fails, the
                // dialog opens where it chooses.
                try { dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
                catch (PlatformNotSupportedException) { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // WriteReport returns null on success or the exception message, so a failed save
                // shows a message box instead of throwing.
                string error = WriteReport(dlg.FileName);
                if (error != null) {
                    MessageBox.Show(this, "The report could not be saved.\n\n" + error, AppInfo.ProductName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (MessageBox.Show(this, "Report saved. User and computer names are masked.\n\nOpen it now?",
                    AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    RunCommand(dlg.FileName, null);
            }
        }

        private string WriteReport(string path) {
            try {
                // Writes UTF-8 without a byte order mark, from the same result, verdict and fixes
                // that are on screen.
                File.WriteAllText(path, Report.Build(last, verdict, fixes), new UTF8Encoding(false));
                return null;
            } catch (IOException e) { return e.Message; }
            catch (UnauthorizedAccessException e) { return e.Message; }
            catch (ArgumentException e) { return e.Message; }
            catch (NotSupportedException e) { return e.Message; }
        }

        private void AutoExport() {
            string target = KitProgram.Option(args, "--export");
            if (string.IsNullOrEmpty(target)) return;
            // A failure here is only logged, not shown, because this path runs from the command
            // line without a dialog.
            string err = WriteReport(target);
            if (err != null) KitProgram.LogError(new IOException("--export failed: " + err));
        }

        private void RunCommand(string target, string arguments) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo(target);
                if (!string.IsNullOrEmpty(arguments)) psi.Arguments = arguments;
                // Shell execute lets the target be a document, URL or program, opened by its
                // registered handler; the returned Process is only disposed, never waited on.
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            } catch (System.ComponentModel.Win32Exception e) {
                // A cancelled start, such as a declined elevation prompt, is not reported to the
                // user.
                if (e.NativeErrorCode != ErrorCancelled)
                    MessageBox.Show(this, "Could not open " + target + ".\n\n" + e.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (InvalidOperationException e) {
                MessageBox.Show(this, "Could not open " + target + ".\n\n" + e.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (FileNotFoundException e) {
                MessageBox.Show(this, "Could not open " + target + ".\n\n" + e.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void RestartAsAdmin() {
            List<string> forwarded = new List<string>();
            // --demo is removed and added back only if demo mode is on now, so the elevated copy
            // opens in the mode currently shown; other arguments pass through quoted.
            foreach (string a in args) if (!string.Equals(a, "--demo", StringComparison.OrdinalIgnoreCase)) forwarded.Add(a);
            if (demo) forwarded.Add("--demo");
            try {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
                psi.UseShellExecute = true;
                // The runas verb asks Windows to start the copy elevated, which shows the UAC
                // prompt.
                psi.Verb = "runas";
                psi.Arguments = string.Join(" ", forwarded.Select(Quote).ToArray());
                using (Process.Start(psi)) { }
                // This window closes only after the elevated process has started; if the prompt is
                // declined, the exception skips Close and this window stays open.
                Close();
            } catch (System.ComponentModel.Win32Exception e) {
                if (e.NativeErrorCode != ErrorCancelled)
                    MessageBox.Show(this, "Could not restart as administrator.\n\n" + e.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (InvalidOperationException e) {
                MessageBox.Show(this, "Could not restart as administrator.\n\n" + e.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Quotes one command-line argument. Empty becomes "" and text without spaces, tabs or
        /// quotes passes as is; otherwise it is wrapped in quotes with inner quotes escaped, so
        /// C:\My Files becomes "C:\My Files".
        /// </summary>
        private static string Quote(string a) {
            if (string.IsNullOrEmpty(a)) return "\"\"";
            if (a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
            return "\"" + a.Replace("\"", "\\\"") + "\"";
        }
    }
}
