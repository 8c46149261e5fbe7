using System;
using System.Text.RegularExpressions;

namespace LanmeLio.Kit {
    /// <summary>Keeps the user's and the computer's names out of what is shown and exported.</summary>
    internal static class Privacy {
        /// <summary>
        /// Replaces the names wherever they stand as a whole word, in any case:
        /// "C:\Users\anna\app.exe" becomes "C:\Users\[user]\app.exe".
        /// </summary>
        public static string Mask(string text) {
            if (string.IsNullOrEmpty(text)) return text;
            text = Replace(text, Environment.UserName, "[user]");
            return Replace(text, Environment.MachineName, "[computer]");
        }

        private static string Replace(string text, string name, string placeholder) {
            if (string.IsNullOrEmpty(name)) return text;
            return Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])", placeholder,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
