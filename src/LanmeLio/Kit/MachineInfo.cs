using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LanmeLio.Kit {
    /// <summary>Which PC this is: maker, model, Windows and processor.</summary>
    internal sealed class MachineInfo {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string ProductCode { get; set; }
        public string OsName { get; set; }
        public int OsBuild { get; set; }
        public string OsDisplayVersion { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuThreads { get; set; }
        public long TotalRamBytes { get; set; }
        public bool IsLaptop { get; set; }

        // Boards of self-built PCs report these instead of a name.
        private static readonly string[] Placeholders = {
            "System manufacturer", "System Product Name", "To Be Filled By O.E.M.", "Default string", "O.E.M.",
        };

        // Long company names and the short name people know them by.
        private static readonly string[,] Makers = {
            { "ASUS", "ASUS" }, { "Dell", "Dell" }, { "Hewlett", "HP" }, { "HP", "HP" }, { "Lenovo", "Lenovo" },
            { "Acer", "Acer" }, { "Micro-Star", "MSI" }, { "MSI", "MSI" }, { "Gigabyte", "Gigabyte" },
            { "Microsoft", "Microsoft" }, { "Samsung", "Samsung" }, { "Razer", "Razer" }, { "Apple", "Apple" },
            { "Alienware", "Alienware" }, { "Medion", "Medion" }, { "Huawei", "Huawei" }, { "Fujitsu", "Fujitsu" },
            { "Toshiba", "Toshiba" }, { "Dynabook", "Dynabook" }, { "ASRock", "ASRock" },
        };

        /// <summary>The short maker name ("ASUS" for "ASUSTeK COMPUTER INC."), null when unknown.</summary>
        public string Maker {
            get {
                string m = Known(Manufacturer);
                if (m == null) return null;
                for (int i = 0; i < Makers.GetLength(0); i++)
                    if (m.StartsWith(Makers[i, 0], StringComparison.OrdinalIgnoreCase)) return Makers[i, 1];
                return m.Split(' ', ',')[0];
            }
        }

        /// <summary>"ASUS ROG Strix G15CK", or "This PC" when the model is not known.</summary>
        public string DisplayName {
            get {
                string model = Known(Model), maker = Maker;
                if (model == null) return maker != null ? maker + " PC" : "This PC";
                return maker == null || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? model : maker + " " + model;
            }
        }

        public bool IsVirtualMachine {
            get {
                string s = ((Manufacturer ?? "") + " " + (Model ?? "")).ToLowerInvariant();
                return s.Contains("virtual") || s.Contains("vmware") || s.Contains("qemu") || s.Contains("kvm")
                    || s.Contains("xen") || s.Contains("parallels") || s.Contains("innotek");
            }
        }

        private static string Known(string s) {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            foreach (string p in Placeholders) if (string.Equals(s, p, StringComparison.OrdinalIgnoreCase)) return null;
            return s;
        }

        /// <summary>Reads this PC through WMI; whatever cannot be read stays unset.</summary>
        public static MachineInfo Collect() {
            var m = new MachineInfo();
            foreach (Dictionary<string, object> r in Wmi.Query(@"root\cimv2",
                "SELECT Manufacturer, Model, SystemSKUNumber, TotalPhysicalMemory, PCSystemType FROM Win32_ComputerSystem", 10000)) {
                m.Manufacturer = Wmi.Str(r, "Manufacturer");
                m.Model = Wmi.Str(r, "Model");
                m.ProductCode = Wmi.Str(r, "SystemSKUNumber");
                m.TotalRamBytes = Wmi.Long(r, "TotalPhysicalMemory") ?? 0;
                // 2 is "Mobile": laptops, notebooks and tablets.
                m.IsLaptop = Wmi.Long(r, "PCSystemType") == 2;
            }
            foreach (Dictionary<string, object> r in Wmi.Query(@"root\cimv2",
                "SELECT Caption, BuildNumber FROM Win32_OperatingSystem", 10000)) {
                m.OsName = Wmi.Str(r, "Caption");
                m.OsBuild = (int)(Wmi.Long(r, "BuildNumber") ?? 0);
            }
            // WMI has no display version ("23H2"); Windows keeps it in the registry.
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null) m.OsDisplayVersion = k.GetValue("DisplayVersion") as string;
            } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } catch (System.IO.IOException) { }
            // A PC with two processors reports both; the first names the model.
            foreach (Dictionary<string, object> r in Wmi.Query(@"root\cimv2",
                "SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", 10000)) {
                if (m.CpuName == null) m.CpuName = Wmi.Str(r, "Name");
                m.CpuCores += (int)(Wmi.Long(r, "NumberOfCores") ?? 0);
                m.CpuThreads += (int)(Wmi.Long(r, "NumberOfLogicalProcessors") ?? 0);
            }
            return m;
        }
    }
}
