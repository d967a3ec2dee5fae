/*
 * Hosts a two-tab panel. One tab lists the entries that start with Windows and turns them on or
 * off. The other shows per-app CPU time and network totals for a chosen period. Every change of
 * data, tab, period, filter, search or theme ends in Render, which rebuilds the grid and the four
 * stat cards and then calls Describe to match the toolbar and footer note to the current row. The
 * preview flag comes from the license and swaps all real data for fixed samples while disabling
 * actions. Render does nothing until ApplyTheme has supplied a theme, so the host must call
 * ApplyTheme after construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Networking.Connectivity;
using PrinterQueueManager;

internal sealed class StartupManager : UserControl
{
    /// <summary>
    /// The two subtitles are swapped by ApplyPreview, depending on whether the module runs on real
    /// data or on samples.
    /// </summary>
    private const string LiveSubtitle = "จัดการโปรแกรมที่เปิดพร้อม Windows และดูว่าแอปไหนใช้ CPU มาก";
    private const string PreviewSubtitle = "ตัวอย่างการจัดการแอปที่เริ่มพร้อม Windows และประวัติการใช้ CPU";
    /// <summary>
    /// These fonts are shared by every instance and are used both to measure button and tab widths
    /// and to paint grid cells, so changing one also changes sizing.
    /// </summary>
    private static readonly Font tabFont = new Font("Leelawadee UI", 9F, FontStyle.Bold);
    private static readonly Font ui3Font = new Font("Segoe UI", 9F, FontStyle.Bold);
    private static readonly Font pillFont = new Font("Segoe UI", 8.5F, FontStyle.Bold);

    private readonly Label title = new Label(), subtitle = new Label(), note = new Label();
    private readonly Button startup, history;
    private readonly Ui3Button refresh, unlockKey, toggle, location, settings, filter, clear;
    private readonly Ui3Button[] periods;
    private readonly Panel content = new Panel(), searchWrap = new Panel();
    private readonly Ui3CardPanel main = new Ui3CardPanel();
    private readonly Ui3StatCard[] stats = new Ui3StatCard[4];
    private readonly TableLayoutPanel inner = new TableLayoutPanel(), toolbar = new TableLayoutPanel();
    private readonly FlowLayoutPanel tabs = new FlowLayoutPanel(), leftTools = new FlowLayoutPanel(), rightTools = new FlowLayoutPanel();
    private readonly DataGridView grid = new DataGridView();
    private readonly TextBox search = new TextBox();
    private readonly ToolStripMenuItem showOwn = new ToolStripMenuItem("แสดง PC Care Tools") { CheckOnClick = true, Checked = false };
    private readonly ContextMenuStrip filterMenu = new ContextMenuStrip(), rowMenu = new ContextMenuStrip();
    private readonly ToolStripMenuItem rowToggle = new ToolStripMenuItem("ปิดใช้งาน"), rowLocation = new ToolStripMenuItem("เปิดตำแหน่งไฟล์"), rowCopy = new ToolStripMenuItem("คัดลอกคำสั่ง");
    /// <summary>
    /// CPU history source. Its Sampled event triggers a re-render, and SetActive is switched on
    /// only while the history tab is showing.
    /// </summary>
    private readonly AppCpuHistory cpu;
    private readonly SuiteModuleInfo license;
    /// <summary>
    /// Kept in a field so the Disposed handler can unsubscribe the exact delegate that was added to
    /// cpu.Sampled.
    /// </summary>
    private readonly Action sampled;
    /// <summary>
    /// Cache of 20x20 icons per file path, ignoring case. A null value records a path that failed
    /// or does not exist, so it is not retried on every paint. All bitmaps are disposed with the
    /// control.
    /// </summary>
    private readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cache of file-version descriptions per path. It also stores null or blank results, so a file
    /// without a description is read only once.
    /// </summary>
    private readonly Dictionary<string, string> descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null if the very first real load throws. Render then falls back to an empty list, and
    /// error holds the message instead.
    /// </summary>
    private List<StartupEntry> entries;
    /// <summary>
    /// Network bytes per attribution name for the current period. RefreshNetwork replaces the whole
    /// dictionary when a read finishes rather than filling it in place.
    /// </summary>
    private Dictionary<string, ulong> network = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// status holds the outcome of the last toggle attempt. It takes priority over the selected
    /// row's command in the footer note until a refresh or license change clears it.
    /// </summary>
    private string networkNote = "", error = "", status = "";
    /// <summary>
    /// request is a generation counter for RefreshNetwork, so a slow read can't overwrite a newer
    /// one. periodIndex (0 to 2) indexes Days, PeriodText and the periods buttons.
    /// </summary>
    private int request, periodIndex;
    /// <summary>
    /// busy is true only while waiting for an elevated child process. It blocks a second toggle and
    /// disables the toggle buttons through Describe.
    /// </summary>
    private bool historyMode, busy, preview;
    private SuiteHubForm.HubTheme theme;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string app, string idList);

    /// <summary>
    /// Fixed entries for preview mode. They mix kinds, on/off states and per-user versus all-users
    /// scope, so every pill colour and stat card shows something.
    /// </summary>
    private static List<StartupEntry> SampleEntries()
    {
        return new List<StartupEntry>
        {
            new StartupEntry { Kind = StartupKind.Registry, Name = "Cloud Backup", Publisher = "Example Software", Enabled = true, Command = "ตัวอย่าง" },
            new StartupEntry { Kind = StartupKind.Store, Name = "Chat Messenger", Publisher = "Example Apps", Enabled = false, Command = "ตัวอย่าง" },
            new StartupEntry { Kind = StartupKind.Registry, Name = "Printer Helper", Publisher = "Example Devices", Enabled = true, AllUsers = true, Command = "ตัวอย่าง" },
            new StartupEntry { Kind = StartupKind.Task, Name = "Update Scheduler", Publisher = "Example Software", Enabled = true, AllUsers = true, Command = "ตัวอย่าง" },
            new StartupEntry { Kind = StartupKind.Folder, Name = "Game Launcher.lnk", Publisher = "Example Games", Enabled = false, Command = "ตัวอย่าง" }
        };
    }

    /// <summary>
    /// Sample CPU totals in ticks, keyed like real history. The last key is the program's own
    /// entry, so the filter that hides it has a visible effect in preview.
    /// </summary>
    private static Dictionary<string, long> SampleCpu()
    {
        var sample = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        sample["backup"] = TimeSpan.FromMinutes(42).Ticks;
        sample["browser"] = TimeSpan.FromMinutes(25).Ticks;
        sample["office"] = TimeSpan.FromMinutes(12).Ticks;
        sample["explorer"] = TimeSpan.FromMinutes(4).Ticks;
        sample["PC Care Tools"] = TimeSpan.FromMinutes(3).Ticks;
        return sample;
    }

    /// <summary>
    /// Sample byte counts. Traced through FormatBytes, 1288490188 is at least 1073741824, so it
    /// shows as "1.20 GB". 356515840 / 1048576 = 340.0, so it shows as "340.0 MB".
    /// </summary>
    private static Dictionary<string, ulong> SampleNetwork()
    {
        var sample = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        sample["backup"] = 1288490188UL;
        sample["browser"] = 356515840UL;
        return sample;
    }

    /// <summary>
    /// Tabs are at least 170 px wide, or the measured text width plus 30 px of padding if that is
    /// larger.
    /// </summary>
    private static Button MakeTab(string text)
    {
        var tab = new Button { Text = text, UseMnemonic = false, Font = tabFont, Height = 34, Margin = new Padding(0, 2, 8, 2), FlatStyle = FlatStyle.Flat };
        tab.FlatAppearance.BorderSize = 0;
        tab.Width = Math.Max(170, TextRenderer.MeasureText(text, tabFont).Width + 30);
        return tab;
    }

    /// <summary>
    /// The width is taken from the widest of text and alternates. A button whose label later
    /// switches, such as the toggle or the filter, therefore never resizes or shifts its
    /// neighbours. Icons add 22 px, plus 30 px of padding.
    /// </summary>
    private Ui3Button MakeButton(string text, Ui3Icon icon, params string[] alternates)
    {
        var b = new Ui3Button { Text = text, Icon = icon, IsSurfaceSecondary = true, Height = 34, Margin = new Padding(0, 3, 6, 3), TabStop = true };
        int width = TextRenderer.MeasureText(text, ui3Font).Width;
        foreach (string alternate in alternates) width = Math.Max(width, TextRenderer.MeasureText(alternate, ui3Font).Width);
        b.Width = width + (icon == Ui3Icon.None ? 0 : 22) + 30;
        b.AccessibleRole = AccessibleRole.PushButton;
        b.AccessibleName = text;
        // Enter and Space raise the button's Click through InvokeOnClick. Suppressing the key
        // press stops it from also reaching other handlers.
        b.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; InvokeOnClick(b, EventArgs.Empty); }
        };
        return b;
    }

    internal StartupManager(AppCpuHistory usage, SuiteModuleInfo license, Action unlock)
    {
        cpu = usage;
        this.license = license;
        Dock = DockStyle.Fill;
        Padding = new Padding(14, 10, 14, 12);

        // Build order matters only in that every control must exist before the event wiring below
        // and the final LoadEntries and Switch calls.
        startup = MakeTab("เริ่มพร้อม Windows");
        history = MakeTab("ประวัติการใช้แอป");
        refresh = MakeButton("รีเฟรช", Ui3Icon.Refresh);
        toggle = MakeButton("ปิดใช้งาน", Ui3Icon.Pause, "เปิดใช้งาน");
        unlockKey = MakeButton("ปลดล็อกด้วยคีย์", Ui3Icon.None);
        unlockKey.Name = "SuiteLicenseAction";
        unlockKey.IsSurfaceSecondary = false;
        location = MakeButton("เปิดตำแหน่งไฟล์", Ui3Icon.Folder);
        settings = MakeButton("Startup ใน Windows", Ui3Icon.Gear);
        filter = MakeButton("ตัวกรอง ▾", Ui3Icon.None, "ตัวกรอง (1) ▾");
        clear = MakeButton("ล้างประวัติ", Ui3Icon.Trash);
        periods = new[] { MakeButton("วันนี้", Ui3Icon.None), MakeButton("7 วัน", Ui3Icon.None), MakeButton("30 วัน", Ui3Icon.None) };
        toggle.IsSurfaceSecondary = false;

        // Three rows: a 54 px header, a 42 px tab strip, and content filling the rest.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(root);

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        title.UseMnemonic = false;
        title.Text = "Startup & App Manager";
        title.Font = new Font("Leelawadee UI", 15F, FontStyle.Bold);
        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.BottomLeft;
        subtitle.Dock = DockStyle.Fill;
        subtitle.Font = new Font("Leelawadee UI", 8.5F);
        subtitle.Padding = new Padding(2, 0, 0, 0);
        subtitle.Text = LiveSubtitle;
        header.Controls.Add(title, 0, 0);
        header.Controls.Add(subtitle, 0, 1);
        var actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        // Both header buttons share one Padding value. Only one of them is visible at a time,
        // chosen by ApplyPreview.
        refresh.Margin = unlockKey.Margin = new Padding(0, 8, 0, 0);
        actions.Controls.Add(refresh);
        actions.Controls.Add(unlockKey);
        header.Controls.Add(actions, 1, 0);
        header.SetRowSpan(actions, 2);
        root.Controls.Add(header, 0, 0);

        tabs.Dock = DockStyle.Fill;
        tabs.WrapContents = false;
        tabs.Padding = new Padding(0, 2, 0, 0);
        tabs.Controls.AddRange(new Control[] { startup, history });
        root.Controls.Add(tabs, 0, 1);

        content.Dock = DockStyle.Fill; content.Padding = new Padding(12); content.Margin = Padding.Empty;
        root.Controls.Add(content, 0, 2);
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        // Body rows: a 92 px stat-card strip above the card that holds the toolbar, grid and note.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        content.Controls.Add(body);

        var statRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0, 0, 0, 10) };
        statRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        for (int i = 0; i < 4; i++)
        {
            statRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            // Four equal 25% columns. Every card except the last gets a 10 px right gap.
            stats[i] = new Ui3StatCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, i < 3 ? 10 : 0, 0) };
            statRow.Controls.Add(stats[i], i, 0);
        }
        body.Controls.Add(statRow, 0, 0);

        main.Dock = DockStyle.Fill; main.Margin = Padding.Empty; main.Padding = new Padding(12, 6, 12, 4); main.CornerRadius = 14;
        body.Controls.Add(main, 0, 1);
        // Inner rows: a 44 px toolbar, the grid filling the middle, and a 30 px footer note.
        inner.Dock = DockStyle.Fill; inner.ColumnCount = 1; inner.RowCount = 3; inner.Margin = Padding.Empty;
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        main.Controls.Add(inner);

        toolbar.Dock = DockStyle.Fill; toolbar.ColumnCount = 2; toolbar.RowCount = 1; toolbar.Margin = Padding.Empty;
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // The left flow auto-sizes to hold the search box and period buttons. The right flow fills
        // the remaining width and lays out right to left, so its buttons hug the right edge.
        leftTools.Dock = rightTools.Dock = DockStyle.Fill; leftTools.AutoSize = true; leftTools.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        leftTools.WrapContents = rightTools.WrapContents = false; leftTools.Margin = rightTools.Margin = Padding.Empty;
        rightTools.FlowDirection = FlowDirection.RightToLeft;
        toolbar.Controls.Add(leftTools, 0, 0); toolbar.Controls.Add(rightTools, 1, 0);
        inner.Controls.Add(toolbar, 0, 0);

        searchWrap.Size = new Size(250, 34); searchWrap.Margin = new Padding(0, 3, 6, 3);
        // The 32 px left padding leaves room for the magnifier glyph that PaintSearch draws at x
        // 11 to 23.
        searchWrap.Padding = new Padding(32, 8, 10, 4);
        searchWrap.Paint += PaintSearch;
        search.BorderStyle = BorderStyle.None; search.Dock = DockStyle.Fill;
        search.Font = new Font("Segoe UI", 9.5F); search.AccessibleName = "ค้นหาแอปหรือผู้เผยแพร่";
        // The hint text can only be sent once the native handle exists, hence the HandleCreated
        // hook.
        search.HandleCreated += delegate { SendMessage(search.Handle, 0x1501, (IntPtr)1, "ค้นหาแอปหรือผู้เผยแพร่"); };
        // The wrapper paints the focus border itself, so it must repaint whenever the text box
        // gains or loses focus.
        search.GotFocus += delegate { searchWrap.Invalidate(); };
        search.LostFocus += delegate { searchWrap.Invalidate(); };
        searchWrap.Controls.Add(search);
        leftTools.Controls.Add(searchWrap);
        foreach (var period in periods)
        {
            // Period buttons are at least 70 px wide, so the short labels still give an even click
            // target.
            period.Width = Math.Max(period.Width, 70);
            leftTools.Controls.Add(period);
        }
        rightTools.Controls.AddRange(new Control[] { toggle, location, settings, filter, clear });

        grid.Dock = DockStyle.Fill; grid.Margin = Padding.Empty; grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
        grid.ReadOnly = true; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.RowTemplate.Height = 38;
        grid.BorderStyle = BorderStyle.None; grid.EnableHeadersVisualStyles = false; grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None; grid.ColumnHeadersHeight = 34;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        grid.Font = new Font("Segoe UI", 9.5F);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 0, 0); grid.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        grid.CellPainting += PaintCell;
        grid.SelectionChanged += delegate { Describe(); };
        grid.CurrentCellChanged += delegate { Describe(); };
        // A right click first moves the current cell to that row. Selected() then returns the
        // clicked entry when the context menu opens on mouse-up.
        grid.CellMouseDown += (s, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) grid.CurrentCell = grid.Rows[e.RowIndex].Cells[0]; };
        // The row menu appears only on the startup tab, with real data, and on a row that carries
        // a StartupEntry.
        grid.CellMouseUp += (s, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !historyMode && !preview && Selected() != null) rowMenu.Show(grid, grid.PointToClient(Cursor.Position)); };
        // The Apps (menu) key opens the same menu at a fixed point near the grid's top-left, for
        // keyboard users.
        grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Apps && !historyMode && !preview && Selected() != null) rowMenu.Show(grid, new Point(40, 40)); };
        inner.Controls.Add(grid, 0, 1);

        note.Dock = DockStyle.Fill; note.Font = new Font("Leelawadee UI", 8.2F); note.TextAlign = ContentAlignment.MiddleLeft; note.AutoEllipsis = true;
        inner.Controls.Add(note, 0, 2);
        filterMenu.Items.Add(showOwn);
        rowMenu.Items.AddRange(new ToolStripItem[] { rowToggle, rowLocation, new ToolStripSeparator(), rowCopy });
        filter.Click += delegate { filterMenu.Show(filter, new Point(0, filter.Height)); };
        startup.Click += delegate { Switch(false); }; history.Click += delegate { Switch(true); };
        // Capturing the copy p rather than i gives each button its own index. Otherwise every
        // handler would see the loop's final value of 3, which is out of range for Days.
        for (int i = 0; i < periods.Length; i++) { int p = i; periods[i].Click += delegate { periodIndex = p; RefreshNetwork(); Render(); }; }
        search.TextChanged += delegate { Render(); }; showOwn.CheckedChanged += delegate { Render(); };
        toggle.Click += delegate { ToggleSelected(); }; rowToggle.Click += delegate { ToggleSelected(); };
        location.Click += delegate { OpenLocation(); }; rowLocation.Click += delegate { OpenLocation(); };
        // Clipboard failures of the ExternalException kind are ignored, so a busy clipboard just
        // leaves the copy undone.
        rowCopy.Click += delegate { StartupEntry item = Selected(); if (item != null) try { Clipboard.SetText(item.Command); } catch (ExternalException) { } };
        settings.Click += delegate
            {
                try { Process.Start("ms-settings:startupapps"); }
                catch (Exception ex) { CareDialog.Ask(this, "เปิดการตั้งค่า Windows ไม่ได้", ex.Message, "ปิด", null); }
            };
        // A refresh clears the last toggle status, reloads entries, and re-reads network data only
        // when the history tab is showing real data.
        refresh.Click += delegate { status = ""; LoadEntries(); if (historyMode && !preview) RefreshNetwork(); Render(); };
        unlockKey.Click += delegate { if (unlock != null) unlock(); };
        clear.Click += delegate
            {
                // Preview mode never clears history. The button is also disabled there by
                // ApplyPreview.
                if (preview) return;
                if (!CareDialog.Ask(this, "ล้างประวัติการใช้แอปทั้งหมด?", "ประวัติที่ PC Care Tools เก็บไว้จะถูกลบถาวร โปรแกรมและไฟล์อื่นจะยังอยู่", "ล้างประวัติ", "ยกเลิก")) return;
                try { cpu.Clear(); }
                catch (Exception ex) { CareDialog.Ask(this, "ล้างประวัติไม่ได้", ex.Message, "ปิด", null); }
                Render();
            };
        // Sampled may be raised away from the UI thread, so the render is marshalled through
        // BeginInvoke. The handle check comes first because BeginInvoke needs a handle. The catch
        // covers a handle that is destroyed between the check and the call.
        sampled = delegate
            {
                if (IsDisposed || !IsHandleCreated) return;
                // The inner checks repeat at run time because the tab, visibility or disposal may
                // have changed while the call was queued.
                try { BeginInvoke((Action)delegate { if (historyMode && Visible && !IsDisposed) Render(); }); }
                catch (InvalidOperationException) { }
            };
        cpu.Sampled += sampled;
        // History sampling runs only while this control is visible and on the history tab. Switch
        // applies the same rule when the tab changes.
        VisibleChanged += delegate { cpu.SetActive(historyMode && Visible); };
        // The icon cache can hold null entries for failed paths, hence the null check before
        // Dispose.
        Disposed += delegate { cpu.Sampled -= sampled; cpu.SetActive(false); filterMenu.Dispose(); rowMenu.Dispose(); foreach (Bitmap bitmap in icons.Values) if (bitmap != null) bitmap.Dispose(); };
        // Order matters. preview must be set before ApplyPreview and LoadEntries read it, and
        // Switch(false) then sets the startup-tab layout. Its Render call returns at once because
        // theme is still null.
        preview = Locked;
        ApplyPreview();
        LoadEntries();
        Switch(false);
    }

    /// <summary>
    /// A null license counts as unlocked, so the module runs live when no license object is passed.
    /// </summary>
    private bool Locked { get { return license != null && !license.Unlocked; } }

    private void ApplyPreview()
    {
        // Exactly one of Refresh and Unlock is visible. Settings and Clear are disabled in preview
        // because they would act on the real system.
        refresh.Visible = !preview; unlockKey.Visible = preview;
        title.Text = "Startup & App Manager   ·   " + (preview ? "ทดลองดู" : "พร้อมใช้งาน");
        subtitle.Text = preview ? PreviewSubtitle : LiveSubtitle;
        settings.Enabled = clear.Enabled = !preview;
    }

    /// <summary>
    /// This does nothing when preview already matches the lock state. Otherwise it flips preview
    /// and redoes the startup sequence: clear status, restyle, reload entries, fetch network data
    /// if on the history tab with real data, then render.
    /// </summary>
    internal void SyncLicense()
    {
        if (Locked == preview) return;
        preview = !preview; status = ""; ApplyPreview(); LoadEntries();
        if (historyMode && !preview) RefreshNetwork();
        Render();
    }

    internal void FocusList()
    {
        // CanFocus is false while the grid or a parent is hidden or disabled, and the call is
        // skipped then.
        if (grid.CanFocus) grid.Focus();
    }
    private void LoadEntries()
    {
        // Preview always loads samples and clears any earlier error without touching the system.
        if (preview) { entries = SampleEntries(); error = ""; return; }
        // On failure the previous entries list is kept, and only error changes. Describe shows
        // that message when no row is selected.
        try { entries = StartupEntry.Load(true); error = ""; }
        catch (Exception ex) { error = ex.Message; }
    }

    /// <summary>
    /// periodIndex 0, 1 and 2 map to 1, 7 and 30 days. Any other value would throw
    /// IndexOutOfRangeException.
    /// </summary>
    private int Days { get { return new[] { 1, 7, 30 }[periodIndex]; } }
    private string PeriodText { get { return new[] { "วันนี้", "7 วันล่าสุด", "30 วันล่าสุด" }[periodIndex]; } }
    private async void RefreshNetwork()
    {
        // Each call takes a new id. Results are stored only if no newer call started while this
        // one was awaiting.
        int id = ++request;
        int days = Days;
        // The old numbers are dropped at once, so a render during the read shows dashes rather
        // than another period's totals.
        network.Clear();
        networkNote = "กำลังอ่านข้อมูลเครือข่าย";
        try
        {
            Dictionary<string, ulong> usage = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
            foreach (ConnectionProfile profile in NetworkInformation.GetConnectionProfiles())
            {
                // The range starts at midnight (1 - days) days back. For 7 days that is today
                // minus 6, which is seven calendar days including today. For 1 it is today's
                // midnight. The range runs up to now.
                foreach (AttributedNetworkUsage item in await profile.GetAttributedNetworkUsageAsync(DateTime.Today.AddDays(1 - days), DateTimeOffset.Now, default(NetworkUsageStates)))
                {
                    string name = item.AttributionName;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        ulong subtotal;
                        // TryGetValue leaves subtotal at 0 for a new name, so the first sighting
                        // just stores sent plus received. Totals for the same app across several
                        // connection profiles add up.
                        usage.TryGetValue(name, out subtotal);
                        usage[name] = subtotal + item.BytesSent + item.BytesReceived;
                    }
                }
            }
            // In a WinForms UI context the awaits resume on the UI thread, so assigning network
            // here does not race with Render.
            if (id != request || IsDisposed) return;
            network = usage;
            networkNote = "เครือข่ายตามที่ Windows รายงาน";
        }
        catch (Exception)
        {
            // On failure network stays cleared, and only the note changes, so history shows dashes
            // in the network column.
            if (id != request || IsDisposed) return;
            networkNote = "Windows ไม่มีข้อมูลเครือข่ายรายแอปสำหรับช่วงนี้";
        }
        // Only the history tab shows network data, so a finished read re-renders only there.
        if (historyMode) Render();
    }

    internal void Switch(bool value)
    {
        historyMode = value;
        // Search, toggle, location and settings belong to the startup tab. Filter, clear and the
        // period buttons belong to the history tab.
        searchWrap.Visible = toggle.Visible = location.Visible = settings.Visible = !value;
        filter.Visible = clear.Visible = value;
        foreach (Ui3Button period in periods) period.Visible = value;
        cpu.SetActive(value && Visible);
        if (value && !preview) RefreshNetwork();
        Render();
    }

    private StartupEntry Selected()
    {
        // It returns null on the history tab or with no current row, which keeps every startup
        // action inert there.
        return !historyMode && grid.CurrentRow != null ? grid.CurrentRow.Tag as StartupEntry : null;
    }

    private async void ToggleSelected()
    {
        StartupEntry entry = Selected();
        // busy stops a second click while an elevated change is still pending.
        if (entry == null || busy || preview) return;
        status = "";
        try
        {
            // The state is re-read before flipping, so the new value is the opposite of what is on
            // the system now and not of what the grid last showed.
            entry.ReadState();
            // An unknown state (null Enabled) cannot be toggled. The render simply shows the
            // refreshed "check in Windows" status.
            if (!entry.Enabled.HasValue)
            {
                Render();
                return;
            }
            bool enable = !entry.Enabled.Value;
            bool elevate = false;
            try { entry.SetEnabled(enable); }
            catch (Exception ex) { if (StartupEntry.IsAccessDenied(ex) && entry.MachineWide) elevate = true; else throw; }
            if (elevate)
            {
                busy = true; Describe();
                // The id is Base64-encoded from UTF-8, so spaces or quotes in it cannot split the
                // command-line argument passed to the elevated process.
                string request = "--startup " + (enable ? "enable" : "disable") + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Id));
                // It stays -1 if no child process was returned, which the check below reports as a
                // failure.
                int exitCode = -1;
                using (Process child = ElevatedAction.Start("startup-app-manager", request))
                    if (child != null) { await Task.Run(delegate { child.WaitForExit(); }); exitCode = child.ExitCode; }
                // If the control was disposed meanwhile, it returns without touching it. The
                // finally block still clears busy.
                if (IsDisposed) return;
                entry.ReadState();
                // Success needs both a zero exit code and a re-read state equal to the requested
                // one. Otherwise the status points the user to the Windows startup settings
                // button.
                if (exitCode != 0 || entry.Enabled != enable) status = "เปลี่ยนสถานะไม่สำเร็จ (รหัส " + exitCode + ") · ลองผ่านปุ่ม Startup ใน Windows";
            }
        }
        catch (Win32Exception ex) { status = ex.NativeErrorCode == 1223 ? "ยกเลิกการขอสิทธิ์ผู้ดูแลระบบ · ยังไม่ได้เปลี่ยนสถานะ" : ex.Message; }
        catch (Exception ex) { status = "เปลี่ยนสถานะไม่สำเร็จ · " + ex.Message; }
        finally { busy = false; }
        if (!IsDisposed) Render();
    }
    private void OpenLocation()
    {
        StartupEntry entry = Selected();
        if (preview || entry == null || entry.FilePath == null) return;
        // explorer.exe is given /select with the quoted path, so it opens the folder with the file
        // highlighted. Paths with spaces work because of the quotes.
        try { Process.Start("explorer.exe", "/select,\"" + entry.FilePath + "\""); }
        catch (Exception ex) { CareDialog.Ask(this, "เปิดตำแหน่งไฟล์ไม่ได้", ex.Message, "ปิด", null); }
    }
    private void Describe()
    {
        // In preview every action stays disabled. The toggle label and icon still follow the
        // selected sample, so the layout looks like live use.
        if (preview)
        {
            toggle.Enabled = rowToggle.Enabled = location.Enabled = rowLocation.Enabled = false;
            StartupEntry sample = Selected(); bool dark = sample != null && sample.Enabled == false;
            toggle.Text = dark ? "เปิดใช้งาน" : "ปิดใช้งาน"; toggle.Icon = dark ? Ui3Icon.Play : Ui3Icon.Pause; toggle.Invalidate();
            note.Text = historyMode ? "ข้อมูลตัวอย่าง · ปลดล็อกเพื่อดูว่าแอปไหนในเครื่องนี้ใช้ CPU มาก" : "ข้อมูลตัวอย่าง · ปลดล็อกเพื่อเปิดหรือปิดแอปที่เริ่มพร้อม Windows ของเครื่องนี้";
            return;
        }
        if (historyMode)
        {
            // The note starts with the date from which history exists, formatted with the Thai
            // culture, whenever the history has one for this period.
            DateTime? since = cpu.Since(Days);
            note.Text = (since.HasValue ? "เก็บข้อมูลตั้งแต่ " + since.Value.ToString("d MMM yyyy", new CultureInfo("th-TH")) + " · " : "")
                + "นับเวลา CPU เฉพาะช่วงที่เปิด PC Care Tools · สัดส่วนคิดจากแอปที่แสดงในตาราง (รวม 100%) · " + networkNote;
            return;
        }
        StartupEntry entry = Selected();
        // The toggle is allowed only when a row is selected, no elevation is pending, and the
        // entry's state is known.
        toggle.Enabled = rowToggle.Enabled = !busy && entry != null && entry.Enabled.HasValue;
        location.Enabled = rowLocation.Enabled = entry != null && entry.FilePath != null;
        // The name enabled here is true when the entry is currently off, so the button offers to
        // turn it on, with the Play icon.
        bool enabled = entry != null && entry.Enabled == false;
        toggle.Text = rowToggle.Text = enabled ? "เปิดใช้งาน" : "ปิดใช้งาน";
        toggle.Icon = enabled ? Ui3Icon.Play : Ui3Icon.Pause;
        toggle.Invalidate();
        // Priority for the note: a pending elevation, then the last toggle status, then the load
        // error or usage hint when nothing is selected, and otherwise the entry's command,
        // prefixed when it needs admin rights.
        if (busy) note.Text = "รอการยืนยันสิทธิ์ผู้ดูแลระบบจาก Windows…";
        else if (status.Length > 0)
            note.Text = status;
        else
            note.Text = entry == null ? (error.Length > 0 ? error : "เลือกรายการเพื่อเปิดหรือปิดการเริ่มพร้อม Windows · คลิกขวาเพื่อดูตัวเลือกเพิ่ม")
                : (entry.MachineWide ? "ต้องใช้สิทธิ์ผู้ดูแล · " : "") + entry.Command;
    }

    private string Display(HistoryRow row)
    {
        // The program's own row and preview rows keep their raw names. No file is read for them.
        if (preview || row.Name == "PC Care Tools") return row.Name;
        // When the row has no path, the history is asked for the last path seen under that name.
        // With no path at all, the raw name is shown.
        string path = row.Path ?? cpu.PathOf(row.Name);
        if (path == null) return row.Name;
        string description;
        if (!descriptions.TryGetValue(path, out description))
        {
            // Any SystemException while reading version info counts as "no description" and is
            // cached like a real result.
            try { description = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileDescription : null; } catch (SystemException) { description = null; }
            if (description != null) description = description.Trim();
            descriptions[path] = description;
        }
        // A blank or missing description falls back to the row's raw name.
        return string.IsNullOrWhiteSpace(description) ? row.Name : description;
    }

    /// <summary>
    /// Startup rows are identified by entry Id and history rows by app name. Render uses this key
    /// to restore the selection after rebuilding all rows.
    /// </summary>
    private static string RowKey(DataGridViewRow row)
    {
        if (row == null) return null;
        StartupEntry entry = row.Tag as StartupEntry;
        if (entry != null) return entry.Id;
        HistoryRow history = row.Tag as HistoryRow;
        return history != null ? history.Name : null;
    }

    internal void Render()
    {
        // No theme yet means colours and fonts aren't ready, so nothing is built. The first real
        // render comes from ApplyTheme.
        if (theme == null) return;
        // Selection and scroll position are saved before the rows are cleared, then restored at
        // the end.
        string keep = RowKey(grid.CurrentRow);
        int scroll = grid.Rows.Count > 0 ? Math.Max(0, grid.FirstDisplayedScrollingRowIndex) : 0;
        grid.Rows.Clear();
        // Columns are rebuilt every time because the two tabs use different column sets. Sorting
        // is turned off so rows keep the order they were added in.
        grid.Columns.Clear();
        string[] columns = historyMode ? new[] { "แอปพลิเคชัน", "เวลา CPU", "เครือข่าย", "สัดส่วนเวลา CPU" } : new[] { "แอปพลิเคชัน", "ผู้เผยแพร่", "สถานะ", "ขอบเขต" };
        foreach (string text in columns) { int index = grid.Columns.Add(text, text); grid.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable; }
        // The 36 px header padding lines the first header up with the text drawn after the 18 px
        // icon in PaintCell.
        grid.Columns[0].FillWeight = historyMode ? 190 : 170; grid.Columns[0].HeaderCell.Style.Padding = new Padding(36, 0, 0, 0);

        if (historyMode)
        {
            grid.Columns[1].FillWeight = 70; grid.Columns[2].FillWeight = 70; grid.Columns[3].FillWeight = 150;
            grid.Columns[2].DefaultCellStyle.Alignment = grid.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[2].HeaderCell.Style.Alignment = grid.Columns[1].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            // The third argument asks BuildRows to keep or drop the program's own row, following
            // the filter menu.
            List<HistoryRow> history = preview ? AppCpuHistory.BuildRows(SampleCpu(), SampleNetwork(), showOwn.Checked) : AppCpuHistory.BuildRows(cpu.Totals(Days), network, showOwn.Checked);
            long total = 0; ulong networkTotal = 0; bool hasNetwork = false;
            foreach (HistoryRow item in history)
            {
                // A null CpuTicks counts as 0 in the total but shows as a dash in its cell.
                item.Display = Display(item); TimeSpan span = TimeSpan.FromTicks(item.CpuTicks ?? 0); total += item.CpuTicks ?? 0;
                if (item.NetworkBytes.HasValue) { hasNetwork = true; networkTotal += item.NetworkBytes.Value; }
                int row = grid.Rows.Add(item.Display, item.CpuTicks.HasValue ? FormatTime(span) : "—", item.NetworkBytes.HasValue ? FormatBytes(item.NetworkBytes.Value) : "—", item.Percent.HasValue ? item.Percent.Value.ToString("0.0") + "%" : "—");
                // The percent is also stored on the cell's Tag, because PaintCell draws the bar
                // from that Tag rather than from the formatted text.
                grid.Rows[row].Tag = item; grid.Rows[row].Cells[3].Tag = item.Percent;
            }
            // "(1)" marks one active filter, which is the default hiding of this program's own
            // row.
            filter.Text = showOwn.Checked ? "ตัวกรอง ▾" : "ตัวกรอง (1) ▾";
            // The stat shows the first row, in the order BuildRows returned, that has CPU time.
            HistoryRow top = history.FirstOrDefault(delegate(HistoryRow r) { return r.CpuTicks.HasValue; });
            SetStat(0, Ui3Icon.Queue, "แอปที่แสดง", history.Count.ToString("N0"), showOwn.Checked ? "รวมโปรแกรมนี้" : "ซ่อนโปรแกรมนี้", Ui3Theme.Primary, Ui3Theme.PrimarySoft);
            SetStat(1, Ui3Icon.Chip, "เวลา CPU รวม", FormatTime(TimeSpan.FromTicks(total)), PeriodText, Ui3Theme.Success, Ui3Theme.SuccessSoft);
            SetStat(2, Ui3Icon.Spark, "ใช้ CPU มากที่สุด", top == null ? "—" : top.Display, top == null ? "ยังไม่มีข้อมูล" : top.Percent.Value.ToString("0.0") + "% ของที่แสดง", Ui3Theme.Warning, Ui3Theme.WarningSoft);
            SetStat(3, Ui3Icon.Network, "เครือข่ายรวม", hasNetwork ? FormatBytes(networkTotal) : "—", hasNetwork ? PeriodText : "Windows ไม่มีข้อมูล", Ui3Theme.Info, Ui3Theme.InfoSoft);
            for (int i = 0; i < periods.Length; i++) StyleButton(periods[i], i == periodIndex);
        }
        else
        {
            grid.Columns[1].FillWeight = 120; grid.Columns[2].FillWeight = 80; grid.Columns[3].FillWeight = 125;
            List<StartupEntry> values = entries ?? new List<StartupEntry>();
            // The search matches display name, name and publisher joined by spaces, ignoring case
            // in the current culture. An empty search matches every entry because IndexOf of an
            // empty string is 0.
            foreach (StartupEntry entry in values.Where(delegate(StartupEntry e) { return (e.DisplayName + " " + e.Name + " " + e.Publisher).IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0; }))
            {
                // The three-way state maps to on, off, or "check in Windows" for an unknown state.
                // PaintCell colours the pill the same way.
                int row = grid.Rows.Add(entry.DisplayName, string.IsNullOrWhiteSpace(entry.Publisher) ? "—" : entry.Publisher, entry.Enabled == true ? "เปิดใช้งาน" : (entry.Enabled == false ? "ปิดใช้งาน" : "ตรวจใน Windows"), entry.Scope);
                grid.Rows[row].Tag = entry;
            }
            // The stat cards count every loaded entry, not only the rows left by the search
            // filter.
            SetStat(0, Ui3Icon.Queue, "รายการทั้งหมด", values.Count.ToString("N0"), "รวม Store · Task", Ui3Theme.Primary, Ui3Theme.PrimarySoft);
            SetStat(1, Ui3Icon.Check, "เปิดใช้งาน", values.Count(delegate(StartupEntry e) { return e.Enabled == true; }).ToString("N0"), "เริ่มพร้อม Windows", Ui3Theme.Success, Ui3Theme.SuccessSoft);
            SetStat(2, Ui3Icon.Pause, "ปิดใช้งาน", values.Count(delegate(StartupEntry e) { return e.Enabled == false; }).ToString("N0"), "ไม่เริ่มอัตโนมัติ", Ui3Theme.NeutralPillFg, Ui3Theme.NeutralPillBg);
            SetStat(3, Ui3Icon.ShieldCheck, "ต้องใช้สิทธิ์ผู้ดูแล", values.Count(delegate(StartupEntry e) { return e.MachineWide; }).ToString("N0"), "Windows ถามก่อน", Ui3Theme.Warning, Ui3Theme.WarningSoft);
        }
        // The saved key is matched against the new rows. If the entry is gone, the grid keeps
        // whatever current cell it chose itself.
        foreach (DataGridViewRow row in grid.Rows) if (keep != null && RowKey(row) == keep) { grid.CurrentCell = row.Cells[0]; break; }
        // Restoring the old scroll index can throw when the grid can't scroll yet, and that error
        // is ignored.
        if (grid.Rows.Count > 0 && scroll < grid.Rows.Count) try { grid.FirstDisplayedScrollingRowIndex = scroll; } catch (InvalidOperationException) { }
        Describe();
        SuiteButtons.Selected(startup, !historyMode); SuiteButtons.Selected(history, historyMode); startup.Invalidate(); history.Invalidate(); filter.Invalidate();
    }

    private static string FormatTime(TimeSpan span)
    {
        // Hours are total hours and are not wrapped at 24. For example, 36.5 hours shows as
        // "36:30:00" and 42 minutes as "0:42:00".
        return string.Format("{0}:{1:00}:{2:00}", (long)span.TotalHours, span.Minutes, span.Seconds);
    }

    private static string FormatBytes(ulong bytes)
    {
        // Values below 1 GiB show in MB with one decimal, and larger ones in GB with two. For
        // example, 536870912 bytes gives 512.0 MB.
        if (bytes < 1024UL * 1024 * 1024) { double megabytes = bytes / 1048576.0; return megabytes.ToString("N1") + " MB"; }
        return (bytes / 1073741824.0).ToString("N2") + " GB";
    }

    private void SetStat(int i, Ui3Icon icon, string caption, string value, string sub, Color accent, Color soft)
    {
        stats[i].TitleText = caption; stats[i].Icon = icon; stats[i].SetData(value, sub, accent, soft);
    }

    private void StyleButton(Ui3Button b, bool primary)
    {
        // Primary buttons drop the secondary surface style. The fill and hover colours are set
        // anyway and change with dark mode.
        b.IsSurfaceSecondary = !primary;
        b.FillColor = theme.IsDark ? Color.FromArgb(25, 96, 161) : Ui3Theme.Primary;
        b.HoverColor = theme.IsDark ? Color.FromArgb(34, 114, 186) : Ui3Theme.PrimaryHover;
        b.ForeColor = Color.White; b.Invalidate();
    }

    private Bitmap IconFor(string path)
    {
        // A null or empty path returns null without touching the cache.
        if (string.IsNullOrEmpty(path)) return null;
        Bitmap bitmap;
        if (icons.TryGetValue(path, out bitmap)) return bitmap;
        try
        {
            if (File.Exists(path))
            {
                // Every icon is drawn onto a fresh 20x20 bitmap, so the cache holds one fixed size
                // whatever the source. PNG files are scaled from the image itself, and other files
                // use their associated icon.
                bitmap = new Bitmap(20, 20);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) using (Image image = Image.FromFile(path)) graphics.DrawImage(image, new Rectangle(0, 0, 20, 20));
                    else using (Icon icon = Icon.ExtractAssociatedIcon(path)) graphics.DrawIcon(icon, new Rectangle(0, 0, 20, 20));
                }
            }
        }
        catch (Exception ex)
        {
            // Only the file and image errors listed here are absorbed. They leave a null cache
            // entry. Any other exception propagates.
            if (!(ex is ArgumentException) && !(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is ExternalException) && !(ex is OutOfMemoryException)) throw;
            if (bitmap != null) bitmap.Dispose();
            bitmap = null;
        }
        // Paths that do not exist are cached as null too, so File.Exists is not called again on
        // every repaint.
        icons[path] = bitmap; return bitmap;
    }

    private void PaintCell(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells (negative row index) and any paint before a theme exists keep default
        // drawing.
        if (theme == null || e.RowIndex < 0) return;
        DataGridViewRow row = grid.Rows[e.RowIndex]; bool selected = row.Selected; Graphics graphics = e.Graphics;
        if (e.ColumnIndex == 0)
        {
            e.PaintBackground(e.CellBounds, selected);
            HistoryRow history = row.Tag as HistoryRow; StartupEntry startup = row.Tag as StartupEntry;
            // A startup entry tries its executable first and then its logo image. History rows use
            // the stored path or the last path seen for the name. Preview never loads icons.
            Bitmap bitmap = preview ? null : (history != null ? IconFor(history.Path ?? cpu.PathOf(history.Name)) : (startup == null ? null : IconFor(startup.FilePath) ?? IconFor(startup.LogoPath)));
            // The icon box is 18x18, 8 px from the cell's left edge, and centred vertically.
            Rectangle target = new Rectangle(e.CellBounds.X + 8, e.CellBounds.Y + (e.CellBounds.Height - 18) / 2, 18, 18);
            string text = Convert.ToString(e.Value);
            if (bitmap != null) graphics.DrawImage(bitmap, target);
            else
            {
                SmoothingMode old = graphics.SmoothingMode; graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = Ui3Theme.CreateRoundedRect(target, 5)) using (SolidBrush fill = new SolidBrush(Ui3Theme.SurfaceSubtle)) using (Pen border = new Pen(Ui3Theme.Border)) { graphics.FillPath(fill, path); graphics.DrawPath(border, path); }
                graphics.SmoothingMode = old;
                // Without an icon, a rounded tile shows the label's first character in upper case,
                // or "?" for an empty label.
                TextRenderer.DrawText(graphics, text.Length > 0 ? text.Substring(0, 1).ToUpperInvariant() : "?", pillFont, target, Ui3Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            // The text starts 10 px after the icon box and loses 4 px at the right. EndEllipsis
            // cuts long names with "…" instead of wrapping.
            TextRenderer.DrawText(graphics, text, grid.Font, new Rectangle(target.Right + 10, e.CellBounds.Y, e.CellBounds.Right - target.Right - 14, e.CellBounds.Height), Ui3Theme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        }
        else if (!historyMode && e.ColumnIndex == 2)
        {
            e.PaintBackground(e.CellBounds, selected); StartupEntry entry = row.Tag as StartupEntry; string value = Convert.ToString(e.Value); Color text; Color fill; Color border;
            // Pill colours: warning for an unknown state or a missing entry, success for on,
            // neutral for off.
            if (entry == null || !entry.Enabled.HasValue) { text = Ui3Theme.Warning; fill = Ui3Theme.WarningSoft; border = Ui3Theme.WarningBorder; } else if (entry.Enabled.Value) { text = Ui3Theme.Success; fill = Ui3Theme.SuccessSoft; border = Ui3Theme.SuccessBorder; } else { text = Ui3Theme.NeutralPillFg; fill = Ui3Theme.NeutralPillBg; border = Ui3Theme.BorderStrong; }
            // Pills are at least 70 px wide, or the text width plus 30 px, to fit the 8 px dot and
            // padding.
            int width = Math.Max(70, TextRenderer.MeasureText(value, pillFont).Width + 30);
            Rectangle rect = new Rectangle(e.CellBounds.X + 8, e.CellBounds.Y + (e.CellBounds.Height - 22) / 2, width, 22);
            SmoothingMode old = graphics.SmoothingMode; graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Ui3Theme.CreateRoundedRect(rect, 11)) using (SolidBrush b = new SolidBrush(fill)) using (Pen p = new Pen(border)) { graphics.FillPath(b, path); graphics.DrawPath(p, path); }
            using (SolidBrush dot = new SolidBrush(text)) graphics.FillEllipse(dot, rect.X + 9, rect.Y + (rect.Height - 8) / 2, 8, 8);
            graphics.SmoothingMode = old;
            TextRenderer.DrawText(graphics, value, pillFont, new Rectangle(rect.X + 21, rect.Y, rect.Width - 25, rect.Height), text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        }
        else if (historyMode && e.ColumnIndex == 3)
        {
            // The Tag holds the boxed percent set by Render. A row with no percent gets null and
            // shows a dash instead of a bar.
            decimal? value = row.Cells[3].Tag as decimal?; e.PaintBackground(e.CellBounds, selected);
            if (value.HasValue)
            {
                // The track gives up 84 px for padding and the percent text at the right. For
                // example, a 284 px cell gives a 200 px track. Tracks of 10 px or less are
                // skipped, leaving only the number.
                Rectangle track = new Rectangle(e.CellBounds.X + 12, e.CellBounds.Y + e.CellBounds.Height / 2 - 4, Math.Max(0, e.CellBounds.Width - 84), 8);
                if (track.Width > 10)
                {
                    SmoothingMode old = graphics.SmoothingMode; graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath path = Ui3Theme.CreateRoundedRect(track, 4)) using (SolidBrush back = new SolidBrush(Ui3Theme.SurfaceSubtle)) graphics.FillPath(back, path);
                    // Values are capped at 100 before scaling. For example, 37.5% of a 200 px
                    // track is 75 px.
                    int width = (int)Math.Round((decimal)track.Width * Math.Min(100, value.Value) / 100);
                    // Fills under 2 px are not drawn. Anything else is at least 8 px wide, so the
                    // rounded ends with radius 4 fit.
                    if (width >= 2) using (GraphicsPath path = Ui3Theme.CreateRoundedRect(new Rectangle(track.X, track.Y, Math.Max(8, width), track.Height), 4)) using (SolidBrush fill = new SolidBrush(Ui3Theme.Primary)) graphics.FillPath(fill, path);
                    graphics.SmoothingMode = old;
                }
                TextRenderer.DrawText(graphics, value.Value.ToString("0.0") + "%", grid.Font, new Rectangle(e.CellBounds.Right - 68, e.CellBounds.Y, 58, e.CellBounds.Height), Ui3Theme.TextPrimary, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            else TextRenderer.DrawText(graphics, "—", grid.Font, new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width - 10, e.CellBounds.Height), Ui3Theme.TextMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        }
    }

    private void PaintSearch(object sender, PaintEventArgs e)
    {
        if (theme == null) return;
        // The wrapper is drawn as a rounded input box. Its border uses the primary colour only
        // while the text box has focus.
        Graphics graphics = e.Graphics; graphics.Clear(Ui3Theme.Surface); graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle rect = new Rectangle(0, 0, searchWrap.Width - 1, searchWrap.Height - 1);
        using (GraphicsPath path = Ui3Theme.CreateRoundedRect(rect, 8)) using (SolidBrush b = new SolidBrush(Ui3Theme.InputBg)) using (Pen p = new Pen(search.Focused ? Ui3Theme.Primary : Ui3Theme.BorderStrong)) { graphics.FillPath(b, path); graphics.DrawPath(p, path); }
        // The magnifier is a 10 px circle plus a short diagonal handle inside the left padding
        // kept free for it.
        using (Pen glass = new Pen(Ui3Theme.TextMuted, 1.6F)) { graphics.DrawEllipse(glass, 11, 10, 10, 10); graphics.DrawLine(glass, 19.5F, 18.5F, 23.5F, 22.5F); }
    }

    internal void ApplyTheme(SuiteHubForm.HubTheme t)
    {
        // theme must be set before Render and PaintCell run, because both return early while it is
        // null.
        theme = t; Ui3Theme.SetDarkMode(t.IsDark);
        BackColor = Ui3Theme.Surface; ForeColor = Ui3Theme.TextPrimary; title.ForeColor = Ui3Theme.TextPrimary;
        subtitle.ForeColor = note.ForeColor = Ui3Theme.TextMuted; content.BackColor = Ui3Theme.Canvas;
        foreach (Ui3StatCard card in stats) card.SyncThemeSurface(); main.SyncThemeSurface();
        foreach (Control c in new Control[] { inner, toolbar, leftTools, rightTools, searchWrap, note }) c.BackColor = Ui3Theme.Surface;
        search.BackColor = Ui3Theme.InputBg; search.ForeColor = Ui3Theme.TextPrimary;
        // Ordinary toolbar buttons use the secondary style. The toggle and the unlock button
        // always use the primary style. Period buttons follow the selected period.
        foreach (Ui3Button b in new[] { refresh, location, settings, filter, clear }) StyleButton(b, false);
        StyleButton(toggle, true); StyleButton(unlockKey, true);
        for (int i = 0; i < periods.Length; i++) StyleButton(periods[i], i == periodIndex);
        grid.BackgroundColor = Ui3Theme.Surface; grid.GridColor = Ui3Theme.GridLine;
        grid.DefaultCellStyle.BackColor = Ui3Theme.Surface; grid.DefaultCellStyle.ForeColor = Ui3Theme.TextSecondary;
        grid.DefaultCellStyle.SelectionBackColor = Ui3Theme.GridSelectionBg; grid.DefaultCellStyle.SelectionForeColor = Ui3Theme.TextPrimary;
        grid.ColumnHeadersDefaultCellStyle.BackColor = grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui3Theme.Surface;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Ui3Theme.TextMuted;
        // The grid's child scrollbars are themed directly through uxtheme. A missing DLL or entry
        // point just leaves the default look.
        foreach (Control child in grid.Controls) if (child is ScrollBar) try { SetWindowTheme(child.Handle, t.IsDark ? "DarkMode_Explorer" : "Explorer", null); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
        SuiteButtons.Attach(this, t, false);
        // The final render redraws everything with the new colours and also covers the first
        // render after construction.
        SuiteButtons.StyleMenu(filterMenu, t); SuiteButtons.StyleMenu(rowMenu, t); Render();
    }
}
