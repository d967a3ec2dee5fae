/*
 * Lists this computer's physical printers, turns Windows sharing on or off for one of them, and on
 * another computer finds and connects to the print shares of a given host. Share names and host
 * input are always checked first by ValidateShareName, ValidateHostTarget or TryParseUncInput, so
 * only checked text reaches UNC paths, WQL queries and the net.exe and printui command lines.
 * Remote listing tries NetShareEnum first on a background task that is shared per host, and falls
 * back to parsing `net view` output. Changing a share and connecting to one only run when the
 * caller passes licensed = true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// ระบบแชร์ Printer ภายใน LAN
    /// - แม่: แสดงเครื่อง Printer ในเครื่องพร้อม Share path \\IP\ShareName และเปิด/ปิดแชร์
    /// - ลูก: ใส่ IP/hostname เครื่องแม่ระบบจะ list/connect เอง ไม่บังคับให้เลือก Printer ในเครื่อง
    /// </summary>
    public static class PrinterSharingService
    {
        /// <summary>
        /// Returned as the failure text by every public action whose licensed argument is false,
        /// before any other check runs.
        /// </summary>
        private const string LicenseRequiredMessage = "ฟีเจอร์แชร์ปริ้นเตอร์ต้องเปิดใช้งาน \"คีย์เสริม · แชร์ปริ้นเตอร์\" ก่อน";
        /// <summary>
        /// Used in two ways: ValidateShareName rejects any name containing one of these, and
        /// SuggestShareName drops them. CR, LF and tab are included so a share name stays on one
        /// line when it is put into a UNC path or a process argument.
        /// </summary>
        private static readonly char[] ForbiddenShareChars =
            { '\\', '/', ':', '*', '?', '"', '<', '>', '|', ';', '&', '^', '%', '\r', '\n', '\t' };
        /// <summary>
        /// Accepts 1 to 63 characters that start and end with a letter or digit, with dots,
        /// underscores or hyphens allowed in between: "PC-01" and "pc1.local" match, while "-PC"
        /// and "PC_" do not.
        /// </summary>
        private static readonly Regex HostnameRegex = new Regex("^[A-Za-z0-9](?:[A-Za-z0-9._-]{0,61}[A-Za-z0-9])?$", RegexOptions.Compiled);
        private static readonly Regex AllDigitsAndDotsRegex = new Regex("^[0-9.]+$", RegexOptions.Compiled);
        /// <summary>
        /// Matches a share row: a lazy name, at least two spaces, the type word Print or its Thai
        /// equivalent, then an optional remark. Example: "HP1020    Print   Front desk" gives group
        /// 1 "HP1020" and group 2 "Front desk". Names with single spaces stay whole because only a
        /// gap of two or more spaces ends the name.
        /// </summary>
        private static readonly Regex NetViewPrintRowRegex = new Regex(@"^\s*(.+?)\s{2,}(?:Print|เครื่องพิมพ์)(?:\s+(.*?))?\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Share-type values of SHARE_INFO_1: type 1 is a print queue, the high bit marks special
        /// or administrative shares, and the mask removes flag bits before the type is compared.
        /// </summary>
        private const uint STYPE_PRINTQ = 1;
        private const uint STYPE_SPECIAL = 0x80000000;
        private const uint STYPE_TYPE_MASK = 0x0FFFFFFF;
        /// <summary>
        /// Asks NetShareEnum to allocate one buffer large enough for every entry in a single call.
        /// </summary>
        private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
        private const int NERR_Success = 0;
        /// <summary>
        /// EnumRemotePrintSharesWin32 treats this result like success and reads the entries that
        /// are already in the buffer.
        /// </summary>
        private const int ERROR_MORE_DATA = 234;
        /// <summary>
        /// Guards RemoteEnumerations; every read, prune and insert happens inside
        /// GetRemoteEnumeration under this lock.
        /// </summary>
        private static readonly object RemoteEnumerationGate = new object();
        /// <summary>
        /// Holds, per host (compared without case), the background NetShareEnum task, so repeated
        /// searches for the same host join the running call instead of starting another one.
        /// </summary>
        private static readonly Dictionary<string, Task<NetShareEnumResult>> RemoteEnumerations =
            new Dictionary<string, Task<NetShareEnumResult>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ok is true whenever NetShareEnum returned success or more-data, even with no items.
        /// ListRemoteSharedPrinters then trusts the list as it is and skips the net view fallback.
        /// </summary>
        private class NetShareEnumResult
        {
            public bool Ok;
            public List<RemoteSharedPrinter> Items;
        }
        /// <summary>
        /// Mirrors the native level-1 share record. The name and remark stay as IntPtr and are read
        /// with PtrToStringUni, because the strings live in the netapi32 buffer that is later
        /// released with NetApiBufferFree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_1
        {
            public IntPtr shi1_netname;
            public uint shi1_type;
            public IntPtr shi1_remark;
        }
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string servername, int level, out IntPtr bufptr, uint prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);
        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Checks run in this order: blank, length over 80 after trimming, a leading or trailing
        /// dot, forbidden characters. Each failure sets a Thai message in error. On success,
        /// cleaned is the trimmed input, so "  Laser1 " gives "Laser1". Both out values are null on
        /// any failure.
        /// </summary>
        public static bool ValidateShareName(string input, out string cleaned, out string error)
        {
            cleaned = null;
            error = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                error = "กรุณาระบุชื่อแชร์ของเครื่องพิมพ์";
                return false;
            }
            string s = input.Trim();
            if (s.Length > 80)
            {
                error = "ชื่อแชร์ต้องไม่เกิน 80 ตัวอักษร";
                return false;
            }
            if (s.StartsWith(".") || s.EndsWith("."))
            {
                error = "ชื่อแชร์ห้ามขึ้นต้นหรือลงท้ายด้วยจุด (.)";
                return false;
            }
            if (s.IndexOfAny(ForbiddenShareChars) >= 0)
            {
                error = "ชื่อแชร์มีอักขระต้องห้าม (\\ / : * ? \" < > | ; & ^ %)";
                return false;
            }
            cleaned = s;
            return true;
        }

        public static bool ValidateHostTarget(string input, out string host, out string error)
        {
            host = null;
            error = null;
            if (string.IsNullOrWhiteSpace(input)) { error = "กรุณาระบุ IP หรือชื่อเครื่องแม่"; return false; }
            string value = input.Trim();
            // A leading double backslash is removed, so "\\PC01" and "PC01" are validated the same
            // way.
            if (value.StartsWith("\\\\")) value = value.Substring(2);
            // The 63-character limit, the ".." check and the slash checks apply to both the IPv4
            // path and the hostname path.
            if (value.Length == 0 || value.Length > 63 || value.Contains("..") || value.IndexOf('\\') >= 0 || value.IndexOf('/') >= 0)
            {
                error = "รูปแบบ IP หรือชื่อเครื่องแม่ไม่ถูกต้อง";
                return false;
            }
            if (AllDigitsAndDotsRegex.IsMatch(value))
            {
                string normalized;
                // For all-digit input, host receives the normalized form returned by
                // NetworkPrinterDiscovery.TryParseAddress, not the raw text.
                if (!NetworkPrinterDiscovery.TryParseAddress(value, out normalized))
                {
                    error = "กรุณาระบุ IPv4 ในวง LAN ที่ถูกต้อง (เช่น 192.168.1.10)";
                    return false;
                }
                host = normalized;
                return true;
            }
            if (!HostnameRegex.IsMatch(value))
            {
                error = "ชื่อเครื่องแม่ใช้ได้เฉพาะตัวอักษร A-Z, ตัวเลข, ขีด (-), ขีดล่าง (_) และจุด (.)";
                return false;
            }
            host = value;
            return true;
        }

        public static bool TryParseUncInput(string input, out string host, out string shareName)
        {
            host = null; shareName = null;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string value = input.Trim();
            if (!value.StartsWith("\\\\")) return false;
            string rest = value.Substring(2);
            string[] parts = rest.Split(new char[] { '\\' });
            if (parts.Length != 2) return false;
            string host1, host2, share;
            if (!ValidateHostTarget(parts[0], out host1, out host2)) return false;
            if (!ValidateShareName(parts[1], out share, out host2)) return false;
            host = host1; shareName = share;
            return true;
        }

        /// <summary>
        /// Joins the parts without checking them; every caller passes a host and share that were
        /// already validated.
        /// </summary>
        public static string BuildUncPath(string host, string shareName) { return "\\\\" + host + "\\" + shareName; }

        /// <summary>
        /// แปลงชื่อเครื่อง Printer เป็นชื่อแชร์เริ่มต้นที่เหมาะกับ Windows/SMB
        /// </summary>
        public static string SuggestShareName(string printerName)
        {
            // A null or blank name gives the fixed default; that default is also used when nothing
            // usable is left after cleaning.
            if (string.IsNullOrWhiteSpace(printerName)) return "SharedPrinter";
            var sb = new StringBuilder();
            bool lastSpace = false;
            string src = printerName.Trim();
            foreach (char c in src)
            {
                if (Array.IndexOf(ForbiddenShareChars, c) >= 0) continue; // ตัดอักขระต้องห้าม
                // Runs of spaces collapse to one and leading spaces are dropped. Example: "HP
                // LaserJet   1020 / Office" becomes "HP LaserJet 1020 Office", because the "/" is
                // removed and the space after it is skipped since the last character kept was a
                // space.
                if (c == ' ') { if (!lastSpace && sb.Length > 0) sb.Append(' '); lastSpace = true; continue; }
                sb.Append(c); lastSpace = false;
            }
            // Edge dots are trimmed because ValidateShareName rejects names that start or end with
            // a dot.
            string n = sb.ToString().Trim(' ', '.');
            // Trimmed again after the 32-character cut, because the cut can leave a space or dot
            // at the end.
            if (n.Length > 32) n = n.Substring(0, 32).Trim(' ', '.');
            if (n.Length == 0) return "SharedPrinter";
            return n;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Doing it the other way round would
        /// double the backslash just added for each quote. Example: O'Brien\Q becomes O\'Brien\\Q.
        /// Null or empty input gives "".
        /// </summary>
        public static string EscapeWql(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public static List<RemoteSharedPrinter> ParseNetViewOutput(string host, string output)
        {
            List<RemoteSharedPrinter> result = new List<RemoteSharedPrinter>();
            // Null or empty output, or a blank host, gives an empty list rather than null.
            if (string.IsNullOrEmpty(output) || string.IsNullOrWhiteSpace(host)) return result;
            bool sawPrinterSection = false;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                // Rows count only after the first dashed separator line, which skips the header
                // text of the output.
                if (line.StartsWith("---")) { sawPrinterSection = true; continue; }
                if (!sawPrinterSection) continue;
                Match match = NetViewPrintRowRegex.Match(line);
                if (!match.Success) continue;
                string name = match.Groups[1].Value.Trim();
                string cleaned, err;
                // Each name goes through ValidateShareName, and repeats compared without case are
                // dropped, so only one entry per share name is kept.
                if (!ValidateShareName(name, out cleaned, out err)) continue;
                if (!names.Add(cleaned)) continue;
                result.Add(new RemoteSharedPrinter
                {
                    Host = host,
                    ShareName = cleaned,
                    UncPath = BuildUncPath(host, cleaned),
                    Comment = match.Groups.Count > 2 ? match.Groups[2].Value.Trim() : ""
                });
            }
            return result;
        }

        /// <summary>
        /// Connects to the local cimv2 namespace with privileges enabled and a 5-second timeout.
        /// SetPrinterShared uses it to write printer properties.
        /// </summary>
        public static ManagementScope CreatePrivilegedScope()
        {
            return new ManagementScope(@"\\.\root\cimv2")
            {
                Options = { EnablePrivileges = true, Timeout = TimeSpan.FromSeconds(5) }
            };
        }

        /// <summary>
        /// Collects the IPv4 addresses of adapters that are up and are not loopback or tunnel,
        /// normalized and without repeats, in the order the adapters are listed. Any exception ends
        /// the scan and returns what was collected so far, which can be an empty list.
        /// </summary>
        public static List<string> GetHostAddresses()
        {
            var result = new List<string>();
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceProperties props = adapter.GetIPProperties();
                    foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string address = unicast.Address.ToString();
                        string normalized;
                        if (NetworkPrinterDiscovery.TryParseAddress(address, out normalized) && !result.Contains(normalized)) result.Add(normalized);
                    }
                }
            }
            catch { }
            return result;
        }

        private static bool IsVirtualOrSystemPrinter(string name, string driver, string port)
        {
            // Joins name, driver and port, lowercased, so a marker found in any one of them
            // excludes the printer. The nul: and portprompt: markers catch printers that print to
            // no device or ask for a file.
            string combined = ((name ?? "") + " " + (driver ?? "") + " " + (port ?? "")).ToLowerInvariant();
            return combined.Contains("print to pdf")
                || combined.Contains("xps document")
                || combined.Contains("onenote")
                || combined.Contains("microsoft shared fax")
                || combined.Contains("foxit")
                || combined.Contains("adobe pdf")
                || combined.Contains("snagit")
                || combined.Contains("portprompt:")
                || combined.Contains("nul:");
        }

        /// <summary>
        /// Reads selected Win32_Printer properties and skips network connections (the Network flag
        /// or a name starting with \\) as well as virtual printers. Shared and Network values that
        /// cannot be converted count as false. The list is sorted by name ignoring case. Any
        /// exception ends the scan and returns the entries gathered so far, unsorted.
        /// </summary>
        public static List<ShareablePrinterInfo> GetLocalShareablePrinters()
        {
            List<ShareablePrinterInfo> list = new List<ShareablePrinterInfo>();
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", new ConnectionOptions { Timeout = TimeSpan.FromSeconds(5) });
                ObjectQuery query = new ObjectQuery("SELECT Name, DriverName, PortName, Shared, ShareName, Local, Network FROM Win32_Printer");
                EnumerationOptions options = new EnumerationOptions
                {
                    Timeout = TimeSpan.FromSeconds(5),
                    ReturnImmediately = true
                };
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, options))
                using (ManagementObjectCollection printers = searcher.Get())
                {
                    foreach (ManagementObject printer in printers)
                    using (printer)
                    {
                        bool network = false;
                        try { network = printer["Network"] != null && Convert.ToBoolean(printer["Network"]); } catch { }
                        string name = Convert.ToString(printer["Name"] ?? "");
                        string driver = Convert.ToString(printer["DriverName"] ?? "");
                        string port = Convert.ToString(printer["PortName"] ?? "");
                        if (network || name.StartsWith(@"\\") || IsVirtualOrSystemPrinter(name, driver, port)) continue;
                        bool shared = false;
                        try { shared = printer["Shared"] != null && Convert.ToBoolean(printer["Shared"]); } catch { }
                        string shareName = Convert.ToString(printer["ShareName"] ?? "");
                        list.Add(new ShareablePrinterInfo { Name = name, DriverName = driver, PortName = port, Shared = shared, ShareName = shareName });
                    }
                }
                list.Sort(delegate(ShareablePrinterInfo a, ShareablePrinterInfo b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
            }
            catch { }
            return list;
        }

        /// <summary>
        /// เปิด/อัปเดตแชร์เครื่อง Printer ใน Windows
        /// ตั้งค่า Shared/ShareName ของ Win32_Printer ผ่าน WMI แล้วคืน path \\IP\ShareName
        /// </summary>
        public static ActionResult SetPrinterShared(string printerName, bool share, string shareName, bool licensed)
        {
            // The licence is checked first, then the printer name. The share name is only
            // validated when sharing is turned on; a blank share name is replaced by
            // SuggestShareName(printerName).
            if (!licensed) return ActionResult.Fail(LicenseRequiredMessage, false);
            if (string.IsNullOrWhiteSpace(printerName)) return ActionResult.Fail("กรุณาเลือกเครื่องพิมพ์ก่อน", false);
            string cleanedShare = null;
            if (share)
            {
                string err;
                if (!ValidateShareName(string.IsNullOrWhiteSpace(shareName) ? SuggestShareName(printerName) : shareName, out cleanedShare, out err))
                    return ActionResult.Fail(err, false);
            }
            try
            {
                var scope = CreatePrivilegedScope();
                // The printer name sits inside a single-quoted WQL literal, so it is escaped
                // first; otherwise a name containing a quote or backslash would break the query.
                var q = "SELECT * FROM Win32_Printer WHERE Name='" + EscapeWql(printerName) + "'";
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(q)))
                using (var col = searcher.Get())
                {
                    // Only the first matching printer is changed, because both branches return
                    // inside the loop. With no match, the loop ends and the "not found" failure is
                    // returned.
                    foreach (ManagementObject printer in col)
                    using (printer)
                    {
                        printer["Shared"] = share;
                        // When sharing is turned off, ShareName is left unchanged.
                        if (share) printer["ShareName"] = cleanedShare;
                        printer.Put();
                        if (share)
                        {
                            var hosts = GetHostAddresses();
                            // The path reported to the user uses the first address from
                            // GetHostAddresses and falls back to the machine name when there is
                            // none.
                            string primaryHost = hosts.Count > 0 ? hosts[0] : Environment.MachineName;
                            return ActionResult.Ok("เปิดแชร์เรียบร้อย: " + BuildUncPath(primaryHost, cleanedShare));
                        }
                        return ActionResult.Ok("หยุดแชร์เครื่องพิมพ์ \"" + printerName + "\" เรียบร้อยแล้ว");
                    }
                }
                return ActionResult.Fail("ไม่พบเครื่องพิมพ์ \"" + printerName + "\" ใน Windows", false);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ตั้งค่าแชร์ไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Passes the request straight on to NetworkAndFixService.
        /// </summary>
        public static SharedPrinterFixStatus GetFixStatus()
        {
            return NetworkAndFixService.GetSharedPrinterFixStatus();
        }

        /// <summary>
        /// After the licence check, this always returns a failure whose message points the user to
        /// cause-by-cause troubleshooting; nothing is changed.
        /// </summary>
        public static ActionResult ApplySharingFixes(bool restartSpooler, bool licensed)
        {
            if (!licensed) return ActionResult.Fail(LicenseRequiredMessage, false);
            return ActionResult.Fail("เลิกใช้การแก้ Registry แบบเหมารวม กรุณาใช้ตรวจและแก้ปัญหาการแชร์ตามสาเหตุ", false);
        }

        public static ActionResult RestoreSharingDefaults(bool restartSpooler, bool licensed)
        {
            // Only the licence is checked here; the restore itself and the optional spooler
            // restart are done by NetworkAndFixService.
            if (!licensed) return ActionResult.Fail(LicenseRequiredMessage, false);
            return NetworkAndFixService.RestoreAllSharedPrinterDefaults(restartSpooler);
        }

        // ---------------------------------------------------------------
        // MODE ลูก: ค้นหา/เชื่อมต่อ PrinterShare จากเครื่องแม่
        // ---------------------------------------------------------------

        private static Task<NetShareEnumResult> GetRemoteEnumeration(string host)
        {
            // A task that is still running for this host is returned as it is. Otherwise finished
            // tasks are removed, and new hosts are refused with InvalidOperationException once 8
            // tasks are still running. A NetShareEnum call that hangs past the caller's 8-second
            // wait stays in this table, so the next search for that host joins it.
            lock (RemoteEnumerationGate)
            {
                Task<NetShareEnumResult> running;
                if (RemoteEnumerations.TryGetValue(host, out running) && !running.IsCompleted)
                    return running;
                List<string> finished = new List<string>();
                foreach (KeyValuePair<string, Task<NetShareEnumResult>> item in RemoteEnumerations)
                    if (item.Value.IsCompleted) finished.Add(item.Key);
                foreach (string key in finished) RemoteEnumerations.Remove(key);
                if (RemoteEnumerations.Count >= 8)
                    throw new InvalidOperationException("มีการค้นหาเครือข่ายค้างอยู่ กรุณารอก่อนค้นหาเครื่องใหม่");
                running = Task.Factory.StartNew(delegate { return EnumRemotePrintSharesWin32(host); });
                // Reading Exception marks a failed task's exception as observed, so it is not
                // reported as unobserved later.
                running.ContinueWith(delegate(Task<NetShareEnumResult> failed) { GC.KeepAlive(failed.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                RemoteEnumerations[host] = running;
                return running;
            }
        }

        /// <summary>
        /// Example: type 1 is accepted; 0x80000001 (a special print share) and 0 (a disk share) are
        /// rejected.
        /// </summary>
        public static bool IsPrintQueueShareType(uint shareType)
        {
            return (shareType & STYPE_SPECIAL) == 0 && (shareType & STYPE_TYPE_MASK) == STYPE_PRINTQ;
        }

        /// <summary>รับเฉพาะ share ชนิด STYPE_PRINTQ (1) และตัด STYPE_SPECIAL (ADMIN$/IPC$/C$/hidden) ออก</summary>
        public static RemoteSharedPrinter TryBuildRemoteShare(string host, string netName, uint shareType, string remark)
        {
            // Returns null for any share that is not a plain print queue or whose name fails
            // ValidateShareName.
            if (!IsPrintQueueShareType(shareType)) return null;
            string cleaned, err;
            if (!ValidateShareName(netName, out cleaned, out err)) return null;
            return new RemoteSharedPrinter { Host = host, ShareName = cleaned, UncPath = BuildUncPath(host, cleaned), Comment = remark ?? "" };
        }

        private static NetShareEnumResult EnumRemotePrintSharesWin32(string host)
        {
            var result = new NetShareEnumResult { Ok = false, Items = new List<RemoteSharedPrinter>() };
            IntPtr buf = IntPtr.Zero;
            int read = 0, total = 0, resume = 0;
            try
            {
                // A single level-1 call is made, and the resume handle is never passed back, so
                // with ERROR_MORE_DATA only the entries in this first buffer are read.
                int r = NetShareEnum(@"\\" + host, 1, out buf, MAX_PREFERRED_LENGTH, out read, out total, ref resume);
                if (r != NERR_Success && r != ERROR_MORE_DATA) return result;
                // Ok is set before the entries are read, so an exception while reading them still
                // reports success with a partial list.
                result.Ok = true;
                if (buf == IntPtr.Zero || read <= 0) return result;
                int size = Marshal.SizeOf(typeof(SHARE_INFO_1));
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < read; i++)
                {
                    // Entry i starts at buf + i * size. On a 64-bit process size is 24, so the
                    // third entry is at offset 48.
                    IntPtr cur = new IntPtr(buf.ToInt64() + (long)i * size);
                    SHARE_INFO_1 info = (SHARE_INFO_1)Marshal.PtrToStructure(cur, typeof(SHARE_INFO_1));
                    string netName = info.shi1_netname != IntPtr.Zero ? Marshal.PtrToStringUni(info.shi1_netname) : "";
                    string remark = info.shi1_remark != IntPtr.Zero ? Marshal.PtrToStringUni(info.shi1_remark) : "";
                    RemoteSharedPrinter entry = TryBuildRemoteShare(host, netName, info.shi1_type, remark);
                    // Repeated share names, compared without case, are added only once.
                    if (entry != null && names.Add(entry.ShareName)) result.Items.Add(entry);
                }
            }
            catch { }
            finally { if (buf != IntPtr.Zero) NetApiBufferFree(buf); }
            return result;
        }

        /// <summary>
        /// Runs `net view \\host /all` and reads stdout and stderr on separate tasks, so neither
        /// pipe can fill and block the process while the loop waits. Every 25 ms it checks for
        /// cancellation (kill the process, then throw OperationCanceledException) and for the
        /// 8-second limit (kill the process, return "" with a Thai timeout text in stderrText).
        /// After the process exits, it waits up to one second for each reader. If either reader is
        /// not done, it returns "" and stderrText stays empty.
        /// </summary>
        private static string RunNetView(string host, Func<bool> canceled, out string stderrText)
        {
            stderrText = "";
            ProcessStartInfo psi = new ProcessStartInfo("net.exe", "view \\\\" + host + " /all");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                var outTask = Task.Factory.StartNew(delegate { return p.StandardOutput.ReadToEnd(); });
                var errTask = Task.Factory.StartNew(delegate { return p.StandardError.ReadToEnd(); });
                outTask.ContinueWith(delegate(Task<string> t) { GC.KeepAlive(t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                errTask.ContinueWith(delegate(Task<string> t) { GC.KeepAlive(t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
                Stopwatch timer = Stopwatch.StartNew();
                while (!p.HasExited)
                {
                    if (canceled != null && canceled()) { try { p.Kill(); } catch { } throw new OperationCanceledException(); }
                    if (timer.ElapsedMilliseconds >= 8000)
                    {
                        try { p.Kill(); } catch { }
                        stderrText = "หมดเวลาการเชื่อมต่อเครื่องแม่ (8 วินาที)";
                        return "";
                    }
                    System.Threading.Thread.Sleep(25);
                }
                if (outTask.Wait(1000) && errTask.Wait(1000))
                {
                    stderrText = (errTask.Result ?? "").Trim();
                    return outTask.Result ?? "";
                }
                return "";
            }
        }

        /// <summary>
        /// Accepts "\\host\share" or a bare host; the share part is ignored here. Invalid input
        /// returns an empty list with error set. The caller can wait up to 8 seconds for
        /// NetShareEnum, then up to another 8 seconds for net view plus the reader waits.
        /// InvalidOperationException from GetRemoteEnumeration is passed on to the caller.
        /// </summary>
        public static List<RemoteSharedPrinter> ListRemoteSharedPrinters(string hostInput, Func<bool> canceled, out string error)
        {
            error = null;
            List<RemoteSharedPrinter> result = new List<RemoteSharedPrinter>();
            string host, uncShare;
            if (!TryParseUncInput(hostInput, out host, out uncShare))
            {
                if (!ValidateHostTarget(hostInput, out host, out error)) return result;
            }
            if (canceled != null && canceled()) throw new OperationCanceledException();
            Task<NetShareEnumResult> handleTask = GetRemoteEnumeration(host);
            handleTask.ContinueWith(delegate(Task<NetShareEnumResult> t) { GC.KeepAlive(t.Exception); }, TaskContinuationOptions.OnlyOnFaulted);
            Stopwatch wait = Stopwatch.StartNew();
            while (!handleTask.IsCompleted && wait.ElapsedMilliseconds < 8000)
            {
                if (canceled != null && canceled()) throw new OperationCanceledException();
                System.Threading.Thread.Sleep(25);
            }
            // A task that is still running after the wait, or that failed, or that returned Ok =
            // false, falls through to net view. A still-running task keeps running in the
            // background.
            if (handleTask.Status == TaskStatus.RanToCompletion && handleTask.Result != null && handleTask.Result.Ok)
                return handleTask.Result.Items;
            if (canceled != null && canceled()) throw new OperationCanceledException();

            string stderrText;
            string output = RunNetView(host, canceled, out stderrText);
            result = ParseNetViewOutput(host, output);
            // error is only set when the fallback found no shares and net view wrote something to
            // stderr or hit its timeout; an empty list with no stderr text comes back with error
            // still null.
            if (result.Count == 0 && !string.IsNullOrEmpty(stderrText))
                error = "ไม่สามารถอ่านรายการแชร์จาก " + host + " ได้อัตโนมัติ (อาจติดรหัสผ่าน Windows หรือไฟร์วอลล์) — ลองระบุชื่อแชร์เองด้านล่างแล้วกดเชื่อมต่อ";
            return result;
        }

        /// <summary>ตรวจว่ามี queue ชื่อนี้ใน Windows แล้วหรือยัง</summary>
        private static bool IsPrinterQueuePresent(string uncPath)
        {
            // Treats the queue as present when some Win32_Printer name equals the UNC path,
            // ignoring case. Any WMI error counts as "not present".
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", new ConnectionOptions { Timeout = TimeSpan.FromSeconds(4) });
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name FROM Win32_Printer")))
                using (ManagementObjectCollection printers = searcher.Get())
                {
                    foreach (ManagementObject printer in printers)
                    using (printer)
                    {
                        string name = Convert.ToString(printer["Name"] ?? "");
                        if (string.Equals(name, uncPath, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// เชื่อมต่อเครื่องพิมพ์แบบแชร์ \\IP\ShareName โดยไม่ทิ้งไฟล์ .bat/.ps1/.txt
        /// ใช้ printui.dll /in ภายใต้บัญชีผู้ใช้ที่ล็อกอินอยู่ แล้วตรวจคิวใน Windows อีกครั้ง
        /// </summary>
        public static ActionResult ConnectSharedPrinter(string hostInput, string shareName, bool licensed)
        {
            if (!licensed) return ActionResult.Fail(LicenseRequiredMessage, false);
            string host, share, error;
            if (TryParseUncInput(hostInput, out host, out share))
            {
                if (!string.IsNullOrWhiteSpace(shareName) && !ValidateShareName(shareName, out share, out error))
                    return ActionResult.Fail(error, false);
            }
            else
            {
                // Without a UNC, the host and the share name are validated separately, and a blank
                // shareName fails.
                if (!ValidateHostTarget(hostInput, out host, out error)) return ActionResult.Fail(error, false);
                if (!ValidateShareName(shareName, out share, out error)) return ActionResult.Fail(error, false);
            }
            string unc = BuildUncPath(host, share);
            // The connection is made inside WindowsUserContext.RunForInteractiveAccount, with
            // EnsureInteractiveAccount passed as its first argument.
            return WindowsUserContext.RunForInteractiveAccount(
                WindowsUserContext.EnsureInteractiveAccount,
                delegate { return ConnectSharedPrinterForCurrentUser(unc); });
        }

        private static ActionResult ConnectSharedPrinterForCurrentUser(string unc)
        {
            // If the queue already exists, success is returned at once without running printui
            // again.
            if (IsPrinterQueuePresent(unc)) return ActionResult.Ok("เชื่อมต่อเครื่องพิมพ์นี้ไว้แล้ว: " + unc);
            try
            {
                // The UNC path is quoted after /n so the argument stays whole when the share name
                // contains spaces.
                ProcessStartInfo psi = new ProcessStartInfo("rundll32.exe", "printui.dll,PrintUIEntry /in /n\"" + unc + "\"");
                psi.UseShellExecute = false;
                using (Process p = Process.Start(psi))
                {
                    // printui is given 30 seconds and is killed after that.
                    if (!p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { }
                        return ActionResult.Fail("หมดเวลาการเชื่อมต่อ " + unc + " — ตรวจว่าเครื่องแม่เปิดอยู่และไม่มีหน้าต่างถามรหัสผ่านค้างอยู่", false);
                    }
                }
                // Success is decided only by checking the queue again through
                // IsPrinterQueuePresent; the exit code of printui is never read.
                if (IsPrinterQueuePresent(unc)) return ActionResult.Ok("เชื่อมต่อเครื่องพิมพ์แชร์เรียบร้อย: " + unc);
                return ActionResult.Fail("ยังเชื่อมต่อ " + unc + " ไม่สำเร็จ กรุณาตรวจและแก้ปัญหาการแชร์ฝั่งเครื่องลูก และตรวจเครื่องแม่ตามผลที่พบ", false);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เชื่อมต่อเครื่องพิมพ์แชร์ไม่สำเร็จ: " + ex.Message, false);
            }
        }
    }
}
