/*
 * Derives a machine code from hashed hardware identifiers and gathers OS and hardware summaries,
 * reading WMI and the 64-bit registry view. MachineIdentity.Compute must run before Code or Hw are
 * read, because both stay null until it does. WindowsInfo.Get and SystemHardwareInfo.Collect fill
 * their DTO on the first call and return that same cached instance afterwards. Every WMI or
 * registry failure is swallowed, leaving the affected field at its default instead of throwing.
 */
using System;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace UsbGuard
{
    /// <summary>
    /// Filled only by WindowsInfo.Get. build and ubr stay 0 when the registry values are missing or
    /// not in the expected form.
    /// </summary>
    public class OsInfoDto
    {
        public string name;
        public string edition;
        public string display;
        public int build;
        public int ubr;
        public string arch;
    }

    public class DiskRecDto
    {
        public string m;
        public string t;
        public long gb;
    }

    /// <summary>
    /// tgb and fgb hold total and free space in GB rounded to one decimal, as set in
    /// SystemHardwareInfo.Collect.
    /// </summary>
    public class DriveRecDto
    {
        public string d; // drive letter name
        public string l; // volume label
        public double tgb;
        public double fgb;
    }

    /// <summary>
    /// Filled by SystemHardwareInfo.Collect. ramUsed holds the number of memory modules WMI
    /// reported, and ramGb their summed capacity in whole GB.
    /// </summary>
    public class SysInfoDto
    {
        public string cpu;
        public int cores;
        public int threads;
        public int ramGb;
        public string ramType;
        public int ramSpeed;
        public int ramUsed;
        public int ramSlots;
        public string board;
        public string gpu;
        public System.Collections.Generic.List<DiskRecDto> disks;
        public System.Collections.Generic.List<DriveRecDto> drives;
    }

    /// <summary>
    /// Code and Hw are written together at the end of Compute and keep their values for the life of
    /// the process.
    /// </summary>
    public static class MachineIdentity
    {
        /// <summary>The user-facing machine identifier (e.g. PD-XXXX-XXXX-XXXX).</summary>
        public static string Code { get; private set; }
        /// <summary>Hashed 16-char hardware components the identifier is derived from.</summary>
        public static string[] Hw { get; private set; }

        /// <summary>
        /// Rejects placeholder values. Returns true for null or empty input, under 3 characters
        /// after trimming, known filler phrases, or text made only of '0' and '-' or only of 'f'
        /// and '-' after lower-casing. Examples: "0000-0000" and "FFFF-FFFF" are both junk.
        /// </summary>
        private static bool Junk(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            string t = s.Trim().ToLowerInvariant();
            return t.Length < 3 || t.Contains("to be filled") || t.Contains("default string") ||
                   t.Contains("not applicable") || t == "none" || t == "n/a" || t.Contains("not specified") ||
                   t.Contains("system serial") || t.Replace("0", "").Replace("-", "").Length == 0 ||
                   t.Replace("f", "").Replace("-", "").Length == 0;
        }

        /// <summary>
        /// Returns the trimmed first non-junk value of prop across all returned objects. Returns
        /// null when none qualifies or when the query throws, such as when WMI is unavailable.
        /// </summary>
        private static string Wmi(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            object v = o[prop];
                            if (v != null && !Junk(v.ToString()))
                                return v.ToString().Trim();
                        }
            }
            catch { }
            return null;
        }

        public static void Compute()
        {
            // Makes repeated calls cheap: once both values exist, nothing is re-queried.
            if (!string.IsNullOrEmpty(Code) && Hw != null) return;

            // The baseboard serial is preferred. If it is missing or junk, the system product UUID
            // fills the same slot.
            string board = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")
                        ?? Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string cpu   = Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            string guid  = null;
            try
            {
                // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit
                // one.
                using (RegistryKey bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = bk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) guid = k.GetValue("MachineGuid") as string;
            }
            catch { }

            string[] raw = { board, cpu, guid };
            string[] hw  = new string[3];
            // Each value is upper-cased and salted with its slot index before hashing, then
            // truncated to 16 characters. Case differences therefore do not change the result, and
            // equal strings in different slots hash differently. Missing values stay blank rather
            // than being dropped, so each component keeps its position in the joined string.
            for (int i = 0; i < 3; i++)
                hw[i] = string.IsNullOrEmpty(raw[i]) ? "" : LicenseFormat.Sha256Hex("pd|" + i + "|" + raw[i].ToUpperInvariant()).Substring(0, 16);

            // Defensive last resort so identity can never be empty.
            if (hw[0] == "" && hw[1] == "" && hw[2] == "")
                hw[2] = LicenseFormat.Sha256Hex("pd|name|" + Environment.MachineName).Substring(0, 16);

            // Hashes the three slots joined with '|', so changing any single component changes the
            // code.
            string full = LicenseFormat.Sha256Hex(string.Join("|", hw));
            var sb = new StringBuilder("PD-");
            // Each of the 12 characters comes from one two-hex-digit pair of full, modulo the
            // 32-character alphabet, with dashes after characters 4 and 8. Example: the pair "a7"
            // is 167, 167 % 32 = 7, which picks 'H'.
            for (int i = 0; i < 12; i++)
            {
                if (i == 4 || i == 8) sb.Append('-');
                sb.Append("ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Convert.ToInt32(full.Substring(i * 2, 2), 16) % 32]);
            }
            Hw = hw;
            Code = sb.ToString();
        }
    }

    public static class WindowsInfo
    {
        /// <summary>
        /// Holds the result of the first Get; it is never cleared.
        /// </summary>
        private static OsInfoDto _cached;

        /// <summary>
        /// The first call reads CurrentVersion once. DisplayVersion falls back to ReleaseId, the
        /// build number comes from CurrentBuildNumber or else CurrentBuild, and UBR is used only
        /// when stored as an int. Later calls return the cached object.
        /// </summary>
        public static OsInfoDto Get()
        {
            if (_cached != null) return _cached;
            var di = new OsInfoDto();
            try
            {
                using (RegistryKey bk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = bk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null)
                    {
                        di.name    = k.GetValue("ProductName") as string;
                        di.edition = k.GetValue("EditionID") as string;
                        di.display = (k.GetValue("DisplayVersion") as string) ?? (k.GetValue("ReleaseId") as string);
                        int bn;
                        if (int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber") ?? k.GetValue("CurrentBuild")), out bn))
                            di.build = bn;
                        object ubr = k.GetValue("UBR");
                        if (ubr is int) di.ubr = (int)ubr;
                    }
            }
            catch { }
            // Windows 11 correction (ProductName still says 10)
            if (di.build >= 22000 && di.name != null && di.name.StartsWith("Windows 10"))
                di.name = "Windows 11" + di.name.Substring(10);
            // When the registry gave no product name, the runtime's version string is used so name
            // is never empty.
            if (string.IsNullOrEmpty(di.name)) di.name = Environment.OSVersion.VersionString;
            di.arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            _cached = di;
            return di;
        }
    }

    public static class SystemHardwareInfo
    {
        private static SysInfoDto _cached;

        /// <summary>
        /// Each WMI area runs in its own try, so one failing query leaves only its fields empty.
        /// The first processor and baseboard are used, along with the first video controller that
        /// reports a name. Memory capacity is summed across all modules.
        /// </summary>
        public static SysInfoDto Collect()
        {
            if (_cached != null) return _cached;
            var r = new SysInfoDto();
            r.disks = new System.Collections.Generic.List<DiskRecDto>();
            r.drives = new System.Collections.Generic.List<DriveRecDto>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            if (o["Name"] != null) r.cpu = o["Name"].ToString().Trim();
                            if (o["NumberOfCores"] != null) r.cores = Convert.ToInt32(o["NumberOfCores"]);
                            if (o["NumberOfLogicalProcessors"] != null) r.threads = Convert.ToInt32(o["NumberOfLogicalProcessors"]);
                            break;
                        }
            }
            catch { }
            try
            {
                long total = 0; int slots = 0;
                using (var s = new ManagementObjectSearcher("SELECT Capacity, Speed FROM Win32_PhysicalMemory"))
                    foreach (ManagementObject o in s.Get())   // multiple DIMMs
                        using (o)
                        {
                            slots++;
                            if (o["Capacity"] != null) total += Convert.ToInt64(o["Capacity"]);
                            // Takes the speed of the first module that reports one; mixed-speed
                            // modules are not averaged.
                            if (o["Speed"] != null && r.ramSpeed == 0) r.ramSpeed = Convert.ToInt32(o["Speed"]);
                        }
                r.ramUsed = slots;
                // Example: two 8589934592-byte modules total 17179869184 bytes, and dividing by
                // 1073741824 gives ramGb 16.
                if (total > 0) r.ramGb = (int)Math.Round(total / (1024.0 * 1024 * 1024));
            }
            catch { }
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            string mfr = o["Manufacturer"] != null ? o["Manufacturer"].ToString().Trim() : "";
                            string prod = o["Product"] != null ? o["Product"].ToString().Trim() : "";
                            // Joins manufacturer and product with a space and trims, giving ""
                            // when both are missing.
                            r.board = (mfr + " " + prod).Trim(); break;
                        }
            }
            catch { }
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            if (o["Name"] != null)
                            {
                                r.gpu = o["Name"].ToString().Trim();
                                break;
                            }
                        }
            }
            catch { }
            try
            {
                foreach (var di in System.IO.DriveInfo.GetDrives())
                {
                    // Only fixed drives that are ready are listed, which excludes removable and
                    // network drives. The IsReady test avoids reading sizes from drives that
                    // cannot answer.
                    if (di.DriveType == System.IO.DriveType.Fixed && di.IsReady)
                    {
                        var dr = new DriveRecDto();
                        // Turns "C:\" into "C:".
                        dr.d = di.Name.TrimEnd('\\');
                        dr.l = di.VolumeLabel;
                        // Example: 512110190592 bytes / 1073741824 gives 476.9 after rounding to
                        // one decimal.
                        dr.tgb = Math.Round(di.TotalSize / (1024.0 * 1024 * 1024), 1);
                        dr.fgb = Math.Round(di.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1);
                        r.drives.Add(dr);
                    }
                }
            }
            catch { }
            // The object is cached even when some queries failed, so later calls never retry the
            // missing parts.
            _cached = r;
            return r;
        }
    }
}
