/*
 * The printer back-end that the Print Queue Fix window, the hub's elevated helper and the
 * diagnostics call. Printers and jobs are read through WMI (Win32_Printer, Win32_TCPIPPrinterPort,
 * Win32_PrintJob) with NetworkPrinterInventory's port-host parsing, the drivers through
 * DriverAnalyzer; queue, job, offline and default-printer commands go through NativeSpooler; the spooler itself is stopped, cleared and started
 * through ServiceController "Spooler" and the spool folder of SpoolerStatusInfo. Readers give an
 * empty result when Windows cannot answer; commands give a failed ActionResult. One process-wide
 * counter marks a spooler operation in progress so that repairs never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace PrinterQueueManager
{
    public static partial class PrinterService
    {
        /// <summary>
        /// Service name passed to every ServiceController in this class, for both the status read
        /// and the stop/start repairs.
        /// </summary>
        const string SpoolerService = "Spooler";
        /// <summary>
        /// StopService and StartService each wait up to this long. WaitForStatus throws
        /// System.ServiceProcess.TimeoutException when the time runs out, and the repair methods
        /// turn that into a failed ActionResult through Failed.
        /// </summary>
        static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Process-wide count behind the operation guard; 0 means no spooler operation is running.
        /// TryBegin takes it only from 0, MarkSpoolerOperationStart adds to it unconditionally, and
        /// every path that holds it ends with MarkSpoolerOperationEnd.
        /// </summary>
        static int _operations;

        // ---------------- readers ----------------

        /// <summary>
        /// Every printer Win32_Printer lists, with its port host, kind and driver analysis; drivers
        /// receives every installed driver. A failed read gives an empty list.
        /// </summary>
        public static List<PrinterInfo> GetPrinters(out List<DriverAnalysis> drivers)
        {
            // Drivers are read before the try, so a failing printer query below still leaves the
            // caller with whatever CollectAllDrivers returned.
            drivers = DriverAnalyzer.CollectAllDrivers();
            List<PrinterInfo> list = new List<PrinterInfo>();
            try
            {
                // Maps each TCP/IP port name to its host address, ignoring case, so a printer's
                // PortName can be matched below without exact casing.
                Dictionary<string, string> portHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (ManagementObjectSearcher ports = new ManagementObjectSearcher("SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort"))
                using (ManagementObjectCollection found = ports.Get())
                    foreach (ManagementObject port in found)
                        using (port) portHosts[Convert.ToString(port["Name"])] = Convert.ToString(port["HostAddress"]);

                // Counts queued jobs per printer name from the lenient reader. If the job query
                // fails, every printer simply gets JobCount 0 instead of the whole list failing;
                // two jobs on one printer give that name 2.
                Dictionary<string, int> jobCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (PrintJobInfo job in GetPrintJobs(null))
                {
                    // TryGetValue leaves n at 0 for a printer's first job, so the stored count
                    // starts at 1.
                    int n; jobCounts.TryGetValue(job.PrinterName, out n); jobCounts[job.PrinterName] = n + 1;
                }

                // Convert.ToString, ToBoolean and ToInt32 turn a missing WMI property (null) into
                // "", false and 0, which is why the field reads below need no null checks.
                using (ManagementObjectSearcher printers = new ManagementObjectSearcher(
                    "SELECT Name, DriverName, PortName, Default, Shared, ShareName, Network, Local, WorkOffline, PrinterState, " +
                    "PrinterStatus, ExtendedPrinterStatus, DetectedErrorState, Attributes, Location, Comment FROM Win32_Printer"))
                using (ManagementObjectCollection found = printers.Get())
                    foreach (ManagementObject m in found)
                        using (m)
                        {
                            PrinterInfo p = new PrinterInfo();
                            p.Name = Convert.ToString(m["Name"]);
                            p.DriverName = Convert.ToString(m["DriverName"]);
                            p.PortName = Convert.ToString(m["PortName"]);
                            p.IsDefault = Convert.ToBoolean(m["Default"]);
                            p.IsShared = Convert.ToBoolean(m["Shared"]);
                            p.ShareName = Convert.ToString(m["ShareName"]);
                            p.IsNetwork = Convert.ToBoolean(m["Network"]);
                            p.IsWorkOffline = Convert.ToBoolean(m["WorkOffline"]);
                            p.PrinterStatus = Convert.ToInt32(m["PrinterStatus"]);
                            p.ExtendedPrinterStatus = Convert.ToInt32(m["ExtendedPrinterStatus"]);
                            p.DetectedErrorState = Convert.ToInt32(m["DetectedErrorState"]);
                            // PrinterState carries the PRINTER_STATUS bits, of which 1 is PAUSED;
                            // ExtendedPrinterStatus 8 is Paused.
                            p.IsPaused = p.ExtendedPrinterStatus == 8 || (Convert.ToUInt32(m["PrinterState"]) & 1) != 0;
                            p.Attributes = Convert.ToUInt32(m["Attributes"]);
                            p.Location = Convert.ToString(m["Location"]);
                            p.Comment = Convert.ToString(m["Comment"]);
                            // host stays null when the port is not a TCP/IP port. A blank host
                            // also falls back to parsing the port name with HostFromPort.
                            string host; portHosts.TryGetValue(p.PortName, out host);
                            p.HostAddress = string.IsNullOrWhiteSpace(host) ? NetworkPrinterInventory.HostFromPort(p.PortName) : host;
                            int jobs; jobCounts.TryGetValue(p.Name, out jobs);
                            p.JobCount = jobs;
                            // The driver lookup must come before IsVirtualPrinter, KindOf and
                            // Rate, because all three read p.Driver or the flag derived from it.
                            p.Driver = DriverAnalyzer.FindDriverForPrinter(drivers, p.DriverName, p.Name, p.PortName);
                            p.IsVirtualPrinter = p.Driver.Category == DriverCategory.MicrosoftVirtual || p.Driver.Category == DriverCategory.ThirdPartyVirtual;
                            // host != null tells KindOf the port was listed in
                            // Win32_TCPIPPrinterPort, even when its HostAddress is blank.
                            p.PortKind = KindOf(p, host != null, Convert.ToBoolean(m["Local"]));
                            p.IsWsdPort = p.PortKind == PortKind.Wsd;
                            // Only a non-empty host is appended. A port P with host h shows as "P
                            // (h)"; a port with no host shows the bare port name.
                            p.PortDisplay = p.HostAddress.Length > 0 ? p.PortName + " (" + p.HostAddress + ")" : p.PortName;
                            Rate(p);
                            list.Add(p);
                        }
            }
            catch { }
            // The list is filled inside the try, so a failure part-way returns the printers
            // already read; a failure before the loop returns an empty list.
            return list;
        }

        /// <summary>
        /// The order of the checks decides overlapping cases, and the first match wins. A virtual
        /// driver beats everything; a printer named "\\..." is SharedNetwork even if its port
        /// starts with WSD; a WSD port is never TcpIp; and a port listed as TCP/IP counts as TcpIp
        /// whatever its name.
        /// </summary>
        internal static PortKind KindOf(PrinterInfo p, bool tcpIpPort, bool local)
        {
            // Upper-casing the port lets the prefix tests below ignore case; a null port becomes
            // "" and falls through to Other.
            string port = (p.PortName ?? "").ToUpperInvariant();
            if (p.IsVirtualPrinter) return PortKind.Virtual;
            if (p.Name.StartsWith(@"\\") || port.StartsWith(@"\\") || (p.IsNetwork && !local)) return PortKind.SharedNetwork;
            if (port.StartsWith("WSD")) return PortKind.Wsd;
            if (tcpIpPort || port.StartsWith("IP_") || port.StartsWith("HTTP") || port.StartsWith("IPP")) return PortKind.TcpIp;
            if (port.StartsWith("USB") || port.StartsWith("DOT4")) return PortKind.Usb;
            if (port.StartsWith("LPT") || port.StartsWith("COM")) return PortKind.LocalLegacy;
            return PortKind.Other;
        }

        /// <summary>Thai status text and health from the Win32_Printer state codes.</summary>
        static void Rate(PrinterInfo p)
        {
            // The branches are tried in order and only the first match applies. Offline outranks a
            // reported error, which outranks paused, which outranks printing. For example, a
            // paused printer with DetectedErrorState 3 is reported as an error with Critical
            // health. In the ready case, health drops to Info only for a non-virtual printer whose
            // driver category is UnknownOrCustom.
            if (p.IsWorkOffline || p.ExtendedPrinterStatus == 7 || p.PrinterStatus == 7 || p.DetectedErrorState == 9)
            { p.StatusTextThai = "ออฟไลน์"; p.Health = HealthSeverity.Critical; }
            else if (p.DetectedErrorState > 2 || p.ExtendedPrinterStatus == 9)
            { p.StatusTextThai = "เครื่องพิมพ์แจ้งข้อผิดพลาด (รหัส " + p.DetectedErrorState + ")"; p.Health = HealthSeverity.Critical; }
            else if (p.IsPaused)
            { p.StatusTextThai = "หยุดพิมพ์ชั่วคราว"; p.Health = HealthSeverity.Warning; }
            else if (p.PrinterStatus == 4 || p.ExtendedPrinterStatus == 4)
            { p.StatusTextThai = "กำลังพิมพ์"; p.Health = HealthSeverity.Good; }
            else
            { p.StatusTextThai = "พร้อมใช้งาน"; p.Health = p.Driver != null && p.Driver.Category == DriverCategory.UnknownOrCustom && !p.IsVirtualPrinter ? HealthSeverity.Info : HealthSeverity.Good; }
            // The summary is the same text as the status line.
            p.HealthSummaryThai = p.StatusTextThai;
        }

        /// <summary>Jobs of one printer, or of all printers for null; empty when they cannot be read.</summary>
        public static List<PrintJobInfo> GetPrintJobs(string printerName)
        {
            // Any failure, including an unavailable WMI service, becomes an empty list.
            try { return GetPrintJobsStrict(printerName); }
            catch { return new List<PrintJobInfo>(); }
        }

        /// <summary>
        /// Like GetPrintJobs, but a failed read throws, so a caller acting on "every job" never
        /// mistakes an unreadable queue for an empty one.
        /// </summary>
        public static List<PrintJobInfo> GetPrintJobsStrict(string printerName)
        {
            List<PrintJobInfo> list = new List<PrintJobInfo>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name, JobId, Document, StatusMask FROM Win32_PrintJob"))
            using (ManagementObjectCollection found = searcher.Get())
                foreach (ManagementObject m in found)
                    using (m)
                    {
                        // Win32_PrintJob names a job "printer, id".
                        string name = Convert.ToString(m["Name"]);
                        // The last comma splits off the job id, so a printer name that itself
                        // contains commas stays whole: "A, B, 12" gives printer "A, B". A name
                        // with no comma, or with its only comma first, is kept whole.
                        int comma = name.LastIndexOf(',');
                        string printer = comma > 0 ? name.Substring(0, comma).Trim() : name;
                        // Comparison ignores case; a null printerName keeps every job.
                        if (printerName != null && !string.Equals(printer, printerName, StringComparison.OrdinalIgnoreCase)) continue;
                        list.Add(new PrintJobInfo
                        {
                            PrinterName = printer,
                            DocumentName = Convert.ToString(m["Document"]),
                            JobId = Convert.ToInt32(m["JobId"]),
                            StatusMask = Convert.ToUInt32(m["StatusMask"])
                        });
                    }
            return list;
        }

        /// <summary>The Spooler service state and the spool folder's file count and size.</summary>
        public static SpoolerStatusInfo GetSpoolerStatus()
        {
            // The two try blocks are independent, so a failed service query still lets the spool
            // folder be counted, and the reverse.
            SpoolerStatusInfo s = new SpoolerStatusInfo();
            try
            {
                using (ServiceController sc = new ServiceController(SpoolerService))
                {
                    ServiceControllerStatus status = sc.Status;
                    s.ServiceState = status.ToString();
                    s.IsRunning = status == ServiceControllerStatus.Running;
                    s.StatusTextThai = s.IsRunning ? "ระบบพิมพ์ทำงานปกติ" : status == ServiceControllerStatus.Stopped ? "ระบบพิมพ์หยุดทำงาน" : "ระบบพิมพ์กำลังเปลี่ยนสถานะ";
                }
            }
            catch (Exception ex) { s.ErrorMessage = ex.Message; }
            try
            {
                // Only files directly in the folder are counted. The count rises before each
                // FileInfo read, so a failure mid-loop leaves partial totals with SpoolAccessible
                // still false.
                foreach (string f in Directory.GetFiles(s.SpoolDirectory))
                {
                    s.SpoolFileCount++;
                    s.SpoolTotalBytes += new FileInfo(f).Length;
                }
                s.SpoolAccessible = true;
            }
            catch (Exception ex) { if (s.ErrorMessage.Length == 0) s.ErrorMessage = ex.Message; }
            return s;
        }

        // ---------------- the operation guard ----------------

        public static bool IsSpoolerOperationInProgress { get { return Volatile.Read(ref _operations) > 0; } }
        /// <summary>
        /// Unconditional increment: external callers can nest marks, and TryBegin keeps refusing
        /// until every mark has been ended.
        /// </summary>
        public static void MarkSpoolerOperationStart() { Interlocked.Increment(ref _operations); }
        /// <summary>
        /// More ends than starts would drive the count negative; it is clamped back to 0 so the
        /// next TryBegin can succeed.
        /// </summary>
        public static void MarkSpoolerOperationEnd() { if (Interlocked.Decrement(ref _operations) < 0) Interlocked.Exchange(ref _operations, 0); }

        /// <summary>Takes the guard only when no other spooler operation holds it.</summary>
        static bool TryBegin()
        {
            // Atomically moves the count from 0 to 1; any non-zero count, from TryBegin or from
            // MarkSpoolerOperationStart, makes it fail without changing anything.
            return Interlocked.CompareExchange(ref _operations, 1, 0) == 0;
        }

        /// <summary>
        /// The second ActionResult.Fail argument is fixed at false here, whereas Failed derives it
        /// from the process's administrator status.
        /// </summary>
        static ActionResult Busy()
        {
            return ActionResult.Fail("มีการซ่อมระบบพิมพ์อื่นกำลังทำงานอยู่ กรุณารอสักครู่", false);
        }

        static ActionResult Failed(string what, Exception ex)
        {
            // ServiceController's Stop and Start wrap the Win32 error in an
            // InvalidOperationException, so the inner message is preferred when present.
            return ActionResult.Fail(what + ": " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message), !NativeSpooler.IsAdministrator());
        }

        // ---------------- spooler repairs ----------------

        /// <summary>
        /// Stops the spooler, deletes every file in the spool folder and starts it again, calling
        /// step(1), step(2) and step(3) as each stage begins.
        /// </summary>
        public static ActionResult ForceClearSpoolerDirect(Action<int> step = null)
        {
            // Each repair pairs a successful TryBegin with the MarkSpoolerOperationEnd in its
            // finally; a refused TryBegin returns Busy before the try, so it never releases a
            // guard it does not hold.
            if (!TryBegin()) return Busy();
            try
            {
                // A fresh SpoolerStatusInfo is used only for its spool folder path.
                string dir = new SpoolerStatusInfo().SpoolDirectory;
                using (ServiceController sc = new ServiceController(SpoolerService))
                {
                    // Any exception at a stage jumps to the catch, so the later step callbacks and
                    // stages do not run.
                    if (step != null) step(1);
                    StopService(sc);
                    if (step != null) step(2);
                    int failed;
                    // A null id list makes ClearSpoolFiles delete every file in the folder.
                    int cleared = ClearSpoolFiles(dir, null, out failed);
                    if (step != null) step(3);
                    StartService(sc);
                    // Reports success only when no file resisted deletion. Otherwise the result is
                    // a failure that still says the spooler was restarted, with the count of files
                    // left.
                    return failed == 0
                        ? ActionResult.Ok("ล้างคิวทั้งหมด " + cleared + " ไฟล์ และเปิด Print Spooler ใหม่เรียบร้อยแล้ว")
                        : ActionResult.Fail("เปิด Print Spooler ใหม่แล้ว แต่ลบไฟล์คิวไม่ได้ " + failed + " ไฟล์", false);
                }
            }
            catch (Exception ex) { return Failed("ล้างคิวไม่สำเร็จ", ex); }
            finally { MarkSpoolerOperationEnd(); }
        }

        /// <summary>
        /// Stops and restarts the spooler under the guard, waiting for each state in turn.
        /// </summary>
        public static ActionResult RestartSpoolerDirect()
        {
            if (!TryBegin()) return Busy();
            try
            {
                using (ServiceController sc = new ServiceController(SpoolerService))
                {
                    StopService(sc);
                    StartService(sc);
                }
                return ActionResult.Ok("รีสตาร์ท Print Spooler เรียบร้อยแล้ว");
            }
            catch (Exception ex) { return Failed("รีสตาร์ท Print Spooler ไม่สำเร็จ", ex); }
            finally { MarkSpoolerOperationEnd(); }
        }

        /// <summary>
        /// Deletes the given jobs through the spooler, then restarts the spooler and removes those
        /// jobs' spool files while it is stopped. An empty list only restarts the spooler.
        /// </summary>
        public static ActionResult RepairAutomatically(List<PrintJobInfo> targetJobs)
        {
            if (!TryBegin()) return Busy();
            try
            {
                // Ids are collected whether or not the spooler delete succeeded, so the spool
                // files of a job the spooler refused to delete are still removed once it is
                // stopped.
                List<int> ids = new List<int>();
                int deleted = 0;
                if (targetJobs != null)
                    foreach (PrintJobInfo j in targetJobs)
                    {
                        if (j == null) continue;
                        ids.Add(j.JobId);
                        // Null entries are skipped and a null list counts as empty. deleted counts
                        // only the JOB_CONTROL_DELETE calls that succeeded.
                        if (NativeSpooler.SendJobControl(j.PrinterName, j.JobId, NativeSpooler.JOB_CONTROL_DELETE, "").Success) deleted++;
                    }
                int failed = 0;
                using (ServiceController sc = new ServiceController(SpoolerService))
                {
                    StopService(sc);
                    // Files are touched only when there are job ids; with none, the spooler is
                    // just restarted.
                    if (ids.Count > 0) ClearSpoolFiles(new SpoolerStatusInfo().SpoolDirectory, ids, out failed);
                    StartService(sc);
                }
                string text = ids.Count == 0 ? "เปิด Print Spooler ใหม่เรียบร้อยแล้ว"
                    : "ลบงานค้าง " + deleted + "/" + ids.Count + " งาน และเปิด Print Spooler ใหม่เรียบร้อยแล้ว";
                // With 3 target jobs of which 2 were deleted, the text reads 2/3. Leftover files
                // turn the result into a failure that carries the same text.
                return failed == 0 ? ActionResult.Ok(text) : ActionResult.Fail(text + " แต่ลบไฟล์คิวไม่ได้ " + failed + " ไฟล์", false);
            }
            catch (Exception ex) { return Failed("ซ่อมอัตโนมัติไม่สำเร็จ", ex); }
            finally { MarkSpoolerOperationEnd(); }
        }

        /// <summary>
        /// Refresh reloads the cached status first. An already-stopped service returns at once, and
        /// a stop in progress is only waited on, not requested again.
        /// </summary>
        static void StopService(ServiceController sc)
        {
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Stopped) return;
            if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWait);
        }

        /// <summary>
        /// Same pattern as StopService: a running service returns at once and a pending start is
        /// only waited on.
        /// </summary>
        static void StartService(ServiceController sc)
        {
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Running) return;
            if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, ServiceWait);
        }

        /// <summary>
        /// Deletes the spool files (00012.SPL, 00012.SHD, FP00012.SPL…) of the given job ids, or
        /// every file for null; returns how many went and counts the ones that would not.
        /// </summary>
        internal static int ClearSpoolFiles(string dir, ICollection<int> jobIds, out int failed)
        {
            // With job ids, a file matches when the run of digits at the end of its name without
            // extension parses to one of them. "FP00012.SPL" gives stem "FP00012", the loop stops
            // before "00012", and that parses to 12. A missing folder returns 0 with failed 0.
            failed = 0;
            int cleared = 0;
            if (!Directory.Exists(dir)) return 0;
            foreach (string f in Directory.GetFiles(dir))
            {
                if (jobIds != null)
                {
                    string stem = Path.GetFileNameWithoutExtension(f);
                    int i = stem.Length;
                    while (i > 0 && char.IsDigit(stem[i - 1])) i--;
                    int id;
                    // i == stem.Length means the stem has no trailing digits. A digit run too long
                    // for int fails TryParse; both cases skip the file.
                    if (i == stem.Length || !int.TryParse(stem.Substring(i), out id) || !jobIds.Contains(id)) continue;
                }
                // One undeletable file is counted in failed and the loop goes on with the rest.
                try { File.Delete(f); cleared++; }
                catch { failed++; }
            }
            return cleared;
        }

        // ---------------- per-printer commands ----------------

        public static ActionResult PurgePrinterQueue(string printerName)
        {
            // The per-printer commands go straight to NativeSpooler and do not take the spooler
            // operation guard.
            return NativeSpooler.SendPrinterControl(printerName, NativeSpooler.PRINTER_CONTROL_PURGE, "ล้างคิวของ " + printerName + " เรียบร้อยแล้ว");
        }

        public static ActionResult PausePrinter(string printerName)
        {
            return NativeSpooler.SendPrinterControl(printerName, NativeSpooler.PRINTER_CONTROL_PAUSE, "หยุด " + printerName + " ชั่วคราวแล้ว");
        }

        public static ActionResult ResumePrinter(string printerName)
        {
            return NativeSpooler.SendPrinterControl(printerName, NativeSpooler.PRINTER_CONTROL_RESUME, "ให้ " + printerName + " พิมพ์ต่อแล้ว");
        }

        public static ActionResult SetPrinterOnline(string printerName)
        {
            // Clears the printer's work-offline flag through NativeSpooler.
            return NativeSpooler.SetWorkOffline(printerName, false);
        }

        public static ActionResult SetDefaultPrinter(string printerName)
        {
            try
            {
                if (NativeSpooler.SetDefaultPrinter(printerName)) return ActionResult.Ok("ตั้ง " + printerName + " เป็นเครื่องพิมพ์หลักแล้ว");
                // The Win32 error is read straight after the failed call; only error 5 (access
                // denied) sets the second Fail argument.
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                return ActionResult.Fail("ตั้งเครื่องพิมพ์หลักไม่สำเร็จ (Error " + error + ")", error == 5);
            }
            catch (Exception ex) { return ActionResult.Fail("ตั้งเครื่องพิมพ์หลักไม่สำเร็จ: " + ex.Message, false); }
        }

        /// <summary>Windows' own test page, through Win32_Printer.PrintTestPage.</summary>
        public static ActionResult PrintTestPage(string printerName)
        {
            try
            {
                // The name is placed in a WQL string literal, so backslashes are doubled and
                // single quotes escaped: \\s\P becomes \\\\s\\P.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    new SelectQuery("Win32_Printer", "Name = '" + (printerName ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'")))
                using (ManagementObjectCollection found = searcher.Get())
                    foreach (ManagementObject m in found)
                        using (m)
                        {
                            // InvokeMethod returns the method's ReturnValue, where 0 is success.
                            // The first matching printer returns at once; no match falls through
                            // to the not-found result.
                            uint code = Convert.ToUInt32(m.InvokeMethod("PrintTestPage", null));
                            return code == 0 ? ActionResult.Ok("ส่งหน้าทดสอบของ Windows ไปที่ " + printerName + " แล้ว")
                                : ActionResult.Fail("พิมพ์หน้าทดสอบไม่สำเร็จ (รหัส " + code + ")", code == 5);
                        }
                return ActionResult.Fail("ไม่พบเครื่องพิมพ์ " + printerName, false);
            }
            catch (Exception ex) { return ActionResult.Fail("พิมพ์หน้าทดสอบไม่สำเร็จ: " + ex.Message, false); }
        }

        // ---------------- report ----------------

        public static string BuildDiagnosticReport(List<PrinterInfo> printers, List<PrintJobInfo> jobs,
                                                   List<DriverAnalysis> drivers, SpoolerStatusInfo spooler)
        {
            StringBuilder sb = new StringBuilder();
            // The heading carries the machine name and the local time to the minute.
            sb.AppendLine("รายงานวิเคราะห์เครื่องพิมพ์ · " + Environment.MachineName + " · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();
            if (spooler != null)
            {
                sb.AppendLine("Print Spooler: " + spooler.StatusTextThai + " (" + spooler.ServiceState + ")");
                // Bytes become whole KB by integer division, so 1 536 000 bytes show as 1500 KB.
                // An unreadable folder shows a note in place of the counts.
                sb.AppendLine("โฟลเดอร์คิว: " + spooler.SpoolDirectory + (spooler.SpoolAccessible
                    ? " · " + spooler.SpoolFileCount + " ไฟล์ · " + (spooler.SpoolTotalBytes / 1024) + " KB" : " · อ่านไม่ได้"));
                if (!string.IsNullOrEmpty(spooler.ErrorMessage)) sb.AppendLine("ข้อผิดพลาด: " + spooler.ErrorMessage);
                sb.AppendLine();
            }
            sb.AppendLine("เครื่องพิมพ์ " + (printers == null ? 0 : printers.Count) + " เครื่อง");
            if (printers != null)
                foreach (PrinterInfo p in printers)
                {
                    if (p == null) continue;
                    sb.AppendLine("• " + p.Name + (p.IsDefault ? " [เครื่องหลัก]" : "") + (p.IsVirtualPrinter ? " [เสมือน]" : ""));
                    // An empty PortDisplay falls back to the raw port name.
                    sb.AppendLine("  พอร์ต: " + (p.PortDisplay.Length > 0 ? p.PortDisplay : p.PortName) + " · " + p.PortKind + " · ไดร์เวอร์: " + p.DriverName);
                    sb.AppendLine("  สถานะ: " + (p.StatusTextThai.Length > 0 ? p.StatusTextThai : "-") + " · งานในคิว " + p.JobCount);
                    DriverAnalysis d = p.Driver;
                    // A printer without a driver analysis gets no driver, reason, recommendation
                    // or download lines.
                    if (d == null) continue;
                    sb.AppendLine("  ไดร์เวอร์: " + d.CategoryTitleThai + (d.SummaryThai.Length > 0 ? " — " + d.SummaryThai : ""));
                    foreach (string r in d.Reasons) sb.AppendLine("    - " + r);
                    foreach (string r in d.Recommendations) sb.AppendLine("    → " + r);
                    sb.AppendLine("  ดาวน์โหลดไดร์เวอร์: " + DriverAnalyzer.BuildDriverSearchUrl(p));
                }
            sb.AppendLine();
            sb.AppendLine("งานพิมพ์ในคิว " + (jobs == null ? 0 : jobs.Count) + " งาน");
            if (jobs != null)
                foreach (PrintJobInfo j in jobs)
                    if (j != null)
                        sb.AppendLine("• " + j.PrinterName + " #" + j.JobId + " · " + j.DocumentName
                            + (j.IsError ? " · ผิดพลาด" : j.IsDeleting ? " · กำลังลบ (ค้าง)" : j.IsPrinting ? " · กำลังพิมพ์" : ""));
            sb.AppendLine();
            sb.AppendLine("ไดร์เวอร์ที่ติดตั้ง " + (drivers == null ? 0 : drivers.Count) + " รายการ");
            if (drivers != null)
                foreach (DriverAnalysis d in drivers)
                    if (d != null)
                        sb.AppendLine("• " + d.DriverName + " (" + d.Environment + ") · " + d.VersionString + " · " + d.DriverTypeLabel
                            + (d.ShortBadge.Length > 0 ? " · " + d.ShortBadge : ""));
            return sb.ToString();
        }
    }
}
