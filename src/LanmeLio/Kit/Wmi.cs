using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;

namespace LanmeLio.Kit {
    /// <summary>
    /// WMI queries as plain rows. WMI fails in many ways (service off, namespace missing on older
    /// Windows, access denied, time-outs); every one of them gives an empty list.
    /// </summary>
    internal static class Wmi {
        public static List<Dictionary<string, object>> Query(string ns, string wql, int timeoutMs) {
            var rows = new List<Dictionary<string, object>>();
            try {
                var options = new EnumerationOptions { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql), options))
                using (ManagementObjectCollection results = searcher.Get()) {
                    foreach (ManagementBaseObject o in results) {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                        rows.Add(row);
                    }
                }
            } catch (Exception e) when (e is ManagementException || e is COMException || e is UnauthorizedAccessException
                                        || e is TimeoutException || e is InvalidOperationException || e is ArgumentException) {
                rows.Clear();
            }
            return rows;
        }

        public static string Str(Dictionary<string, object> row, string name) {
            object v;
            return row.TryGetValue(name, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>A number, or numeric text; null when the value is missing or not a whole number.</summary>
        public static long? Long(Dictionary<string, object> row, string name) {
            long n;
            string s = Str(row, name);
            return s != null && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (long?)null;
        }
    }
}
