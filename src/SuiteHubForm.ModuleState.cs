/*
 * Shows the module picked in the hub, themes whatever tool form it hosts, and runs USB drive
 * scans. SetModule swaps the current module, RefreshState reloads the page through LoadAsync, and
 * the tools menu sends command strings through Command. ApplyTheme stores the theme
 * in masterTheme and pushes it to the hosted form, the details panel and the command bar. Polling
 * and scanning share the polling, scanning, stopScan and previous fields, so only one enumeration
 * and one scan run at a time and drives already seen are not scanned again. Scan status shows in
 * state only while the USB module is current.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using UsbGuard;
using ShareStatus = PrinterQueueManager.ShareablePrinterInfo;
using ZaldeMex;
using NetworkFileShare = LanFolderItem;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class SuiteHubForm : Form
{
    sealed partial class ModuleWorkspace : Panel
    {
        void DrawCell(Graphics g, Rectangle bounds, string text, Color color)
        {
            // Shrinks the width by 16 pixels, leaving 8 pixels of padding on each side; the height
            // is unchanged.
            bounds.Inflate(-8, 0);
            // Draws on one line with an ellipsis when the text is too long; NoPrefix keeps an
            // ampersand as a literal character.
            TextRenderer.DrawText(g, text, list.Font, bounds, color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter);
        }
        void UpdateSharingAction()
        {
            action.Enabled = list.SelectedItems.Count > 0;
            if (action.Enabled)
                action.Text = list.SelectedItems[0].SubItems[1].Text == "ยังไม่แชร์"
                    ? "แชร์เครื่องพิมพ์"
                    : "หยุดแชร์เครื่องพิมพ์";
        }
        void ApplyHostedTheme()
        {
            bool dark = masterTheme.IsDark;
            // The first matching type wins, and a hosted form of any other type gets no theme
            // call.
            if (hosted is UsbGuard.MainForm) ((UsbGuard.MainForm)hosted).ApplyMasterTheme(dark);
            else if (hosted is MonitorWindow) ((MonitorWindow)hosted).ApplyMasterTheme(dark);
            else if (hosted is PrinterQueueManager.CustomerForm) ((PrinterQueueManager.CustomerForm)hosted).ApplyMasterTheme(dark);
            else if (hosted is ShareMainForm) ((ShareMainForm)hosted).ApplyMasterTheme(dark);
            else if (hosted is FileShareForm) ((FileShareForm)hosted).ApplyMasterTheme(dark);
            // The Controls indexer finds PrinterHeader among the direct children of details only.
            // Its buttons get Blue, with black text on a dark theme and white text on a light one.
            if (details != null && details.Controls["PrinterHeader"] != null)
            {
                var panel = details.Controls["PrinterHeader"];
                panel.BackColor = masterTheme.Card;
                panel.ForeColor = masterTheme.Ink;
                foreach (Control child in panel.Controls)
                {
                    if (!(child is Button)) continue;
                    child.BackColor = masterTheme.Blue;
                    child.ForeColor = masterTheme.IsDark ? Color.Black : Color.White;
                }
            }
            // This loop sees only direct children of details, so the buttons nested inside
            // PrinterHeader keep their Blue colour.
            if (details != null) foreach (Control child in details.Controls)
            {
                if (!(child is Button)) continue;
                child.BackColor = masterTheme.CardSoft;
                child.ForeColor = masterTheme.Ink;
            }
            if (hosted != null)
            {
                // Find with true searches the whole hosted control tree for controls named
                // PageTabs.
                foreach (Control tabStrip in hosted.Controls.Find("PageTabs", true))
                    tabStrip.BackColor = masterTheme.Card;
            }
            if (details != null) SuiteButtons.Attach(details, masterTheme, current != null && !current.Unlocked);
        }
        internal void ApplyTheme(HubTheme theme)
        {
            // The theme is stored first because ApplyHostedTheme and UpdatePreviewTabs read
            // masterTheme.
            masterTheme = theme;
            ApplyHostedTheme();
            UpdatePreviewTabs(previewProduct);
            BackColor = theme.Card;
            ForeColor = theme.Ink;
            list.BackColor = theme.Card;
            list.ForeColor = theme.Ink;
            bar.BackColor = theme.Card;
            SuiteButtons.Attach(bar, theme, false);
            list.Invalidate();
        }
        internal void SetModule(SuiteModuleInfo module)
        {
            // The test compares references, so selecting the same object again keeps the details
            // view and summaryRequested. A different object, even an equal one, closes the details
            // and resets the flag.
            if (!ReferenceEquals(current, module))
            {
                CloseDetails();
                summaryRequested = false;
            }
            current = module;
            RefreshState();
        }
        internal void RefreshState() { LoadAsync(null); }
        private SuiteModuleInfo current;
        private Panel details;
        private Form hosted;
        private VirusTotalClient hostedVt;
        private bool hostedLive, scanning, stopScan, vaultView, live, reading, summaryRequested, polling, watching, watchingShares, watchingFiles;
        private int generation, previewPage;
        private List<UsbDriveInfo> previous, lastUsb;
        private List<ShareStatus> lastShares;
        private List<NetworkFileShare> lastFiles;
        private readonly object usbGate = new object(), shareGate = new object(), fileGate = new object();
        private readonly Action<SuiteModuleInfo> unlock;
        private readonly Action openSharing;
        /// <summary>
        /// No default module adds printers, so the watcher's addition branch matches none.
        /// </summary>
        private readonly int addPrinterIndex = -1;
        private static ListViewItem Row(string label, string value) { return new ListViewItem(new[] { label, value }) { Tag = new[] { label, value } }; }
        /// <summary>
        /// Printers whose share state differs from the previous pass; nothing on the first pass.
        /// </summary>
        internal static List<ShareStatus> PendingShares(List<ShareStatus> before, List<ShareStatus> now)
        {
            return before == null ? new List<ShareStatus>() : now.Where(n => !before.Any(b => b.Name == n.Name && b.Shared == n.Shared)).ToList();
        }
        /// <summary>
        /// Folder shares that are new or point elsewhere since the previous pass.
        /// </summary>
        internal static List<NetworkFileShare> PendingFiles(List<NetworkFileShare> before, List<NetworkFileShare> now)
        {
            return before == null ? new List<NetworkFileShare>() : now.Where(n => !before.Any(b => b.ShareName == n.ShareName && b.LocalPath == n.LocalPath)).ToList();
        }
        void ShowShareChange(ShareStatus changed, List<ShareStatus> now) { LoadAsync(changed.Name + (changed.Shared ? " · เริ่มแชร์แล้ว" : " · หยุดแชร์แล้ว")); }
        void ShowFileChange(NetworkFileShare changed, List<NetworkFileShare> now) { LoadAsync("แชร์โฟลเดอร์ " + changed.ShareName + " · " + changed.LocalPath); }
        void UpdateAdditionAction(List<ShareStatus> now) { UpdateSharingAction(); }
        void UpdateFileSharingAction() { action.Enabled = !scanning && current.Unlocked; }
        /// <summary>
        /// Tools-menu commands: usb-guard's scan, folder, settings and database commands run in
        /// OperateAsync behind the usb-guard licence; its scan history, drive removal and port
        /// repair and every printer and share command go to Work, which checks the licence itself.
        /// </summary>
        async void Command(string command, string label)
        {
            if (current == null) return;
            if (current.ProductId == "usb-guard" && command != "logs" && command != "dangerous-usb" && command != "usb-ports")
            {
                if (!Authorized("usb-guard")) { state.Text = "ตัวอย่าง · " + label + " ใช้กับเครื่องจริงหลังปลดล็อก"; return; }
                try { await OperateAsync(command); }
                catch (Exception error) { if (!IsDisposed) state.Text = error.Message; }
            }
            else Work(command, label);
        }
        void OpenTools()
        {
            var menu = new ContextMenuStrip();
            // Disposal goes through BeginInvoke, so it runs after the Closed event has been
            // handled, not inside it.
            menu.Closed += (sender, e) => BeginInvoke(new Action(menu.Dispose));
            // Needs current to be non-null. An unknown product id still shows an empty, styled
            // menu.
            switch (current.ProductId)
            {
                case "usb-guard":
                    AddCommand(menu, "ประวัติการสแกน", "logs");
                    AddCommand(menu, "สแกนไฟล์หรือโฟลเดอร์", "manual");
                    AddCommand(menu, "ยกเลิกการสแกน", "cancel");
                    AddCommand(menu, "ตรวจและกู้โฟลเดอร์ที่ถูกซ่อน", "hidden");
                    AddCommand(menu, "ตั้งค่าป้องกันแฟลชไดรฟ์", "usbsettings");
                    AddCommand(menu, "นำเข้าฐานข้อมูลออฟไลน์", "importdb");
                    AddCommand(menu, "ส่งออกฐานข้อมูลออฟไลน์", "exportdb");
                    AddCommand(menu, "ลบไดรฟ์ USB เสี่ยงสูง", "dangerous-usb");
                    AddCommand(menu, "ซ่อม USB Port", "usb-ports");
                    break;
                case "printer-doctor":
                    AddCommand(menu, "รายงานวิเคราะห์เครื่องพิมพ์", "report");
                    AddCommand(menu, "ซ่อมคิวอัตโนมัติ", "repair");
                    AddCommand(menu, "เริ่มบริการพิมพ์ใหม่", "restart");
                    AddCommand(menu, "ล้างคิวของเครื่องพิมพ์", "purge");
                    AddCommand(menu, "พักเครื่องพิมพ์", "pause");
                    AddCommand(menu, "พิมพ์ต่อ", "resume");
                    AddCommand(menu, "ตั้งให้ออนไลน์", "online");
                    AddCommand(menu, "ตั้งเป็นเครื่องพิมพ์หลัก", "default");
                    AddCommand(menu, "พิมพ์หน้าทดสอบ", "test");
                    break;
                case "printer-doctor-share":
                    AddCommand(menu, "คัดลอกพาธของเครื่องพิมพ์", "copy");
                    break;
                case "network-file-share":
                    AddCommand(menu, "จัดการบัญชีและสิทธิ์แชร์", "profiles");
                    AddCommand(menu, "หยุดแชร์โฟลเดอร์", "unshare");
                    AddCommand(menu, "คัดลอกพาธโฟลเดอร์", "copy");
                    AddCommand(menu, "เปิดกฎ Firewall สำหรับแชร์ไฟล์", "firewall");
                    break;
            }
            SuiteButtons.StyleMenu(menu, masterTheme);
            // Opens just below the toolsMenu control, aligned with its left edge.
            menu.Show(toolsMenu, 0, toolsMenu.Height);
        }
        void AddCommand(ContextMenuStrip menu, string label, string command)
        {
            // Each item captures its own command string. The "copy" string is shared by both
            // sharing modules.
            menu.Items.Add(label, null, delegate { Command(command, label); });
        }
        void ShowText(string title, string text)
        {
            // Any earlier details view is closed first, so only one details panel exists.
            // BringToFront puts it above the list, which it covers through Fill docking.
            CloseDetails();
            details = new Panel { Dock = DockStyle.Fill };
            Controls.Add(details);
            details.BringToFront();
            var box = new TextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Text = string.IsNullOrEmpty(text) ? "ยังไม่มีรายการ" : text
            };
            var back = new Button { Dock = DockStyle.Top, Text = "กลับ · " + title, Height = 36 };
            back.Click += delegate { CloseDetails(); };
            box.BackColor = masterTheme.Card;
            box.ForeColor = masterTheme.Ink;
            details.Controls.Add(box);
            // Back is added last and so docks first, taking the top 36 pixels; the box then fills
            // the remaining space.
            details.Controls.Add(back);
            SuiteButtons.Attach(details, masterTheme, false);
        }
        static readonly string[] actions = { "อ่านค่าปัจจุบัน", "ยกเลิกงานที่เลือก", "สลับการแชร์เครื่องพิมพ์", "แชร์โฟลเดอร์แบบอ่านอย่างเดียว", "สแกนไดรฟ์ที่เลือก" };
        /// <summary>
        /// Each entry is a label and a value joined by a pipe.
        /// </summary>
        static readonly string[][] samples =
        {
            new[] { "CPU|24%", "RAM ที่ว่าง|1,940 MB", "ดิสก์ D:|100%", "โปรเซสที่ใช้ CPU สูงสุด|backup.exe" },
            new[] { "ใบเสร็จ 1038|รอพิมพ์", "ใบส่งสินค้า|ติดอยู่ในคิว" }, new[] { "เครื่องพิมพ์ใบเสร็จ|ยังไม่แชร์", "Office Laser|แชร์แล้ว" },
            new[] { "เอกสารร้าน|C:\\ShopDocs", "แบบฟอร์ม|C:\\Forms" }, new[] { "E:\\|แฟลชไดรฟ์ 32 GB" }
        };
        static readonly string[][] previewNames =
        {
            new string[0], new[] { "เครื่องพิมพ์และคิวงาน", "การดูแลและเครื่องมือ" }, new[] { "แชร์เครื่องพิมพ์" }, new[] { "โฟลเดอร์ที่แชร์", "สิทธิ์และ Firewall LAN" },
            new[] { "ภาพรวม", "สแกน", "ไดรฟ์ USB", "ไฟล์กักกัน", "ประวัติ", "ตั้งค่า" }
        };

        async void PollUsbDevices()
        {
            // Re-entrancy guard: a poll is skipped while an enumeration or a scan is running.
            if (polling || scanning) return;
            // Without a license, previous is set to null, dropping the record of drives already
            // seen.
            if (!SuiteLicenseChecker.HasSignedLicense("usb-guard")) { previous = null; return; }
            polling = true;
            try
            {
                if (!UsbGuard.SettingsStore.Load().AutoScanUsb) { previous = null; return; }
                // Enumerate off the UI thread.
                var drives = await System.Threading.Tasks.Task.Run(
                    () => UsbGuard.UsbMonitorAndRepair.GetConnectedUsbDrives());
                // Everything is checked again after the await, because the panel may have been
                // disposed, a scan started, or the license or setting changed during enumeration.
                if (IsDisposed || scanning) return;
                if (!SuiteLicenseChecker.HasSignedLicense("usb-guard")) return;
                if (!UsbGuard.SettingsStore.Load().AutoScanUsb) { previous = null; return; }
                var waiting = PendingUsb(previous, drives);
                // With nothing pending, the current list becomes the new baseline, so drives that
                // were removed drop out of it.
                if (waiting.Count == 0) { previous = drives; return; }
                var drive = waiting[0];
                var autoScanForm = hosted as UsbGuard.MainForm;
                // If the hosted USB form refuses, previous is left unchanged, so the drive stays
                // pending for the next poll.
                if (autoScanForm != null && !autoScanForm.TryAutoScan(drive, drives)) return;
                // The baseline becomes every current drive except the second and later pending
                // ones. If F and G are pending, F is marked as seen and G waits for a later poll,
                // so each poll starts at most one scan.
                previous = drives.Except(waiting.Skip(1)).ToList();
                // A hosted USB form handles the scan itself through TryAutoScan; only without one
                // does this panel scan, with the mode picked for that drive.
                if (autoScanForm == null) await ScanDrive(drive, UsbGuard.UsbMonitorAndRepair.PickAutoScanMode(drive));
            }
            catch (Exception ex)
            {
                // An error is shown only while the USB module is current; otherwise it is
                // swallowed.
                if (!IsDisposed && current != null && current.ProductId == "usb-guard") state.Text = ex.Message;
            }
            finally
            {
                // Runs on every path, including the early returns inside try, so polling is always
                // cleared.
                polling = false;
            }
        }

        async System.Threading.Tasks.Task ScanSelectedDrive()
        {
            if (scanning || !Authorized("usb-guard") || list.SelectedItems.Count == 0) return;
            // The row's Tag is a string array whose first element is the drive root.
            string target = ((string[])list.SelectedItems[0].Tag)[0];
            // Enumerates again on the UI thread, so a drive removed since the list was drawn
            // refreshes the view instead of being scanned.
            var drive = UsbGuard.UsbMonitorAndRepair.GetConnectedUsbDrives().FirstOrDefault(item => item.DriveRoot == target);
            if (drive == null) { RefreshState(); return; }
            if (!CareDialog.Ask(this, "สแกนไดรฟ์ USB", "สแกน " + target + " และกักกันไฟล์ตามการตั้งค่า USB Drive Protection?",
                    "เริ่มสแกน", "ยกเลิก")) return;
            await ScanDrive(drive, UsbGuard.ScanMode.Manual);
        }

        internal async System.Threading.Tasks.Task ScanDrive(UsbGuard.UsbDriveInfo drive, UsbGuard.ScanMode mode)
        {
            // Checks the signed license directly, and the scanning flag allows only one scan at a
            // time.
            if (scanning || !SuiteLicenseChecker.HasSignedLicense("usb-guard")) return;
            string root = drive.DriveRoot;
            scanning = true;
            // The lambda passed to ScanReal reads stopScan on every call, so setting it to true
            // during a scan is seen by the worker.
            stopScan = false;
            if (current != null && current.ProductId == "usb-guard")
            {
                action.Enabled = false;
                state.Text = "กำลังสแกน " + root;
            }
            UsbGuard.ScanSummary summary = null;
            try
            {
                // The scan runs on a thread-pool thread; the lines after this await continue in
                // the UI context.
                summary = await System.Threading.Tasks.Task.Run(
                    () => ScanReal(drive, mode, () => stopScan));
                if (!IsDisposed && current != null && current.ProductId == "usb-guard")
                    state.Text = string.Format("ตรวจ {0} ไฟล์ · พบภัย {1} · กักกัน {2}", summary.TotalFiles, summary.MaliciousCount, summary.QuarantinedCount);
            }
            catch (Exception ex)
            {
                // Failures are recorded under "usb-scan" before the message is shown.
                CareLog.Record("usb-scan", ex);
                if (!IsDisposed && current != null && current.ProductId == "usb-guard") state.Text = ex.Message;
            }
            finally
            {
                // scanning is cleared on every path, and the action is enabled again only when the
                // current module is unlocked.
                scanning = false;
                if (!IsDisposed && current != null && current.ProductId == "usb-guard") action.Enabled = current.Unlocked;
            }
        }
    }
}
