// Stand-in for WMI (System.Management) on a machine without Windows. Instances are read from
// <folder>/wmi.xml, where <folder> is named by the environment variable WINDOWS_STANDIN_DIR:
//
//   <wmi>
//     <instance namespace="root\cimv2" class="Win32_PhysicalMemory">
//       <Capacity type="uint64">8589934592</Capacity>
//       <Speed type="uint32">3200</Speed>
//     </instance>
//   </wmi>
//
// One child per property. The optional type attribute is the CIM type (uint8 to uint64, sint8 to
// sint64, real32, real64, boolean, char16, string, datetime); without it the value is a string.
// An empty element is null unless its type is string or datetime. Queries of the form
// SELECT a, b FROM Class are run on the instances of that class in the scope's namespace; a
// property an instance lacks reads as null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
        public ManagementException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { NamespacePath = path; }
        internal string NamespacePath { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        internal string QueryString { get; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> items;
        internal PropertyDataCollection(List<PropertyData> items) { this.items = items; }
        public IEnumerator<PropertyData> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>
    /// This stub has no indexer by property name, unlike the real ManagementBaseObject, so a value
    /// can only be found by walking Properties.
    /// </summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(List<PropertyData> props) { Properties = new PropertyDataCollection(props); }

        public PropertyDataCollection Properties { get; }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> items;
        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }
        public IEnumerator<ManagementBaseObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        /// <summary>
        /// options is ignored, so its Timeout has no effect here; the real searcher stops waiting
        /// for results once the timeout passes.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only a list of named properties is accepted. SELECT *, WHERE clauses and other WQL
            // that the real searcher runs throw "Invalid query" here.
            var m = Regex.Match(query?.QueryString ?? "",
                @"^\s*SELECT\s+(\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            string[] wanted = m.Groups[1].Value.Split(',').Select(x => x.Trim()).ToArray();
            string cls = m.Groups[2].Value;
            string ns = Namespace(scope?.NamespacePath);

            var all = Load();
            if (ns != @"root\cimv2" && ns != @"root\wmi" && !all.Any(x => x.Key == ns))
                throw new ManagementException("Invalid namespace");

            var found = new List<ManagementBaseObject>();
            foreach (var inst in all.Where(x => x.Key == ns))
            {
                var el = inst.Value;
                if (!string.Equals((string)el.Attribute("class"), cls, StringComparison.OrdinalIgnoreCase)) continue;
                var props = new List<PropertyData>();
                foreach (var w in wanted)
                {
                    var p = el.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, w, StringComparison.OrdinalIgnoreCase));
                    props.Add(p == null ? new PropertyData(w, null) : new PropertyData(p.Name.LocalName, Value(p)));
                }
                found.Add(new ManagementBaseObject(props));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }

        // "root/CIMV2" and "root\cimv2" name one namespace.
        private static string Namespace(string path)
        {
            return (path ?? "").Trim().Replace('/', '\\').Trim('\\').ToLowerInvariant();
        }

        // Every instance in the file, keyed by its normalised namespace.
        private static List<KeyValuePair<string, XElement>> Load()
        {
            string dir = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir)) throw new ManagementException("WMI is not available (WINDOWS_STANDIN_DIR is not set)");
            string file = Path.Combine(dir, "wmi.xml");
            if (!File.Exists(file)) throw new ManagementException("WMI is not available (" + file + " does not exist)");
            try
            {
                return XElement.Load(file).Elements("instance")
                    .Select(x => new KeyValuePair<string, XElement>(Namespace((string)x.Attribute("namespace")), x)).ToList();
            }
            catch (XmlException e) { throw new ManagementException(file + " is not valid XML: " + e.Message, e); }
        }

        private static Type ClrType(string type, XElement p)
        {
            switch (type)
            {
                case "string": case "datetime": return typeof(string);
                case "boolean": return typeof(bool);
                case "char16": return typeof(char);
                case "uint8": return typeof(byte);
                case "sint8": return typeof(sbyte);
                case "uint16": return typeof(ushort);
                case "sint16": return typeof(short);
                case "uint32": return typeof(uint);
                case "sint32": return typeof(int);
                case "uint64": return typeof(ulong);
                case "sint64": return typeof(long);
                case "real32": return typeof(float);
                case "real64": return typeof(double);
            }
            throw new ManagementException("wmi.xml: unknown type '" + type + "' for " + p.Name.LocalName);
        }

        private static object Value(XElement p)
        {
            string type = ((string)p.Attribute("type") ?? "string").Trim().ToLowerInvariant();
            var t = ClrType(type, p);
            if (t == typeof(string)) return p.Value;
            string text = p.Value.Trim();
            if (text.Length == 0) return null;
            if (t == typeof(char)) return text[0];
            if (t == typeof(bool)) return XmlConvert.ToBoolean(text.ToLowerInvariant());
            try { return Convert.ChangeType(text, t, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw new ManagementException("wmi.xml: '" + text + "' is not a " + type + " for " + p.Name.LocalName, e);
            }
        }
    }

    public static class ManagementDateTimeConverter
    {
        // CIM datetime "yyyyMMddHHmmss.ffffff+UUU": a time at UUU minutes east of UTC (west with
        // '-'), returned as local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            Func<int, int, int> num = (start, len) =>
                int.Parse(dmtfDate.Substring(start, len), NumberStyles.None, CultureInfo.InvariantCulture);
            var t = new DateTime(num(0, 4), num(4, 2), num(6, 2), num(8, 2), num(10, 2), num(12, 2), DateTimeKind.Unspecified)
                .AddTicks(num(15, 6) * 10L);
            int minutes = num(22, 3) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(t.AddMinutes(-minutes), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
