using System;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    internal static class Native {
        /// <summary>The vertical scroll bar's width at the given DPI.</summary>
        public static int ScrollBarWidth(float dpi) {
            return (int)Math.Round(SystemInformation.VerticalScrollBarWidth * dpi / 96f);
        }
    }
}
