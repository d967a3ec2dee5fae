/*
 * Hosts one suite module inside the hub's workspace panel and switches between a summary view and
 * an embedded full tool. The summary view shows a title, description, state line, an owner-drawn
 * two-column list and a button bar. A 4-second watcher timer polls USB drives, printer shares or
 * file shares for the active module, and a 1-second sampler refreshes the performance module.
 * Opening a tool builds a `details` panel that covers the summary and hosts a borderless form.
 * `CloseDetails` tears it down, and each path back to the summary calls `RefreshState`. USB scans
 * are serialised across processes by a named mutex, and the `scanning` and `stopScan` flags
 * coordinate the UI with background work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using UsbGuard;
using ShareStatus = PrinterQueueManager.ShareablePrinterInfo;
using ZaldeMex;
using NetworkFileShare = LanFolderItem;

internal sealed partial class SuiteHubForm : Form
{
    private sealed partial class ModuleWorkspace : Panel
    {
        private readonly Button full = new Button { Text = "เปิดหน้าจัดการ", AutoSize = true };
        /// <summary>
        /// History upload settings for the performance module; toggled through `ConfigureHistory`
        /// and disposed with the workspace.
        /// </summary>
        private readonly HistorySession history = new HistorySession();
        /// <summary>
        /// Shared button whose meaning depends on the module: on usb-guard it flips between the
        /// drive list and the quarantine list, otherwise it opens the history settings.
        /// </summary>
        private readonly Button extra = new Button { AutoSize = true };
        private readonly Button restore = new Button { AutoSize = true, Text = "กู้คืนไปยัง…" };
        private readonly Button delete = new Button { AutoSize = true, Text = "ลบถาวร" };
        /// <summary>
        /// Polls every 4 seconds for USB arrivals or share changes; see the Tick handler in
        /// `SetupExtras`.
        /// </summary>
        private readonly System.Windows.Forms.Timer watcher = new System.Windows.Forms.Timer { Interval = 4000 };
        private readonly Label title = new Label();
        private readonly Label description = new Label();
        private readonly Label state = new Label();
        private readonly FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
        private readonly ListView list = new ListView();
        private readonly Button action = new Button();
        private readonly Button refresh = new Button();
        private readonly Button key = new Button();
        /// <summary>
        /// Drives the once-a-second refresh of the performance module summary.
        /// </summary>
        private readonly System.Windows.Forms.Timer sampler = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly FlowLayoutPanel previewNav = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        /// <summary>
        /// Starts at height 0, so the preview tab strip stays hidden until `UpdatePreviewTabs`
        /// gives it 42 pixels.
        /// </summary>
        private readonly RowStyle previewNavRow = new RowStyle(SizeType.Absolute, 0);
        /// <summary>
        /// -1 matches no product, so the first `UpdatePreviewTabs` call always rebuilds the tabs.
        /// </summary>
        private int previewProduct = -1;
        /// <summary>
        /// The owner-draw handlers and the preview tabs read their colours from here.
        /// </summary>
        private SuiteHubForm.HubTheme masterTheme = SuiteHubForm.HubTheme.Create(true);
        private readonly Button toolsMenu = new Button { Text = "เครื่องมือเพิ่มเติม", AutoSize = true };

        internal ModuleWorkspace(Action<SuiteModuleInfo> unlock, Action openSharing)
        {
            this.unlock = unlock;
            this.openSharing = openSharing;
            // Refreshes only while the unlocked performance module is visible on its summary. It
            // skips ticks while a read is already in flight (`reading`) or a full view is open, so
            // refreshes never overlap or repaint under an embedded tool.
            sampler.Tick += delegate { if (Visible && current != null && current.ProductId == "customer-monitor" && current.Unlocked && !reading && details == null) RefreshState(); };
            sampler.Start();
            Padding = new Padding(18);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            root.RowStyles.Add(previewNavRow);
            root.Controls.Add(previewNav);
            // Row heights after the preview strip: title 42, description 52, state 48, list takes
            // the remaining 100 percent (marked by -1), and button bar 52. This matches the order
            // in which controls are added below.
            foreach (int height in new[] { 42, 52, 48, -1, 52 })
                root.RowStyles.Add(new RowStyle(height < 0 ? SizeType.Percent : SizeType.Absolute, height < 0 ? 100 : height));
            Controls.Add(root);
            title.Font = new Font("Leelawadee UI", 16, FontStyle.Bold);
            foreach (Label label in new[] { title, description, state }) { label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(label); }
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.MultiSelect = false;
            list.Columns.Add("รายการ", 235);
            list.Columns.Add("รายละเอียด", 290);
            root.Controls.Add(list);
            list.OwnerDraw = true;
            list.BorderStyle = BorderStyle.None;
            list.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e)
            {
                // Header cells are painted with the soft card colour and muted text, so headers
                // follow the current theme rather than the system style.
                using (SolidBrush bg = new SolidBrush(masterTheme.CardSoft)) e.Graphics.FillRectangle(bg, e.Bounds);
                DrawCell(e.Graphics, e.Bounds, e.Header.Text, masterTheme.Muted);
            };
            list.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e)
            {
                // Selected rows use the soft card colour in place of the system highlight, because
                // HideSelection is false and owner drawing replaces default painting.
                using (SolidBrush bg = new SolidBrush(e.Item.Selected ? masterTheme.CardSoft : masterTheme.Card)) e.Graphics.FillRectangle(bg, e.Bounds);
                DrawCell(e.Graphics, e.Bounds, e.SubItem.Text, masterTheme.Ink);
            };
            // A 1×34 image list is assigned only to raise each details-view row to 34 pixels; no
            // images are ever drawn.
            ImageList rows = new ImageList { ImageSize = new Size(1, 34) };
            list.SmallImageList = rows;
            list.Disposed += delegate { rows.Dispose(); };
            list.ClientSizeChanged += delegate
            {
                // Splits the width 3:2 between the columns, e.g. a 500 px client gives 300 and
                // 200. The floor of 2 keeps both widths positive when the list is collapsed.
                int width = Math.Max(2, list.ClientSize.Width);
                list.Columns[0].Width = width * 3 / 5;
                list.Columns[1].Width = width - list.Columns[0].Width;
            };
            // Keeps the sharing action button in step with the selected row, but only for the
            // module at default index 2 when `live` is set.
            list.SelectedIndexChanged += delegate { if (current != null && Index == 2 && live) UpdateSharingAction(); };
            root.Controls.Add(bar);
            foreach (Button button in new[] { action, refresh, key })
            {
                button.AutoSize = true;
                button.Height = 34;
                bar.Controls.Add(button);
            }
            // Extra buttons are appended before the styling loop below, so they receive the same
            // sizing and margins as action, refresh and key.
            SetupExtras(bar);
            action.Name = "SummaryPrimary";
            foreach (Button button in bar.Controls.OfType<Button>())
            {
                button.AutoSize = true;
                button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                button.MinimumSize = new Size(68, 38);
                button.Padding = new Padding(10, 0, 10, 0);
                button.Margin = new Padding(0, 5, 7, 0);
            }
            refresh.Text = "รีเฟรช";
            key.Text = "ปลดล็อกด้วยคีย์";
            key.Click += delegate { unlock(current); };
            refresh.Click += delegate { RefreshState(); };
            action.Click += async delegate
            {
                if (current == null) return;
                // The module's position is captured before awaiting, so the check after the repair
                // can tell whether this workspace still sits at that slot in the hub's panels.
                int previous = Index;
                try
                {
                    // Disables all inputs for the duration; the finally block re-enables the list
                    // and calls `RefreshState`, which is expected to restore the buttons.
                    action.Enabled = refresh.Enabled = key.Enabled = list.Enabled = false;
                    if (current.ProductId == "printer-doctor")
                    {
                        await PrinterBackend.RepairAsync();
                        // Clearing `summaryRequested` after a repair lets the following refresh
                        // pick its own view instead of forcing the summary.
                        summaryRequested = false;
                        // The one-second pause before re-checking gives the spooler time to settle
                        // before the finally block refreshes the state.
                        await Task.Delay(1000);
                        // Returns early when the hub's panel list was cleared or this workspace
                        // was replaced during the awaits. The finally block still runs.
                        if (SuiteHubForm.panels.Count == 0 || previous >= SuiteHubForm.panels.Count || SuiteHubForm.panels[previous] != this) return;
                    }
                    else await ScanSelected();
                }
                catch (Exception error) { if (current != null) { state.Text = error.Message; action.Enabled = refresh.Enabled = key.Enabled = true; } }
                finally { list.Enabled = true; RefreshState(); }
            };
        }

        private int Index
        {
            // Position of the active module in the default module list, looked up by product id;
            // -1 when no default module matches. Several branches compare against fixed positions
            // (0, 1, 2, `addPrinterIndex`).
            get { return Array.FindIndex(SuiteLicenseChecker.CreateDefaultModules(), delegate(SuiteModuleInfo m) { return m.ProductId == current.ProductId; }); }
        }

        /// <summary>
        /// Requires `details` to already exist, since the header is added to it and the monitor
        /// branch hooks its resize. Because it is added after the content, the Top-docked header
        /// claims its strip first and the filled content takes the rest.
        /// </summary>
        private void AddModuleHeader(Button back, String description, Boolean preview)
        {
            Panel header = new Panel { Name = "PrinterHeader", Dock = DockStyle.Top, Height = 68 };
            Label name = new Label { Text = current.Title, AutoSize = true, Location = new Point(0, 0), Font = new Font("Leelawadee UI", 18, FontStyle.Bold) };
            Label caption = new Label { Text = description, AutoSize = true, Location = new Point(2, 39) };
            back.Dock = DockStyle.None;
            back.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            back.Size = new Size(136, 38);
            back.FlatStyle = FlatStyle.Flat;
            back.FlatAppearance.BorderSize = 0;
            // In preview the header's button always reads as an unlock prompt, whatever text the
            // caller gave it.
            back.Text = preview ? "ปลดล็อกด้วยคีย์" : back.Text;
            Label stateText = new Label { Text = preview ? "ทดลองดู" : "พร้อมใช้งาน", AutoSize = true, UseMnemonic = false };
            header.Controls.AddRange(new Control[] { name, stateText, caption, back });
            // Places the status tag 8 px right of the module name, using the name's preferred
            // width because AutoSize labels have not yet been laid out.
            stateText.Location = new Point(name.PreferredWidth + 8, 10);
            // Keeps the button flush with the right edge whenever the header is resized.
            header.SizeChanged += delegate { back.Location = new Point(header.ClientSize.Width - back.Width, 6); };
            if (hosted is MonitorWindow)
            {
                Panel container = details;
                EventHandler compact = delegate
                {
                    // Below 630 px of container height the header shrinks from 68 to 34 px, hides
                    // the caption and shortens the button, leaving more room for the monitor
                    // charts. It runs once immediately so the first layout is already correct.
                    Boolean low = container.ClientSize.Height < 630;
                    header.Height = low ? 34 : 68;
                    caption.Visible = !low;
                    back.Height = low ? 30 : 38;
                    back.Top = low ? 2 : 6;
                };
                container.ClientSizeChanged += compact;
                compact(container, EventArgs.Empty);
            }
            details.Controls.Add(header);
        }

        private void OpenFullView()
        {
            Boolean preview = !current.Unlocked;
            // An unlocked module also needs a signed licence, and nothing opens while a USB scan
            // is running.
            if ((!preview && !Authorized(current.ProductId)) || scanning) return;
            // Any previously hosted tool is disposed before a new one is created, so only one
            // hosted form exists at a time.
            CloseDetails();
            if (current.ProductId == "printer-doctor") hosted = new PrinterQueueManager.CustomerForm(false, null, preview) { OpenSharingModule = openSharing };
            else if (current.ProductId == "printer-doctor-share") hosted = new ShareMainForm(preview: preview);
            else if (current.ProductId == "network-file-share") hosted = new FileShareForm(preview: preview);
            else if (current.ProductId == "usb-guard" && preview) hosted = MainForm.CreatePreview();
            else if (current.ProductId == "usb-guard")
            {
                // The unlocked USB tool gets a database and vault that are shared by its
                // orchestrator and form. `hostedVt` is kept so `CloseDetails` can stop that
                // client.
                ThreatDatabase db = new ThreatDatabase();
                QuarantineVault vault = new QuarantineVault();
                hostedVt = new VirusTotalClient();
                hosted = new MainForm(db, vault, new ScanOrchestrator(db, vault, hostedVt), new UsbMonitorAndRepair(), new ThreatDbUpdater(db), null, false);
            }
            else { ShowDashboard(); return; }
            // The details panel is brought to the front so it covers the summary layout without
            // removing it.
            details = new Panel { Dock = DockStyle.Fill };
            Controls.Add(details);
            details.BringToFront();
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            Form form = hosted;
            Size full = form.ClientSize;
            // Preview forms are laid out at a fixed 600 px width while keeping their own height.
            if (preview) full = new Size(600, full.Height);
            // Hosting a form inside another control requires clearing TopLevel and the border
            // first; MinimumSize is cleared so the host can shrink it.
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.MinimumSize = Size.Empty;
            scroll.Controls.Add(form);
            // Known tool forms fill the host with scrolling turned off. Any other form is resized
            // to at least its natural size, so the scroll panel shows scroll bars when the host is
            // smaller.
            if (form is PrinterQueueManager.CustomerForm || form is ShareMainForm || form is FileShareForm || form is MainForm) { scroll.AutoScroll = false; form.Dock = DockStyle.Fill; }
            else scroll.SizeChanged += delegate { form.Size = new Size(Math.Max(scroll.ClientSize.Width, full.Width), Math.Max(scroll.ClientSize.Height, full.Height)); };
            Button license = new Button { Name = "SuiteLicenseAction", Text = preview ? "ข้อมูลตัวอย่าง   ·   ปลดล็อก Print Queue Fix ด้วยคีย์" : "หน้าสรุป", Dock = DockStyle.Top, Height = 32 };
            // In preview the button opens the unlock flow. Otherwise it returns to the summary,
            // setting `summaryRequested` before the refresh.
            license.Click += delegate { if (preview) unlock(current); else { summaryRequested = true; CloseDetails(); RefreshState(); } };
            details.Controls.Add(scroll);
            // Known tool forms get the full header with a description matching the form type and
            // the preview state. Other forms get only the plain top button.
            if (form is PrinterQueueManager.CustomerForm || form is ShareMainForm || form is FileShareForm || form is MainForm)
                AddModuleHeader(license, form is MainForm ? (preview ? "ตัวอย่างการตรวจ USB และจัดการไฟล์กักกัน" : "ตรวจ USB และจัดการไฟล์กักกัน") : form is FileShareForm ? (preview ? "ตัวอย่างการแชร์โฟลเดอร์ในเครือข่าย" : "จัดการโฟลเดอร์ที่แชร์ในเครือข่าย") : form is ShareMainForm ? (preview ? "ตัวอย่างการแชร์เครื่องพิมพ์ในเครือข่าย" : "จัดการเครื่องพิมพ์ที่แชร์ในเครือข่าย") : (preview ? "ตัวอย่างการจัดการคิวพิมพ์" : "จัดการเครื่องพิมพ์และซ่อมคิวงาน"), preview);
            else details.Controls.Add(license);
            // Theme is applied before Show so the hosted form first appears already styled.
            ApplyHostedTheme();
            form.Show();
        }

        private void SetupExtras(FlowLayoutPanel bar)
        {
            bar.Controls.AddRange(new Control[] { full, extra, restore, delete, toolsMenu });
            // A failure while opening tears down any partly built view and shows the message in
            // the state line, instead of leaving a half-hosted form.
            full.Click += delegate { try { OpenFullView(); } catch (Exception error) { CloseDetails(); state.Text = error.Message; } };
            toolsMenu.Click += delegate { OpenTools(); };
            watcher.Tick += async delegate
            {
                // Ticks are skipped during a scan and after the list is disposed.
                if (scanning || list.IsDisposed) return;
                try
                {
                    if (current.ProductId == "usb-guard")
                    {
                        // Polling stops while the tool is locked or the quarantine list is shown.
                        if (!current.Unlocked || vaultView) return;
                        List<UsbDriveInfo> before; bool first;
                        // Reads the previous drive snapshot and marks the watcher as started under
                        // `usbGate`. `first` is true only on the first pass, which chooses a full
                        // scan; later passes use a fast scan.
                        lock (usbGate) { before = lastUsb; first = !watching; watching = true; }
                        // Drive enumeration runs off the UI thread. The snapshot is replaced
                        // afterwards under the same lock.
                        List<UsbDriveInfo> now = await Task.Factory.StartNew(() => UsbMonitorAndRepair.GetConnectedUsbDrives());
                        List<UsbDriveInfo> pending = PendingUsb(before, now);
                        lock (usbGate) lastUsb = now;
                        // Conditions are re-checked after the await because disposal, a stop
                        // request or a manual scan may have begun meanwhile.
                        if (stopScan || IsDisposed || pending.Count == 0 || scanning || list.IsDisposed) return;
                        // Only the last untrusted newly arrived drive is scanned per tick; any
                        // others must wait for later arrivals.
                        await ScanDrive(pending[pending.Count - 1], first ? ScanMode.UsbAutoFull : ScanMode.UsbFastGuard);
                        if (!IsDisposed && !list.IsDisposed) RefreshState();
                    }
                    else if (current.ProductId == "printer-doctor-share" && current.Unlocked && details == null && hosted == null)
                    {
                        List<ShareStatus> shareBefore; bool shareFirst;
                        lock (shareGate) { shareBefore = lastShares; shareFirst = !watchingShares; watchingShares = true; }
                        List<ShareStatus> shareNow = await Task.Factory.StartNew(() => ShareEngine.ListPrinters().ToList());
                        List<ShareStatus> shareChanged = PendingShares(shareBefore, shareNow);
                        lock (shareGate) lastShares = shareNow;
                        // Re-validates the module, licence state and absence of an open tool after
                        // the background inspection, since any of them may have changed during the
                        // await.
                        if (!IsDisposed && !list.IsDisposed && current.ProductId == "printer-doctor-share" && current.Unlocked && details == null && hosted == null)
                        {
                            // Changes are not shown on the first pass, which only records the
                            // baseline. Otherwise the most recent change is reported; with no
                            // change the addition or sharing action is updated, depending on the
                            // module's index.
                            if (!shareFirst && shareChanged.Count > 0) ShowShareChange(shareChanged[shareChanged.Count - 1], shareNow);
                            else if (Index == addPrinterIndex) UpdateAdditionAction(shareNow);
                            else if (Index == 2 && live) UpdateSharingAction();
                        }
                    }
                    else if (current.ProductId == "network-file-share" && current.Unlocked && details == null && hosted == null)
                    {
                        List<NetworkFileShare> fileBefore; bool fileFirst;
                        lock (fileGate) { fileBefore = lastFiles; fileFirst = !watchingFiles; watchingFiles = true; }
                        List<NetworkFileShare> fileNow = await Task.Factory.StartNew(() => FileShareEngine.ListShares());
                        List<NetworkFileShare> fileChanged = PendingFiles(fileBefore, fileNow);
                        lock (fileGate) lastFiles = fileNow;
                        // Same re-validation as the printer share branch, for folder shares.
                        if (!IsDisposed && !list.IsDisposed && current.ProductId == "network-file-share" && current.Unlocked && details == null && hosted == null)
                        {
                            // Reports the latest folder share change except on the baseline pass;
                            // otherwise refreshes the file sharing action for the module at index
                            // 3.
                            if (!fileFirst && fileChanged.Count > 0) ShowFileChange(fileChanged[fileChanged.Count - 1], fileNow);
                            else if (Index == 3 && live) UpdateFileSharingAction();
                        }
                    }
                }
                catch { }
            };
            watcher.Start();
            extra.Click += delegate
            {
                if (current.ProductId == "usb-guard") { vaultView = !vaultView; RefreshState(); }
                else
                {
                    // History upload needs the performance module's signed licence. Because
                    // `Authorized` also checks the current product id, this only passes while that
                    // module is active.
                    if (!Authorized("customer-monitor")) { state.Text = "ปลดล็อก PC Performance Monitor เพื่อส่งประวัติ"; return; }
                    ConfigureHistory();
                }
            };
            restore.Click += delegate { ManageVault(false); };
            delete.Click += delegate { ManageVault(true); };
        }

        private static List<UsbDriveInfo> PendingUsb(List<UsbDriveInfo> before, List<UsbDriveInfo> now)
        {
            // With no earlier snapshot, the current list is passed as its own baseline. Trusted
            // drives are removed from the arrivals.
            return UsbMonitorAndRepair.FindNewlyArrivedDrives(before ?? now, now).Where(delegate(UsbDriveInfo d) { return !d.IsTrusted; }).ToList();
        }

        internal void ConfigureHistory()
        {
            using (CareDialog dialog = CareDialog.Settings(masterTheme, true, history.Enabled, history.NetworkEnabled))
            {
                if (dialog.Present(this) != DialogResult.OK) return;
                // Network upload is set only when both options are checked, and before history is
                // enabled. Turning history off also clears all stored diagnostics.
                try { history.SetNetwork(dialog.FirstSetting.Checked && dialog.SecondSetting.Checked); history.Enable(dialog.FirstSetting.Checked); if (!dialog.FirstSetting.Checked) SuiteDiagnostics.ClearAll(); RefreshState(); }
                catch (Exception error) { CareDialog.Ask(this, "บันทึกการตั้งค่าไม่ได้", error.Message, "ปิด", null); }
            }
        }

        /// <summary>
        /// True only when the given product is the active one, its unlocked flag is set and a
        /// signed licence exists. The flag alone is not enough.
        /// </summary>
        private Boolean Authorized(String product) { return current != null && current.ProductId == product && current.Unlocked && SuiteLicenseChecker.HasSignedLicense(product); }

        private void ExtraState()
        {
            // Button visibility per module. For example, usb-guard in vault view shows restore and
            // delete, hides the scan action, and labels the toggle to return to drives. The
            // performance module hides both the tools menu and the full-view button.
            toolsMenu.Visible = current.ProductId != "customer-monitor";
            full.Visible = current.Unlocked && current.ProductId != "customer-monitor";
            Boolean usb = current.ProductId == "usb-guard";
            extra.Visible = usb || current.ProductId == "customer-monitor";
            extra.Text = usb ? (vaultView ? "แสดงไดรฟ์" : "ไฟล์กักกัน") : (history.Enabled ? "หยุดส่งประวัติให้ร้าน" : "ส่งประวัติให้ร้าน");
            restore.Visible = delete.Visible = usb && vaultView; restore.Enabled = delete.Enabled = current.Unlocked;
            action.Visible = !usb || !vaultView;
        }

        private void ManageVault(Boolean permanent)
        {
            if (scanning || !Authorized("usb-guard") || list.SelectedItems.Count == 0) return;
            // Rows in vault view carry the `String[]` built by `VaultRows`: name, verdict with
            // reason, and entry id.
            String[] row = (String[])list.SelectedItems[0].Tag;
            if (row.Length < 3) return;
            String destination = null;
            // Restoring asks for a destination folder first; cancelling that dialog ends the
            // operation before the confirmation.
            if (!permanent) using (FolderBrowserDialog dialog = new FolderBrowserDialog()) { if (dialog.ShowDialog(this) != DialogResult.OK) return; destination = dialog.SelectedPath; }
            if (!CareDialog.Ask(this, permanent ? "ลบไฟล์กักกันถาวรหรือไม่?" : "คืนไฟล์จากคลังกักกัน", row[0] + "\r\n" + (permanent ? "เมื่อลบแล้วจะกู้คืนจากคลังกักกันไม่ได้" : "ปลายทาง: " + destination), permanent ? "ลบถาวร" : "คืนไฟล์", "ยกเลิก")) return;
            try
            {
                QuarantineVault vault = new QuarantineVault();
                // The entry is re-read from the vault by id. `Single` throws when the entry is
                // missing or duplicated, and that error lands in the state line.
                QuarantineEntry entry = vault.List().Single(delegate(QuarantineEntry e) { return e.Id == row[2]; });
                // Rejects entries whose original name carries directory parts, whose vault file
                // name is not the id plus `.qvault`, or whose id is not a 32-digit GUID. For
                // example, `a\b.exe` fails the first test.
                if (Path.GetFileName(entry.OriginalName) != entry.OriginalName || entry.VaultFileName != entry.Id + ".qvault" || !Guid.TryParseExact(entry.Id, "N", out _)) throw new InvalidDataException("รายการกักกันไม่ถูกต้อง");
                if (permanent) { if (!vault.DeletePermanently(entry.Id)) throw new IOException("ลบไฟล์ไม่สำเร็จ"); }
                else { RestoreResult result = vault.Restore(entry.Id, destination, false); if (!result.Success) throw new IOException(result.Error); }
                RefreshState();
            }
            catch (Exception error) { state.Text = error.Message; }
        }

        private void CloseDetails()
        {
            if (details == null) return;
            // Disposing the panel also disposes the hosted form inside it, so the references are
            // cleared along with it.
            details.Dispose(); details = null; hosted = null;
            // The VirusTotal client created for the hosted USB tool is stopped here, because the
            // form does not own it.
            if (hostedVt != null) { hostedVt.Stop(); hostedVt = null; }
        }

        private void ShowDashboard()
        {
            // Preview is chosen from the signed-licence check rather than the unlocked flag alone.
            Boolean preview = !Authorized("customer-monitor");
            CloseDetails();
            details = new Panel { Dock = DockStyle.Fill };
            Controls.Add(details);
            details.BringToFront();
            MonitorWindow monitor = new MonitorWindow(preview) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill, MinimumSize = Size.Empty };
            hosted = monitor;
            // The button either opens the unlock flow or returns to the summary (see its Click
            // handler).
            Button option = new Button { Name = "SuiteLicenseAction", Text = preview ? "ข้อมูลตัวอย่าง   ·   ปลดล็อกด้วยคีย์" : "ตัวเลือกการส่งประวัติ", Dock = DockStyle.Top, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = BackColor, ForeColor = ForeColor };
            option.Click += delegate { if (preview) unlock(current); else { summaryRequested = true; CloseDetails(); RefreshState(); } };
            details.Controls.Add(monitor);
            AddModuleHeader(option, preview ? "ตัวอย่างการใช้ CPU หน่วยความจำ ดิสก์ และเครือข่าย" : "ติดตามการใช้ทรัพยากรของเครื่อง", preview);
            ApplyHostedTheme();
            monitor.Show();
        }

        private async Task ScanSelected()
        {
            if (current.ProductId == "printer-doctor-share")
            {
                // Sharing modules are launched off the UI thread. A false result means no licence
                // confirmation, so the buttons are re-enabled here for that path.
                Boolean opened = await Task.Factory.StartNew(() => PrinterSharingModule.StartFromSuite());
                if (opened) return;
                state.Text = "ไม่พบการยืนยันสิทธิ์ของ Share Printer Doctor";
                action.Enabled = refresh.Enabled = key.Enabled = true;
                return;
            }
            if (current.ProductId == "network-file-share")
            {
                Boolean opened2 = await Task.Factory.StartNew(() => FileShareModule.StartFromSuite());
                if (opened2) return;
                state.Text = "ไม่พบการยืนยันสิทธิ์ของ Network File Share";
                action.Enabled = refresh.Enabled = key.Enabled = true;
                return;
            }
            if (current.ProductId != "usb-guard") return;
            // Untrusted drives are preferred; when every drive is trusted, the first one is
            // scanned anyway.
            List<UsbDriveInfo> usbDrives = UsbMonitorAndRepair.GetConnectedUsbDrives();
            if (usbDrives.Count == 0) { state.Text = "ยังไม่พบไดรฟ์ USB"; action.Enabled = refresh.Enabled = key.Enabled = true; return; }
            UsbDriveInfo drive = usbDrives[0];
            foreach (UsbDriveInfo candidate in usbDrives) if (!candidate.IsTrusted) { drive = candidate; break; }
            await ScanDrive(drive, ScanMode.UsbFastGuard);
        }

        private static ScanSummary ScanReal(UsbDriveInfo drive, ScanMode mode, Func<bool> cancelled)
        {
            // A session-wide named mutex lets only one scan use the quarantine vault at a time,
            // across processes.
            using (Mutex busy = new Mutex(false, "Local\\ZaldeMexUsbVault"))
            {
                Boolean owned = false;
                try
                {
                    // Non-blocking attempt; an abandoned mutex still counts as acquired.
                    try { owned = busy.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("คลังกักกันกำลังใช้งาน");
                    VirusTotalClient client = new VirusTotalClient();
                    try
                    {
                        // Each scan builds its own database, vault and client, independent of any
                        // hosted USB tool, and saves its log before returning.
                        ScanOrchestrator orchestrator = new ScanOrchestrator(new ThreatDatabase(), new QuarantineVault(), client);
                        ScanSummary summary = orchestrator.RunScan(new[] { drive.DriveRoot }, mode, drive.SerialNumber, null, null, null, cancelled);
                        orchestrator.SaveLog(summary);
                        return summary;
                    }
                    finally { client.Stop(); }
                }
                finally { if (owned) busy.ReleaseMutex(); }
            }
        }

        private async Task UsbTool(String command)
        {
            // Shares the `scanning` flag with scans so port repair or drive removal cannot overlap
            // a scan.
            if (scanning || current.ProductId != "usb-guard") return;
            scanning = true; extra.Enabled = restore.Enabled = delete.Enabled = key.Enabled = false; list.Items.Clear(); state.Text = command == "dangerous-usb" ? "กำลังลบ USB อันตราย…" : "กำลังซ่อม USB Port…";
            try
            {
                if (!SuiteLicenseChecker.HasSignedLicense("usb-guard")) throw new InvalidOperationException("ไม่พบสิทธิ์ใช้งานที่ลงนาม");
                // Drive removal asks for confirmation first. A No answer throws
                // OperationCanceledException, which the catch below reports as cancelled;
                // otherwise every drive flagged dangerous is removed.
                await Task.Factory.StartNew(delegate { if (command == "dangerous-usb") { if (MessageBox.Show("ยืนยันลบไดรฟ์ USB เสี่ยงสูงที่ lab ตั้งใจทดสอบ?", AppCpuHistory.Own, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) throw new OperationCanceledException(); foreach (UsbDriveInfo d in UsbMonitorAndRepair.GetConnectedUsbDrives()) if (UsbMonitorAndRepair.IsDangerousUsb(d)) UsbMonitorAndRepair.RemoveLogicalDrive(d); } else UsbMonitorAndRepair.RepairUsbPorts(); });
                list.Items.Add(Row("สถานะ", command == "dangerous-usb" ? "ลบไดรฟ์เสี่ยงสูงตามที่ยืนยันแล้ว" : "ซ่อม USB Port เรียบร้อย"));
            }
            catch (Exception error) { list.Items.Add(Row("ข้อผิดพลาด", error is OperationCanceledException ? "ยกเลิกแล้ว" : error.Message)); }
            finally { scanning = false; extra.Enabled = delete.Enabled = true; restore.Enabled = current.Unlocked; key.Enabled = !current.Unlocked; RefreshState(); }
        }

        private static List<String[]> VaultRows()
        {
            // The third element is the entry id that `ManageVault` uses to find the entry again.
            return new QuarantineVault().List().Select(delegate(QuarantineEntry e) { return new[] { e.OriginalName, e.Verdict + " · " + e.ReasonSummary, e.Id }; }).ToList();
        }

        protected override void Dispose(Boolean disposing)
        { if (disposing) { stopScan = true; CloseDetails(); watcher.Dispose(); sampler.Dispose(); history.Dispose(); } base.Dispose(disposing); }

        private void UpdatePreviewTabs(int product)
        {
            // Tabs are rebuilt only when the product changes; a change also resets the page to 0.
            if (previewProduct != product)
            {
                while (previewNav.Controls.Count > 0) previewNav.Controls[0].Dispose();
                previewPage = 0;
                previewProduct = product;
                if (product > 0)
                {
                    for (int index = 0; index < previewNames[product].Length; index++)
                    {
                        // A per-iteration copy, so each tab's click handler selects its own page.
                        int page = index;
                        Button tab = new Button { Text = previewNames[product][page], AutoSize = true, FlatStyle = FlatStyle.Flat, UseMnemonic = false };
                        tab.FlatAppearance.BorderSize = 0;
                        tab.Click += delegate { previewPage = page; RefreshState(); };
                        previewNav.Controls.Add(tab);
                    }
                }
            }
            // Products 0 and below get no tab strip, and their row collapses to zero height.
            previewNavRow.Height = product > 0 ? 42 : 0;
            for (int index = 0; index < previewNav.Controls.Count; index++)
            {
                Control tab = previewNav.Controls[index];
                tab.BackColor = index == previewPage ? masterTheme.Blue : masterTheme.CardSoft;
                // The selected tab uses the blue accent, with black text on a dark theme and white
                // on a light one.
                tab.ForeColor = index == previewPage ? (masterTheme.IsDark ? Color.Black : Color.White) : masterTheme.Ink;
            }
        }

        private static String[] SectionPreview(int product, int page)
        {
            // Page 0 always shows the product's main sample. Entries are "label|detail" pairs.
            if (page == 0) return samples[product];
            // Products 1 and 3 show the same second sample on every page other than 0.
            if (product == 1) return new[] { "บริการ Print Spooler|ทำงาน", "หน้าทดสอบ|พร้อมพิมพ์" };
            if (product == 3) return new[] { "เอกสารร้าน|อ่านอย่างเดียว", "Firewall LAN|เครือข่ายส่วนตัว" };
            switch (page)
            {
                case 1: return new[] { "การสแกนด่วน|128 ไฟล์", "ผลตัวอย่าง|เสร็จแล้ว" };
                // Page 2 reuses sample set 4, and any page from 5 upwards falls to the settings
                // sample.
                case 2: return samples[4];
                case 3: return new[] { "example.tmp|ถูกกักกัน" };
                case 4: return new[] { "14:32|สแกนไดรฟ์ USB เสร็จแล้ว" };
                default: return new[] { "สแกน USB อัตโนมัติ|เปิด", "ภาษาที่แสดง|ไทย" };
            }
        }
    }
}
