using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Kit {
    /// <summary>
    /// Links to the site's guides and shopping pages. The privacy text promises that they carry only
    /// part details and the PC model, so nothing else may be put into them.
    /// </summary>
    internal static class SiteLinks {
        /// <summary>Pairs of key and value; pairs whose value is empty are left out.</summary>
        public static Dictionary<string, string> P(params string[] keyValues) {
            var d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                if (!string.IsNullOrEmpty(keyValues[i + 1])) d[keyValues[i]] = keyValues[i + 1];
            return d;
        }

        /// <summary>The PC's maker and model, or no pairs when they are unknown.</summary>
        public static Dictionary<string, string> Machine(MachineInfo m) {
            return m == null ? P() : P("maker", m.Maker, "model", m.Model);
        }

        /// <summary>The site's page for a kind of link, with the values escaped in the query.</summary>
        public static string Go(string kind, Dictionary<string, string> values) {
            string url = AppInfo.SiteUrl("/go/" + Uri.EscapeDataString(kind));
            var pairs = (values ?? P()).Where(kv => !string.IsNullOrEmpty(kv.Value))
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)).ToArray();
            return pairs.Length == 0 ? url : url + "?" + string.Join("&", pairs);
        }
    }
}
