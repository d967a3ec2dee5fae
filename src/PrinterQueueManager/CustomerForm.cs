/*
 * Builds the customer window and runs its polling cycle. A three-second timer calls
 * TriggerRefresh, which reads printers, jobs and spooler status on a pool thread into a Snapshot
 * and hands it back through SafeInvoke to ApplySnapshot. ApplySnapshot classifies each printer
 * with Evaluate, updates the stuck-job timers and the problem statistics, redraws the list and the
 * hero card, and lets RunAutoHeal decide whether to act. Repairs, purges and test pages run on
 * pool threads and end with TriggerRefresh or ApplySnapshot on the UI thread. The _busy and
 * _repairConfirming flags keep repairs from overlapping and hold back an upgrade exit until the
 * running repair finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PrinterQueueManager
{
    /// <summary>
    /// Customer window: printer list, care settings, quick tools, tray icon.
    /// </summary>
    public class CustomerForm : Form
    {
        /// <summary>
        /// Result of one Evaluate pass for one printer: the raw info, the chosen state, the status
        /// text shown in the list and the hero card, the number of jobs flagged as error or
        /// deleting, and the driver origin used for badges, hints and statistics. Each snapshot
        /// builds a fresh list that replaces _evals, so these objects are never changed after
        /// Evaluate returns.
        /// </summary>
        private sealed class PrinterEval
        {
            public PrinterInfo Info;
            public PState State;
            /// <summary>
            /// CountProblems also compares this text with the offline label to split offline
            /// printers from other hardware problems, so changing the wording in HardwareLabel
            /// changes which statistics bucket a failure lands in.
            /// </summary>
            public string Pill;
            /// <summary>
            /// Counts only this printer's jobs with IsError or IsDeleting; jobs that are simply
            /// waiting are not included.
            /// </summary>
            public int StuckJobs;
            public DriverOriginInfo Origin;
        }

        /// <summary>
        /// ShowPrinterSharing calls this without a null check, so the host must assign it before
        /// the share card or the tray sharing item can be clicked.
        /// </summary>
        internal Action OpenSharingModule { get; set; }

        /// <summary>
        /// One point-in-time read taken on a pool thread and then handed to the UI thread;
        /// TakeSnapshot sets Time again after all reads, and RenderState shows it as the last-check
        /// clock.
        /// </summary>
        private sealed class Snapshot
        {
            public List<PrinterInfo> Printers = new List<PrinterInfo>();
            public List<PrintJobInfo> Jobs = new List<PrintJobInfo>();
            public SpoolerStatusInfo Spooler = new SpoolerStatusInfo();
            public DateTime Time = DateTime.Now;
        }

        /// <summary>
        /// The numeric order is the severity order: RenderState sorts problems by descending value
        /// so Hardware comes first, and IsProblem treats values 2 to 4 (Stuck, SoftOffline,
        /// Hardware) as problems while Ok and Queue are not.
        /// </summary>
        private enum PState { Ok = 0, Queue = 1, Stuck = 2, SoftOffline = 3, Hardware = 4 }

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates for the tray dot; an Icon made
        /// with Icon.FromHandle does not free that handle itself.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Remembers the current tab so ApplyMasterTheme can recolour the tab buttons after a theme
        /// change without switching pages.
        /// </summary>
        private int sectionIndex = 0;
        /// <summary>
        /// Shows exactly one of the two tab pages: index 0 shows the printer column and hides the
        /// scroll panel that hosts the care column, index 1 does the opposite. Both sit Fill-docked
        /// in the same page panel, so only one can be visible at a time.
        /// </summary>
        private void SelectSection(int index)
        {
            this.sectionIndex = index;
            _left.Visible = (index == 0);
            _right.Parent.Visible = (index == 1);

            // Recolours every tab button against the chosen index; an index other than 0 or 1
            // would hide both pages and leave no button selected.
            for (int i = 0; i < sectionButtons.Length; i++)
            {
                Button b = sectionButtons[i];
                SuiteButtons.Selected(b, i == index);
                b.BackColor = (i == index) ? Ui3Theme.SurfaceSubtle : IosTheme.Canvas;
                b.ForeColor = (i == index) ? IosTheme.TextPrimary : IosTheme.TextSecondary;
                b.FlatAppearance.BorderColor = (i == index) ? IosTheme.TextSecondary : IosTheme.Canvas;
            }
        }

        /// <summary>
        /// Filled by the tab loop in BuildUi; SelectSection reads both entries, so it must not run
        /// before that loop.
        /// </summary>
        private readonly Button[] sectionButtons = new Button[2];
        /// <summary>
        /// When true the form starts minimized and out of the taskbar, and OnShown hides it so only
        /// the tray icon remains.
        /// </summary>
        private readonly bool _startHidden;
        /// <summary>
        /// Loaded once in the constructor; each toggle writes its field and calls Save at once.
        /// </summary>
        private readonly CustomerSettings _settings;
        /// <summary>
        /// Decides whether a manual repair clears the spooler in this process or through an
        /// elevated helper run; always false in preview mode.
        /// </summary>
        private readonly bool _isAdmin;

        // header
        private Panel _header;
        private IosLogoBox _logo;
        private Label _lblShop;
        private Label _lblShopSub;
        private IosLicenseBadge _licBadge;
        private IosStatusPill _pill;
        private IosButton _btnTheme;

        /// <summary>
        /// Follows a theme chosen by a hosting window: the own theme button is hidden, the choice
        /// is stored in the settings object without calling Save, and SelectSection runs again
        /// because ApplyTheme does not recolour the tab buttons.
        /// </summary>
        internal void ApplyMasterTheme(bool dark)
        {
            _btnTheme.Visible = false;
            _settings.DarkMode = dark;
            this.ApplyTheme();
            SelectSection(sectionIndex);
        }


        // home
        private TableLayoutPanel _body;
        private TableLayoutPanel _left;
        private TableLayoutPanel _right;
        private IosHeroCard _hero;
        private IosCaption _capPrinters;
        private IosCaption _capCare;
        private TableLayoutPanel _searchRow;
        private IosSearchField _search;
        private FlowLayoutPanel _chips;
        private IosChip _chipAll;
        private IosChip _chipBad;
        private IosCard _listCard;
        private IosPrinterList _list;
        private IosCard _careCard;
        private IosSettingRow _rowAuto;
        private IosSettingRow _rowStartup;
        private IosSettingRow _rowLock;
        private IosSettingRow _rowNotify;
        private IosSettingRow _rowThreshold;
        private TableLayoutPanel _toolsGrid;
        private IosQrMiniCard _qrCard;
        // tray
        private NotifyIcon _tray;
        /// <summary>
        /// Created only outside preview mode and started in OnShown; each tick only asks for a new
        /// snapshot.
        /// </summary>
        private Timer _timer;

        // state
        private Snapshot _snap;
        /// <summary>
        /// Replaced as a whole by each ApplySnapshot; StartRepair captures the list current at
        /// click time so its summary counts the stuck jobs the user saw.
        /// </summary>
        private List<PrinterEval> _evals = new List<PrinterEval>();
        /// <summary>
        /// Set before a snapshot read is queued and cleared in that work item's finally block, so
        /// at most one read runs at a time; volatile because the pool thread clears it.
        /// </summary>
        private volatile bool _refreshing;
        /// <summary>
        /// True from the start of a repair until its completion callback runs on the UI thread;
        /// while set it blocks new repairs, auto-heal, licence notices, user closing and the tray
        /// exit item.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// True only while the manual-repair confirmation dialog is open, so auto-heal and an
        /// upgrade exit wait for the user's answer.
        /// </summary>
        private bool _repairConfirming;
        /// <summary>
        /// Set when an upgrade exit arrives during a repair or its confirmation; the repair
        /// completion callback then exits instead of updating the screen.
        /// </summary>
        private bool _pendingUpgradeExit;
        /// <summary>
        /// Printer named in the last stuck-job balloon; a balloon click takes it once and clears it
        /// before purging. Notify and NotifyLicense clear it so a later, unrelated balloon cannot
        /// start a purge.
        /// </summary>
        private string _balloonStuckPrinter;
        /// <summary>
        /// Recomputed on every RenderState; when true a balloon click opens the shop contact QR and
        /// a warning balloon may be shown.
        /// </summary>
        private bool _needsShop;
        /// <summary>
        /// Previous value of _needsShop, so the shop warning balloon fires only when _needsShop
        /// turns from false to true.
        /// </summary>
        private bool _lastNotifiedProblem;
        /// <summary>
        /// Repair progress from 0 to 3; RenderState clamps it into 1 to 3 before showing it.
        /// </summary>
        private int _busyStep;
        private string _busyTarget = "";
        private bool _filterBad;
        private bool _allowExit;
        /// <summary>
        /// First time each printer was seen holding error or deleting jobs; RunAutoHeal waits
        /// StuckMinutes from this moment before the first balloon. Entries are removed once the
        /// printer is no longer in the Stuck state.
        /// </summary>
        private readonly Dictionary<string, DateTime> _stuckAlertSince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last stuck-job balloon per printer, limiting repeats to one every ten
        /// minutes; cleared together with the matching _stuckAlertSince entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _stuckAlertedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts at MinValue so the first automatic repair is never held back by the three-minute
        /// cool-down in RunAutoHeal.
        /// </summary>
        private DateTime _lastAutoRepair = DateTime.MinValue;
        /// <summary>
        /// RenderState shows the success card with _resultText until this time, which StartRepair
        /// sets two minutes after a repair, but only when no problem is listed.
        /// </summary>
        private DateTime _resultUntil = DateTime.MinValue;
        private string _resultText = "";
        /// <summary>
        /// First time each printer was seen with a job in deleting state; RunAutoHeal starts a full
        /// repair once an entry is at least StuckMinutes old.
        /// </summary>
        private readonly Dictionary<string, DateTime> _stuckSince = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last automatic online or resume attempt per printer, allowing at most one attempt every
        /// five minutes.
        /// </summary>
        private readonly Dictionary<string, DateTime> _softFixAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // home: quick-tool tiles + pinned driverpack share card
        private IosQuickToolTile _tileTest;
        private IosQuickToolTile _tilePurge;
        private IosQuickToolTile _tileHistory;
        private IosShareActionCard _shareCard;

        // header: scan LAN for printers
        private NetworkSearchButton _btnNetworkSearch;

        // licensing (Phase 1)
        private LicenseView _lic = new LicenseView();
        /// <summary>
        /// Licence view for the sharing features; only the network search button and the share card
        /// depend on it.
        /// </summary>
        private LicenseView _shareLic = new LicenseView();
        /// <summary>
        /// Concatenated fields of both licence views; RefreshLicense returns early when a
        /// non-forced call finds it unchanged.
        /// </summary>
        private string _licSig = "";
        private bool _licDialogOpen;
        /// <summary>
        /// Marks the visible balloon as a licence notice, so a click opens the licence dialog
        /// instead of purging a queue or showing the QR.
        /// </summary>
        private bool _balloonLicense;

        // tray icon with a status dot (Phase 1-H)
        private Icon _trayBase;
        /// <summary>
        /// Generated tray icon with a coloured dot; this form owns its native handle and destroys
        /// it when the icon is replaced or the form is disposed.
        /// </summary>
        private Icon _trayDot;
        /// <summary>
        /// ARGB text of the dot currently drawn, empty for none; UpdateTrayDot redraws only when
        /// the key changes.
        /// </summary>
        private string _trayDotKey = "";
        private ToolStripMenuItem _trayLicItem;

        /// <summary>
        /// _subFontLink is built from _subFont with an underline added.
        /// </summary>
        private Font _subFont;
        private Font _subFontLink;

        /// <summary>
        /// Kept in a field so Dispose can remove this exact delegate from the static
        /// LicenseManager.Changed event; a static event holding the handler would otherwise keep a
        /// disposed form reachable.
        /// </summary>
        private readonly EventHandler _licChanged;


        // ---- snapshot / state -------------------------------------------------

        private readonly Dictionary<string, PState> _prevState = new Dictionary<string, PState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts true so a spooler that is already stopped at the first snapshot still counts as
        /// one crash in CountProblems.
        /// </summary>
        private bool _spoolerWasRunning = true;
        /// <summary>
        /// Rebuilt by CountProblems and handed out through LicenseManager.PrinterProvider; the
        /// field is replaced with a new list rather than changed in place, so a reader holding the
        /// old list still sees a complete one.
        /// </summary>
        private volatile List<HeartbeatPrinter> _hbPrinters = new List<HeartbeatPrinter>();

        /// <summary>
        /// Set whenever Updater.HasActivePrinting reports printing in an applied snapshot.
        /// </summary>
        private DateTime _lastPrintActivityUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last snapshot applied on the UI thread.
        /// </summary>
        private DateTime _lastSnapUtc = DateTime.MinValue;


        /// <summary>
        /// Both public constructors pass no preview flag. They serve the stand-alone start
        /// (CustomerProgram.Run), so they also build the tray icon, which a hosted window lacks.
        /// </summary>
        public CustomerForm(bool startHidden) : this(startHidden, null) { }

        public CustomerForm(bool startHidden, string updatedFrom) : this(startHidden, updatedFrom, false) { BuildTray(); }

        /// <summary>
        /// Previous version text after an update; when not null, OnShown reports health and logs
        /// the update six seconds after the window is shown.
        /// </summary>
        private readonly string _updatedFrom;
        private bool _updating;
        /// <summary>
        /// Preview mode builds a static sample window: default settings, no admin check, no licence
        /// hooks, no timer and no tray.
        /// </summary>
        private readonly bool previewOnly;

        /// <summary>
        /// The theme palettes are set before BuildUi so controls are created with the right
        /// colours. In preview mode the constructor returns after filling sample rows, leaving
        /// _timer and _licChanged null; OnShown returns early for preview and Dispose tolerates
        /// both being null.
        /// </summary>
        internal CustomerForm(bool startHidden = false, string updatedFrom = null, bool preview = false)
        {
            previewOnly = preview;
            _startHidden = startHidden;
            _updatedFrom = updatedFrom;
            _settings = previewOnly ? new CustomerSettings() : CustomerSettings.Load();
            _isAdmin = !previewOnly && NativeSpooler.IsAdministrator();
            IosTheme.SetDark(_settings.DarkMode);
            Ui3Theme.SetDarkMode(_settings.DarkMode);

            Text = CustomerBranding.AppTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = IosTheme.Compact ? IosTheme.Px(940, 612) : IosTheme.Px(960, 690);
            MinimumSize = IosTheme.Compact ? IosTheme.Px(860, 612) : IosTheme.Px(880, 690);
            Font = IosTheme.F(9.5f, false);
            // If the icon cannot be extracted from the executable, the form keeps the default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); } catch { }
            _subFont = IosTheme.F(9f, false);
            _subFontLink = new Font(_subFont, FontStyle.Underline);

            BuildUi();
            ApplyTheme();

            if (previewOnly)
            {
                _hero.Tone = IosTone.Warning;
                _hero.StatusIcon = Ui3Icon.Alert;
                _hero.Title = "เครื่องพิมพ์ใบเสร็จมีงานค้าง";
                _hero.Subtitle = "ตัวอย่าง · มีงานรอพิมพ์ 2 งาน";
                _hero.ActionButton.Text = "ซ่อมคิวพิมพ์";
                _pill.SetStatus("ข้อมูลตัวอย่าง", IosTone.Warning);
                _list.SetRows(new List<PrinterRow>
                {
                    new PrinterRow { Name = "Receipt Printer", Detail = "USB · 2 งานในคิว", PillText = "งานค้าง", PillTone = IosTone.Warning },
                    new PrinterRow { Name = "Office Laser", Detail = "LAN · พร้อมพิมพ์", PillText = "พร้อม", PillTone = IosTone.Success }
                }, false);
                // Preview disables the printer column and header; in the care column only the
                // share card stays clickable.
                _left.Enabled = _header.Enabled = false;
                foreach (Control c in _right.Controls) c.Enabled = (c == _shareCard);
                return;
            }

            LoadSettingsIntoUi();
            // The handler posts RefreshLicense(true) through SafeInvoke so the refresh runs on the
            // UI thread whichever thread raises the event, and is skipped once the handle is gone.
            _licChanged = delegate { SafeInvoke(delegate { RefreshLicense(true); }); };
            LicenseManager.Changed += _licChanged;
            // Lets the licence code read the latest heartbeat printer list; Dispose clears it
            // again outside preview mode.
            LicenseManager.PrinterProvider = delegate { return _hbPrinters; };

            _timer = new Timer();
            _timer.Interval = 3000;
            // Each tick only queues a read; TriggerRefresh drops the tick when the previous read
            // is still running.
            _timer.Tick += delegate { TriggerRefresh(); };

            if (_startHidden)
            {
                // The form stays minimized and out of the taskbar until OnShown hides it; OnShown
                // then restores the Normal state so a later ShowFromTray opens it at full size.
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Creates all controls: a hidden header, a two-column grid whose columns are then moved
        /// into two tab pages, the printer list on the left, and the care switches, quick tools and
        /// share card on the right. Every event handler is wired here, and each action handler
        /// checks the relevant licence before it does anything.
        /// </summary>
        private void BuildUi()
        {
            SuspendLayout();

            // ===== header =======================================================
            _header = new Panel();
            _header.Dock = DockStyle.Top;
            _header.Height = IosTheme.Px(IosTheme.Compact ? 64 : 72);
            // Draws a one-pixel separator along the bottom edge of the header.
            _header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(IosTheme.Separator))
                    e.Graphics.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
            };

            _logo = new IosLogoBox();
            _logo.Location = IosTheme.Pt(20, 13);
            _logo.SetImage(CustomerBranding.LoadEmbedded("ShopLogo.png", "shop_logo"));

            _lblShop = new Label();
            _lblShop.AutoSize = true;
            _lblShop.UseMnemonic = false;
            _lblShop.Font = IosTheme.F(12.5f, true);
            _lblShop.Text = "ร้านตัวอย่างไอที";
            _lblShop.Location = IosTheme.Pt(78, 13);

            _lblShopSub = new Label();
            _lblShopSub.AutoSize = true;
            _lblShopSub.UseMnemonic = false;
            _lblShopSub.Font = IosTheme.F(8.75f, false);
            _lblShopSub.Text = "Print Queue Fix " + CustomerBranding.VersionText;
            _lblShopSub.Location = IosTheme.Pt(80, 40);

            _licBadge = new IosLicenseBadge();
            _licBadge.AccessibleName = "สถานะการลงทะเบียน (คลิกเพื่อดูหรือใส่คีย์)";
            _licBadge.SetBadge("กำลังตรวจสอบ...", IosTone.Neutral);

            _licBadge.Click += delegate { ShowLicense(); };

            _pill = new IosStatusPill();
            _pill.SetStatus("กำลังตรวจสอบ", IosTone.Accent);

            _btnTheme = new IosButton();
            _btnTheme.Size = IosTheme.Px(40, 34);
            _btnTheme.Radius = 10;
            _btnTheme.Text = "";
            _btnTheme.Click += delegate { ToggleTheme(); };

            _header.Controls.AddRange(new Control[] { _logo, _lblShop, _lblShopSub, _licBadge, _pill, _btnTheme });
            // Header children are positioned by hand, so every resize recomputes their places.
            _header.Resize += delegate { LayoutHeader(); };

            // ===== body grid & Split into Tabs ===============================================================
            _body = new TableLayoutPanel();
            _body.Dock = DockStyle.Fill;
            _body.Padding = IosTheme.Pad(18, 16, 18, 18);
            _body.ColumnCount = 2;
            _body.RowCount = 1;
            _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 61f));
            _body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
            _body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // ===== left column: printer list ====================================
            _left = new TableLayoutPanel();
            _left.Dock = DockStyle.Fill;
            _left.Margin = IosTheme.Pad(0, 0, 9, 0);
            _left.ColumnCount = 1;
            _left.RowCount = 4;
            _left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Hero row height for the grid layout; the tab layout shortens it further down.
            _left.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(IosTheme.Compact ? 186 : 204)));
            _left.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(40)));
            _left.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(40)));
            _left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _hero = new IosHeroCard();
            _hero.Dock = DockStyle.Fill;
            _hero.Margin = IosTheme.Pad(0, 0, 0, 8);
            _hero.Radius = IosTheme.Px(12);
            // Runs a manual repair only with a valid licence; StartRepair still asks the user to
            // confirm clearing every queue.
            _hero.ActionButton.Click += delegate { if (RequireLicense()) StartRepair(false, "ผู้ใช้กดซ่อม", null); };

            _capPrinters = new IosCaption();
            _capPrinters.Dock = DockStyle.Fill;
            _capPrinters.Margin = IosTheme.Pad(0, 0, 0, 6);
            _capPrinters.Padding = IosTheme.Pad(0, 2, 0, 2);
            _capPrinters.Text = "เครื่องพิมพ์";
            _capPrinters.RightText = "";

            _btnNetworkSearch = new NetworkSearchButton();
            _btnNetworkSearch.Text = "ค้นหาในเครือข่าย";
            _btnNetworkSearch.Icon = Ui3Icon.PrinterSearch;
            _btnNetworkSearch.Radius = IosTheme.Px(9);
            _btnNetworkSearch.Dock = DockStyle.Right;
            _btnNetworkSearch.Width = IosTheme.Px(180);
            _btnNetworkSearch.AccessibleName = "ค้นหาเครื่องพิมพ์ในเครือข่าย";
            // Needs the sharing licence instead of the main one. After the modal dialog closes a
            // refresh is queued so any printer added from it appears without waiting for the
            // timer.
            _btnNetworkSearch.Click += delegate
            {
                if (RequireShareLicense())
                {
                    using (NetworkPrinterDialog dlg = new NetworkPrinterDialog())
                    {
                        SuiteButtons.AttachChild(this, dlg);
                        dlg.ShowDialog(this);
                    }
                    TriggerRefresh();
                }
            };
            _capPrinters.Controls.Add(_btnNetworkSearch);

            _searchRow = new TableLayoutPanel();
            _searchRow.Dock = DockStyle.Fill;
            _searchRow.Margin = new Padding(0);
            _searchRow.ColumnCount = 2;
            _searchRow.RowCount = 1;
            _searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The second column sizes itself to the chips; RenderList sets the first column's
            // width to 100 or 0 percent to show or hide the search box.
            _searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _search = new IosSearchField("ค้นหาชื่อเครื่องหรือห้อง");
            _search.Dock = DockStyle.Fill;
            _search.Margin = IosTheme.Pad(0, 2, 8, 6);
            // Typing re-renders the list from the current _evals without taking a new snapshot.
            _search.Box.TextChanged += delegate { RenderList(); };

            _chips = new FlowLayoutPanel();
            _chips.AutoSize = true;
            _chips.WrapContents = false;
            _chips.Margin = IosTheme.Pad(0, 2, 0, 0);

            _chipAll = new IosChip();
            _chipAll.Text = "ทั้งหมด";
            _chipAll.Selected = true;
            _chipAll.Margin = IosTheme.Pad(0, 0, 6, 0);
            // The chips only flip _filterBad; RenderList resets it to false whenever no printer
            // has a problem.
            _chipAll.Click += delegate { _filterBad = false; RenderList(); };

            _chipBad = new IosChip();
            _chipBad.DangerStyle = true;
            _chipBad.Margin = new Padding(0);
            _chipBad.Click += delegate { _filterBad = true; RenderList(); };

            _chips.Controls.Add(_chipAll);
            _chips.Controls.Add(_chipBad);

            _searchRow.Controls.Add(_search, 0, 0);
            _searchRow.Controls.Add(_chips, 1, 0);

            _listCard = new IosCard();
            _listCard.Dock = DockStyle.Fill;
            _listCard.Margin = new Padding(0);
            _listCard.Padding = IosTheme.Pad(0, 7, 0, 7);

            _list = new IosPrinterList();
            _list.Dock = DockStyle.Fill;
            _list.RowClicked += delegate(string n) { SetMainPrinter(n); };
            _list.RowRightClicked += ShowRowMenu;
            _list.RowPurgeClicked += delegate(string n) { PurgeQueue(n); };
            _list.RowTestClicked += delegate(string n) { PrintTestPage(n); };
            _listCard.Controls.Add(_list);

            _left.Controls.Add(_hero, 0, 0);
            _left.Controls.Add(_capPrinters, 0, 1);
            _left.Controls.Add(_searchRow, 0, 2);
            _left.Controls.Add(_listCard, 0, 3);

            // ===== right Section: control cards ==
            _right = new TableLayoutPanel();
            _right.Dock = DockStyle.Fill;
            _right.Margin = IosTheme.Pad(9, 0, 0, 0);
            _right.ColumnCount = 1;
            _right.RowCount = 7;
            _right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // 0 caption / 1 settings card / 2 caption / 3 tools grid / 4 share card
            _right.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(IosTheme.Compact ? 26 : 30))); // 0 caption
            // Tall enough for the five setting rows plus the card's vertical padding.
            _right.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(5 * IosTheme.RowH + 14)));         // 1 settings card
            _right.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(IosTheme.Compact ? 26 : 32)));    // 2 caption
            _right.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(IosTheme.Compact ? 80 : 92)));  // 3 tools grid
            _right.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(IosTheme.Compact ? 50 : 56)));  // 4 share card
            _right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));                      // 5 spacer
            // This last row is removed again when the care column moves into its scroll panel.
            _right.RowStyles.Add(new RowStyle(SizeType.Absolute, IosTheme.Px(IosTheme.Compact ? 98 : 110))); // 6 removed for the tab layout

            _capCare = new IosCaption();
            _capCare.Dock = DockStyle.Fill;
            _capCare.Margin = IosTheme.Pad(0, 0, 0, 4);
            _capCare.Text = "การดูแลอัตโนมัติ";

            _careCard = new IosCard();
            _careCard.Dock = DockStyle.Fill;
            _careCard.Margin = new Padding(0);
            _careCard.Padding = IosTheme.Pad(0, 8, 0, 8);

            _rowAuto = new IosSettingRow("ซ่อมอัตโนมัติ", Ui3Icon.ShieldCheck, Color.FromArgb(29, 158, 117), true);
            _rowStartup = new IosSettingRow("เปิดพร้อม Windows", Ui3Icon.Online, Color.FromArgb(55, 138, 221), true);
            _rowLock = new IosSettingRow("ล็อกเครื่องหลัก", Ui3Icon.Star, Color.FromArgb(127, 119, 221), true);
            _rowNotify = new IosSettingRow("แจ้งเตือนมุมจอ", Ui3Icon.Bell, Color.FromArgb(216, 90, 48), true);
            _rowThreshold = new IosSettingRow("เตือน/ซ่อมงานค้างเกิน", Ui3Icon.Queue, Color.FromArgb(136, 135, 128), false);

            // rows are docked inside the padded card
            _rowThreshold.Click += delegate { if (_rowThreshold.Locked) { ShowLicense(); return; } CycleThreshold(); };
            // These rows react to a click only when locked, by opening the licence dialog; their
            // switches handle the actual changes.
            _rowAuto.Click += delegate { if (_rowAuto.Locked) ShowLicense(); };
            _rowStartup.Click += delegate { if (_rowStartup.Locked) ShowLicense(); };
            _rowLock.Click += delegate { if (_rowLock.Locked) ShowLicense(); };
            _rowNotify.Click += delegate { if (_rowNotify.Locked) ShowLicense(); };
            IosSettingRow[] rows = new[] { _rowAuto, _rowStartup, _rowLock, _rowNotify, _rowThreshold };
            // Top-docked controls are laid out from the end of the collection, so adding them in
            // reverse puts _rowAuto at the top and _rowThreshold at the bottom; only the top row
            // is drawn without a separator.
            for (int i = rows.Length - 1; i >= 0; i--)
            {
                rows[i].Dock = DockStyle.Top;
                rows[i].ShowSeparator = i > 0;
                _careCard.Controls.Add(rows[i]);
            }

            // Without a licence the switch is put back silently, so this handler does not run a
            // second time, and RequireLicense opens the licence dialog; otherwise the setting is
            // saved at once and the hero card redrawn.
            _rowAuto.Switch.CheckedChanged += delegate
            {
                if (!RequireLicense()) { _rowAuto.Switch.SetCheckedSilently(_settings.AutoFix); return; }
                _settings.AutoFix = _rowAuto.Switch.Checked; _settings.Save(); RenderState();
            };
            // Passive notifications only.
            _rowNotify.Switch.CheckedChanged += delegate
            {
                if (!RequireLicense()) { _rowNotify.Switch.SetCheckedSilently(_settings.Notify); return; }
                _settings.Notify = _rowNotify.Switch.Checked; _settings.Save();
            };
            _rowStartup.Switch.CheckedChanged += delegate
            {
                if (!RequireLicense()) { _rowStartup.Switch.SetCheckedSilently(_settings.StartWithWindows); return; }
                ApplyStartupSetting(_rowStartup.Switch.Checked, true);
            };
            // The lock switch changes a system setting through ApplyLockSetting, which puts the
            // switch back when that change fails.
            _rowLock.Switch.CheckedChanged += delegate
            {
                if (!RequireLicense()) { _rowLock.Switch.SetCheckedSilently(_settings.LockDefault); return; }
                ApplyLockSetting(_rowLock.Switch.Checked);
            };

            Panel qGap = new Panel();
            qGap.Dock = DockStyle.Fill;
            qGap.Margin = new Padding(0);

            IosCaption capTools = new IosCaption();
            capTools.Dock = DockStyle.Fill;
            capTools.Margin = IosTheme.Pad(0, 0, 0, 4);
            capTools.Text = "เครื่องมือด่วน";

            _toolsGrid = new TableLayoutPanel();
            _toolsGrid.Dock = DockStyle.Fill;
            _toolsGrid.Margin = new Padding(0);
            _toolsGrid.Padding = new Padding(0);
            _toolsGrid.ColumnCount = 3;
            _toolsGrid.RowCount = 1;
            _toolsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            _toolsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            _toolsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            _toolsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _tileTest = new IosQuickToolTile("พิมพ์ทดสอบ", "8 ชุดของร้าน", Ui3Icon.TestPage, IosTone.Accent);
            _tileTest.Dock = DockStyle.Fill;
            _tileTest.Margin = IosTheme.Pad(0, 0, 5, 0);
            // A null name lets PrintTestPage preselect the current default printer.
            _tileTest.Click += delegate { PrintTestPage(null); };

            _tilePurge = new IosQuickToolTile("ล้างคิวหลัก", "เคลียร์งานค้าง", Ui3Icon.Trash, IosTone.Danger);
            _tilePurge.Dock = DockStyle.Fill;
            _tilePurge.Margin = IosTheme.Pad(3, 0, 3, 0);
            // A null name makes PurgeQueue target the default printer, or show a message when
            // there is none.
            _tilePurge.Click += delegate { PurgeQueue(null); };

            _tileHistory = new IosQuickToolTile("ประวัติซ่อม", "ดูย้อนหลัง", Ui3Icon.Refresh, IosTone.Neutral);
            _tileHistory.Dock = DockStyle.Fill;
            _tileHistory.Margin = IosTheme.Pad(5, 0, 0, 0);
            _tileHistory.Click += delegate { ShowHistory(); };

            _toolsGrid.Controls.Add(_tileTest, 0, 0);
            _toolsGrid.Controls.Add(_tilePurge, 1, 0);
            _toolsGrid.Controls.Add(_tileHistory, 2, 0);

            _shareCard = new IosShareActionCard();
            _shareCard.Dock = DockStyle.Fill;
            _shareCard.Margin = IosTheme.Pad(0, 6, 0, 0);
            _shareCard.AccessibleName = "แชร์ปริ้นเตอร์ในออฟฟิศ (คีย์เสริมแยกอิสระ)";
            // The share card calls the host-supplied sharing delegate with no licence check here.
            _shareCard.Click += delegate { ShowPrinterSharing(); };

            _right.Controls.Add(_capCare, 0, 0);
            _right.Controls.Add(_careCard, 0, 1);
            _right.Controls.Add(capTools, 0, 2);
            _right.Controls.Add(_toolsGrid, 0, 3);
            _right.Controls.Add(_shareCard, 0, 4);
            _right.Controls.Add(qGap, 0, 5);

            _body.Controls.Add(_left, 0, 0);
            _body.Controls.Add(_right, 1, 0);

            // tabs
            Panel leftPanel = new Panel() { Dock = DockStyle.Fill };
            // The care column is docked Top inside an auto-scroll panel with a minimum height, so
            // a short window scrolls it instead of squeezing its fixed-height rows.
            Panel rightScroll = new Panel() { Dock = DockStyle.Fill, AutoScroll = true };
            
            _right.Dock = DockStyle.Top;
            // Removing the last row style and lowering RowCount leaves six rows, matching the six
            // controls added above.
            _right.RowStyles.RemoveAt(6);
            _right.RowCount = 6;
            _right.MinimumSize = new Size(0, IosTheme.Px(490));
            
            // Adding _left and the scroll panel to the page panel moves them out of _body, which
            // is left empty.
            rightScroll.Controls.Add(_right);
            leftPanel.Controls.Add(rightScroll);
            leftPanel.Controls.Add(_left);

            FlowLayoutPanel secTabs = new FlowLayoutPanel() { Name = "PageTabs", Dock = DockStyle.Top, Height = IosTheme.Px(52), WrapContents = false };
            // Builds the two tab buttons; page copies i because anonymous delegates in a for loop
            // share the loop variable, and each click must pass its own index.
            for (int i = 0; i < 2; i++)
            {
                int page = i;
                Button b = new Button()
                {
                    Text = i == 0 ? "เครื่องพิมพ์และคิวงาน" : "การดูแลและเครื่องมือ",
                    Width = IosTheme.Px(168), Height = IosTheme.Px(38),
                    FlatStyle = FlatStyle.Flat, Font = IosTheme.F(10f, true),
                    Margin = IosTheme.Pad(0, 4, 8, 6)
                };
                b.Click += delegate { SelectSection(page); };
                sectionButtons[i] = b;
                secTabs.Controls.Add(b);
            }
            // The tab layout gives the hero card a shorter fixed row.
            _left.RowStyles[0].Height = IosTheme.Px(154);
            
            this.Controls.Add(leftPanel);
            this.Controls.Add(secTabs);
            SelectSection(0);

            // _body is never added to the form after its children move out, so nothing else would
            // dispose it; this handler does.
            this.Disposed += delegate { _body.Dispose(); };
            
            // The header is still created, themed and positioned because its pill, licence badge
            // and subline are updated throughout the class.
            Controls.Add(_header);
            // For the suite look, this header is not shown; the hub bar holds this info.
            _header.Visible = false;

            // Double buffering for the containers reduces flicker when the list and cards repaint
            // every few seconds.
            foreach (Control c in new Control[] { _body, _left, _right, _searchRow, _chips, _toolsGrid, qGap, _header })
                IosTheme.EnableDoubleBuffer(c);

            ResumeLayout(true);
            LayoutHeader();
        }

        private IosButton MakePlainButton(string text, Ui3Icon icon)
        {
            IosButton b = new IosButton();
            b.Text = text;
            b.Icon = icon;
            b.Height = IosTheme.Px(38);
            b.Radius = 11;
            b.Margin = IosTheme.Pad(0, 0, 8, 0);
            return b;
        }

        private void LayoutHeader()
        {
            // Skips calls made before BuildUi has created the header.
            if (_header == null) return;
            // Header layout: logo on the left, shop text beside it with the license chip
            // next to the subline; status pill + theme button on the right edge.
            _btnTheme.Location = new Point(_header.Width - _btnTheme.Width - IosTheme.Px(20), (_header.Height - _btnTheme.Height) / 2);
            // The theme button sits 20 units from the right edge and the status pill 10 units to
            // its left, both centred vertically.
            _pill.Location = new Point(_btnTheme.Left - _pill.Width - IosTheme.Px(10), (_header.Height - _pill.Height) / 2);

            _logo.Location = new Point(IosTheme.Px(20), (_header.Height - _logo.Height) / 2);

            // The subline row is as tall as the taller of the version label and the licence badge,
            // so both can be centred inside it. Example at a scale where Px returns its input:
            // name 22, subline row 24, gap 3 gives a block of 49, so in a 72 header blockTop is
            // (72 - 49) / 2 = 11.
            int subHeight = Math.Max(_lblShopSub.PreferredHeight, _licBadge != null ? _licBadge.Height : 0);
            int blockHeight = _lblShop.PreferredHeight + IosTheme.Px(3) + subHeight;
            int blockTop = (_header.Height - blockHeight) / 2;
            _lblShop.Location = new Point(_logo.Right + IosTheme.Px(12), blockTop);
            int subTop = blockTop + _lblShop.PreferredHeight + IosTheme.Px(3);
            _lblShopSub.Location = new Point(_logo.Right + IosTheme.Px(13), subTop + (subHeight - _lblShopSub.PreferredHeight) / 2);
            if (_licBadge != null)
                _licBadge.Location = new Point(_lblShopSub.Right + IosTheme.Px(8), subTop + (subHeight - _licBadge.Height) / 2);
        }

        private void ApplyTheme()
        {
            IosTheme.SetDark(_settings.DarkMode);
            Ui3Theme.SetDarkMode(_settings.DarkMode);
            BackColor = IosTheme.Canvas;

            _body.BackColor = IosTheme.Canvas;
            _left.BackColor = IosTheme.Canvas;
            _right.BackColor = IosTheme.Canvas;
            _searchRow.BackColor = IosTheme.Canvas;
            _chips.BackColor = IosTheme.Canvas;
            if (_toolsGrid != null) _toolsGrid.BackColor = IosTheme.Canvas;
            // cards like transparent; any squared cell behind a Card would bleed its own corner wash
            foreach (Control c in _left.Controls) if (!(c is IosCard)) c.BackColor = IosTheme.Canvas;
            foreach (Control c in _right.Controls) if (!(c is IosCard)) c.BackColor = IosTheme.Canvas;

            _header.BackColor = Ui3Theme.SurfaceSubtle;
            _lblShop.ForeColor = IosTheme.TextPrimary;
            _lblShopSub.ForeColor = IosTheme.TextSecondary;
            _lblShop.BackColor = _header.BackColor;
            _lblShopSub.BackColor = _header.BackColor;
            _btnTheme.Icon = _settings.DarkMode ? Ui3Icon.Sun : Ui3Icon.Moon;

            _search.ApplyTheme();
            UpdateSubline();

            // The title bar can only be styled once a window handle exists; OnHandleCreated covers
            // a handle created later.
            if (IsHandleCreated) Ui3Theme.ApplyWin11TitleBar(Handle);
            InvalidateAll(this);
        }

        private static void InvalidateAll(Control c)
        {
            c.Invalidate();
            foreach (Control child in c.Controls) InvalidateAll(child);
        }

        private void ToggleTheme()
        {
            _settings.DarkMode = !_settings.DarkMode;
            _settings.Save();
            ApplyTheme();
        }

        private void LoadSettingsIntoUi()
        {
            _rowAuto.Switch.SetCheckedSilently(_settings.AutoFix);
            _rowNotify.Switch.SetCheckedSilently(_settings.Notify);
            _rowStartup.Switch.SetCheckedSilently(_settings.StartWithWindows);
            bool lockOn = _settings.LockDefault;
            try { lockOn = NetworkAndFixService.GetSharedPrinterFixStatus().WindowsManageDefaultDisabled; } catch { }
            _rowLock.Switch.SetCheckedSilently(lockOn);
            UpdateThresholdText();
        }

        private void UpdateThresholdText()
        {
            _rowThreshold.ValueText = _settings.StuckMinutes + " นาที";
            _rowThreshold.Invalidate();
        }

        private void CycleThreshold()
        {
            if (!RequireLicense()) return;
            int[] steps = { 2, 5, 10, 15 };
            int next = steps[0];
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] > _settings.StuckMinutes) { next = steps[i]; break; }
            }
            _settings.StuckMinutes = next;
            _settings.Save();
            UpdateThresholdText();
        }

        // ---- WinForms lifecycle ----------------------------------------------

        protected override void OnSystemColorsChanged(EventArgs e)
        {
            // A system colour change reapplies the title bar style for the current theme.
            base.OnSystemColorsChanged(e);
            if (IsHandleCreated) Ui3Theme.ApplyWin11TitleBar(Handle);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui3Theme.ApplyWin11TitleBar(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            // Preview windows never poll. A hidden start hides the window and restores the Normal
            // state; the first refresh runs at once instead of after the first timer tick, and the
            // licence view is forced to refresh.
            base.OnShown(e);
            if (previewOnly) return;
            if (_startHidden)
            {
                Hide();
                WindowState = FormWindowState.Normal;
            }
            TriggerRefresh();
            _timer.Start();
            RefreshLicense(true);

            if (_updatedFrom != null)
            {
                // One-shot timer that fires six seconds after showing: it reports the update as
                // healthy, logs the version change in the history, and clears the licence balloon
                // flag so a click on the update balloon is not taken for a licence notice.
                Timer updTimer = new Timer();
                updTimer.Interval = 6000;
                updTimer.Tick += delegate
                {
                    updTimer.Stop(); updTimer.Dispose();
                    Updater.ReportHealthy(_updatedFrom);
                    CustomerSettings.AddHistory("อัปเดตโปรแกรม v" + _updatedFrom + " → v" + Updater.CurrentVersion);
                    if (_tray != null)
                    {
                        _balloonLicense = false;
                        try { _tray.ShowBalloonTip(6000, "Print Queue Fix อัปเดตเป็น " + CustomerBranding.VersionText + " แล้ว", "ไม่ต้องทำอะไร โปรแกรมทำงานต่อตามปกติ", ToolTipIcon.Info); } catch { }
                    }
                };
                updTimer.Start();
            }
            // The startup switch is hidden every time the window is shown, so its row never
            // appears in the care card.
            _rowStartup.Visible = false;  // startup registration is owner-managed only
        }

        public void ShowFromTray()
        {
            // A window that started hidden was removed from the taskbar, so showing it from the
            // tray puts it back first.
            ShowInTaskbar = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }


        public void RequestUpgradeExit()
        {
            // A repair in progress or an open repair confirmation defers the exit; the repair
            // completion callback calls ExitForUpgradeNow once the repair ends.
            if (_busy || _repairConfirming)
            {
                _pendingUpgradeExit = true;
                return;
            }

            ExitForUpgradeNow();
        }

        private void ExitForUpgradeNow()
        {
            // _allowExit must be set because Close from code reaches OnFormClosing as a user
            // close, which would otherwise only hide the window. The single-instance lock is
            // released before closing so a new process can start.
            _pendingUpgradeExit = false;
            _allowExit = true;
            if (_timer != null) _timer.Stop();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            CustomerProgram.ReleaseSingleInstance();
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While a repair runs, user and application-exit closes are cancelled with a message;
            // other close reasons such as a Windows shutdown pass through.
            if ((e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.ApplicationExitCall) && _busy)
            {
                e.Cancel = true;
                CareDialog.Ask(this, "กำลังซ่อมเครื่องพิมพ์", "รอให้ซ่อมเสร็จก่อนแล้วลองอีกครั้ง (ไม่เกิน 1 นาที)", "ปิด", null);
                return;
            }

            // A user close without _allowExit only hides the window to the tray; the tray hint
            // balloon is shown once, remembered in the settings.
            if (e.CloseReason == CloseReason.UserClosing && !_allowExit)
            {
                e.Cancel = true;
                Hide();
                if (!_settings.TrayHintShown && _tray != null)
                {
                    _tray.ShowBalloonTip(5000, "Print Queue Fix ยังทำงานอยู่",
                        "โปรแกรมย่ออยู่ที่มุมขวาล่าง และยังคอยซ่อมเครื่องพิมพ์ให้อัตโนมัติ", ToolTipIcon.Info);
                    _settings.TrayHintShown = true;
                    _settings.Save();
                }
                return;
            }

            // A real close stops polling and removes the tray icon so it does not linger in the
            // notification area.
            if (_timer != null) _timer.Stop();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            base.OnFormClosing(e);
        }

        private void BuildTray()
        {
            // The tray menu repeats the main actions; repairs and test pages still pass their own
            // licence checks.
            _tray = new NotifyIcon();
            _tray.Text = "Print Queue Fix " + CustomerBranding.VersionText + " — ร้านตัวอย่างไอที";
            try { _trayBase = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); }
            catch { _trayBase = SystemIcons.Application; }
            _tray.Icon = _trayBase;  // must be non-null or the balloon is dropped
            _tray.Visible = true;
            _tray.DoubleClick += delegate { ShowFromTray(); };
            // A balloon click opens the window and then, in order of priority, shows the licence
            // dialog for a licence balloon, purges the printer named by a stuck-job balloon
            // (PurgeQueue still asks for confirmation), or shows the shop QR when the problems
            // call for the shop.
            _tray.BalloonTipClicked += delegate
            {
                ShowFromTray();
                if (_balloonLicense) { ShowLicense(); return; }
                if (!string.IsNullOrEmpty(_balloonStuckPrinter))
                {
                    // The name is taken and cleared before purging so the same balloon can start
                    // only one purge.
                    string p = _balloonStuckPrinter;
                    _balloonStuckPrinter = null;
                    PurgeQueue(p);
                }
                else if (_needsShop) ShowQrZoom();
            };

            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("เปิดหน้าต่าง " + "Print Queue Fix", null, delegate { ShowFromTray(); });
            m.Items.Add("ซ่อมเครื่องพิมพ์ตอนนี้", null, delegate { if (RequireLicense()) StartRepair(false, "ผู้ใช้กดซ่อมจากมุมจอ", null); });
            m.Items.Add("พิมพ์หน้าทดสอบ…", null, delegate { PrintTestPage(null); });
            m.Items.Add("แชร์ปริ้นเตอร์…", null, delegate { ShowFromTray(); ShowPrinterSharing(); });
            m.Items.Add("แจ้งซ่อมผ่าน Line (QR)", null, delegate { ShowFromTray(); ShowQrZoom(); });
            _trayLicItem = new ToolStripMenuItem("ลงทะเบียน / ข้อมูลคีย์", null, delegate { ShowLicense(); });
            m.Items.Add(_trayLicItem);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("ออกจากโปรแกรม", null, delegate
            {
                // Exiting from the tray is refused while a repair runs, matching the busy check in
                // OnFormClosing.
                if (_busy) { MessageBox.Show("กำลังซ่อมเครื่องพิมพ์อยู่ กรุณารอให้เสร็จก่อน", CustomerBranding.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                _allowExit = true;
                Close();
            });
            _tray.ContextMenuStrip = m;
        }

        // ---- helpers ----------------------------------------------------------

        private void SafeInvoke(MethodInvoker action)
        {
            // Posts the action to the UI thread without waiting. Calls made before the handle
            // exists or after disposal are dropped, disposal is checked again when the action
            // runs, and an InvalidOperationException from BeginInvoke during teardown is ignored.
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) action(); }));
            }
            catch (InvalidOperationException) { }
        }

        private void Notify(string title, string text, ToolTipIcon icon)
        {
            // Balloon notifications are passive only. They cannot enter, select,
            // click, or repair a printer. Keep the clicked target empty so stale
            // callbacks from older versions cannot trigger printer actions.
            if (!_settings.Notify || _tray == null) return;
            // Respects the notification setting, and clears both balloon click targets so a click
            // on this balloon only opens the window or the QR.
            _balloonLicense = false;
            _balloonStuckPrinter = null;
            try { _tray.ShowBalloonTip(6000, title, text, icon); } catch { }
        }

        internal static string BuildStuckJobAlert(string printerName, int stuckJobs, int minutes)
        {
            // Uses invariant formatting for the counts and falls back to a generic printer word
            // when the name is null.
            return String.Format(CultureInfo.InvariantCulture,
                "ค้าง {0} งานเกิน {1} นาทีบน {2} — แตะเพื่อล้างคิวเฉพาะเครื่องนี้ (ไม่กระทบเครื่องอื่น)",
                stuckJobs, minutes, printerName ?? "เครื่องพิมพ์");
        }

        private static Snapshot TakeSnapshot()
        {
            Snapshot s = new Snapshot();
            List<DriverAnalysis> a; s.Printers = PrinterService.GetPrinters(out a);
            s.Jobs = PrinterService.GetPrintJobs(null);
            s.Spooler = PrinterService.GetSpoolerStatus();
            s.Time = DateTime.Now;
            return s;
        }

        private void TriggerRefresh()
        {
            // A second request while a read is running is simply dropped; the timer asks again
            // three seconds later.
            if (_refreshing) return;
            _refreshing = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Snapshot s = null;
                // The flag is cleared in finally before the result is posted, so a failed read
                // never blocks later refreshes, and a failed read leaves the screen as it was.
                try { s = TakeSnapshot(); }
                catch { }
                finally { _refreshing = false; }
                if (s != null) SafeInvoke(delegate { ApplySnapshot(s); });
            });
        }

        private static string HardwareLabel(PrinterInfo p)
        {
            if (p.DetectedErrorState == 4) return "กระดาษหมด";
            if (p.DetectedErrorState == 6) return "หมึกหมด";
            if (p.DetectedErrorState == 7) return "ฝาเครื่องเปิดอยู่";
            if (p.DetectedErrorState == 8) return "กระดาษติด";
            if (p.DetectedErrorState == 9) return "ออฟไลน์";
            if (p.DetectedErrorState == 10) return "ต้องซ่อมบำรุง";
            if (p.ExtendedPrinterStatus == 7 || p.PrinterStatus == 7) return "ออฟไลน์";
            if (p.ExtendedPrinterStatus == 9) return "ผิดพลาด";
            return null;
        }

        private static List<PrinterEval> Evaluate(Snapshot s)
        {
            List<PrinterEval> evals = new List<PrinterEval>();
            foreach (PrinterInfo p in s.Printers)
            {
                PrinterEval ev = new PrinterEval();
                ev.Info = p;
                ev.Origin = DriverOriginInfo.For(p);
                int stuck = 0, jobs = 0;
                foreach (PrintJobInfo j in s.Jobs)
                {
                    // Jobs are matched to printers by name, ignoring case.
                    if (!String.Equals(j.PrinterName, p.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    jobs++;
                    if (j.IsError || j.IsDeleting) stuck++;
                }
                // When no listed job matches this printer, the printer's own JobCount is used;
                // stuck jobs are counted only from listed jobs.
                if (jobs == 0) jobs = p.JobCount;
                ev.StuckJobs = stuck;
                string hw = p.IsVirtualPrinter ? null : HardwareLabel(p);
                if (hw != null) { ev.State = PState.Hardware; ev.Pill = hw; }
                else if (!p.IsVirtualPrinter && (p.IsWorkOffline || p.IsPaused))
                    { ev.State = PState.SoftOffline; ev.Pill = p.IsPaused ? "หยุดชั่วคราว" : "ออฟไลน์"; }
                // A stuck job needs attention even when it is not the "current default".
                else if (stuck > 0) { ev.State = PState.Stuck; ev.Pill = "งานค้าง " + stuck + " งาน"; }
                else if (jobs > 0) { ev.State = PState.Queue; ev.Pill = "คิวรอ " + jobs + " งาน"; }
                else { ev.State = PState.Ok; ev.Pill = "พร้อม"; }
                evals.Add(ev);
            }
            return evals;
        }

        private static bool IsProblem(PrinterEval e)
        {
            return e.State == PState.Hardware || e.State == PState.SoftOffline || e.State == PState.Stuck;
        }

        private static string PrinterDetail(PrinterInfo p)
        {
            if (!String.IsNullOrEmpty(p.Location)) return p.Location.Trim();
            if (!String.IsNullOrEmpty(p.Comment)) return p.Comment.Trim();
            if (p.IsVirtualPrinter) return "เครื่องพิมพ์เสมือน";
            switch (p.PortKind)
            {
                case PortKind.Usb: return "เชื่อมต่อผ่านสาย USB";
                case PortKind.TcpIp: return String.IsNullOrEmpty(p.HostAddress) ? "เครื่องพิมพ์เครือข่าย" : "เครือข่าย " + p.HostAddress;
                case PortKind.Wsd: return "เครื่องพิมพ์เครือข่าย (WSD)";
                case PortKind.SharedNetwork: return "แชร์จากเครื่องอื่น";
                default: return "เครื่องพิมพ์";
            }
        }

        private void ApplySnapshot(Snapshot s)
        {
            _snap = s;
            _lastSnapUtc = DateTime.UtcNow;
            if (Updater.HasActivePrinting(s.Printers, s.Jobs)) _lastPrintActivityUtc = DateTime.UtcNow;
            _evals = Evaluate(s);
            DateTime now = DateTime.Now;

            // Per-snapshot sets of printers with a deleting job and printers in the Stuck state;
            // timer entries for printers missing from these sets are removed below.
            HashSet<string> nowDeleting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> nowStuckAlert = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PrinterEval ev in _evals)
            {
                bool deleting = false;
                foreach (PrintJobInfo j in s.Jobs)
                    if (j.IsDeleting && String.Equals(j.PrinterName, ev.Info.Name, StringComparison.OrdinalIgnoreCase))
                    { deleting = true; break; }
                if (deleting)
                {
                    nowDeleting.Add(ev.Info.Name);
                    // The first-seen time is kept across snapshots, so the age of a deleting job
                    // counts from its first sighting.
                    if (!_stuckSince.ContainsKey(ev.Info.Name)) _stuckSince[ev.Info.Name] = now;
                }
                // Any trapped PRINT job on a healthy-looking or paused/default
                // printer should become visible and, when enabled, eligible for
                // automatic recovery after the configured delay.
                if (ev.State == PState.Stuck && ev.StuckJobs > 0)
                {
                    nowStuckAlert.Add(ev.Info.Name);
                    if (!_stuckAlertSince.ContainsKey(ev.Info.Name)) _stuckAlertSince[ev.Info.Name] = now;
                }
            }
            // Keys are collected first because a Dictionary cannot be changed while its keys are
            // being enumerated.
            List<string> gone = new List<string>();
            foreach (string k in _stuckSince.Keys) if (!nowDeleting.Contains(k)) gone.Add(k);
            foreach (string k in gone) _stuckSince.Remove(k);

            List<string> goneAlert = new List<string>();
            foreach (string k in _stuckAlertSince.Keys) if (!nowStuckAlert.Contains(k)) goneAlert.Add(k);
            // The last-alert time is dropped together with the first-seen time, so a new stuck
            // episode alerts after StuckMinutes instead of after the ten-minute repeat gap.
            foreach (string k in goneAlert) { _stuckAlertSince.Remove(k); _stuckAlertedAt.Remove(k); }

            CountProblems(s);
            // A non-forced licence refresh only redraws when some licence field changed.
            RefreshLicense(false);
            if (Updater.StagedVersion != null) TryApplyUpdate();
            RenderList();
            RenderState();
            RunAutoHeal();
        }

        private void RenderList()
        {
            List<PrinterRow> rows = new List<PrinterRow>();
            string f = _search.Box.Text.Trim();

            int realCount = 0, virtualCount = 0, badCount = 0;
            foreach (PrinterEval e in _evals)
            {
                if (e.Info.IsVirtualPrinter) virtualCount++; else realCount++;
                if (IsProblem(e)) badCount++;
            }
            // When no printer has a problem the filter is switched off, so the list cannot stay
            // empty behind a hidden problem chip.
            if (badCount == 0) _filterBad = false;

            foreach (PrinterEval e in _evals)
            {
                PrinterInfo p = e.Info;
                string detail = PrinterDetail(p);
                // A printer stays when its name or its detail text contains the search text,
                // compared with current-culture case-insensitive matching.
                if (f.Length > 0
                    && p.Name.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0
                    && detail.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                if (_filterBad && !IsProblem(e)) continue;

                PrinterRow r = new PrinterRow();
                r.Name = p.Name;
                r.Detail = detail;
                r.PillText = e.Pill;
                r.IsDefault = p.IsDefault;
                r.IsVirtual = p.IsVirtualPrinter;
                r.BrandKey = PrinterBrandBadge.ResolveBrand(p);
                r.PortKind = p.PortKind;
                switch (e.State)
                {
                    // Ranks follow severity: Hardware 40, SoftOffline 35, Stuck 30, Queue 10, Ok
                    // 0, plus 5 for the default printer. Example: a default printer with a waiting
                    // queue gets 15, above any other Ok printer at 0 and below any stuck printer
                    // at 30.
                    case PState.Hardware: r.PillTone = IosTone.Danger; r.Rank = 40; break;
                    case PState.SoftOffline: r.PillTone = IosTone.Danger; r.Rank = 35; break;
                    case PState.Stuck: r.PillTone = IosTone.Warning; r.Rank = 30; break;
                    case PState.Queue: r.PillTone = IosTone.Accent; r.Rank = 10; break;
                    default: r.PillTone = IosTone.Success; r.Rank = 0; break;
                }
                if (r.IsDefault) r.Rank += 5;
                // ยี่ห้อไดรเวอร์ (Phase 2) — logo / ป้ายเท็จ-ไม่ตรงรุ่น-สาเหตุคอขวด
                if (e.Origin != null && !p.IsVirtualPrinter && e.Origin.ListText.Length > 0)
                {
                    r.Badge = e.Origin.ListText;
                    r.BadgeTone = e.Origin.Tone;
                }
                rows.Add(r);
            }

            // The empty-list message tells apart no printers at all from no printer matching the
            // search.
            _list.EmptyText = _evals.Count == 0 ? "ยังไม่พบเครื่องพิมพ์ในเครื่องนี้" : "ไม่พบเครื่องพิมพ์ที่ค้นหา";
            _list.SetRows(rows, f.Length > 0);

            _capPrinters.Secondary = String.Format(CultureInfo.InvariantCulture, "  ·  {0} เครื่อง", realCount);
            _capPrinters.Invalidate();

            // The search box appears with more than six real printers, or whenever search text
            // exists so it can still be cleared; the whole row collapses when neither the search
            // box nor the problem chip is needed.
            bool needFilter = (realCount > 6 || f.Length > 0);
            _search.Visible = needFilter;
            _searchRow.ColumnStyles[0].Width = needFilter ? 100f : 0f;
            _chipBad.Visible = (badCount > 0);
            _chipBad.Text = "มีปัญหา (" + badCount + ")";
            _chipAll.Selected = !_filterBad;
            _chipBad.Selected = _filterBad;
            _chipAll.Invalidate(); _chipBad.Invalidate();

            bool showSearchRow = needFilter || badCount > 0;
            _left.RowStyles[2].Height = showSearchRow ? IosTheme.Px(40) : 0;
        }

        private void RenderState()
        {
            if (_snap == null) return;

            List<PrinterEval> problems = new List<PrinterEval>();
            int realOk = 0, real = 0;
            foreach (PrinterEval e in _evals)
            {
                if (!e.Info.IsVirtualPrinter)
                {
                    real++;
                    if (!IsProblem(e)) realOk++;
                }
                if (IsProblem(e)) problems.Add(e);
            }
            // Sorts problems by descending state value, so hardware problems are named first in
            // the title and subtitle.
            problems.Sort(delegate(PrinterEval a, PrinterEval b) { return ((int)b.State).CompareTo((int)a.State); });

            string now = _snap.Time.ToString("HH:mm");
            _needsShop = false;
            _hero.ProgressStep = 0;
            _hero.ActionButton.Enabled = !_busy;

            if (_busy)
            {
                _hero.Tone = IosTone.Warning;
                _hero.StatusIcon = Ui3Icon.Refresh;
                _hero.Title = "กำลังซ่อมให้อัตโนมัติ";
                _hero.Subtitle = "ไม่ต้องทำอะไร รอสักครู่" + (_busyTarget.Length > 0 ? " · " + _busyTarget : "");
                _hero.ProgressStep = Math.Max(1, _busyStep);
                string[] stepNames = { "หยุดระบบพิมพ์ชั่วคราว", "ล้างงานพิมพ์ที่ค้าง", "เปิดระบบพิมพ์ใหม่" };
                // The step shown is clamped into 1 to 3: a _busyStep of 0 displays step 1 with the
                // first step name.
                int step = Math.Min(3, Math.Max(1, _busyStep));
                _hero.ProgressText = "ขั้นที่ " + step + " จาก 3 · " + stepNames[step - 1];
                _hero.ActionButton.Text = "กำลังซ่อม...";
                _pill.SetStatus("กำลังซ่อม", IosTone.Warning);
            }
            else if (!_snap.Spooler.IsRunning)
            {
                _hero.Tone = IosTone.Danger;
                _hero.StatusIcon = Ui3Icon.Alert;
                _hero.Title = "ระบบพิมพ์ของ Windows หยุดทำงาน";
                _hero.Subtitle = _settings.AutoFix ? "กำลังจะเปิดให้อัตโนมัติ หรือกดปุ่มด้านล่างเพื่อซ่อมทันที" : "กดปุ่มด้านล่างเพื่อเปิดระบบพิมพ์ใหม่";
                _hero.ActionButton.Text = "ซ่อมเลย";
                _pill.SetStatus("ต้องตรวจสอบ", IosTone.Danger);
            }
            else if (problems.Count > 0)
            {
                bool anyStuck = false, allHw = true;
                foreach (PrinterEval e in problems)
                {
                    if (e.State != PState.Stuck) anyStuck = true;
                    if (e.State != PState.Hardware) allHw = false;
                }
                _hero.Tone = anyStuck ? IosTone.Danger : IosTone.Warning;
                _hero.StatusIcon = Ui3Icon.Alert;
                // With one problem the title names that printer and its status; with more it shows
                // the count.
                if (problems.Count == 1) _hero.Title = problems[0].Info.Name + " " + problems[0].Pill;
                else _hero.Title = problems.Count + " เครื่องต้องตรวจสอบ";

                List<string> names = new List<string>();
                // Only the first two problems are named, and with a single problem the name list
                // stays empty because the title already names it. Example with four problems: two
                // names joined by a dot, then a suffix for the remaining two.
                for (int i = 0; i < problems.Count && i < 2; i++) names.Add(problems.Count == 1 ? "" : (problems[i].Info.Name + " " + problems[i].Pill));
                string listed = String.Join(" · ", names.ToArray()).Trim(' ', '·');
                if (problems.Count > 2) listed += " และอีก " + (problems.Count - 2) + " เครื่อง";

                string action;
                // When every problem is hardware, the text advises physical checks and always
                // calls for the shop, since a software repair would not help.
                if (allHw)
                {
                    action = "ตรวจว่าเครื่องเปิดอยู่ ไม่มีกระดาษติด หมึกไม่หมด สายไม่หลุด หรือสแกน QR มุมขวาล่างเพื่อแจ้งร้าน";
                    _needsShop = true;
                }
                else
                {
                    action = "กดซ่อมได้เลย" + (_settings.AutoFix ? " (หรือรอระบบซ่อมให้อัตโนมัติ)" : "") + " · ถ้ายังไม่หาย สแกน QR มุมขวาล่างเพื่อแจ้งร้าน";
                    _needsShop = anyStuck;
                }
                _hero.Subtitle = (listed.Length > 0 ? listed + " — " : "") + action;
                _hero.ActionButton.Text = problems.Count > 1 ? "ซ่อมทั้ง " + problems.Count + " เครื่อง" : "ซ่อมเลย";
                _pill.SetStatus("ต้องตรวจสอบ", _hero.Tone);
            }
            else if (DateTime.Now < _resultUntil)
            {
                _hero.Tone = IosTone.Success;
                _hero.StatusIcon = Ui3Icon.Check;
                _hero.Title = "ซ่อมเสร็จแล้ว ลองสั่งพิมพ์อีกครั้งได้เลย";
                _hero.Subtitle = _resultText;
                _hero.ActionButton.Text = "ปริ้นไม่ออก? กดซ่อมอัตโนมัติ";
                _pill.SetStatus("เฝ้าระวังอยู่", IosTone.Success);
            }
            else if (real == 0)
            {
                _hero.Tone = IosTone.Accent;
                _hero.StatusIcon = Ui3Icon.Printer;
                _hero.Title = "ยังไม่พบเครื่องพิมพ์ในเครื่องนี้";
                _hero.Subtitle = (_evals.Count > 0 ? "มีเฉพาะเครื่องพิมพ์เสมือน (เช่น PDF) · " : "") + "ติดตั้งเครื่องพิมพ์ก่อน หรือสแกน QR มุมขวาล่างให้ร้านช่วย";
                _hero.ActionButton.Text = "ปริ้นไม่ออก? กดซ่อมอัตโนมัติ";
                _pill.SetStatus(_settings.AutoFix ? "เฝ้าระวังอยู่" : "ซ่อมอัตโนมัติปิดอยู่", _settings.AutoFix ? IosTone.Success : IosTone.Neutral);
            }
            else
            {
                _hero.Tone = IosTone.Success;
                _hero.StatusIcon = Ui3Icon.Check;
                _hero.Title = real > 1 ? "พร้อมพิมพ์ทุกเครื่อง" : "พร้อมพิมพ์";
                _hero.Subtitle = realOk + " เครื่องทำงานปกติ · ตรวจล่าสุด " + now + (_settings.AutoFix ? " · ถ้ามีงานค้างจะซ่อมให้อัตโนมัติ" : "");
                _hero.ActionButton.Text = "ปริ้นไม่ออก? กดซ่อมอัตโนมัติ";
                _pill.SetStatus(_settings.AutoFix ? "เฝ้าระวังอยู่" : "ซ่อมอัตโนมัติปิดอยู่", _settings.AutoFix ? IosTone.Success : IosTone.Neutral);
            }

            // Hints are skipped during a repair so the progress card stays intact.
            if (!_busy) ApplyHeroLicenseAndDriverHints(problems, realOk);

            _hero.Invalidate();
            _hero.ActionButton.Invalidate();
            LayoutHeader();

            if (_tray != null)
            {
                string tip = "Print Queue Fix " + CustomerBranding.VersionText + " — " + (problems.Count > 0 ? problems.Count + " เครื่องต้องตรวจสอบ" : "พร้อมพิมพ์");
                // NotifyIcon.Text throws for text over 63 characters in .NET Framework, so the
                // tooltip is cut to that length.
                _tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            }
            // Warns only when the need for the shop newly appears, and never during a repair.
            if (_needsShop && !_lastNotifiedProblem && !_busy)
                Notify("เครื่องพิมพ์ต้องการการตรวจสอบ", _hero.Title + " — แตะเพื่อดูช่องทางติดต่อร้าน", ToolTipIcon.Warning);
            _lastNotifiedProblem = _needsShop;
        }

        private void RunAutoHeal()
        {
            if (!_settings.AutoFix || _busy || _repairConfirming || _snap == null) return;
            // Never stack a privileged repair on top of another spooler operation.
            if (!_lic.Allowed || PrinterService.IsSpoolerOperationInProgress) return;
            DateTime now = DateTime.Now;
            // Cool-down check: after an automatic repair at 10:00, a stopped spooler seen at 10:02
            // waits, and one seen at 10:03 is repaired.
            bool cooled = (now - _lastAutoRepair).TotalMinutes >= 3;

            // A stopped spooler has no target printer, so the automatic repair receives an empty
            // job list.
            if (_snap.Spooler.ServiceState == "Stopped" && cooled) { StartRepair(true, "ระบบพิมพ์ของ Windows หยุดทำงาน"); return; }
            foreach (KeyValuePair<string, DateTime> kv in _stuckSince)
            {
                // The first expired entry wins and the method returns, because one repair resets
                // the shared spooler for every printer. Example with StuckMinutes 5: a deleting
                // job first seen at 10:00 is repaired on the first snapshot at or after 10:05,
                // once the cool-down allows it.
                if ((now - kv.Value).TotalMinutes >= _settings.StuckMinutes && cooled) { StartRepair(true, "งานที่กำลังลบค้างบน " + kv.Key, kv.Key); return; }
            }

            // Notify about any customer-visible stuck job, but only one repair
            // is attempted because the spooler queue is shared by all printers.
            foreach (PrinterEval e in _evals)
            {
                if (e.State != PState.Stuck || e.StuckJobs <= 0) continue;
                DateTime since;
                if (!_stuckAlertSince.TryGetValue(e.Info.Name, out since)) continue;
                if ((now - since).TotalMinutes < _settings.StuckMinutes) continue;
                DateTime notified;
                if (_stuckAlertedAt.TryGetValue(e.Info.Name, out notified)
                    && (now - notified).TotalMinutes < 10) continue;
                // The alert time is recorded even when notifications are off or no tray exists, so
                // the ten-minute rhythm does not depend on those settings.
                _stuckAlertedAt[e.Info.Name] = now;
                if (_settings.Notify && _tray != null)
                {
                    _balloonLicense = false;
                    // Naming the printer makes a click on this balloon offer a purge of only that
                    // printer's queue.
                    _balloonStuckPrinter = e.Info.Name;
                    try
                    {
                        _tray.ShowBalloonTip(8000, "พบงานพิมพ์ค้างบน " + e.Info.Name,
                            BuildStuckJobAlert(e.Info.Name, e.StuckJobs, _settings.StuckMinutes), ToolTipIcon.Warning);
                    }
                    catch { }
                    // No alert-driven purge here. The user can clear one named
                    // printer only after an explicit tray-balloon click.
                }
            }

            foreach (PrinterEval e in _evals)
            {
                if (e.State != PState.SoftOffline) continue;
                DateTime last;
                // The timestamp is set before the work is queued, so snapshots arriving during the
                // next five minutes do not queue the same printer again, whether the attempt
                // succeeds or not.
                if (_softFixAt.TryGetValue(e.Info.Name, out last) && (now - last).TotalMinutes < 5) continue;
                _softFixAt[e.Info.Name] = now;
                // The name and pause flag are copied into locals so the pool thread does not read
                // the evaluation after _evals is replaced.
                string name = e.Info.Name;
                bool paused = e.Info.IsPaused;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // A paused printer is resumed, otherwise it is set back online; the result
                    // feeds the usage statistics, and every attempt ends with a fresh snapshot.
                    ActionResult r = paused ? PrinterService.ResumePrinter(name) : PrinterService.SetPrinterOnline(name);
                    UsageStats.Add("fix_auto"); UsageStats.Add(r.Success ? "fix_ok" : "fix_fail");
                    if (r.Success)
                    {
                        CustomerSettings.AddHistory("ซ่อมอัตโนมัติ: ปลดออฟไลน์ " + name);
                        SafeInvoke(new MethodInvoker(delegate { Notify("ซ่อมเครื่องพิมพ์ให้แล้ว", "ปลดออฟไลน์ " + name + " เรียบร้อย", ToolTipIcon.Info); }));
                    }
                    SafeInvoke(new MethodInvoker(delegate { TriggerRefresh(); }));
                });
            }
        }

        private void StartRepair(bool automatic, string reason, string targetPrinter = null)
        {
            // Do not race another spooler operation or run without a valid key.
            if (_busy || _repairConfirming || PrinterService.IsSpoolerOperationInProgress || !LicenseManager.Allowed)
                return;

            if (!automatic)
            {
                // The flag stays set only while the modal dialog is open, so a timer tick during
                // the question cannot start an automatic repair.
                _repairConfirming = true;
                DialogResult confirm;
                try
                {
                    confirm = CareDialog.Ask(this, "ล้างคิวทุกเครื่องพิมพ์?",
                        BuildForceClearWarning(_snap == null ? null : _snap.Printers, _snap == null ? null : _snap.Jobs),
                        "ล้างทุกคิว", "ยกเลิก") ? DialogResult.Yes : DialogResult.No;
                }
                finally { _repairConfirming = false; }
                // Every precondition is checked again after the dialog, because polling continued
                // while it was open and another operation or a licence change may have happened.
                if (confirm != DialogResult.Yes || _busy || PrinterService.IsSpoolerOperationInProgress || !LicenseManager.Allowed) return;
            }

            _busy = true;
            _busyStep = automatic ? 3 : 1;   // CLI/watchdog already do the drain+pause pre-flight
            // For an automatic repair the reason is shown next to the progress text; manual
            // repairs show none.
            _busyTarget = automatic ? reason : "";
            if (automatic) _lastAutoRepair = DateTime.Now;
            RenderState();

            // The snapshot and evaluations are captured on the UI thread, so the worker uses a
            // stable view even if _evals is replaced meanwhile.
            Snapshot before = _snap;
            List<PrinterEval> beforeEvals = _evals;
            UsageStats.Add(automatic ? "fix_auto" : "fix_manual");
            if (automatic) Notify("กำลังซ่อมเครื่องพิมพ์ให้อัตโนมัติ", reason, ToolTipIcon.Info);

            ThreadPool.QueueUserWorkItem(delegate
            {
                List<string> extra = new List<string>();
                int stuckCount = 0;
                foreach (PrinterEval ev in beforeEvals) stuckCount += ev.StuckJobs;
                Snapshot after = null;
                ActionResult res;
                try
                {
                    // Progress callback used by the direct clear; it posts each step number to the
                    // UI thread and redraws the hero card.
                    Action<int> step = (Action<int>)delegate(int st)
                    {
                        SafeInvoke(new MethodInvoker(delegate { _busyStep = st; RenderState(); }));
                    };
                    if (automatic)
                    {
                        List<PrintJobInfo> targetJobs = new List<PrintJobInfo>();
                        if (before != null && targetPrinter != null)
                        {
                            foreach (PrintJobInfo j in before.Jobs)
                                if (String.Equals(j.PrinterName, targetPrinter, StringComparison.OrdinalIgnoreCase))
                                    targetJobs.Add(j);
                        }
                        res = PrinterService.RepairAutomatically(targetJobs);
                    }
                    else if (_isAdmin) res = PrinterService.ForceClearSpoolerDirect(step);
                    else
                    {
                        // Marking the operation around the elevated run makes
                        // IsSpoolerOperationInProgress block auto-heal and other repairs
                        // meanwhile; finally clears the mark even when the call throws.
                        PrinterService.MarkSpoolerOperationStart();
                        try { res = PrinterService.RunElevatedSelfAction("force-clear", "", 0); }
                        finally { PrinterService.MarkSpoolerOperationEnd(); }
                    }

                    // Bring offline or paused printers back.
                    if (before != null)
                    {
                        // Printers flagged offline or paused in the earlier snapshot are restored;
                        // names that succeed are listed in the summary.
                        foreach (PrinterInfo p in before.Printers)
                        {
                            if (p.IsVirtualPrinter) continue;
                            if (p.IsWorkOffline) { if (PrinterService.SetPrinterOnline(p.Name).Success) extra.Add(p.Name); }
                            else if (p.IsPaused) { if (PrinterService.ResumePrinter(p.Name).Success) extra.Add(p.Name); }
                        }
                    }

                    // A short pause gives the restarted spooler time before it is read again; a
                    // failed read leaves after null and the screen is redrawn from the old state.
                    Thread.Sleep(2000);
                    try { after = TakeSnapshot(); } catch { }
                }
                catch (Exception ex) { res = ActionResult.Fail(ex.Message, false); }

                StringBuilder sb = new StringBuilder();
                // An automatic repair reports its service message; a manual one reports the stuck
                // jobs counted beforehand, for example three, or a generic reset text when there
                // were none.
                if (automatic) sb.Append(res.Message);
                else if (stuckCount > 0) sb.AppendFormat(CultureInfo.InvariantCulture, "ล้างงานค้าง {0} งาน", stuckCount);
                else sb.Append("ล้างคิวและรีเซ็ตระบบพิมพ์");
                if (extra.Count > 0) sb.Append(" · ปลดออฟไลน์ " + String.Join(", ", extra.ToArray()));

                string summaryText = sb.ToString();
                // The history line always records the summary and appends the error message when
                // the repair failed.
                CustomerSettings.AddHistory((automatic ? "ซ่อมอัตโนมัติ" : "กดซ่อม") + ": " + summaryText + (res.Success ? "" : " (มีข้อผิดพลาด: " + res.Message + ")"));

                ActionResult finalRes = res;
                Snapshot finalSnap = after;
                SafeInvoke(new MethodInvoker(delegate
                {
                    // Busy is cleared before the pending-exit check, so ExitForUpgradeNow is not
                    // blocked and the form closes before any redraw.
                    _busy = false;
                    _busyStep = 0;
                    if (_pendingUpgradeExit) { ExitForUpgradeNow(); return; }
                    _busyTarget = "";
                    _resultText = summaryText + " · " + DateTime.Now.ToString("HH:mm");
                    // The success card stays for two minutes, provided no problem appears.
                    _resultUntil = DateTime.Now.AddMinutes(2);
                    if (finalSnap != null) ApplySnapshot(finalSnap); else RenderState();

                    bool stillProblem = false;
                    foreach (PrinterEval e in _evals) if (IsProblem(e)) stillProblem = true;
                    bool stillActionable = false;
                    foreach (PrinterEval e in _evals) if (IsProblem(e) && e.State != PState.Hardware) stillActionable = true;
                    // Counts as a success only when the repair reported success and no
                    // non-hardware problem remains; hardware problems cannot be fixed by a repair.
                    UsageStats.Add(finalRes.Success && !stillActionable ? "fix_ok" : "fix_fail");
                    if (!stillProblem && finalRes.Success)
                    {
                        Notify("ซ่อมเครื่องพิมพ์เสร็จแล้ว", "ลองสั่งพิมพ์อีกครั้งได้เลย", ToolTipIcon.Info);
                    }
                    else if (!finalRes.Success && !automatic)
                    {
                        CareDialog.Ask(this, "ซ่อมเครื่องพิมพ์ไม่สำเร็จ",
                            finalRes.Message + "\n\nแจ้งปัญหาได้ที่เมนูติดต่อร้าน", "ปิด", null);
                    }
                }));
            });
        }

        internal static string BuildForceClearWarning(
            System.Collections.Generic.IEnumerable<PrinterInfo> printers,
            System.Collections.Generic.IEnumerable<PrintJobInfo> jobs)
        {
            // Counts jobs per printer name, ignoring case. Every known printer gets a line even
            // with zero jobs, jobs on printers missing from the list get their own line, and
            // either input may be null. Example: printers A and B with two jobs on A and one on C
            // gives sorted lines A 2, B 0, C 1.
            var printerJobs = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            if (printers != null)
                foreach (PrinterInfo printer in printers) if (printer != null && !String.IsNullOrEmpty(printer.Name)) printerJobs[printer.Name] = 0;
            if (jobs != null)
                foreach (PrintJobInfo job in jobs) if (job != null && !String.IsNullOrEmpty(job.PrinterName)) { int count; printerJobs.TryGetValue(job.PrinterName, out count); printerJobs[job.PrinterName] = count + 1; }
            StringBuilder message = new StringBuilder("จะล้างงานพิมพ์ทั้งหมดของทุกเครื่องพิมพ์ในคอมพิวเตอร์นี้ และรีสตาร์ต Print Spooler\nงานที่กำลังพิมพ์หรืองานปกติจะถูกยกเลิกด้วย และกู้คืนไม่ได้\n\nรายการจากการตรวจล่าสุด:\n");
            var names = new System.Collections.Generic.List<string>(printerJobs.Keys);
            names.Sort(System.StringComparer.CurrentCultureIgnoreCase);
            foreach (string name in names) message.AppendLine(name + " · " + printerJobs[name] + " งาน");
            // With no names at all the message says the printers and job counts could not be
            // confirmed.
            if (names.Count == 0) message.AppendLine("ยังยืนยันรายการเครื่องพิมพ์และจำนวนงานไม่ได้");
            message.Append("งานใหม่ที่เข้ามาหลังการตรวจและเครื่องพิมพ์อื่นที่อ่านไม่พบจะได้รับผลด้วย\n\nยืนยันล้างคิวทั้งหมดหรือไม่?");
            return message.ToString();
        }

        private string MainPrinterName()
        {
            // Returns the first printer marked as default, or null when none is.
            foreach (PrinterEval e in _evals) if (e.Info.IsDefault) return e.Info.Name;
            return null;
        }

        private void SetMainPrinter(string name)
        {
            // Changes the default printer on a pool thread; when locking is on, Windows' own
            // default management is also switched off, ignoring failures of that step, and a
            // refresh always follows.
            if (!RequireLicense() || String.IsNullOrEmpty(name)) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ActionResult r = PrinterService.SetDefaultPrinter(name);
                if (r.Success && _settings.LockDefault)
                {
                    try { NetworkAndFixService.SetDisableWindowsManageDefaultPrinter(true); } catch { }
                }
                SafeInvoke(new MethodInvoker(delegate
                {
                    if (!r.Success)
                    {
                        CareDialog.Ask(this, "ตั้งเครื่องพิมพ์หลักไม่ได้", r.Message, "ปิด", null);
                    }
                    TriggerRefresh();
                }));
            });
        }

        private void ShowRowMenu(string name, Point at)
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("ตั้งเป็นเครื่องหลัก", null, delegate { SetMainPrinter(name); });
            m.Items.Add("พิมพ์หน้าทดสอบ…", null, delegate { PrintTestPage(name); });
            m.Items.Add("ล้างคิวเครื่องนี้", null, delegate { PurgeQueue(name); });
            m.Items.Add("ข้อมูล Driver…", null, delegate { ShowDriverInfo(name); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("หน้าทดสอบของ Windows (สำหรับช่าง)", null, delegate { PrintWindowsTestPage(name); });
            // Disposal is deferred with BeginInvoke so the menu is not disposed inside its own
            // Closed event.
            m.Closed += delegate { BeginInvoke(new MethodInvoker(delegate { m.Dispose(); })); };
            SuiteButtons.StyleMenu(m, this);
            m.ShowCheckMargin = true;
            m.Show(_list, at);
        }

        private string ResolveTarget(string name)
        {
            // An explicit name wins; otherwise the default printer is used, and when there is none
            // a message is shown and null returned so the caller stops.
            if (!String.IsNullOrEmpty(name)) return name;
            string main = MainPrinterName();
            if (main == null)
                CareDialog.Ask(this, "ยังไม่ได้เลือกเครื่องพิมพ์หลัก", "เลือกชื่อเครื่องพิมพ์ในรายการแล้วลองอีกครั้ง", "ปิด", null);
            return main;
        }

        private void PrintTestPage(string name)
        {
            // The dialog gets every printer, virtual ones included, with the given name or the
            // default preselected, which may be null. Its callbacks can start a confirmed manual
            // repair or show the shop QR, and a refresh follows once it closes.
            if (!RequireLicense()) return;
            List<PrinterInfo> printers = new List<PrinterInfo>();
            foreach (PrinterEval e in _evals) printers.Add(e.Info);
            if (printers.Count == 0)
            {
                CareDialog.Ask(this, "ไม่พบเครื่องพิมพ์", "ตรวจสอบการเชื่อมต่อและเพิ่มเครื่องพิมพ์ใน Windows แล้วลองอีกครั้ง", "ปิด", null);
                return;
            }
            string selected = String.IsNullOrEmpty(name) ? MainPrinterName() : name;
            // A request from the tray first brings the window up, so the modal dialog has a
            // visible owner.
            if (!Visible) ShowFromTray();
            using (TestPageDialog dlg = new TestPageDialog(printers, selected,
                delegate { StartRepair(false, "ผู้ใช้กดซ่อมจากหน้าทดสอบ"); }, delegate { ShowQrZoom(); }))
            {
                SuiteButtons.AttachChild(this, dlg);
                dlg.ShowDialog(this);
            }
            TriggerRefresh();
        }

        private void PrintWindowsTestPage(string name)
        {
            if (!RequireLicense()) return;
            string target = ResolveTarget(name);
            if (target == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ActionResult r = PrinterService.PrintTestPage(target);
                SafeInvoke(new MethodInvoker(delegate
                {
                    CareDialog.Ask(this, r.Success ? "ส่งหน้าทดสอบแล้ว" : "พิมพ์หน้าทดสอบไม่ได้",
                        r.Success ? target : r.Message, "ปิด", null);
                    TriggerRefresh();
                }));
            });
        }

        private void PurgeQueue(string name)
        {
            if (!RequireLicense()) return;
            string target = ResolveTarget(name);
            if (target == null) return;
            if (!CareDialog.Ask(this, "ล้างคิวเครื่องพิมพ์นี้?",
                "ยกเลิกงานพิมพ์ทั้งหมดในคิวของ\n" + target, "ล้างคิว", "ยกเลิก")) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                ActionResult r = PrinterService.PurgePrinterQueue(target);
                if (r.Success) CustomerSettings.AddHistory("ล้างคิว: " + target);
                SafeInvoke(new MethodInvoker(delegate
                {
                    if (!r.Success) CareDialog.Ask(this, "ล้างคิวไม่สำเร็จ", r.Message, "ปิด", null);
                    TriggerRefresh();
                }));
            });
        }

        private void ApplyStartupSetting(bool on, bool showErrors)
        {
            // Run startup registration belongs to the owner setup, not the
            // customer settings. The toggle is intentionally hidden.
        }

        private void ApplyLockSetting(bool on)
        {
            ActionResult r;
            try { r = NetworkAndFixService.SetDisableWindowsManageDefaultPrinter(on); }
            catch (Exception ex) { r = ActionResult.Fail(ex.Message, false); }
            if (!r.Success)
            {
                _rowLock.Switch.SetCheckedSilently(!on);
                CareDialog.Ask(this, "เปลี่ยนการตั้งค่าไม่ได้", r.Message, "ปิด", null);
                return;
            }
            _settings.LockDefault = on;
            _settings.Save();
        }

        private void ShowQrZoom()
        {
            ShowQrZoom(this);
        }

        private void ShowQrZoom(IWin32Window owner)
        {
            using (Bitmap qr = CustomerBranding.LoadEmbedded("ShopQr.png", "shop_qr"))
            using (CareDialog dg = CareDialog.Contact(SuiteHubForm.DialogTheme(owner), qr))
                dg.Present(owner);
        }

        private void ShowHistory()
        {
            List<string> lines = CustomerSettings.ReadHistory();
            using (Form dlg = new Form())
            {
                dlg.Text = "ประวัติการซ่อม";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false; dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = IosTheme.Px(520, 440);
                dlg.BackColor = IosTheme.Canvas;
                dlg.HandleCreated += delegate { Ui3Theme.ApplyWin11TitleBar(dlg.Handle); };
                IosCard card = new IosCard();
                card.SetBounds(IosTheme.Px(16), IosTheme.Px(16), IosTheme.Px(488), IosTheme.Px(408));
                card.Padding = IosTheme.Pad(14, 14, 14, 14);
                TextBox box = new TextBox();
                box.Multiline = true; box.ReadOnly = true; box.BorderStyle = BorderStyle.None;
                box.ScrollBars = ScrollBars.Vertical; box.Dock = DockStyle.Fill;
                box.Font = IosTheme.F(10f, false);
                box.BackColor = IosTheme.Surface; box.ForeColor = IosTheme.TextPrimary;
                StringBuilder sb = new StringBuilder();
                if (lines.Count == 0) sb.Append("ยังไม่มีประวัติการซ่อม");
                foreach (string l in lines)
                {
                    int bar = l.IndexOf('|');
                    if (bar > 0) sb.Append(l.Substring(0, bar)).Append("   ").Append(l.Substring(bar + 1));
                    else sb.Append(l);
                    sb.Append("\r\n");
                }
                box.Text = sb.ToString(); box.SelectionStart = 0;
                card.Controls.Add(box);
                dlg.Controls.Add(card);
                dlg.ShowDialog(this);
            }
        }

        // ---- licensing (Phase 1) ---------------------------------------------

        private void TryApplyUpdate()
        {
            // Updates begin from the explicit customer control only. The
            // background poll may download silently, but applying the staged
            // file is deferred while this GUI is running.
        }

        internal static bool HasConfirmedIdlePrintQueue(Func<List<PrintJobInfo>> readJobs)
        {
            // Returns true only when the job read succeeds, returns a list, and Updater finds no
            // active printing; a null list or any exception gives false.
            try
            {
                List<PrintJobInfo> jobs = readJobs();
                return jobs != null && !Updater.HasActivePrinting(null, jobs);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Gate for every action until the repair key is valid. Opens the license dialog if not.</summary>
        private bool RequireLicense()
        {
            if (LicenseManager.Allowed) return true;
            ShowLicense();
            return false;
        }

        private void ShowLicense()
        {
            ShowLicense("printer-doctor");
        }

        private void ShowLicense(string focusApp)
        {
            // A null focus falls back to the main product's key.
            HostedLicense.ShowInfo(this, focusApp ?? "printer-doctor");
        }

        private bool RequireShareLicense()
        {
            // The sharing licence is checked separately; without it the licence dialog opens
            // focused on the sharing key.
            if (LicenseManager.ShareAllowed)
                return true;
            ShowLicense("printer-doctor-share");
            return false;
        }

        private void ShowPrinterSharing()
        {
            OpenSharingModule();
        }

        private void ShowDriverInfo(string name)
        {
            // Shows driver details for the first printer whose name matches, ignoring case;
            // nothing happens when no printer matches.
            foreach (PrinterEval e in _evals)
                if (String.Equals(e.Info.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    DriverInfoDialog.Show(this, e.Info, delegate { ShowQrZoom(); });
                    break;
                }
        }

        private void RefreshLicense(bool force)
        {
            LicenseView v = LicenseManager.Current;
            LicenseView share = LicenseManager.ShareCurrent;
            string sig = v.State + "|" + v.DaysLeft + "|" + v.Customer + "|" + v.Expires.Ticks + "||" +
                         share.State + "|" + share.DaysLeft + "|" + share.Customer + "|" + share.Expires.Ticks;
            if (!force && sig == _licSig) return;   // nothing changed → no repaint, no flicker
            _licSig = sig;
            _lic = v;
            _shareLic = share;

            // Printer Doctor and Sharing are independent paid products.
            // Expiry or cancellation disables exactly one product.
            bool lockCustom = !v.Allowed;
            _rowAuto.Locked = lockCustom;
            _rowStartup.Locked = lockCustom;
            _rowLock.Locked = lockCustom;
            _rowNotify.Locked = lockCustom;
            _rowThreshold.Locked = lockCustom;
            if (_btnNetworkSearch != null)
                _btnNetworkSearch.Locked = !share.Allowed;
            if (_tileTest != null) _tileTest.Locked = lockCustom;
            if (_tilePurge != null) _tilePurge.Locked = lockCustom;
            UpdateShareCard();

            UpdateSubline();
            UpdateTrayDot();
            RenderState();
            CheckLicenseNotices();
        }

        private void UpdateShareCard()
        {
            if (_shareCard == null) return;
            // With a sharing licence, 30 or fewer days left shows a countdown with at least 1 day,
            // so 0 days left reads as 1; more days show the unlocked text.
            switch (_shareLic.State)
            {
                case LicState.Pending: _shareCard.SetShareStatus("ตรวจสอบ...", IosTone.Neutral, true); break;
                case LicState.Licensed:
                    if (_shareLic.DaysLeft <= 30) _shareCard.SetShareStatus("เหลือ " + Math.Max(1, _shareLic.DaysLeft) + " วัน", IosTone.Warning, false);
                    else _shareCard.SetShareStatus("ปลดล็อก ›", IosTone.Success, false);
                    break;
                case LicState.NeedCheck: _shareCard.SetShareStatus("ต่อเน็ตยืนยัน", IosTone.Warning, true); break;
                case LicState.Expired: _shareCard.SetShareStatus("หมดอายุ", IosTone.Danger, true); break;
                default: _shareCard.SetShareStatus("คีย์เสริม", IosTone.Accent, true); break;
            }
        }

        private void UpdateSubline()
        {
            if (_lblShopSub == null || _licBadge == null) return;
            _lblShopSub.Text = "Print Queue Fix " + CustomerBranding.VersionText;
            _lblShopSub.ForeColor = IosTheme.TextMuted;

            string text = "กำลังตรวจสอบคีย์...";
            IosTone toneKind = IosTone.Neutral;
            switch (_lic.State)
            {
                case LicState.Licensed:
                    if (_lic.DaysLeft <= 30) { text = "ใกล้หมดอายุ · เหลือ " + Math.Max(1, _lic.DaysLeft) + " วัน"; toneKind = IosTone.Warning; }
                    else { text = "ลงทะเบียนแล้ว · เหลือ " + _lic.DaysLeft + " วัน"; toneKind = IosTone.Success; }
                    break;
                case LicState.NeedCheck: text = "ต่อเน็ตเพื่อยืนยันคีย์"; toneKind = IosTone.Warning; break;
                case LicState.Locked: text = "ต้องลงทะเบียนก่อนใช้งาน · คลิกใส่คีย์"; toneKind = IosTone.Danger; break;
                case LicState.Expired: text = "คีย์หมดอายุ · คลิกต่ออายุ"; toneKind = IosTone.Danger; break;
            }
            _licBadge.SetBadge(text, toneKind);
            if (_trayLicItem != null) _trayLicItem.Text = (_lic.State == LicState.Licensed) ? "ข้อมูลคีย์" : "ลงทะเบียน / ข้อมูลคีย์";
            LayoutHeader();
        }

        private void UpdateTrayDot()
        {
            if (_tray == null || _trayBase == null) return;
            Color dot = Color.Empty;
            if (_lic.State == LicState.Locked || _lic.State == LicState.Expired) dot = Color.FromArgb(226, 75, 74);
            else if (_lic.State == LicState.NeedCheck || (_lic.State == LicState.Licensed && _lic.DaysLeft <= 30)) dot = Color.FromArgb(239, 159, 39);

            string key = dot.IsEmpty ? "" : dot.ToArgb().ToString();
            if (key == _trayDotKey) return;
            _trayDotKey = key;

            Icon old = _trayDot;
            if (dot.IsEmpty)
            {
                _tray.Icon = _trayBase;
                _trayDot = null;
            }
            else using (Icon base16 = new Icon(_trayBase, SystemInformation.SmallIconSize))
            using (Bitmap bmp = new Bitmap(SystemInformation.SmallIconSize.Width, SystemInformation.SmallIconSize.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawIcon(base16, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    int d = (int)Math.Round(bmp.Width * 0.5);
                    Rectangle r = new Rectangle(bmp.Width - d, bmp.Height - d, d - 1, d - 1);
                    using (SolidBrush sb = new SolidBrush(dot)) g.FillEllipse(sb, r);
                    using (Pen p = new Pen(Color.White, Math.Max(1f, bmp.Width / 16f))) g.DrawEllipse(p, r);
                }
                // GetHicon creates a native handle that this form now owns; it is released through
                // DestroyIcon when the icon is replaced or disposed.
                _trayDot = Icon.FromHandle(bmp.GetHicon());
                _tray.Icon = _trayDot;
            }
            // The old icon is destroyed only after the tray has the new one, so the tray never
            // points at a freed handle.
            if (old != null) { DestroyIcon(old.Handle); old.Dispose(); }
        }

        private void NotifyLicense(string title, string text, ToolTipIcon icon)
        {
            // Licence balloons ignore the notification setting; they only flag the click to open
            // the licence dialog.
            if (_tray == null) return;
            // Licensing must not reopen the action window or run an action.
            // The notification is strictly informational.
            _balloonLicense = true;
            try { _tray.ShowBalloonTip(8000, title, text, icon); } catch { }
        }

        private void CheckLicenseNotices()
        {
            LicenseView v = _lic;
            // Nothing is shown while the licence is still being checked or a repair runs.
            if (v.State == LicState.Pending || _busy) return;

            string today = DateTime.Today.ToString("yyyyMMdd");
            long myExpMin = v.Expires.Ticks / TimeSpan.TicksPerMinute;
            string text = null;
            bool dirty = false;

            if (v.State == LicState.Licensed)
            {
                if (_settings.KnownExpiry > 0 && myExpMin > _settings.KnownExpiry + 1440)
                {
                    NotifyLicense("ต่ออายุคีย์เรียบร้อย", "Print Queue Fix ใช้ได้ถึง " + LicenseFormat.ThaiDate(v.Expires) + " · ขอบคุณที่ใช้บริการครับ", ToolTipIcon.Info);
                    _settings.LicNotice = "";
                }
                if (_settings.KnownExpiry != myExpMin) { _settings.KnownExpiry = myExpMin; dirty = true; }

                if (v.DaysLeft <= 7) text = "d" + today;
                else if (v.DaysLeft <= 14) text = "14-" + myExpMin;
                else if (v.DaysLeft <= 30) text = "30-" + myExpMin;

                if (text != null && text != _settings.LicNotice)
                {
                    NotifyLicense("คีย์ Print Queue Fix ใกล้หมดอายุ", "เหลืออีก " + v.DaysLeft + " วัน (" + LicenseFormat.ThaiDate(v.Expires) + ") · แตะเพื่อติดต่อร้านขอต่ออายุ", ToolTipIcon.Warning);
                    _settings.LicNotice = text;
                    dirty = true;
                }
            }
            else if (v.State == LicState.Expired || v.State == LicState.Locked)
            {
                // An expired or missing licence is announced once per state and expiry; a visible
                // window opens the licence dialog after the current call finishes, otherwise a
                // balloon is shown.
                string key = (v.State == LicState.Expired ? "x" : "l") + myExpMin;
                if (_settings.LicEndShown != key)
                {
                    _settings.LicEndShown = key;
                    dirty = true;
                    string title = v.State == LicState.Expired ? "คีย์ Print Queue Fix หมดอายุแล้ว" : "ยังไม่ได้ลงทะเบียน Print Queue Fix";
                    if (Visible && WindowState != FormWindowState.Minimized) BeginInvoke(new MethodInvoker(delegate { ShowLicense(); }));
                    else NotifyLicense(title, "กรุณาใส่คีย์เพื่อปลดล็อก · เครื่องพิมพ์ยังพิมพ์งานได้", ToolTipIcon.Warning);
                }
            }
            if (dirty) _settings.Save();
        }

        // ---- product stats (Phase 2) --------------------------------------

        private static string PortLabel(PrinterInfo p)
        {
            // Short port text used in the statistics keys and the heartbeat list.
            switch (p.PortKind)
            {
                case PortKind.Usb: return "USB";
                case PortKind.TcpIp: return "LAN";
                case PortKind.Wsd: return "WSD";
                case PortKind.SharedNetwork: return "แชร์";
                default: return "อื่น ๆ";
            }
        }

        private static string ModelOf(PrinterEval ev)
        {
            // The driver name is reported as the model only for manufacturer or mismatched driver
            // origins; other printers report their own name.
            DriverAnalysis d = ev.Info.Driver;
            if (d != null && ev.Origin != null && (ev.Origin.Kind == DriverOriginKind.Manufacturer || ev.Origin.Kind == DriverOriginKind.Mismatch))
                if (!String.IsNullOrEmpty(d.DriverName)) return d.DriverName;
            return ev.Info.Name;
        }

        // ---- heartbeat (Phase 1-F) -----------------------------------------

        /// <summary>Count problems for the product report: spooler crash + per-model/port tallies.</summary>
        private void CountProblems(Snapshot s)
        {
            // Counts a spooler crash on each running-to-stopped change, together with an
            // hour-of-day bucket. Each real printer that newly enters a problem state adds its
            // kind, hour, model and port, driver origin, and a per-printer record; the method also
            // rebuilds the heartbeat list and drops remembered states of printers that
            // disappeared.
            string hour = "hour_" + DateTime.Now.Hour.ToString("00");
            bool running = s.Spooler.IsRunning;
            if (!running && _spoolerWasRunning) { UsageStats.Add("prob_spooler"); UsageStats.Add(hour); }
            _spoolerWasRunning = running;

            List<HeartbeatPrinter> hb = new List<HeartbeatPrinter>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PrinterEval e in _evals)
            {
                string name = e.Info.Name;
                seen.Add(name);
                PState prev; bool had = _prevState.TryGetValue(name, out prev);
                bool bad = IsProblem(e) && !e.Info.IsVirtualPrinter;
                // The earlier state decides whether this is a new problem, so a printer that stays
                // broken across snapshots is counted only once.
                bool wasBad = had && (prev == PState.Hardware || prev == PState.SoftOffline || prev == PState.Stuck);
                _prevState[name] = e.State;

                // Count a transition into each problem kind so the exported report
                // can break down "what kind of failures occur most" (Phase 1-K).
                if (bad && !wasBad)
                {
                    // Record which kind just appeared so the report can break
                    // failures down by kind: hardware vs software vs stuck.
                    string kind = e.State == PState.Stuck ? "prob_stuck"
                        : e.State == PState.SoftOffline ? (e.Info.IsPaused ? "prob_paused" : "prob_offline")
                        : (e.Pill == "ออฟไลน์" ? "prob_offline" : "prob_hw");
                    UsageStats.Add(kind);
                    UsageStats.Add(hour);
                    UsageStats.Add("pm|" + ModelOf(e) + "|" + PortLabel(e.Info));
                    UsageStats.Add("po|" + (e.Origin != null ? e.Origin.Code : "unknown"));
                    UsageStats.RecordPrinterProblem(name);
                }

                HeartbeatPrinter hp = new HeartbeatPrinter();
                hp.n = name;
                hp.m = ModelOf(e);
                hp.p = PortLabel(e.Info);
                hp.o = (e.Origin != null ? e.Origin.Code : "unknown");
                hp.ov = (e.Origin != null ? e.Origin.Vendor : null);
                hp.d = (e.Info.Driver != null ? e.Info.Driver.DriverName : e.Info.DriverName);
                hp.s = e.Pill;
                hp.bad = bad;
                hp.v = e.Info.IsVirtualPrinter;
                hb.Add(hp);
            }
            List<string> removed = new List<string>();
            foreach (string k in _prevState.Keys) if (!seen.Contains(k)) removed.Add(k);
            foreach (string k in removed) _prevState.Remove(k);

            // The heartbeat list is replaced as a whole after it is fully built.
            _hbPrinters = hb;
        }
        private void ApplyHeroLicenseAndDriverHints(List<PrinterEval> problems, int realOk)
        {
            // Phase 2: a printer that keeps failing/ jamming(=suspect driver) gets a hint
            // to replace the driver.
            {
                // A suspect driver origin with three or more problems in seven days overwrites the
                // hero title and subtitle for the first such printer and calls for the shop.
                // Without a valid licence the action button is then relabelled: disabled while the
                // key is being checked, otherwise pointing to registration or renewal.
                bool hintShown = false;
                foreach (PrinterEval e in problems)
                {
                    if (e.Origin != null && e.Origin.IsSuspect)
                    {
                        int recent = UsageStats.RecentProblems(e.Info.Name, 7);
                        if (recent >= 3)
                        {
                            _hero.Title = e.Info.Name + (e.State == PState.Stuck ? " งานค้างบ่อย" : " มีปัญหาบ่อย");
                            _hero.Subtitle = "เกิดปัญหา " + recent + " ครั้งใน 7 วัน — น่าจะเกิดจาก " + e.Origin.ListText + " · สแกน QR มุมขวาล่างให้ร้านช่วยเปลี่ยน Driver";
                            _needsShop = true;
                            hintShown = true;
                            break;
                        }
                    }
                }
                if (_lic.Allowed || _snap == null) return;
                if (_lic.State == LicState.Pending)
                {
                    _hero.ActionButton.Text = "กำลังตรวจสอบคีย์...";
                    _hero.ActionButton.Enabled = false;
                    if (problems.Count == 0 && _snap.Spooler.IsRunning) _pill.SetStatus("กำลังตรวจสอบคีย์", IosTone.Neutral);
                }
                else
                {
                    string why = _lic.State == LicState.Expired ? "คีย์หมดอายุแล้ว ต่ออายุเพื่อให้โปรแกรมซ่อมให้"
                        : (_lic.State == LicState.NeedCheck ? "ต้องเชื่อมต่อเน็ตเพื่อยืนยันคีย์ก่อน" : "ยังไม่มีคีย์ ลงทะเบียนเพื่อให้โปรแกรมซ่อมให้");
                    _hero.ActionButton.Text = _lic.State == LicState.Expired ? "ต่ออายุเพื่อใช้งาน" : "ลงทะเบียนเพื่อใช้งาน";
                    _hero.ActionButton.Enabled = true;
                    // With a problem or a stopped spooler the licence reason replaces the subtitle
                    // unless the driver hint already did, and the shop is called for.
                    if (problems.Count > 0 || !_snap.Spooler.IsRunning)
                    {
                        if (!hintShown) _hero.Subtitle = why + " · หรือสแกน QR มุมขวาล่างเพื่อติดต่อร้าน";
                        _needsShop = true;
                        _pill.SetStatus("ต้องตรวจสอบ", IosTone.Danger);
                    }
                    else
                    {
                    _hero.Subtitle = (realOk > 0 ? realOk + " เครื่องทำงานปกติ · ตรวจล่าสุด " + _snap.Time.ToString("HH:mm") + " · " + why : why + " · ขอรับคีย์ได้ที่ร้าน (สแกน QR มุมขวาล่าง)");
                        _pill.SetStatus("ยังไม่ลงทะเบียน", IosTone.Neutral);
                    }
                }
            }
        }

        // ---- dispose ----------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            // Releases the timer and tray, unsubscribes the licence event, clears the printer
            // provider outside preview mode, and destroys the generated tray icon handle.
            if (disposing)
            {
                if (_timer != null) _timer.Dispose();
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
                LicenseManager.Changed -= _licChanged;
                if (!previewOnly) LicenseManager.PrinterProvider = null;
                if (_trayDot != null) { DestroyIcon(_trayDot.Handle); _trayDot.Dispose(); _trayDot = null; }
            }
            base.Dispose(disposing);
        }
    }
}
