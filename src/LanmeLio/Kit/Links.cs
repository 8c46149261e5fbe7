/*
 * Hands a URL to the shell and, when one of three start-up exceptions is caught, shows a warning
 * box that repeats the URL and the error text.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    internal static class Links {
        /// <summary>Opens the URL in the default browser; a failure is shown on the owner.</summary>
        public static void Open(IWin32Window owner, string url) {
            try {
                // The empty using block disposes the returned Process handle at once;
                // Process.Start may return null, which using accepts.
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            } catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException
                                        || e is System.IO.FileNotFoundException) {
                MessageBox.Show(owner, "Could not open the browser.\n\n" + url + "\n\n" + e.Message, AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
