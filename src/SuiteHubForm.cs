/*
 * Runs elevated printer, share and startup actions requested through command-line arguments, and
 * gathers two-column rows of live system data for display. RunOperation reads the arguments: it
 * checks their count and passes the product id and fourth argument to ElevatedAction.Check. It
 * then hands startup work to StartupEntry, sends tool actions to RunTool, or deletes a print job
 * itself. Both paths return small integer codes: 0 success, 2 unrecognised request, 3 not
 * administrator, 4 failed action or exception, 6 rejected check or unknown product. ReadRows picks
 * a data set by index and queries WMI or the printer, share and USB engines.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Management;
using System.Threading;
using System.Linq;
using System.Net;
using System.Collections.Generic;

internal sealed partial class SuiteHubForm : Form
{
    private readonly SuiteModuleInfo[] modules;
    private readonly SuiteModuleInfo startupTool;
    private readonly SuiteModuleInfo suite;
    private readonly Button suiteUnlock;
    private TableLayoutPanel sideLayout;
    private TableLayoutPanel footer;
    private readonly ModuleSidebarItem[] navItems;
    private HubTheme theme;
    private readonly Button shopContact;
    private readonly Button themeSwitch;
    private ModuleWorkspace workspace;
    private Panel mainHost;
    private StartupManager manager;
    private readonly AppCpuHistory usage;
    private ModuleSidebarItem managerNav;
    private bool refreshing;
    private readonly System.Windows.Forms.Timer licenseTimer;
    private readonly Button careHome;
    private readonly ProgressBar careProgress;
    private Panel care;
    private TechnicianTrend trend;
    private Label careTitle;
    private Label careStatus;
    private FlowLayoutPanel careTools;
    private FlowLayoutPanel careActions;
    private FlowLayoutPanel serviceBar;
    private Button serviceToggle;
    private Panel resultHeader;
    private CareResults results;
    private Button clean;
    private Button export;
    private Button tech;
    private Button cancelScan;
    private Button verifyWindows;
    private Button repairWindows;
    private bool technician;
    private bool careBusy;
    private CancellationTokenSource stopCare;
    private DateTime inspected;
    private string currentCheck;
    private bool fittingCare;
    private bool sizingCareActions;
    private Panel preferences;
    private TableLayoutPanel settingRows;
    private Button[] modeButtons;
    private Button[] entitlements;
    private Label[] permissionStatus;
    private Button refreshKeys;
    private bool licensesPage;
    private readonly Button healthNav;
    private bool startHidden;
    private bool folded;
    private string themeMode;
    private OverviewPanel overview;
    private Action layoutRail;
    private Label toast;
    private System.Windows.Forms.Timer toastLife;

    private static int RunOperation(string[] args)
    {
        if (args.Length > 0 && args[0] == "--startup")
        {
            // Startup requests need exactly four arguments and a passing check on the fourth. Only
            // the first three go on to StartupEntry.RunElevated, and any exception from it becomes
            // 4.
            if (args.Length != 4 || !ElevatedAction.Check("startup-app-manager", args[3])) return 6;
            try { return StartupEntry.RunElevated(new[] { args[0], args[1], args[2] }); }
            catch (Exception) { return 4; }
        }
        // Every other request also needs exactly four arguments, led by --tool or --operation;
        // anything else returns 2.
        if (args.Length != 4 || (args[0] != "--tool" && args[0] != "--operation")) return 2;
        try
        {
            SuiteModuleInfo[] modules = SuiteLicenseChecker.CreateDefaultModules();
            // The product id must belong to a default module and pass ElevatedAction.Check with
            // the fourth argument before any work runs, otherwise the result is 6.
            if (!modules.Any(x => x.ProductId == args[1]) || !ElevatedAction.Check(args[1], args[3])) return 6;
            if (args[0] == "--tool")
            {
                return RunTool(args[1], args[2]);
            }
            if (args[0] != "--operation") return 2;
            SuiteModuleInfo module = SuiteLicenseChecker.CreateDefaultModules().Single(x => x.ProductId == args[1]);
            // Sets TLS 1.2 for later web requests made through ServicePointManager in this
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Operations need an administrator token; without one the result is 3.
            bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            if (!admin) return 3;
            // The third argument is Base64 of UTF-8 text; malformed Base64 throws and is caught as
            // 4.
            string target = Encoding.UTF8.GetString(Convert.FromBase64String(args[2]));
            switch (module.ProductId)
            {
                case "printer-doctor":
                    // Deletes only the first print job whose Name equals the decoded target
                    // exactly and returns 0; with no match the result is 4.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PrintJob"))
                    using (ManagementObjectCollection jobs = searcher.Get())
                        foreach (ManagementObject job in jobs)
                            if (Convert.ToString(job["Name"]) == target) { job.Delete(); return 0; }
                    return 4;
                // Only printer-doctor has an operation; every other valid product returns 2.
                default: return 2;
            }
        }
        catch (Exception) { return 4; }
    }

    /// <summary>
    /// Decodes the Base64 input into two newline-separated fields, an action and its argument, and
    /// runs it for one of three products. For example, input decoding to "pause\nOffice" gives data
    /// {"pause","Office"}, which pauses printer Office if ShareEngine lists it. Text with no
    /// newline, or with more than one, gives 2, and an action no branch knows falls through to 2.
    /// </summary>
    private static int RunTool(string product, string input)
    {
        bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        if (!admin) return 3;
        if (product != "printer-doctor" && product != "printer-doctor-share" && product != "network-file-share") return 2;
        string[] data = Encoding.UTF8.GetString(Convert.FromBase64String(input)).Split('\n');
        if (data.Length != 2) return 2;
        string name;
        if (product == "printer-doctor")
        {
            name = data[1];
            switch (data[0])
            {
                // Repair, force-clear and restart act on the spooler as a whole, so the name field
                // is ignored and not checked against the printer list.
                case "repair":
                    return PrinterQueueManager.PrinterService.RepairAutomatically(
                        PrinterQueueManager.PrinterService.GetPrintJobsStrict(null)).Success ? 0 : 4;
                case "force-clear":
                    return PrinterQueueManager.PrinterService.ForceClearSpoolerDirect().Success ? 0 : 4;
                case "restart":
                    return PrinterQueueManager.PrinterService.RestartSpoolerDirect().Success ? 0 : 4;
                default: break;
            }
            // Per-printer actions run only for a name ShareEngine currently lists; an unknown
            // printer gives 4.
            if (!ShareEngine.ListPrinters().Any(p => p.Name == name)) return 4;
            switch (data[0])
            {
                case "purge": return PrinterQueueManager.PrinterService.PurgePrinterQueue(name).Success ? 0 : 4;
                case "pause": return PrinterQueueManager.PrinterService.PausePrinter(name).Success ? 0 : 4;
                case "resume": return PrinterQueueManager.PrinterService.ResumePrinter(name).Success ? 0 : 4;
                case "online": return PrinterQueueManager.PrinterService.SetPrinterOnline(name).Success ? 0 : 4;
                case "default": return PrinterQueueManager.PrinterService.SetDefaultPrinter(name).Success ? 0 : 4;
                case "test": return PrinterQueueManager.PrinterService.PrintTestPage(name).Success ? 0 : 4;
                default: break;
            }
        }
        else if (product == "printer-doctor-share")
        {
            if (!(data[0] == "share" || data[0] == "stop")) return 2;
            // The second field holds the printer name and the value passed on to SetPrinterShare,
            // separated by a NUL character; any other count, or an unlisted printer, gives 4.
            string[] values = data[1].Split(new[] { '\0' });
            if (values.Length != 2 || !ShareEngine.ListPrinters().Any(x => x.Name == values[0])) return 4;
            string r = ShareEngine.SetPrinterShare(values[0], data[0] == "share", values[1]);
            // Success is judged by matching the returned text against two fixed prefixes, one per
            // action, because SetPrinterShare returns text instead of a status.
            return r.StartsWith("แชร์เครื่องพิมพ์แล้ว") || r.StartsWith("ยกเลิกการแชร์เครื่องพิมพ์แล้ว") ? 0 : 4;
        }
        else
        {
            name = data[1];
            switch (data[0])
            {
                case "unshare":
                {
                    // Unsharing needs a share that ListShares reports and a name without a double
                    // quote, otherwise 4; after that, StopProfile's own code is returned.
                    if (!FileShareEngine.ListShares().Any(s => s.ShareName == name) || name.Contains("\"")) return 4;
                    return FileShareEngine.StopProfile(name);
                }
                case "profiles":
                    // Profiles ignore the name field, while firewall passes it to
                    // ApplySharingFirewall.
                    return FileShareEngine.RunProfiles();
                case "firewall":
                    return FileShareEngine.ApplySharingFirewall(name);
                default: break;
            }
        }
        return 2;
    }
    /// <summary>
    /// Runs a program from the Windows system directory with no window and no shell, blocks until
    /// it exits, and returns its exit code.
    /// </summary>
    private static int SystemCommand(string exe, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe), args)
        { UseShellExecute = false, CreateNoWindow = true })) { p.WaitForExit(); return p.ExitCode; }
    }
    /// <summary>
    /// Builds two-column rows, label then value, for one display: 0 is system load, 1 print jobs, 2
    /// printers, 3 folder shares, and any other index USB drives. Query failures are not caught
    /// here and reach the caller.
    /// </summary>
    private static List<string[]> ReadRows(int index)
    {
        List<string[]> rows = new List<string[]>();
        if (index == 0)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PercentProcessorTime,Name FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'"))
            using (ManagementObjectCollection rs = searcher.Get())
                foreach (ManagementBaseObject r in rs)
                    rows.Add(new[] { "CPU", r["PercentProcessorTime"] + "%" });
            // FreePhysicalMemory is reported in kilobytes, so integer division by 1024 gives whole
            // megabytes: 8388608 becomes 8192 MB.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection rs = searcher.Get())
                foreach (ManagementBaseObject r in rs) rows.Add(new[] { "RAM ที่ว่าง", (Convert.ToUInt64(r["FreePhysicalMemory"]) / 1024UL) + " MB" });
            // Disk activity is shown as 100 minus idle time, floored at 0 so an idle value above
            // 100 never shows a negative figure; idle 37 shows 63%.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name <> '_Total'"))
            using (ManagementObjectCollection rs = searcher.Get())
                foreach (ManagementBaseObject r in rs) rows.Add(new[] { "ดิสก์ " + r["Name"], Math.Max(0, 100 - Convert.ToDouble(r["PercentIdleTime"])) + "%" });
            // Keeps the five busiest processes. Per-process time counts all cores, so it is
            // divided by the core count: 200 on 8 cores shows CPU 25.0%.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,PercentProcessorTime FROM Win32_PerfFormattedData_PerfProc_Process WHERE Name <> '_Total' AND Name <> 'Idle'"))
            using (ManagementObjectCollection rs = searcher.Get())
                rows.AddRange(rs.Cast<ManagementObject>().OrderByDescending(m => Convert.ToDouble(m["PercentProcessorTime"])).Take(5).Select(m => new[] { Convert.ToString(m["Name"]), string.Format("CPU {0:F1}%", Convert.ToDouble(m["PercentProcessorTime"]) / Environment.ProcessorCount) }));
        }
        else if (index == 1)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name,Document FROM Win32_PrintJob"))
            using (ManagementObjectCollection rs = searcher.Get())
                foreach (ManagementBaseObject r in rs) rows.Add(new[] { Convert.ToString(r["Name"]), Convert.ToString(r["Document"]) });
        }
        else if (index == 2) rows.AddRange(ShareEngine.ListPrinters().Select(p => new[] { p.Name, p.Shared ? p.UncPath : "ยังไม่แชร์" }));
        else if (index == 3) rows.AddRange(FileShareEngine.ListShares().Select(p => new[] { p.ShareName, p.LocalPath }));
        else rows.AddRange(UsbGuard.UsbMonitorAndRepair.GetConnectedUsbDrives().Select(d => new[] { d.DriveRoot, d.VolumeLabel }));
        return rows;
    }
    /// <summary>
    /// Message id used with the string-taking SendMessage overload below.
    /// </summary>
    private const int EmSetCueBanner = 0x1501;
    private const int SuiteRow = 44;
    /// <summary>
    /// attrSize is the byte size of the int passed by reference, so callers pass 4.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
}
