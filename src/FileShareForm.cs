/*
 * The Folder Sharing page that the hub hosts. It lists this computer's shared folders with the
 * \\address\share path other computers type, copies that path, and stops sharing one through the
 * elevated helper (HostedSharingActions.RemoveShare, which asks first). A folder is shared
 * read-only or read/write through net.exe (FileShareEngine.ShareFolder). Accounts and share rights
 * open the profiles window, and the file-sharing firewall rules are turned on for the Private or
 * Domain network, both elevated. Slow calls run on pool threads and post their result back through
 * Post. Preview mode shows the hub's sample folders and leaves every action disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal sealed class FileShareForm : Form
{
    readonly bool preview;
    readonly FileShareLicense license = new FileShareLicense();
    SuiteHubForm.HubTheme theme = SuiteHubForm.HubTheme.Palette(false);
    readonly ListView shares;
    readonly TextBox folder, shareName;
    readonly Button refresh, copy, stop, pick, shareRead, shareWrite, profiles, firewall;
    readonly Label state;
    readonly List<Label> muted = new List<Label>();

    internal FileShareForm(bool preview)
    {
        this.preview = preview;
        Text = "แชร์โฟลเดอร์";
        ClientSize = new Size(760, 640);
        Font = new Font("Leelawadee UI", 9.5f);
        Panel page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18, 12, 18, 12) };
        TableLayoutPanel col = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        page.Controls.Add(col);
        Controls.Add(page);

        state = new Label { AutoSize = false, Height = 40, Dock = DockStyle.Fill, UseMnemonic = false,
            Text = preview ? "ข้อมูลตัวอย่าง · ปลดล็อกเพื่อแชร์โฟลเดอร์และกำหนดสิทธิ์จริง" : "กำลังอ่านรายการโฟลเดอร์ที่แชร์..." };

        col.Controls.Add(Heading("โฟลเดอร์ที่แชร์", "เครื่องอื่นในเครือข่ายเปิดด้วยที่อยู่ในคอลัมน์ขวา"));
        shares = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Height = 170, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        shares.Columns.Add("ชื่อแชร์", 170); shares.Columns.Add("โฟลเดอร์", 250); shares.Columns.Add("ที่อยู่สำหรับเครื่องอื่น", 270);
        col.Controls.Add(shares);
        refresh = new Button { Text = "อ่านรายการใหม่", Width = 150, Height = 36 };
        copy = new Button { Text = "คัดลอกพาธ", Width = 130, Height = 36, Enabled = false };
        stop = new Button { Text = "หยุดแชร์", Width = 130, Height = 36, Enabled = false };
        col.Controls.Add(Row(refresh, copy, stop));

        col.Controls.Add(Heading("แชร์โฟลเดอร์ใหม่", "เลือกโฟลเดอร์ ตั้งชื่อแชร์ แล้วเลือกสิทธิ์อ่านอย่างเดียวหรืออ่าน/เขียน"));
        folder = new TextBox { Width = 330, AccessibleName = "โฟลเดอร์ที่จะแชร์" };
        pick = new Button { Text = "เลือกโฟลเดอร์...", Width = 150, Height = 36 };
        col.Controls.Add(Row(Caption("โฟลเดอร์"), folder, pick));
        shareName = new TextBox { Width = 220, AccessibleName = "ชื่อแชร์" };
        shareRead = new Button { Text = "แชร์โฟลเดอร์แบบอ่านอย่างเดียว", Width = 240, Height = 36 };
        shareWrite = new Button { Text = "แชร์แบบอ่าน/เขียน", Width = 170, Height = 36 };
        col.Controls.Add(Row(Caption("ชื่อแชร์"), shareName));
        col.Controls.Add(Row(shareRead, shareWrite));

        col.Controls.Add(Heading("สิทธิ์และ Firewall LAN", "บัญชีที่เข้าถึงแต่ละโฟลเดอร์ และกฎไฟร์วอลล์ของเครือข่ายส่วนตัวหรือโดเมน"));
        profiles = new Button { Text = "จัดการบัญชีและสิทธิ์แชร์", Width = 220, Height = 36 };
        firewall = new Button { Text = "เปิด Firewall สำหรับแชร์ไฟล์", Width = 230, Height = 36 };
        col.Controls.Add(Row(profiles, firewall));
        col.Controls.Add(state);

        shares.SelectedIndexChanged += delegate { copy.Enabled = stop.Enabled = !preview && Selected() != null; };
        refresh.Click += delegate { LoadShares(); };
        copy.Click += delegate { CopyPath(); };
        stop.Click += delegate { StopSharing(); };
        pick.Click += delegate { PickFolder(); };
        shareRead.Click += delegate { Share(false); };
        shareWrite.Click += delegate { Share(true); };
        profiles.Click += delegate { Elevated(profiles, "กำลังเปิดหน้าจัดการบัญชีและสิทธิ์แชร์...", HostedSharingActions.OpenProfiles); };
        firewall.Click += delegate
        {
            string scope = ConfirmFirewallScope(this);
            if (scope != null) Elevated(firewall, "กำลังเปิดกฎแชร์ไฟล์สำหรับ " + scope + " ...", () => HostedSharingActions.EnableFileSharingFirewall(scope));
        };

        if (preview)
        {
            // The hub's own sample folders; nothing reads the system and every action stays locked.
            shares.Items.Add(new ListViewItem(new[] { "เอกสารร้าน", "C:\\ShopDocs", "\\\\SHOP-PC\\เอกสารร้าน" }));
            shares.Items.Add(new ListViewItem(new[] { "แบบฟอร์ม", "C:\\Forms", "\\\\SHOP-PC\\แบบฟอร์ม" }));
            foreach (Control c in new Control[] { refresh, copy, stop, folder, pick, shareName, shareRead, shareWrite, profiles, firewall }) c.Enabled = false;
        }
        // The first read starts once the window exists, so its answer has a handle to come back to.
        else Load += delegate { LoadShares(); };
        ApplyMasterTheme(false);
    }

    /// <summary>
    /// The firewall dialog: "Private" or "Domain", or null when the user backs out.
    /// </summary>
    internal static string ConfirmFirewallScope(IWin32Window owner)
    {
        using (CareDialog dialog = CareDialog.Firewall(SuiteHubForm.DialogTheme(owner)))
            return dialog.Present(owner) == DialogResult.OK ? dialog.Scope : null;
    }

    Label Heading(string title, string sub)
    {
        return new Label { Text = title + "\n" + sub, AutoSize = false, Height = 50, Dock = DockStyle.Fill, UseMnemonic = false,
            TextAlign = ContentAlignment.BottomLeft, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) };
    }

    Label Caption(string text)
    {
        Label l = new Label { Text = text, AutoSize = false, Width = 80, Height = 30, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        muted.Add(l);
        return l;
    }

    static FlowLayoutPanel Row(params Control[] items)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        foreach (Control c in items) { c.Margin = new Padding(0, 3, 10, 3); row.Controls.Add(c); }
        return row;
    }

    /// <summary>Runs an update on the UI thread; dropped once the page is gone.</summary>
    void Post(MethodInvoker action)
    {
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) action(); })); }
        catch (InvalidOperationException) { }
    }

    LanFolderItem Selected()
    {
        return shares.SelectedItems.Count > 0 ? shares.SelectedItems[0].Tag as LanFolderItem : null;
    }

    /// <summary>
    /// The path other computers type: this machine's LAN address and the share name, or the
    /// machine-name path when there is no address.
    /// </summary>
    internal static string AddressFor(LanFolderItem item, string address)
    {
        return address == "—" ? item.UncPath : "\\\\" + address + "\\" + item.ShareName;
    }

    /// <summary>
    /// Re-reads the list; after an action its answer stays in the status line instead of the count.
    /// </summary>
    void LoadShares(string result = null)
    {
        refresh.Enabled = copy.Enabled = stop.Enabled = false;
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<LanFolderItem> found = FileShareEngine.ListShares();
            string address = FileShareEngine.LocalIpAddress();
            Post(delegate
            {
                shares.Items.Clear();
                foreach (LanFolderItem item in found)
                    shares.Items.Add(new ListViewItem(new[] { item.ShareName, item.LocalPath, AddressFor(item, address) }) { Tag = item });
                refresh.Enabled = true;
                state.Text = result ?? (found.Count == 0 ? "ยังไม่พบโฟลเดอร์ที่แชร์ในเครื่องนี้" : "พบโฟลเดอร์ที่แชร์ " + found.Count + " รายการ · เลือกเพื่อคัดลอกพาธหรือหยุดแชร์");
            });
        });
    }

    void CopyPath()
    {
        if (Selected() == null) return;
        string path = shares.SelectedItems[0].SubItems[2].Text;
        try { Clipboard.SetText(path); state.Text = "คัดลอกพาธแล้ว · " + path; }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    void StopSharing()
    {
        LanFolderItem item = Selected();
        if (item == null) return;
        // RemoveShare asks first, then checks the licence and runs the elevated helper.
        LoadShares(HostedSharingActions.RemoveShare(item.ShareName));
    }

    void PickFolder()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "เลือกโฟลเดอร์ที่จะแชร์ในเครือข่าย", SelectedPath = folder.Text })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            folder.Text = dialog.SelectedPath;
            if (shareName.Text.Trim().Length == 0) shareName.Text = FileShareEngine.CleanName(Path.GetFileName(dialog.SelectedPath.TrimEnd('\\', '/')));
        }
    }

    void Share(bool write)
    {
        if (!license.Allowed) { state.Text = "กรุณาตรวจสิทธิ์ก่อน"; return; }
        string name = shareName.Text, path = folder.Text.Trim();
        shareRead.Enabled = shareWrite.Enabled = false;
        state.Text = "กำลังแชร์ " + path + " ...";
        ThreadPool.QueueUserWorkItem(delegate
        {
            string result = FileShareEngine.ShareFolder(name, path, write);
            Post(delegate { shareRead.Enabled = shareWrite.Enabled = true; LoadShares(result); });
        });
    }

    /// <summary>
    /// Runs an elevated helper action off the UI thread and shows its answer text.
    /// </summary>
    void Elevated(Button button, string waiting, Func<string> action)
    {
        button.Enabled = false;
        state.Text = waiting;
        ThreadPool.QueueUserWorkItem(delegate
        {
            string result = action();
            Post(delegate { button.Enabled = true; LoadShares(result); });
        });
    }

    internal void ApplyMasterTheme(bool dark)
    {
        theme = SuiteHubForm.HubTheme.Palette(dark);
        Recolor(this);
        foreach (Label l in muted) l.ForeColor = theme.Muted;
        state.ForeColor = theme.Blue;
    }

    void Recolor(Control c)
    {
        c.BackColor = c is TextBox || c is ListView || c is Button ? theme.CardSoft : theme.Canvas;
        c.ForeColor = theme.Ink;
        foreach (Control child in c.Controls) Recolor(child);
    }
}
