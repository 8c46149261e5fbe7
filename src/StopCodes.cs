/*
 * Holds a fixed table of Windows bug check codes, each with its symbolic name, a Cause category, a
 * short meaning and its usual culprits, and answers lookups on it by code. All is the source, and
 * Map indexes it by code once at type initialization. Every lookup goes through Find, which first
 * folds a code that has 0x10000000 added back to its base code through Normalize. Name, CauseOf
 * and Meaning each return a fallback for a code not in the table instead of failing, so any uint
 * is accepted. Hex and Full format codes for display, and IsGraphics and DriverDecides reduce the
 * cause to yes/no tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanmeLio.CrashAnalyzer
{
    // The Microsoft bug check codes a Blue Screen can carry, in plain language.
    // A code without a name is not an error: the parameters and the named driver
    // still point somewhere, which is why both are always shown too.
    internal static class StopCodes
    {
        /// <summary>
        /// This is the shared likely-cause text for entries where the stop code itself already says
        /// a driver broke a rule. Keeping it in one constant makes all those entries read the same,
        /// and changing it changes every one of them.
        /// </summary>
        private const string DriverCauses =
            "a faulty or outdated driver, sometimes antivirus or other low-level software";

        /// <summary>
        /// Each entry's Code becomes a key of Map, so a code listed twice would keep only its later
        /// entry. The entries run in ascending code order, though no lookup here depends on that
        /// order. The last two codes lie above int.MaxValue and fit only because codes are uint
        /// throughout. Normalize never touches them, because their top hex digit is C or D, not 1.
        /// </summary>
        public static readonly StopCodeInfo[] All = new StopCodeInfo[]
        {
            new StopCodeInfo(0x00000001, "APC_INDEX_MISMATCH", Cause.Driver,
                "A driver left Windows in an inconsistent state after a system call.", "a faulty driver (often audio, VPN or antivirus), sometimes a Windows update"),
            new StopCodeInfo(0x0000000A, "IRQL_NOT_LESS_OR_EQUAL", Cause.Driver,
                "Windows or a driver tried to use memory it was not allowed to touch at that moment.", "a faulty driver, unstable RAM or an overclock"),
            new StopCodeInfo(0x00000012, "TRAP_CAUSE_UNKNOWN", Cause.Hardware,
                "The processor raised an error Windows could not identify.", "unstable hardware, overclocking, RAM"),
            new StopCodeInfo(0x00000019, "BAD_POOL_HEADER", Cause.Driver,
                "Windows found that its kernel memory bookkeeping was damaged.", "a faulty driver (antivirus, VPN, storage), sometimes RAM"),
            new StopCodeInfo(0x0000001A, "MEMORY_MANAGEMENT", Cause.Memory,
                "Windows found a serious error in how memory is managed.", "faulty or unstable RAM, an XMP/EXPO overclock, sometimes a driver or a failing drive"),
            new StopCodeInfo(0x0000001E, "KMODE_EXCEPTION_NOT_HANDLED", Cause.Driver,
                "Code running in the Windows kernel hit an error it could not handle.", "a faulty driver, sometimes RAM"),
            new StopCodeInfo(0x00000020, "KERNEL_APC_PENDING_DURING_EXIT", Cause.Driver,
                "A driver left unfinished work behind when a thread ended.", "a faulty driver, often antivirus or filter drivers"),
            new StopCodeInfo(0x00000024, "NTFS_FILE_SYSTEM", Cause.Disk,
                "The NTFS file system driver ran into a problem it could not handle.", "file system damage, a failing drive, sometimes antivirus or backup software"),
            new StopCodeInfo(0x0000002E, "DATA_BUS_ERROR", Cause.Memory,
                "The system hit a memory parity or bus error.", "faulty RAM, a bad memory slot or other hardware"),
            new StopCodeInfo(0x00000034, "CACHE_MANAGER", Cause.Disk,
                "The file cache manager failed.", "file system or drive problems, very low memory"),
            new StopCodeInfo(0x0000003B, "SYSTEM_SERVICE_EXCEPTION", Cause.Driver,
                "An error happened while Windows switched from a program to kernel code.", "a faulty driver (often graphics or antivirus), sometimes damaged system files"),
            new StopCodeInfo(0x0000003D, "INTERRUPT_EXCEPTION_NOT_HANDLED", Cause.Driver,
                "An error happened while a hardware interrupt was handled.", "a faulty driver or device"),
            new StopCodeInfo(0x0000003F, "NO_MORE_SYSTEM_PTES", Cause.Driver,
                "Windows ran out of a kernel memory resource.", "a driver that leaks memory"),
            new StopCodeInfo(0x00000044, "MULTIPLE_IRP_COMPLETE_REQUESTS", Cause.Driver,
                "A driver tried to finish the same request twice.", DriverCauses),
            new StopCodeInfo(0x0000004A, "IRQL_GT_ZERO_AT_SYSTEM_SERVICE", Cause.Driver,
                "A driver returned to a program in the wrong state.", DriverCauses),
            new StopCodeInfo(0x0000004E, "PFN_LIST_CORRUPT", Cause.Memory,
                "The list Windows uses to track memory pages is damaged.", "faulty RAM or a faulty driver"),
            new StopCodeInfo(0x00000050, "PAGE_FAULT_IN_NONPAGED_AREA", Cause.Memory,
                "Windows tried to read memory that must always be present, and it wasn't there.", "faulty RAM, a faulty driver or antivirus, sometimes a failing drive"),
            new StopCodeInfo(0x00000051, "REGISTRY_ERROR", Cause.System,
                "Windows could not read or write the registry.", "a failing drive, damaged system files"),
            new StopCodeInfo(0x0000005C, "HAL_INITIALIZATION_FAILED", Cause.Hardware,
                "Windows could not start its hardware layer.", "BIOS/UEFI firmware problems, hardware"),
            new StopCodeInfo(0x00000074, "BAD_SYSTEM_CONFIG_INFO", Cause.System,
                "The Windows registry is damaged.", "damaged registry or system files, a failing drive"),
            new StopCodeInfo(0x00000077, "KERNEL_STACK_INPAGE_ERROR", Cause.Disk,
                "Windows could not read kernel data back from the page file on disk.", "a failing drive or cable, a storage driver, sometimes RAM"),
            new StopCodeInfo(0x0000007A, "KERNEL_DATA_INPAGE_ERROR", Cause.Disk,
                "Windows could not read needed data back from the disk.", "a failing drive or cable, a storage driver, sometimes RAM"),
            new StopCodeInfo(0x0000007B, "INACCESSIBLE_BOOT_DEVICE", Cause.Disk,
                "Windows lost access to the drive it starts from.", "a storage driver or changed SATA/RAID mode in the BIOS, a failing drive, a broken update"),
            new StopCodeInfo(0x0000007E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", Cause.Driver,
                "A Windows system thread hit an error it could not handle.", "a faulty or outdated driver (often graphics)"),
            new StopCodeInfo(0x0000007F, "UNEXPECTED_KERNEL_MODE_TRAP", Cause.Hardware,
                "The processor hit an error the kernel could not handle.", "unstable RAM or CPU, overclocking, overheating, sometimes a driver"),
            new StopCodeInfo(0x00000080, "NMI_HARDWARE_FAILURE", Cause.Hardware,
                "The hardware signalled a fatal error.", "failing hardware (RAM, motherboard, expansion cards)"),
            new StopCodeInfo(0x0000008E, "KERNEL_MODE_EXCEPTION_NOT_HANDLED", Cause.Driver,
                "Kernel code hit an error it could not handle.", "a faulty driver, RAM"),
            new StopCodeInfo(0x00000093, "INVALID_KERNEL_HANDLE", Cause.Driver,
                "A driver used an invalid kernel handle.", DriverCauses),
            new StopCodeInfo(0x0000009C, "MACHINE_CHECK_EXCEPTION", Cause.Hardware,
                "The processor reported a fatal hardware error.", "CPU instability, overclocking, overheating, the power supply"),
            new StopCodeInfo(0x0000009F, "DRIVER_POWER_STATE_FAILURE", Cause.Driver,
                "A driver did not respond while the PC was going to sleep, waking up or shutting down.", "a driver that handles sleep badly (USB, Wi-Fi, graphics), outdated chipset driver or BIOS"),
            new StopCodeInfo(0x000000A0, "INTERNAL_POWER_ERROR", Cause.Power,
                "The Windows power manager hit a fatal error.", "sleep or hibernation problems, a driver, a damaged hibernation file"),
            new StopCodeInfo(0x000000A5, "ACPI_BIOS_ERROR", Cause.Hardware,
                "The BIOS power-management tables don't work properly with Windows.", "outdated BIOS/UEFI firmware"),
            new StopCodeInfo(0x000000B8, "ATTEMPTED_SWITCH_FROM_DPC", Cause.Driver,
                "A driver did something it must not do while handling a deferred call.", DriverCauses),
            new StopCodeInfo(0x000000BE, "ATTEMPTED_WRITE_TO_READONLY_MEMORY", Cause.Driver,
                "A driver tried to write to protected memory.", DriverCauses),
            new StopCodeInfo(0x000000C1, "SPECIAL_POOL_DETECTED_MEMORY_CORRUPTION", Cause.Driver,
                "A driver wrote outside the memory it was given.", DriverCauses),
            new StopCodeInfo(0x000000C2, "BAD_POOL_CALLER", Cause.Driver,
                "A driver asked for kernel memory in an invalid way.", "a faulty driver (often antivirus, VPN or network)"),
            new StopCodeInfo(0x000000C4, "DRIVER_VERIFIER_DETECTED_VIOLATION", Cause.Driver,
                "Driver Verifier caught a driver doing something wrong.", "the driver being checked — Driver Verifier is turned on"),
            new StopCodeInfo(0x000000C5, "DRIVER_CORRUPTED_EXPOOL", Cause.Driver,
                "A driver damaged kernel memory.", DriverCauses),
            new StopCodeInfo(0x000000C7, "TIMER_OR_DPC_INVALID", Cause.Driver,
                "A driver left a timer running in freed memory.", DriverCauses),
            new StopCodeInfo(0x000000CA, "PNP_DETECTED_FATAL_ERROR", Cause.Driver,
                "Plug and Play found a fatal problem with a device driver.", "a faulty device driver"),
            new StopCodeInfo(0x000000CE, "DRIVER_UNLOADED_WITHOUT_CANCELLING_PENDING_OPERATIONS", Cause.Driver,
                "A driver was unloaded while it still had work in progress.", DriverCauses),
            new StopCodeInfo(0x000000D1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL", Cause.Driver,
                "A driver tried to use memory it was not allowed to touch at that moment.", "a faulty or outdated driver (network, Wi-Fi, USB and antivirus are common)"),
            new StopCodeInfo(0x000000D5, "DRIVER_PAGE_FAULT_IN_FREED_SPECIAL_POOL", Cause.Driver,
                "A driver used memory after giving it back.", DriverCauses),
            new StopCodeInfo(0x000000D8, "DRIVER_USED_EXCESSIVE_PTES", Cause.Driver,
                "A driver used up a kernel memory resource.", DriverCauses),
            new StopCodeInfo(0x000000DE, "POOL_CORRUPTION_IN_FILE_AREA", Cause.Driver,
                "A driver damaged memory used for files.", "a faulty driver, sometimes a disk filter driver"),
            new StopCodeInfo(0x000000E2, "MANUALLY_INITIATED_CRASH", Cause.Manual,
                "Someone triggered this crash on purpose with a keyboard shortcut or a tool.", "a deliberate test — nothing is broken"),
            new StopCodeInfo(0x000000EA, "THREAD_STUCK_IN_DEVICE_DRIVER", Cause.Graphics,
                "A driver — usually the graphics driver — got stuck waiting for the hardware.", "graphics driver, an overheating or failing graphics card"),
            new StopCodeInfo(0x000000ED, "UNMOUNTABLE_BOOT_VOLUME", Cause.Disk,
                "Windows could not open the drive it starts from.", "file system damage, a failing drive or cable"),
            new StopCodeInfo(0x000000EF, "CRITICAL_PROCESS_DIED", Cause.System,
                "A process Windows can't run without stopped unexpectedly.", "damaged system files, a failing drive, a faulty driver or update"),
            new StopCodeInfo(0x000000F4, "CRITICAL_OBJECT_TERMINATION", Cause.Disk,
                "A critical Windows process ended unexpectedly.", "a failing drive or cable, a storage driver, damaged system files"),
            new StopCodeInfo(0x000000F7, "DRIVER_OVERRAN_STACK_BUFFER", Cause.Driver,
                "A driver overwrote its own memory buffer.", DriverCauses),
            new StopCodeInfo(0x000000FC, "ATTEMPTED_EXECUTE_OF_NOEXECUTE_MEMORY", Cause.Driver,
                "A driver tried to run code from memory that is not allowed to hold code.", "a faulty driver, sometimes RAM"),
            new StopCodeInfo(0x000000FE, "BUGCODE_USB_DRIVER", Cause.Driver,
                "A USB driver hit a fatal error.", "a USB controller or device driver, a faulty USB device"),
            new StopCodeInfo(0x00000101, "CLOCK_WATCHDOG_TIMEOUT", Cause.Hardware,
                "A processor core stopped responding.", "CPU overclock or undervolt, overheating, BIOS, the power supply"),
            new StopCodeInfo(0x00000109, "CRITICAL_STRUCTURE_CORRUPTION", Cause.Driver,
                "Windows found that critical kernel code or data had been changed.", "a faulty driver, RAM, or low-level tools (cheats, some anti-cheat or tuning tools)"),
            new StopCodeInfo(0x0000010D, "WDF_VIOLATION", Cause.Driver,
                "A driver broke the rules of the Windows driver framework.", DriverCauses),
            new StopCodeInfo(0x0000010E, "VIDEO_MEMORY_MANAGEMENT_INTERNAL", Cause.Graphics,
                "The graphics memory manager found a serious error.", "graphics driver, graphics card memory"),
            new StopCodeInfo(0x00000113, "VIDEO_DXGKRNL_FATAL_ERROR", Cause.Graphics,
                "The Windows graphics kernel hit a fatal error.", "graphics driver, sometimes a Windows update"),
            new StopCodeInfo(0x00000116, "VIDEO_TDR_FAILURE", Cause.Graphics,
                "The graphics driver stopped responding and Windows could not restart it.", "graphics driver, GPU overheating or overclock, a weak power supply"),
            new StopCodeInfo(0x00000117, "VIDEO_TDR_TIMEOUT_DETECTED", Cause.Graphics,
                "The graphics driver stopped responding for a moment; Windows recovered it.", "graphics driver, GPU overheating or overclock"),
            new StopCodeInfo(0x00000119, "VIDEO_SCHEDULER_INTERNAL_ERROR", Cause.Graphics,
                "The graphics scheduler found a fatal error.", "graphics driver, an unstable graphics card"),
            new StopCodeInfo(0x00000121, "DRIVER_VIOLATION", Cause.Driver,
                "A driver broke a basic kernel rule.", DriverCauses),
            new StopCodeInfo(0x00000122, "WHEA_INTERNAL_ERROR", Cause.Hardware,
                "The hardware error reporting system itself failed.", "firmware/BIOS, failing hardware"),
            new StopCodeInfo(0x00000124, "WHEA_UNCORRECTABLE_ERROR", Cause.Hardware,
                "The hardware reported an error it could not fix.", "CPU or RAM instability, overclocking, overheating, the power supply, failing hardware"),
            new StopCodeInfo(0x00000127, "PAGE_NOT_ZERO", Cause.Memory,
                "A memory page that should have been empty contained data.", "faulty RAM"),
            new StopCodeInfo(0x0000012B, "FAULTY_HARDWARE_CORRUPTED_PAGE", Cause.Memory,
                "Windows found memory that was damaged by hardware.", "faulty RAM or memory overclock"),
            new StopCodeInfo(0x0000012E, "INVALID_MDL_RANGE", Cause.Driver,
                "A driver described a memory range incorrectly.", DriverCauses),
            new StopCodeInfo(0x00000133, "DPC_WATCHDOG_VIOLATION", Cause.Driver,
                "A driver took too long to finish its work.", "outdated storage (SATA/NVMe) driver or SSD firmware, other drivers"),
            new StopCodeInfo(0x00000135, "REGISTRY_FILTER_DRIVER_EXCEPTION", Cause.Driver,
                "A driver that watches the registry hit an error.", "security or monitoring software"),
            new StopCodeInfo(0x00000139, "KERNEL_SECURITY_CHECK_FAILURE", Cause.Driver,
                "Windows detected that a kernel data structure was damaged.", "a faulty driver, sometimes RAM or damaged system files"),
            new StopCodeInfo(0x0000013A, "KERNEL_MODE_HEAP_CORRUPTION", Cause.Driver,
                "A driver damaged kernel memory.", "a faulty driver (graphics and audio are common)"),
            new StopCodeInfo(0x00000141, "VIDEO_ENGINE_TIMEOUT_DETECTED", Cause.Graphics,
                "Part of the graphics card stopped responding for a moment; Windows recovered it.", "graphics driver, GPU overheating or overclock"),
            new StopCodeInfo(0x00000144, "BUGCODE_USB3_DRIVER", Cause.Driver,
                "A USB 3 driver hit a fatal error.", "a USB controller or device driver, a faulty USB device or hub"),
            new StopCodeInfo(0x0000014F, "PDC_WATCHDOG_TIMEOUT", Cause.Driver,
                "A component did not respond while the PC was going to sleep or waking up.", "a driver that handles modern standby badly"),
            new StopCodeInfo(0x00000154, "UNEXPECTED_STORE_EXCEPTION", Cause.Disk,
                "The memory compression store hit an error.", "a failing drive or old SSD firmware, a storage driver, RAM"),
            new StopCodeInfo(0x00000157, "KERNEL_THREAD_PRIORITY_FLOOR_VIOLATION", Cause.Driver,
                "A driver broke a thread scheduling rule.", DriverCauses),
            new StopCodeInfo(0x00000162, "KERNEL_AUTO_BOOST_INVALID_LOCK_RELEASE", Cause.Driver,
                "A driver released a lock it did not own.", DriverCauses),
            new StopCodeInfo(0x00000187, "VIDEO_DWMINIT_TIMEOUT_FALLBACK_BDD", Cause.Graphics,
                "The display did not start in time, so Windows fell back to its basic display driver.", "graphics driver"),
            new StopCodeInfo(0x00000192, "KERNEL_AUTO_BOOST_LOCK_ACQUISITION_WITH_RAISED_IRQL", Cause.Driver,
                "A driver took a lock in the wrong state.", DriverCauses),
            new StopCodeInfo(0x0000019C, "WIN32K_POWER_WATCHDOG_TIMEOUT", Cause.Driver,
                "The display or input part of Windows did not respond while sleeping or waking.", "graphics or input drivers"),
            new StopCodeInfo(0x000001C8, "MANUALLY_INITIATED_POWER_BUTTON_HOLD", Cause.Freeze,
                "The power button was held down, so Windows recorded a crash before turning off.", "the PC had stopped responding and was turned off by hand"),
            new StopCodeInfo(0x000001D5, "DRIVER_PNP_WATCHDOG", Cause.Driver,
                "A driver did not finish a device change in time.", DriverCauses),
            new StopCodeInfo(0xC000021A, "STATUS_SYSTEM_PROCESS_TERMINATED", Cause.System,
                "A core Windows process failed.", "damaged system files, a broken update, incompatible software"),
            new StopCodeInfo(0xDEADDEAD, "MANUALLY_INITIATED_CRASH1", Cause.Manual,
                "This crash was triggered on purpose (for testing).", "a deliberate test — nothing is broken"),
        };

        /// <summary>
        /// Static field initializers run in textual order, so BuildMap sees All already filled. If
        /// this field moved above All, BuildMap would loop over a null array and the type
        /// initializer would throw, breaking every member of the class.
        /// </summary>
        private static readonly Dictionary<uint, StopCodeInfo> Map = BuildMap();

        private static Dictionary<uint, StopCodeInfo> BuildMap()
        {
            Dictionary<uint, StopCodeInfo> map = new Dictionary<uint, StopCodeInfo>();
            // The indexer overwrites instead of throwing, so a duplicated code silently keeps the
            // later entry rather than failing type initialization.
            foreach (StopCodeInfo item in All) map[item.Code] = item;
            return map;
        }

        // Some stop codes also come in a variant with 0x10000000 added
        // (for example 0x1000007E); fold those back to the known base code.
        public static uint Normalize(uint code)
        {
            // Folding happens only when the top hex digit is exactly 1 and the remaining bits are
            // a code in Map. For 0x1000007E, the mask gives 0x10000000 and the base 0x7E is known,
            // so the result is 0x7E. For 0x10000003 the base is unknown, so the code comes back
            // unchanged. 0xC000021A has a top digit of C and is left alone.
            if ((code & 0xF0000000u) == 0x10000000u && Map.ContainsKey(code & 0x0FFFFFFFu))
                return code & 0x0FFFFFFFu;
            // An unchanged code is returned as-is even when it is unknown, and Find then reports
            // it as missing.
            return code;
        }

        public static StopCodeInfo Find(uint code)
        {
            StopCodeInfo info;
            // Normalizing first lets a variant share its base code's entry: Find(0x1000007E)
            // returns the 0x7E entry. A null result means the code is unknown, and each caller
            // below turns that into its own fallback.
            return Map.TryGetValue(Normalize(code), out info) ? info : null;
        }

        public static string Name(uint code)
        {
            StopCodeInfo info = Find(code);
            // A known code, including a folded variant, gets its symbolic name. An unknown one
            // gets "Stop code " plus unpadded hex of the raw code, so 0x1234 becomes "Stop code
            // 0x1234".
            return info != null ? info.Name : "Stop code " + Hex(code);
        }

        public static Cause CauseOf(uint code)
        {
            StopCodeInfo info = Find(code);
            // An unknown code gives Cause.Unknown rather than Driver. DriverDecides then treats it
            // the same as a driver code, so the named driver still decides the cause.
            return info != null ? info.Cause : Cause.Unknown;
        }

        public static string Meaning(uint code)
        {
            StopCodeInfo info = Find(code);
            // The fallback sentence is the same for every unknown code and points the reader at
            // the parameters and the driver instead of a cause.
            return info != null
                ? info.Meaning
                : "Windows stopped to protect itself. This stop code is less common; the parameters and driver below help a technician.";
        }

        /// <summary>
        /// Hex prints the minimum digits, so 0x7E becomes "0x7E". Full always pads to eight digits,
        /// so 0x7E becomes "0x0000007E". Both use upper-case letters and the invariant culture so
        /// output does not vary with locale, and neither normalizes the code, so a variant prints
        /// as given.
        /// </summary>
        public static string Hex(uint code) { return "0x" + code.ToString("X", CultureInfo.InvariantCulture); }
        public static string Full(uint code) { return "0x" + code.ToString("X8", CultureInfo.InvariantCulture); }

        /// <summary>
        /// This is true for every code tagged Graphics, including variants that fold to one. For
        /// example, 0x10000116 normalizes to 0x116, VIDEO_TDR_FAILURE, and returns true.
        /// </summary>
        public static bool IsGraphics(uint code) { return CauseOf(code) == Cause.Graphics; }

        // True when the stop code points at a driver or is unknown, so the
        // named driver decides the cause.
        public static bool DriverDecides(uint code)
        {
            // For 0xD1 the cause is Driver and the result is true, and for an unlisted code such
            // as 0x1234 the cause is Unknown and the result is also true. For 0x124 (Hardware) or
            // 0x116 (Graphics) the result is false, because the stop code already names its own
            // category.
            Cause value = CauseOf(code);
            return value == Cause.Driver || value == Cause.Unknown;
        }
    }
}
