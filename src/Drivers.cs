/*
 * Turns the file name of a kernel module that a crash points at into a plain-language description
 * and a broad Cause, using one case-insensitive table built once when the class is first used.
 * Describe and Label read the description, while CauseOf and IsGraphics read the category, and
 * each treats null or empty input in its own way. IsKernel answers a separate question from its
 * own fixed names and prefixes, not from the table. GraphicsDrivers is a separate fixed list
 * rather than a view of the table.
 */
using System;
using System.Collections.Generic;

namespace LanmeLio.CrashAnalyzer
{
    // The drivers and modules a crash can point at, named in plain language.
    internal static class Drivers
    {
        /// <summary>
        /// Each key is a module file name and each value pairs its description (Key) with its Cause
        /// (Value). Build does not read GraphicsDrivers, so the order of these two static fields
        /// does not matter.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, Cause>> Known = Build();

        // The main graphics driver files.
        public static readonly string[] GraphicsDrivers = new[]
        {
            "nvlddmkm.sys", "amdkmdag.sys", "atikmdag.sys", "igdkmd64.sys", "igdkmdn64.sys", "igdkmdnd64.sys",
        };

        private static Dictionary<string, KeyValuePair<string, Cause>> Build()
        {
            // OrdinalIgnoreCase makes lookups ignore letter case, so "NVLDDMKM.SYS" and
            // "nvlddmkm.sys" find the same entry.
            Dictionary<string, KeyValuePair<string, Cause>> map = new Dictionary<string, KeyValuePair<string, Cause>>(StringComparer.OrdinalIgnoreCase);
            // Assigning through the indexer means a name added twice keeps its later description
            // and cause instead of throwing, as Dictionary.Add would.
            Action<string, string, Cause> add = delegate(string name, string what, Cause cause) { map[name] = new KeyValuePair<string, Cause>(what, cause); };

            // Graphics
            add("nvlddmkm.sys", "NVIDIA graphics driver", Cause.Graphics);
            add("amdkmdag.sys", "AMD graphics driver", Cause.Graphics);
            add("atikmdag.sys", "AMD graphics driver", Cause.Graphics);
            add("atikmpag.sys", "AMD graphics driver", Cause.Graphics);
            add("igdkmd64.sys", "Intel graphics driver", Cause.Graphics);
            add("igdkmdn64.sys", "Intel graphics driver", Cause.Graphics);
            add("igdkmdnd64.sys", "Intel graphics driver", Cause.Graphics);
            add("dxgkrnl.sys", "Windows graphics kernel", Cause.Graphics);
            add("dxgmms2.sys", "Windows graphics memory manager", Cause.Graphics);
            add("dxgmms1.sys", "Windows graphics memory manager", Cause.Graphics);
            add("watchdog.sys", "Windows display watchdog", Cause.Graphics);
            add("basicdisplay.sys", "Windows basic display driver", Cause.Graphics);

            // Storage and disk
            add("storport.sys", "Windows storage driver", Cause.Disk);
            add("stornvme.sys", "Windows NVMe driver", Cause.Disk);
            add("storahci.sys", "Windows SATA driver", Cause.Disk);
            add("iastora.sys", "Intel Rapid Storage driver", Cause.Disk);
            add("iastorac.sys", "Intel Rapid Storage driver", Cause.Disk);
            add("iastoravc.sys", "Intel Rapid Storage driver", Cause.Disk);
            add("iastorvd.sys", "Intel Rapid Storage driver", Cause.Disk);
            add("ntfs.sys", "Windows file system driver", Cause.Disk);
            add("disk.sys", "Windows disk driver", Cause.Disk);
            add("classpnp.sys", "Windows disk driver", Cause.Disk);
            add("secnvme.sys", "Samsung NVMe driver", Cause.Disk);

            // Network
            add("tcpip.sys", "Windows network stack", Cause.Driver);
            add("netio.sys", "Windows network driver", Cause.Driver);
            add("ndis.sys", "Windows network driver", Cause.Driver);
            add("netwtw04.sys", "Intel Wi-Fi driver", Cause.Driver);
            add("netwtw06.sys", "Intel Wi-Fi driver", Cause.Driver);
            add("netwtw08.sys", "Intel Wi-Fi driver", Cause.Driver);
            add("netwtw10.sys", "Intel Wi-Fi driver", Cause.Driver);
            add("netwtw12.sys", "Intel Wi-Fi driver", Cause.Driver);
            add("rtwlane.sys", "Realtek Wi-Fi driver", Cause.Driver);
            add("rtwlanu.sys", "Realtek USB Wi-Fi driver", Cause.Driver);
            add("rtwlane601.sys", "Realtek Wi-Fi driver", Cause.Driver);
            add("rt640x64.sys", "Realtek network driver", Cause.Driver);
            add("rtux64w10.sys", "Realtek USB network driver", Cause.Driver);
            add("e1d68x64.sys", "Intel Ethernet driver", Cause.Driver);
            add("e1i63x64.sys", "Intel Ethernet driver", Cause.Driver);
            add("e2f68.sys", "Intel Ethernet driver", Cause.Driver);
            add("athw8x.sys", "Qualcomm Atheros Wi-Fi driver", Cause.Driver);
            add("athwnx.sys", "Qualcomm Atheros Wi-Fi driver", Cause.Driver);
            add("qcamain10x64.sys", "Qualcomm Wi-Fi driver", Cause.Driver);
            add("bcmwl63a.sys", "Broadcom Wi-Fi driver", Cause.Driver);

            // USB
            add("usbxhci.sys", "Windows USB 3 driver", Cause.Driver);
            add("ucx01000.sys", "Windows USB driver", Cause.Driver);
            add("usbhub3.sys", "Windows USB hub driver", Cause.Driver);
            add("usbport.sys", "Windows USB driver", Cause.Driver);
            add("wdf01000.sys", "Windows driver framework", Cause.Driver);

            // File system filters and others
            add("fltmgr.sys", "Windows filter manager (used by antivirus and backup tools)", Cause.Driver);
            add("ks.sys", "Windows kernel streaming (webcams, audio)", Cause.Driver);
            add("portcls.sys", "Windows audio driver", Cause.Driver);
            add("rtkvhd64.sys", "Realtek audio driver", Cause.Driver);
            add("nvhda64v.sys", "NVIDIA HD audio driver", Cause.Driver);

            // Power, processor and the kernel
            add("intelppm.sys", "Intel processor power driver", Cause.Hardware);
            add("amdppm.sys", "AMD processor power driver", Cause.Hardware);
            add("acpi.sys", "Windows ACPI (power) driver", Cause.Driver);
            add("wdfilter.sys", "Microsoft Defender", Cause.Driver);
            add("win32kfull.sys", "Windows desktop kernel", Cause.Driver);
            add("win32kbase.sys", "Windows desktop kernel", Cause.Driver);
            add("win32k.sys", "Windows desktop kernel", Cause.Driver);

            // Anti-cheat and antivirus
            add("vgk.sys", "Riot Vanguard anti-cheat", Cause.Driver);
            add("easyanticheat.sys", "Easy Anti-Cheat", Cause.Driver);
            add("easyanticheat_eos.sys", "Easy Anti-Cheat", Cause.Driver);
            add("bedaisy.sys", "BattlEye anti-cheat", Cause.Driver);
            add("aswsp.sys", "Avast antivirus", Cause.Driver);
            add("aswarpot.sys", "Avast antivirus", Cause.Driver);
            add("klif.sys", "Kaspersky antivirus", Cause.Driver);
            add("mfehidk.sys", "McAfee antivirus", Cause.Driver);

            // The kernel and the hardware layer get Unknown rather than Driver. An unlisted name
            // makes CauseOf return Driver, so a crash inside these core modules alone does not
            // blame any driver.
            add("ntoskrnl.exe", "Windows kernel", Cause.Unknown);
            add("hal.dll", "Windows hardware layer", Cause.Unknown);
            return map;
        }

        // The human name of a driver file, or null when it is not one we know.
        public static string Describe(string driver)
        {
            // Null or empty gives null, which makes Label hand back its input unchanged.
            if (string.IsNullOrEmpty(driver)) return null;
            KeyValuePair<string, Cause> found;
            return Known.TryGetValue(driver, out found) ? found.Key : null;
        }

        // "nvlddmkm.sys (NVIDIA graphics driver)" style: the file name plus what it is.
        public static string Label(string driver)
        {
            // For "nvlddmkm.sys" the result is "nvlddmkm.sys (NVIDIA graphics driver)", for an
            // unlisted "foo.sys" it is just "foo.sys", and for null it is null.
            string what = Describe(driver);
            return what != null ? driver + " (" + what + ")" : driver;
        }

        /// <summary>
        /// An empty name gives Unknown and a listed name gives its table cause. Any other non-empty
        /// name falls back to Driver, so "foo.sys" counts as a driver fault while "ntoskrnl.exe"
        /// gives Unknown.
        /// </summary>
        public static Cause CauseOf(string driver)
        {
            if (string.IsNullOrEmpty(driver)) return Cause.Unknown;
            KeyValuePair<string, Cause> found;
            return Known.TryGetValue(driver, out found) ? found.Value : Cause.Driver;
        }

        public static bool IsKernel(string driver)
        {
            // A missing name counts as kernel. The test lower-cases with the invariant culture and
            // then mixes exact names with two prefixes, "hal" and "dump_". Any name starting with
            // "hal" matches, so "hal.dll" and "halmacpi.dll" are both kernel. This check does not
            // use the table: "ntkrnlmp.exe" is kernel here, yet CauseOf returns Driver for it
            // because it is not listed.
            if (string.IsNullOrEmpty(driver)) return true;
            string name = driver.ToLowerInvariant();
            return name == "ntoskrnl.exe" || name == "ntkrnlmp.exe" || name == "ntkrnlpa.exe" || name == "ntkrpamp.exe"
                || name.StartsWith("hal") || name == "kdcom.dll" || name == "ci.dll" || name == "pshed.dll"
                || name == "clfs.sys" || name == "werkernel.sys" || name == "crashdmp.sys" || name.StartsWith("dump_");
        }

        /// <summary>
        /// This goes through the table, so unlisted names are never graphics, while atikmpag.sys
        /// and dxgkrnl.sys are, even though GraphicsDrivers lacks them.
        /// </summary>
        public static bool IsGraphics(string driver) { return CauseOf(driver) == Cause.Graphics; }
    }
}
