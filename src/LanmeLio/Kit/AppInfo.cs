namespace LanmeLio.Kit {
    internal static class AppInfo {
        public const string ProductName = "Crash Analyzer";
        private const string Site = "https://lanmelio.com";

        /// <summary>A page on the site, e.g. SiteUrl("/apps/crash-analyzer").</summary>
        public static string SiteUrl(string path) { return Site + path; }
    }
}
