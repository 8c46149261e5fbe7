/*
 * Reads Windows event log records into RawEvent objects, keeping each EventData value as a string.
 * Query builds an XPath filter limited to a number of past days. Read runs it newest first through
 * EventLogReader up to a record limit and hands each record to Convert, which prefers the record's
 * XML and falls back to its property list. Failures surface through Read's error text or as empty
 * fields rather than exceptions, and HexBytes decodes a Binary element into bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LanmeLio.CrashAnalyzer
{
    internal sealed class RawEvent
    {
        /// <summary>
        /// Named lookups ignore case, so Get("param1") and Get("Param1") find the same value.
        /// </summary>
        public RawEvent() { Data = new List<string>(); Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        public string Provider { get; set; }
        public int Id { get; set; }
        public int Level { get; set; }
        public int Version { get; set; }
        public DateTime Time { get; set; }
        public List<string> Data { get; private set; }        // positional EventData values
        public Dictionary<string, string> Named { get; private set; } // named EventData
        public string Binary { get; set; }                    // hex Binary element
        public string Message { get; set; }

        /// <summary>
        /// An out-of-range index returns null rather than throwing, so callers can probe optional
        /// positions.
        /// </summary>
        public string At(int i) { return i >= 0 && i < Data.Count ? Data[i] : null; }
        public string Get(string name)
        {
            string v;
            return Named.TryGetValue(name, out v) ? v : null;
        }
        /// <summary>
        /// Null, empty or unparsable text gives null. A 0x prefix is read as unsigned hex and
        /// reinterpreted as long, so 0xFFFFFFFFFFFFFFFF returns -1 with all 64 bits kept; other
        /// text is read as a decimal integer.
        /// </summary>
        public long? GetLong(string name)
        {
            string s = Get(name);
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            long r;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                ulong u;
                return ulong.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u) ? (long?)unchecked((long)u) : null;
            }
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? (long?)r : null;
        }
    }

    // Reads .evtx channels through the native EventLogReader. Each EventData
    // value is kept as a string, so 64-bit values such as the BugCheck
    // parameters stay exact.
    internal static class EventSource
    {
        /// <summary>
        /// EventData, Data, Binary and UserData are looked up in this namespace; without it the
        /// element lookups would match nothing.
        /// </summary>
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        public static string Query(string systemCondition, int days)
        {
            // timediff gives how many milliseconds ago each event was written, so days is
            // converted to that unit: 90 days gives 7776000000.
            long ms = (long)days * 86400000;
            // The caller's condition is parenthesised so an or inside it cannot escape the and
            // with the time test.
            return "*[System[(" + systemCondition + ") and TimeCreated[timediff(@SystemTime) <= " +
                   ms.ToString(CultureInfo.InvariantCulture) + "]]]";
        }

        /// <summary>
        /// Returns whatever was read even on failure; error is null on success and otherwise holds
        /// a short reason.
        /// </summary>
        public static List<RawEvent> Read(string log, string xpath, int max, bool wantMessage, out string error)
        {
            var list = new List<RawEvent>();
            error = null;
            try
            {
                var q = new EventLogQuery(log, PathType.LogName, xpath);
                q.ReverseDirection = true; // newest first
                using (var rdr = new EventLogReader(q))
                {
                    // max counts kept events only, so records that Convert drops do not use up the
                    // limit.
                    while (list.Count < max)
                    {
                        EventRecord rec;
                        // A read failure mid-stream ends the loop but keeps the events already
                        // collected.
                        try { rec = rdr.ReadEvent(); }
                        catch (EventLogException) { break; }
                        if (rec == null) break;
                        using (rec)
                        {
                            var ev = Convert(rec, wantMessage);
                            if (ev != null) list.Add(ev);
                        }
                    }
                }
            }
            catch (EventLogNotFoundException e) { error = "log not found (" + e.Message + ")"; }
            catch (UnauthorizedAccessException) { error = "access denied"; }
            catch (EventLogException e) { error = e.Message; }
            catch (InvalidOperationException e) { error = e.Message; }
            catch (ArgumentException e) { error = e.Message; }
            return list;
        }

        /// <summary>
        /// Returns null only when the header fields cannot be read; a missing level, version or
        /// time becomes 0 or DateTime.MinValue.
        /// </summary>
        private static RawEvent Convert(EventRecord rec, bool wantMessage)
        {
            var ev = new RawEvent();
            try
            {
                ev.Provider = rec.ProviderName;
                ev.Id = rec.Id;
                ev.Level = rec.Level == null ? 0 : rec.Level.Value;
                ev.Version = rec.Version == null ? 0 : rec.Version.Value;
                ev.Time = rec.TimeCreated == null ? DateTime.MinValue : rec.TimeCreated.Value;
            }
            catch (EventLogException) { return null; }

            string xml = null;
            try { xml = rec.ToXml(); }
            catch (EventLogException) { }
            catch (InvalidOperationException) { }

            // XML is preferred because it carries field names; Data values keep document order in
            // Data and are also indexed by their Name attribute when present.
            if (!string.IsNullOrEmpty(xml))
            {
                // Malformed XML is ignored, leaving Data and Named empty.
                try
                {
                    var doc = XElement.Parse(xml);
                    var data = doc.Element(Ns + "EventData");
                    if (data != null)
                    {
                        foreach (var d in data.Elements(Ns + "Data"))
                        {
                            string v = d.Value;
                            ev.Data.Add(v);
                            var name = d.Attribute("Name");
                            if (name != null && !string.IsNullOrEmpty(name.Value)) ev.Named[name.Value] = v;
                        }
                        var bin = data.Element(Ns + "Binary");
                        if (bin != null) ev.Binary = bin.Value;
                    }
                    else
                    {
                        // Events without EventData may use UserData instead; every leaf element is
                        // taken in document order under its local name, and a repeated name keeps
                        // the last value.
                        var ud = doc.Element(Ns + "UserData");
                        if (ud != null)
                            foreach (var c in ud.Descendants())
                                if (!c.HasElements) { ev.Data.Add(c.Value); ev.Named[c.Name.LocalName] = c.Value; }
                    }
                }
                catch (XmlException) { }
            }
            else
            {
                // Without XML only positional values exist, converted to invariant-culture
                // strings, and Named stays empty.
                try
                {
                    foreach (var p in rec.Properties)
                        ev.Data.Add(p.Value == null ? null : System.Convert.ToString(p.Value, CultureInfo.InvariantCulture));
                }
                catch (EventLogException) { }
            }

            // The formatted message is fetched only on request, and any failure leaves Message
            // null.
            if (wantMessage)
            {
                try { ev.Message = rec.FormatDescription(); }
                catch (EventLogException) { }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
            }
            return ev;
        }

        /// <summary>
        /// Returns null for null, empty, odd-length or non-hex input; otherwise each pair of
        /// characters becomes one byte, so 0A1B gives 0x0A, 0x1B.
        /// </summary>
        public static byte[] HexBytes(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                byte v;
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return null;
                b[i] = v;
            }
            return b;
        }
    }
}
