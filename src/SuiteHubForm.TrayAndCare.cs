/*
 * Runs a Windows Forms hub as a single tray-resident instance, or runs one command-line operation
 * and exits with its result code. Its care page is built on first use and hosts read-only checks,
 * which run on a worker thread and fill a shared results list. From that list the page recycles
 * files, saves a report and hands Windows repair to an external runner. The fields careBusy,
 * stopCare, technician and currentCheck are shared by every action and keep them from overlapping.
 * BuildCare must run before anything touches the care controls, so every entry point builds the
 * page lazily or checks care for null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinTimer = System.Windows.Forms.Timer;

internal sealed partial class SuiteHubForm : Form
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Background start needs exactly one argument. Any other non-empty argument list goes to
        // RunOperation and returns its exit code without taking the mutex or showing UI.
        bool background = args.Length == 1 && args[0] == "--background";
        if (args.Length > 0 && !background) { Environment.ExitCode = RunOperation(args); return; }
        // The named mutex is per session, and WaitOne(0) never blocks. A second instance returns
        // at once, and the first keeps the mutex until Main finishes.
        using var mutex = new Mutex(false, @"Local\DorrolinSuiteHub");
        try { if (!mutex.WaitOne(0)) return; }
        catch (AbandonedMutexException) { /* orphaned by a crash — proceed */ }
        // This only records the exception for support and does not stop the process from
        // terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            CareLog.Record("fatal", e.ExceptionObject as Exception);
        // TLS 1.2 is set before the usage task or any update call can open a connection.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (var f = new SuiteHubForm())
        {
            // The tray must be set up before Application.Run, so the Shown handler that minimises
            // a background start is attached in time.
            f.SetupTray(background);
            // The task reads only this local, not the form, so the form is never touched from the
            // worker thread.
            var usage = f.usage;
            // The signed-license check may be slow, so it runs off the UI thread, and usage
            // tracking starts only when it passes.
            Task.Run(() => { if (SuiteLicenseChecker.HasSignedLicense("startup-app-manager")) usage.Start(); });
            Application.Run(f);
        }
        // This runs after the message loop has ended and the form has been disposed.
        SuiteUpdate.OnExit();
    }

    private void SetupTray(bool background)
    {
        // The flag keeps the background choice for the rest of the form.
        startHidden = background;
        var menu = new ContextMenuStrip();
        var tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = "PC Care Tools", ContextMenuStrip = menu, Visible = true };
        Action<string> prepared = _ => tray.ShowBalloonTip(6000, "PC Care Tools",
            "พบและดาวน์โหลดเวอร์ชันใหม่ล่วงหน้าแล้ว • เลือก “ตรวจสอบอัปเดต” เพื่อติดตั้ง เมื่อพร้อม", ToolTipIcon.Info);
        // The update event is static, so the handler is removed on dispose; otherwise the event
        // would keep the disposed tray reachable.
        SuiteUpdate.Prepared += prepared;
        Disposed += (_, _) => SuiteUpdate.Prepared -= prepared;
        // Show, then the Normal state, then Activate, bring a window hidden by minimising back to
        // the front.
        Action restore = () => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        menu.Items.Add("ตรวจสุขภาพเครื่อง", null, (_, _) => { restore(); OpenCare(); });
        // A WinForms timer ticks on the UI thread, so the tick can use the tray icon directly.
        var reminders = new WinTimer { Interval = 60000 };
        reminders.Tick += (_, _) =>
        {
            var notice = CareChecks.WarrantyNotice();
            // A balloon appears only when the whole notice parses as an integer of 1 or less. "0"
            // or "-2" shows it on every tick, each minute, while "5" or any worded notice shows
            // nothing.
            if (int.TryParse(notice, out var days) && days <= 1) tray.ShowBalloonTip(8000,
                "PC Care Tools", notice + " • เปิดหน้าเจ้าของเพื่อขอตรวจรับประกัน / บริการแบบชำระ", ToolTipIcon.Info);
        };
        reminders.Start();
        Disposed += (_, _) => reminders.Dispose();
        menu.Items.Add("เปิด PC Care Tools", null, (_, _) => restore());
        menu.Items.Add("ตรวจสอบอัปเดต", null, (_, _) => SuiteUpdate.Settings(this));
        var startup = new ToolStripMenuItem("เปิด PC Care Tools เมื่อเข้าสู่ Windows");
        menu.Items.Add(startup);
        // The check mark is read again each time the menu opens, so it follows changes made
        // outside the app.
        menu.Opening += (_, _) => startup.Checked = SuiteUpdate.ConfirmedStarting();
        // The toggle is based on a fresh read. On failure the mark is left alone and is corrected
        // on the next Opening.
        startup.Click += (_, _) => { try { SuiteUpdate.SetConfirmedStarting(!SuiteUpdate.ConfirmedStarting()); } catch (Exception x) { CareLog.Record("startup", x); MessageBox.Show(this, "ยังเปลี่ยนการเริ่มเมื่อ Windows ทำงานไม่สำเร็จ คุณภาพการทำงานปกติของโปรแกรม", "PC Care Tools"); } };
        menu.Items.Add("ออกจากโปรแกรม", null, (_, _) => Close());
        tray.DoubleClick += (_, _) => restore();
        // Minimising hides the window, and the tray stays as the only way back.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) Hide(); };
        // WindowState may only be changed after the form is created, and a hidden
        // window without NotifyIcon would leave no user-visible entry point.
        if (background) Shown += (_, _) => WindowState = FormWindowState.Minimized;
        // The icon and menu handle must be freed together with the form.
        Disposed += (_, _) => { tray.Visible = false; tray.Dispose(); menu.Dispose(); };
    }
    private void OpenCare()
    {
        ShowCarePage("PC Doctor");
    }

    /// <summary>
    /// This switches the main area to the care page. It starts the named check only when none is
    /// running; otherwise the running check's results stay on screen.
    /// </summary>
    private void ShowCarePage(string page)
    {
        HidePages();
        ((RailButton)healthNav).Active = true;
        // Every later line uses the care controls, so the page must exist first.
        if (care == null) BuildCare();
        SetCareViewport(true);
        foreach (var item in navItems) item.SetSelected(false);
        managerNav.SetSelected(false);
        if (manager is not null) manager.Visible = false;
        workspace.Visible = false;
        care.Visible = true;
        care.BringToFront();
        PaintCare();
        if (!careBusy) Check(page);
    }

    /// <summary>
    /// Leaving the page turns off technician mode and report export. Rows are cleared only when no
    /// check is running, because a running Check adds its rows when it finishes.
    /// </summary>
    private void HideCare()
    {
        HidePages();
        if (care is not null)
        {
            SetServices(false);
            SetCareViewport(false);
            care.Visible = false;
            tech.Text = "โหมดช่าง"; technician = false; export.Enabled = false;
            trend.Visible = false;
            if (!careBusy) results.Items.Clear();
            PaintCare();
        }
    }

    /// <summary>
    /// The care view in normal mode needs 426 px of height. Technician mode, or leaving the page,
    /// needs 566. Returning early when nothing changed avoids a needless re-layout.
    /// </summary>
    private void SetCareViewport(bool active)
    {
        var minimum = new Size(870, active && !technician ? 426 : 566);
        if (AutoScrollMinSize == minimum) return;
        mainHost.Parent.MinimumSize = minimum;
        AutoScrollMinSize = minimum;
    }

    /// <summary>
    /// This applies the current theme to the care page. It does nothing until BuildCare has run.
    /// </summary>
    private void PaintCare()
    {
        if (care is null) return;
        FitCareActions();
        care.BackColor = theme.Canvas; care.ForeColor = results.ForeColor = theme.Ink;
        results.BackColor = theme.Card; resultHeader.BackColor = theme.CardSoft;
        resultHeader.Invalidate();
        results.SetPalette(theme);
        foreach (ListViewItem item in results.Items)
        {
            // Rows alternate by index, so after a removal the colors follow the new positions.
            item.BackColor = item.Index % 2 == 0 ? theme.Card : theme.CardSoft;
            if (item.SubItems.Count >= 2)
            {
                var status = item.SubItems[1];
                var state = status.Tag as string;
                // Only status cells tagged "Running" or "Stopped" get their own color. Turning off
                // UseItemStyleForSubItems is required, or per-cell colors are ignored.
                if (state is "Running" or "Stopped")
                {
                    item.UseItemStyleForSubItems = false;
                    foreach (ListViewItem.ListViewSubItem child in item.SubItems)
                    {
                        child.BackColor = item.BackColor; child.ForeColor = theme.Ink;
                    }
                    status.Font = CareStrong;
                    status.ForeColor = state == "Running" ? theme.Green : theme.Amber;
                }
            }
        }
        careStatus.ForeColor = theme.Muted;
        results.Invalidate();
        trend.Invalidate();
        foreach (var bar in new[] { careTools, careActions, serviceBar })
        {
            SuiteButtons.Attach(bar, theme);
            foreach (Button b in bar.Controls)
            {
                // A button is shown as selected when its caption matches the current check, when
                // it is the technician button in technician mode, or when it is the service toggle
                // while the service bar is open.
                bool selected = b.Text == currentCheck
                    || (b == tech && technician) || (b == serviceToggle && serviceBar.Visible);
                SuiteButtons.Selected(b, selected);
                b.BackColor = selected ? theme.Blue : theme.CardSoft;
                b.ForeColor = selected ? (theme.IsDark ? theme.Canvas : Color.White) : theme.Ink;
            }
        }
    }

    /// <summary>
    /// The minimum width is the caption width plus 20 px. Exceptions from the action are routed to
    /// CareError and never reach the message loop.
    /// </summary>
    private Button CareButton(FlowLayoutPanel bar, string text, Action action)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat,
            AutoSize = true, MinimumSize = new Size(SuiteButtons.CaptionWidth(text) + 20, 40),
            Padding = new Padding(7, 2, 7, 2), Margin = new Padding(0, 2, 6, 3)
        };
        b.FlatAppearance.BorderSize = 0;
        b.Click += (_, _) => { try { action(); } catch (Exception ex) { CareError(ex); } };
        bar.Controls.Add(b);
        return b;
    }

    // Surface the failure to the operator instead of letting the exception kill the
    // message loop. CareLog keeps the detail for support.
    private void CareError(Exception error)
    {
        CareLog.Record("care", error);
        if (!IsDisposed) careStatus.Text = "ทำรายการไม่สำเร็จ • " + error.GetBaseException().Message;
    }

    /// <summary>
    /// Builds the care page once. BuildCare must precede any use of care, results, the bars or the
    /// action buttons.
    /// </summary>
    private void BuildCare()
    {
        care = new Panel { Dock = DockStyle.Fill, Visible = false };
        careTitle = new Label { Dock = DockStyle.Top, Height = 54, Font = new Font(Font.FontFamily, 17f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        careStatus = new Label { Dock = DockStyle.Bottom, Height = 56, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Leelawadee UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel) };
        careTools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 49, TabIndex = 0 };
        serviceBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 57, Visible = false, TabIndex = 1, Padding = new Padding(0, 2, 0, 6) };
        // Preventive/recovery actions stay pinned below the results so the
        // operator never hunts for them beneath a long scan table.
        careActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, TabIndex = 3 };
        resultHeader = new Panel { Dock = DockStyle.Top, Height = 40 };
        // The header row of the list itself is hidden, and resultHeader paints the column titles
        // instead.
        results = new CareResults
        {
            View = View.Details, HeaderStyle = ColumnHeaderStyle.None,
            TabIndex = 2, Font = CareText,
            FullRowSelect = true, HideSelection = false,
            BorderStyle = BorderStyle.None, ShowItemToolTips = true,
            AccessibleName = "ผลตรวจเครื่อง"
        };
        // Disposing the ListView does not free an ImageList assigned through SmallImageList.
        var spacing = new ImageList { ImageSize = new Size(1, 42) };
        // The 42 px image height sets the height of each detail row. The 1 px width keeps the
        // image from taking any room.
        results.SmallImageList = spacing;
        results.Disposed += (_, _) => spacing.Dispose();
        results.Columns.Add("รายการ"); results.Columns.Add("ผลตรวจ"); results.Columns.Add("คำแนะนำ / รายละเอียด");
        // Titles are drawn left to right from the live column widths, inset 5 px on each side with
        // a width of at least 1 px, so they track FitCareColumns.
        resultHeader.Paint += (_, e) =>
        {
            int left = 0;
            foreach (ColumnHeader column in results.Columns)
            {
                var bounds = new Rectangle(left + 5, 0, Math.Max(1, column.Width - 10), resultHeader.Height);
                TextRenderer.DrawText(e.Graphics, column.Text, CareStrong, bounds, theme.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                left += column.Width;
            }
        };
        // A size change of the host refits the columns and syncs the rail together.
        results.Host.ClientSizeChanged += (_, _) => { FitCareColumns(); results.SyncRail(); };
        results.HandleCreated += (_, _) => FitCareColumns();
        // Adding rows during a check can raise ItemChecked, so the summary is skipped until
        // careBusy clears.
        results.ItemChecked += (_, _) => { if (!careBusy && results.CheckBoxes) SelectionSummary(); };
        results.DoubleClick += (_, _) =>
        {
            // The detail dialog opens only in list mode, not checkbox mode, and only for a single
            // selected row.
            if (!results.CheckBoxes && results.SelectedItems.Count == 1)
                CareDialog.Ask(this, currentCheck, results.SelectedItems[0].ToolTipText, "ปิด");
        };
        foreach (var name in new[] { "PC Doctor", "Network Doctor", "Smart Cleaner", "Windows Repair" })
            CareButton(careTools, name, () => Check(name));
        tech = CareButton(careTools, "โหมดช่าง", OpenTechnician);
        serviceToggle = CareButton(careTools, "บริการหลังการขาย  ▾",
            () => SetServices(!serviceBar.Visible));
        serviceToggle.AccessibleName = "บริการหลังการขาย";
        // Four service actions are added in this order. FitCareActions needs exactly four and
        // matches its short captions to them by index.
        ServiceAction("ประกันและแจ้งเตือน", PrinterQueueManager.Ui3Icon.Bell, WarrantySettings);
        ServiceAction("การส่งข้อมูลให้ร้าน", PrinterQueueManager.Ui3Icon.Chip, () => workspace.ConfigureHistory());
        ServiceAction("เปิด Windows Update", PrinterQueueManager.Ui3Icon.Refresh,
            () => Process.Start("ms-settings:windowsupdate"));
        ServiceAction("อัปเดต / ย้อนรุ่น PC Care Tools", PrinterQueueManager.Ui3Icon.Swap, () => SuiteUpdate.Settings(this));
        care.ClientSizeChanged += (_, _) => FitCareActions();
        clean = CareButton(careActions, "ย้ายไปถังรีไซเคิล", RecycleSelected);
        verifyWindows = CareButton(careActions, "ตรวจ SFC", () => RepairWindows(false));
        repairWindows = CareButton(careActions, "ซ่อม DISM + SFC", () => RepairWindows(true));
        export = CareButton(careActions, "บันทึกรายงาน", SaveReport);
        CareButton(careActions, "หาไฟล์ใหญ่ / ซ้ำ", () =>
        {
            if (careBusy) return;
            using var picker = new FolderBrowserDialog { Description = "ตรวจไฟล์ ≥ 1 MB • แสดงไฟล์ใหญ่ ≥ 100 MB และไฟล์ซ้ำ • อ่านอย่างเดียว", ShowNewFolderButton = false };
            if (picker.ShowDialog(this) == DialogResult.OK) Check("ไฟล์ใหญ่ / ซ้ำ", picker.SelectedPath);
        });
        CareButton(careActions, "ติดต่อช่างผ่าน LINE", ShowShopContact);
        // There is nothing to cancel before the first scan, so the call is null-conditional.
        cancelScan = CareButton(careActions, "หยุดค้นหา", () => stopCare?.Cancel());
        trend = new TechnicianTrend(this);
        // Docking follows reverse collection order. The title, listed last, docks outermost at the
        // top, and the fill host, listed first, takes whatever space remains.
        care.Controls.AddRange(new Control[] { results.Host, resultHeader, trend, careProgress, careStatus, careActions, serviceBar, careTools, careTitle });
        mainHost.Controls.Add(care);
        // An operation still running when its page goes away must not keep
        // working on a form that has been disposed behind it.
        care.Disposed += (_, _) => stopCare?.Cancel();
    }

    /// <summary>
    /// Entering technician mode needs both a membership result of true (false or null fails) and a
    /// signed license. Failing either shows the gate: OK opens the shop contact when paid, or
    /// preferences when not. Leaving the mode skips the gate, toggles the flag and reopens PC
    /// Doctor.
    /// </summary>
    private void OpenTechnician()
    {
        if (careBusy) { Toast("กำลังตรวจเครื่อง กรุณารอสักครู่"); return; }
        if (!technician)
        {
            var membership = CareChecks.TechnicianMembership();
            bool paid = SuiteLicenseChecker.HasSignedLicense("pc-care-tools");
            if (membership != true || !paid)
            {
                using var gate = CareDialog.Technician(theme, paid, membership);
                if (gate.Present(this) == DialogResult.OK)
                {
                    if (paid) ShowShopContact(); else ShowPreferences(true);
                }
                return;
            }
        }
        if (care == null) BuildCare();
        technician = !technician;
        tech.Text = technician ? "ออกจากโหมดช่าง" : "โหมดช่าง";
        ShowCarePage("PC Doctor");
    }

    /// <summary>
    /// Every checked row's Tag must be a CareFiles.Entry. The total size in bytes is divided by
    /// 1048576 and shown with two decimals, so three files totalling 5,242,880 bytes show as 5.00
    /// MB.
    /// </summary>
    private void SelectionSummary()
    {
        var checkedItems = results.CheckedItems.Cast<ListViewItem>().ToArray();
        clean.Enabled = checkedItems.Length > 0;
        careStatus.Text = $"เลือก {checkedItems.Length} ไฟล์ • {checkedItems.Sum(x => ((CareFiles.Entry)x.Tag).Size) / 1048576.0:N2} MB เฉพาะ .tmp เกิน 7 วันใน LocalAppData\\Temp\nพื้นที่จะคืนเมื่อเทถังรีไซเคิล";
    }

    /// <summary>
    /// async void, so failures are caught inside and shown as an error row. The careBusy guard
    /// means only one check runs at a time.
    /// </summary>
    private async void Check(string name, string? folder = null)
    {
        if (careBusy || care is null) return;
        // currentCheck is stored in the button caption form so that PaintCare can highlight the
        // right button.
        careBusy = true; currentCheck = name == "NetworkDoctor" ? "Network Doctor" : name; PaintCare();
        results.Items.Clear();
        inspected = DateTime.Now;
        clean.Enabled = export.Enabled = false; cancelScan.Enabled = true;
        // The bar sits at its maximum while work runs and returns to its minimum in finally.
        careProgress.Value = careProgress.Maximum;
        careStatus.Text = "กำลังตรวจสอบ • ค้นหาแบบอ่านอย่างเดียว";
        var source = stopCare = new CancellationTokenSource();
        // Only the large/duplicate file scan reports progress. Progress<T> created here posts its
        // text back to the UI thread.
        IProgress<string>? status = name.StartsWith("ไฟล์ใหญ่") ? new Progress<string>(s =>
            { if (!IsDisposed) careStatus.Text = s; }) : null;
        try
        {
            // Any name not listed, including the file scan, falls to the file scan with the chosen
            // folder and the cancellation token.
            var entries = await Task.Run(() => name switch
            {
                "PC Doctor" => CareChecks.PcDoctor(),
                "Network Doctor" => CareChecks.NetworkDoctor(),
                "Windows Repair" => CareChecks.WindowsRepair(),
                _ => CareFiles.Inspect(CareFiles.Scan(source.Token, folder, status), source.Token)
            });
            if (IsDisposed || care!.IsDisposed || !ReferenceEquals(source, stopCare)) return;
            // With one repaint for the whole batch, even a large result list appears at once.
            results.CheckBoxes = name is not ("PC Doctor" or "Network Doctor" or "Windows Repair");
            results.BeginUpdate();   // one repaint for the batch, not one per row
            try { foreach (var e in entries) results.Items.Add(e); }
            finally { results.EndUpdate(); }
            results.SyncRail(); FitCareColumns();
            export.Enabled = entries.Count > 0;
            if (name == "ไฟล์ใหญ่ / ซ้ำ") { careStatus.Text = $"พบ {results.Items.Count} รายการ • เลือกได้เฉพาะ .tmp เกิน 7 วัน"; careProgress.Value = careProgress.Maximum; }
            else
            {
                // The status line shows the remedy of the first Attention, Risk or Action entry.
                // When no entry is flagged it falls back to the all-clear text.
                var any = entries.Where(x => x.Status is "Attention" or "Risk" or "Action").Select(x => x.Remedy).FirstOrDefault();
                careStatus.Text = any ?? "ไม่พบรายการเสี่ยงสำคัญ • พร้อมบันทึกรายงาน";
                if (name == "PC Doctor") trend.Load(entries);
            }
            foreach (ListViewItem item in results.Items)
                if (item.Tag is CareFiles.Entry { Status: "Attention" or "Risk" or "Action", Remedy: { } remedy })
                    item.ToolTipText = remedy;
        }
        catch (Exception ex)
        {
            // The error row carries CareChecks.Blocked as its Tag. Adding it may throw if the form
            // is closing, so that throw is swallowed.
            CareLog.Record(name, ex);
            try { results.Items.Add(new ListViewItem(new[] { CareChecks.Row(name + " ไม่สำเร็จ", "ต้องตรวจซ้ำ", "ตรวจสอบ PermissionDenied52 หรือวงโฟลเดอร์") }) { Tag = CareChecks.Blocked }); } catch { /* closing while the scan failed */ }
            if (!IsDisposed) careStatus.Text = "ตรวจเครื่องไม่สำเร็จ • ลองกดตรวจซ้ำ หรือส่ง PermissionDenied52 ให้ช่าง";
        }
        finally
        {
            // This resets busy state on every path, so another check or action can start.
            if (results.CheckBoxes) SelectionSummary();
            if (!IsDisposed) careProgress.Value = careProgress.Minimum;
            cancelScan.Enabled = false; careBusy = false;
            if (!IsDisposed && care is not null) PaintCare();
        }
    }

    /// <summary>
    /// Needs checkbox mode, at least one checked row and confirmation. Each file is tried
    /// separately; a failure is logged and counted as skipped, and a row is removed only when
    /// Recycle returns true. Five checked files with three recycled report three moved and two
    /// skipped.
    /// </summary>
    private void RecycleSelected()
    {
        if (careBusy || !results.CheckBoxes) return;
        var checkedItems = results.CheckedItems.Cast<ListViewItem>().ToArray();
        if (checkedItems.Length == 0 || !ConfirmAction("Smart Cleaner",
            careStatus.Text + "\nย้ายรายการที่เลือกไปถังรีไซเคิลหรือไม่?", "ย้ายไปถังรีไซเคิล")) return;
        int done = 0;
        // Setting careBusy makes the ItemChecked handler do nothing during removals. One summary
        // follows in finally.
        careBusy = true;
        try
        {
            foreach (var item in checkedItems)
            {
                try { if (CareFiles.Recycle((CareFiles.Entry)item.Tag)) { item.Remove(); done++; } }
                catch (Exception ex) { CareLog.Record("recycle", ex); }
            }
        }
        finally { careBusy = false; SelectionSummary(); }
        careStatus.Text = $"ย้ายแล้ว {done} ไฟล์ • ข้าม {checkedItems.Length - done} ไฟล์";
    }

    private void SaveReport()
    {
        // In technician mode the report also needs CareChecks.Technician() to pass.
        if (careBusy || !export.Enabled || technician && !CareChecks.Technician()) return;
        var text = new StringBuilder($"PC Care Tools 1.4.9 • {currentCheck} • {inspected}\r\n");
        foreach (ListViewItem item in results.Items)
            text.AppendLine(string.Join(" | ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Tag as string ?? x.Text)));
        if (technician && CareChecks.Technician())
            text.AppendLine("\r\nตรวจส่งมอบ: [ ] เปิดเครื่อง  [ ] เครือข่าย  [ ] อุปกรณ์  [ ] สำรองข้อมูล  [ ] แจ้งลูกค้า\r\nช่าง: __________  วันที่: __________");
        using var dialog = new SaveFileDialog { Filter = "ข้อความ UTF-8|*.txt", FileName = "PC-Care-" + inspected.ToString("yyyyMMdd-HHmm") + ".txt", Title = "บันทึกข้อมูลตามตารางในเครื่อง • รายงานเครือข่ายมี IP และ DNS" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // A write failure propagates to the CareButton wrapper and shows up in the status
            // line.
            File.WriteAllText(dialog.FileName, text.ToString(), Encoding.UTF8);
            Toast("บันทึกรายงานแล้ว");
        }
    }

    /// <summary>
    /// The guard stops re-entry, because setting column widths can resize the client area and raise
    /// ClientSizeChanged again. At a width of 600 the columns get max(138, min(168, 150)) = 150,
    /// then 180, then 270. At 1000 they get 230, 300 and 470.
    /// </summary>
    private void FitCareColumns()
    {
        if (fittingCare || !results.IsHandleCreated || results.ClientSize.Width < 3) return;
        fittingCare = true;
        try
        {
            // A vertical scrollbar appearing lowers the width, which at the
            // wide column ratio can itself summon a horizontal one.
            for (int pass = 0; pass < 3; pass++)
            {
                int width = results.ClientSize.Width;
                int status = Math.Max(width * 23 / 100, Math.Min(168, width / 4));
                int result = width * 30 / 100;
                results.Columns[0].Width = status;
                results.Columns[1].Width = result;
                results.Columns[2].Width = width - status - result;
                // The loop stops once the client width is stable, and three passes at most settle
                // the scrollbar effects.
                if (width == results.ClientSize.Width) break;
            }
            resultHeader.Invalidate();
        }
        finally { fittingCare = false; }
    }

    /// <summary>
    /// Clicking closes the bar before running the action. AccessibleName keeps the full caption,
    /// which FitCareActions restores in wide layouts.
    /// </summary>
    private void ServiceAction(string text, PrinterQueueManager.Ui3Icon icon, Action action)
    {
        var button = CareButton(serviceBar, text, () => { SetServices(false); action(); });
        button.AccessibleName = text;
        SuiteButtons.Glyph(button, icon);
    }

    /// <summary>
    /// Runs only after all four service buttons exist, and never re-enters. Below 780 px the
    /// compact captions are used. Rows are estimated from caption width plus padding: at a width of
    /// 700, spans of 300, 300 and 300 wrap the third onto row 2, so the bar becomes 98 px plus its
    /// padding.
    /// </summary>
    private void FitCareActions()
    {
        if (sizingCareActions || serviceToggle is null || serviceBar.Controls.Count != 4) return;
        sizingCareActions = true;
        // Layout is suspended so all size changes are applied in one pass when ResumeLayout runs.
        careTools.SuspendLayout(); serviceBar.SuspendLayout();
        try
        {
            bool compact = care.ClientSize.Width < 780;
            serviceToggle.Text = (compact ? "บริการ" : "บริการหลังการขาย") + (serviceBar.Visible ? "  ▴" : "  ▾");
            var serviceText = new[]
            {
                "ประกันและแจ้งเตือน", "ส่งข้อมูลให้ร้าน", "Windows Update", "อัปเดต / ย้อนรุ่น"
            };
            foreach (Button b in serviceBar.Controls)
                b.Text = compact ? serviceText[serviceBar.Controls.IndexOf(b)] : b.AccessibleName;
            foreach (FlowLayoutPanel bar in new[] { careTools, serviceBar })
            {
                int pitch = bar == serviceBar ? SuiteRow - 2 : compact ? 15 : 20; // padding each side
                int row = 1, used = 0;
                foreach (Button b in bar.Controls)
                {
                    // AutoSize would pad out to the workspace width under the
                    // wrapping layout; a fixed height keeps a live service
                    // panel at its one-row footprint.
                    b.AutoSize = false; b.MinimumSize = Size.Empty;
                    b.Size = new Size(SuiteButtons.CaptionWidth(b.Text) + pitch, SuiteRow);
                    int span = b.Width + b.Margin.Horizontal;
                    if (used > 0 && used + span > care.ClientSize.Width) { row++; used = 0; }
                    used += span;
                }
                bar.Height = row * 49 + bar.Padding.Vertical;
            }
        }
        finally { serviceBar.ResumeLayout(true); careTools.ResumeLayout(true); sizingCareActions = false; }
    }

    private void SetServices(bool open)
    {
        // FitCareActions refreshes the toggle's arrow and the bar heights to match the new
        // visibility.
        serviceBar.Visible = open;
        FitCareActions();
        SuiteButtons.Selected(serviceToggle, open);
        serviceToggle.AccessibleDescription = open ? "กดเพื่อปิดแถบบริการ" : "กดเพื่อเปิดแถบบริการ";
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes an open service bar and gives focus back to the toggle. The key is
        // consumed, so the form does not see it.
        if (keyData == Keys.Escape && serviceBar is not null && serviceBar.Visible)
        {
            SetServices(false); serviceToggle.Focus(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// An existing date is used only if the file parses exactly as yyyy-MM-dd in the invariant
    /// culture. Alerts are on when the flag file exists, whatever it contains.
    /// </summary>
    private void WarrantySettings()
    {
        try
        {
            DateTime parsed; DateTime? existing = null;
            if (File.Exists(CareChecks.Warranty) && DateTime.TryParseExact(File.ReadAllText(CareChecks.Warranty), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed)) existing = parsed;
            using var d = CareDialog.Warranty(theme, existing, File.Exists(AlertFile));
            if (d.Present(this) != DialogResult.OK) return;
            // Creating the data folder first keeps both writes from failing on a fresh install.
            // Deleting an absent file is not an error.
            Directory.CreateDirectory(SuiteLicenseChecker.DataFolder);
            if (d.FirstSetting.Checked)
                File.WriteAllText(CareChecks.Warranty, d.Expiry.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            else
                File.Delete(CareChecks.Warranty);
            if (d.SecondSetting.Checked) File.WriteAllText(AlertFile, ""); else File.Delete(AlertFile);
            Toast("บันทึกการแจ้งเตือนแล้ว");
            // A visible page is rechecked so the warranty row shows the new setting.
            if (care != null && care.Visible) Check("PC Doctor");
        }
        catch (Exception ex) { CareError(ex); }
    }

    private static string AlertFile { get => Path.Combine(SuiteLicenseChecker.DataFolder, "care-alerts.enabled"); }

    /// <summary>
    /// Needs an idle, built page, and in technician mode a passing technician check. The license
    /// picks the offline wording. After the user confirms, the form hides while the runner prepares
    /// on a worker thread. A failure or a false result brings the form back with a notice.
    /// </summary>
    private async void RepairWindows(bool repair)
    {
        if (careBusy || care is null) return;
        if (technician && !CareChecks.Technician()) return;
        bool offline = SuiteLicenseChecker.HasSignedLicense("integrity-self-test"), proceed;
        var note = !repair ? "ขั้นตรวจอ่านอย่างเดียว • ใช้เวลา 5-20 นาที"
            : offline ? "ขั้น ซ่อม PC เสียหาย DISM จะใช้ Windows Image ที่ช่าง source ชุดเดียวกันยืนยัน SHA-256 และเปลี่ยนเมื่อซ่อม จากนั้น SFC • ใช้เวลา 10-40 นาที"
            : "ขั้น ซ่อม PC เสียหาย ต้องใช้ Windows Update ตรวจชุดไฟล์ผ่าน Microsoft จากนั้น SFC • ใช้เวลา 10-40 นาที";
        using (var ask = new CareDialog(theme, repair ? "ซ่อม Windows" : "ตรวจ Windows",
            repair ? "ดำเนินการต่อ" : "เริ่มตรวจ", "ไม่ทำ"))
        {
            ask.Display("PC Care Tools", "จะเปิด Command Prompt ยกสิทธิ์แสดงผล (ไม่ตัดเครือข่าย/ผู้ดูแล) รันคำสั่งมาตรฐาน และบันทึก CBS.log\n\n" + note +
                "\n• เครื่อง UEFI+BIOS ต่างกัน / VM / BitLocker บล๊อคใหญ่ จะเลือกใช้ Safe Mode Prepare เพราะข้อมูลส่วนบุคคล รายการเริ่มตรวจต้องถูกปิดเทียบกระจกตา", PrinterQueueManager.Ui3Icon.Shield);
            proceed = ask.Present(this) == DialogResult.OK;
        }
        if (!proceed) return;
        var safe = WindowsRepairRunner.WillPrepareSafeMode();
        careBusy = true; PaintCare();
        careStatus.Text = safe ? "กำลังเตรียม Safe Mode สำหรับตรวจ Windows..." : "กำลังเปิดหน้าต่างตรวจ Windows...";
        careProgress.Value = careProgress.Maximum;
        var owner = this;
        Hide(); await Task.Delay(257);
        bool prepared = false;
        // owner is captured as a local so the worker lambda does not go through the form's
        // members. A throw leaves prepared false.
        try { await Task.Run(() => { prepared = WindowsRepairRunner.Prepare(owner, repair, safe); }); }
        catch (Exception x) { CareLog.Record("repair", x); }
        careProgress.Value = careProgress.Minimum;
        if (!prepared)
        {
            Show(); careBusy = false; careStatus.Text = "ยังไม่ได้เริ่มการซ่อม • เครื่อง UEFI+BIOS รวม / VM / BitLocker บล๊อคใหญ่ ใช้ “เตรียม Safe Mode ซ่อม” เพราะข้อมูลส่วนบุคคลและค่าเริ่มต้นส่วนตัวถูกต้อง ไม่ใช่ค่าผิดพลาด"; PaintCare(); return;
        }
        await Task.Delay(2000);
        ShowSuiteStatus();
        // careBusy must be cleared before Check, or its guard would skip the follow-up Windows
        // Repair check.
        careBusy = false;
        Check("Windows Repair");
    }

    /// <summary>
    /// Walks the owner's parent chain to find a hub, then tries the active hub form. Failing both,
    /// it falls back to a palette chosen by the owner's background brightness, below 0.5 counting
    /// as dark. A null owner gives Palette(false).
    /// </summary>
    internal static HubTheme DialogTheme(IWin32Window? owner)
    {
        for (var control = owner as Control; control is not null; control = control.Parent)
            if (control is SuiteHubForm form) return form.theme;
        return ActiveForm is SuiteHubForm hub ? hub.theme
            : HubTheme.Palette(owner is Control c && c.BackColor.GetBrightness() < .5f);
    }
}
