namespace LanmeLio.CrashAnalyzer {
    }
