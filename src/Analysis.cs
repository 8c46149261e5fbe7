/*
 * Turns a ScanResult's incident list into a Verdict and an ordered list of Fix cards. Analyse adds
 * up each incident into one CauseStat per cause, ranks those stats, and then calls Word to write
 * the headline, body, chips and footnote from that ranking. Fixes must run after Analyse, because
 * it reads the Verdict's Stats, Tone and Mixed flag. It emits a header card for each shown cause
 * group, followed by that group's action cards, and shares one set of used keys so the same card
 * is not added twice.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using LanmeLio.Kit;
namespace LanmeLio.CrashAnalyzer
{
    // Turns the raw findings into a readable verdict: the most likely cause of the crashes and a
    // short list of things to check. Deliberately hedged - it says what is most *likely*, never
    // what is certain, and it points at evidence the user can see.
    static class Analysis
    {
        /// <summary>
        /// Numbers that end up in text or link parameters are formatted with the invariant culture,
        /// so a count or size never picks up the user's locale separators.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        // Blue screens weigh 3, unexpected shutdowns 2, fatal hardware errors 3, and the soft signals
        // (resets, corrected errors, disk warnings) are capped at a small amount.
        public static Verdict Analyse(ScanResult r)
        {
            // The Verdict collects totals over every cause, while each CauseStat holds the same
            // counters for one cause only. Both are updated in the same switch branch.
            var v = new Verdict();
            var stats = new Dictionary<Cause, CauseStat>();
            // Creates a CauseStat the first time a cause is seen and reuses it afterwards, so each
            // Cause value has exactly one entry in stats.
            Func<Cause, CauseStat> statOf = c => { CauseStat s; if (!stats.TryGetValue(c, out s)) { s = new CauseStat(c); stats[c] = s; } return s; };
            // The 30-day window is measured from the scan's own Now value, not from the current
            // clock. The "last 30 days" counters therefore match the moment the scan was taken.
            var d30 = r.Now.AddDays(-30);

            foreach (var i in r.Incidents)
            {
                var s = statOf(i.Cause);
                // Last keeps the newest incident time for the cause. It is the final tie-breaker
                // when two causes have the same weight and crash count.
                if (i.Time > s.Last) s.Last = i.Time;
                switch (i.Kind)
                {
                    case IncidentKind.BlueScreen:
                        s.CrashWeight += 3; s.Crashes++; s.BlueScreens++; v.Crashes++; v.BlueScreens++;
                        if (i.Time >= d30) { v.Crashes30++; v.BlueScreens30++; }
                        // This is a histogram of stop codes. A code seen for the first time reads
                        // 0 from TryGetValue and is stored as 1.
                        s.Codes.TryGetValue(i.StopCode, out var cc); s.Codes[i.StopCode] = cc + 1;
                        // Only blue screens that name a driver count toward DriverCounts. Resets
                        // add to the same dictionary below, weighted by how many resets the
                        // incident groups.
                        if (!string.IsNullOrEmpty(i.Driver)) { s.DriverCounts.TryGetValue(i.Driver, out var ct); s.DriverCounts[i.Driver] = ct + 1; }
                        break;
                    case IncidentKind.Shutdown:
                        s.CrashWeight += 2; s.Crashes++; s.Shutdowns++; v.Crashes++; v.Shutdowns++;
                        if (i.Time >= d30) { v.Crashes30++; v.Shutdowns30++; }
                        break;
                    case IncidentKind.HardwareError:
                        s.CrashWeight += 3; s.Crashes++; s.HardwareErrors++; v.Crashes++; v.HardwareErrors++;
                        // Hardware errors count toward Crashes30, but there is no separate 30-day
                        // counter for them as there is for blue screens and shutdowns.
                        if (i.Time >= d30) v.Crashes30++;
                        AddComponent(s, i.Component, 1);
                        break;
                    case IncidentKind.DriverReset:
                        // Capped: hundreds of recoveries must not drown out one clean crash.
                        s.SignalWeight = Math.Min(2.0, s.SignalWeight + 0.5 * i.Count); s.Resets += i.Count; v.Resets += i.Count;
                        // One reset incident can stand for many events, so the 30-day count comes
                        // from its individual Times and not from Count.
                        v.Resets30 += i.Times.Count(t => t >= d30);
                        if (!string.IsNullOrEmpty(i.Driver)) { s.DriverCounts.TryGetValue(i.Driver, out var ct2); s.DriverCounts[i.Driver] = ct2 + i.Count; }
                        break;
                    case IncidentKind.HardwareWarning:
                        // Corrected errors add 0.25 each, and the running total is capped at 1.5.
                        // For example, 4 warnings give min(1.5, 1.0) = 1.0, and 4 more give 1.5.
                        s.SignalWeight = Math.Min(1.5, s.SignalWeight + 0.25 * i.Count); s.HwWarnings += i.Count; v.HwWarnings += i.Count;
                        AddComponent(s, i.Component, i.Count);
                        break;
                    case IncidentKind.DiskWarning:
                        // File system corruption weighs twice as much as other disk warnings, and
                        // the running total is capped at 3.0. For example, 2 corruption events
                        // give 2.0, and then 3 other warnings give min(3.0, 3.5) = 3.0.
                        s.SignalWeight = Math.Min(3.0, s.SignalWeight + (i.Component == "File system corruption" ? 1.0 : 0.5) * i.Count);
                        s.DiskWarnings += i.Count; v.DiskWarnings += i.Count;
                        AddComponent(s, i.Component, i.Count);
                        break;
                }
            }

            // AllStats keeps every cause with any weight, ordered by weight, then by crash count,
            // then by most recent incident. Signals reads this full list, so warnings from causes
            // filtered out of Stats still get mentioned.
            v.AllStats.AddRange(stats.Values.Where(s => s.Weight > 0)
                .OrderByDescending(s => s.Weight).ThenByDescending(s => s.Crashes).ThenByDescending(s => s.Last));
            // Stats is the shown ranking. It keeps a cause if it caused a crash or if its soft
            // signals reached 0.75, which is for example two resets (0.5 each) or three corrected
            // hardware errors (0.25 each).
            v.Stats.AddRange(v.AllStats.Where(s => s.Crashes > 0 || s.SignalWeight >= 0.75));
            v.Top = v.Stats.FirstOrDefault();
            // TopStopCode is 0 when nothing qualified for Stats.
            v.TopStopCode = v.Top != null ? v.Top.TopCode : 0;
            Word(r, v);
            return v;
        }

        /// <summary>
        /// Adds count to the tally for a named component. An incident with no component name is
        /// ignored, so Describe falls back to the word "hardware".
        /// </summary>
        static void AddComponent(CauseStat s, string c, int count)
        {
            if (string.IsNullOrEmpty(c)) return;
            s.Components.TryGetValue(c, out var n); s.Components[c] = n + count;
        }

        /// <summary>
        /// Fills the user-facing fields of the Verdict. The order of the checks matters: unreadable
        /// logs first, then the no-crash cases, then the crash verdict. Each of the earlier
        /// branches returns early.
        /// </summary>
        static void Word(ScanResult r, Verdict v)
        {
            // The laptop flag changes the advice wording from Causes.Advice and the typical causes
            // for power problems.
            bool laptop = r.Machine != null && r.Machine.IsLaptop;
            var sources = new List<string> { "Windows event logs" };
            if (r.ReliabilityOk) sources.Add("Reliability Monitor");
            if (r.DumpFilesRead > 0) sources.Add(Txt.Count(r.DumpFilesRead, "crash dump", "crash dumps"));
            // This source list is reused by both footnote variants. For example, readable
            // reliability data and 2 dump files give "Windows event logs, Reliability Monitor and"
            // followed by the dump-count phrase.
            string from = Join(sources);
            v.Footnote = "Based on " + from + " from the last " + r.Days + " days. This is the most likely cause, not a certain diagnosis.";

            // The result is only declared unreadable when both the System and the Application logs
            // failed. The footnote is cleared because there is no data behind it.
            if (!r.SystemLogOk && !r.AppLogOk)
            {
                v.Tone = Tone.Bad; v.Glyph = Glyphs.Warning; v.Label = "Result"; v.Headline = "Windows logs could not be read";
                v.Body = "The app needs the System and Application event logs to find crashes" + (string.IsNullOrEmpty(r.SystemLogError) ? "." : " (" + r.SystemLogError + ").")
                       + " Try Refresh, or open the demo to see what the app shows.";
                v.Footnote = null; return;
            }

            // When there are no crashes, v.Top can still be set. That happens when a cause's soft
            // signals passed the 0.75 threshold used for Stats.
            var top = v.Top;
            if (v.Crashes == 0)
            {
                if (top != null)
                {
                    v.Tone = Tone.Warn; v.Glyph = Causes.Glyph(top.Cause); v.Label = "Warning signs";
                    v.Headline = "No crashes, but " + (top.Signals == 1 ? "one warning sign" : "a few warning signs");
                    v.Body = Signals(v, false) + " " + Causes.Advice(top.Cause, laptop);
                    v.Chips.Add(new KeyValuePair<string, Tone>(Causes.Name(top.Cause) + " · " + SignalCount(top), Tone.Warn));
                    // Up to three more signal-only causes are shown as neutral chips after the top
                    // one.
                    foreach (var s in v.Stats.Skip(1).Take(3)) v.Chips.Add(new KeyValuePair<string, Tone>(Causes.Name(s.Cause) + " · " + SignalCount(s), Tone.Neutral));
                }
                else
                {
                    v.Tone = Tone.Good; v.Glyph = Glyphs.CheckMark; v.Label = "Result";
                    v.Headline = "No crashes in the last " + r.Days + " days";
                    var fine = Signals(v, false);
                    v.Body = "Windows recorded no blue screens and no unexpected shutdowns."
                           + (fine.Length > 0 ? " " + fine + " A single warning like this is usually harmless." : "")
                           + " If your PC still restarts on its own, run the app again right after it happens.";
                    // This footnote leaves out the "not a certain diagnosis" sentence, because no
                    // cause is being named.
                    v.Footnote = "Based on " + from + " from the last " + r.Days + " days.";
                }
                return;
            }

            // The second-ranked cause only matters if it also caused crashes.
            var second = v.Stats.Skip(1).FirstOrDefault();
            // Two causes count as close when the runner-up has at least 85% of the top weight. For
            // example, top weight 10 and second weight 9 gives 9 >= 8.5, so they are close.
            bool close = second != null && second.Crashes > 0 && top.Crashes > 0 && second.Weight >= top.Weight * 0.85;
            // The result is mixed only with at least 2 crashes, and when the top two are close or
            // the top cause explains less than half of the crashes. For example, 2 of 5 crashes is
            // 0.4, so the result is mixed.
            v.Mixed = v.Crashes >= 2 && (close || (top.Crashes > 0 && (double)top.Crashes / v.Crashes < 0.5));
            // The tone is Bad when there were 3 or more crashes in the last 30 days or 5 or more
            // in total. Otherwise it is Warn.
            v.Tone = v.Crashes30 >= 3 || v.Crashes >= 5 ? Tone.Bad : Tone.Warn;
            v.Glyph = v.Mixed ? Glyphs.Warning : Causes.Glyph(top.Cause);
            v.Label = v.Mixed ? "Possible causes" : "Most likely cause";

            // A specific module name is only passed to the headline when the top cause is a
            // driver.
            var module = top.Cause == Cause.Driver ? top.TopDriver : null;
            // The headline branches are checked in order. Note that the top cause can have zero
            // crashes even though v.Crashes > 0, when its signal weight outranks the crashing
            // causes.
            if (v.Mixed) v.Headline = v.Crashes == 2 ? "Your 2 crashes have different causes" : "Your crashes have mixed causes";
            else if (top.Crashes == 0) v.Headline = "Warning signs " + Causes.Predicate(top.Cause, false, module);
            else if (v.Crashes == 1) v.Headline = "Your only crash " + Causes.Predicate(top.Cause, true, module);
            else if (top.Crashes == v.Crashes) v.Headline = (v.Crashes == 2 ? "Both crashes " : "All " + v.Crashes + " crashes ") + Causes.Predicate(top.Cause, false, module);
            else v.Headline = "Most of your crashes " + Causes.Predicate(top.Cause, false, module);

            // Every shown cause with crashes gets a phrase from Describe, and Join turns the
            // phrases into one sentence.
            var lines = v.Stats.Where(s => s.Crashes > 0).Select(s => Describe(s, true)).ToList();
            string body = "In the last " + r.Days + " days Windows recorded " + Join(lines) + ".";
            var also = Signals(v, true);
            if (also.Length > 0) body += " " + also;
            if (v.Mixed)
            {
                // Counts the distinct stop codes across all shown causes. Three or more adds the
                // hint about RAM, power or overheating.
                int distinct = v.Stats.SelectMany(s => s.Codes.Keys).Distinct().Count();
                body += " No single cause stands out.";
                if (distinct >= 3) body += " Stop codes that change from crash to crash often point to RAM, power or overheating rather than one driver.";
                body += " " + Causes.Advice(top.Cause, laptop);
            }
            else body += " " + Causes.Advice(top.Cause, laptop);
            v.Body = body;

            // At most four chips are shown. Only the top cause's chip takes the verdict tone, and
            // only when the result is not mixed; crash counts are preferred over signal counts.
            foreach (var s in v.Stats.Take(4))
                v.Chips.Add(new KeyValuePair<string, Tone>(Causes.Name(s.Cause) + " · " + (s.Crashes > 0 ? s.Crashes.ToString(C) : SignalCount(s)), ReferenceEquals(s, top) && !v.Mixed ? v.Tone : Tone.Neutral));
        }

        /// <summary>
        /// Resets take priority. Otherwise the chip counts corrected hardware errors plus disk
        /// warnings together as "warnings".
        /// </summary>
        static string SignalCount(CauseStat s) { return s.Resets > 0 ? Txt.Count(s.Resets, "reset", "resets") : Txt.Count(s.HwWarnings + s.DiskWarnings, "warning", "warnings"); }

        /// <summary>
        /// Builds an English list. For example, ["a","b","c"] gives "a, b and c", one item is
        /// returned as is, and an empty list gives "".
        /// </summary>
        static string Join(List<string> parts)
        {
            if (parts.Count == 0) return "";
            if (parts.Count == 1) return parts[0];
            return string.Join(", ", parts.Take(parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
        }

        /// <summary>
        /// Builds a lower-case phrase for one cause. Crash evidence comes first, and reset or
        /// warning wording is used only when the cause has no blue screens, shutdowns or fatal
        /// hardware errors. CauseDetail capitalises the result.
        /// </summary>
        public static string Describe(CauseStat s, bool withDriver)
        {
            var parts = new List<string>();
            if (s.BlueScreens > 0)
            {
                // Stop codes are ordered by how often they occurred, so the first name shown is
                // the most frequent one.
                var codes = s.Codes.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
                string bs = Txt.Count(s.BlueScreens, "blue screen", "blue screens");
                if (codes.Count == 1) bs += " with " + StopCodes.Name(codes[0]);
                else if (codes.Count > 1) bs += " (" + string.Join(", ", codes.Take(3).Select(StopCodes.Name).ToArray()) + (codes.Count > 3 ? "…" : "") + ")";
                // The driver is named only when asked for and when it is not a kernel file. A core
                // system file would be misleading as the culprit.
                var driver = s.TopDriver; if (withDriver && !string.IsNullOrEmpty(driver) && s.DriverCounts[driver] >= 1 && !Drivers.IsKernel(driver)) bs += " in " + Drivers.Label(driver);
                parts.Add(bs);
            }
            // For the Freeze cause, a shutdown is worded as a forced power-off with the power
            // button instead of an unexpected shutdown.
            if (s.Shutdowns > 0) parts.Add(s.Cause == Cause.Freeze
                ? (s.Shutdowns == 1 ? "1 forced power-off with the power button" : s.Shutdowns + " forced power-offs with the power button")
                : Txt.Count(s.Shutdowns, "unexpected shutdown", "unexpected shutdowns") + " without a blue screen");
            if (s.HardwareErrors > 0)
            {
                // Names the component with the most counted events, in lower case. If none was
                // recorded it falls back to "hardware".
                string c = s.Components.Count > 0 ? s.Components.OrderByDescending(kv => kv.Value).First().Key.ToLowerInvariant() : "hardware";
                parts.Add(Txt.Count(s.HardwareErrors, "fatal hardware error", "fatal hardware errors") + " from the " + c);
            }
            if (parts.Count == 0)
            {
                if (s.Resets > 0) parts.Add(s.Cause == Cause.Graphics ? "the display driver stopped responding " + Txt.Times(s.Resets) + " and recovered" : Txt.Count(s.Resets, "driver problem", "driver problems") + " without a restart");
                if (s.HwWarnings > 0) parts.Add(Txt.Count(s.HwWarnings, "corrected hardware error", "corrected hardware errors"));
                if (s.DiskWarnings > 0) parts.Add(Txt.Count(s.DiskWarnings, "disk warning", "disk warnings"));
            }
            return Join(parts);
        }

        /// <summary>
        /// Summarises soft signals across all causes. Display driver resets are reported on their
        /// own, and the resets of every other cause are added into one figure. When also is true,
        /// the word "also" is inserted because the sentence follows a crash summary.
        /// </summary>
        static string Signals(Verdict v, bool also)
        {
            var lines = new List<string>();
            var gfx = v.AllStats.FirstOrDefault(s => s.Cause == Cause.Graphics && s.Resets > 0);
            int others = v.AllStats.Where(s => s.Cause != Cause.Graphics).Sum(s => s.Resets);
            if (gfx != null) lines.Add("The display driver " + (also ? "also " : "") + "stopped responding " + Txt.Times(gfx.Resets) + " and recovered");
            if (others > 0) lines.Add(Txt.Count(others, "driver problem was", "driver problems were") + " reported without a restart");
            if (v.HwWarnings > 0) lines.Add(Txt.Count(v.HwWarnings, "corrected hardware error was", "corrected hardware errors were") + " logged");
            if (v.DiskWarnings > 0) lines.Add(Txt.Count(v.DiskWarnings, "disk warning was", "disk warnings were") + " logged");
            if (lines.Count == 0) return "";
            // Each line becomes its own sentence, joined by ". " and closed with a final period.
            return string.Join(". ", lines.ToArray()) + ".";
        }

        // ----- What to do -----
        public static List<Fix> Fixes(ScanResult r, Verdict v)
        {
            // The list is built in display order: each cause group's header and its cards, then
            // the fallback card when there are no stats, then the crash-dump setting card, then
            // the guide link, which is always added last.
            var list = new List<Fix>();
            // Holds the keys of the cards already added. A card such as "wu", offered by more than
            // one cause, appears only once, under the first group that adds it.
            var used = new HashSet<string>();
            bool laptop = r.Machine != null && r.Machine.IsLaptop;
            bool first = true;

            foreach (var s in v.Stats.Take(4))
            {
                // Each group gets a header card; the strongest group gets one more fix than the others.
                var header = new Fix { Cause = s.Cause, IsHeader = true, Tone = first && !v.Mixed ? (v.Tone == Tone.Good ? Tone.Warn : v.Tone) : Tone.Warn };
                header.Title = Causes.Name(s.Cause);
                // The header value shows, for example, "2 of 5 crashes", or "1 crash" when the
                // verdict has a single crash. Signal-only groups show their reset or warning count
                // instead.
                header.Value = s.Crashes > 0 ? (v.Crashes > 1 ? s.Crashes + " of " + v.Crashes + " crashes" : "1 crash") : SignalCount(s);
                header.Chips.Add(new KeyValuePair<string, Tone>(first && !v.Mixed ? "Most likely" : "Possible", first && !v.Mixed ? Tone.Bad : Tone.Neutral));
                header.Detail = CauseDetail(r, s);
                list.Add(header);

                // The leading group may add up to 4 cards and later groups up to 3.
                int added = AddFixes(list, used, r, v, s, first ? 4 : 3, laptop);
                // A group that adds nothing had all its cards taken by earlier groups, so the
                // header points back to them. Manual has no cards at all and is excluded.
                if (added == 0 && s.Cause != Cause.Manual)
                    header.Detail += " The steps above cover this too.";

                // The admin-restart card is offered only once, inside the first group. It needs
                // blue screens, dump files that require admin rights, a non-elevated process and a
                // real (non-demo) scan.
                if (first && v.BlueScreens > 0 && r.Dumps == DumpState.NeedsAdmin && !r.Elevated && !r.Demo)
                {
                    var a = Make(s.Cause, Glyphs.Shield, "Let the app read the crash dump files", "Crash dumps can name the driver behind each blue screen. Windows only lets administrators open them.");
                    a.ActionText = "Restart as admin"; a.ActionGlyph = Glyphs.Shield; a.Kind = FixKind.Admin; list.Add(a);
                }
                first = false;
            }

            // With no shown causes, the loop above adds nothing, so a single good-tone header and
            // the Windows Update card fill the list.
            if (v.Stats.Count == 0)
            {
                Fix info = new Fix(); info.IsHeader = true; info.Tone = Tone.Good;
                info.Title = "Nothing to fix right now";
                info.Detail = "No crash, unexpected shutdown or warning sign was found. Keeping Windows and drivers updated is the best prevention.";
                list.Add(info); Add(list, used, "wu", WindowsUpdate(Cause.Unknown));
            }
            // A CrashDumpSetting of 0 is treated as dumps being switched off, so a settings card
            // is added.
            if (r.CrashDumpSetting == 0)
            {
                var a = Make(Cause.Unknown, Glyphs.Settings, "Turn on crash dumps", "Windows is set to save no crash details. Choose \"Automatic memory dump\" in System Properties → Advanced → Startup and Recovery, so future blue screens can be explained.");
                a.ActionText = "Open settings"; a.ActionGlyph = Glyphs.Open; a.Kind = FixKind.Command; a.Target = "SystemPropertiesAdvanced.exe"; list.Add(a);
            }
            var guide = Make(Cause.Unknown, Glyphs.Help, "Blue screen guide", "Step-by-step help for blue screens, freezes and random restarts — what each fix does and when to try it.");
            guide.ActionText = "Read the guide"; guide.ActionGlyph = Glyphs.Globe; guide.Kind = FixKind.Url; guide.Target = SiteLinks.Go("guide", SiteLinks.P("topic", "blue-screen"));
            list.Add(guide);
            return list;
        }

        /// <summary>
        /// Builds the header detail text: the Describe phrase, optionally one kind of soft signal
        /// added with "plus", then typical causes. The typical causes come from the stop-code table
        /// when the top code is known, otherwise from Typical.
        /// </summary>
        static string CauseDetail(ScanResult r, CauseStat s)
        {
            string d = Describe(s, true);
            // At most one "plus" clause is added, chosen in this order: display resets (only for
            // Graphics), then corrected errors, then disk warnings.
            if (s.Crashes > 0 && s.Signals > 0)
            {
                if (s.Resets > 0 && s.Cause == Cause.Graphics) d += ", plus " + Txt.Count(s.Resets, "display driver reset", "display driver resets");
                else if (s.HwWarnings > 0) d += ", plus " + Txt.Count(s.HwWarnings, "corrected hardware error", "corrected hardware errors");
                else if (s.DiskWarnings > 0) d += ", plus " + Txt.Count(s.DiskWarnings, "disk warning", "disk warnings");
            }
            d = Cap(d) + ".";
            StopCodeInfo info = s.TopCode != 0 ? StopCodes.Find(s.TopCode) : null;
            string causes = info != null ? info.TypicalCauses : Typical(s.Cause, r.Machine != null && r.Machine.IsLaptop);
            if (!string.IsNullOrEmpty(causes)) d += " Typical causes: " + causes + ".";
            return d;
        }

        /// <summary>
        /// Returns null for causes without a listed text, for example Unknown or Manual, and
        /// CauseDetail then leaves out the sentence.
        /// </summary>
        static string Typical(Cause c, bool laptop)
        {
            switch (c)
            {
                case Cause.Graphics: return "graphics driver, GPU overheating or overclock";
                case Cause.Driver: return "a faulty or outdated driver";
                case Cause.Memory: return "faulty or overclocked RAM";
                case Cause.Disk: return "a failing drive, a loose cable or USB connection";
                case Cause.Hardware: return "overheating, an unstable overclock or undervolt, ageing hardware";
                case Cause.Power: return laptop ? "a worn battery, a weak charger, overheating" : "a power cut or loose cable, overheating, a failing power supply";
                case Cause.Freeze: return "overheating, the graphics driver, unstable RAM or overclock";
                case Cause.System: return "damaged system files, a broken update";
            }
            return null;
        }

        /// <summary>
        /// Upper-cases only the first character, for example "blue screen" becomes "Blue screen".
        /// Null and empty strings are returned unchanged.
        /// </summary>
        static string Cap(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        // ---------- specific fixes, with real actions ----------

        static Fix Make(Cause c, string glyph, string title, string detail) { return new Fix { Cause = c, Tone = Tone.Info, Glyph = glyph, Title = title, Detail = detail }; }

        /// <summary>
        /// used.Add returns false for a key that is already present, so a duplicate card or a null
        /// card is dropped.
        /// </summary>
        static void Add(List<Fix> list, HashSet<string> used, string key, Fix f)
        {
            if (f == null || !used.Add(key)) return;
            list.Add(f);
        }

        /// <summary>
        /// Collects candidate cards for one cause in priority order, then adds them until max is
        /// reached. A candidate is skipped when it is null or its key was already used. Returns the
        /// number added, which Fixes uses to decide on the "covered above" note.
        /// </summary>
        static int AddFixes(List<Fix> list, HashSet<string> used, ScanResult r, Verdict v, CauseStat s, int max, bool laptop)
        {
            var items = new List<KeyValuePair<string, Fix>>();
            // A missing hardware record is replaced by an empty one, so the card helpers can read
            // its fields without null checks.
            var hw = r.Hw ?? new HardwareInfo();
            switch (s.Cause)
            {
                case Cause.Graphics:
                    items.Add(Kv("devmgmt", GraphicsDriver(hw)));
                    items.Add(Kv("cool", CoolCheck(s.Cause, "Check the GPU temperature and remove overclocks", "Graphics drivers often stop responding when the card overheats or runs an overclock (factory \"OC\" modes too). Clean the dust out of the fans and run a temperature test.")));
                    // Laptops get the cooling-pad card and desktops get the power-supply card.
                    if (laptop) items.Add(Kv("cooling-pad", CoolingPad(s.Cause, hw))); else items.Add(Kv("psu", Psu(s.Cause, hw, "Under gaming load a weak or ageing power supply can make the graphics card drop out.")));
                    break;
                case Cause.Driver:
                    items.Add(Kv("devmgmt", DriverUpdate(s.TopDriver)));
                    items.Add(Kv("drivers-app", DriverInspector()));
                    items.Add(Kv("wu", WindowsUpdate(s.Cause)));
                    items.Add(Kv("guide-drivers", Guide(s.Cause, "driver-problems", "Driver troubleshooting guide", "How to find, update and roll back the driver behind a crash.")));
                    break;
                case Cause.Memory:
                    items.Add(Kv("mdsched", MemoryTest(s.Cause, "Test the RAM with Windows Memory Diagnostic", "Windows restarts and checks the memory for 15–30 minutes; the result appears after you sign in. Save your work first.")));
                    items.Add(Kv("ram", Ram(s.Cause, hw)));
                    // The XMP card needs both speeds and a margin above 100 MT/s. For example,
                    // 3600 against a base of 2133 passes, while 2200 against 2133 does not.
                    if (hw.RamSpeed > 0 && hw.RamBaseSpeed > 0 && hw.RamSpeed > hw.RamBaseSpeed + 100)
                        items.Add(Kv("xmp", Make(s.Cause, Glyphs.Settings, "Try the default memory speed", "Your RAM runs at " + hw.RamSpeed + " MT/s, above its " + hw.RamBaseSpeed + " MT/s base speed (XMP/EXPO profile). If crashes continue, turn the profile off in the BIOS to see whether it helps.")));
                    break;
                case Cause.Disk:
                    items.Add(Kv("disk-app", DiskHealth(s.Cause)));
                    items.Add(Kv("chkdsk", CopyCommand(s.Cause, Glyphs.Settings, "Scan the drive for file system errors", "Open Command Prompt as administrator and run  chkdsk C: /scan  — it checks the file system while Windows keeps running.", "chkdsk C: /scan")));
                    items.Add(Kv("ssd", Ssd(s.Cause, hw)));
                    break;
                case Cause.Hardware:
                    items.Add(Kv("bios", Make(s.Cause, Glyphs.Processor, "Remove overclocks and update the BIOS", "Set CPU and memory settings back to default in the BIOS (also undervolts and automatic \"AI\" overclocking) and install the latest BIOS from " + Maker(r) + ". This fixes many WHEA and watchdog crashes.")));
                    items.Add(Kv("cool", CoolCheck(s.Cause, "Check temperatures under load", "Hardware errors become more likely when the CPU runs hot. Run a short load test and watch the temperatures.")));
                    items.Add(Kv("paste", ThermalPaste(s.Cause)));
                    if (!laptop) items.Add(Kv("psu", Psu(s.Cause, hw, "An unstable power supply can cause hardware errors under load.")));
                    break;
                case Cause.Power:
                    // This checks every incident, not just this cause's, for a shutdown during
                    // sleep.
                    if (r.Incidents.Any(i => i.Kind == IncidentKind.Shutdown && i.DuringSleep))
                        items.Add(Kv("sleep", Make(s.Cause, Glyphs.Settings, "Shutdowns around sleep", "Windows lost power while going to sleep or waking up. Updating the chipset driver and BIOS, or turning off Fast Startup, often helps.")));
                    items.Add(Kv("cool", CoolCheck(s.Cause, "Check temperatures under load", "A PC that overheats can switch itself off without a blue screen. Run a short load test and watch the temperatures.")));
                    if (laptop) { items.Add(Kv("battery", Battery(s.Cause, r, hw))); items.Add(Kv("charger", Charger(s.Cause, r))); items.Add(Kv("cooling-pad", CoolingPad(s.Cause, hw))); }
                    else { items.Add(Kv("psu", Psu(s.Cause, hw, "Sudden power-offs under load often come from an ageing or too small power supply. Check that all power cables sit firmly."))); items.Add(Kv("ups", Ups(s.Cause, hw))); }
                    items.Add(Kv("paste", ThermalPaste(s.Cause)));
                    break;
                case Cause.Freeze:
                    items.Add(Kv("cool", CoolCheck(s.Cause, "Check temperatures under load", "Overheating is a common reason for a PC to freeze. Run a short load test and watch the temperatures.")));
                    // The graphics driver card is added when a GPU name is known or when any
                    // driver resets were recorded.
                    if (!string.IsNullOrEmpty(hw.GpuName) || v.Resets > 0) items.Add(Kv("devmgmt", GraphicsDriver(hw)));
                    items.Add(Kv("mdsched", MemoryTest(s.Cause, "Test the RAM", "Unstable memory can freeze a PC without a blue screen. Windows Memory Diagnostic restarts the PC and checks it in 15–30 minutes.")));
                    items.Add(Kv("paste", ThermalPaste(s.Cause)));
                    break;
                case Cause.System:
                    items.Add(Kv("sfc", CopyCommand(s.Cause, Glyphs.Shield, "Repair Windows system files", "Open Command Prompt as administrator and run  sfc /scannow  then  DISM /Online /Cleanup-Image /RestoreHealth", "sfc /scannow")));
                    items.Add(Kv("wu", WindowsUpdate(s.Cause)));
                    items.Add(Kv("disk-app", DiskHealth(s.Cause)));
                    break;
                // Manual adds no cards on purpose. Fixes also skips its "covered above" note.
                case Cause.Manual:
                    break;
                default:
                    items.Add(Kv("wu", WindowsUpdate(s.Cause)));
                    items.Add(Kv("guide-drivers", Guide(s.Cause, "driver-problems", "Driver troubleshooting guide", "How to find, update and roll back the driver behind a crash.")));
                    break;
            }
            int added = 0;
            foreach (var kv in items)
            {
                // Cards later in the candidate list are dropped once max is reached, even if they
                // have not been used elsewhere.
                if (added >= max) break;
                if (kv.Value == null || used.Contains(kv.Key)) continue;
                used.Add(kv.Key); list.Add(kv.Value); added++;
            }
            return added;
        }

        static KeyValuePair<string, Fix> Kv(string key, Fix f) { return new KeyValuePair<string, Fix>(key, f); }

        /// <summary>
        /// Falls back to generic wording when there is no machine record or its maker is empty.
        /// </summary>
        static string Maker(ScanResult r)
        {
            string m = r.Machine != null ? r.Machine.Maker : null;
            return string.IsNullOrEmpty(m) ? "the PC or motherboard maker" : m;
        }

        /// <summary>
        /// The installed-GPU sentence is only built when a GPU name is known. The version and date
        /// parts are each optional.
        /// </summary>
        static Fix GraphicsDriver(HardwareInfo hw)
        {
            string detail = "";
            if (!string.IsNullOrEmpty(hw.GpuName))
            {
                detail = "Installed: " + hw.GpuName;
                if (!string.IsNullOrEmpty(hw.GpuDriverVersion)) detail += ", driver " + hw.GpuDriverVersion;
                // The date is shown as a short month and year, for example "Mar 2023", using
                // invariant month names.
                if (hw.GpuDriverDate != null) detail += " (" + hw.GpuDriverDate.Value.ToString("MMM yyyy", C) + ")";
                detail += ". ";
            }
            // Only an exact match on one of the three vendor strings picks a vendor site. Any
            // other value, including null, gives the generic wording.
            string maker = hw.GpuVendor == "NVIDIA" ? "nvidia.com" : hw.GpuVendor == "AMD" ? "amd.com" : hw.GpuVendor == "Intel" ? "intel.com" : "the card maker's website";
            var f = Make(Cause.Graphics, Glyphs.Display, "Update or roll back the graphics driver", detail + "Get the newest driver from " + maker + " or Windows Update. If the crashes started after an update, roll it back: Device Manager → Display adapters → Properties → Driver → Roll Back Driver.");
            f.ActionText = "Device Manager"; f.ActionGlyph = Glyphs.Open; f.Kind = FixKind.Command; f.Target = "devmgmt.msc";
            return f;
        }

        static Fix DriverUpdate(string driver)
        {
            // Kernel files and empty names fall back to the generic card, so that a core system
            // file is not presented as the driver to update.
            string named = string.IsNullOrEmpty(driver) || Drivers.IsKernel(driver) ? null : driver;
            string desc = named != null ? Drivers.Describe(named) : null;
            var f = Make(Cause.Driver, Glyphs.Settings, named != null ? "Update or roll back " + named : "Update or roll back the driver",
                named != null
                    ? (desc != null ? named + " is the " + desc + ". " : "") + "Update it from the PC or device maker's website, or roll it back in Device Manager if the crashes started after an update. Windows Update → Advanced options → Optional updates also lists newer drivers."
                    : "Start with devices and software you added or updated shortly before the crashes began. Update their drivers from the maker's website, or roll them back in Device Manager.");
            f.ActionText = "Device Manager"; f.ActionGlyph = Glyphs.Open; f.Kind = FixKind.Command; f.Target = "devmgmt.msc";
            return f;
        }

        static Fix DriverInspector()
        {
            var f = Make(Cause.Driver, Glyphs.Processor, "Find which device a driver file belongs to", "LanmeLio Driver Inspector lists every driver with its device, version and date — handy when a crash names a .sys file.");
            f.ActionText = "Driver Inspector"; f.ActionGlyph = Glyphs.Globe; f.Kind = FixKind.Url; f.Target = AppInfo.SiteUrl("/apps/driver-inspector");
            return f;
        }
        static Fix WindowsUpdate(Cause c)
        {
            var f = Make(c, Glyphs.Refresh, "Install Windows updates", "Updates often include fixed drivers and fixes for known crash causes. Check Optional updates for driver updates too.");
            f.ActionText = "Windows Update"; f.ActionGlyph = Glyphs.Open; f.Kind = FixKind.Command; f.Target = "ms-settings:windowsupdate";
            return f;
        }

        static Fix Guide(Cause c, string topic, string title, string detail)
        {
            var f = Make(c, Glyphs.Help, title, detail);
            f.ActionText = "Read the guide"; f.ActionGlyph = Glyphs.Globe; f.Kind = FixKind.Url; f.Target = SiteLinks.Go("guide", SiteLinks.P("topic", topic));
            return f;
        }
        static Fix MemoryTest(Cause c, string title, string detail)
        {
            var f = Make(c, Glyphs.Memory, title, detail);
            f.ActionText = "Run memory test"; f.ActionGlyph = Glyphs.Play; f.Kind = FixKind.Command; f.Target = "mdsched.exe";
            return f;
        }
        static Fix Ram(Cause c, HardwareInfo hw)
        {
            // RamText is only appended when it is not null.
            string used = hw.RamText;
            var f = Make(c, Glyphs.Cart, "Replace faulty RAM", "If the memory test finds errors, replace the faulty module or the whole kit." + (used != null ? " This PC uses " + used + "." : ""));
            f.ActionText = "Find compatible RAM"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            // P appears to return a key/value map that later lines add to by indexer. Speed, size
            // and count are only added when they are positive.
            var p = SiteLinks.P("type", hw.RamType, "form", hw.RamForm);
            if (hw.RamSpeed > 0) p["speed"] = hw.RamSpeed.ToString(C);
            if (hw.RamModuleGb > 0) p["size"] = hw.RamModuleGb.ToString(C);
            if (hw.RamModules > 0) p["count"] = hw.RamModules.ToString(C);
            f.Target = SiteLinks.Go("ram", p);
            return f;
        }
        static Fix DiskHealth(Cause c)
        {
            var f = Make(c, Glyphs.HardDrive, "Back up, then check the drive's health", "LanmeLio Disk Health reads the drive's own health data (SMART / NVMe) and shows wear and warnings.");
            f.ActionText = "Disk Health"; f.ActionGlyph = Glyphs.Globe; f.Kind = FixKind.Url; f.Target = AppInfo.SiteUrl("/apps/disk-health");
            return f;
        }
        static Fix Ssd(Cause c, HardwareInfo hw)
        {
            string used = hw.DiskText;
            var f = Make(c, Glyphs.Cart, "Replace a failing drive", "If the drive reports errors, copy your files off it and replace it." + (used != null ? " Your system drive: " + used + "." : ""));
            f.ActionText = "See SSDs that fit"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            var p = SiteLinks.P("interface", hw.DiskInterface, "form", hw.DiskForm);
            // The suggested size is the smallest standard size at or above 93% of the current one.
            // For example, 480 GB gives 446.4, so 500 is suggested, and 9000 GB matches nothing
            // and is set to 8000.
            int gb = hw.DiskGb;
            if (gb > 0)
            {
                int[] sizes = { 250, 500, 1000, 2000, 4000, 8000 };
                int bigger = sizes.FirstOrDefault(x => x >= gb * 0.93);
                if (bigger == 0) bigger = 8000;
                p["size"] = bigger.ToString(C); p["current"] = gb.ToString(C);
            }
            f.Target = SiteLinks.Go("ssd", p);
            return f;
        }
        static Fix CoolCheck(Cause c, string title, string detail)
        {
            var f = Make(c, Glyphs.Temperature, title, detail + " LanmeLio Cool Check does this for free.");
            f.ActionText = "Cool Check"; f.ActionGlyph = Glyphs.Globe; f.Kind = FixKind.Url; f.Target = AppInfo.SiteUrl("/apps/cool-check");
            return f;
        }
        static Fix ThermalPaste(Cause c)
        {
            var f = Make(c, Glyphs.Temperature, "Refresh the thermal paste", "Dried-out paste between the processor and its cooler makes it run hot. Fresh paste is cheap and often lowers temperatures noticeably.");
            f.ActionText = "Find thermal paste"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            f.Target = SiteLinks.Go("thermal-paste", null);
            return f;
        }
        static Fix CoolingPad(Cause c, HardwareInfo hw)
        {
            // The screen size is formatted with "0.#", so 15.6 stays "15.6" and 14.0 becomes "14".
            var f = Make(c, Glyphs.Fan, "Keep the laptop cool", "Use it on a hard surface and keep the vents free. A cooling pad lowers temperatures during games and long video calls" + (hw.ScreenInches > 0 ? " — pick one for a " + hw.ScreenInches.ToString("0.#", C) + "-inch laptop." : "."));
            f.ActionText = "Find a cooling pad"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            f.Target = SiteLinks.Go("cooling-pad", hw.ScreenInches > 0 ? SiteLinks.P("inches", hw.ScreenInches.ToString("0.#", C)) : null);
            return f;
        }
        static Fix Psu(Cause c, HardwareInfo hw, string lead)
        {
            string watts = "";
            if (hw.PsuWatts > 0)
            {
                // The parts sentence is only built when both the CPU and GPU names are known and
                // the GPU vendor is not the one vendor string excluded here. Otherwise it says "A
                // PC like this".
                string build = !string.IsNullOrEmpty(hw.CpuName) && !string.IsNullOrEmpty(hw.GpuName) && hw.GpuVendor != "Intel" ? "A PC with " + Article(hw.CpuName) + " and " + Article(hw.GpuName) : "A PC like this";
                watts = " " + build + " usually needs a good " + hw.PsuWatts + " W unit (rough estimate).";
            }
            var f = Make(c, Glyphs.Lightning, "Make sure the power supply keeps up", lead + watts);
            f.ActionText = "Find a power supply"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            f.Target = SiteLinks.Go("psu", hw.PsuWatts > 0 ? SiteLinks.P("watts", hw.PsuWatts.ToString(C)) : null);
            return f;
        }

        // "a NVIDIA GeForce GTX 1660 ..." reads wrong; a vowel test fixes parts and chipmakers.
        static string Article(string name)
        {
            // Null or empty names are returned unchanged, without an article.
            if (string.IsNullOrEmpty(name)) return name;
            char c = char.ToUpperInvariant(name[0]);
            // A leading vowel picks "an", and so do names starting with the three listed prefixes,
            // whose spoken form begins with a vowel sound. The prefixes are compared without
            // regard to case.
            bool vowel = "AEIOU".IndexOf(c) >= 0 || name.StartsWith("NVIDIA", StringComparison.OrdinalIgnoreCase) || name.StartsWith("RTX", StringComparison.OrdinalIgnoreCase) || name.StartsWith("MSI", StringComparison.OrdinalIgnoreCase);
            return (vowel ? "an " : "a ") + name;
        }
        static Fix Ups(Cause c, HardwareInfo hw)
        {
            var f = Make(c, Glyphs.Plug, "Protect the PC from power cuts", "If the lights flicker or the power drops, a UPS keeps the PC running long enough to save your work and shut down safely." + (hw.LoadWatts > 0 ? " This PC can draw about " + hw.LoadWatts + " W under full load." : ""));
            f.ActionText = "Find a UPS"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            f.Target = SiteLinks.Go("ups", hw.LoadWatts > 0 ? SiteLinks.P("watts", hw.LoadWatts.ToString(C)) : null);
            return f;
        }
        static Fix Battery(Cause c, ScanResult r, HardwareInfo hw)
        {
            // The "0" format rounds the capacity to a whole number, for example 56.7 Wh is shown
            // as "57".
            var f = Make(c, Glyphs.Battery, "Check the battery", "A worn battery can make a laptop switch off suddenly, often well before it shows 0%." + (hw.BatteryWh > 0 ? " Original capacity: " + hw.BatteryWh.ToString("0", C) + " Wh." : ""));
            f.ActionText = "Find a battery"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            // The battery link starts from the machine's parameters and adds the original capacity
            // when it is known.
            var p = SiteLinks.Machine(r.Machine);
            if (hw.BatteryWh > 0) p["wh"] = hw.BatteryWh.ToString("0", C);
            f.Target = SiteLinks.Go("battery", p);
            return f;
        }
        static Fix Charger(Cause c, ScanResult r)
        {
            var f = Make(c, Glyphs.Plug, "Use a charger with enough power", "A weak, damaged or third-party charger may not keep up under load. Use one with at least the original wattage.");
            f.ActionText = "Find a charger"; f.ActionGlyph = Glyphs.Cart; f.Kind = FixKind.Url; f.Primary = true;
            f.Target = SiteLinks.Go("charger", SiteLinks.Machine(r.Machine));
            return f;
        }
        static Fix CopyCommand(Cause c, string glyph, string title, string detail, string command)
        {
            var f = Make(c, glyph, title, detail);
            // For copy cards, Target holds the command text itself rather than a program or
            // address.
            f.ActionText = "Copy command"; f.ActionGlyph = Glyphs.Copy; f.Kind = FixKind.Copy; f.Target = command;
            return f;
        }
    }
}
