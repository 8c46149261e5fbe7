/*
 * Turns one Incident into the text pieces the UI shows: a badge tone, a short kind name, a title,
 * a summary sentence, coloured chips and a list of technical detail lines. EventExplanations does
 * the same for a whole ScanResult, as a short glossary of event sources. The per-incident methods
 * branch on Incident.Kind, and their default branches take whatever kinds are not listed. Nothing
 * is shared between calls, so they can run in any order. Details is the only one that takes the
 * current time, which it passes to Txt.When for relative timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer
{
    // Turns the per-incident detail into the wording shown in the UI.
    internal static class Explain
    {
        // The coloured badge per incident type.
        public static Tone ToneOf(Incident i)
        {
            switch (i.Kind)
            {
                // A blue screen whose Cause is Manual gets the Info badge instead of Bad; every
                // other blue screen is Bad.
                case IncidentKind.BlueScreen:      return i.Cause == Cause.Manual ? Tone.Info : Tone.Bad;
                case IncidentKind.HardwareError:   return Tone.Bad;
                case IncidentKind.Shutdown:        return Tone.Warn;
                case IncidentKind.DriverReset:     return Tone.Warn;
                case IncidentKind.DiskWarning:     return Tone.Warn;
                // This branch also takes any kind not listed above, since only five kinds are
                // matched explicitly.
                default:                           return Tone.Info;  // a corrected hardware error
            }
        }

        /// <summary>
        /// A short label for the kind. Unlike Title, the Shutdown label looks only at PowerButton
        /// and ignores DuringSleep.
        /// </summary>
        public static string KindName(Incident i)
        {
            switch (i.Kind)
            {
                case IncidentKind.BlueScreen:      return "Blue screen";
                case IncidentKind.Shutdown:        return i.PowerButton ? "Forced power-off" : "Unexpected shutdown";
                case IncidentKind.HardwareError:   return "Fatal hardware error";
                case IncidentKind.DriverReset:     return i.Cause == Cause.Graphics ? "Display driver reset" : "Driver problem";
                case IncidentKind.HardwareWarning: return "Corrected hardware error";
                default:                           return "Disk warning";
            }
        }

        public static string Title(Incident i)
        {
            // The repeat suffix is built only when Count > 1; for example, Count 3 gives " · " +
            // Txt.Times(3). Only the DriverReset, HardwareWarning and default titles append it, so
            // blue screen, shutdown and fatal hardware titles never show a count.
            string rep = i.Count > 1 ? " · " + Txt.Times(i.Count) : "";
            switch (i.Kind)
            {
                case IncidentKind.BlueScreen:
                    return "Blue screen · " + StopCodes.Name(i.StopCode);

                case IncidentKind.Shutdown:
                    // PowerButton is tested first, so an incident with both PowerButton and
                    // DuringSleep set reads as a power-button shutdown.
                    return i.PowerButton   ? "Turned off with the power button"
                         : i.DuringSleep   ? "Lost power during sleep"
                         :                   "Unexpected shutdown";

                case IncidentKind.HardwareError:
                    return "Fatal hardware error · " + (i.Component ?? "hardware");

                case IncidentKind.DriverReset:
                    // A graphics reset gets fixed wording; any other driver reset is named by its
                    // stop code.
                    return (i.Cause == Cause.Graphics ? "Display driver stopped responding" : "Driver problem · " + StopCodes.Name(i.StopCode)) + rep;

                case IncidentKind.HardwareWarning:
                    return "Corrected hardware error · " + (i.Component ?? "hardware") + rep;

                default:
                    return "Disk warning · " + (i.Component ?? "drive") + rep;
            }
        }

        /// <summary>
        /// Blue screens and non-graphics driver resets reuse the stop code's meaning, and the
        /// driver case adds that Windows kept running. The default kind passes its Component to
        /// DiskSummary as the disk warning kind.
        /// </summary>
        public static string Summary(Incident i)
        {
            switch (i.Kind)
            {
                case IncidentKind.BlueScreen:
                    return StopCodes.Meaning(i.StopCode);

                case IncidentKind.Shutdown:
                    if (i.PowerButton)
                        return "Windows did not shut down properly and the power button was used, so the PC had probably stopped responding (frozen). No blue screen was recorded.";
                    if (i.DuringSleep)
                        return "Windows lost power while going to sleep or waking up. No blue screen was recorded.";
                    return "Windows stopped without shutting down properly and no blue screen was recorded — usually a power loss, overheating or a reset button.";

                case IncidentKind.HardwareError:
                    // Component is lower-cased so it reads mid-sentence, e.g. "Processor" becomes
                    // "The processor reported…". A null Component falls back to "hardware".
                    return "The " + (i.Component ?? "hardware").ToLowerInvariant() + " reported an error it could not correct, so Windows had to stop.";

                case IncidentKind.DriverReset:
                    if (i.Cause == Cause.Graphics)
                        return "The screen froze or went black for a moment, then Windows restarted the graphics driver. No restart was needed.";
                    return StopCodes.Meaning(i.StopCode) + " Windows kept running.";

                case IncidentKind.HardwareWarning:
                    return "The " + (i.Component ?? "hardware").ToLowerInvariant() + " reported an error and fixed it. An occasional one is harmless; many of them can mean overheating, an unstable overclock or ageing hardware.";

                default:
                    return DiskSummary(i.Component);
            }
        }

        // The summary per kind of disk warning; any other kind is a controller reset.
        private static string DiskSummary(string kind)
        {
            // The match is exact and case-sensitive, so any other spelling and a null kind both
            // land on the controller-reset text.
            switch (kind)
            {
                case "Bad block":              return "A drive reported a block it could not read. One can be a fluke; more of them mean the drive is failing — back up your files.";
                case "Paging error":           return "Windows could not read or write the page file on a drive. This often comes before a crash on a failing drive.";
                case "Read or write retried":  return "A drive needed several tries to read or write. Common with failing drives, loose cables or flaky USB connections.";
                case "File system corruption": return "Windows found damaged file system structures on a drive. A disk check can repair them; repeated damage points to a failing drive.";
                case "Volume needs repair":    return "Windows marked a drive as needing a repair scan.";
                default:                       return "The storage controller had to reset a drive that stopped responding. Often a firmware, driver or cable problem.";
            }
        }

        // The colour-coded facts for one incident.
        public static List<KeyValuePair<string, Tone>> Chips(Incident i)
        {
            // Chips are added in display order: identifying facts first, then the cause, then any
            // optional driver or flag chips.
            var c = new List<KeyValuePair<string, Tone>>();
            switch (i.Kind)
            {
                case IncidentKind.BlueScreen:
                    c.Add(new KeyValuePair<string, Tone>(StopCodes.Hex(i.StopCode), Tone.Neutral));
                    c.Add(new KeyValuePair<string, Tone>(Causes.Name(i.Cause), Tone.Bad));
                    // A driver chip is added only when a driver name is known and Drivers.IsKernel
                    // says it is not a kernel driver.
                    if (!string.IsNullOrEmpty(i.Driver) && !Drivers.IsKernel(i.Driver))
                        c.Add(new KeyValuePair<string, Tone>(i.Driver, Tone.Info));
                    break;

                case IncidentKind.Shutdown:
                    c.Add(new KeyValuePair<string, Tone>("No blue screen", Tone.Neutral));
                    c.Add(new KeyValuePair<string, Tone>(Causes.Name(i.Cause), Tone.Warn));
                    if (i.PowerButton) c.Add(new KeyValuePair<string, Tone>("Power button", Tone.Warn));
                    if (i.DuringSleep) c.Add(new KeyValuePair<string, Tone>("During sleep", Tone.Warn));
                    break;

                case IncidentKind.HardwareError:
                    c.Add(new KeyValuePair<string, Tone>(Causes.Name(i.Cause), Tone.Bad));
                    break;

                case IncidentKind.DriverReset:
                    c.Add(new KeyValuePair<string, Tone>("Recovered", Tone.Good));
                    // Driver resets show the driver whenever one is known, with no kernel-driver
                    // filter.
                    if (!string.IsNullOrEmpty(i.Driver)) c.Add(new KeyValuePair<string, Tone>(i.Driver, Tone.Info));
                    break;

                case IncidentKind.HardwareWarning:
                    c.Add(new KeyValuePair<string, Tone>("Corrected", Tone.Good));
                    break;

                default:
                    // The default kind gets only a generic "Drive" chip, because the specific disk
                    // warning kind is already in the title.
                    c.Add(new KeyValuePair<string, Tone>("Drive", Tone.Warn));
                    break;
            }
            return c;
        }

        // The technical facts for the expandable panel.
        public static List<string> Details(Incident i, DateTime now)
        {
            var d = new List<string>();

            // Stop-code lines appear for every blue screen, and for driver resets only when a
            // nonzero stop code was recorded. For driver resets the line is prefixed "Live
            // report:" instead of "Stop code:".
            if (i.Kind == IncidentKind.BlueScreen || (i.Kind == IncidentKind.DriverReset && i.StopCode != 0))
            {
                d.Add((i.Kind == IncidentKind.DriverReset ? "Live report: " : "Stop code: ") + StopCodes.Full(i.StopCode) + " " + StopCodes.Name(i.StopCode));
                if (i.HasParams)
                    d.Add("Parameters: " + string.Join(", ", i.Params.Select(Txt.Hex64).ToArray()));

                // Find can return null for a code it does not know, and then the "Typical causes"
                // line is left out.
                var sc = StopCodes.Find(i.StopCode);
                if (sc != null) d.Add("Typical causes: " + sc.TypicalCauses);
            }

            if (!string.IsNullOrEmpty(i.Driver))
            {
                // Only blue screens get the DriverHow explanation and the "(best effort)" tag.
                string how = i.DriverHow, name = Drivers.Label(i.Driver);
                d.Add(i.Kind == IncidentKind.BlueScreen
                    ? "Driver: " + name + (string.IsNullOrEmpty(how) ? "" : " — " + how) + " (best effort)"
                    : "Driver: " + name);
            }

            // Drops the main driver from the stack list, ignoring case, and keeps at most four
            // others. For example, with Driver "abc.sys", a stack entry "ABC.SYS" is skipped.
            var onStack = i.StackDrivers.Where(x => !string.Equals(x, i.Driver, StringComparison.OrdinalIgnoreCase)).Take(4).ToList();
            if (onStack.Count > 0) d.Add("Also on the crash stack: " + string.Join(", ", onStack.ToArray()));

            // A blue screen with no driver is reported in two ways. If there is no dump file or no
            // DumpTime, the dump counts as not read. Otherwise the dump was read and no
            // third-party driver turned up in it.
            if (i.Kind == IncidentKind.BlueScreen && string.IsNullOrEmpty(i.Driver))
                d.Add(string.IsNullOrEmpty(i.DumpFile) || !i.DumpTime.HasValue
                    ? "Driver: not known — the crash dump was not read."
                    : "Driver: no third-party driver found in the crash dump (best effort).");

            if (i.Component != null && i.Kind == IncidentKind.BlueScreen)
                d.Add("Hardware error from: " + i.Component);

            // Times are listed for repeated incidents, and always for the three kinds that usually
            // repeat. They are sorted oldest first and cut at twelve. For example, 15 times show
            // the earliest 12 followed by " …".
            if (i.Count > 1 || i.Kind == IncidentKind.DriverReset || i.Kind == IncidentKind.HardwareWarning || i.Kind == IncidentKind.DiskWarning)
                d.Add("Times: " + string.Join(", ", i.Times.OrderBy(t => t).Take(12).Select(Txt.Time).ToArray())
                      + (i.Times.Count > 12 ? " …" : ""));

            // Driver resets skip the last-sign-of-life line.
            if (i.LastAlive.HasValue && i.Kind != IncidentKind.DriverReset)
                d.Add("Last sign of life: " + Txt.When(i.LastAlive.Value, now));
            if (i.PowerButtonTime.HasValue)
                d.Add("Power button pressed: " + Txt.When(i.PowerButtonTime.Value, now));
            // The restart time is shown only for incidents flagged IsCrash.
            if (i.RestartTime.HasValue && i.IsCrash)
                d.Add("Windows started again: " + Txt.When(i.RestartTime.Value, now));

            if (!string.IsNullOrEmpty(i.DumpFile))
                d.Add("Crash dump: " + Privacy.Mask(i.DumpFile) + (i.DumpTime.HasValue ? "" : " (not read)"));

            // Notes are added unchanged, and the list of sources comes last.
            foreach (var n in i.Notes) d.Add(n);
            if (i.Sources.Count > 0) d.Add("Found in: " + string.Join(", ", i.Sources.ToArray()));

            return d;
        }

        // Short explanations of the Windows events seen in the incidents.
        public static List<KeyValuePair<string, string>> EventExplanations(ScanResult r)
        {
            // Each explanation is added at most once, however many incidents match, and always in
            // this fixed order. Kernel-Power 41 relies on the HasKernelPower flag. The next two
            // match exact source strings, and WHEA-Logger matches any source that starts with that
            // prefix.
            var seen = new List<KeyValuePair<string, string>>();
            if (r.Incidents.Any(i => i.HasKernelPower))
                seen.Add(new KeyValuePair<string, string>("Kernel-Power 41", "Windows started again without a clean shutdown. It is logged after every crash, power loss or hard reset — on its own it does not say why."));
            if (r.Incidents.Any(i => i.Sources.Contains("EventLog 6008")))
                seen.Add(new KeyValuePair<string, string>("Event 6008", "\"The previous system shutdown was unexpected\" — the time shows when Windows was last known to be running."));
            if (r.Incidents.Any(i => i.Sources.Contains("Display 4101")))
                seen.Add(new KeyValuePair<string, string>("Display 4101", "The graphics driver stopped responding and was restarted (TDR). If it can't recover, you get VIDEO_TDR_FAILURE."));
            if (r.Incidents.Any(i => i.Sources.Any(s => s.StartsWith("WHEA-Logger", StringComparison.Ordinal))))
                seen.Add(new KeyValuePair<string, string>("WHEA-Logger", "Windows Hardware Error Architecture: the processor, memory or PCIe bus reported a hardware error."));
            return seen;
        }
    }
}
