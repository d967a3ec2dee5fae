/*
 * The Printer Sharing page that the hub hosts. The host side lists this computer's printers with
 * their share state and the \\address\share path that other computers use, and shares or stops
 * sharing one through the elevated helper (HostedSharingActions.SetPrinterShare). The client side
 * takes the host computer's address, lists its shared printers (PrinterSharingService) and
 * connects one. Below that sit the status of the three sharing fixes with apply and restore, and
 * the computer rename dialog. Slow calls run on pool threads and post their result back through
 * Post. Preview mode shows sample rows and leaves every action disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using PrinterQueueManager;

/// <summary>
/// The page has a single status line, state, for its messages. Each action writes its progress
/// there before queuing work, and its answer there when the posted callback runs. Refresh, browse,
/// connect and restore stay disabled while their work runs and are re-enabled in that callback.
/// Share is re-enabled only by a new selection in LocalSelected.
/// </summary>
internal sealed class ShareMainForm : Form
{
    /// <summary>
    /// Set once. When true, the constructor adds sample rows, disables every input and never reads
    /// the system, and LocalSelected keeps share disabled.
    /// </summary>
    readonly bool preview;
    readonly ShareLicense license = new ShareLicense();
    /// <summary>
    /// Starts as the light palette, so the constructor's ShowFixStatus call has colours before
    /// ApplyMasterTheme replaces it.
    /// </summary>
    SuiteHubForm.HubTheme theme = SuiteHubForm.HubTheme.Palette(false);
    readonly ListView local, remote;
    readonly TextBox shareName, host, remoteShare;
    readonly Button share, refresh, browse, connect, restore, rename;
    readonly Label state;
    /// <summary>
    /// fixState, fixApply, FixCodes and FixTexts share their index. In ShowFixStatus index 0, 1 and
    /// 2 map to Fix011b, Fix0709 and Fix0bcb, and ApplyFix uses the same mapping.
    /// </summary>
    readonly Label[] fixState = new Label[3];
    readonly Button[] fixApply = new Button[3];
    /// <summary>
    /// Holds the sub-heading and caption labels, so ApplyMasterTheme can give them theme.Muted
    /// after Recolor has set every control to theme.Ink.
    /// </summary>
    readonly List<Label> muted = new List<Label>();
    /// <summary>
    /// Written on the UI thread by OnFormClosing and Dispose, and read on a pool thread through the
    /// callback Browse hands to ListRemoteSharedPrinters. volatile lets that thread see the write.
    /// </summary>
    volatile bool closing;
    static readonly string[] FixCodes = { "0x0000011b", "0x00000709", "0x00000bcb" };
    static readonly string[] FixTexts = { "เครื่องลูกเชื่อมต่อเครื่องพิมพ์แชร์ไม่ได้", "ตั้งหรือเชื่อมต่อเครื่องพิมพ์แชร์ไม่สำเร็จ (RPC)", "ติดตั้งไดรเวอร์จากเครื่องแม่ไม่ได้" };

    internal ShareMainForm(bool preview)
    {
        this.preview = preview;
        Text = "แชร์เครื่องพิมพ์";
        ClientSize = new Size(760, 720);
        Font = new Font("Leelawadee UI", 9.5f);
        Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18, 12, 18, 12) };
        TableLayoutPanel col = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        page.Controls.Add(col);
        Controls.Add(page);

        // Created here but added to the column last, so the status line sits below every section.
        state = new Label { AutoSize = false, Height = 40, Dock = DockStyle.Fill, UseMnemonic = false,
            Text = preview ? "ข้อมูลตัวอย่าง · ปลดล็อกเพื่อแชร์และเชื่อมต่อเครื่องพิมพ์จริง" : "กำลังอ่านรายการเครื่องพิมพ์..." };

        // Host side: this computer's printers.
        Heading(col, "เครื่องแม่ · แชร์เครื่องพิมพ์ของเครื่องนี้", "เครื่องลูกใช้ที่อยู่ในคอลัมน์ขวาเพื่อเชื่อมต่อ");
        // The height comes first, then a title and width for each of the three columns.
        local = List(150, "เครื่องพิมพ์", 230, "สถานะ", 110, "ที่อยู่สำหรับเครื่องลูก", 300);
        col.Controls.Add(local);
        shareName = new TextBox { Width = 220, AccessibleName = "ชื่อแชร์" };
        share = new Button { Text = "แชร์เครื่องพิมพ์", Width = 170, Height = 36, Enabled = false };
        refresh = new Button { Text = "อ่านรายการใหม่", Width = 150, Height = 36 };
        col.Controls.Add(Row(Caption("ชื่อแชร์"), shareName, share, refresh));

        // Client side: a host computer's shared printers.
        Heading(col, "เครื่องลูก · เชื่อมต่อเครื่องพิมพ์จากเครื่องแม่", "ใส่ IP หรือชื่อเครื่องแม่ หรือ \\\\เครื่องแม่\\ชื่อแชร์");
        host = new TextBox { Width = 300, AccessibleName = "IP หรือชื่อเครื่องแม่" };
        browse = new Button { Text = "ดูเครื่องพิมพ์ที่แชร์", Width = 190, Height = 36 };
        col.Controls.Add(Row(Caption("เครื่องแม่"), host, browse));
        remote = List(120, "ชื่อแชร์", 220, "หมายเหตุ", 180, "ที่อยู่", 240);
        col.Controls.Add(remote);
        remoteShare = new TextBox { Width = 220, AccessibleName = "ชื่อแชร์ที่จะเชื่อมต่อ" };
        connect = new Button { Text = "เชื่อมต่อเครื่องพิมพ์", Width = 190, Height = 36 };
        col.Controls.Add(Row(Caption("ชื่อแชร์"), remoteShare, connect));

        // Sharing errors: one row per fix with its status.
        Heading(col, "แก้ปัญหาการแชร์", "ตั้งค่าที่เครื่องที่แสดงรหัสข้อผิดพลาด แล้วรีสตาร์ตเครื่องหรือ Print Spooler");
        for (int i = 0; i < 3; i++)
        {
            // The handler captures fix, a fresh copy per pass. If it captured the for variable i,
            // every button would see its final value of 3 and ApplyFix(3) would fall through to
            // the Fix0bcb branch.
            int fix = i;
            fixState[i] = new Label { AutoSize = false, Width = 110, Height = 30, TextAlign = ContentAlignment.MiddleLeft, Text = "—" };
            fixApply[i] = new Button { Text = "แก้ " + FixCodes[i], Width = 150, Height = 34 };
            fixApply[i].Click += delegate { ApplyFix(fix); };
            Label what = new Label { AutoSize = false, Width = 330, Height = 30, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Text = FixCodes[i] + " · " + FixTexts[i] };
            col.Controls.Add(Row(what, fixState[i], fixApply[i]));
        }
        restore = new Button { Text = "คืนค่ามาตรฐานของ Windows", Width = 230, Height = 36 };
        rename = new Button { Text = "เปลี่ยนชื่อคอมพิวเตอร์", Width = 200, Height = 36 };
        col.Controls.Add(Row(restore, rename));
        col.Controls.Add(state);

        local.SelectedIndexChanged += delegate { LocalSelected(); };
        share.Click += delegate { ToggleShare(); };
        refresh.Click += delegate { LoadLocal(); };
        browse.Click += delegate { Browse(); };
        // The cast holds because Browse gives every remote row a RemoteSharedPrinter Tag.
        remote.SelectedIndexChanged += delegate { if (remote.SelectedItems.Count > 0) remoteShare.Text = ((RemoteSharedPrinter)remote.SelectedItems[0].Tag).ShareName; };
        connect.Click += delegate { Connect(); };
        restore.Click += delegate { RestoreDefaults(); };
        // The dialog is modal to this page and is disposed by the using block when it closes.
        rename.Click += delegate { using (ComputerRenameDialog d = new ComputerRenameDialog()) { SuiteButtons.AttachChild(this, d); d.ShowDialog(this); } };

        if (preview)
        {
            // The hub's own sample rows; nothing reads the system and every action stays locked.
            local.Items.Add(new ListViewItem(new[] { "เครื่องพิมพ์ใบเสร็จ", "ยังไม่แชร์", "" }));
            local.Items.Add(new ListViewItem(new[] { "Office Laser", "แชร์แล้ว", @"\\SHOP-PC\Office Laser" }));
            foreach (Control c in new Control[] { shareName, share, refresh, host, browse, remoteShare, connect, restore, rename }) c.Enabled = false;
            foreach (Button b in fixApply) b.Enabled = false;
        }
        // The first read starts once the window exists, so its answer has a handle to come back to.
        else { Load += delegate { LoadLocal(); }; ShowFixStatus(); }
        // Runs last, so Recolor reaches every control added above, including state.
        ApplyMasterTheme(false);
    }

    /// <summary>A bold section title with a muted line under it.</summary>
    void Heading(TableLayoutPanel col, string title, string sub)
    {
        col.Controls.Add(new Label { Text = title, AutoSize = false, Height = 34, Dock = DockStyle.Fill, UseMnemonic = false,
            TextAlign = ContentAlignment.BottomLeft, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) });
        Label l = new Label { Text = sub, AutoSize = false, Height = 22, Dock = DockStyle.Fill, UseMnemonic = false };
        muted.Add(l);
        col.Controls.Add(l);
    }

    Label Caption(string text)
    {
        Label l = new Label { Text = text, AutoSize = false, Width = 80, Height = 30, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        muted.Add(l);
        return l;
    }

    static FlowLayoutPanel Row(params Control[] items)
    {
        // WrapContents lets the items move to a new line when the page is narrow. Each item's own
        // margin is replaced by a fixed one.
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        foreach (Control c in items) { c.Margin = new Padding(0, 3, 10, 3); row.Controls.Add(c); }
        return row;
    }

    static ListView List(int height, string c1, int w1, string c2, int w2, string c3, int w3)
    {
        ListView l = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Height = height, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        l.Columns.Add(c1, w1); l.Columns.Add(c2, w2); l.Columns.Add(c3, w3);
        return l;
    }

    /// <summary>Runs an update on the UI thread; dropped once the page is gone.</summary>
    void Post(MethodInvoker action)
    {
        // Checking IsHandleCreated keeps BeginInvoke from failing before the window exists. The
        // inner IsDisposed check drops an update queued before the page was disposed. The catch
        // covers a handle destroyed between the check and the call.
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) action(); })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The path other computers type: this machine's first IPv4 address (the machine name when it
    /// has none) and the share name. Empty for a printer that is not shared.
    /// </summary>
    internal static string UncFor(ShareablePrinterInfo p, List<string> addresses)
    {
        if (!p.Shared || String.IsNullOrEmpty(p.ShareName)) return "";
        return PrinterSharingService.BuildUncPath(addresses.Count > 0 ? addresses[0] : Environment.MachineName, p.ShareName);
    }

    /// <summary>
    /// Re-reads the list; after an action its answer stays in the status line instead of the count.
    /// </summary>
    void LoadLocal(string result = null)
    {
        // Share goes off because clearing the list drops the selection. Refresh stays off until
        // the posted update runs.
        refresh.Enabled = share.Enabled = false;
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<ShareablePrinterInfo> printers = PrinterSharingService.GetLocalShareablePrinters();
            List<string> addresses = PrinterSharingService.GetHostAddresses();
            Post(delegate
            {
                local.Items.Clear();
                foreach (ShareablePrinterInfo p in printers)
                    local.Items.Add(new ListViewItem(new[] { p.Name, p.Shared ? "แชร์แล้ว" : "ยังไม่แชร์", UncFor(p, addresses) }) { Tag = p });
                refresh.Enabled = true;
                // A result passed in by ToggleShare replaces the count. Without one, three
                // printers give the "found 3" message and none gives the empty message.
                state.Text = result ?? (printers.Count == 0 ? "ไม่พบเครื่องพิมพ์ที่แชร์ได้ในเครื่องนี้" : "พบเครื่องพิมพ์ " + printers.Count + " เครื่อง · เลือกเครื่องที่จะแชร์หรือหยุดแชร์");
            });
        });
    }

    void LocalSelected()
    {
        // The as cast yields null for rows without a ShareablePrinterInfo Tag, such as the preview
        // rows, so selecting them leaves share disabled.
        ShareablePrinterInfo p = local.SelectedItems.Count > 0 ? local.SelectedItems[0].Tag as ShareablePrinterInfo : null;
        share.Enabled = p != null && !preview;
        if (p == null) return;
        share.Text = p.Shared ? "หยุดแชร์" : "แชร์เครื่องพิมพ์";
        // A shared printer shows its current share name. Otherwise the box is filled with a name
        // suggested from the printer's name.
        shareName.Text = p.Shared && !String.IsNullOrEmpty(p.ShareName) ? p.ShareName : PrinterSharingService.SuggestShareName(p.Name);
    }

    void ToggleShare()
    {
        ShareablePrinterInfo p = local.SelectedItems.Count > 0 ? local.SelectedItems[0].Tag as ShareablePrinterInfo : null;
        if (p == null) return;
        // The direction comes from the state read when the list was last loaded; it is not read
        // again here.
        bool on = !p.Shared;
        string alias = "", error;
        // Only sharing validates the name and fills alias; stopping passes the empty alias.
        if (on && !PrinterSharingService.ValidateShareName(shareName.Text, out alias, out error)) { state.Text = error; return; }
        // Only stopping asks for confirmation, since clients connected to the printer lose it.
        if (!on && !CareDialog.Ask(this, "หยุดแชร์เครื่องพิมพ์นี้หรือไม่?", p.Name + "\nเครื่องลูกที่เชื่อมต่ออยู่จะพิมพ์ไม่ได้", "หยุดแชร์")) return;
        share.Enabled = false;
        state.Text = (on ? "กำลังแชร์ " : "กำลังหยุดแชร์ ") + p.Name + " ...";
        ThreadPool.QueueUserWorkItem(delegate
        {
            // The helper runs elevated; its answer text is shown as it comes back.
            string result = HostedSharingActions.SetPrinterShare(p.Name, on, alias);
            // Reloading shows the new share state while keeping the helper's answer in the status
            // line.
            Post(delegate { LoadLocal(result); });
        });
    }

    void Browse()
    {
        // The text is read on the UI thread before queuing, because the pool thread must not touch
        // the TextBox.
        string target = host.Text;
        browse.Enabled = connect.Enabled = false;
        remote.Items.Clear();
        state.Text = "กำลังอ่านเครื่องพิมพ์ที่แชร์จาก " + target.Trim() + " ...";
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<RemoteSharedPrinter> found = new List<RemoteSharedPrinter>();
            string error = null;
            // The closing callback lets the listing stop when the page goes away. A cancellation
            // returns without posting, and any other exception becomes the shown error.
            try { found = PrinterSharingService.ListRemoteSharedPrinters(target, () => closing, out error); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { error = ex.Message; }
            Post(delegate
            {
                foreach (RemoteSharedPrinter r in found) remote.Items.Add(new ListViewItem(new[] { r.ShareName, r.Comment, r.UncPath }) { Tag = r });
                browse.Enabled = connect.Enabled = true;
                // An error message takes priority over the count, even when some printers were
                // found.
                state.Text = error ?? (found.Count == 0 ? "ไม่พบเครื่องพิมพ์ที่แชร์บน " + target.Trim() : "พบเครื่องพิมพ์ที่แชร์ " + found.Count + " เครื่อง · เลือกแล้วกดเชื่อมต่อ");
            });
        });
    }

    void Connect()
    {
        string target = host.Text, name = remoteShare.Text;
        // The licence is read on the UI thread and passed to the worker as a plain bool.
        bool licensed = license.Allowed;
        connect.Enabled = false;
        state.Text = "กำลังเชื่อมต่อ...";
        ThreadPool.QueueUserWorkItem(delegate
        {
            ActionResult r = PrinterSharingService.ConnectSharedPrinter(target, name, licensed);
            Post(delegate { connect.Enabled = true; state.Text = r.Message; });
        });
    }

    void ShowFixStatus()
    {
        // Runs on the calling thread: from the constructor, from ApplyFix, from the restore
        // callback and from ApplyMasterTheme.
        SharedPrinterFixStatus s = PrinterSharingService.GetFixStatus();
        bool[] applied = { s.Fix011bApplied, s.Fix0709Applied, s.Fix0bcbApplied };
        for (int i = 0; i < 3; i++)
        {
            fixState[i].Text = applied[i] ? "แก้แล้ว" : "ยังไม่ได้แก้";
            fixState[i].ForeColor = applied[i] ? theme.Green : theme.Muted;
            // An applied fix keeps its button disabled; RestoreDefaults is the way to undo it.
            fixApply[i].Enabled = !applied[i];
        }
    }

    /// <summary>Each fix is applied on its own, for the error the user actually sees.</summary>
    void ApplyFix(int fix)
    {
        // Unlike the other actions this runs on the UI thread and blocks it until the fix returns.
        // Index 0 maps to Fix011b, 1 to Fix0709 and any other value to Fix0bcb.
        if (!license.Allowed) { state.Text = "กรุณาตรวจสิทธิ์ก่อน"; return; }
        ActionResult r = fix == 0 ? NetworkAndFixService.ApplyFix011b(true) : fix == 1 ? NetworkAndFixService.ApplyFix0709(true) : NetworkAndFixService.ApplyFix0bcb(true);
        state.Text = r.Message;
        ShowFixStatus();
    }

    void RestoreDefaults()
    {
        // The dialog lists all three codes joined with commas.
        if (!CareDialog.Ask(this, "คืนค่ามาตรฐานของ Windows?", "ลบการตั้งค่าแก้ " + String.Join(", ", FixCodes) + " แล้วรีสตาร์ต Print Spooler", "คืนค่า")) return;
        restore.Enabled = false;
        bool licensed = license.Allowed;
        ThreadPool.QueueUserWorkItem(delegate
        {
            ActionResult r = PrinterSharingService.RestoreSharingDefaults(true, licensed);
            // Status is re-read after the restore so the apply buttons become available again.
            Post(delegate { restore.Enabled = true; state.Text = r.Message; ShowFixStatus(); });
        });
    }

    internal void ApplyMasterTheme(bool dark)
    {
        // The order matters. Recolor sets every control to Ink, then the muted labels and state
        // are overridden. ShowFixStatus then recolours the fix labels, except in preview, where
        // they keep "—" in Ink.
        theme = SuiteHubForm.HubTheme.Palette(dark);
        Recolor(this);
        foreach (Label l in muted) l.ForeColor = theme.Muted;
        state.ForeColor = theme.Blue;
        if (!preview) ShowFixStatus();
    }

    void Recolor(Control c)
    {
        bool field = c is TextBox || c is ListView;
        // TextBoxes, ListViews and Buttons get CardSoft; everything else, including the form and
        // its panels, gets Canvas.
        c.BackColor = field ? theme.CardSoft : c is Button ? theme.CardSoft : theme.Canvas;
        c.ForeColor = theme.Ink;
        foreach (Control child in c.Controls) Recolor(child);
    }

    /// <summary>
    /// Setting closing in both places lets a running Browse stop whether the page is closed as a
    /// form or disposed by its host.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { closing = true; base.OnFormClosing(e); }
    protected override void Dispose(bool disposing) { closing = true; base.Dispose(disposing); }
}
