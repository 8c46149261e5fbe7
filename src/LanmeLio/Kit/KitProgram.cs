using System;
using System.Globalization;
using System.IO;

namespace LanmeLio.Kit {
    /// <summary>Command-line options and the error log.</summary>
    internal static class KitProgram {
        public static bool HasFlag(string[] args, string flag) {
            if (args == null) return false;
            foreach (string a in args) if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>The value after the option, or null when the option is absent or comes last.</summary>
        public static string Option(string[] args, string name) {
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Appends the time and the exception to a log in the user's local application data. Called
        /// from error paths, so it never throws.
        /// </summary>
        public static void LogError(Exception e) {
            try {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanmeLio", AppInfo.ProductName);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "errors.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + e + Environment.NewLine);
            } catch (Exception) {
                // Nowhere left to report a failure to log.
            }
        }
    }
}
