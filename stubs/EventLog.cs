// Stand-in for the Windows Event Log (System.Diagnostics.Eventing.Reader) on a machine without
// Windows. A log is read from <folder>/<log name>.xml, where <folder> is named by the environment
// variable WINDOWS_STANDIN_DIR: the Event elements that `wevtutil qe System /f:RenderedXml`
// writes on Windows, one after another. The query's XPath is evaluated on each event: element
// steps with predicates, @attributes, and/or/parentheses, = and <= against a 'text' or whole-number
// literal, and timediff(@SystemTime) measured from now in milliseconds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        /// <summary>
        /// Only PathType.LogName exists in this stub and pathType is never stored, so path is
        /// always a log name looked up under WINDOWS_STANDIN_DIR; the real enum also has FilePath,
        /// which opens an exported log file.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string Query { get; }
        public bool ReverseDirection { get; set; }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }
        public object Value { get; }
    }

    public class EventRecord : IDisposable
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        private readonly XElement ev;

        internal EventRecord(XElement ev) { this.ev = ev; }

        private XElement Sys(string name) { return ev.Element(Ns + "System")?.Element(Ns + name); }

        private byte? Byte(string name)
        {
            byte b;
            var e = Sys(name);
            return e != null && byte.TryParse(e.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out b) ? b : (byte?)null;
        }

        public string ProviderName { get { return (string)Sys("Provider")?.Attribute("Name"); } }

        public int Id
        {
            get
            {
                int id;
                var e = Sys("EventID");
                return e != null && int.TryParse(e.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
            }
        }

        public byte? Level { get { return Byte("Level"); } }
        public byte? Version { get { return Byte("Version"); } }

        internal DateTime? SystemTime { get { return XPathFilter.Utc((string)Sys("TimeCreated")?.Attribute("SystemTime")); } }

        public DateTime? TimeCreated { get { return SystemTime?.ToLocalTime(); } }

        // The event as Windows gives it: the Event element without the rendered text.
        public string ToXml()
        {
            var copy = new XElement(ev);
            copy.Elements(Ns + "RenderingInfo").Remove();
            return copy.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Every value here is the element's text as a string. On Windows each property comes back
        /// with its own type instead, for example a UInt32 field as a uint or a GUID as a Guid.
        /// </summary>
        public IList<EventProperty> Properties
        {
            get
            {
                var data = ev.Element(Ns + "EventData");
                IEnumerable<XElement> items = data != null
                    ? data.Elements(Ns + "Data")
                    : (ev.Element(Ns + "UserData")?.Descendants().Where(x => !x.HasElements) ?? Enumerable.Empty<XElement>());
                return items.Select(x => new EventProperty(x.Value)).ToList();
            }
        }

        /// <summary>
        /// Returns the message already rendered into the export, or null when the export has none.
        /// Windows instead formats the message from the provider's message resources.
        /// </summary>
        public string FormatDescription()
        {
            return (string)ev.Element(Ns + "RenderingInfo")?.Element(Ns + "Message");
        }

        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        private readonly List<EventRecord> matches;
        private int next;

        /// <summary>
        /// The whole file is read and filtered once, here. The real reader pulls records from the
        /// live log as ReadEvent is called, so events written after construction can appear there
        /// but never here.
        /// </summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            if (eventQuery == null) throw new ArgumentNullException(nameof(eventQuery));
            var match = XPathFilter.Compile(eventQuery.Query, DateTime.UtcNow);
            var found = new List<EventRecord>();
            foreach (var ev in Load(eventQuery).Descendants(EventRecord.Ns + "Event").ToList())
            {
                ev.Remove();
                // The query's outermost step, *, selects the event itself from its own document.
                if (match(new XDocument(ev))) found.Add(new EventRecord(ev));
            }
            // Oldest first, as a log is read forward; the sort is stable, so ties keep file order.
            matches = found.OrderBy(r => r.SystemTime ?? DateTime.MinValue).ToList();
            if (eventQuery.ReverseDirection) matches.Reverse();
        }

        private static XElement Load(EventLogQuery q)
        {
            string dir = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir))
                throw new EventLogNotFoundException("The specified channel could not be found (WINDOWS_STANDIN_DIR is not set).");
            string file = System.IO.Path.Combine(dir, q.Path + ".xml");
            if (!File.Exists(file))
                throw new EventLogNotFoundException("The specified channel could not be found (" + file + " does not exist).");
            // The export is a run of Event elements with no single root, so one is added.
            string text = File.ReadAllText(file);
            text = Regex.Replace(text, @"^\s*<\?xml[^>]*\?>", "");
            try { return XElement.Parse("<Events>" + text + "</Events>"); }
            catch (XmlException e) { throw new EventLogException(file + " is not event XML: " + e.Message, e); }
        }

        public EventRecord ReadEvent()
        {
            return next < matches.Count ? matches[next++] : null;
        }

        public void Dispose() { }
    }

    // The XPath subset that event queries use, compiled into a test on one context node. Each
    // term selects values (child elements by local name, an attribute, or timediff) and is true
    // when any selected value passes its comparison, or, without one, when any exists.
    internal sealed class XPathFilter
    {
        private readonly List<string> tokens = new List<string>();
        private readonly DateTime now;
        private int pos;

        private XPathFilter(string text, DateTime nowUtc)
        {
            now = nowUtc;
            var m = Regex.Match(text, @"\G\s*(?:('[^']*')|(\d+)|([A-Za-z_][\w.\-]*)|(<=|[()\[\]@=*]))");
            int at = 0;
            while (m.Success && m.Length > 0)
            {
                string lit = m.Groups[1].Value;
                tokens.Add(lit.Length > 0 ? "'" + lit.Substring(1, lit.Length - 2) : m.Value.Trim());
                at = m.Index + m.Length;
                m = m.NextMatch();
            }
            if (text.Substring(at).Trim().Length > 0) throw Invalid();
        }

        public static Func<XContainer, bool> Compile(string xpath, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(xpath)) return c => true;
            var p = new XPathFilter(xpath, nowUtc);
            var f = p.Or();
            if (p.pos != p.tokens.Count) throw p.Invalid();
            return f;
        }

        internal static DateTime? Utc(string systemTime)
        {
            DateTime t;
            if (string.IsNullOrEmpty(systemTime) || !DateTime.TryParse(systemTime, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return null;
            return DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }

        private EventLogException Invalid()
        {
            return new EventLogException("The specified query is invalid (at token " + (pos + 1) + ").");
        }

        private string Peek() { return pos < tokens.Count ? tokens[pos] : null; }

        private bool Accept(string t)
        {
            if (Peek() != t) return false;
            pos++;
            return true;
        }

        private void Expect(string t) { if (!Accept(t)) throw Invalid(); }

        private string Name()
        {
            string t = Peek();
            if (t == null || !(char.IsLetter(t[0]) || t[0] == '_')) throw Invalid();
            pos++;
            return t;
        }

        private Func<XContainer, bool> Or()
        {
            var left = And();
            while (Accept("or"))
            {
                var l = left;
                var r = And();
                left = c => l(c) || r(c);
            }
            return left;
        }

        private Func<XContainer, bool> And()
        {
            var left = Term();
            while (Accept("and"))
            {
                var l = left;
                var r = Term();
                left = c => l(c) && r(c);
            }
            return left;
        }

        private Func<XContainer, bool> Term()
        {
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            Func<XContainer, IEnumerable<string>> values;
            if (Accept("@"))
            {
                string name = Name();
                values = c => c is XElement e && e.Attribute(name) != null ? new[] { e.Attribute(name).Value } : new string[0];
            }
            else if (Peek() == "timediff")
            {
                pos++;
                Expect("(");
                Expect("@");
                string name = Name();
                Expect(")");
                values = c =>
                {
                    DateTime? t = c is XElement e ? Utc((string)e.Attribute(name)) : null;
                    return t == null ? new string[0]
                        : new[] { (now - t.Value).TotalMilliseconds.ToString("R", CultureInfo.InvariantCulture) };
                };
            }
            else
            {
                string name = Accept("*") ? null : Name();
                Func<XContainer, bool> pred = null;
                if (Accept("["))
                {
                    pred = Or();
                    Expect("]");
                }
                Func<XContainer, IEnumerable<XElement>> step = c => c.Elements()
                    .Where(x => (name == null || x.Name.LocalName == name) && (pred == null || pred(x)));
                values = c => step(c).Select(x => x.Value);
            }

            string op = Peek();
            if (op != "=" && op != "<=")
                return c => values(c).Any();
            pos++;
            string lit = Peek();
            if (lit == null || !(lit[0] == '\'' || char.IsDigit(lit[0]))) throw Invalid();
            pos++;
            return c => values(c).Any(v => Compare(v, op, lit));
        }

        // A number literal compares numerically; a string literal compares as text for =.
        private static bool Compare(string value, string op, string lit)
        {
            if (lit[0] == '\'' && op == "=") return value == lit.Substring(1);
            double a, b;
            if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out a) ||
                !double.TryParse(lit.TrimStart('\''), NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                return false;
            return op == "=" ? a == b : a <= b;
        }
    }
}
