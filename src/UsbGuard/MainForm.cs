/*
 * Runs the main window of the USB protection tool. It builds six views (dashboard, scanner, USB
 * drives, quarantine, logs, settings), switches between them from a tab strip, and routes user
 * actions to the threat database, quarantine vault, scan orchestrator, USB monitor and database
 * updater. A scan runs on a background thread that first reserves the orchestrator's single scan
 * slot; progress, result rows and later cloud verdicts come back to the UI thread through
 * SafeInvoke. A USB arrival is caught in WndProc and handled on the thread pool, where it may
 * start an automatic scan. Language, licence and update events from static services re-run
 * localization, feature gating and the update button. A preview instance builds the same layout
 * with null services and sample rows, so data-touching paths check previewOnly first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UsbGuard
{
    // Main dashboard window for USB Drive Protection.
    public class MainForm : Form
    {
        /// <summary>
        /// Only touched in OnFormClosing, which disposes it and sets it back to null when it is
        /// set.
        /// </summary>
        private System.Threading.Timer _silentUpdateTimer;
        /// <summary>
        /// Hides the quick theme toggle before applying the theme, so an outside caller controls
        /// the mode from then on. ApplyTheme still rewrites the button's text, but the button stays
        /// hidden.
        /// </summary>
        internal void ApplyMasterTheme(bool dark)
{
    _btnThemeQuick.Visible = false;
    ApplyTheme(dark);
}
        /// <summary>
        /// Returns an empty string until BuildLayout has created the label. After ApplyLocalization
        /// it holds the brand line and the developer line, joined by a CRLF.
        /// </summary>
        public string ShopBrandFooterText => _lblFooterBrand == null ? "" : _lblFooterBrand.Text;
        // ===================== Dependencies & State =====================
        private readonly ThreatDatabase _db;
        /// <summary>
        /// These services are all null in a preview instance. Every path below that dereferences
        /// them is guarded by a previewOnly check, or is reached from a control that
        /// LockPreviewActions disables.
        /// </summary>
        private readonly QuarantineVault _vault;
        private readonly ScanOrchestrator _orch;
        private readonly UsbMonitorAndRepair _usbMon;
        private readonly ThreatDbUpdater _dbUpd;
        private readonly SingleInstanceIpc _ipc;
        /// <summary>
        /// When true, the form skips real drive enumeration and WM_DEVICECHANGE handling, uses a
        /// fixed Defender status on the dashboard, and lets the close button really close the form
        /// instead of hiding it.
        /// </summary>
        private readonly bool _testMode;

        // ===================== Shared controls =====================
        private Panel _sidebar;
        private Panel _contentHost;
        private Panel _licenseBanner;
        private Label _lblLicenseBanner;
        private ModernButton _btnOpenLicenseBanner;
        /// <summary>
        /// Hidden until HandleCloudResultUpdate sees a malicious cloud verdict that needs
        /// confirmation. It is hidden again whenever its button is clicked.
        /// </summary>
        private Panel _cloudAlertBanner;
        private Label _lblCloudAlert;
        private ModernButton _btnCloudQuarantineNow;
        /// <summary>
        /// The single result the cloud banner refers to. A newer alert overwrites it before the
        /// user acts, and OnCloudQuarantineNowClick always clears it.
        /// </summary>
        private FileScanResult _pendingCloudAlertFile;
        /// <summary>
        /// Index (0–5) of the visible view. ApplyTheme reads it to give the active tab its
        /// highlight background again after recolouring.
        /// </summary>
        private int _activeSection;
        /// <summary>
        /// The RegisterCard, RegisterListView, MakeSectionHeader and MakeMutedLabel helpers fill
        /// these lists while BuildLayout runs. ApplyTheme walks them, so a card or label created
        /// without its helper keeps its old colours after a theme switch.
        /// </summary>
        private readonly List<RoundedCardPanel> _cards = new List<RoundedCardPanel>();
        private readonly List<ThemedListView> _listViews = new List<ThemedListView>();
        private readonly List<Label> _sectionHeaders = new List<Label>();
        private readonly List<Label> _mutedLabels = new List<Label>();
        /// <summary>
        /// Index i of this array and of _views belong together: 0 dashboard, 1 scanner, 2 USB, 3
        /// quarantine, 4 logs, 5 settings. SwitchSection, RefreshLicenseGate and ApplyLocalization
        /// all rely on that numbering.
        /// </summary>
        private readonly Button[] _navButtons = new Button[6];
        private readonly Panel[] _views = new Panel[6];
        private ModernButton _btnLicBadge;
        private Label _lblFooterBrand;
        private ModernButton _btnLangQuick;
        private ModernButton _btnThemeQuick;

        // ===================== Dashboard =====================
        private KpiCardControl _kpiScans;
        private KpiCardControl _kpiQuarantine;
        private KpiCardControl _kpiHashes;
        private KpiCardControl _kpiDefender;
        private Label _lblShieldStatus;
        private RoundedCardPanel _dropCard;
        private Label _lblDropHint;
        private ModernButton _btnPickFiles;
        private ModernButton _btnPickFolder;
        private ModernButton _btnQuickScan;
        private Label _lblDashUsbTitle;
        private ListBox _lstDashUsb;

        // ===================== Scanner page =====================
        private ModernProgressBar _scanProgress;
        private Label _lblScanStatus;
        private ModernButton _btnCancelScan;
        private ModernButton _btnQuarantineSel;
        private ModernButton _btnAllowSel;
        private SplitContainer _scanSplit;
        private ThemedListView _lvScanResults;
        private Label _lblEvidenceHeader;
        private TextBox _txtEvidenceDetail;
        /// <summary>
        /// Holds the rows of the latest scan. It is cleared when a scan starts and appended on the
        /// UI thread by AppendScanRow. ApplyLocalization checks whether it is empty before showing
        /// the empty hint.
        /// </summary>
        private readonly List<FileScanResult> _currentScanResults = new List<FileScanResult>();
        /// <summary>
        /// Written on the UI thread (cancel button, Dispose, scan start) and read from the worker
        /// thread through the cancel callback passed to RunScan. volatile makes the worker see the
        /// write on its next poll.
        /// </summary>
        private volatile bool _cancelRequested;

        // ===================== USB page =====================
        private ThemedListView _lvUsbDrives;
        private ModernButton _btnUsbScan;
        private ModernButton _btnUsbTrust;
        private ModernButton _btnUsbRefresh;
        private Label _lblRepairTitle;
        private Label _lblRepairHint;
        private ModernButton _btnRepairScan;
        private ModernButton _btnRepairRun;
        private CheckedListBox _clbHiddenFolders;
        /// <summary>
        /// Last drive list shown, replaced as a whole by PopulateUsbLists on the UI thread. WndProc
        /// copies it as the "before" snapshot that arrival handling compares against.
        /// </summary>
        private List<UsbDriveInfo> _connectedDrives = new List<UsbDriveInfo>();
        /// <summary>
        /// Kept index-for-index with the items of _clbHiddenFolders. The repair step copies each
        /// item's check state into the Selected flag at the same index.
        /// </summary>
        private List<HiddenFolderItem> _foundHidden = new List<HiddenFolderItem>();

        // ===================== Quarantine page =====================
        private ThemedListView _lvVault;
        private ModernButton _btnVaultRestore;
        private ModernButton _btnVaultRestoreAllow;
        private ModernButton _btnVaultDelete;

        // ===================== Logs page =====================
        private ThemedListView _lvLogs;
        private ModernButton _btnExportCsv;
        private ModernButton _btnExportTxt;
        private ModernButton _btnExportJson;

        // ===================== Settings page =====================
        private Label _lblSecProtection, _lblSecDatabase, _lblSecSystem;
        private Label _lblAbuseKey, _lblVtKey;
        private CheckBox _chkAutoUsb, _chkAutoQuarantine, _chkShareStats, _chkVtEnable;
        private TextBox _txtAbuseKey, _txtVtKey;
        private ModernButton _btnSaveSettings;
        private ModernButton _btnUpdDefender;
        private ModernButton _btnUpdDefenderWeb;
        private ModernButton _btnUpdMb;
        private ModernButton _btnExportDb;
        private ModernButton _btnImportDb;
        private ModernButton _btnInstallPc;
        private ModernButton _btnUninstallPc;
        private CheckBox _chkAutoStart;
        private CheckBox _chkExplorerMenu;
        private Label _lblAppVer;
        private ModernButton _btnCheckAppUpd;
        private ModernButton _btnApplyAppUpd;

        // ===================== Tray =====================
        private NotifyIcon _tray;
        private ToolStripMenuItem _miOpen, _miPause, _miQuick, _miExit;
        /// <summary>
        /// Toggled from the tray menu. While true, TryAutoScan and HandleUsbArrivalEvent start no
        /// automatic scan, and the licensed shield status shows the paused text.
        /// </summary>
        private bool _usbGuardPaused;
        /// <summary>
        /// Set just before a programmatic Close. OnFormClosing then performs a real shutdown
        /// instead of hiding the form to the tray.
        /// </summary>
        private bool _forceExit;

        // ===================== Font cache for nav buttons =====================
        private readonly Font _navRegularFont = UiTheme.MakeFont(9.25f, FontStyle.Regular);
        private readonly Font _navBoldFont = UiTheme.MakeFont(9.25f, FontStyle.Bold);

        // ===================== Constructors =====================
        private readonly bool previewOnly;

        /// <summary>
        /// Public entry point for a normal window. It forwards to the private constructor with
        /// preview off.
        /// </summary>
        public MainForm(ThreatDatabase db, QuarantineVault vault, ScanOrchestrator orch,
            UsbMonitorAndRepair usbMon, ThreatDbUpdater dbUpd, SingleInstanceIpc ipc = null, bool testMode = false)
            : this(db, vault, orch, usbMon, dbUpd, ipc, testMode, false)
        {
        }

        /// <summary>
        /// Builds a display-only window. Test mode is on, so device messages are ignored and
        /// closing is not turned into hiding. No settings are loaded, so theme and language are
        /// whatever UiTheme and I18n currently hold.
        /// </summary>
        internal static MainForm CreatePreview() => new MainForm(null, null, null, null, null, null, true, true);

        /// <summary>
        /// Builds the layout first and then either fills it with sample data (preview) or
        /// subscribes to events and loads live state. Everything after BuildLayout assumes every
        /// control field is already assigned.
        /// </summary>
        private MainForm(ThreatDatabase db, QuarantineVault vault, ScanOrchestrator orch,
            UsbMonitorAndRepair usbMon, ThreatDbUpdater dbUpd, SingleInstanceIpc ipc, bool testMode, bool preview)
        {
            previewOnly = preview;
            _db = db;
            _vault = vault;
            _orch = orch;
            _usbMon = usbMon;
            _dbUpd = dbUpd;
            _ipc = ipc;
            _testMode = testMode;

            AppSettingsData initialSettings = null;
            if (!previewOnly)
            {
                // Settings are read before any text is assigned, so the language is already set
                // when the window title is localized two lines below.
                initialSettings = SettingsStore.Load();
                UiTheme.DarkMode = initialSettings.DarkMode;
                I18n.SetLanguage(initialSettings.Language);
            }
            Text = I18n.T("app.title");
            Icon = UiTheme.LoadAppIcon();
            MinimumSize = new Size(UiTheme.Px(960), UiTheme.Px(640));
            ClientSize = new Size(UiTheme.Px(1080), UiTheme.Px(710));
            StartPosition = FormStartPosition.CenterScreen;
            // Drag handlers are attached only on the non-preview path below. PopulatePreview also
            // switches AllowDrop back off.
            AllowDrop = true;
            Font = UiTheme.MakeFont(9.5f, FontStyle.Regular);

            BuildLayout();
            // Runs after BuildLayout so that every control created there is covered.
            UiTheme.DisableMnemonicsRecursive(this);

            // Returns before any event subscription, so a preview never reacts to language,
            // licence or update events. The unsubscriptions in Dispose are harmless no-ops for it.
            if (previewOnly)
            {
                ApplyLocalization();
                ApplyTheme(UiTheme.DarkMode);
                PopulatePreview();
                SwitchSection(0);
                return;
            }

            // The form and the dashboard drop card share the same drag handlers. The card
            // registers its own in BuildDashboardView.
            DragEnter += OnFormDragEnter;
            DragDrop += OnFormDragDrop;
            I18n.LanguageChanged += OnLanguageChanged;
            LicenseManager.StateChanged += OnLicenseStateChanged;
            AppUpdater.UpdateReady += OnAppUpdateReady;
            FormClosing += OnFormClosing;

            // ApplyLocalization already runs RefreshLicenseGate and RefreshDashboardKpis. The
            // explicit RefreshLicenseGate below repeats the gating after the theme and the first
            // section are set.
            ApplyLocalization();
            ApplyTheme(UiTheme.DarkMode);
            SwitchSection(0);
            RefreshLicenseGate();
            // In test mode an empty list is passed, which makes the dashboard show the "no USB"
            // placeholder without touching real drives.
            if (!_testMode) RefreshUsbDrives(); else PopulateUsbLists(new List<UsbDriveInfo>());
            RefreshQuarantineList();
            RefreshLogsList();
            LoadSettingsIntoUi();
            // These controls are still built, themed and localized, and RefreshLicenseGate keeps
            // setting their Enabled state. They are simply never shown in this window.
            foreach (Control hiddenLegacy in new Control[] { _btnInstallPc, _btnUninstallPc, _btnCheckAppUpd, _btnApplyAppUpd, _chkAutoStart, _chkExplorerMenu, _btnLicBadge })
                hiddenLegacy.Visible = false;
        }

        /// <summary>
        /// Fills every view with fixed sample rows in Thai, whatever the current language, and
        /// disables interaction. ApplyLocalization has already run, so assignments here override
        /// its text, such as the USB tab caption.
        /// </summary>
        private void PopulatePreview()
        {
            AllowDrop = false;
            _dropCard.AllowDrop = false;
            _licenseBanner.Visible = false;
            _btnLangQuick.Visible = false;
            _btnThemeQuick.Visible = false;
            // The parent of _lblSecSystem is the settings "system" card, so this hides that whole
            // card.
            _lblSecSystem.Parent.Visible = false;
            // Walks each view's full control tree. List views stay enabled, so selecting a sample
            // row still updates the evidence box through the preview branch of
            // OnScanResultSelected.
            foreach (Panel view in _views) LockPreviewActions(view);
            _kpiScans.SetData(I18n.T("dash.kpi_scans"), "1", "", UiTheme.AccentBlue);
            _kpiQuarantine.SetData(I18n.T("dash.kpi_quarantine"), "1", "", UiTheme.AccentAmber);
            _kpiHashes.SetData(I18n.T("dash.kpi_hashes"), "240", "12 rules", UiTheme.AccentEmerald);
            _kpiDefender.SetData(I18n.T("dash.kpi_defender"), "พร้อม", "ตัวอย่าง", UiTheme.AccentEmerald);
            _lblShieldStatus.Text = "ผลการตรวจ USB ตัวอย่าง";
            _lblDropHint.Text = "ปลดล็อกเพื่อเลือกไฟล์ โฟลเดอร์ หรือสแกน USB";
            _lstDashUsb.Items.Clear();
            _navButtons[2].Text = "ไดรฟ์ USB";
            _lstDashUsb.Items.Add("E:   OFFICE USB   ·   32 GB");
            _lvUsbDrives.Items.Add(new ListViewItem(new[] { "E:", "OFFICE USB", "exFAT", "8 GB / 32 GB", "—" }));
            _lblScanStatus.Text = "ตัวอย่างผลสแกน  ·  ตรวจ 2 ไฟล์";
            _scanProgress.Value = 100;
            _lvScanResults.Items.Add(new ListViewItem(new[] { "ปกติ", "report.pdf", "ผ่าน", "ไม่พบการแจ้งเตือน" }));
            _lvScanResults.Items.Add(new ListViewItem(new[] { "ตรวจพบ", "sample.tmp", "กักกันแล้ว", "ตรงกับกฎตัวอย่าง" }));
            _txtEvidenceDetail.Text = "เลือกไฟล์เพื่อดูรายละเอียด";
            _lvVault.Items.Add(new ListViewItem(new[] { "sample.tmp", "E:\\Demo\\sample.tmp", "ตรงกับกฎตัวอย่าง", "14:32" }));
            _lvLogs.Items.Add(new ListViewItem(new[] { "14:32", "USB", "E:\\Demo", "2", "1", "1" }));
            _chkAutoUsb.Checked = true;
            _chkAutoQuarantine.Checked = true;
        }

        /// <summary>
        /// Recursive. Buttons, check boxes and checked lists are disabled, while text boxes are
        /// only made read-only, so their text stays readable and selectable.
        /// </summary>
        private static void LockPreviewActions(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Button || control is CheckBox || control is CheckedListBox) control.Enabled = false;
                if (control is TextBox text) text.ReadOnly = true;
                LockPreviewActions(control);
            }
        }

        /// <summary>
        /// Safe to call from any thread, because the close is marshalled through SafeInvoke.
        /// Setting _forceExit first makes OnFormClosing shut down instead of hiding to the tray.
        /// </summary>
        public void ForceCloseFromBackground()
        {
            SafeInvoke(() => { _forceExit = true; Close(); });
        }

        /// <summary>True when the main USB action buttons are enabled (manager unlocked).</summary>
        public bool AreGatedActionsEnabled()
        {
            // True only when all five are enabled. RefreshLicenseGate sets them from the same
            // licence flag, so in normal use they agree.
            return _btnPickFiles.Enabled && _btnQuickScan.Enabled && _btnUsbScan.Enabled && _btnRepairRun.Enabled && _btnUpdMb.Enabled;
        }

        /// <summary>Nav labels come from I18n via ApplyLocalization (unit-test helper).</summary>
        public string GetNavButtonText(int index)
        {
            // An index outside 0–5 yields an empty string instead of throwing.
            if (index < 0 || index >= _navButtons.Length) return "";
            return _navButtons[index].Text;
        }

        /// <summary>
        /// Runs the action inline on the UI thread, or queues it asynchronously with BeginInvoke
        /// from other threads, so a worker never waits for the UI. It does nothing once the form is
        /// disposed. A failure in BeginInvoke, such as the handle going away between the check and
        /// the call, is swallowed.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (IsDisposed) return;
            try
            {
                // A queued action runs later on the UI thread, outside this try, so an exception
                // inside it is not caught here. Only an action run inline has its exceptions
                // swallowed.
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch { }
        }
        /// <summary>
        /// Returns its argument so a card can be created, registered and assigned in one
        /// expression.
        /// </summary>
        private RoundedCardPanel RegisterCard(RoundedCardPanel card)
        {
            _cards.Add(card);
            return card;
        }

        /// <summary>
        /// Same pattern as RegisterCard. Registered list views get recoloured by ApplyTheme.
        /// </summary>
        private ThemedListView RegisterListView(ThemedListView lv)
        {
            _listViews.Add(lv);
            return lv;
        }

        /// <summary>
        /// Every header made here gets the primary text colour from ApplyTheme.
        /// </summary>
        private Label MakeSectionHeader()
        {
            var l = new Label
            {
                Font = UiTheme.MakeFont(10f, FontStyle.Bold),
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
            _sectionHeaders.Add(l);
            return l;
        }

        /// <summary>
        /// Labels made here get the muted text colour from ApplyTheme instead of the primary one.
        /// </summary>
        private Label MakeMutedLabel()
        {
            var l = new Label
            {
                Font = UiTheme.MakeFont(8.8f, FontStyle.Regular),
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
            _mutedLabels.Add(l);
            return l;
        }

        /// <summary>
        /// Sets the cancel flag first, so a scan worker still running stops at its next poll.
        /// Static events are unsubscribed because a static event would otherwise keep this form
        /// reachable and keep calling into disposed controls. The fonts are released after the base
        /// call has disposed the controls that used them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _cancelRequested = true;
            base.Dispose(disposing);
            if (disposing)
            {
                _navRegularFont.Dispose();
                _navBoldFont.Dispose();
                I18n.LanguageChanged -= OnLanguageChanged;
                LicenseManager.StateChanged -= OnLicenseStateChanged;
                AppUpdater.UpdateReady -= OnAppUpdateReady;
                // The tray icon is disposed in FormClosing.
            }
        }

        // ===================== Layout build =====================
        private void BuildLayout()
        {
            // First builds a vertical sidebar (brand, nav list, footer), then turns the same panel
            // into a 48-pixel horizontal tab strip and hides the vertical parts. It then adds the
            // content host with its two banners and the six views. With docking, the control added
            // last is laid out first, which explains the Add order used throughout this layout
            // code.
            _sidebar = new Panel();
            _sidebar.Dock = DockStyle.Left;
            _sidebar.Width = UiTheme.Px(236);
            _sidebar.Padding = UiTheme.Pad(14, 16);
            Controls.Add(_sidebar);

            // Brand header
            var brandPanel = new Panel();
            brandPanel.Dock = DockStyle.Top;
            brandPanel.Height = UiTheme.Px(74);
            var logoPanel = new LogoBadgePanel();
            logoPanel.Location = new Point(0, UiTheme.Px(2));
            logoPanel.Size = new Size(UiTheme.Px(48), UiTheme.Px(48));
            logoPanel.Padding = UiTheme.Pad(4);
            var logoPic = new PictureBox();
            logoPic.SizeMode = PictureBoxSizeMode.Zoom;
            logoPic.Dock = DockStyle.Fill;
            logoPic.BackColor = Color.FromArgb(248, 250, 252);

            logoPic.Image = UiTheme.LoadEmbeddedImage("ShopLogo.png", "shop_logo.png");
            logoPanel.Controls.Add(logoPic);
            brandPanel.Controls.Add(logoPanel);
            var titleLbl = new Label();
            titleLbl.Text = "USB Drive Protection";
            titleLbl.ForeColor = Color.White;
            titleLbl.Font = UiTheme.MakeFont(13f, FontStyle.Bold);
            titleLbl.Location = new Point(UiTheme.Px(58), UiTheme.Px(4));
            titleLbl.AutoSize = true;
            brandPanel.Controls.Add(titleLbl);
            var verLbl = new Label();
            verLbl.Text = "v" + AppUpdater.CurrentVersion;
            verLbl.ForeColor = Color.FromArgb(148, 163, 184);
            verLbl.Font = UiTheme.MakeFont(8.5f, FontStyle.Regular);
            verLbl.Location = new Point(UiTheme.Px(60), UiTheme.Px(29));
            verLbl.AutoSize = true;
            brandPanel.Controls.Add(verLbl);
            var divider = new Panel();
            divider.Dock = DockStyle.Bottom;
            divider.Height = 1;
            divider.BackColor = Color.FromArgb(30, 41, 59);
            brandPanel.Controls.Add(divider);

            // Footer (license badge + language switch)
            var footerPanel = new Panel();
            // Footer of the vertical sidebar. It ends up hidden, and its language button is moved
            // into the tab strip, so only the theme button remains in the hidden panel.
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = UiTheme.Px(148);
            _btnLicBadge = new ModernButton();
            _btnLicBadge.Dock = DockStyle.Top;
            _btnLicBadge.Height = UiTheme.Px(38);
            UiTheme.StyleButton(_btnLicBadge, UiTheme.AccentAmber, Color.White);
            _btnLicBadge.Click += (_, __) => OpenLicenseDialog();

            var quickPrefRow = new Panel();
            quickPrefRow.Dock = DockStyle.Top;
            quickPrefRow.Height = UiTheme.Px(42);
            quickPrefRow.Padding = new Padding(0, UiTheme.Px(8), 0, 0);
            _btnLangQuick = new ModernButton();
            _btnLangQuick.Dock = DockStyle.Left;
            _btnLangQuick.Width = UiTheme.Px(98);
            UiTheme.StyleButton(_btnLangQuick, Color.FromArgb(30, 41, 59), Color.White);
            // Flips between "th" and "en" only. Any other current language becomes "th".
            // I18n.SetLanguage raises LanguageChanged, which relabels the form, and the choice is
            // then written back to settings.
            _btnLangQuick.Click += (_, __) =>
            {
                string next = I18n.CurrentLang == "th" ? "en" : "th";
                I18n.SetLanguage(next);
                var s = SettingsStore.Load();
                s.Language = next;
                SettingsStore.Save(s);
            };

            _btnThemeQuick = new ModernButton();
            _btnThemeQuick.Dock = DockStyle.Right;
            _btnThemeQuick.Width = UiTheme.Px(98);
            UiTheme.StyleButton(_btnThemeQuick, Color.FromArgb(30, 41, 59), Color.White);
            // Applies the opposite theme at once and saves it. Settings are reloaded first, so
            // other saved fields are kept.
            _btnThemeQuick.Click += (_, __) =>
            {
                var dark = !UiTheme.DarkMode;
                ApplyTheme(dark);
                var s = SettingsStore.Load();
                s.DarkMode = dark;
                SettingsStore.Save(s);
            };
            quickPrefRow.Controls.Add(_btnThemeQuick);
            quickPrefRow.Controls.Add(_btnLangQuick);
            _lblFooterBrand = new Label();
            _lblFooterBrand.Dock = DockStyle.Fill;
            _lblFooterBrand.ForeColor = Color.FromArgb(148, 163, 184);
            _lblFooterBrand.Font = UiTheme.MakeFont(8f, FontStyle.Regular);
            _lblFooterBrand.Padding = new Padding(0, UiTheme.Px(10), 0, 0);
            footerPanel.Controls.Add(_lblFooterBrand);
            footerPanel.Controls.Add(quickPrefRow);
            footerPanel.Controls.Add(_btnLicBadge);

            // Navigation
            var navPanel = new Panel();
            navPanel.Dock = DockStyle.Fill;
            navPanel.Padding = new Padding(0, UiTheme.Px(10), 0, 0);
            // Counts down because docked Top controls stack in reverse Add order. Adding 5 first
            // and 0 last puts button 0 at the top of the vertical list.
            for (int i = 5; i >= 0; i--)
            {
                // Copies the loop variable, so each click handler keeps its own index and does not
                // share one variable.
                int idx = i;
                var btn = new Button
                {
                    FlatStyle = FlatStyle.Flat,
                    UseMnemonic = false
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.Dock = DockStyle.Top;
                btn.Height = UiTheme.Px(42);
                btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 41, 59);
                btn.Font = _navRegularFont;
                btn.Click += (_, __) => SwitchSection(idx);
                _navButtons[i] = btn;
                navPanel.Controls.Add(btn);
            }

            _sidebar.Controls.Add(navPanel);
            _sidebar.Controls.Add(footerPanel);
            _sidebar.Controls.Add(brandPanel);

            // Horizontal page menu.
            _sidebar.Dock = DockStyle.Top;
            // Turns the sidebar into a 48-pixel bar across the top of the window.
            _sidebar.Height = UiTheme.Px(48);
            _sidebar.Padding = UiTheme.Pad(2, 2);
            // The vertical-sidebar pieces remain built and referenced, but they take no space
            // while hidden.
            brandPanel.Visible = footerPanel.Visible = navPanel.Visible = false;
            // Seven columns: six nav tabs and one fixed column for the language button.
            var tabs = new TableLayoutPanel
            {
                Name = "PageTabs",
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 7,
                Margin = Padding.Empty
            };
            foreach (var nav in _navButtons)
            {
                // Percent columns share the width left after the absolute column: six columns of
                // 100/6 ≈ 16.67% each.
                tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666F));
                nav.Dock = DockStyle.Fill;
                // Adding without a cell position fills the next free cell, so nav button i lands
                // in column i.
                tabs.Controls.Add(nav);
            }
            // Fixed 82-pixel column (scaled by UiTheme.Px) for the language switch at the right
            // end.
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiTheme.Px(82)));
            // Adding the language button to the table moves it out of the footer row, because a
            // control can have only one parent.
            _btnLangQuick.Dock = DockStyle.Fill;
            tabs.Controls.Add(_btnLangQuick);
            _sidebar.Controls.Add(tabs);
            tabs.BringToFront();

            // Content area
            var rightHost = new Panel();
            rightHost.Dock = DockStyle.Fill;
            Controls.Add(rightHost);
            // Brought to the front so it is laid out after the top strip and its Fill takes only
            // the remaining area.
            rightHost.BringToFront();

            _licenseBanner = new Panel();
            _licenseBanner.Dock = DockStyle.Top;
            _licenseBanner.Height = UiTheme.Px(48);
            _licenseBanner.Padding = UiTheme.Pad(16, 6);

            _btnOpenLicenseBanner = new ModernButton();
            _btnOpenLicenseBanner.Dock = DockStyle.Right;
            _btnOpenLicenseBanner.Width = UiTheme.Px(150);
            UiTheme.StyleButton(_btnOpenLicenseBanner, UiTheme.AccentAmber, Color.White);
            _btnOpenLicenseBanner.Click += (_, __) => OpenLicenseDialog();

            _lblLicenseBanner = new Label();
            _lblLicenseBanner.Dock = DockStyle.Fill;
            _lblLicenseBanner.Font = UiTheme.MakeFont(9f, FontStyle.Bold);
            _lblLicenseBanner.TextAlign = ContentAlignment.MiddleLeft;

            _licenseBanner.Controls.Add(_lblLicenseBanner);
            _licenseBanner.Controls.Add(_btnOpenLicenseBanner);

            // Cloud alert banner
            _cloudAlertBanner = new Panel();
            // Docked at the top above the content, just under the licence banner.
            _cloudAlertBanner.Dock = DockStyle.Top;
            _cloudAlertBanner.Height = UiTheme.Px(48);
            _cloudAlertBanner.Padding = UiTheme.Pad(16, 6);
            _cloudAlertBanner.Visible = false;

            _btnCloudQuarantineNow = new ModernButton();
            _btnCloudQuarantineNow.Dock = DockStyle.Right;
            _btnCloudQuarantineNow.Width = UiTheme.Px(140);
            UiTheme.StyleButton(_btnCloudQuarantineNow, UiTheme.AccentCrimson, Color.White);
            _btnCloudQuarantineNow.Click += OnCloudQuarantineNowClick;

            _lblCloudAlert = new Label();
            _lblCloudAlert.Dock = DockStyle.Fill;
            _lblCloudAlert.Font = UiTheme.MakeFont(9f, FontStyle.Bold);
            _lblCloudAlert.TextAlign = ContentAlignment.MiddleLeft;

            _cloudAlertBanner.Controls.Add(_lblCloudAlert);
            _cloudAlertBanner.Controls.Add(_btnCloudQuarantineNow);

            _contentHost = new Panel();
            _contentHost.Dock = DockStyle.Fill;
            _contentHost.Padding = UiTheme.Pad(18);
            // The Fill host is added first and the two Top banners after it. The licence banner is
            // added last, so it docks first and sits above the cloud banner.
            rightHost.Controls.Add(_contentHost);
            rightHost.Controls.Add(_cloudAlertBanner);
            rightHost.Controls.Add(_licenseBanner);

            // The order here fixes the index numbering that _navButtons and SwitchSection rely on.
            _views[0] = BuildDashboardView();
            _views[1] = BuildScannerView();
            _views[2] = BuildUsbView();
            _views[3] = BuildQuarantineView();
            _views[4] = BuildLogsView();
            _views[5] = BuildSettingsView();
            // All six views fill the same host. Only Visible, set by SwitchSection, decides which
            // one is seen.
            for (int i = 0; i < 6; i++)
            {
                _views[i].Dock = DockStyle.Fill;
                _views[i].Visible = false;
                _contentHost.Controls.Add(_views[i]);
            }
        }

        // ===================== Dashboard =====================
        private Panel BuildDashboardView()
        {
            // Top to bottom the dashboard shows: shield status, the KPI row, a spacer, the drop
            // card, a spacer, then the USB device card filling the rest. Controls are added in
            // reverse of that order because of docking.
            var panel = new Panel();

            _lblShieldStatus = new Label();
            _lblShieldStatus.Dock = DockStyle.Top;
            _lblShieldStatus.Height = UiTheme.Px(36);
            _lblShieldStatus.Font = UiTheme.MakeFont(14f, FontStyle.Bold);

            // KPI row
            var kpiRow = new TableLayoutPanel();
            // Four equal cards. The last one has no right margin, so the row ends flush with the
            // card edges.
            kpiRow.Dock = DockStyle.Top;
            kpiRow.Height = UiTheme.Px(104);
            kpiRow.ColumnCount = 4;
            kpiRow.RowCount = 1;
            for (int i = 0; i < 4; i++) kpiRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));

            _kpiScans = new KpiCardControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, UiTheme.Px(10), 0)
            };
            _kpiQuarantine = new KpiCardControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, UiTheme.Px(10), 0)
            };
            _kpiHashes = new KpiCardControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, UiTheme.Px(10), 0)
            };
            _kpiDefender = new KpiCardControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            kpiRow.Controls.Add(_kpiScans, 0, 0);
            kpiRow.Controls.Add(_kpiQuarantine, 1, 0);
            kpiRow.Controls.Add(_kpiHashes, 2, 0);
            kpiRow.Controls.Add(_kpiDefender, 3, 0);

            // Drop zone card
            _dropCard = RegisterCard(new RoundedCardPanel());
            // Fixed height 148 with a dashed inner frame. The hint label docks at the top and the
            // action wrapper at the bottom.
            _dropCard.Dock = DockStyle.Top;
            _dropCard.Height = UiTheme.Px(148);
            _dropCard.DashedInnerFrame = true;
            _dropCard.Padding = UiTheme.Pad(18);
            _dropCard.AllowDrop = true;
            // Drag events go to the control under the cursor, so the card needs the same handlers
            // as the form to accept drops on its surface.
            _dropCard.DragEnter += OnFormDragEnter;
            _dropCard.DragDrop += OnFormDragDrop;

            _lblDropHint = new Label();
            _lblDropHint.Dock = DockStyle.Top;
            _lblDropHint.Height = UiTheme.Px(46);
            _lblDropHint.TextAlign = ContentAlignment.MiddleCenter;
            _lblDropHint.Font = UiTheme.MakeFont(10.5f, FontStyle.Bold);
            _lblDropHint.BackColor = Color.Transparent;

            var actionWrap = new Panel();
            actionWrap.Dock = DockStyle.Bottom;
            actionWrap.Height = UiTheme.Px(44);
            actionWrap.BackColor = Color.Transparent;

            // Center actions horizontally and vertically inside the drop frame.
            var actionRow = new FlowLayoutPanel();
            // AutoSize lets the row's width follow its three buttons, so the Layout handler below
            // can centre it.
            actionRow.AutoSize = true;
            actionRow.WrapContents = false;
            actionRow.FlowDirection = FlowDirection.LeftToRight;
            actionRow.BackColor = Color.Transparent;

            _btnPickFiles = new ModernButton
            {
                Size = new Size(UiTheme.Px(148), UiTheme.Px(38)),
                Margin = new Padding(0, 0, UiTheme.Px(10), 0)
            };
            UiTheme.StyleButton(_btnPickFiles, UiTheme.AccentBlue, Color.White);
            _btnPickFiles.Click += OnPickFilesClick;

            _btnPickFolder = new ModernButton
            {
                Size = new Size(UiTheme.Px(156), UiTheme.Px(38)),
                Margin = new Padding(0, 0, UiTheme.Px(10), 0)
            };
            UiTheme.StyleButton(_btnPickFolder, UiTheme.AccentBlue, Color.White);
            _btnPickFolder.Click += OnPickFolderClick;

            _btnQuickScan = new ModernButton
            {
                Size = new Size(UiTheme.Px(198), UiTheme.Px(38)),
                Margin = new Padding(0)
            };
            UiTheme.StyleSecondaryButton(_btnQuickScan);
            _btnQuickScan.Click += OnQuickScanClick;

            actionRow.Controls.Add(_btnPickFiles);
            actionRow.Controls.Add(_btnPickFolder);
            actionRow.Controls.Add(_btnQuickScan);
            actionWrap.Controls.Add(actionRow);
            actionWrap.Layout += (_, __) =>
            {
                // Centres the row on every layout pass. Math.Max clamps at 0 when the row is wider
                // than the wrapper: with unscaled widths 148+10+156+10+198 = 522 and a wrapper 400
                // wide, (400−522)/2 = −61 becomes 0, so the row starts at the left and is clipped
                // on the right.
                int x = Math.Max(0, (actionWrap.ClientSize.Width - actionRow.Width) / 2);
                int y = Math.Max(0, (actionWrap.ClientSize.Height - actionRow.Height) / 2);
                actionRow.Location = new Point(x, y);
            };

            _dropCard.Controls.Add(_lblDropHint);
            _dropCard.Controls.Add(actionWrap);

            // Spacer between drop zone and device panel
            var spacerBottom = new Panel { Dock = DockStyle.Top, Height = UiTheme.Px(14) };
            // Of the two spacers, one is added after the drop card and one before it, so they sit
            // on either side of it.
            var spacerTop = new Panel { Dock = DockStyle.Top, Height = UiTheme.Px(14) };

            // Device panel
            var devCard = RegisterCard(new RoundedCardPanel());
            // Fills whatever height remains below the drop card and shows one line per connected
            // drive, or the placeholder.
            devCard.Dock = DockStyle.Fill;
            devCard.Padding = UiTheme.Pad(16, 12);

            _lblDashUsbTitle = MakeSectionHeader();
            _lblDashUsbTitle.Dock = DockStyle.Top;
            _lblDashUsbTitle.Height = UiTheme.Px(28);

            _lstDashUsb = new ListBox();
            _lstDashUsb.Dock = DockStyle.Fill;
            _lstDashUsb.Font = UiTheme.MakeFont(9.8f, FontStyle.Regular);
            _lstDashUsb.BorderStyle = BorderStyle.None;
            _lstDashUsb.ItemHeight = UiTheme.Px(26);
            _lstDashUsb.IntegralHeight = false;

            devCard.Controls.Add(_lstDashUsb);
            devCard.Controls.Add(_lblDashUsbTitle);

            // Added first so that, as the Fill control, it is laid out last and takes the leftover
            // space.
            panel.Controls.Add(devCard);
            panel.Controls.Add(spacerTop);
            panel.Controls.Add(_dropCard);
            panel.Controls.Add(spacerBottom);
            panel.Controls.Add(kpiRow);
            panel.Controls.Add(_lblShieldStatus);

            return panel;
        }

        // ===================== Scanner =====================
        private Panel BuildScannerView()
        {
            // A header holds the status line, progress bar and action buttons. Below it a
            // horizontal split shows the result grid on top and the evidence text for the selected
            // row underneath.
            var panel = new Panel();

            var topPanel = new Panel { Dock = DockStyle.Top, Height = UiTheme.Px(88) };

            _lblScanStatus = new Label { Dock = DockStyle.Top, Height = UiTheme.Px(26), Font = UiTheme.MakeFont(10.5f, FontStyle.Bold) };
            _scanProgress = new ModernProgressBar { Dock = DockStyle.Top, Height = UiTheme.Px(14), Minimum = 0, Maximum = 100 };

            var buttonsRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = UiTheme.Px(42),
                Padding = new Padding(0, UiTheme.Px(4), 0, 0)
            };

            // Disabled until StartScanAsync enables it, and disabled again when the scan ends or
            // fails.
            _btnCancelScan = new ModernButton
            {
                Size = new Size(UiTheme.Px(142), UiTheme.Px(36)),
                Margin = new Padding(0, 0, UiTheme.Px(8), 0),
                Enabled = false
            };
            UiTheme.StyleButton(_btnCancelScan, UiTheme.AccentCrimson, Color.White);
            // Only sets the flag. The worker sees it when RunScan next calls the cancel callback,
            // so the scan stops at the orchestrator's next check, not at once.
            _btnCancelScan.Click += (_, __) => { _cancelRequested = true; };

            _btnQuarantineSel = new ModernButton
            {
                Size = new Size(UiTheme.Px(172), UiTheme.Px(36)),
                Margin = new Padding(0, 0, UiTheme.Px(8), 0)
            };
            UiTheme.StyleButton(_btnQuarantineSel, UiTheme.AccentAmber, Color.White);
            _btnQuarantineSel.Click += OnQuarantineSelectedClick;

            _btnAllowSel = new ModernButton { Size = new Size(UiTheme.Px(198), UiTheme.Px(36)), Margin = new Padding(0) };
            UiTheme.StyleSecondaryButton(_btnAllowSel);
            _btnAllowSel.Click += OnAllowSelectedClick;

            buttonsRow.Controls.Add(_btnCancelScan);
            buttonsRow.Controls.Add(_btnQuarantineSel);
            buttonsRow.Controls.Add(_btnAllowSel);
            topPanel.Controls.Add(buttonsRow);
            topPanel.Controls.Add(_scanProgress);
            topPanel.Controls.Add(_lblScanStatus);

            _scanSplit = new SplitContainer();
            _scanSplit.Dock = DockStyle.Fill;
            _scanSplit.Orientation = Orientation.Horizontal;
            _scanSplit.SplitterWidth = UiTheme.Px(10);
            // With horizontal orientation the splitter distance is measured from the top, so the
            // result grid gets about 330 scaled pixels before the detail card.
            _scanSplit.SplitterDistance = UiTheme.Px(330);

            var gridCard = RegisterCard(new RoundedCardPanel());
            gridCard.Dock = DockStyle.Fill;
            gridCard.Padding = UiTheme.Pad(6);
            _lvScanResults = RegisterListView(new ThemedListView());
            _lvScanResults.Dock = DockStyle.Fill;
            // Column positions matter: AppendScanRow and HandleCloudResultUpdate write the action
            // to SubItems[2] and the reason to SubItems[3]. These English headers are replaced by
            // ApplyLocalization.
            _lvScanResults.Columns.Add("Verdict", UiTheme.Px(120));
            _lvScanResults.Columns.Add("File", UiTheme.Px(270));
            _lvScanResults.Columns.Add("Action", UiTheme.Px(125));
            _lvScanResults.Columns.Add("Evidence", UiTheme.Px(240));
            _lvScanResults.SelectedIndexChanged += OnScanResultSelected;
            gridCard.Controls.Add(_lvScanResults);
            _scanSplit.Panel1.Controls.Add(gridCard);

            var detailCard = RegisterCard(new RoundedCardPanel());
            detailCard.Dock = DockStyle.Fill;
            detailCard.Padding = UiTheme.Pad(14, 10);
            _lblEvidenceHeader = MakeSectionHeader();
            _lblEvidenceHeader.Dock = DockStyle.Top;
            _lblEvidenceHeader.Height = UiTheme.Px(24);
            // Scroll bars stay off until OnScanResultSelected shows a report and turns the
            // vertical bar on.
            _txtEvidenceDetail = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.None,
                Font = new Font("Consolas", 9.5f)
            };
            detailCard.Controls.Add(_txtEvidenceDetail);
            detailCard.Controls.Add(_lblEvidenceHeader);
            _scanSplit.Panel2.Controls.Add(detailCard);

            panel.Controls.Add(_scanSplit);
            panel.Controls.Add(topPanel);
            return panel;
        }

        // ===================== USB Tool =====================
        private Panel BuildUsbView()
        {
            // Top to bottom: the USB action buttons, a fixed-height drive list, a spacer, and the
            // hidden-folder repair card filling the rest. Each drive row carries its UsbDriveInfo
            // in Tag for the button handlers.
            var panel = new Panel();

            var topButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = UiTheme.Px(46) };
            _btnUsbScan = new ModernButton { Size = new Size(UiTheme.Px(148), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleButton(_btnUsbScan, UiTheme.AccentBlue, Color.White);
            _btnUsbScan.Click += OnScanSelectedUsbClick;

            _btnUsbTrust = new ModernButton { Size = new Size(UiTheme.Px(196), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleSecondaryButton(_btnUsbTrust);
            _btnUsbTrust.Click += OnToggleTrustUsbClick;

            _btnUsbRefresh = new ModernButton { Size = new Size(UiTheme.Px(140), UiTheme.Px(36)), Margin = new Padding(0) };
            UiTheme.StyleSecondaryButton(_btnUsbRefresh);
            _btnUsbRefresh.Click += (_, __) => RefreshUsbDrives();

            topButtons.Controls.Add(_btnUsbScan);
            topButtons.Controls.Add(_btnUsbTrust);
            topButtons.Controls.Add(_btnUsbRefresh);

            var driveCard = RegisterCard(new RoundedCardPanel());
            driveCard.Dock = DockStyle.Top;
            driveCard.Height = UiTheme.Px(188);
            driveCard.Padding = UiTheme.Pad(6);
            // Columns: drive root, label and model, file system, used/total space and the trusted
            // flag, in the order PopulateUsbLists writes its subitems.
            _lvUsbDrives = RegisterListView(new ThemedListView());
            _lvUsbDrives.Dock = DockStyle.Fill;
            _lvUsbDrives.Columns.Add("Drive", UiTheme.Px(76));
            _lvUsbDrives.Columns.Add("Label / Model", UiTheme.Px(260));
            _lvUsbDrives.Columns.Add("FS", UiTheme.Px(76));
            _lvUsbDrives.Columns.Add("Used / Total", UiTheme.Px(150));
            _lvUsbDrives.Columns.Add("Trusted", UiTheme.Px(120));
            driveCard.Controls.Add(_lvUsbDrives);

            var spacer = new Panel { Dock = DockStyle.Top, Height = UiTheme.Px(14) };

            var repairCard = RegisterCard(new RoundedCardPanel());
            repairCard.Dock = DockStyle.Fill;
            repairCard.Padding = UiTheme.Pad(16, 12);

            _lblRepairTitle = MakeSectionHeader();
            _lblRepairTitle.Dock = DockStyle.Top;
            _lblRepairTitle.Height = UiTheme.Px(26);

            _lblRepairHint = MakeMutedLabel();
            _lblRepairHint.Dock = DockStyle.Top;
            _lblRepairHint.Height = UiTheme.Px(24);

            var repairButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = UiTheme.Px(46),
                Padding = new Padding(0, UiTheme.Px(4), 0, 0),
                BackColor = Color.Transparent
            };
            _btnRepairScan = new ModernButton { Size = new Size(UiTheme.Px(214), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleButton(_btnRepairScan, UiTheme.AccentBlue, Color.White);
            _btnRepairScan.Click += OnFindHiddenFoldersClick;

            _btnRepairRun = new ModernButton { Size = new Size(UiTheme.Px(308), UiTheme.Px(36)), Margin = new Padding(0) };
            UiTheme.StyleButton(_btnRepairRun, UiTheme.AccentBlue, Color.White);
            _btnRepairRun.Click += OnRunHiddenFolderRepairClick;

            repairButtons.Controls.Add(_btnRepairScan);
            repairButtons.Controls.Add(_btnRepairRun);

            // CheckOnClick toggles a box with a single click. Items are added already checked by
            // OnFindHiddenFoldersClick.
            _clbHiddenFolders = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                Font = UiTheme.MakeFont(9.5f, FontStyle.Regular)
            };

            repairCard.Controls.Add(_clbHiddenFolders);
            repairCard.Controls.Add(repairButtons);
            repairCard.Controls.Add(_lblRepairHint);
            repairCard.Controls.Add(_lblRepairTitle);

            panel.Controls.Add(repairCard);
            panel.Controls.Add(spacer);
            panel.Controls.Add(driveCard);
            panel.Controls.Add(topButtons);

            return panel;
        }

        // ===================== Quarantine =====================
        private Panel BuildQuarantineView()
        {
            // A row of restore and delete buttons over the vault list. Each row's Tag holds the
            // QuarantineEntry the buttons act on.
            var panel = new Panel();

            var buttonsRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = UiTheme.Px(46) };
            _btnVaultRestore = new ModernButton { Size = new Size(UiTheme.Px(148), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleButton(_btnVaultRestore, UiTheme.AccentEmerald, Color.White);
            // Both restore buttons call the same method. The flag decides whether the restored
            // file is also added to the allowlist.
            _btnVaultRestore.Click += (_, __) => RestoreSelectedVaultItem(false);

            _btnVaultRestoreAllow = new ModernButton { Size = new Size(UiTheme.Px(220), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleButton(_btnVaultRestoreAllow, UiTheme.AccentBlue, Color.White);
            _btnVaultRestoreAllow.Click += (_, __) => RestoreSelectedVaultItem(true);

            _btnVaultDelete = new ModernButton { Size = new Size(UiTheme.Px(148), UiTheme.Px(36)), Margin = new Padding(0) };
            UiTheme.StyleButton(_btnVaultDelete, UiTheme.AccentCrimson, Color.White);
            _btnVaultDelete.Click += OnDeleteSelectedVaultClick;

            buttonsRow.Controls.Add(_btnVaultRestore);
            buttonsRow.Controls.Add(_btnVaultRestoreAllow);
            buttonsRow.Controls.Add(_btnVaultDelete);

            var listCard = RegisterCard(new RoundedCardPanel());
            listCard.Dock = DockStyle.Fill;
            listCard.Padding = UiTheme.Pad(6);
            _lvVault = RegisterListView(new ThemedListView());
            _lvVault.Dock = DockStyle.Fill;
            _lvVault.Columns.Add("File", UiTheme.Px(170));
            _lvVault.Columns.Add("Original Path", UiTheme.Px(245));
            _lvVault.Columns.Add("Reason", UiTheme.Px(215));
            _lvVault.Columns.Add("Time", UiTheme.Px(140));
            listCard.Controls.Add(_lvVault);

            panel.Controls.Add(listCard);
            panel.Controls.Add(buttonsRow);
            return panel;
        }

        // ===================== Logs =====================
        private Panel BuildLogsView()
        {
            // Export buttons over the log list. Each export reloads the logs from storage and does
            // not read this list view.
            var panel = new Panel();

            var exportRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = UiTheme.Px(46) };
            _btnExportCsv = new ModernButton { Size = new Size(UiTheme.Px(136), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleSecondaryButton(_btnExportCsv);
            // The format string is used for the dialog filter, the default file name and the
            // ExportLogs format argument.
            _btnExportCsv.Click += (_, __) => ExportLogsInteractive("csv");

            _btnExportTxt = new ModernButton { Size = new Size(UiTheme.Px(136), UiTheme.Px(36)), Margin = new Padding(0, 0, UiTheme.Px(8), 0) };
            UiTheme.StyleSecondaryButton(_btnExportTxt);
            _btnExportTxt.Click += (_, __) => ExportLogsInteractive("txt");

            _btnExportJson = new ModernButton { Size = new Size(UiTheme.Px(136), UiTheme.Px(36)), Margin = new Padding(0) };
            UiTheme.StyleSecondaryButton(_btnExportJson);
            _btnExportJson.Click += (_, __) => ExportLogsInteractive("json");

            exportRow.Controls.Add(_btnExportCsv);
            exportRow.Controls.Add(_btnExportTxt);
            exportRow.Controls.Add(_btnExportJson);

            var logCard = RegisterCard(new RoundedCardPanel());
            logCard.Dock = DockStyle.Fill;
            logCard.Padding = UiTheme.Pad(6);
            _lvLogs = RegisterListView(new ThemedListView());
            _lvLogs.Dock = DockStyle.Fill;
            _lvLogs.Columns.Add("Time", UiTheme.Px(135));
            _lvLogs.Columns.Add("Mode", UiTheme.Px(105));
            _lvLogs.Columns.Add("Target", UiTheme.Px(255));
            _lvLogs.Columns.Add("Files", UiTheme.Px(75));
            _lvLogs.Columns.Add("Malicious", UiTheme.Px(85));
            _lvLogs.Columns.Add("Quarantined", UiTheme.Px(105));
            logCard.Controls.Add(_lvLogs);

            panel.Controls.Add(logCard);
            panel.Controls.Add(exportRow);
            return panel;
        }

        // ===================== Settings =====================
        private Panel BuildSettingsView()
        {
            // Three cards stacked top to bottom: protection, database, system. Controls inside
            // each card use absolute positions, and AutoScroll lets the page scroll when the cards
            // are taller than the view.
            var panel = new Panel { AutoScroll = true };

            var cardProt = RegisterCard(new RoundedCardPanel());
            cardProt.Dock = DockStyle.Top;
            cardProt.Height = UiTheme.Px(238);
            cardProt.Padding = UiTheme.Pad(16, 10);
            _lblSecProtection = MakeSectionHeader();
            _lblSecProtection.Location = new Point(UiTheme.Px(16), UiTheme.Px(10));
            _lblSecProtection.AutoSize = true;
            _chkAutoUsb = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(36)) };
            _chkAutoQuarantine = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(60)) };
            _chkShareStats = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(84)) };
            _chkVtEnable = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(108)) };
            _lblAbuseKey = MakeMutedLabel();
            _lblAbuseKey.AutoSize = true;
            _lblAbuseKey.Location = new Point(UiTheme.Px(16), UiTheme.Px(136));
            // Both API key boxes mask their contents with the system password character.
            _txtAbuseKey = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(UiTheme.Px(16), UiTheme.Px(156)),
                Size = new Size(UiTheme.Px(340), UiTheme.Px(25)),
                UseSystemPasswordChar = true
            };
            _lblVtKey = MakeMutedLabel();
            _lblVtKey.AutoSize = true;
            _lblVtKey.Location = new Point(UiTheme.Px(376), UiTheme.Px(136));
            _txtVtKey = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(UiTheme.Px(376), UiTheme.Px(156)),
                Size = new Size(UiTheme.Px(340), UiTheme.Px(25)),
                UseSystemPasswordChar = true
            };
            _btnSaveSettings = new ModernButton { Location = new Point(UiTheme.Px(16), UiTheme.Px(190)), Size = new Size(UiTheme.Px(180), UiTheme.Px(36)) };
            UiTheme.StyleButton(_btnSaveSettings, UiTheme.AccentBlue, Color.White);
            _btnSaveSettings.Click += OnSaveSettingsClick;
            cardProt.Controls.AddRange(new Control[] {
                _lblSecProtection, _chkAutoUsb, _chkAutoQuarantine, _chkShareStats, _chkVtEnable,
                _lblAbuseKey, _txtAbuseKey, _lblVtKey, _txtVtKey, _btnSaveSettings });

            var cardDb = RegisterCard(new RoundedCardPanel());
            cardDb.Dock = DockStyle.Top;
            cardDb.Height = UiTheme.Px(136);
            cardDb.Padding = UiTheme.Pad(16, 10);
            _lblSecDatabase = MakeSectionHeader();
            _lblSecDatabase.Location = new Point(UiTheme.Px(16), UiTheme.Px(10));
            _lblSecDatabase.AutoSize = true;
            _btnUpdDefender = new ModernButton { Location = new Point(UiTheme.Px(16), UiTheme.Px(38)), Size = new Size(UiTheme.Px(310), UiTheme.Px(36)) };
            UiTheme.StyleButton(_btnUpdDefender, UiTheme.AccentBlue, Color.White);
            _btnUpdDefender.Click += OnUpdateDefenderClick;
            _btnUpdDefenderWeb = new ModernButton { Location = new Point(UiTheme.Px(336), UiTheme.Px(38)), Size = new Size(UiTheme.Px(210), UiTheme.Px(36)) };
            UiTheme.StyleSecondaryButton(_btnUpdDefenderWeb);
            _btnUpdDefenderWeb.Click += (_, __) => NativeSecurityAnalyzer.OpenWindowsSecuritySettings();
            _btnUpdMb = new ModernButton { Location = new Point(UiTheme.Px(16), UiTheme.Px(84)), Size = new Size(UiTheme.Px(232), UiTheme.Px(36)) };
            UiTheme.StyleButton(_btnUpdMb, UiTheme.AccentEmeraldDark, Color.White);
            _btnUpdMb.Click += OnUpdateMalwareBazaarClick;
            _btnExportDb = new ModernButton { Location = new Point(UiTheme.Px(258), UiTheme.Px(84)), Size = new Size(UiTheme.Px(236), UiTheme.Px(36)) };
            UiTheme.StyleSecondaryButton(_btnExportDb);
            _btnExportDb.Click += OnExportOfflineDbClick;
            _btnImportDb = new ModernButton { Location = new Point(UiTheme.Px(504), UiTheme.Px(84)), Size = new Size(UiTheme.Px(236), UiTheme.Px(36)) };
            UiTheme.StyleSecondaryButton(_btnImportDb);
            _btnImportDb.Click += OnImportOfflineDbClick;
            cardDb.Controls.AddRange(new Control[] { _lblSecDatabase, _btnUpdDefender, _btnUpdDefenderWeb, _btnUpdMb, _btnExportDb, _btnImportDb });
            // Wraps the import button onto a second row when the card gets narrow. Unwrapped, it
            // sits at x 504 with width 236, so its right edge plus the 16 margin is 756. Below
            // that width it moves to (16, 128) and the card grows from 136 to 180.
            cardDb.ClientSizeChanged += (_, __) =>
            {
                bool stack = cardDb.ClientSize.Width < UiTheme.Px(756);
                _btnImportDb.Location = new Point(UiTheme.Px(stack ? 16 : 504), UiTheme.Px(stack ? 128 : 84));
                cardDb.Height = UiTheme.Px(stack ? 180 : 136);
            };

            cardProt.ClientSizeChanged += (_, __) =>
            {
                // Shrinks the VirusTotal key box so it ends 16 pixels inside the card, capped at
                // 340 and never below 1. Example: a client width of 600 gives 600 − 376 − 16 =
                // 208.
                _txtVtKey.Width = Math.Max(1, Math.Min(UiTheme.Px(340), cardProt.ClientSize.Width - _txtVtKey.Left - UiTheme.Px(16)));
            };
            var cardSys = RegisterCard(new RoundedCardPanel());
            cardSys.Dock = DockStyle.Top;
            cardSys.Height = UiTheme.Px(182);
            cardSys.Padding = UiTheme.Pad(16, 10);
            _lblSecSystem = MakeSectionHeader();
            _lblSecSystem.Location = new Point(UiTheme.Px(16), UiTheme.Px(10));
            _lblSecSystem.AutoSize = true;
            _chkAutoStart = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(36)) };
            _chkAutoStart.CheckedChanged += OnIntegrationCheckboxChanged;
            _chkExplorerMenu = new CheckBox { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(60)) };
            _chkExplorerMenu.CheckedChanged += OnIntegrationCheckboxChanged;
            _btnInstallPc = new ModernButton { Location = new Point(UiTheme.Px(16), UiTheme.Px(88)), Size = new Size(UiTheme.Px(292), UiTheme.Px(36)) };
            UiTheme.StyleButton(_btnInstallPc, UiTheme.AccentBlue, Color.White);
            _btnInstallPc.Click += OnInstallPcClick;
            _btnUninstallPc = new ModernButton { Location = new Point(UiTheme.Px(318), UiTheme.Px(88)), Size = new Size(UiTheme.Px(156), UiTheme.Px(36)) };
            UiTheme.StyleButton(_btnUninstallPc, UiTheme.AccentCrimson, Color.White);
            _btnUninstallPc.Click += OnUninstallPcClick;
            _lblAppVer = new Label { AutoSize = true, BackColor = Color.Transparent, Location = new Point(UiTheme.Px(16), UiTheme.Px(140)), Font = UiTheme.MakeFont(9.5f, FontStyle.Bold) };
            _btnCheckAppUpd = new ModernButton { Location = new Point(UiTheme.Px(218), UiTheme.Px(132)), Size = new Size(UiTheme.Px(220), UiTheme.Px(36)) };
            UiTheme.StyleSecondaryButton(_btnCheckAppUpd);
            _btnCheckAppUpd.Click += OnCheckAppUpdateClick;
            // Starts hidden. OnAppUpdateReady shows it when a staged version is present.
            _btnApplyAppUpd = new ModernButton { Location = new Point(UiTheme.Px(448), UiTheme.Px(132)), Size = new Size(UiTheme.Px(220), UiTheme.Px(36)), Visible = false };
            UiTheme.StyleButton(_btnApplyAppUpd, UiTheme.AccentBlue, Color.White);
            _btnApplyAppUpd.Click += OnApplyAppUpdateClick;
            cardSys.Controls.AddRange(new Control[] { _lblSecSystem, _chkAutoStart, _chkExplorerMenu, _btnInstallPc, _btnUninstallPc, _lblAppVer, _btnCheckAppUpd, _btnApplyAppUpd });

            var sp1 = new Panel { Dock = DockStyle.Top, Height = UiTheme.Px(10) };
            var sp2 = new Panel { Dock = DockStyle.Top, Height = UiTheme.Px(10) };
            // The protection card is added last, so it docks first and appears at the top, with
            // the spacers between the cards.
            panel.Controls.Add(cardSys);
            panel.Controls.Add(sp2);
            panel.Controls.Add(cardDb);
            panel.Controls.Add(sp1);
            panel.Controls.Add(cardProt);

            return panel;
        }

        // ===================== Tray Icon =====================
        private void BuildTrayIcon()
        {
            // Builds the tray icon and its menu. Item texts are left empty here and filled in by
            // ApplyLocalization, which checks that _miOpen exists.
            var menu = new ContextMenuStrip();
            _miOpen = new ToolStripMenuItem();
            _miOpen.Click += (_, __) => RestoreFromTray();
            _miPause = new ToolStripMenuItem();
            // Toggles the pause flag and relocalizes. That rewrites the pause/resume caption and,
            // through RefreshLicenseGate, the shield status line.
            _miPause.Click += (_, __) =>
            {
                _usbGuardPaused = !_usbGuardPaused;
                ApplyLocalization();
            };
            _miQuick = new ToolStripMenuItem();
            // Restores the window first so the scanner view is visible, then runs the same handler
            // as the dashboard quick-scan button, including its licence check.
            _miQuick.Click += (_, __) => { RestoreFromTray(); OnQuickScanClick(null, EventArgs.Empty); };
            _miExit = new ToolStripMenuItem();
            _miExit.Click += (_, __) => { _forceExit = true; Close(); };
            menu.Items.AddRange(new ToolStripItem[] { _miOpen, _miPause, _miQuick, new ToolStripSeparator(), _miExit });

            _tray = new NotifyIcon();
            // Uses the form's icon when one was loaded, otherwise loads the app icon again.
            _tray.Icon = Icon ?? UiTheme.LoadAppIcon();
            _tray.Text = "USB Drive Protection";
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
            _tray.DoubleClick += (_, __) => RestoreFromTray();
        }

        /// <summary>
        /// Show comes before the state change, so a form hidden to the tray reappears before it is
        /// restored from minimized and brought forward.
        /// </summary>
        public void RestoreFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // ===================== Section switching =====================
        public void SwitchSection(int index)
        {
            // Ignores an out-of-range index. It does not check licence gating itself; a disabled
            // tab button is what prevents entering a locked view.
            if (index < 0 || index >= _views.Length) return;
            _activeSection = index;
            for (int i = 0; i < _views.Length; i++)
            {
                _views[i].Visible = (i == index);
                SuiteButtons.Selected(_navButtons[i], i == index);
                // The active tab gets a fixed dark-blue background, white text and the bold font.
                // The other tabs are transparent with light text and the regular font.
                _navButtons[i].BackColor = i == index ? Color.FromArgb(30, 58, 138) : Color.Transparent;
                _navButtons[i].ForeColor = i == index ? Color.White : Color.FromArgb(226, 232, 240);
                _navButtons[i].Font = i == index ? _navBoldFont : _navRegularFont;
                _navButtons[i].FlatAppearance.MouseOverBackColor = i == index ? Color.FromArgb(30, 58, 138) : Color.FromArgb(30, 41, 59);
            }
            if (previewOnly)
            {
                // In preview only the visible list views get their last column fitted. No data is
                // reloaded.
                foreach (var lv in _listViews) if (lv.Visible) lv.FitLastColumn();
                return;
            }
            // Entering a view reloads its data from the services: dashboard KPIs, the USB list
            // (unless in test mode), the vault and the logs. FitLastColumn runs after loading so
            // the column fits the new rows.
            if (index == 0) RefreshDashboardKpis();
            if (index == 1) _lvScanResults.FitLastColumn();
            if (index == 2) { if (!_testMode) RefreshUsbDrives(); _lvUsbDrives.FitLastColumn(); }
            if (index == 3) { RefreshQuarantineList(); _lvVault.FitLastColumn(); }
            if (index == 4) { RefreshLogsList(); _lvLogs.FitLastColumn(); }
        }

        protected override void OnSystemColorsChanged(EventArgs e)
        {
            base.OnSystemColorsChanged(e);
            // Re-applies the title bar mode, because it is set on the window handle and can be
            // lost when system colours change.
            UiTheme.ApplyDarkTitleBar(this, UiTheme.DarkMode);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A recreated handle starts without the dark title bar attribute, so it is set again
            // each time a handle is created.
            UiTheme.ApplyDarkTitleBar(this, UiTheme.DarkMode);
        }

        // ===================== Theme application =====================
        public void ApplyTheme(bool dark)
        {
            // Stores the mode first, so the rest of this method and later ApplyLocalization calls
            // see the chosen mode. After that it recolours everything registered during layout,
            // plus the controls that are not in any registry.
            UiTheme.DarkMode = dark;
            BackColor = UiTheme.BgMain; ForeColor = UiTheme.TextPrimary;
            _sidebar.BackColor = UiTheme.BgSidebar;
            _contentHost.BackColor = UiTheme.BgMain;
            _licenseBanner.BackColor = UiTheme.BannerWarningBg;
            _lblLicenseBanner.ForeColor = UiTheme.BannerWarningFg;
            _cloudAlertBanner.BackColor = UiTheme.BannerDangerBg;
            _lblCloudAlert.ForeColor = UiTheme.BannerDangerFg;
            foreach (var v in _views) { v.BackColor = UiTheme.BgMain; v.ForeColor = UiTheme.TextPrimary; }
            foreach (var card in _cards) card.ApplyThemeColors();
            _dropCard.BorderColor = UiTheme.AccentBlue;
            foreach (var lv in _listViews) lv.ApplyThemeColors();
            // Scan rows are recoloured from the verdict in their Tag: malicious crimson,
            // suspicious or Defender-handled amber, clean emerald, anything else primary. Rows
            // without a FileScanResult tag keep their colour.
            foreach (ListViewItem row in _lvScanResults.Items)
            {
                if (row.Tag is FileScanResult r)
                {
                    if (r.Verdict == ThreatVerdict.Malicious) row.ForeColor = UiTheme.StatusCrimsonText;
                    else if (r.Verdict == ThreatVerdict.Suspicious || r.Verdict == ThreatVerdict.DefenderHandled) row.ForeColor = UiTheme.StatusAmberText;
                    else if (r.Verdict == ThreatVerdict.Clean) row.ForeColor = UiTheme.StatusEmeraldText;
                    else row.ForeColor = UiTheme.TextPrimary;
                }
            }
            foreach (var h in _sectionHeaders) h.ForeColor = UiTheme.TextPrimary;
            foreach (var m in _mutedLabels) m.ForeColor = UiTheme.TextMuted;

            _kpiScans.ApplyThemeColors(); _kpiQuarantine.ApplyThemeColors(); _kpiHashes.ApplyThemeColors(); _kpiDefender.ApplyThemeColors();
            _lblShieldStatus.ForeColor = UiTheme.TextPrimary;
            _lblDropHint.ForeColor = UiTheme.TextPrimary;
            _lblScanStatus.ForeColor = UiTheme.TextPrimary;
            _lblAppVer.ForeColor = UiTheme.TextPrimary;
            _scanSplit.BackColor = UiTheme.BgMain;
            _scanSplit.Panel1.BackColor = UiTheme.BgMain;
            _scanSplit.Panel2.BackColor = UiTheme.BgMain;
            _lstDashUsb.BackColor = UiTheme.BgCard; _lstDashUsb.ForeColor = UiTheme.TextPrimary;
            _txtEvidenceDetail.BackColor = UiTheme.BgCard; _txtEvidenceDetail.ForeColor = UiTheme.TextPrimary;
            _clbHiddenFolders.BackColor = UiTheme.BgCard; _clbHiddenFolders.ForeColor = UiTheme.TextPrimary;
            _txtAbuseKey.BackColor = UiTheme.InputBg; _txtAbuseKey.ForeColor = UiTheme.TextPrimary;
            _txtVtKey.BackColor = UiTheme.InputBg; _txtVtKey.ForeColor = UiTheme.TextPrimary;
            _chkAutoUsb.ForeColor = UiTheme.TextPrimary; _chkAutoQuarantine.ForeColor = UiTheme.TextPrimary;
            _chkShareStats.ForeColor = UiTheme.TextPrimary; _chkVtEnable.ForeColor = UiTheme.TextPrimary;
            _chkAutoStart.ForeColor = UiTheme.TextPrimary; _chkExplorerMenu.ForeColor = UiTheme.TextPrimary;

            // Buttons styled with the blue accent get it again and are repainted, since their
            // accent value is set per button and not read live.
            foreach (var btn in new[] { _btnPickFiles, _btnPickFolder, _btnUsbScan, _btnRepairScan, _btnRepairRun, _btnVaultRestoreAllow, _btnSaveSettings, _btnUpdDefender, _btnInstallPc, _btnApplyAppUpd })
            {
                btn.AccentBg = UiTheme.AccentBlue; btn.Invalidate();
            }
            _btnThemeQuick.Text = dark ? "Light" : "Dark";

            // Reset nav tab backgrounds per theme
            for (int i = 0; i < _navButtons.Length; i++)
            {
                // Only the background is reset, from _activeSection. Text colour and font keep the
                // values SwitchSection set.
                _navButtons[i].BackColor = i == _activeSection ? Color.FromArgb(30, 58, 138) : Color.Transparent;
                _navButtons[i].Invalidate();
            }

            UiTheme.ApplyDarkTitleBar(this, dark);
            // Invalidates the whole control tree so every child repaints with the new colours.
            Invalidate(true);
        }

        // ===================== Language =====================
        private void OnLanguageChanged(object sender, EventArgs e)
        {
            // LanguageChanged may be raised on any thread, so relabelling is marshalled to the UI
            // thread.
            SafeInvoke(ApplyLocalization);
        }

        /// <summary>
        /// Rewrites every visible string from I18n keys, then, outside preview, re-runs licence
        /// gating and the KPIs, because those also write localized text. Tray items are updated
        /// only once the tray menu exists.
        /// </summary>
        private void ApplyLocalization()
        {
            Text = I18n.T("app.title");
            _navButtons[0].Text = I18n.T("nav.dashboard");
            _navButtons[1].Text = I18n.T("nav.scanner");
            // This tab does not use an I18n key. Only "en" gets the English caption; any other
            // language gets the Thai one.
            _navButtons[2].Text = I18n.CurrentLang == "en" ? "USB drives" : "ไดรฟ์ USB";
            _navButtons[3].Text = I18n.T("nav.quarantine");
            _navButtons[4].Text = I18n.T("nav.logs");
            _navButtons[5].Text = I18n.T("nav.settings");
            _lblFooterBrand.Text = I18n.T("app.brand") + "\r\n" + I18n.T("app.developer");
            // Shows both language names, with the order flipped according to the current language.
            _btnLangQuick.Text = I18n.CurrentLang == "th" ? "EN / ไทย" : "ไทย / EN";
            _btnThemeQuick.Text = UiTheme.DarkMode ? "Light" : "Dark";
            _lblLicenseBanner.Text = I18n.T("lic.banner_locked");
            _btnOpenLicenseBanner.Text = I18n.T("lic.activate");
            _btnCloudQuarantineNow.Text = I18n.T("scan.quarantine_now");

            _lblDropHint.Text = I18n.T("dash.drop_hint");
            _btnPickFiles.Text = I18n.T("dash.pick_files");
            _btnPickFolder.Text = I18n.T("dash.pick_folder");
            _btnQuickScan.Text = I18n.T("dash.quick_scan");
            _lblDashUsbTitle.Text = I18n.T("dash.usb_section");
            // Replaces the placeholder only while no drives are known and the list holds at most
            // that one line, so a filled drive list is not wiped by a language switch.
            if (_connectedDrives.Count == 0 && _lstDashUsb.Items.Count <= 1)
            {
                _lstDashUsb.Items.Clear();
                _lstDashUsb.Items.Add(I18n.T("dash.no_usb"));
            }

            // Resets the status line to "ready" even during a scan. The next progress callback
            // overwrites it.
            _lblScanStatus.Text = I18n.T("scan.ready");
            _btnCancelScan.Text = I18n.T("scan.cancel");
            _btnQuarantineSel.Text = I18n.T("scan.quarantine_selected");
            _btnAllowSel.Text = I18n.T("scan.allow_selected");
            _lvScanResults.Columns[0].Text = I18n.T("scan.col_verdict");
            _lvScanResults.Columns[1].Text = I18n.T("scan.col_file");
            _lvScanResults.Columns[2].Text = I18n.T("scan.col_action");
            _lvScanResults.Columns[3].Text = I18n.T("scan.col_reason");
            _lblEvidenceHeader.Text = I18n.T("scan.details_title");
            // The empty hint is shown only when nothing is selected and no results exist, so a
            // displayed evidence report survives a language change.
            if (_lvScanResults.SelectedItems.Count == 0 && _currentScanResults.Count == 0)
                _txtEvidenceDetail.Text = I18n.T("scan.empty_hint");

            _lvUsbDrives.Columns[0].Text = I18n.T("usb.col_drive");
            _lvUsbDrives.Columns[1].Text = I18n.T("usb.col_label");
            _lvUsbDrives.Columns[2].Text = I18n.T("usb.col_fs");
            _lvUsbDrives.Columns[3].Text = I18n.T("usb.col_space");
            _lvUsbDrives.Columns[4].Text = I18n.T("usb.col_trusted");
            _btnUsbScan.Text = I18n.T("usb.scan_now");
            _btnUsbTrust.Text = I18n.T("usb.trust_toggle");
            _btnUsbRefresh.Text = I18n.T("usb.refresh");
            _lblRepairTitle.Text = I18n.T("usb.repair_title");
            _lblRepairHint.Text = I18n.T("usb.repair_hint");
            _btnRepairScan.Text = I18n.T("usb.repair_scan");
            _btnRepairRun.Text = I18n.T("usb.repair_run");

            _lvVault.Columns[0].Text = I18n.T("vault.col_file");
            _lvVault.Columns[1].Text = I18n.T("vault.col_path");
            _lvVault.Columns[2].Text = I18n.T("vault.col_reason");
            _lvVault.Columns[3].Text = I18n.T("vault.col_time");
            _btnVaultRestore.Text = I18n.T("vault.restore");
            _btnVaultRestoreAllow.Text = I18n.T("vault.restore_allow");
            _btnVaultDelete.Text = I18n.T("vault.delete");

            _lvLogs.Columns[0].Text = I18n.T("logs.col_time");
            _lvLogs.Columns[1].Text = I18n.T("logs.col_mode");
            _lvLogs.Columns[2].Text = I18n.T("logs.col_target");
            _lvLogs.Columns[3].Text = I18n.T("logs.col_files");
            _lvLogs.Columns[4].Text = I18n.T("logs.col_malicious");
            _lvLogs.Columns[5].Text = I18n.T("logs.col_quarantined");
            _btnExportCsv.Text = I18n.T("logs.export_csv");
            _btnExportTxt.Text = I18n.T("logs.export_txt");
            _btnExportJson.Text = I18n.T("logs.export_json");

            _lblSecProtection.Text = I18n.T("set.sec_protection");
            _lblSecDatabase.Text = I18n.T("set.sec_database");
            _lblSecSystem.Text = I18n.T("set.sec_system");
            _chkAutoUsb.Text = I18n.T("set.auto_usb");
            _chkAutoQuarantine.Text = I18n.T("set.auto_quarantine");
            _chkShareStats.Text = I18n.T("set.share_stats");
            _chkVtEnable.Text = I18n.T("set.vt_enable");
            _lblAbuseKey.Text = I18n.T("set.abuse_key");
            _lblVtKey.Text = I18n.T("set.vt_key");
            _btnSaveSettings.Text = I18n.T("set.save");
            _btnUpdDefender.Text = I18n.T("set.upd_defender");
            _btnUpdDefenderWeb.Text = I18n.T("set.upd_defender_web");
            _btnUpdMb.Text = I18n.T("set.upd_mb");
            _btnExportDb.Text = I18n.T("set.export_db");
            _btnImportDb.Text = I18n.T("set.import_db");
            _chkAutoStart.Text = I18n.T("set.autostart");
            _chkExplorerMenu.Text = I18n.T("set.explorer_menu");
            _btnInstallPc.Text = I18n.T("set.install_pc");
            _btnUninstallPc.Text = I18n.T("set.uninstall_pc");
            _lblAppVer.Text = I18n.Tf("set.app_version", AppUpdater.CurrentVersion);
            _btnCheckAppUpd.Text = I18n.T("set.check_app_upd");

            if (_miOpen != null)
            {
                _miOpen.Text = I18n.T("tray.open");
                _miPause.Text = _usbGuardPaused ? I18n.T("tray.resume") : I18n.T("tray.pause");
                _miQuick.Text = I18n.T("tray.quick");
                _miExit.Text = I18n.T("tray.exit");
            }

            // Skipped in preview, because both calls read the licence manager and the services,
            // which are not set up there.
            if (!previewOnly)
            {
                RefreshLicenseGate();
                RefreshDashboardKpis();
            }
        }

        // ===================== License state =====================
        private void OnLicenseStateChanged(object sender, EventArgs e)
        {
            // StateChanged may come from any thread, so the gate is refreshed through SafeInvoke.
            SafeInvoke(RefreshLicenseGate);
        }

        /// <summary>
        /// Maps the current licence state to UI access. One flag from IsFeatureAllowed controls
        /// scanning, repair and database updates and hides or shows the banner. Quarantine, logs
        /// and uninstall each have their own policy call, so they can stay usable while scanning is
        /// locked.
        /// </summary>
        private void RefreshLicenseGate()
        {
            var view = LicenseManager.CurrentView;
            bool allowed = LicensePolicy.IsFeatureAllowed(view.State);
            _licenseBanner.Visible = !allowed;
            if (allowed)
            {
                UiTheme.StyleButton(_btnLicBadge, UiTheme.AccentEmerald, Color.White);
                // Example: with 30 days left the badge reads the "licensed" text followed by "
                // (30d)".
                _btnLicBadge.Text = I18n.T("lic.licensed") + " (" + view.DaysLeft + "d)";
                _lblShieldStatus.Text = _usbGuardPaused ? I18n.T("dash.shield_paused") : I18n.T("dash.shield_on");
            }
            else
            {
                // Locked states use amber, except an expired licence, which turns the badge
                // crimson.
                UiTheme.StyleButton(_btnLicBadge, view.State == LicState.Expired ? UiTheme.AccentCrimson : UiTheme.AccentAmber, Color.White);
                _btnLicBadge.Text = I18n.T("lic.locked");
                _lblShieldStatus.Text = I18n.T("dash.shield_locked");
            }
            _btnPickFiles.Enabled = allowed;
            _btnPickFolder.Enabled = allowed;
            _btnQuickScan.Enabled = allowed;
            _btnUsbScan.Enabled = allowed;
            _btnRepairScan.Enabled = allowed;
            _btnRepairRun.Enabled = allowed;
            _btnUpdMb.Enabled = allowed;
            _btnImportDb.Enabled = allowed;
            // Disabling the tab is what blocks entry to the quarantine view. The buttons inside
            // are disabled as well, in case the view is already open.
            _navButtons[3].Enabled = LicensePolicy.CanAccessQuarantine(view.State);
            _btnVaultRestore.Enabled = LicensePolicy.CanAccessQuarantine(view.State);
            _btnVaultRestoreAllow.Enabled = LicensePolicy.CanAccessQuarantine(view.State);
            _btnVaultDelete.Enabled = LicensePolicy.CanAccessQuarantine(view.State);
            _navButtons[4].Enabled = LicensePolicy.CanAccessLogs(view.State);
            _btnExportCsv.Enabled = LicensePolicy.CanAccessLogs(view.State);
            _btnExportTxt.Enabled = LicensePolicy.CanAccessLogs(view.State);
            _btnExportJson.Enabled = LicensePolicy.CanAccessLogs(view.State);
            _btnUninstallPc.Enabled = LicensePolicy.CanUninstall(view.State);
        }

        /// <summary>Test hook: whether quarantine view is accessible under current license state.</summary>
        public bool IsQuarantineViewAccessible()
        {
            // True only when the tab and both the restore and delete buttons are enabled.
            return _navButtons[3].Enabled && _btnVaultRestore.Enabled && _btnVaultDelete.Enabled;
        }

        /// <summary>Test hook: whether logs view is accessible under current license state.</summary>
        public bool IsLogsViewAccessible()
        {
            // Checks the tab and the CSV export button, which RefreshLicenseGate sets from the
            // same policy call.
            return _navButtons[4].Enabled && _btnExportCsv.Enabled;
        }

        /// <summary>Test hook: whether uninstall action is allowed under current license state.</summary>
        public bool IsUninstallButtonAccessible()
        {
            return _btnUninstallPc.Enabled;
        }

        // ===================== Dashboard updater =====================
        private void RefreshDashboardKpis()
        {
            // Reloads all logs and reads the vault and database counts on each call, so every view
            // switch to the dashboard does this work. The vault card turns amber when anything is
            // quarantined and emerald when it is empty.
            var logs = _orch.LoadLogs();
            _kpiScans.SetData(I18n.T("dash.kpi_scans"), logs.Count.ToString("N0"),
                "", UiTheme.AccentBlue);
            _kpiQuarantine.SetData(I18n.T("dash.kpi_quarantine"), _vault.Count.ToString("N0"),
                "", _vault.Count > 0 ? UiTheme.AccentAmber : UiTheme.AccentEmerald);
            _kpiHashes.SetData(I18n.T("dash.kpi_hashes"), _db.HashCount.ToString("N0"),
                _db.RuleCount + " rules", UiTheme.AccentEmerald);
            // Test mode uses a fixed status with no update time. The main value is then that
            // signature string and the subtitle is the localized "ready" text.
            var defStatus = _testMode ? new DefenderStatus { Available = true, SignatureVersion = "1.425.18.0" } : NativeSecurityAnalyzer.GetDefenderSignatureInfo();
            // Subtitle: the local time of the signature update when known, else the ready text if
            // Defender is available, else "-". The main value falls back to "OK" when available
            // without a version, and "N/A" when unavailable.
            string sigVal = defStatus.UpdatedUtc.HasValue
                ? defStatus.UpdatedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : (defStatus.Available ? I18n.T("dash.defender_ready") : "-");
            _kpiDefender.SetData(I18n.T("dash.kpi_defender"),
                defStatus.Available ? (defStatus.SignatureVersion ?? "OK") : "N/A",
                sigVal, defStatus.Available ? UiTheme.AccentEmerald : UiTheme.AccentAmber);
        }

        // ===================== Section actions =====================
        private void OpenLicenseDialog()
        {
            // Opens the hosted licence dialog with a fixed product id string. The result comes
            // back through LicenseManager.StateChanged, not from a return value.
            HostedLicense.ShowInfo(this, "usb-guard");
        }

        private void OnFormDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted. Any other data keeps the default effect, so the drop
            // is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        private void OnFormDragDrop(object sender, DragEventArgs e)
        {
            // The licence is checked at drop time because drag and drop stays enabled whatever the
            // gating. A locked licence opens the licence dialog instead of scanning.
            if (previewOnly) return;
            if (!LicensePolicy.IsFeatureAllowed(LicenseManager.CurrentView.State)) { OpenLicenseDialog(); return; }
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // The dropped paths, which may include folders, are passed to the scan as they are.
            if (files != null && files.Length > 0) StartScanAsync(files, ScanMode.Manual);
        }

        private void OnPickFilesClick(object sender, EventArgs e)
        {
            // No licence check here. This path relies on the button being disabled by
            // RefreshLicenseGate.
            using (var dlg = new OpenFileDialog { Multiselect = true })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.FileNames.Length > 0)
                    StartScanAsync(dlg.FileNames, ScanMode.Manual);
            }
        }

        private void OnPickFolderClick(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
                    StartScanAsync(new[] { dlg.SelectedPath }, ScanMode.Manual);
            }
        }

        private void OnQuickScanClick(object sender, EventArgs e)
        {
            // Checked here because the tray menu can call this handler even when the dashboard
            // button is disabled.
            if (!LicensePolicy.IsFeatureAllowed(LicenseManager.CurrentView.State)) { OpenLicenseDialog(); return; }
            var targets = new List<string>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The Downloads folder under the user profile, the Desktop, the Startup folder and the
            // temp folder. Entries that are empty or do not exist are dropped.
            string[] cands = {
                Path.Combine(home, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Path.GetTempPath()
            };
            foreach (var p in cands) if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) targets.Add(p);
            // If none of the folders exist, an empty target array is still handed to the scan.
            StartScanAsync(targets.ToArray(), ScanMode.Quick);
        }

        /// <summary>
        /// Can be called from any thread. The window is restored before the licence check, so the
        /// licence dialog appears over a visible window.
        /// </summary>
        public void StartExternalScan(string path)
        {
            SafeInvoke(() =>
            {
                RestoreFromTray();
                if (!LicensePolicy.IsFeatureAllowed(LicenseManager.CurrentView.State)) { OpenLicenseDialog(); return; }
                StartScanAsync(new[] { path }, ScanMode.ContextMenu);
            });
        }

        /// <summary>
        /// Must run on the UI thread, because it fills the lists directly. It returns false,
        /// without scanning, for a preview, a disposed form, paused protection, a scan already
        /// running, or a trusted drive. True only means a scan was requested: StartScanAsync can
        /// still refuse if the slot was taken in between.
        /// </summary>
        internal bool TryAutoScan(UsbDriveInfo drive, List<UsbDriveInfo> drives)
        {
            if (previewOnly || IsDisposed || _usbGuardPaused || _orch.IsScanning || drive.IsTrusted) return false;
            PopulateUsbLists(drives);
            StartScanAsync(new[] { drive.DriveRoot }, UsbMonitorAndRepair.PickAutoScanMode(drive), drive.SerialNumber);
            return true;
        }

        /// <summary>
        /// Does nothing unless the orchestrator grants its single scan slot, so a second scan
        /// request while one runs is dropped silently. It resets the scanner view, then runs
        /// RunScan on a background thread that will not keep the process alive at exit.
        /// </summary>
        private void StartScanAsync(string[] paths, ScanMode mode, string usbSerial = null)
        {
            if (previewOnly) return;
            // The slot taken here is released in the worker's finally block, on success, failure
            // and cancellation alike.
            if (!_orch.TryReserveScanSlot()) return;
            SwitchSection(1);
            _currentScanResults.Clear();
            _lvScanResults.Items.Clear();
            _txtEvidenceDetail.Text = "";
            _scanProgress.Value = 0;
            _cancelRequested = false;
            _btnCancelScan.Enabled = true;
            var worker = new Thread(() =>
            {
                ScanSummary sum;
                try
                {
                    try
                    {
                        // Three callbacks report progress, each finished row and each later cloud
                        // verdict. Each is posted to the UI thread without waiting. The fourth
                        // returns the volatile cancel flag and is polled by the orchestrator.
                        sum = _orch.RunScan(paths, mode, usbSerial,
                            prog => SafeInvoke(() =>
                            {
                                // Clamps the percentage to the bar's range: a reported 105 shows
                                // as 100 and −3 as 0.
                                _scanProgress.Value = Math.Max(0, Math.Min(100, prog.Percent));
                                _lblScanStatus.Text = I18n.Tf("scan.progress",
                                    prog.ScannedCount, prog.TotalCount, prog.Percent, Path.GetFileName(prog.CurrentFile));
                            }),
                            r => SafeInvoke(() => AppendScanRow(r)),
                            cloudRes => SafeInvoke(() => HandleCloudResultUpdate(cloudRes)),
                            () => _cancelRequested);
                        // The log is saved inside the same try, so a save failure is reported like
                        // a scan failure and skips the completion refresh below.
                        _orch.SaveLog(sum);
                    }
                    catch (Exception ex)
                    {
                        CareLog.Record("usb-worker", ex);
                        SafeInvoke(() =>
                        {
                            _btnCancelScan.Enabled = false;
                            // A fixed Thai error text replaces the status line, and the cancel
                            // button is disabled.
                            _lblScanStatus.Text = "สแกนหรือบันทึกผลไม่สำเร็จ";
                        });
                        // Leaves the thread early. The enclosing finally still runs and releases
                        // the scan slot.
                        return;
                    }
                }
                finally
                {
                    // Released before the completion UI runs, so the follow-up full scan offered
                    // below can reserve the slot again.
                    _orch.ReleaseScanSlot();
                }
                SafeInvoke(() =>
                {
                    _btnCancelScan.Enabled = false;
                    _scanProgress.Value = 100;
                    // Drive removal is checked before the generic cancel, so its message wins when
                    // both flags are set.
                    if (sum.CancelledByDriveRemoval)
                        _lblScanStatus.Text = I18n.T("scan.drive_removed");
                    else if (sum.Cancelled)
                        _lblScanStatus.Text = I18n.Tf("scan.cancelled", sum.TotalFiles);
                    else
                        _lblScanStatus.Text = I18n.Tf("scan.done", sum.TotalFiles, sum.MaliciousCount, sum.SuspiciousCount, sum.QuarantinedCount);
                    // Refreshes the three views whose data a scan can change: KPIs, quarantine
                    // (after automatic quarantining) and logs.
                    RefreshDashboardKpis();
                    RefreshQuarantineList();
                    RefreshLogsList();
                    // A warning balloon appears only when something malicious was found and the
                    // tray icon exists.
                    if (sum.MaliciousCount > 0 && _tray != null)
                    {
                        _tray.ShowBalloonTip(5000, "USB Drive Protection", _lblScanStatus.Text, ToolTipIcon.Warning);
                    }
                    // After a fast USB scan of a single path that was not cancelled, the user is
                    // asked whether to run a full manual scan of the same drive, reusing its
                    // serial.
                    if (mode == ScanMode.UsbFastGuard && !sum.Cancelled && paths != null && paths.Length == 1)
                    {
                        if (CareDialog.Ask(this, "สแกน USB แบบเต็ม", I18n.Tf("usb.large_prompt", paths[0]), "เริ่มสแกน", "ยกเลิก"))
                            StartScanAsync(paths, ScanMode.Manual, usbSerial);
                    }
                });
            }) { IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread for every finished file. The row keeps a reference to its result
        /// in Tag, which later lookups match by reference. The reason column shows the first
        /// finding's title, or nothing when there are no findings.
        /// </summary>
        private void AppendScanRow(FileScanResult r)
        {
            _currentScanResults.Add(r);
            string verdict = FormatVerdict(r.Verdict);
            // A result still waiting for a cloud verdict gets a localized "pending" suffix.
            // HandleCloudResultUpdate later replaces the whole verdict text.
            if (r.CloudPending) verdict += " (" + I18n.T("scan.cloud_pending") + ")";
            string reason = r.Findings.Count > 0 ? r.Findings[0].Title : "";
            var item = new ListViewItem(verdict);
            item.SubItems.Add(r.FilePath ?? r.FileName ?? "");
            item.SubItems.Add(r.ActionTaken ?? "");
            item.SubItems.Add(reason);
            item.Tag = r;
            if (r.Verdict == ThreatVerdict.Malicious) item.ForeColor = UiTheme.StatusCrimsonText;
            else if (r.Verdict == ThreatVerdict.Suspicious || r.Verdict == ThreatVerdict.DefenderHandled) item.ForeColor = UiTheme.StatusAmberText;
            else if (r.Verdict == ThreatVerdict.Clean) item.ForeColor = UiTheme.StatusEmeraldText;
            _lvScanResults.Items.Add(item);
        }

        /// <summary>
        /// Finds the row whose Tag is the same object as the updated result and rewrites its
        /// verdict, action and reason. The reason is now the last finding's title, so the newest
        /// cloud finding shows. If no row matches, only the banner logic runs.
        /// </summary>
        private void HandleCloudResultUpdate(FileScanResult r)
        {
            foreach (ListViewItem item in _lvScanResults.Items)
            {
                if (item.Tag == r)
                {
                    item.Text = FormatVerdict(r.Verdict);
                    item.SubItems[2].Text = r.ActionTaken ?? "";
                    item.SubItems[3].Text = r.Findings.Count > 0 ? r.Findings[r.Findings.Count - 1].Title : "";
                    // Only a malicious verdict changes the row colour here. Other verdicts keep
                    // the colour from AppendScanRow.
                    if (r.Verdict == ThreatVerdict.Malicious) item.ForeColor = UiTheme.StatusCrimsonText;
                    break;
                }
            }

            // Shows the banner only for malicious verdicts that need confirmation. A later alert
            // replaces the pending file and the banner text.
            if (r.Verdict == ThreatVerdict.Malicious && r.RequiresConfirmation)
            {
                _pendingCloudAlertFile = r;
                _lblCloudAlert.Text = I18n.Tf("scan.cloud_alert", r.FileName, "3+");
                _cloudAlertBanner.Visible = true;

                if (_tray != null)
                {
                    _tray.ShowBalloonTip(6000, "USB Drive Protection Cloud Alert", _lblCloudAlert.Text, ToolTipIcon.Error);
                }
            }
        }

        /// <summary>
        /// Quarantines the file named by the banner if it still exists, then always hides the
        /// banner and forgets the pending file, whether quarantine succeeded, failed or was
        /// skipped.
        /// </summary>
        private void OnCloudQuarantineNowClick(object sender, EventArgs e)
        {
            if (_pendingCloudAlertFile != null && File.Exists(_pendingCloudAlertFile.FilePath))
            {
                try
                {
                    var q = _vault.QuarantineFile(_pendingCloudAlertFile.FilePath, _pendingCloudAlertFile, "");
                    // A null entry leaves the result, the row and the lists unchanged.
                    if (q != null)
                    {
                        _pendingCloudAlertFile.ActionTaken = "Quarantined";
                        _pendingCloudAlertFile.RequiresConfirmation = false;
                        foreach (ListViewItem item in _lvScanResults.Items)
                        {
                            if (item.Tag == _pendingCloudAlertFile)
                            {
                                item.SubItems[2].Text = "Quarantined";
                                break;
                            }
                        }
                        RefreshQuarantineList();
                        RefreshDashboardKpis();
                    }
                }
                catch (Exception ex)
                {
                    // When IsWinError225 matches the exception, the localized Defender verdict
                    // text is shown instead of the raw exception message.
                    string msg = NativeSecurityAnalyzer.IsWinError225(ex)
                        ? I18n.T("verdict.defender")
                        : ex.Message;
                    CareDialog.Ask(this, "การป้องกัน USB", msg, "ปิด", null);
                }
            }
            _cloudAlertBanner.Visible = false;
            _pendingCloudAlertFile = null;
        }

        /// <summary>
        /// Any value not listed, including Clean, maps to the clean text.
        /// </summary>
        private static string FormatVerdict(ThreatVerdict v)
        {
            switch (v)
            {
                case ThreatVerdict.Malicious: return I18n.T("verdict.malicious");
                case ThreatVerdict.Suspicious: return I18n.T("verdict.suspicious");
                case ThreatVerdict.DefenderHandled: return I18n.T("verdict.defender");
                case ThreatVerdict.Skipped: return I18n.T("verdict.skipped");
                default: return I18n.T("verdict.clean");
            }
        }

        /// <summary>
        /// In preview it joins the file and reason columns. Otherwise it builds a multi-line report
        /// from the FileScanResult in Tag: path, size and hash, verdict and action with signer when
        /// the signature is valid, an archive entry if present, then one line per finding.
        /// </summary>
        private void OnScanResultSelected(object sender, EventArgs e)
        {
            if (_lvScanResults.SelectedItems.Count == 0) return;
            if (previewOnly)
            {
                var preview = _lvScanResults.SelectedItems[0];
                _txtEvidenceDetail.Text = preview.SubItems[1].Text + "  ·  " + preview.SubItems[3].Text;
                return;
            }
            var r = _lvScanResults.SelectedItems[0].Tag as FileScanResult;
            if (r == null) return;
            var sb = new StringBuilder();
            sb.AppendLine("File: " + r.FilePath);
            // The size uses the current culture's digit grouping, for example 1234567 becomes
            // "1,234,567" in English cultures. A missing hash prints "-".
            sb.AppendLine("Size: " + r.FileSize.ToString("N0") + " bytes | SHA-256: " + (r.Sha256 ?? "-"));
            sb.AppendLine("Verdict: " + r.Verdict +
                " | Action: " + (r.ActionTaken ?? "-") +
                (r.IsSignedValid ? " | Signed: " + r.SignerPublisher : ""));
            if (!string.IsNullOrEmpty(r.ArchiveInnerPath))
                sb.AppendLine("Archive inner entry: " + r.ArchiveInnerPath);
            sb.AppendLine("--- " + I18n.T("scan.details_title") + " ---");
            // The findings list is locked while it is enumerated, so a writer locking the same
            // list cannot change it during the loop.
            lock (r.Findings)
            {
                // With no findings a single fixed line is printed. Each finding otherwise prints
                // its numeric layer, verdict, title and detail.
                if (r.Findings.Count == 0) sb.AppendLine("(No threat indicators detected across Layers 1-4)");
                foreach (var f in r.Findings)
                    sb.AppendFormat("[Layer {0}] ({1}) {2} — {3}\r\n", (int)f.Layer, f.Verdict, f.Title, f.Detail);
            }
            // The vertical scroll bar is turned on only once a report is shown, since reports can
            // run longer than the box.
            _txtEvidenceDetail.ScrollBars = ScrollBars.Vertical;
            _txtEvidenceDetail.Text = sb.ToString();
        }

        /// <summary>
        /// Acts on the first selected row only. It does nothing when the file is already gone, and
        /// shows an error dialog if the vault throws.
        /// </summary>
        private void OnQuarantineSelectedClick(object sender, EventArgs e)
        {
            if (_lvScanResults.SelectedItems.Count == 0) return;
            if (previewOnly) return;
            var r = _lvScanResults.SelectedItems[0].Tag as FileScanResult;
            if (r == null || !File.Exists(r.FilePath)) return;
            try
            {
                var entry = _vault.QuarantineFile(r.FilePath, r, "");
                if (entry != null)
                {
                    r.ActionTaken = "Quarantined";
                    _lvScanResults.SelectedItems[0].SubItems[2].Text = "Quarantined";
                    RefreshQuarantineList();
                    RefreshDashboardKpis();
                }
            }
            catch (Exception ex)
            {
                string msg = NativeSecurityAnalyzer.IsWinError225(ex)
                    ? I18n.T("verdict.defender")
                    : ex.Message;
                CareDialog.Ask(this, "การป้องกัน USB", msg, "ปิด", null);
            }
        }

        /// <summary>
        /// Allowlisting is keyed by SHA-256, so a result without a hash is ignored. The result is
        /// then marked clean in memory and in its row. No file is moved or restored.
        /// </summary>
        private void OnAllowSelectedClick(object sender, EventArgs e)
        {
            if (_lvScanResults.SelectedItems.Count == 0) return;
            if (previewOnly) return;
            var r = _lvScanResults.SelectedItems[0].Tag as FileScanResult;
            if (r == null || string.IsNullOrEmpty(r.Sha256)) return;
            SettingsStore.AddAllowlist(r.Sha256, r.FileName);
            r.Verdict = ThreatVerdict.Clean;
            r.ActionTaken = "Allowlisted";
            _lvScanResults.SelectedItems[0].Text = FormatVerdict(ThreatVerdict.Clean);
            _lvScanResults.SelectedItems[0].SubItems[2].Text = "Allowlisted";
            // Set to the primary colour here, but ApplyTheme recolours clean rows emerald on the
            // next theme change.
            _lvScanResults.SelectedItems[0].ForeColor = UiTheme.TextPrimary;
        }

        // ===================== WndProc for USB notifications =====================
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Standard Win32 device-change values: arrival, removal complete, and the volume device
        /// type.
        /// </summary>
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_VOLUME = 0x00000002;
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first, so normal message processing is never delayed by the
            // USB logic below.
            base.WndProc(ref m);
            // Only top-level forms handle device notifications.
            if (!TopLevel) return;
            if (!_testMode && m.Msg == WM_DEVICECHANGE)
            {
                // For WM_DEVICECHANGE, wParam carries the event code and lParam points to the
                // broadcast header.
                int wParam = m.WParam.ToInt32();
                if (wParam == DBT_DEVICEARRIVAL && IsVolumeDeviceBroadcast(m.LParam))
                {
                    // Snapshot the current drives and handle the arrival on the thread pool
                    // so the WndProc can return immediately.
                    List<UsbDriveInfo> snapshotPrev = new List<UsbDriveInfo>(_connectedDrives);
                    // The drive list is copied here on the UI thread, because PopulateUsbLists
                    // replaces _connectedDrives on that thread. The pool thread then compares
                    // against a stable snapshot while WndProc returns at once.
                    ThreadPool.QueueUserWorkItem(_ => HandleUsbArrivalEvent(snapshotPrev));
                }
                else if (wParam == DBT_DEVICEREMOVECOMPLETE)
                {
                    // Already on the UI thread, so SafeInvoke runs the refresh inline.
                    SafeInvoke(RefreshUsbDrives);
                }
            }
        }

        /// <summary>
        /// DEV_BROADCAST_HDR is { dbch_size, dbch_devicetype, dbch_reserved } — 12 bytes.
        /// dbch_devicetype must be DBT_DEVTYP_VOLUME (2) for drive letters; ignore disk-class events.
        /// </summary>
        private static bool IsVolumeDeviceBroadcast(IntPtr lParam)
        {
            // A zero lParam, or a header that cannot be read, counts as a volume event, so the
            // arrival is still processed instead of being dropped.
            if (lParam == IntPtr.Zero) return true;
            try
            {
                // Reads the second 32-bit field of the header, which is the device type.
                int devType = Marshal.ReadInt32(lParam, 4);
                return devType == DBT_DEVTYP_VOLUME;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Runs on a pool thread after a volume arrival. It waits, enumerates drives, works out
        /// which are new compared with the snapshot, and updates the lists on the UI thread. Then,
        /// if protection is on, automatic USB scanning is enabled and the licence allows it, it
        /// starts one scan.
        /// </summary>
        private void HandleUsbArrivalEvent(List<UsbDriveInfo> previousDrives)
        {
            System.Threading.Thread.Sleep(800); // Give Windows time to mount drive letters
            var drives = UsbMonitorAndRepair.GetConnectedUsbDrives();
            var newlyArrived = UsbMonitorAndRepair.FindNewlyArrivedDrives(previousDrives, drives);

            SafeInvoke(() => PopulateUsbLists(drives));

            // Settings are reloaded on every arrival, so a saved change to the auto-scan option
            // applies without a restart.
            var s = SettingsStore.Load();
            if (_usbGuardPaused || !s.AutoScanUsb || !LicensePolicy.IsFeatureAllowed(LicenseManager.CurrentView.State))
            {
                return;
            }

            foreach (var drive in newlyArrived)
            {
                // Trusted drives are never auto-scanned.
                if (drive.IsTrusted) continue;
                // Lets the USB monitor drop repeated arrivals of the same root and serial within
                // its own window, using the current UTC time.
                if (_usbMon.ShouldDebounceArrival(drive.DriveRoot, drive.SerialNumber, DateTime.UtcNow)) continue;

                // The mode is chosen per drive. StartScanAsync's completion logic offers a full
                // scan after a UsbFastGuard pass.
                var autoMode = UsbMonitorAndRepair.PickAutoScanMode(drive);
                // The scan must start on the UI thread because it resets controls. If a scan is
                // already running, StartScanAsync will drop this request.
                SafeInvoke(() =>
                {
                    if (_tray != null)
                    {
                        _tray.ShowBalloonTip(3500, "USB Drive Protection", "Scanning " + drive.DriveRoot + " (" + drive.VolumeLabel + ")", ToolTipIcon.Info);
                    }
                    StartScanAsync(new[] { drive.DriveRoot }, autoMode, drive.SerialNumber);
                });
                // At most one drive per arrival event gets an automatic scan; other new drives in
                // the same event are not scanned.
                break;
            }
        }

        // ===================== USB Drive ListView operations =====================
        private void RefreshUsbDrives()
        {
            // Enumerates on the calling thread and fills both drive lists. Callers run it on the
            // UI thread.
            var drives = UsbMonitorAndRepair.GetConnectedUsbDrives();
            PopulateUsbLists(drives);
        }

        /// <summary>
        /// A null list becomes empty. Both lists are rebuilt from scratch. With no drives, only the
        /// dashboard gets the placeholder line and the USB page list stays empty.
        /// </summary>
        private void PopulateUsbLists(List<UsbDriveInfo> drives)
        {
            _connectedDrives = drives ?? new List<UsbDriveInfo>();
            _lstDashUsb.Items.Clear();
            _lvUsbDrives.Items.Clear();
            if (_connectedDrives.Count == 0)
            {
                _lstDashUsb.Items.Add(I18n.T("dash.no_usb"));
                return;
            }
            foreach (var ci in _connectedDrives)
            {
                // Converts bytes to binary gigabytes. For example 8,589,934,592 used and
                // 34,359,738,368 total give "8.0 / 32.0 GB".
                double usedGb = ci.UsedBytes / (1024.0 * 1024 * 1024);
                double totalGb = ci.TotalBytes / (1024.0 * 1024 * 1024);
                string space = usedGb.ToString("0.0") + " / " + totalGb.ToString("0.0") + " GB";
                _lstDashUsb.Items.Add(string.Format("{0}  {1} ({2}) — {3}", ci.DriveRoot, ci.VolumeLabel, ci.Model, space));
                var item = new ListViewItem(ci.DriveRoot);
                item.SubItems.Add(ci.VolumeLabel + " · " + ci.Model);
                item.SubItems.Add(ci.FileSystem ?? "-");
                item.SubItems.Add(space);
                item.SubItems.Add(ci.IsTrusted ? "Trusted" : "-");
                item.Tag = ci;
                _lvUsbDrives.Items.Add(item);
            }
        }

        /// <summary>
        /// Scans the selected drive manually and passes its serial with the path. There is no
        /// licence check here beyond the button's own Enabled state.
        /// </summary>
        private void OnScanSelectedUsbClick(object sender, EventArgs e)
        {
            if (_lvUsbDrives.SelectedItems.Count == 0) return;
            var ci = _lvUsbDrives.SelectedItems[0].Tag as UsbDriveInfo;
            if (ci != null) StartScanAsync(new[] { ci.DriveRoot }, ScanMode.Manual, ci.SerialNumber);
        }

        /// <summary>
        /// Flips the stored trust flag for the drive's serial, then enumerates again so the rows
        /// are rebuilt from fresh UsbDriveInfo objects.
        /// </summary>
        private void OnToggleTrustUsbClick(object sender, EventArgs e)
        {
            if (_lvUsbDrives.SelectedItems.Count == 0) return;
            var ci = _lvUsbDrives.SelectedItems[0].Tag as UsbDriveInfo;
            if (ci == null) return;
            SettingsStore.SetTrustedUsb(ci.SerialNumber, !ci.IsTrusted);
            RefreshUsbDrives();
        }

        /// <summary>
        /// Finds hidden folders on the selected drive and lists them all checked, keeping the same
        /// order as _foundHidden. A folder with a paired shortcut gets a decoy suffix. When nothing
        /// is found, a dialog reports it.
        /// </summary>
        private void OnFindHiddenFoldersClick(object sender, EventArgs e)
        {
            if (_lvUsbDrives.SelectedItems.Count == 0) return;
            var ci = _lvUsbDrives.SelectedItems[0].Tag as UsbDriveInfo;
            if (ci == null) return;
            _foundHidden = UsbMonitorAndRepair.FindHiddenUsbFolders(ci.DriveRoot);
            _clbHiddenFolders.Items.Clear();
            foreach (var h in _foundHidden)
            {
                var display = h.FolderPath + (string.IsNullOrEmpty(h.PairedLnkPath) ? "" : "  [+ decoy .lnk]");
                _clbHiddenFolders.Items.Add(display, true);
            }
            if (_foundHidden.Count == 0)
                CareDialog.Ask(this, "กู้โฟลเดอร์ USB", I18n.T("usb.repair_none"), "ปิด", null);
        }

        /// <summary>
        /// Copies each check state into the item at the same index, stopping at the shorter of the
        /// two lists, then runs the repair and reports the count it returns. The quarantine list
        /// and KPIs are refreshed because the vault is passed to the repair.
        /// </summary>
        private void OnRunHiddenFolderRepairClick(object sender, EventArgs e)
        {
            for (int i = 0; i < _foundHidden.Count && i < _clbHiddenFolders.Items.Count; i++)
                _foundHidden[i].Selected = _clbHiddenFolders.GetItemChecked(i);
            int n = UsbMonitorAndRepair.RepairHiddenFolders(_foundHidden, _vault);
            CareDialog.Ask(this, "ผลการกู้โฟลเดอร์", I18n.Tf("usb.repair_done", n), "ปิด", null);
            _clbHiddenFolders.Items.Clear();
            RefreshQuarantineList();
            RefreshDashboardKpis();
        }

        // ===================== Quarantine =====================
        private void RefreshQuarantineList()
        {
            // Rebuilds the vault list from the service. Quarantine times are stored as Unix
            // timestamps and shown in local time.
            _lvVault.Items.Clear();
            foreach (var v in _vault.List())
            {
                var item = new ListViewItem(v.OriginalName ?? "");
                item.SubItems.Add(v.OriginalPath ?? "");
                item.SubItems.Add(v.ReasonSummary ?? "");
                item.SubItems.Add(LicenseFormat.FromUnix(v.QuarantinedUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                item.Tag = v;
                _lvVault.Items.Add(item);
            }
        }

        /// <summary>
        /// The first restore passes a null destination. If it fails because the original location
        /// is gone, the user may pick a folder and the restore is retried there. A restore that
        /// lands under another name because of a collision reports the final path.
        /// </summary>
        private void RestoreSelectedVaultItem(bool addToAllowlist)
        {
            if (previewOnly) return;
            if (_lvVault.SelectedItems.Count == 0) return;
            var v = _lvVault.SelectedItems[0].Tag as QuarantineEntry;
            if (v == null) return;
            var result = _vault.Restore(v.Id, null, addToAllowlist);
            if (!result.Success && result.DestinationMissing)
            {
                // Declining here returns without refreshing, since nothing changed.
                if (!CareDialog.Ask(this, "ไม่พบไดรฟ์เดิม", I18n.T("vault.drive_missing"), "เลือกโฟลเดอร์", "ยกเลิก")) return;
                using (var dlg = new FolderBrowserDialog())
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
                    result = _vault.Restore(v.Id, dlg.SelectedPath, addToAllowlist);
                }
            }
            // A failure with no error text shows a fixed Thai fallback message.
            if (!result.Success)
                CareDialog.Ask(this, "คืนไฟล์ไม่ได้", result.Error ?? "ตรวจสอบโฟลเดอร์ปลายทางแล้วลองอีกครั้ง", "ปิด", null);
            else if (result.CollisionDetected)
                CareDialog.Ask(this, "คืนไฟล์แล้ว", result.RestoredPath, "ปิด", null);
            RefreshQuarantineList();
            RefreshDashboardKpis();
        }

        /// <summary>
        /// Permanent deletion requires confirmation and then refreshes the vault list and the KPI
        /// count.
        /// </summary>
        private void OnDeleteSelectedVaultClick(object sender, EventArgs e)
        {
            if (previewOnly) return;
            if (_lvVault.SelectedItems.Count == 0) return;
            var v = _lvVault.SelectedItems[0].Tag as QuarantineEntry;
            if (v == null) return;
            if (!CareDialog.Ask(this, "ลบไฟล์กักกันถาวร?", I18n.T("vault.delete_confirm"), "ลบถาวร", "ยกเลิก")) return;
            _vault.DeletePermanently(v.Id);
            RefreshQuarantineList();
            RefreshDashboardKpis();
        }

        // ===================== Logs =====================
        private void RefreshLogsList()
        {
            // Each row shows local time, mode, target and three counts formatted with digit
            // grouping. Null mode or target strings become empty cells.
            _lvLogs.Items.Clear();
            foreach (var log in _orch.LoadLogs())
            {
                DateTime dt = LicenseFormat.FromUnix(log.TimestampUnix);
                var item = new ListViewItem(dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                item.SubItems.Add(log.Mode ?? "");
                item.SubItems.Add(log.Target ?? "");
                item.SubItems.Add(log.TotalFiles.ToString("N0"));
                item.SubItems.Add(log.MaliciousCount.ToString("N0"));
                item.SubItems.Add(log.QuarantinedCount.ToString("N0"));
                _lvLogs.Items.Add(item);
            }
        }

        private void ExportLogsInteractive(string format)
        {
            // For "csv" the filter becomes "CSV (*.csv)|*.csv" and the default name
            // "usbguard_report.csv".
            using (var dlg = new SaveFileDialog { Filter = format.ToUpperInvariant() + " (*." + format + ")|*." + format, FileName = "usbguard_report." + format })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Writes UTF-8 without a byte-order mark, using logs freshly loaded from
                    // storage.
                    File.WriteAllText(dlg.FileName, _orch.ExportLogs(_orch.LoadLogs(), format), new UTF8Encoding(false));
                    CareDialog.Ask(this, "ส่งออกบันทึกแล้ว", dlg.FileName, "ปิด", null);
                }
            }
        }

        // ===================== Settings =====================
        private bool _loadingSettingsUi;

        /// <summary>
        /// Fills the settings controls from storage. The flag stays true for the whole load, and
        /// the try/finally clears it even if a read throws. API keys come from their own getters,
        /// not from the settings object.
        /// </summary>
        private void LoadSettingsIntoUi()
        {
            _loadingSettingsUi = true;
            try
            {
                var s = SettingsStore.Load();
                _chkAutoUsb.Checked = s.AutoScanUsb;
                _chkAutoQuarantine.Checked = s.AutoQuarantineMalicious;
                _chkShareStats.Checked = s.ShareStats;
                _chkVtEnable.Checked = s.VirusTotalEnabled;
                _txtAbuseKey.Text = SettingsStore.GetAbuseChAuthKey();
                _txtVtKey.Text = SettingsStore.GetVirusTotalApiKey();
                // Autostart and Explorer menu states are read from the installer only outside test
                // mode.
                if (!_testMode)
                {
                    _chkAutoStart.Checked = AppInstaller.IsAutoStartEnabled();
                    _chkExplorerMenu.Checked = AppInstaller.IsExplorerMenuEnabled();
                }
            }
            finally
            {
                _loadingSettingsUi = false;
            }
        }

        /// <summary>
        /// Loads the stored settings and overwrites only the four check box fields, so fields such
        /// as language and dark mode are kept. Both keys are saved as typed, including empty text.
        /// </summary>
        private void OnSaveSettingsClick(object sender, EventArgs e)
        {
            var s = SettingsStore.Load();
            s.AutoScanUsb = _chkAutoUsb.Checked;
            s.AutoQuarantineMalicious = _chkAutoQuarantine.Checked;
            s.ShareStats = _chkShareStats.Checked;
            s.VirusTotalEnabled = _chkVtEnable.Checked;
            SettingsStore.Save(s);
            SettingsStore.SetAbuseChAuthKey(_txtAbuseKey.Text);
            SettingsStore.SetVirusTotalApiKey(_txtVtKey.Text);
            CareDialog.Ask(this, "การป้องกัน USB", I18n.T("set.saved"), "ปิด", null);
        }

        private void OnIntegrationCheckboxChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Disables the button while the elevated Defender update runs on a pool thread. On the UI
        /// thread it then re-enables the button and refreshes the KPIs. On failure the user may
        /// open Windows Security instead.
        /// </summary>
        private void OnUpdateDefenderClick(object sender, EventArgs e)
        {
            _btnUpdDefender.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err;
                bool ok = NativeSecurityAnalyzer.LaunchElevatedDefenderUpdate(out err);
                SafeInvoke(() =>
                {
                    _btnUpdDefender.Enabled = true;
                    RefreshDashboardKpis();
                    if (ok)
                    {
                        CareDialog.Ask(this, "Microsoft Defender", "อัปเดตฐานข้อมูลภัยคุกคามแล้ว", "ปิด", null);
                    }
                    else
                    {
                            if (CareDialog.Ask(this, "อัปเดต Microsoft Defender ไม่ได้",
                            err ?? "ตรวจสอบการอัปเดตใน Windows Security",
                            "เปิด Windows Security", "ยกเลิก"))
                            NativeSecurityAnalyzer.OpenWindowsSecuritySettings();
                    }
                });
            });
        }

        /// <summary>
        /// A non-empty trimmed key typed in the box is saved first, so a blank box never erases the
        /// stored key. The update always uses the stored key read back here.
        /// </summary>
        private void OnUpdateMalwareBazaarClick(object sender, EventArgs e)
        {
            var key = _txtAbuseKey.Text.Trim();
            if (key.Length > 0) SettingsStore.SetAbuseChAuthKey(key);
            var savedKey = SettingsStore.GetAbuseChAuthKey();
            _btnUpdMb.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var rep = _dbUpd.UpdateMalwareBazaar(savedKey, null);
                SafeInvoke(() =>
                {
                    // Re-enabled from the current licence state, not simply set to true, because
                    // the licence may have changed while the update ran.
                    _btnUpdMb.Enabled = LicensePolicy.IsFeatureAllowed(LicenseManager.CurrentView.State);
                    RefreshDashboardKpis();
                    CareDialog.Ask(this, rep.Success ? "อัปเดตฐานข้อมูลแล้ว" : "อัปเดตฐานข้อมูลไม่ได้", rep.Message, "ปิด", null);
                });
            });
        }

        /// <summary>
        /// Exports the offline pack to the chosen zip path. Any exception is shown in a dialog
        /// instead of propagating.
        /// </summary>
        private void OnExportOfflineDbClick(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "usbguard_offline_db.zip" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        _dbUpd.ExportOfflinePack(dlg.FileName);
                        CareDialog.Ask(this, "ส่งออกฐานข้อมูลแล้ว", dlg.FileName, "ปิด", null);
                    }
                    catch (Exception ex)
                    {
                        CareDialog.Ask(this, "ส่งออกฐานข้อมูลไม่ได้", ex.Message, "ปิด", null);
                    }
                }
            }
        }

        /// <summary>
        /// Imports the chosen pack, refreshes the hash and rule KPIs, and shows the updater's
        /// success flag and message.
        /// </summary>
        private void OnImportOfflineDbClick(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "ZIP (*.zip)|*.zip" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    var rep = _dbUpd.ImportOfflinePack(dlg.FileName);
                    RefreshDashboardKpis();
                    CareDialog.Ask(this, rep.Success ? "นำเข้าฐานข้อมูลแล้ว" : "นำเข้าฐานข้อมูลไม่ได้", rep.Message, "ปิด", null);
                }
            }
        }

        private void OnInstallPcClick(object sender, EventArgs e)
        {
            // After installing, settings are reloaded into the UI so the autostart and Explorer
            // check boxes show the installer's new state.
            AppInstaller.InstallToLocalAppData(Application.ExecutablePath, true, true, true);
            LoadSettingsIntoUi();
            MessageBox.Show(this, "Installed to: " + AppInstaller.InstalledExePath, "USB Drive Protection", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnUninstallPcClick(object sender, EventArgs e)
        {
            // The number of quarantined files is shown in the uninstall prompt. Choosing Cancel
            // stops before anything is removed, and any other choice uninstalls and then
            // force-closes the form.
            var check = AppInstaller.CheckBeforeUninstall(_vault);
            var mode = UninstallPromptDialog.Show(this, check.QuarantinedFileCount);
            if (mode == UninstallMode.Cancel) return;
            AppInstaller.Uninstall(mode);
            _forceExit = true;
            Close();
        }

        /// <summary>
        /// The update check runs through LicenseManager.CheckNow on a pool thread. A staged version
        /// then takes priority over an error message, which takes priority over the up-to-date
        /// notice.
        /// </summary>
        private void OnCheckAppUpdateClick(object sender, EventArgs e)
        {
            _btnCheckAppUpd.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err;
                LicenseManager.CheckNow(out err);
                SafeInvoke(() =>
                {
                    _btnCheckAppUpd.Enabled = true;
                    if (!string.IsNullOrEmpty(AppUpdater.StagedVersion))
                        OnAppUpdateReady(null, EventArgs.Empty);
                    else if (!string.IsNullOrEmpty(err))
                        MessageBox.Show(this, err, "USB Drive Protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        MessageBox.Show(this, "USB Drive Protection v" + AppUpdater.CurrentVersion + " is up to date.", "USB Drive Protection", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            });
        }

        /// <summary>
        /// May be raised on any thread. On the UI thread it shows the apply button labelled with
        /// the staged version and a tray balloon when the tray exists. It does nothing while no
        /// version is staged.
        /// </summary>
        private void OnAppUpdateReady(object sender, EventArgs e)
        {
            SafeInvoke(() =>
            {
                string v = AppUpdater.StagedVersion;
                if (!string.IsNullOrEmpty(v))
                {
                    _btnApplyAppUpd.Text = I18n.Tf("set.apply_app_upd", v);
                    _btnApplyAppUpd.Visible = true;
                    if (_tray != null)
                        _tray.ShowBalloonTip(5000, "USB Drive Protection", "v" + v + " ready to update", ToolTipIcon.Info);
                }
            });
        }

        /// <summary>
        /// Applies the staged update on a pool thread. On success the form force-closes; on failure
        /// the button is re-enabled and the error, or a fixed fallback text, is shown.
        /// </summary>
        private void OnApplyAppUpdateClick(object sender, EventArgs e)
        {
            _btnApplyAppUpd.Enabled = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string err;
                bool ok = AppUpdater.ApplyUpdateNow(true, false, out err);
                SafeInvoke(() =>
                {
                    if (ok)
                    {
                        _forceExit = true;
                        Close();
                    }
                    else
                    {
                        _btnApplyAppUpd.Enabled = true;
                        MessageBox.Show(this, err ?? "Update failed", "USB Drive Protection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            });
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // X button hides to tray without disposing ApplicationContext or _tray.
            if (!_testMode && !_forceExit && e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling the close and hiding keeps the app running in the tray. Only test
                // mode, _forceExit or a close reason other than the user lets shutdown continue
                // below.
                e.Cancel = true;
                Hide();
                return;
            }

            try { if (_silentUpdateTimer != null) { _silentUpdateTimer.Dispose(); _silentUpdateTimer = null; } } catch { }

            // Unsubscribed here as well as in Dispose. Removing a handler twice does nothing, so
            // the order between the two is free.
            I18n.LanguageChanged -= OnLanguageChanged;
            LicenseManager.StateChanged -= OnLicenseStateChanged;
            AppUpdater.UpdateReady -= OnAppUpdateReady;

            // The tray icon is hidden before disposal so it does not linger in the notification
            // area. Failures here are ignored so closing always completes.
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
        }
    }
}
