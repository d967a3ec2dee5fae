// Purpose: Live workstation hardware readers — CPU, RAM, motherboard, GPU, physical disks and fixed-drive usage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;
using System.Management;
namespace PrinterQueueManager
{
    /// <summary>
    /// Builds a hardware summary for a workstation from WMI queries plus the logical drive list,
    /// and formats names, memory types, disk types and capacities for display. The first Get call
    /// runs ReadStaticHardware under a lock and caches the result for the rest of the session.
    /// Every later call reuses that cache, copies it into a fresh snapshot and adds fixed-drive
    /// usage read live each time. Each WMI section catches its own failure, so a missing class
    /// leaves only that part empty and the rest is still filled. The helper functions do the
    /// cleanup and fallback choices that the query code relies on.
    /// </summary>
    public static class SystemHardwareInfo
    {
        /// <summary>CPUID brand strings look like "Intel(R) Core(TM) i7-14700K CPU @ 3.40GHz" — strip vendor filler.</summary>
        public static string CleanCpuName(string raw)
        {
            // Null, empty or whitespace input returns an empty string before any regex runs.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw;
            // Trademark markers are removed anywhere in the string, in any letter case.
            s = Regex.Replace(s, @"\(R\)|\(TM\)|\(C\)", "", RegexOptions.IgnoreCase);
            // A leading ordinal generation prefix is removed only at the very start of the name.
            s = Regex.Replace(s, @"^\d+(?:st|nd|rd|th)\s+Gen\s+", "", RegexOptions.IgnoreCase);
            // Everything from " CPU @" to the end goes, so the clock suffix never reaches the
            // label. Trace: "A(R)  B CPU @ 2.0GHz" becomes "A  B" here and "A B" after the next
            // steps.
            s = Regex.Replace(s, @"\s+CPU\s*@.*$", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+with\s+Radeon.*$", "", RegexOptions.IgnoreCase);
            // Runs after the removals, because they leave doubled spaces where text was cut out.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // The label is capped at 80 characters and trimmed again, because the cut can end on a
            // space.
            return s.Length > 80 ? s.Substring(0, 80).Trim() : s;
        }

        /// <summary>SMBIOSMemoryType is checked first; the legacy MemoryType field only covers the older DDR generations.</summary>
        public static string DecodeRamType(int smbiosMemoryType, int legacyMemoryType)
        {
            // A matching SMBIOS code always wins. Any unlisted value, including 0, falls through
            // to the legacy field.
            switch (smbiosMemoryType)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
            }
            // When neither code matches, the result is "". ReadStaticHardware treats that as "not
            // found yet" and tries the next DIMM.
            switch (legacyMemoryType)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 24: return "DDR3";
                default: return "";
            }
        }

        // BusType 17 = NVMe; otherwise fall back on media type, then plain model-name heuristics.
        public static string ClassifyDiskType(int mediaType, int busType, string model)
        {
            // The bus check comes first, so an NVMe drive is labelled NVMe whatever media type it
            // reports.
            if (busType == 17) return "NVMe SSD";
            // Media 4 or 5 means SSD and 3 means HDD. Any other value, including 0, falls through
            // to the model-name checks.
            switch (mediaType)
            {
                case 4: case 5: return "SSD";
                case 3: return "HDD";
            }
            // A null model is treated as empty and is lowercased, so the name checks ignore case.
            // The Win32_DiskDrive fallback passes 0 for both codes, so only these checks decide
            // there.
            string m = (model ?? "").ToLowerInvariant();
            if (m.Contains("nvme")) return "NVMe SSD";
            if (m.Contains("ssd") || m.Contains("solid state") || m.Contains("m.2")) return "SSD";
            return "Disk";
        }

        // Win32_BaseBoard returns "To be filled by O.E.M." and WMI sometimes surfaces "Default string" — never show that as a real model.
        private static bool IsOemJunk(string s)
        {
            // Null or blank counts as junk, so callers handle missing and placeholder values the
            // same way.
            if (string.IsNullOrWhiteSpace(s)) return true;
            string t = s.Trim().ToLowerInvariant();
            // A single character, once trimmed, is never treated as a real name.
            if (t.Length < 2) return true;
            // These placeholders are rejected only as exact matches after trimming and
            // lowercasing.
            switch (t)
            {
                case "none": case "n/a": case "unknown": case "oem":
                    return true;
            }
            // The remaining tests match substrings, so a placeholder buried inside a longer string
            // is rejected too.
            if (t.Contains("to be filled")) return true;
            if (t.Contains("default string")) return true;
            if (t.Contains("system product")) return true;
            if (t.Contains("system manufacturer")) return true;
            if (t.Contains("not applicable")) return true;
            if (t.Contains("not specified")) return true;
            if (t.Contains("standard pc")) return true;
            // "Base Board" is OEM filler even at the end of a longer string
            if (t.Contains("base board")) return true;
            return false;
        }

        // Vendor-only collapse ("ASUS PRIME B650-PLUS", not the full marketing title).
        private static string ShortVendor(string mfr)
        {
            // A junk vendor returns "", which lets CombineVendorModel drop it entirely.
            if (IsOemJunk(mfr)) return "";
            string m = mfr.Trim();
            string t = m.ToLowerInvariant();
            // Short names are tested only as an exact match or a prefix, because a plain substring
            // test would also hit unrelated words that contain those letters.
            if (t.Contains("asustek") || t.StartsWith("asus")) return "ASUS";
            if (t.Contains("gigabyte")) return "GIGABYTE";
            if (t.Contains("micro-star") || t == "msi") return "MSI";
            if (t.Contains("asrock")) return "ASRock";
            if (t.Contains("lenovo")) return "Lenovo";
            if (t.Contains("dell")) return "Dell";
            if (t.Contains("hewlett") || t == "hp" || t.StartsWith("hp ")) return "HP";
            if (t.Contains("acer")) return "Acer";
            if (t.Contains("apple")) return "Apple";
            if (t.Contains("intel")) return "Intel";
            if (t.Contains("biostar")) return "BIOSTAR";
            // An unrecognised vendor is returned trimmed, with its original letter case.
            return m;
        }

        /// <summary>
        /// Joins a vendor and a model after cleanup. Both junk gives ""; if only one survives, that
        /// one is returned alone. Vendor "V" with model "v 10" gives "v 10", because the model
        /// already contains the vendor.
        /// </summary>
        private static string CombineVendorModel(string mfr, string model)
        {
            string v = ShortVendor(mfr);
            string md = IsOemJunk(model) ? "" : model.Trim();
            if (v.Length == 0 && md.Length == 0) return "";
            if (v.Length == 0) return md;
            if (md.Length == 0) return v;
            // model already contains the vendor name (e.g. "ASUS PRIME B650") — don't double it
            if (md.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) return md;
            return v + " " + md;
        }

        /// <summary>Short board label: vendor + SKU when useful.</summary>
        public static string PickBoardLabel(string csMfr, string csModel, string bbMfr, string bbProduct)
        {
            // Both candidate labels are built first, so the fallbacks below can reuse them without
            // cleaning the input again.
            string fromCs = CombineVendorModel(csMfr, csModel);
            string fromBb = CombineVendorModel(bbMfr, bbProduct);
            // The system pair wins only if its own model is usable. A good system vendor with a
            // junk model gives way to the board pair.
            if (!IsOemJunk(csModel) && fromCs.Length > 0)
                return fromCs.Length <= 80 ? fromCs : fromCs.Substring(0, 80).Trim();
            // The board pair is the second choice, cut to the same 80-character limit.
            if (fromBb.Length > 0)
                return fromBb.Length <= 80 ? fromBb : fromBb.Substring(0, 80).Trim();
            // Only the system vendor is left (or nothing at all).
            return fromCs.Length <= 80 ? fromCs : fromCs.Substring(0, 80).Trim();
        }

        // GB (computed with 1e9) below 1000 stays as-is; from there it flips to TB.
        public static string FormatCapacityGb(long gb)
        {
            // Zero or negative capacity shows as "-".
            if (gb <= 0) return "-";
            if (gb >= 1000)
            {
                // Values from 1000 up are shown in TB with one decimal place: 1920 gives 1.92,
                // which rounds to 1.9 and prints "1.9 TB". 999 stays "999 GB".
                double tb = Math.Round(gb / 1000.0, 1);
                // A whole number such as 2000 → 2.0 prints as "2 TB". The invariant culture makes
                // the decimal separator a dot on every locale.
                return (tb == Math.Floor(tb) ? ((long)tb).ToString(CultureInfo.InvariantCulture) : tb.ToString("0.0", CultureInfo.InvariantCulture)) + " TB";
            }
            return gb.ToString(CultureInfo.InvariantCulture) + " GB";
        }

        // WMI is slow per call; all slow-moving hardware (CPU/RAM/board/GPU/physical disks) is
        // read once per session via a locked static cache. Logical drive usage stays live per Get() call.
        private static readonly object Gate = new object();
        /// <summary>
        /// Stays null until the first Get call. Nothing here resets it, so hardware changes during
        /// the session are not picked up.
        /// </summary>
        private static SystemHardwareSnapshot _staticInfo;

        /// <summary>
        /// The queries run inside the lock, so threads that call at the same time wait and the slow
        /// reads happen only once.
        /// </summary>
        public static SystemHardwareSnapshot Get()
        {
            SystemHardwareSnapshot st;
            lock (Gate)
            {
                // ReadStaticHardware catches its own failures and always returns a snapshot, so a
                // partly empty result is cached and never retried.
                if (_staticInfo == null) _staticInfo = ReadStaticHardware();
                st = _staticInfo;
            }
            // Hand out copies so callers can never poison the shared cache by mutating lists/fields.
            var snap = new SystemHardwareSnapshot();
            // Strings and value fields are copied straight across. The disk list below gets a new
            // list instance, so adding or removing entries on the copy leaves the cache unchanged.
            snap.cpu = st.cpu;
            snap.cores = st.cores;
            snap.threads = st.threads;
            snap.ramGb = st.ramGb;
            snap.ramType = st.ramType;
            snap.ramSpeed = st.ramSpeed;
            snap.ramUsed = st.ramUsed;
            snap.ramSlots = st.ramSlots;
            snap.board = st.board;
            snap.gpu = st.gpu;
            // A null cached list becomes an empty list, so callers never see a null list.
            snap.disks = st.disks != null ? new List<DiskHardwareInfo>(st.disks) : new List<DiskHardwareInfo>();
            // Drive usage is read after the lock is released, so slow volume access never blocks
            // other callers.
            snap.drives = ReadFixedDrives();
            return snap;
        }

        /// <summary>
        /// Each hardware section runs in its own try block. A failure leaves that section at its
        /// defaults and moves on to the next one.
        /// </summary>
        private static SystemHardwareSnapshot ReadStaticHardware()
        {
            var snap = new SystemHardwareSnapshot();
            // Both lists are created up front, so they are never null even if every query fails.
            snap.disks = new List<DiskHardwareInfo>();
            snap.drives = new List<DriveHardwareInfo>();

            // CPU + physical core count
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                using (var cpus = searcher.Get())
                {
                    // WMI returns one row per processor package. On a multi-socket machine the
                    // name comes from the first one and the core and thread counts are added up.
                    foreach (ManagementObject cpu in cpus)
                    {
                        using (cpu)
                        {
                            if (string.IsNullOrEmpty(snap.cpu)) snap.cpu = CleanCpuName(Convert.ToString(cpu["Name"] ?? ""));
                            snap.cores += SafeInt(cpu["NumberOfCores"]);
                            snap.threads += SafeInt(cpu["NumberOfLogicalProcessors"]);
                        }
                    }
                }
            }
            catch { /* WMI unavailable - fields stay empty */ }

            // Installed RAM: sum every physical DIMM and count slots in use.
            // The OS-visible total from Win32_ComputerSystem is only the fallback below.
            long ramBytes = 0;
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Capacity, Speed, SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory"))
                    using (var sticks = searcher.Get())
                    {
                        foreach (ManagementObject m in sticks)
                        {
                            using (m)
                            {
                                // Only DIMMs with a positive capacity add to the byte total and
                                // the populated count. Rows with no capacity are skipped.
                                long cap = SafeLong(m["Capacity"]);
                                if (cap > 0) { ramBytes += cap; snap.ramUsed++; }
                                int sp = SafeInt(m["Speed"]);
                                // The highest speed of any DIMM is kept, so mixed modules report
                                // the fastest one.
                                if (sp > snap.ramSpeed) snap.ramSpeed = sp;
                                // The memory type comes from the first DIMM that decodes to a
                                // non-empty name.
                                if (string.IsNullOrEmpty(snap.ramType))
                                    snap.ramType = DecodeRamType(SafeInt(m["SMBIOSMemoryType"]), SafeInt(m["MemoryType"]));
                            }
                        }
                    }
                }
                catch { /* fall through to the OS-visible total below */ }

                // Total slot count is its own query so a quirky DIMM read can't hide slot info.
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT MemoryDevices, Use FROM Win32_PhysicalMemoryArray"))
                    using (var arrays = searcher.Get())
                    {
                        foreach (ManagementObject a in arrays)
                        {
                            using (a)
                            {
                                // Use 3 = System memory; 0 is also counted for firmware that never sets the field.
                                int use = SafeInt(a["Use"]);
                                // Slot counts are added up across all matching arrays.
                                if (use == 0 || use == 3) snap.ramSlots += SafeInt(a["MemoryDevices"]);
                            }
                        }
                    }
                }
                catch { /* ramSlots stays 0 */ }
                // If the arrays report 2 slots but 4 DIMMs were counted, 4 is shown instead. A
                // slot count of 0 stays 0 to mean unknown.
                if (snap.ramSlots > 0 && snap.ramSlots < snap.ramUsed) snap.ramSlots = snap.ramUsed; // never report fewer slots than populated DIMMs
            }

            // Motherboard - Win32_BaseBoard often says "To be filled by O.E.M." even when the box has a real SKU,
            // so we also pull Win32_ComputerSystem Manufacturer/Model and let PickBoardLabel choose the usable one.
            string csMfr = "", csModel = "";
            long tcsMemBytes = 0;
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    using (var systems = searcher.Get())
                    {
                        foreach (ManagementObject cs in systems)
                        {
                            using (cs)
                            {
                                csMfr = Convert.ToString(cs["Manufacturer"] ?? "");
                                csModel = Convert.ToString(cs["Model"] ?? "");
                                tcsMemBytes = SafeLong(cs["TotalPhysicalMemory"]);
                            }
                            // Only the first row is used.
                            break;
                        }
                    }
                }
                catch { }
                // Prefer the installed-DIMM sum; fall back to OS-visible total if those queries failed.
                long memBytes = ramBytes > 0 ? ramBytes : tcsMemBytes;
                // Bytes are rounded to whole GiB: 34359738368 gives 32. The floor of 1 keeps very
                // small nonzero totals from showing as 0.
                if (memBytes > 0) snap.ramGb = Math.Max(1, (int)Math.Round(memBytes / 1073741824.0));

                string bbMfr = "", bbProduct = "";
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    using (var boards = searcher.Get())
                    {
                        foreach (ManagementObject b in boards)
                        {
                            using (b)
                            {
                                bbMfr = Convert.ToString(b["Manufacturer"] ?? "");
                                bbProduct = Convert.ToString(b["Product"] ?? "");
                            }
                            // Only the first board row is read.
                            break;
                        }
                    }
                }
                catch { }
                snap.board = PickBoardLabel(csMfr, csModel, bbMfr, bbProduct);
            }

            // GPU - remote-session / basic display adapters only count when no real GPU is present.
            {
                try
                {
                    // Real and remote-style adapters go into separate lists so the remote ones can
                    // serve as a fallback.
                    var realGpus = new List<string>();
                    var remoteGpus = new List<string>();
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    using (var gpus = searcher.Get())
                    {
                        foreach (ManagementObject g in gpus)
                        {
                            using (g)
                            {
                                string name = Convert.ToString(g["Name"] ?? "").Trim();
                                // Adapters with a blank name are skipped.
                                if (name.Length == 0) continue;
                                string nl = name.ToLowerInvariant();
                                // Remote-session and basic adapters are recognised only by
                                // substrings in the lowercased name.
                                bool isRemote = nl.Contains("remote display") || nl.Contains("basic display") || nl.Contains("parsec") || nl.Contains("citrix") || nl.Contains("anydesk");
                                var bucket = isRemote ? remoteGpus : realGpus;
                                // The same adapter name listed twice is added only once.
                                if (!bucket.Contains(name)) bucket.Add(name);
                            }
                        }
                    }
                    // Remote adapters are used only when no real adapter was found.
                    var picked = realGpus.Count > 0 ? realGpus : remoteGpus;
                    if (picked.Count > 2) picked = picked.GetRange(0, 2); // iGPU + discrete dual-GPU setup keeps both
                    // At most two names are joined with " + ". The result is then capped at 100
                    // characters.
                    snap.gpu = string.Join(" + ", picked.ToArray());
                    if (snap.gpu.Length > 100) snap.gpu = snap.gpu.Substring(0, 100).Trim();
                }
                catch { }
            }

            // Physical drives - the Storage Management API exposes MediaType and BusType,
            // which tell real NVMe/SSD storage apart from a plain model-name guess.
            {
                try
                {
                    // The storage namespace is separate from the default one. Connect throws when
                    // it is missing, and the outer catch sends control to the fallback.
                    var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
                    scope.Connect();
                    using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FriendlyName, Model, Size, MediaType, BusType FROM MSFT_PhysicalDisk")))
                    using (var disks = searcher.Get())
                    {
                        foreach (ManagementObject d in disks)
                        {
                            using (d)
                            {
                                int bus = SafeInt(d["BusType"]); // 7 = USB — not fixed hardware
                                if (bus == 7) continue;
                                // Disks that report zero or no size are skipped.
                                long back = SafeLong(d["Size"]);
                                if (back <= 0) continue;
                                // Model is used only when FriendlyName is null. An empty
                                // FriendlyName stays empty.
                                string mdl = Convert.ToString(d["FriendlyName"] ?? d["Model"] ?? "").Trim();
                                if (mdl.Length > 70) mdl = mdl.Substring(0, 70).Trim();
                                int media = SafeInt(d["MediaType"]);
                                // Capacity uses decimal gigabytes: 512110190592 bytes rounds to
                                // 512. The floor of 1 keeps tiny disks from showing 0.
                                snap.disks.Add(new DiskHardwareInfo { m = mdl, t = ClassifyDiskType(media, bus, mdl), gb = Math.Max(1, (long)Math.Round(back / 1000000000.0)) });
                                // The list stops at 12 disks.
                                if (snap.disks.Count >= 12) break;
                            }
                        }
                    }
                }
                catch { /* Storage Management namespace may be absent - fall back below */ }
                {
                    // Fallback when MSFT_PhysicalDisk yields nothing. USB drives are skipped
                    // by InterfaceType the same way the Storage API filters BusType 7.
                    if (snap.disks.Count == 0)
                    {
                        // This runs whenever the list is still empty, which also covers the case
                        // where the storage query worked but every disk was filtered out.
                        try
                        {
                            using (var searcher = new ManagementObjectSearcher("SELECT Model, Size, InterfaceType FROM Win32_DiskDrive"))
                            using (var drives = searcher.Get())
                            {
                                foreach (ManagementObject d in drives)
                                {
                                    using (d)
                                    {
                                        // The interface check ignores case. A missing value
                                        // becomes "" and is kept.
                                        string iface = Convert.ToString(d["InterfaceType"] ?? "");
                                        if (string.Equals(iface, "USB", StringComparison.OrdinalIgnoreCase)) continue;
                                        long size = SafeLong(d["Size"]);
                                        if (size <= 0) continue;
                                        string mdl = Convert.ToString(d["Model"] ?? "").Trim();
                                        if (mdl.Length > 70) mdl = mdl.Substring(0, 70).Trim();
                                        // Both type codes are passed as 0, so ClassifyDiskType
                                        // decides only from the model name.
                                        snap.disks.Add(new DiskHardwareInfo { m = mdl, t = ClassifyDiskType(0, 0, mdl), gb = Math.Max(1, (long)Math.Round(size / 1000000000.0)) });
                                        // The same 12-disk cap applies here as on the main path.
                                        if (snap.disks.Count >= 12) break;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            return snap;
        }

        // Logical fixed volumes only, read fresh on every call since usage changes between refreshes.
        private static List<DriveHardwareInfo> ReadFixedDrives()
        {
            var drives = new List<DriveHardwareInfo>();
            try
            {
                foreach (var di in DriveInfo.GetDrives())
                {
                    try
                    {
                        // The short-circuit order means TotalSize is never read on a drive that is
                        // not ready.
                        if (di.DriveType != DriveType.Fixed || !di.IsReady || di.TotalSize <= 0) continue;
                        // The trailing backslash is removed, so "C:\" becomes "C:".
                        string ltr = (di.Name ?? "").TrimEnd('\\');
                        string lbl = "";
                        // Reading the label can throw. Its own catch keeps the drive with an empty
                        // label instead of dropping it.
                        try { lbl = (di.VolumeLabel ?? "").Trim(); } catch { }
                        if (lbl.Length > 32) lbl = lbl.Substring(0, 32).Trim();
                        // Sizes are in GiB rounded to one decimal place. The free figure is the
                        // space available to the current user.
                        drives.Add(new DriveHardwareInfo {
                            d = ltr,
                            l = lbl,
                            tgb = Math.Round(di.TotalSize / 1073741824.0, 1),
                            fgb = Math.Round(di.AvailableFreeSpace / 1073741824.0, 1)
                        });
                        // The list stops at 26 volumes.
                        if (drives.Count >= 26) break;
                    }
                    catch { /* a single flaky volume must not drop the rest of the list */ }
                }
            }
            catch { }
            return drives;
        }

        // Null-safe WMI value conversion — WMI numeric properties can come back boxed as odd types,
        // so never trust a direct cast.
        private static int SafeInt(object v)
        {
            if (v == null) return 0;
            // Null returns 0, and any conversion error, including overflow or a non-numeric
            // string, also returns 0.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }
        private static long SafeLong(object v)
        {
            if (v == null) return 0;
            // Same rules as SafeInt, widened to 64 bits for byte counts.
            try { return Convert.ToInt64(v); } catch { return 0; }
        }
    }

    /// <summary>Hardware summary: CPU, RAM, board, GPU, physical disks and fixed-drive usage.</summary>
    public class SystemHardwareSnapshot
    {
        public string cpu;
        /// <summary>
        /// Cores and threads are added up across all processor packages.
        /// </summary>
        public int cores;
        public int threads;
        /// <summary>
        /// Whole GiB from the DIMM sum, or from the OS total if no DIMM was read. 0 means neither
        /// source worked.
        /// </summary>
        public int ramGb;
        public string ramType;
        /// <summary>
        /// The highest speed any DIMM reported. 0 when none reported one.
        /// </summary>
        public int ramSpeed;
        /// <summary>
        /// The number of DIMMs with a nonzero capacity.
        /// </summary>
        public int ramUsed;
        /// <summary>
        /// The total slot count, raised to at least ramUsed when known. 0 means unknown.
        /// </summary>
        public int ramSlots;
        public string board;
        public string gpu;
        /// <summary>
        /// Physical disks, at most 12. Never null in a snapshot returned by Get.
        /// </summary>
        public List<DiskHardwareInfo> disks;
        /// <summary>
        /// Fixed volumes read fresh on each Get, at most 26.
        /// </summary>
        public List<DriveHardwareInfo> drives;
    }
}
