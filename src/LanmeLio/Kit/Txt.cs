using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LanmeLio.Kit {
    /// <summary>
    /// The short wording every card and report uses. Invariant culture throughout, so the text reads
    /// the same on every system locale.
    /// </summary>
    internal static class Txt {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>"1 crash", "3 crashes", "0 crashes".</summary>
        public static string Count(int n, string one, string many) {
            return n.ToString(C) + " " + (n == 1 ? one : many);
        }

        /// <summary>"once", "twice", "3 times".</summary>
        public static string Times(int n) {
            return n == 1 ? "once" : n == 2 ? "twice" : n.ToString(C) + " times";
        }

        /// <summary>A moment: "Today 21:47", "Yesterday 08:05", "Nov 14, 21:47", "Nov 14 2025, 21:47".</summary>
        public static string When(DateTime t, DateTime now) {
            return Date(t, now, "Today", "Yesterday") + (t.Date >= now.Date.AddDays(-1) ? " " : ", ") + t.ToString("HH:mm", C);
        }

        /// <summary>A day: "today", "yesterday", "Nov 14", "Nov 14 2025".</summary>
        public static string Date(DateTime t, DateTime now) {
            return Date(t, now, "today", "yesterday");
        }

        private static string Date(DateTime t, DateTime now, string today, string yesterday) {
            if (t.Date == now.Date) return today;
            if (t.Date == now.Date.AddDays(-1)) return yesterday;
            return t.ToString(t.Year == now.Year ? "MMM d" : "MMM d yyyy", C);
        }

        /// <summary>One of several times in a list: "Nov 14 21:47".</summary>
        public static string Time(DateTime t) { return t.ToString("MMM d HH:mm", C); }

        /// <summary>A 64-bit value as Windows writes bug check parameters: "0xFFFFD50C8D2E4010".</summary>
        public static string Hex64(ulong v) { return "0x" + v.ToString("X16", C); }

        /// <summary>
        /// "Intel(R) Core(TM) i7-10700K CPU @ 3.80GHz" becomes "Intel Core i7-10700K": trademarks,
        /// "CPU" and the clock speed say nothing about which part it is.
        /// </summary>
        public static string Cpu(string name) {
            if (name == null) return null;
            string s = Regex.Replace(name, @"\((R|TM)\)|@.*$|\bCPU\b", " ", RegexOptions.IgnoreCase);
            return Regex.Replace(s, @"\s+", " ").Trim();
        }
    }
}
