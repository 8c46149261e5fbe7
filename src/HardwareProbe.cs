/*
 * Gathers a machine's hardware details from WMI queries into one HardwareInfo: the chosen graphics
 * adapter and its driver, the memory modules, the disk holding Windows, and on laptops the panel
 * size and battery capacity. Collect runs each probe in turn, and each probe writes only its own
 * fields on the shared HardwareInfo. Exceptions are logged per probe, so one failing query leaves
 * only that probe's fields unset. Several probes fall back to MachineInfo values when WMI returns
 * nothing usable. EstimatePower runs last because it reads the CPU and GPU names set before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.CrashAnalyzer
{
    // What the machine physically is: the graphics driver details and the
    // specifications list a report carries.
    static class HardwareProbe
    {
        // Each probe fails on its own; whatever it could not read stays unset.
        public static HardwareInfo Collect(MachineInfo m)
        {
            var h = new HardwareInfo();
            // The CPU name comes from MachineInfo, not WMI. With no MachineInfo it stays null, and
            // CpuWatts later treats that as the lowest tier, 95 W.
            h.CpuName = m == null ? null : Txt.Cpu(m.CpuName);

            try { Gpu(h); } catch (Exception e) { KitProgram.LogError(e); }
            try { Ram(h, m); } catch (Exception e) { KitProgram.LogError(e); }
            try { Disk(h, m); } catch (Exception e) { KitProgram.LogError(e); }
            // A null MachineInfo counts as a desktop, so screen and battery are skipped.
            if (m != null && m.IsLaptop)
            {
                try { Screen(h); } catch (Exception e) { KitProgram.LogError(e); }
                try { Battery(h); } catch (Exception e) { KitProgram.LogError(e); }
            }
            // This runs after the probes so it sees whatever GpuName they set. A missing name only
            // adds 0 W for the GPU.
            EstimatePower(h, m != null && m.IsLaptop);
            return h;
        }

        // ---------------------------------------------------------------- GPU
        // Choose the *best* adapter, not the first one WMI lists.
        static void Gpu(HardwareInfo h)
        {
            var rows = Wmi.Query(@"root\cimv2",
                "SELECT Name, AdapterCompatibility, DriverVersion, DriverDate FROM Win32_VideoController",
                10000);
            Dictionary<string, object> best = null;
            int bestScore = -1;
            // Each adapter gets a score: 3 for NVIDIA or Radeon RX / Arc names, 2 for other AMD, 1
            // for Intel, 0 otherwise. The strict > keeps the earlier row on a tie, and any row
            // beats the starting -1. For example, an Intel iGPU (1) plus an NVIDIA card (3) picks
            // the NVIDIA card in either order.
            foreach (var r in rows)
            {
                string n = (Wmi.Str(r, "Name") ?? "").ToLowerInvariant();
                string c = (Wmi.Str(r, "AdapterCompatibility") ?? "").ToLowerInvariant();
                int s = 0;
                // This test comes first, so a virtual or remote adapter scores 0 even if its
                // vendor string names a discrete brand.
                if (n.Contains("basic display") || n.Contains("remote display") || n.Contains("virtual") || n.Contains("mirror")) s = 0;
                else if (c.Contains("nvidia") || n.Contains("nvidia") || n.Contains("radeon rx") || n.Contains("arc a") || n.Contains("arc b")) s = 3;
                else if (c.Contains("advanced micro") || c.Contains("amd") || c.Contains("ati")) s = 2;
                else if (c.Contains("intel")) s = 1;
                if (s > bestScore) { bestScore = s; best = r; }
            }
            // Null only when the query returned no rows.
            if (best == null) return;

            h.GpuName = Clean(Wmi.Str(best, "Name"));
            h.GpuDriverVersion = Wmi.Str(best, "DriverVersion");
            h.GpuDriverDate = CimDate(Wmi.Str(best, "DriverDate"));
            // Vendor is matched on compatibility text plus name, so a Radeon-named card with an
            // empty compatibility string still maps to AMD. Intel gets no kernel driver name.
            string vendor = ((Wmi.Str(best, "AdapterCompatibility") ?? "") + " " + (h.GpuName ?? "")).ToLowerInvariant();
            if (vendor.Contains("nvidia")) { h.GpuVendor = "NVIDIA"; h.GpuKernelDriver = "nvlddmkm.sys"; }
            else if (vendor.Contains("advanced micro") || vendor.Contains("amd") || vendor.Contains("radeon") || vendor.Contains("ati ")) { h.GpuVendor = "AMD"; h.GpuKernelDriver = "amdkmdag.sys"; }
            else if (vendor.Contains("intel")) { h.GpuVendor = "Intel"; }
        }

        // ---------------------------------------------------------------- RAM
        // SMBIOSMemoryType is 26 for DDR4; MemoryType is the older fallback.
        static void Ram(HardwareInfo h, MachineInfo m)
        {
            var rows = Wmi.Query(@"root\cimv2",
                "SELECT Capacity, SMBIOSMemoryType, MemoryType, FormFactor, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory",
                10000);
            // With no module rows, the total from MachineInfo is used and the type, form, speed
            // and module fields stay unset.
            if (rows.Count == 0) { if (m != null) h.RamTotalBytes = m.TotalRamBytes; return; }

            long total = 0;
            var caps = new List<long>();
            int speed = 0, baseSpeed = 0;
            string type = null, form = null;
            foreach (var r in rows)
            {
                long cap = Wmi.Long(r, "Capacity") ?? 0;
                // Modules with missing or zero capacity are skipped entirely, so they add to
                // neither the count nor the speeds.
                if (cap <= 0) continue;
                total += cap; caps.Add(cap);
                int sp = (int)(Wmi.Long(r, "Speed") ?? 0);
                int cfg = (int)(Wmi.Long(r, "ConfiguredClockSpeed") ?? 0);
                baseSpeed = Math.Max(baseSpeed, sp);
                // speed is the highest rated or configured value across modules; baseSpeed uses
                // only the rated Speed.
                speed = Math.Max(speed, Math.Max(sp, cfg));
                // Type and form come from the first module that yields one. SMBIOSMemoryType is
                // tried before MemoryType, and an unknown code gives null, so the next source or
                // module is tried.
                if (type == null) type = MemType((int)(Wmi.Long(r, "SMBIOSMemoryType") ?? 0)) ?? MemType((int)(Wmi.Long(r, "MemoryType") ?? 0));
                if (form == null)
                {
                    long ff = Wmi.Long(r, "FormFactor") ?? 0;
                    if (ff == 8) form = "dimm"; else if (ff == 12) form = "sodimm";
                }
            }
            // Laptops with no recognised form factor default to SO-DIMM.
            if (form == null && m != null && m.IsLaptop) form = "sodimm";
            if (type != null && type.StartsWith("LPDDR", StringComparison.Ordinal)) form = null; // soldered, no machine answer
            h.RamTotalBytes = total > 0 ? total : (m == null ? 0 : m.TotalRamBytes);
            h.RamType = type;
            h.RamForm = form;
            h.RamSpeed = speed;
            h.RamBaseSpeed = baseSpeed; // the module's rated speed
            h.RamModules = caps.Count;
            // This is the largest single module, not the total. For example, two 17179869184-byte
            // modules give 16.
            if (caps.Count > 0) h.RamModuleGb = (int)Math.Round(caps.Max() / (1024.0 * 1024 * 1024));
        }

        /// <summary>
        /// Maps memory type codes to labels. Any other code returns null so the caller can fall
        /// back.
        /// </summary>
        static string MemType(int t)
        {
            switch (t)
            {
                case 0x14: return "DDR";
                case 0x15: return "DDR2";
                case 0x18: return "DDR3";
                case 0x1A: return "DDR4";
                case 0x1D: return "LPDDR3";
                case 0x1E: return "LPDDR4";
                case 0x22: return "DDR5";
                case 0x23: return "LPDDR5";
            }
            return null;
        }

        // ---------------------------------------------------------------- disk
        // The Windows drive only; the partition class holds the drive letter.
        static void Disk(HardwareInfo h, MachineInfo m)
        {
            string letter = "C";
            try
            {
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Only the first character of the Windows folder path is used. If the path is
                // empty or unavailable, the default C stays.
                if (!string.IsNullOrEmpty(win)) letter = win.Substring(0, 1).ToUpperInvariant();
            }
            catch (PlatformNotSupportedException) { }

            var parts = Wmi.Query(@"root\Microsoft\Windows\Storage",
                "SELECT DiskNumber, DriveLetter FROM MSFT_Partition", 10000);
            // -1 means no partition carries the Windows drive letter.
            int diskNo = -1;
            foreach (var p in parts)
            {
                object dl;
                if (p.TryGetValue("DriveLetter", out dl) && dl != null)
                {
                    string driveLetter = Convert.ToString(dl, CultureInfo.InvariantCulture);
                    // Letters that are empty or start with a NUL character are skipped, and the
                    // comparison ignores case.
                    if (driveLetter.Length > 0 && driveLetter[0] != '\0' && string.Equals(driveLetter.Substring(0, 1), letter, StringComparison.OrdinalIgnoreCase))
                    { diskNo = (int)(Wmi.Long(p, "DiskNumber") ?? -1); break; }
                }
            }
            h.SystemDiskNumber = diskNo;

            var disks = Wmi.Query(@"root\Microsoft\Windows\Storage",
                "SELECT DeviceId, BusType, MediaType, Size FROM MSFT_PhysicalDisk", 10000);
            // DeviceId text is compared with the disk number. If nothing matches, including when
            // diskNo is -1, the first disk whose BusType is not 7 is used, which can be a
            // different drive.
            var d = disks.FirstOrDefault(x => Wmi.Str(x, "DeviceId") == diskNo.ToString(CultureInfo.InvariantCulture))
                 ?? disks.FirstOrDefault(x => (Wmi.Long(x, "BusType") ?? 0) != 7); // not USB
            if (d == null) return;

            long bus = Wmi.Long(d, "BusType") ?? 0;
            long media = Wmi.Long(d, "MediaType") ?? 0;
            h.DiskBytes = Wmi.Long(d, "Size") ?? 0;
            // Only BusType 17 or 11 sets an interface, and through it a form. MediaType 3 or 4
            // decides the media; otherwise NVMe falls back to ssd.
            h.DiskInterface = bus == 17 ? "nvme" : bus == 11 ? "sata" : null;
            h.DiskMedia = media == 3 ? "hdd" : media == 4 ? "ssd" : (bus == 17 ? "ssd" : null);
            if (h.DiskInterface == "nvme") h.DiskForm = "m2-2280";
            else if (h.DiskInterface == "sata") h.DiskForm = "2.5in";
        }

        // ---------------------------------------------------------------- screen
        // Inches from the panel's reported physical size, snapped to the short
        // list of sizes laptops are actually sold in. Anything far from every
        // size is left unset rather than guessed.
        static void Screen(HardwareInfo h)
        {
            var rows = Wmi.Query(@"root\wmi",
                "SELECT MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams", 8000);
            foreach (var r in rows)
            {
                long wcm = Wmi.Long(r, "MaxHorizontalImageSize") ?? 0;
                long hcm = Wmi.Long(r, "MaxVerticalImageSize") ?? 0;
                if (wcm <= 0 || hcm <= 0) continue;
                // Example: 34 × 19 cm gives sqrt(1517) ≈ 38.95 cm, or 15.33 in. The nearest size
                // is 15.6 (off by 0.27), so ScreenInches becomes 15.6.
                double inches = Math.Sqrt(wcm * wcm + hcm * hcm) / 2.54;
                double[] sizes = { 11.6, 12.5, 13.3, 14, 15.6, 16, 17.3, 18 };
                double best = sizes.OrderBy(s => Math.Abs(s - inches)).First();
                // Both paths break, so only the first monitor with a non-zero size counts. A
                // result 1.2 in or more from every listed size leaves the field unset.
                if (Math.Abs(best - inches) >= 1.2) break;
                h.ScreenInches = best;
                break;
            }
        }

        // ---------------------------------------------------------------- battery
        static void Battery(HardwareInfo h)
        {
            var rows = Wmi.Query(@"root\wmi",
                "SELECT DesignedCapacity FROM BatteryStaticData", 8000);
            foreach (var r in rows)
            {
                long mwh = Wmi.Long(r, "DesignedCapacity") ?? 0;
                // The value is read as mWh, and rows outside 5000–200000 are skipped in favour of
                // the next one. For example, 56000 becomes 56 Wh.
                if (mwh > 5000 && mwh < 200000) { h.BatteryWh = Math.Round(mwh / 1000.0); break; }
            }
        }

        // ---------------------------------------------------------------- power
        // Rough peak draw of CPU, GPU and the rest of the board, with headroom,
        // rounded up to a common PSU size. Sustained load is lower.
        public static void EstimatePower(HardwareInfo h, bool laptop)
        {
            if (laptop) return; // nobody builds a laptop from this section
            int cpu = CpuWatts(h.CpuName);
            int gpu = GpuWatts(h.GpuName);
            // Example: an i7 (180) plus an RTX 4070 (220) plus 75 gives 475. Times 1.3 that is
            // 617.5, ceiling 618, so the PSU is 650 W.
            int load = cpu + gpu + 75;
            h.LoadWatts = load;
            int want = (int)Math.Ceiling(load * 1.3);
            int[] ladder = { 450, 550, 650, 750, 850, 1000, 1200, 1500 };
            // FirstOrDefault returns 0 when want exceeds every size, and the next line clamps that
            // to 1500.
            h.PsuWatts = ladder.FirstOrDefault(s => s >= want);
            if (h.PsuWatts == 0) h.PsuWatts = 1500;
        }

        static int CpuWatts(string cpu)
        {
            string c = (cpu ?? "").ToLowerInvariant();
            if (c.Contains("threadripper") || c.Contains("xeon w")) return 300;
            // \b lets i9 match only as its own token, as in "core i9-13900k". Tiers are tested
            // from highest down, so an i9 never falls into the i7 check.
            if (Regex.IsMatch(c, @"\bi9\b|ryzen 9|core ultra 9")) return 250;
            if (Regex.IsMatch(c, @"\bi7\b|ryzen 7|core ultra 7")) return 180;
            if (Regex.IsMatch(c, @"\bi5\b|ryzen 5|core ultra 5")) return 130;
            return 95;
        }

        // Generation band x tier. Approximate for any one model; the result only
        // picks a PSU size.
        static int GpuWatts(string gpu)
        {
            string g = (gpu ?? "").ToLowerInvariant();
            if (g.Length == 0) return 0;
            // The four digits split into generation (n / 100) and tier (n % 100). For example,
            // "rtx 3080 ti" gives gen 30, series 80, so 320 + 40 = 360. Three-digit GTX names
            // don't match here.
            var m = Regex.Match(g, @"(?:rtx|gtx)\s*(\d{4})(\s*ti)?");
            if (m.Success)
            {
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                bool ti = m.Groups[2].Success;
                int series = n % 100;
                int gen = n / 100;
                int w;
                if (series >= 90) w = gen >= 50 ? 575 : gen >= 40 ? 450 : 350;
                else if (series >= 80) w = gen >= 50 ? 360 : gen >= 30 ? 320 : 230;
                else if (series >= 70) w = gen >= 50 ? 250 : gen >= 30 ? 220 : 180;
                else if (series >= 60) w = gen >= 40 ? 140 : 170;
                else w = 100;
                return ti ? w + 40 : w;
            }
            // Three-digit RX numbers get a flat 180 W. For four digits, the hundreds digit is the
            // tier, e.g. rx 7900 gives (7900 / 100) % 10 = 9, so 330.
            var rx = Regex.Match(g, @"rx\s*(\d{3,4})");
            if (rx.Success)
            {
                int n = int.Parse(rx.Groups[1].Value, CultureInfo.InvariantCulture);
                if (n < 1000) return 180;
                int series = (n / 100) % 10;
                if (series >= 9) return 330;
                if (series >= 8) return 270;
                if (series >= 7) return 230;
                if (series >= 6) return 160;
                return 120;
            }
            // Arc and workstation names not caught above get a flat 200 W. Anything else counts 0,
            // so the PSU size rests on CPU and board alone.
            if (g.Contains("arc a7") || g.Contains("arc b5")) return 200;
            if (g.Contains("quadro") || g.Contains("rtx a")) return 200;
            return 0; // unknown
        }

        // WMI pads strings and spells trademark symbols out.
        static string Clean(string s)
        {
            if (s == null) return null;
            s = s.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Trim();
        }

        // CIM datetime ("20230615000000.000000+000") to local date; null if
        // missing or unreadable.
        public static DateTime? CimDate(string s)
        {
            // Strings under 14 characters are rejected before conversion, and the two caught
            // conversion errors also yield null.
            if (string.IsNullOrEmpty(s) || s.Length < 14) return null;
            try { return ManagementDateTimeConverter.ToDateTime(s); }
            catch (ArgumentOutOfRangeException) { return null; }
            catch (FormatException) { return null; }
        }
    }
}
