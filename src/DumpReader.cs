/*
 * Reads a Windows kernel crash dump into a DumpInfo: stop code, four parameters, dump type, crash
 * time and, for small dumps, the loaded drivers and a suspected driver. Read takes the file's
 * last-write time first and parses the first 8 KB of header. Only when the header reports a small
 * dump of at most 32 MB does it load the whole file for ReadDrivers, and ReadBytes runs the same
 * two steps on bytes already in memory. ReadDrivers locates the driver table with ParseTriage,
 * then picks a suspect from the crash parameters, then the saved stack, then a loaded graphics
 * driver. Byte reads go through U32 and U64, which yield 0 rather than throwing past the buffer's
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LanmeLio.CrashAnalyzer
{
    // Pulls the stop code, the crash timestamp and the driver list out of a
    // kernel .dmp file.
    //
    // A small (triage) dump also carries a table of driver names with their
    // base addresses and sizes. A crash parameter or a saved stack value that
    // falls inside one of those drivers points at the likely culprit.
    internal sealed class DumpInfo
    {
        public DumpInfo()
        {
            // The constructor gives Params four zeroed slots, so indexes 0..3 exist even when the
            // file is not recognised.
            Params = new ulong[4];
            StackDrivers = new List<string>();
            LoadedDrivers = new List<string>();
        }

        public string FileName { get; set; }
        public bool Valid { get; set; }
        public bool Is64 { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// True only when SetTime accepted the header timestamp; otherwise Time is the file's
        /// last-write time from Read, or the default value from ReadBytes.
        /// </summary>
        public bool TimeFromHeader { get; set; }
        public uint Code { get; set; }
        public ulong[] Params { get; set; }
        public int DumpType { get; set; }

        public string Suspect { get; set; }        // driver name, best guess
        public string SuspectHow { get; set; }
        public List<string> StackDrivers { get; private set; }
        public List<string> LoadedDrivers { get; private set; }

        public string Error { get; set; }
        public bool IsSmall { get { return DumpType == 4; } } // small (triage) dump
    }

    internal static class DumpReader
    {
        /// <summary>
        /// Small dumps larger than this are not loaded whole, so their driver table is never read.
        /// </summary>
        private const long MaxSmallDump = 32L * 1024 * 1024;

        public static DumpInfo Read(string path)
        {
            var info = new DumpInfo { FileName = Path.GetFileName(path) };
            // Access denied is recorded and rethrown, so the caller sees it; other I/O errors are
            // only recorded and the partly filled info is returned.
            try
            {
                var fi = new FileInfo(path);
                // The file date is set first as the fallback time; Parse replaces it only with a
                // header timestamp that passes SetTime's range check.
                info.Time = fi.LastWriteTime;

                // Sharing ReadWrite and Delete lets the dump be read while another process holds
                // it open or removes it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long len = fs.Length;
                    // Only the first 8 KB is needed for the header; a shorter file yields a
                    // shorter buffer, and Parse rejects anything under 128 bytes.
                    byte[] head = ReadAt(fs, 0, (int)Math.Min(len, 8192));
                    Parse(head, len, info);

                    // The whole file is read again from offset 0 because the triage offsets used
                    // later are positions within the full file.
                    if (info.Valid && info.IsSmall && len <= MaxSmallDump)
                    {
                        byte[] all = ReadAt(fs, 0, (int)len);
                        ReadDrivers(all, info);
                    }
                }
            }
            catch (UnauthorizedAccessException) { info.Error = "access denied"; throw; }
            catch (IOException e) { info.Error = e.Message; }
            return info;
        }

        // For small dumps already held in memory: identify the dump and read
        // its driver table.
        public static DumpInfo ReadBytes(byte[] all, string name)
        {
            var info = new DumpInfo { FileName = name };
            // No file date is available here, so Time stays default unless the header timestamp is
            // accepted.
            Parse(all, all.Length, info);
            if (info.Valid && info.IsSmall) ReadDrivers(all, info);
            return info;
        }

        /// <summary>
        /// Loops because a single Read may return fewer bytes than requested; at end of file the
        /// buffer is trimmed to what was read, so callers must check its length.
        /// </summary>
        private static byte[] ReadAt(FileStream fs, long offset, int count)
        {
            var b = new byte[count];
            fs.Seek(offset, SeekOrigin.Begin);
            int got = 0;
            while (got < count)
            {
                int n = fs.Read(b, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            if (got < count) Array.Resize(ref b, got);
            return b;
        }

        // ---------------------------------------------------------------- header

        private static void Parse(byte[] h, long fileLength, DumpInfo info)
        {
            // 128 bytes is the least accepted; the dump type and time need more (0xFB0 bytes for
            // 64-bit, 0xFC8 for 32-bit) and are skipped on a shorter buffer, which leaves DumpType
            // 0 and IsSmall false.
            if (h.Length < 128)
            {
                info.Error = "file too small";
                return;
            }

            // The first eight ASCII bytes select the layout: the 64-bit and 32-bit signatures put
            // the stop code, parameters, dump type and timestamp at different offsets.
            string sig = Encoding.ASCII.GetString(h, 0, 8);
            if (sig == "PAGEDU64")
            {
                info.Is64 = true;
                info.Code = U32(h, 0x38);
                for (int i = 0; i < 4; i++) info.Params[i] = U64(h, 0x40 + i * 8);
                if (h.Length >= 0xFB0) { info.DumpType = (int)U32(h, 0xF98); SetTime(info, (long)U64(h, 0xFA8)); }
                info.Valid = true;
            }
            else if (sig == "PAGEDUMP")
            {
                info.Is64 = false;
                info.Code = U32(h, 0x28);
                // 32-bit parameters are four-byte values widened into the ulong array.
                for (int i = 0; i < 4; i++) info.Params[i] = U32(h, 0x2C + i * 4);
                if (h.Length >= 0xFC8) { info.DumpType = (int)U32(h, 0xF88); SetTime(info, (long)U64(h, 0xFC0)); }
                info.Valid = true;
            }
            else
            {
                // An MDMP signature gets its own message; Valid stays false for every unrecognised
                // signature.
                info.Error = sig.StartsWith("MDMP", StringComparison.Ordinal)
                    ? "user-mode dump (an app crash, not a blue screen)"
                    : "not a kernel dump";
            }
        }

        private static void SetTime(DumpInfo info, long fileTime)
        {
            // The header timestamp is authoritative; the file's own date is
            // fallback only. Only trust it when it is a sane FILETIME.
            if (fileTime > 125_911_584_000_000_000L && fileTime < 157_766_016_000_000_000L)
            {
                try
                {
                    // The header holds UTC; it is converted to local time, and a conversion
                    // failure is swallowed, leaving the file date in place.
                    info.Time = DateTime.FromFileTimeUtc(fileTime).ToLocalTime();
                    info.TimeFromHeader = true;
                }
                catch (ArgumentOutOfRangeException) { }
            }
        }

        // ---------------------------------------------------------------- drivers

        private static void ReadDrivers(byte[] all, DumpInfo info)
        {
            List<Module> modules = null;
            uint stackOff = 0, stackLen = 0;
            // Bounds exceptions from a corrupt triage stream are treated like a missing stream,
            // sending control to the name scan below.
            try
            {
                modules = ParseTriage(all, info.Is64, out stackOff, out stackLen);
            }
            catch (IndexOutOfRangeException) { modules = null; }
            catch (ArgumentException) { modules = null; }

            // A names-only module list still fills LoadedDrivers; only the address-based steps
            // below need sizes.
            if (modules != null && modules.Count > 0)
            {
                // Each name is added once, compared case-insensitively, in table order.
                foreach (var m in modules)
                    if (!info.LoadedDrivers.Contains(m.Name, StringComparer.OrdinalIgnoreCase)) info.LoadedDrivers.Add(m.Name);

                if (modules.Any(m => m.Size != 0))
                {
                    // 1) The faulting address lands inside exactly one
                    //    non-kernel driver: the strongest single signal.
                    foreach (ulong p in info.Params)
                    {
                        // Parameters are checked in order and the first hit wins; addresses owned
                        // by a module that Drivers.IsKernel accepts are passed over.
                        var owner = Find(modules, p);
                        if (owner != null && !Drivers.IsKernel(owner.Name))
                        {
                            info.Suspect = owner.Name;
                            info.SuspectHow = "a crash address points into this driver";
                            break;
                        }
                    }

                    // 2) Walk the stack for saved return addresses. The most
                    //    recent third-party driver on it is the top suspect.
                    if (stackLen > 0 && stackOff > 0 && stackOff < all.Length)
                    {
                        // Stack slots are read at pointer size: 8 bytes in 64-bit dumps, 4 in
                        // 32-bit ones.
                        int step = info.Is64 ? 8 : 4;
                        // The scan covers at most 128 KB of stack and never passes the buffer's
                        // end: with stackOff 0x3000 and stackLen 0x40000 it stops at 0x23000.
                        int scanEnd = (int)Math.Min(all.Length, stackOff + Math.Min(stackLen, 128u * 1024));
                        for (long o = stackOff; o + step <= scanEnd; o += step)
                        {
                            ulong v = step == 8 ? U64(all, (int)o) : U32(all, (int)o);
                            var owner = Find(modules, v);
                            // Values that miss every module or land in a kernel module are
                            // skipped; other owners are listed once each, in the order first met,
                            // up to six.
                            if (owner == null || Drivers.IsKernel(owner.Name)) continue;
                            if (!info.StackDrivers.Contains(owner.Name, StringComparer.OrdinalIgnoreCase))
                                info.StackDrivers.Add(owner.Name);
                            if (info.StackDrivers.Count >= 6) break;
                        }
                        // The stack names the suspect only when the parameter check found none.
                        if (info.Suspect == null && info.StackDrivers.Count > 0)
                        {
                            info.Suspect = info.StackDrivers[0];
                            info.SuspectHow = "found on the crash stack";
                        }
                    }
                }
            }
            else
            {
                // Fall back to a raw scan of printable ".sys" strings. This
                // still tells us *what was loaded*, even if we cannot say
                // which module owned the fault.
                foreach (var n in ScanNames(all)) info.LoadedDrivers.Add(n);
            }

            // For a graphics stop code with nothing better, the display driver
            // is a fair default and it says so.
            if (info.Suspect == null && StopCodes.IsGraphics(info.Code))
            {
                // GraphicsDrivers is searched in its own order and the first one present in
                // LoadedDrivers wins, so this default also works after the name scan.
                foreach (var g in Drivers.GraphicsDrivers)
                {
                    if (info.LoadedDrivers.Contains(g, StringComparer.OrdinalIgnoreCase))
                    {
                        info.Suspect = g;
                        info.SuspectHow = "the graphics driver loaded at the time";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Base and Size are zero for a descriptor that failed the plausibility test or when only
        /// names were read; Find skips such entries.
        /// </summary>
        private sealed class Module
        {
            public string Name;
            public ulong Base, Size;
        }

        private static Module Find(List<Module> modules, ulong address)
        {
            // A zero address never matches, so empty parameter or stack slots cannot hit a module.
            if (address == 0) return null;
            // The first containing module in list order is returned; the range is half-open, so
            // Base + Size itself lies outside.
            foreach (var m in modules)
                if (m.Size > 0 && address >= m.Base && address < m.Base + m.Size) return m;
            return null;
        }

        // Returns null if the triage stream cannot be located.
        private static List<Module> ParseTriage(byte[] all, bool is64, out uint callStackOff, out uint callStackSize)
        {
            // Outputs are zeroed first, so every early null return leaves the stack unknown.
            callStackOff = callStackSize = 0;
            // The triage header sits right after the dump header, 8192 bytes in for 64-bit dumps
            // and 4096 for 32-bit, and at least 96 bytes of it must exist.
            int data = is64 ? 8192 : 4096;
            if (all.Length < data + 96) return null;

            // Six 32-bit header fields: the stack's offset and size, unloadedOff and unloadedCount
            // for the descriptor table, and pool and poolLen for the string area.
            callStackOff = U32(all, data + 40);
            callStackSize = U32(all, data + 44);
            uint unloadedOff = U32(all, data + 48);
            uint unloadedCount = U32(all, data + 52);
            uint pool = U32(all, data + 56);
            uint poolLen = U32(all, data + 60);
            // A count, table or pool that does not fit the buffer rejects the stream; a bad stack
            // offset alone only disables the stack scan.
            if (unloadedCount == 0 || unloadedCount > 4000) return null;
            if (unloadedOff < data || unloadedOff >= all.Length) return null;
            if (pool < data || (long)pool + poolLen > all.Length) return null;
            if (callStackOff >= all.Length) { callStackOff = 0; callStackSize = 0; }

            // The descriptor size differs with bitness and build; try each
            // candidate size in turn.
            int[] trySizes = is64 ? new[] { 144, 136, 152, 160, 128 } : new[] { 76, 72, 80, 84 };
            // The first entry size whose table fits and whose every entry yields a valid name is
            // final; no later size is tried after that.
            foreach (int esz in trySizes)
            {
                if (unloadedOff + esz * (long)unloadedCount > all.Length) continue;
                var names = new List<string>();
                bool ok = true;
                for (long i = 0; i < unloadedCount && ok; i++)
                {
                    // Each descriptor starts with the offset of its name in the pool.
                    int off = (int)(unloadedOff + i * esz);
                    uint nameOff = U32(all, off);
                    string n = DumpString(all, nameOff, pool, poolLen);
                    // One unreadable name rejects this entry size.
                    if (n == null) { ok = false; break; }
                    names.Add(n);
                }
                // From here the method returns for this size even if no base/size layout passes,
                // falling back to name-only modules with zero sizes.
                if (!ok) continue;

                // Do the base and size fields line up? A real descriptor has
                // a page-aligned kernel-space base and a non-zero, plausible
                // size.
                foreach (var layout in is64 ? new[] { new[] { 56, 72 }, new[] { 48, 64 }, new[] { 64, 80 } }
                                           : new[] { new[] { 28, 36 }, new[] { 24, 32 }, new[] { 32, 40 } })
                {
                    // A layout whose size field would end past the descriptor is skipped.
                    if (layout[1] + 4 > esz) continue;
                    var modules = new List<Module>();
                    // found counts plausible entries; the layout is accepted once found reaches
                    // 90% of unloadedCount, rounded down but at least 1: 50 entries need 45, 5
                    // need 4, 1 needs 1.
                    int found = 0;
                    for (long i = 0; i < unloadedCount; i++)
                    {
                        int off = (int)(unloadedOff + i * esz);
                        ulong start = is64 ? U64(all, off + layout[0]) : U32(all, off + layout[0]);
                        uint size = U32(all, off + layout[1]);
                        // A believable entry has a kernel-space base (at or above
                        // 0xFFFF800000000000 for 64-bit, 0x80000000 for 32-bit), page alignment
                        // and a size from 0x1000 to 0x20000000 bytes.
                        bool plausible = (is64 ? start >= 0xFFFF800000000000UL : start >= 0x80000000UL)
                                         && (start & 0xFFF) == 0 && size >= 0x1000 && size <= 0x20000000;
                        if (plausible) found++;
                        // Implausible entries keep their name but get zero Base and Size, so Find
                        // never matches them.
                        modules.Add(new Module { Name = names[(int)i], Base = plausible ? start : 0, Size = plausible ? size : 0 });
                    }
                    // Require most of them to look sane.
                    if (found >= Math.Max(1u, unloadedCount * 9 / 10))
                        return modules;
                }

                // Layout probe failed but the names are good: still useful.
                return names.Select(n => new Module { Name = n }).ToList();
            }
            // Reached only when no entry size both fits the buffer and yields readable names for
            // every entry.
            return null;
        }

        // A UTF-16 driver-name string inside the pool buffer: a ULONG
        // character count, then that many UTF-16 characters.
        private static string DumpString(byte[] all, uint off, uint poolOff, uint poolSize)
        {
            // The four-byte count must start inside the pool, and the whole string must end inside
            // both the pool and the buffer.
            if (off < poolOff || off + 4 > (long)poolOff + poolSize) return null;
            uint len = U32(all, off);
            // Counts outside 3..260 characters are rejected.
            if (len < 3 || len > 260) return null;
            long end = off + 4L + len * 2;
            if (end > (long)poolOff + poolSize || end > all.Length) return null;
            string s = Encoding.Unicode.GetString(all, (int)off + 4, (int)len * 2);
            // Any character outside printable ASCII (32..126) rejects the string, which also
            // catches text read with a wrong entry size.
            foreach (char c in s) if (c < 32 || c > 126) return null;
            // A dot must appear after the first character; everything up to the last backslash is
            // dropped, so \drivers\foo.sys becomes foo.sys.
            if (s.IndexOf('.') < 1) return null;
            int slash = s.LastIndexOf('\\');
            return slash >= 0 ? s.Substring(slash + 1) : s;
        }

        // No trustworthy stream: pull every "xxx.sys" the file holds.
        private static IEnumerable<string> ScanNames(byte[] all)
        {
            // The set removes case-insensitive duplicates while outList keeps first-seen order and
            // spelling.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outList = new List<string>();
            // Only the first 16 MB is scanned, and 8 bytes are held back so the eight-byte .sys
            // check cannot read past the end; a buffer under 8 bytes gives a negative limit and no
            // scan.
            int limit = Math.Min(all.Length, 16 * 1024 * 1024) - 8;
            // Only even offsets are tested, matching UTF-16LE text aligned to the buffer start; a
            // name at an odd offset is missed.
            for (int i = 0; i < limit; i += 2)
            {
                if (all[i] != '.' || all[i + 1] != 0) continue;
                // OR with 0x20 lowers an ASCII capital, so .SYS and .Sys match too.
                if ((char)(all[i + 2] | 0x20) != 's' || all[i + 3] != 0) continue;
                if ((char)(all[i + 4] | 0x20) != 'y' || all[i + 5] != 0) continue;
                if ((char)(all[i + 6] | 0x20) != 's' || all[i + 7] != 0) continue;
                // Walks back one UTF-16 character at a time while the high byte is zero and the
                // low byte is a name character, for at most 40 characters.
                int start = i;
                while (start >= 2 && all[start - 1] == 0 && IsNameChar(all[start - 2]) && i - start < 80) start -= 2;
                // At least two characters must precede the dot; the decoded text includes the .sys
                // suffix.
                if (i - start < 4) continue;
                string n = Encoding.Unicode.GetString(all, start, (i - start) + 8);
                if (set.Add(n)) outList.Add(n);
                // Stops after 400 distinct names.
                if (outList.Count >= 400) break;
            }
            return outList;
        }

        private static bool IsNameChar(byte b)
        {
            // Any other byte, such as a space or a second dot, ends the backward walk, so
            // foo.bar.sys is read as bar.sys.
            return (b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9')
                   || b == '_' || b == '-';
        }

        // ---------------------------------------------------------------- bytes

        private static uint U32(byte[] b, int o)
        {
            // Out-of-range offsets read as 0 instead of throwing, which the parsers rely on for
            // truncated files.
            if (o < 0 || o + 4 > b.Length) return 0;
            return BitConverter.ToUInt32(b, o);
        }
        /// <summary>
        /// uint offsets above int.MaxValue read as 0 instead of wrapping to a negative int.
        /// </summary>
        private static uint U32(byte[] b, uint o) { return o > int.MaxValue ? 0u : U32(b, (int)o); }
        private static ulong U64(byte[] b, int o)
        {
            if (o < 0 || o + 8 > b.Length) return 0;
            return BitConverter.ToUInt64(b, o);
        }
    }
}
