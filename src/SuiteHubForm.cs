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
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using Microsoft.Win32;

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

    /// <summary>
    /// Builds the whole window: the rail on the left (home, PC Doctor, the five modules, the
    /// Startup & App Manager and the footer actions) and the main host with the overview, the
    /// module workspace and the startup manager. The care and preferences pages are built on first
    /// use. Licences are read from their caches at once and checked with the shop off the UI
    /// thread when the window is shown and then every 30 minutes.
    /// </summary>
    internal SuiteHubForm()
    {
        modules = SuiteLicenseChecker.CreateDefaultModules();
        startupTool = SuiteLicenseChecker.CreateStartupTool();
        suite = SuiteLicenseChecker.CreateSuite();
        usage = new AppCpuHistory();
        themeMode = ReadThemeMode();
        theme = HubTheme.Palette(IsDarkMode(themeMode));
        Text = "PC Care Tools";
        Font = new Font("Leelawadee UI", 9.5f);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1240, 800);
        MinimumSize = new Size(900, 620);
        panels.Clear();

        mainHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 12) };
        overview = new OverviewPanel(this) { Dock = DockStyle.Fill };
        workspace = new ModuleWorkspace(Unlock, () => BeginInvoke(new Action(() => SelectModule(2)))) { Dock = DockStyle.Fill, Visible = false };
        foreach (var module in modules) panels.Add(workspace);
        manager = new StartupManager(usage, startupTool, () => Unlock(startupTool)) { Visible = false };
        careProgress = new ProgressBar { Dock = DockStyle.Top, Height = 4, Style = ProgressBarStyle.Continuous };
        toast = new Label { AutoSize = true, Visible = false, Padding = new Padding(16, 9, 16, 9), Font = new Font("Leelawadee UI", 10f, FontStyle.Bold) };
        toastLife = new System.Windows.Forms.Timer { Interval = 2600 };
        toastLife.Tick += (_, _) => { toastLife.Stop(); toast.Visible = false; };
        mainHost.Controls.AddRange(new Control[] { overview, workspace, manager });
        var body = new Panel { Dock = DockStyle.Fill };
        body.Controls.Add(mainHost);

        // The rail: each row of sideLayout holds one entry; the footer keeps the actions together
        // at the bottom.
        careHome = new RailButton(true) { Text = "ภาพรวม", AccessibleName = "ภาพรวม" };
        careHome.Click += (_, _) => ShowOverview();
        healthNav = new RailButton(false) { Text = "ตรวจสุขภาพเครื่อง", AccessibleName = "ตรวจสุขภาพเครื่อง", Dock = DockStyle.Fill };
        healthNav.Click += (_, _) => OpenCare();
        navItems = new ModuleSidebarItem[modules.Length];
        for (int i = 0; i < modules.Length; i++)
        {
            int index = i;
            navItems[i] = new ModuleSidebarItem(i, modules[i], () => SelectModule(index)) { Dock = DockStyle.Fill };
        }
        managerNav = new ModuleSidebarItem(5, startupTool, ShowManager) { Dock = DockStyle.Fill };
        var fold = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Leelawadee UI", 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand, AccessibleName = "ย่อหรือขยายแถบเมนู" };
        fold.Click += (_, _) => { folded = !folded; layoutRail(); };
        var scanNow = new SidebarAction(0) { Text = "ตรวจเครื่องตอนนี้", Dock = DockStyle.Fill };
        scanNow.Click += (_, _) => OpenCare();
        suiteUnlock = new SidebarAction(3) { Text = "ปลดล็อกทั้งชุด", Dock = DockStyle.Fill };
        suiteUnlock.Click += (_, _) => Unlock(suite);
        shopContact = new SidebarAction(1) { Text = "ติดต่อร้าน", Dock = DockStyle.Fill };
        shopContact.Click += (_, _) => ShowShopContact();
        var settings = new SidebarAction(2) { Text = "ตั้งค่าและสิทธิ์", Dock = DockStyle.Fill };
        settings.Click += (_, _) => ShowPreferences(false);
        themeSwitch = new Button { Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(183, 228, 251), BackColor = RailColor, Cursor = Cursors.Hand };
        themeSwitch.FlatAppearance.BorderSize = 0;
        themeSwitch.Click += (_, _) => SetThemeMode(theme.IsDark ? "light" : "dark");
        footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Margin = Padding.Empty, BackColor = RailColor };
        foreach (var control in new Control[] { scanNow, suiteUnlock, shopContact, settings, themeSwitch })
        {
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, SuiteRow));
            control.Margin = new Padding(0, 2, 0, 2);
            footer.Controls.Add(control);
        }
        sideLayout = new TableLayoutPanel { Dock = DockStyle.Left, ColumnCount = 1, BackColor = RailColor, Padding = new Padding(10, 8, 10, 10) };
        foreach (var table in new[] { sideLayout, footer }) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var rail = new List<Control> { fold, careHome, healthNav };
        rail.AddRange(navItems);
        rail.Add(managerNav);
        foreach (var control in rail)
        {
            sideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, control is ModuleSidebarItem ? 58 : 46));
            control.Margin = new Padding(0, 1, 0, 1);
            sideLayout.Controls.Add(control);
        }
        sideLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sideLayout.Controls.Add(new Panel { Margin = Padding.Empty });
        sideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 5 * SuiteRow + 2));
        sideLayout.Controls.Add(footer);
        // Narrow windows and the fold toggle both draw the rail icon-only.
        layoutRail = () =>
        {
            bool narrow = folded || ClientSize.Width < 1000;
            sideLayout.Width = narrow ? 84 : 256;
            fold.Text = narrow ? "  ☰" : "  ☰   PC Care Tools";
            themeSwitch.Text = (theme.IsDark ? "☀" : "☾") + (narrow ? "" : theme.IsDark ? "  โหมดกลางวัน" : "  โหมดกลางคืน");
            sideLayout.Invalidate(true);
        };
        Resize += (_, _) => layoutRail();
        Controls.Add(body);
        Controls.Add(sideLayout);
        Controls.Add(toast);
        layoutRail();
        ApplyTheme();

        licenseTimer = new System.Windows.Forms.Timer { Interval = 30 * 60 * 1000 };
        licenseTimer.Tick += (_, _) => RefreshLicenses();
        Shown += (_, _) => { licenseTimer.Start(); RefreshLicenses(); };
        foreach (var module in modules.Concat(new[] { startupTool, suite }))
            if (SuiteLicenseChecker.HasSignedLicense(module.ProductId)) module.Unlocked = true;
        SyncLicenses();
        ShowOverview();
        Disposed += (_, _) => { licenseTimer.Dispose(); toastLife.Dispose(); usage.Dispose(); };
    }

    private static readonly List<ModuleWorkspace> panels = new List<ModuleWorkspace>();
    internal static readonly Color RailColor = Color.FromArgb(11, 18, 32);
    private static readonly Font CareText = new Font("Leelawadee UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel);
    private static readonly Font CareStrong = new Font("Leelawadee UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static string ThemeFile { get => Path.Combine(SuiteLicenseChecker.DataFolder, "theme.mode"); }

    internal static GraphicsPath RoundedRect(RectangleF r, float radius) { return ZaldeMex.MonitorWindow.RoundedRect(r, radius); }

    /// <summary>
    /// One accent per rail entry, in the order of the default modules, then the startup tool.
    /// </summary>
    internal static Color ModuleAccent(int index)
    {
        var night = HubTheme.Palette(true);
        return new[] { night.Blue, night.Amber, night.Teal, night.Violet, night.Green, night.Red }[Math.Max(0, Math.Min(5, index))];
    }

    internal static void DrawModuleGlyph(Graphics g, int index, Color color, RectangleF bounds)
    {
        var icons = new[] { PrinterQueueManager.Ui3Icon.Chip, PrinterQueueManager.Ui3Icon.Printer, PrinterQueueManager.Ui3Icon.Network,
            PrinterQueueManager.Ui3Icon.Swap, PrinterQueueManager.Ui3Icon.ShieldCheck, PrinterQueueManager.Ui3Icon.Gear };
        PrinterQueueManager.Ui3IconPainter.DrawIcon(g, icons[Math.Max(0, Math.Min(5, index))], bounds, color);
    }

    /// <summary>
    /// Counts the unlocked entries among the five modules and the startup tool, the six that the
    /// overview's "n / 6" speaks of.
    /// </summary>
    internal int UnlockedCount() { return modules.Count(m => m.Unlocked) + (startupTool.Unlocked ? 1 : 0); }

    private static string ReadThemeMode()
    {
        try { var mode = File.ReadAllText(ThemeFile).Trim(); if (mode is "system" or "light" or "dark") return mode; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return "system";
    }

    /// <summary>
    /// "system" follows the Windows app setting (AppsUseLightTheme 0 means dark); a missing value
    /// counts as light.
    /// </summary>
    private static bool IsDarkMode(string mode)
    {
        if (mode != "system") return mode == "dark";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch { return false; }
    }

    private void SetThemeMode(string mode)
    {
        themeMode = mode;
        try { Directory.CreateDirectory(SuiteLicenseChecker.DataFolder); File.WriteAllText(ThemeFile, mode); }
        catch (Exception ex) { CareLog.Record("theme", ex); }
        theme = HubTheme.Palette(IsDarkMode(mode));
        ApplyTheme();
    }

    /// <summary>
    /// Pushes the current palette to every part of the window; the rail keeps its own dark colours.
    /// </summary>
    private void ApplyTheme()
    {
        BackColor = mainHost.BackColor = theme.Canvas;
        ForeColor = theme.Ink;
        workspace.ApplyTheme(theme);
        overview.Recolor();
        manager.ApplyTheme(theme);
        PaintCare();
        PaintPreferences();
        toast.BackColor = theme.Ink; toast.ForeColor = theme.Canvas;
        layoutRail();
        if (IsHandleCreated) DarkFrame(); else HandleCreated += (_, _) => DarkFrame();
    }

    private void DarkFrame()
    {
        try { int dark = theme.IsDark ? 1 : 0; DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { /* no DWM: default frame */ }
    }

    /// <summary>
    /// Checks every module, the startup tool and the suite with the shop off the UI thread, then
    /// syncs the rail, overview, manager and workspace. The suite check also feeds update offers.
    /// </summary>
    private async void RefreshLicenses()
    {
        if (refreshing) return;
        refreshing = true;
        try { await Task.Run(() => RefreshAll()); }
        finally { refreshing = false; }
        if (!IsDisposed) { SyncLicenses(); workspace.RefreshState(); }
    }

    private void RefreshAll()
    {
        foreach (var module in modules.Concat(new[] { startupTool, suite }))
        {
            try { SuiteLicenseChecker.RefreshModule(module, null); }
            catch (Exception ex) { CareLog.Record("license-refresh", ex); }
        }
    }

    private void SyncLicenses()
    {
        foreach (var item in navItems) item.SyncState();
        managerNav.SyncState();
        overview.SyncLicense();
        manager.SyncLicense();
        PaintPreferences();
    }

    /// <summary>
    /// Opens the key dialog for one module. A suite key may unlock every module, so after a suite
    /// unlock all licences are checked again before the dialog closes.
    /// </summary>
    private void Unlock(SuiteModuleInfo module)
    {
        if (module == null) return;
        Func<Task<string>> after = null;
        if (module == suite) after = async () => { await Task.Run(() => RefreshAll()); return null; };
        using (var dialog = new KeyUnlockDialog(module, theme, SuiteLicenseChecker.GetMachineCode(), after))
            dialog.ShowDialog(this);
        SyncLicenses();
        if (workspace.Visible) workspace.RefreshState();
    }

    private void HidePages()
    {
        overview.Visible = false;
        if (preferences != null) preferences.Visible = false;
        ((RailButton)careHome).Active = ((RailButton)healthNav).Active = false;
        careHome.Invalidate(); healthNav.Invalidate();
    }

    /// <summary>
    /// Leaves whatever page is shown: the care page, a module, the manager or preferences.
    /// </summary>
    private void LeavePages()
    {
        HideCare();
        HidePages();
        workspace.Visible = manager.Visible = false;
        foreach (var item in navItems) item.SetSelected(false);
        managerNav.SetSelected(false);
    }

    private void ShowOverview()
    {
        LeavePages();
        overview.Visible = true;
        overview.BringToFront();
        ((RailButton)careHome).Active = true;
    }

    private void SelectModule(int index)
    {
        LeavePages();
        navItems[index].SetSelected(true);
        workspace.Visible = true;
        workspace.BringToFront();
        workspace.SetModule(modules[index]);
    }

    private void ShowManager()
    {
        LeavePages();
        managerNav.SetSelected(true);
        manager.Visible = true;
        manager.BringToFront();
    }

    private bool ConfirmAction(string title, string message, string action) { return CareDialog.Ask(this, title, message, action); }

    /// <summary>
    /// Brings the window back after the Windows repair runner hid it.
    /// </summary>
    private void ShowSuiteStatus()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void ShowShopContact()
    {
        using (Bitmap qr = PrinterQueueManager.CustomerBranding.LoadEmbedded("ShopQr.png", "shop_qr"))
        using (CareDialog dialog = CareDialog.Contact(theme, qr))
            dialog.Present(this);
    }

    private void Toast(string text)
    {
        toast.Text = text;
        toast.Location = new Point(sideLayout.Width + Math.Max(0, (mainHost.Width - toast.PreferredWidth) / 2), ClientSize.Height - toast.PreferredHeight - 24);
        toast.Visible = true;
        toast.BringToFront();
        toastLife.Stop();
        toastLife.Start();
    }

    /// <summary>
    /// The preferences page: the theme modes and, per module, its licence state with an unlock
    /// button. `licenses` opens it at the licence list.
    /// </summary>
    private void ShowPreferences(bool licenses)
    {
        LeavePages();
        licensesPage = licenses;
        if (preferences == null)
        {
            preferences = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            settingRows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            settingRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            settingRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            settingRows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            Label Cell(string text, bool strong) => new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(4, 12, 4, 12), UseMnemonic = false, Font = new Font("Leelawadee UI", strong ? 11f : 9.5f, strong ? FontStyle.Bold : FontStyle.Regular) };
            settingRows.Controls.Add(Cell("การแสดงผล", true));
            var modes = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Left, WrapContents = false };
            var names = new[] { "system", "light", "dark" };
            var captions = new[] { "ตามระบบ", "กลางวัน", "กลางคืน" };
            modeButtons = new Button[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                string mode = names[i];
                modeButtons[i] = new Button { Text = captions[i], Tag = mode, AutoSize = true, FlatStyle = FlatStyle.Flat, MinimumSize = new Size(86, 36) };
                modeButtons[i].Click += (_, _) => { SetThemeMode(mode); Toast("บันทึกการแสดงผลแล้ว"); };
                modes.Controls.Add(modeButtons[i]);
            }
            settingRows.Controls.Add(modes);
            settingRows.SetColumnSpan(modes, 2);
            settingRows.Controls.Add(Cell("สิทธิ์การใช้งาน", true));
            refreshKeys = new Button { Text = "ตรวจสิทธิ์อีกครั้ง", AutoSize = true, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Left };
            refreshKeys.Click += (_, _) => RefreshLicenses();
            settingRows.Controls.Add(refreshKeys);
            settingRows.SetColumnSpan(refreshKeys, 2);
            var entries = modules.Concat(new[] { startupTool, suite }).ToArray();
            entitlements = new Button[entries.Length];
            permissionStatus = new Label[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                var module = entries[i];
                settingRows.Controls.Add(Cell(module.Title, false));
                permissionStatus[i] = Cell("", false);
                settingRows.Controls.Add(permissionStatus[i]);
                entitlements[i] = new Button { Text = "ปลดล็อกด้วยคีย์", AutoSize = true, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Left, AccessibleName = "ปลดล็อก " + module.Title };
                entitlements[i].Click += (_, _) => Unlock(module);
                settingRows.Controls.Add(entitlements[i]);
            }
            preferences.Controls.Add(settingRows);
            mainHost.Controls.Add(preferences);
            PaintPreferences();
        }
        preferences.Visible = true;
        preferences.BringToFront();
        if (licenses) entitlements[0].Focus();
    }

    private void PaintPreferences()
    {
        if (preferences == null) return;
        var entries = modules.Concat(new[] { startupTool, suite }).ToArray();
        for (int i = 0; i < entries.Length; i++)
        {
            permissionStatus[i].Text = entries[i].StatusText;
            permissionStatus[i].ForeColor = entries[i].Unlocked ? theme.Green : theme.Muted;
            entitlements[i].Text = entries[i].Unlocked ? "ใส่คีย์ใหม่" : "ปลดล็อกด้วยคีย์";
        }
        preferences.BackColor = settingRows.BackColor = theme.Canvas;
        preferences.ForeColor = theme.Ink;
        SuiteButtons.Attach(preferences, theme);
        foreach (var b in modeButtons)
        {
            bool selected = (string)b.Tag == themeMode;
            SuiteButtons.Selected(b, selected);
            b.BackColor = selected ? theme.Blue : theme.CardSoft;
            b.ForeColor = selected ? (theme.IsDark ? theme.Canvas : Color.White) : theme.Ink;
        }
    }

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

/// <summary>
/// Runs a request in an elevated ZaldeMex.exe, whose RunOperation answers it, from whichever program
/// of the suite asks (PrinterDoctor.exe ships beside it). The request travels with the caller's
/// signed licence for the product as its last argument, and the elevated copy accepts it only when
/// Check verifies that licence for this machine. Without a signed licence nothing is started.
/// </summary>
internal static class ElevatedAction
{
    internal static readonly string Program = typeof(ElevatedAction).Assembly.Location;

    internal static Process Start(string productId, string request)
    {
        string token = SuiteLicenseChecker.Bearer(productId);
        if (token == null) throw new InvalidOperationException("ไม่พบสิทธิ์ใช้งานที่ลงนามของโปรแกรมนี้ · ปลดล็อกด้วยคีย์ก่อน");
        return Process.Start(new ProcessStartInfo(Program, request + " " + token) { UseShellExecute = true, Verb = "runas" });
    }

    internal static bool Check(string productId, string token) { return SuiteLicenseChecker.VerifyBearer(productId, token); }

    /// <summary>
    /// The text for each exit code that RunOperation and the engines behind it return.
    /// </summary>
    internal static string Result(int exitCode, string command)
    {
        switch (exitCode)
        {
            case 0: return "ทำรายการเรียบร้อย";
            case 2: return "ไม่รู้จักคำสั่งนี้";
            case 3: return "ต้องใช้สิทธิ์ผู้ดูแลระบบ";
            case 6: return "ตรวจสิทธิ์ใช้งานไม่ผ่าน";
            case 8: return "ทำรายการแล้วบางส่วน · ตรวจผลอีกครั้ง";
            default: return "ทำรายการไม่สำเร็จ (รหัส " + exitCode + ")";
        }
    }
}

/// <summary>
/// The summary page's repair: the elevated force-clear that HostedLicense already builds.
/// </summary>
internal static class PrinterBackend
{
    internal static System.Threading.Tasks.Task RepairAsync()
    {
        return System.Threading.Tasks.Task.Run(() => { var result = HostedLicense.ForceClear(); if (!result.Success) throw new InvalidOperationException(result.Message); });
    }
}

/// <summary>
/// The sharing modules open inside the hub; starting one from the summary needs only its licence,
/// after which the workspace's refresh opens the full view.
/// </summary>
internal static class PrinterSharingModule { internal static bool StartFromSuite() { return new ShareLicense().Allowed; } }
internal static class FileShareModule { internal static bool StartFromSuite() { return new FileShareLicense().Allowed; } }
