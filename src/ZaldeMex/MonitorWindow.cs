/*
 * Builds and drives a Windows Forms monitoring window. A one-second timer takes a machine snapshot
 * off the UI thread. UpdateDashboard then hands each snapshot to custom-painted cards on five
 * pages (overview, CPU cores, disks, network, processes), to the sidebar badges, to a once-a-day
 * tray warning and to an optional floating mini window. A licence overlay covers every page until
 * the licence checker reports the module unlocked, and the timer re-checks on every tick before it
 * samples. One ThemePalette instance is shared by reference with every nested control, so a theme
 * change swaps that object and calls each control's ApplyTheme. The constructor must run
 * BuildDashboard before BuildHostedTabs, because the second rearranges panels the first creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZaldeMex
{
    /// <summary>
    /// Main dashboard form. It holds the shared state that the paint-only child controls cannot
    /// hold: the latest snapshot, the active page index, the sort and graph modes, the palette and
    /// the mini window. Child controls only store what they are handed and repaint. All updates
    /// reach them through UpdateDashboard or ApplyTheme on the UI thread.
    /// </summary>
    internal sealed class MonitorWindow : Form
    {
        /// <summary>
        /// Timer period in milliseconds. The trend controls keep 300 points, so at one sample per
        /// second they cover 300 × 1 s = 5 minutes, the span named in the CPU and network graph
        /// headings.
        /// </summary>
        private const int SampleIntervalMs = 1000;
        /// <summary>
        /// Win32 EM_SETCUEBANNER message. It gives an edit control grey placeholder text. It is
        /// sent with wParam 1 so the hint stays visible while the box has focus.
        /// </summary>
        private const int EmSetCueBanner = 0x1501;
        /// <summary>
        /// DWM window attribute that switches the title bar between dark and light.
        /// ApplyTitleBarTheme passes 1 or 0 with it.
        /// </summary>
        private const int DwmwaUseImmersiveDarkMode = 20;

        /// <summary>
        /// Re-entrancy guard. It is true while a background sample is running, so a tick that fires
        /// during a slow read returns at once instead of starting a second read.
        /// </summary>
        private bool sampling;
        /// <summary>
        /// Index 0–4 into pages, navButtons and pageTabs. SetLicensePanel reads it so that
        /// unlocking shows the same page that was open before the lock.
        /// </summary>
        private int activePage;
        /// <summary>
        /// Process sort key used by RenderApps and the sort button styling: 0 sorts by CPU, 1 by
        /// RAM, 2 by I/O.
        /// </summary>
        private int sortBy;
        /// <summary>
        /// Most recent snapshot shown. CopyNetworkSummary reads it, and OpenMiniHud uses it to fill
        /// the mini window immediately instead of waiting for the next tick.
        /// </summary>
        private Snapshot lastSample;
        /// <summary>
        /// Null until the mini window is first opened. CloseMiniHud disposes it and sets it back to
        /// null, so every user checks both null and IsDisposed.
        /// </summary>
        private MiniHudForm miniHud;
        private TableLayoutPanel rootShell;
        private Panel sidebarPanel;
        private Panel contentHost;
        private Panel shopBrandCard;
        private Panel licenseOverlay;
        private Panel licenseBox;
        private Panel licenseInputWrap;
        private Label brandTitle;
        private Label brandSub;
        private Label shopBrandTitle;
        private Label shopBrandSub;
        private Label licenseHeading;
        private Label licenseSub;
        private Label licenseMcLbl;
        private Label licenseHint;
        private TextBox licenseKeyInput;
        private Button licenseActivateBtn;
        private Button licenseCopyBtn;
        private Button themeToggleBtn;
        private Button miniHudBtn;
        private HealthBanner healthBanner;
        private TableLayoutPanel heroGrid;
        private HeroMetricCard cpuCard;
        private HeroMetricCard ramCard;
        private HeroMetricCard gpuCard;
        private NetBatteryCard netBattCard;
        private DiskListPanel overviewDisks;
        private Panel cpuPageCard;
        private Panel coreGridCard;
        private Label cpuPageHeader;
        private Label cpuPageStats;
        private AreaTrend bigCpuTrend;
        private CoreGridPanel coreGrid;
        private Label storageHeader;
        private DiskListPanel fullDisks;
        private Label netHeader;
        private Button pingBurstBtn;
        private Button copyNetBtn;
        private NetAdapterCard lanCard;
        private NetAdapterCard wifiCard;
        private Panel netGraphCard;
        private FlowLayoutPanel netModePanel;
        /// <summary>
        /// Network graph selection, mirrored into netTrend: 0 is combined traffic, 1 is LAN only, 2
        /// is Wi-Fi only.
        /// </summary>
        private int netGraphMode;
        private NetTrendControl netTrend;
        private Label netSessionTotals;
        private NetDiagCard netDiagCard;
        /// <summary>
        /// True while a ping burst runs. A second click is ignored until the burst finishes, even
        /// though the button is also disabled.
        /// </summary>
        private bool runningPingBurst;
        private Panel procCard;
        private Panel searchWrap;
        private FlowLayoutPanel sortPanel;
        /// <summary>
        /// Lock or unlock switch, assigned at the end of BuildDashboard. It may only be called
        /// after that method has run, which is why the constructor calls it only after both build
        /// steps.
        /// </summary>
        private Action<bool> SetLicensePanel;

        private readonly Label status = new Label();
        private readonly DataGridView grid = new DataGridView();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly Timer timer = new Timer { Interval = SampleIntervalMs };
        /// <summary>
        /// Top tab buttons created by BuildHostedTabs. The length matches pages and navButtons so
        /// that one index selects the same page everywhere.
        /// </summary>
        private readonly Button[] pageTabs = new Button[5];
        private ThemePalette theme = ThemePalette.Create(true);
        /// <summary>
        /// Process list from the latest sample. RenderApps filters and sorts from this cached
        /// array, so typing in the search box or changing the sort redraws without a new sample. It
        /// starts empty, never null.
        /// </summary>
        private AppLoad[] displayedApps = new AppLoad[0];
        private readonly NavButton[] navButtons = new NavButton[5];
        private readonly Panel[] pages = new Panel[5];
        /// <summary>
        /// Date of the last tray warning. CheckCriticalTrayAlert compares it with today, so at most
        /// one balloon is shown per calendar day. MinValue means no warning has been shown yet.
        /// </summary>
        private DateTime lastCriticalBalloonDate = DateTime.MinValue;
        private readonly Button[] netModeButtons = new Button[3];
        private readonly Button[] sortButtons = new Button[3];
        private readonly TextBox search = new TextBox();
        private readonly Label processTitle = new Label();
        private readonly Label procStatusBar = new Label();
        /// <summary>
        /// Icon cache keyed by process name, ignoring case. PaintProcessCell fills it and empties
        /// it at 256 entries. The bitmaps belong to this cache and are disposed only by
        /// ClearProcessIcons.
        /// </summary>
        private readonly Dictionary<string, Bitmap> processIcons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// SendMessage overload with a string lParam. It is used only to send the cue banner text
        /// to the key and search boxes.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// DWM call that sets the title bar dark mode attribute. Its return code is ignored.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// When preview is true, the window is fed 32 made-up samples and then left static, with no
        /// timer and no licence checks. Otherwise it starts the one-second sampling loop.
        /// </summary>
        internal MonitorWindow(bool preview)
        {
            // BuildDashboard creates every control and the SetLicensePanel delegate.
            // BuildHostedTabs then moves those controls into a tab layout, so this order cannot be
            // swapped.
            BuildDashboard();
            BuildHostedTabs();
            // Starts unlocked so the pages are visible. The first timer tick locks the window
            // again if no signed licence is found.
            SetLicensePanel(false);
            if (preview)
            {
                // A disabled flat button would otherwise draw its text in the system's disabled
                // style. This handler repaints the three disabled preview buttons in the theme's
                // card and ink colours.
                foreach (Button button in new[] { miniHudBtn, pingBurstBtn, copyNetBtn })
                {
                    button.Paint += DrawPreviewButton;
                }
                miniHudBtn.Enabled = false;
                pingBurstBtn.Enabled = false;
                copyNetBtn.Enabled = false;
                // Feeds 32 samples so the trend graphs and 60-point sparklines already show a
                // curve. CPU follows 34 + 12·sin(0.4·i). For i = 4, sin(1.6) ≈ 0.9996 gives about
                // 46.0%, with the two cores at about 41% and 51%. RAM swings around 3.6 GiB of 8
                // GiB. Drive D: reads 100% busy only at i = 25.
                for (int i = 0; i < 32; i++)
                {
                    double cpu = 34d + 12d * Math.Sin(i * 0.4);
                    UpdateDashboard(new Snapshot
                    {
                        Cpu = cpu,
                        Cores = 2,
                        CpuPerCore = new[] { cpu - 5d, cpu + 5d },
                        RamUsed = (long)((3.6 + 0.3 * Math.Sin(i * 0.3)) * 1073741824d),
                        RamTotal = 8589934592L,
                        Disks = new Dictionary<string, double> { { "C:", 12 + i % 8 }, { "D:", i == 25 ? 100 : 18 + i % 13 } },
                        LatencyMs = new Dictionary<string, double> { { "C:", 1.3 }, { "D:", 3.8 } },
                        Apps = new[]
                        {
                            new AppLoad { Name = "backup.exe", Cpu = 18d, Ram = 167772160L },
                            new AppLoad { Name = "browser.exe", Cpu = 9d, Ram = 775946240L }
                        }
                    });
                }
                // Returns before the timer is wired, so a preview window never samples the machine
                // and never shows the licence overlay.
                return;
            }
            // The Tick handler is async, so the UI thread is free while the sample runs on the
            // thread pool. The code after the await continues on the UI thread, where controls may
            // be touched.
            timer.Tick += async (sender, e) =>
            {
                // Sampling goes on while the main window is hidden, as long as the mini window is
                // showing. With both hidden, ticks do nothing.
                bool miniHudShown = miniHud != null && !miniHud.IsDisposed && miniHud.Visible;
                if (sampling || (!Visible && !miniHudShown))
                {
                    return;
                }
                // The licence is checked on every tick before any sampling. Without a signed
                // licence the overlay is shown and this tick's sample is skipped. The check
                // repeats on the next tick, so a licence that appears later unlocks nothing by
                // itself; only CheckLicense hides the overlay.
                if (!SuiteLicenseChecker.HasSignedLicense("customer-monitor"))
                {
                    SetLicensePanel(true);
                    return;
                }
                sampling = true;
                try
                {
                    try
                    {
                        // Sampler.Read runs on the thread pool while holding a lock on the Sampler
                        // type. Any other code that locks the same object waits instead of reading
                        // at the same time.
                        Snapshot sample = await Task.Run(() =>
                        {
                            lock (typeof(Sampler))
                            {
                                return Sampler.Read(null);
                            }
                        });
                        // The form may have closed while the read was running, so the result is
                        // dropped if the form is disposed.
                        if (!IsDisposed)
                        {
                            UpdateDashboard(sample);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed read does not stop the loop. The message goes into the status
                        // label, and that label's TextChanged handler also copies it into the
                        // licence hint while the overlay is showing.
                        if (!IsDisposed)
                        {
                            status.Text = ex.Message;
                        }
                    }
                }
                finally
                {
                    // Cleared in finally so that an exception cannot leave the guard set and stop
                    // all later ticks.
                    sampling = false;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Turns the two-column layout (sidebar plus content) into a one-column layout with a 44 px
        /// tab strip above the content. The sidebar is hidden and taken out of the layout but kept
        /// alive, because ApplyTheme, SwitchPage and UpdateDashboard still write to its nav
        /// buttons, theme toggle and labels.
        /// </summary>
        private void BuildHostedTabs()
        {
            TableLayoutPanel tabs = new TableLayoutPanel { Name = "PageTabs", Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 6, Margin = Padding.Empty };
            // Layout is suspended while columns, rows and children are replaced, then resumed once
            // at the end, so the panel is laid out once instead of once per change.
            rootShell.SuspendLayout();
            sidebarPanel.Visible = false;
            rootShell.Controls.Remove(sidebarPanel);
            rootShell.Controls.Remove(contentHost);
            rootShell.ColumnStyles.Clear();
            rootShell.ColumnCount = 1;
            rootShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rootShell.RowCount = 2;
            rootShell.RowStyles.Clear();
            rootShell.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            rootShell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rootShell.Controls.Add(tabs, 0, 0);
            rootShell.Controls.Add(contentHost, 0, 1);
            // Five tabs, one per page in pages order. Index i of this array must match pages[i].
            string[] titles = { "ภาพรวม", "CPU และคอร์", "ดิสก์", "เครือข่าย", "โปรเซส" };
            for (int i = 0; i < titles.Length; i++)
            {
                // Copies the loop index for the click handler. A C# for loop shares one variable
                // across iterations, so without the copy every tab would switch to page 5.
                int page = i;
                // Each tab takes 20% of the width. The sixth, auto-sized column added after the
                // loop holds the mini window button.
                tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
                Button tab = new Button { Text = titles[i], Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat };
                tab.FlatAppearance.BorderSize = 0;
                // SwitchPage updates the page and sidebar state. StyleTabs must follow so the tab
                // highlight moves to the new activePage.
                tab.Click += (s, e) =>
                {
                    SwitchPage(page);
                    StyleTabs();
                };
                pageTabs[i] = tab;
                tabs.Controls.Add(tab, i, 0);
            }
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Moves the mini window button from the sidebar footer into the last tab column. Its
            // Click handler, set in BuildSidebar, still opens the mini window.
            miniHudBtn.Text = "หน้าต่างเล็ก";
            miniHudBtn.Dock = DockStyle.Fill;
            tabs.Controls.Add(miniHudBtn, 5, 0);
            // After removal the sidebar is no longer a child of the form, so form disposal would
            // not reach it. It is disposed here explicitly.
            Disposed += (s, e) => sidebarPanel.Dispose();
            rootShell.ResumeLayout(true);
        }

        /// <summary>
        /// Draws only while the button is disabled. Once it is enabled, the normal button painting
        /// shows through.
        /// </summary>
        private void DrawPreviewButton(object sender, PaintEventArgs e)
        {
            Button button = (Button)sender;
            if (button.Enabled)
            {
                return;
            }
            e.Graphics.Clear(theme.Card);
            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, button.ClientRectangle, theme.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Marks the tab at activePage as selected and gives it selection colours; every other tab
        /// gets card colours.
        /// </summary>
        private void StyleTabs()
        {
            for (int i = 0; i < pageTabs.Length; i++)
            {
                Button tab = pageTabs[i];
                SuiteButtons.Selected(tab, i == activePage);
                tab.BackColor = i == activePage ? theme.SelectionBg : theme.Card;
                tab.ForeColor = i == activePage ? theme.Blue : theme.Ink;
            }
        }

        /// <summary>
        /// Applies a theme chosen by the host. It builds the local palette and then replaces six
        /// surface colours with the host's, so card backgrounds and borders match. Unlike the
        /// sidebar toggle it does not write the theme file. Tabs and the mini window are restyled
        /// as well.
        /// </summary>
        internal void ApplyMasterTheme(bool dark)
        {
            theme = ThemePalette.Create(dark);
            SuiteHubForm.HubTheme hub = SuiteHubForm.HubTheme.Palette(dark);
            theme.Canvas = hub.Canvas;
            theme.Card = hub.Card;
            theme.Border = hub.Border;
            theme.CardSoft = hub.CardSoft;
            theme.Green = hub.Green;
            theme.Teal = hub.Teal;
            ApplyTheme();
            StyleTabs();
            if (miniHud != null && !miniHud.IsDisposed)
            {
                miniHud.ApplyTheme(theme);
            }
        }

        /// <summary>
        /// Runs the licence refresh on the thread pool for the first default module and the given
        /// key. The overlay and status update are queued back to the UI thread with BeginInvoke,
        /// because the module result is read off the UI thread.
        /// </summary>
        private Task CheckLicense(string key)
        {
            return Task.Run(() =>
            {
                SuiteModuleInfo module = SuiteLicenseChecker.CreateDefaultModules()[0];
                SuiteLicenseChecker.RefreshModule(module, key);
                if (!IsDisposed)
                {
                    BeginInvoke(new Action(() =>
                    {
                        // Hides the overlay only when the refresh marked the module unlocked.
                        // Otherwise the overlay stays and shows the status text.
                        SetLicensePanel(!module.Unlocked);
                        status.Text = module.StatusText;
                    }));
                }
            });
        }

        /// <summary>
        /// Stops and frees the timer and tray icon, and closes the mini window, along with the
        /// form's own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                tray.Dispose();
                CloseMiniHud();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the data folder named by the environment variable when it is set and not empty.
        /// Otherwise it uses a folder under the user's local application data. The file is
        /// theme.txt.
        /// </summary>
        private static string ThemeFilePath()
        {
            string dir = Environment.GetEnvironmentVariable("CUSTOMERMONITOR_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorrolinMonitor");
            }
            return Path.Combine(dir, "theme.txt");
        }

        /// <summary>
        /// A missing file leaves the dark default in place. Any content other than "light"
        /// (ignoring case and outer whitespace) also gives the dark palette. Read errors are
        /// swallowed, so the window still opens.
        /// </summary>
        private void LoadSavedTheme()
        {
            try
            {
                string path = ThemeFilePath();
                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();
                    theme = ThemePalette.Create(!saved.Equals("light", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes "dark" or "light". It creates the folder first, because the first save may happen
        /// before the folder exists. Failures are swallowed, so the toggle still works for this
        /// session.
        /// </summary>
        private void SaveTheme()
        {
            try
            {
                string path = ThemeFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, theme.IsDark ? "dark" : "light");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The DWM call needs a window handle. Before the handle exists this returns, and the
        /// HandleCreated hook in BuildDashboard applies the setting once it does. Errors are
        /// swallowed.
        /// </summary>
        private void ApplyTitleBarTheme()
        {
            try
            {
                if (!IsHandleCreated)
                {
                    return;
                }
                int useDark = theme.IsDark ? 1 : 0;
                DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref useDark, sizeof(int));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates every control before ApplyTheme runs, because ApplyTheme writes to all of them
        /// without null checks. It ends by defining SetLicensePanel.
        /// </summary>
        private void BuildDashboard()
        {
            // The saved theme is loaded first so that ApplyTheme further down paints with it
            // rather than with the field's default palette.
            LoadSavedTheme();
            Text = "PC Performance Monitor v1.4.9";
            Font = new Font("Leelawadee UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1060, 700);
            MinimumSize = new Size(860, 600);
            DoubleBuffered = true;
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }
            HandleCreated += (s, e) => ApplyTitleBarTheme();
            // Showing the main window again, by any route, hides the mini window so the two are
            // never visible together.
            VisibleChanged += (s, e) =>
            {
                if (Visible && miniHud != null && !miniHud.IsDisposed)
                {
                    miniHud.Hide();
                }
            };
            FormClosed += (s, e) => CloseMiniHud();

            // Starts with a 212 px sidebar column and a fill column for content. BuildHostedTabs
            // later replaces this with a one-column layout.
            rootShell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            rootShell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 212f));
            rootShell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rootShell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(rootShell);
            BuildSidebar();
            contentHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 14) };
            rootShell.Controls.Add(contentHost, 1, 0);
            BuildOverviewPage();
            BuildCpuPage();
            BuildStoragePage();
            BuildNetworkPage();
            BuildProcessesPage();
            BuildLicenseOverlay();
            // All pages share contentHost and fill it. Only the page at activePage is visible at a
            // time, starting with page 0.
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].Dock = DockStyle.Fill;
                pages[i].Visible = i == 0;
                contentHost.Controls.Add(pages[i]);
            }
            // The overlay is added last and brought to the front so that, when visible, it covers
            // whichever page is shown.
            contentHost.Controls.Add(licenseOverlay);
            licenseOverlay.BringToFront();
            ApplyTheme();
            SwitchPage(0);
            RenderApps();
            // Locking hides every page and shows the overlay. Unlocking shows only the page at
            // activePage. When locked, the hint shows the current status text or a default
            // checking message, and the mini window is closed.
            SetLicensePanel = locked =>
            {
                licenseOverlay.Visible = locked;
                for (int i = 0; i < pages.Length; i++)
                {
                    pages[i].Visible = !locked && i == activePage;
                }
                if (locked)
                {
                    licenseOverlay.BringToFront();
                    licenseHint.Text = string.IsNullOrEmpty(status.Text) ? "กำลังตรวจสอบสิทธิ์การใช้งาน…" : status.Text;
                    CloseMiniHud();
                }
            };
        }

        /// <summary>
        /// Builds a fixed 468×262 box that is kept centred on a full-size overlay. It has a machine
        /// code line with a copy button, a key input, a hint label and an activate button. Enter in
        /// the input and the button both call ActivateFromOverlayAsync.
        /// </summary>
        private void BuildLicenseOverlay()
        {
            licenseOverlay = new Panel { Dock = DockStyle.Fill, Visible = false };
            licenseBox = new Panel { Size = new Size(468, 262), Padding = new Padding(26, 22, 26, 20) };
            Round(licenseBox, 18);
            licenseBox.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The outline is inset half a pixel and made 1.5 px smaller so the 1.2 px pen
                // stays inside the rounded clip region set by Round and is not cut off.
                using (GraphicsPath path = RoundedRect(new RectangleF(0.5f, 0.5f, licenseBox.Width - 1.5f, licenseBox.Height - 1.5f), 18f))
                using (Pen pen = new Pen(theme.Border, 1.2f))
                {
                    e.Graphics.DrawPath(pen, path);
                }
            };
            licenseHeading = new Label { Text = "ปลดล็อก PC Performance Monitor", Font = new Font("Leelawadee UI", 14.5f, FontStyle.Bold), Location = new Point(26, 20), AutoSize = true };
            licenseSub = new Label { Text = "ผลิตภัณฑ์: customer-monitor  ·  กรอกคีย์ที่ได้รับจากร้าน", Font = new Font("Leelawadee UI", 8.5f), Location = new Point(26, 50), AutoSize = true };
            licenseMcLbl = new Label { Text = "รหัสเครื่อง: กำลังตรวจสอบ…", Font = new Font("Leelawadee UI", 9f, FontStyle.Bold), Location = new Point(26, 80), AutoSize = true };
            licenseCopyBtn = new Button { Text = "คัดลอกรหัสเครื่อง", Location = new Point(304, 74), Size = new Size(138, 28), FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 8.5f, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            licenseCopyBtn.FlatAppearance.BorderSize = 0;
            Round(licenseCopyBtn, 8);
            licenseCopyBtn.Click += (s, e) =>
            {
                // Copies only when a machine code is known. A busy clipboard throws, and the error
                // is ignored.
                if (!string.IsNullOrEmpty(MachineIdentity.Code))
                {
                    try
                    {
                        Clipboard.SetText(MachineIdentity.Code);
                        licenseCopyBtn.Text = "✓ คัดลอกแล้ว";
                    }
                    catch
                    {
                    }
                }
            };
            licenseInputWrap = new Panel { Location = new Point(26, 114), Size = new Size(416, 38), Padding = new Padding(12, 8, 12, 6) };
            Round(licenseInputWrap, 10);
            // Upper-case casing means keys typed in lower case are sent upper case.
            licenseKeyInput = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Leelawadee UI", 11f, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper };
            // The cue banner can only be sent once the text box has a window handle, hence the
            // HandleCreated hook.
            licenseKeyInput.HandleCreated += (s, e) => SendMessage(licenseKeyInput.Handle, EmSetCueBanner, (IntPtr)1, "กรอกคีย์ปลดล็อก เช่น XXXX-XXXX-XXXX-XXXX");
            // Only Enter starts activation. SuppressKeyPress stops the key from reaching the text
            // box, so no beep or character is produced.
            licenseKeyInput.KeyDown += async (s, e) =>
            {
                if (e.KeyCode != Keys.Return)
                {
                    return;
                }
                e.SuppressKeyPress = true;
                await ActivateFromOverlayAsync();
            };
            licenseInputWrap.Controls.Add(licenseKeyInput);
            licenseHint = new Label { Text = "กำลังตรวจสอบสิทธิ์การใช้งาน…", Font = new Font("Leelawadee UI", 8.5f), Location = new Point(26, 160), Size = new Size(416, 26) };
            licenseActivateBtn = new Button { Text = "ปลดล็อกและเริ่มใช้งาน", Location = new Point(26, 196), Size = new Size(416, 38), FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            licenseActivateBtn.FlatAppearance.BorderSize = 0;
            Round(licenseActivateBtn, 10);
            licenseActivateBtn.Click += async (s, e) => await ActivateFromOverlayAsync();
            licenseBox.Controls.AddRange(new Control[] { licenseHeading, licenseSub, licenseMcLbl, licenseCopyBtn, licenseInputWrap, licenseHint, licenseActivateBtn });
            licenseOverlay.Controls.Add(licenseBox);
            // Centres the box and keeps at least 16 px from the top-left edge. For an overlay of
            // 1024×664: x = (1024 − 468) / 2 = 278 and y = (664 − 262) / 2 = 201.
            licenseOverlay.SizeChanged += (s, e) =>
            {
                licenseBox.Location = new Point(Math.Max(16, (licenseOverlay.Width - licenseBox.Width) / 2), Math.Max(16, (licenseOverlay.Height - licenseBox.Height) / 2));
            };
            // Every status change refreshes the machine code line once the code is known. While
            // the overlay is showing, a non-empty status message is also copied into the hint.
            status.TextChanged += (s, e) =>
            {
                if (!string.IsNullOrEmpty(MachineIdentity.Code))
                {
                    licenseMcLbl.Text = "รหัสเครื่อง: " + MachineIdentity.Code;
                }
                if (licenseOverlay != null && licenseOverlay.Visible && !string.IsNullOrEmpty(status.Text))
                {
                    licenseHint.Text = status.Text;
                }
            };
        }

        /// <summary>
        /// An empty or whitespace-only key only shows a hint and makes no check. Otherwise the
        /// button is disabled during the check and restored in finally, even if the check throws.
        /// </summary>
        private async Task ActivateFromOverlayAsync()
        {
            string key = (licenseKeyInput.Text ?? "").Trim();
            if (key.Length == 0)
            {
                licenseHint.Text = "กรุณากรอกคีย์ปลดล็อกก่อนครับ";
                return;
            }
            licenseActivateBtn.Enabled = false;
            licenseActivateBtn.Text = "กำลังตรวจสอบคีย์…";
            try
            {
                await CheckLicense(key);
                // Copies the final status into the hint only if the overlay is still showing, that
                // is, the key did not unlock.
                if (!IsDisposed && licenseOverlay.Visible)
                {
                    licenseHint.Text = status.Text;
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    licenseActivateBtn.Enabled = true;
                    licenseActivateBtn.Text = "ปลดล็อกและเริ่มใช้งาน";
                }
            }
        }

        /// <summary>
        /// Builds the sidebar: brand, five nav buttons, and a footer with the theme toggle, the
        /// mini window button and a shop card. Docked controls added later end up nearer the docked
        /// edge. That is why the fill panel is added first and the brand last.
        /// </summary>
        private void BuildSidebar()
        {
            sidebarPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 16, 14, 14), Margin = Padding.Empty };
            rootShell.Controls.Add(sidebarPanel, 0, 0);
            Panel brandPanel = new Panel { Dock = DockStyle.Top, Height = 58 };
            brandTitle = new Label { Text = "PC Performance Monitor", Font = new Font("Leelawadee UI", 10f, FontStyle.Bold), Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
            brandSub = new Label { Text = "v1.4.9 · Dorrolin Pro", Font = new Font("Leelawadee UI", 8.5f), Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleLeft };
            brandPanel.Controls.Add(brandSub);
            brandPanel.Controls.Add(brandTitle);

            Panel navPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8) };
            string[] titles = { "ภาพรวมระบบ", "CPU & รายคอร์", "ดิสก์ & สุขภาพ", "เครือข่าย", "โปรเซสทั้งหมด" };
            // Adds the buttons in reverse. Each later Top-docked control sits above the earlier
            // ones, so item 0 ends up at the top. Each spacer, added after its button, sits just
            // above it.
            for (int i = titles.Length - 1; i >= 0; i--)
            {
                int idx = i;
                NavButton nav = new NavButton(titles[i]) { Dock = DockStyle.Top, Height = 40 };
                nav.Click += (s, e) => SwitchPage(idx);
                // Stores by the original index, so navButtons[i] matches pages[i] despite the
                // reverse loop.
                navButtons[i] = nav;
                navPanel.Controls.Add(nav);
                navPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
            }

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 152 };
            themeToggleBtn = CreateSidebarActionButton("สลับเป็นโหมดสว่าง");
            themeToggleBtn.Dock = DockStyle.Top;
            themeToggleBtn.Height = 36;
            // Flips the palette and saves the choice to the theme file, then repaints the window
            // and the mini window.
            themeToggleBtn.Click += (s, e) =>
            {
                theme = ThemePalette.Create(!theme.IsDark);
                SaveTheme();
                ApplyTheme();
                if (miniHud != null && !miniHud.IsDisposed)
                {
                    miniHud.ApplyTheme(theme);
                }
            };
            miniHudBtn = CreateSidebarActionButton("ย่อเป็นหน้าต่างเล็ก");
            miniHudBtn.Dock = DockStyle.Top;
            miniHudBtn.Height = 36;
            miniHudBtn.Click += (s, e) => OpenMiniHud();
            // Bottom-docked inside the footer, so it stays under the two Top-docked buttons.
            shopBrandCard = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            Round(shopBrandCard, 12);
            shopBrandTitle = new Label { Text = "ร้านไอทีตัวอย่าง", Font = new Font("Leelawadee UI", 9f, FontStyle.Bold), Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleLeft };
            shopBrandSub = new Label { Text = "ระบบดูแลสุขภาพเครื่อง", Font = new Font("Leelawadee UI", 8f), Dock = DockStyle.Bottom, Height = 18, TextAlign = ContentAlignment.MiddleLeft };
            shopBrandCard.Controls.Add(shopBrandSub);
            shopBrandCard.Controls.Add(shopBrandTitle);
            footer.Controls.Add(shopBrandCard);
            footer.Controls.Add(miniHudBtn);
            footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
            footer.Controls.Add(themeToggleBtn);

            sidebarPanel.Controls.Add(navPanel);
            sidebarPanel.Controls.Add(footer);
            sidebarPanel.Controls.Add(brandPanel);
        }

        /// <summary>
        /// Shared style for sidebar buttons: flat, borderless, bold and rounded to radius 10.
        /// </summary>
        private static Button CreateSidebarActionButton(string text)
        {
            Button button = new Button { Text = text, FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 9f, FontStyle.Bold), UseVisualStyleBackColor = false, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter };
            button.FlatAppearance.BorderSize = 0;
            Round(button, 10);
            return button;
        }

        /// <summary>
        /// Page 0 layout: a 76 px health banner, a 224 px row of four metric cards, and the disk
        /// list filling the rest.
        /// </summary>
        private void BuildOverviewPage()
        {
            TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 224f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            healthBanner = new HealthBanner { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
            page.Controls.Add(healthBanner, 0, 0);
            heroGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0, 0, 0, 12) };
            // Four equal 25% columns. UpdateDashboard changes these widths when there is no GPU.
            for (int i = 0; i < 4; i++)
            {
                heroGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            }
            heroGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            cpuCard = new HeroMetricCard("CPU", "การประมวลผลรวม") { Margin = new Padding(0, 0, 10, 0) };
            ramCard = new HeroMetricCard("RAM", "หน่วยความจำ") { Margin = new Padding(0, 0, 10, 0) };
            gpuCard = new HeroMetricCard("GPU", "การ์ดจอ") { Margin = new Padding(0, 0, 10, 0) };
            netBattCard = new NetBatteryCard { Margin = Padding.Empty };
            heroGrid.Controls.Add(cpuCard, 0, 0);
            heroGrid.Controls.Add(ramCard, 1, 0);
            heroGrid.Controls.Add(gpuCard, 2, 0);
            heroGrid.Controls.Add(netBattCard, 3, 0);
            page.Controls.Add(heroGrid, 0, 1);
            overviewDisks = new DiskListPanel(true) { Dock = DockStyle.Fill, Margin = Padding.Empty };
            page.Controls.Add(overviewDisks, 0, 2);
            pages[0] = page;
        }

        /// <summary>
        /// Page 1 layout: a 210 px card with the 5-minute CPU trend and stats line, above the
        /// per-core grid.
        /// </summary>
        private void BuildCpuPage()
        {
            TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 210f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            cpuPageCard = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 12), Margin = new Padding(0, 0, 0, 12) };
            Round(cpuPageCard, 16);
            cpuPageHeader = new Label { Text = "CPU รวม · กราฟ 5 นาที", Font = new Font("Leelawadee UI", 13f, FontStyle.Bold), Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
            cpuPageStats = new Label { Text = "กำลังอ่านข้อมูล…", Font = new Font("Leelawadee UI", 9f), Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
            bigCpuTrend = new AreaTrend { Dock = DockStyle.Fill };
            cpuPageCard.Controls.Add(bigCpuTrend);
            cpuPageCard.Controls.Add(cpuPageStats);
            cpuPageCard.Controls.Add(cpuPageHeader);
            page.Controls.Add(cpuPageCard, 0, 0);
            coreGridCard = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12), Margin = Padding.Empty };
            Round(coreGridCard, 16);
            coreGrid = new CoreGridPanel { Dock = DockStyle.Fill };
            coreGridCard.Controls.Add(coreGrid);
            page.Controls.Add(coreGridCard, 0, 1);
            pages[1] = page;
        }

        /// <summary>
        /// Page 2 layout: a 38 px heading above the full disk list, which draws one disk per row.
        /// </summary>
        private void BuildStoragePage()
        {
            TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            storageHeader = new Label { Text = "ดิสก์ทั้งหมดและสถานะสุขภาพ", Font = new Font("Leelawadee UI", 14f, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            page.Controls.Add(storageHeader, 0, 0);
            fullDisks = new DiskListPanel(false) { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            page.Controls.Add(fullDisks, 0, 1);
            pages[2] = page;
        }

        /// <summary>
        /// Page 3 layout: a heading row with the ping and copy buttons, LAN and Wi-Fi cards side by
        /// side, then the traffic graph (58%) beside the diagnostics card (42%).
        /// </summary>
        private void BuildNetworkPage()
        {
            TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 232f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            TableLayoutPanel headerRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 8) };
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            netHeader = new Label { Text = "เครือข่าย LAN และ Wi-Fi", Font = new Font("Leelawadee UI", 13.5f, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            headerRow.Controls.Add(netHeader, 0, 0);
            pingBurstBtn = new Button { Text = "ทดสอบ Ping 10 ครั้ง", Width = 148, Height = 32, FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 8.5f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(0, 2, 8, 0), UseVisualStyleBackColor = false };
            pingBurstBtn.FlatAppearance.BorderSize = 0;
            Round(pingBurstBtn, 9);
            // Runs ten pings to a fixed public address on the thread pool and hands the result
            // text to the diagnostics card. The flag and the disabled button keep it to one burst
            // at a time. The button is reset in finally whether or not the burst succeeds.
            pingBurstBtn.Click += async (s, e) =>
            {
                if (runningPingBurst)
                {
                    return;
                }
                runningPingBurst = true;
                pingBurstBtn.Enabled = false;
                pingBurstBtn.Text = "กำลังทดสอบ…";
                try
                {
                    string result = await Task.Run(() => HardwareSensors.RunPingBurst(HardwareSensors.InternetHost, 10));
                    if (!IsDisposed)
                    {
                        netDiagCard.SetBurstResult(result);
                    }
                }
                finally
                {
                    runningPingBurst = false;
                    if (!IsDisposed)
                    {
                        pingBurstBtn.Enabled = true;
                        pingBurstBtn.Text = "ทดสอบ Ping 10 ครั้ง";
                    }
                }
            };
            headerRow.Controls.Add(pingBurstBtn, 1, 0);
            copyNetBtn = new Button { Text = "คัดลอกข้อมูลส่งช่าง", Width = 140, Height = 32, FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 8.5f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(0, 2, 0, 0), UseVisualStyleBackColor = false };
            copyNetBtn.FlatAppearance.BorderSize = 0;
            Round(copyNetBtn, 9);
            copyNetBtn.Click += (s, e) => CopyNetworkSummary();
            headerRow.Controls.Add(copyNetBtn, 2, 0);
            page.Controls.Add(headerRow, 0, 0);

            TableLayoutPanel adapterRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 0, 0, 12) };
            adapterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            adapterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            adapterRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            lanCard = new NetAdapterCard(false) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
            wifiCard = new NetAdapterCard(true) { Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };
            adapterRow.Controls.Add(lanCard, 0, 0);
            adapterRow.Controls.Add(wifiCard, 1, 0);
            page.Controls.Add(adapterRow, 0, 1);

            TableLayoutPanel bottomRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            bottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            bottomRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            netGraphCard = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 10), Margin = new Padding(0, 0, 8, 0) };
            Round(netGraphCard, 16);
            TableLayoutPanel graphHeader = new TableLayoutPanel { Dock = DockStyle.Top, Height = 32, ColumnCount = 2, RowCount = 1 };
            graphHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            graphHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label graphTitle = new Label { Text = "กราฟรับ-ส่งข้อมูล 5 นาที", Font = new Font("Leelawadee UI", 10f, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            graphHeader.Controls.Add(graphTitle, 0, 0);
            netModePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Padding = new Padding(3), Margin = Padding.Empty };
            Round(netModePanel, 8);
            // Mode indices match netGraphMode and NetTrendControl.SetMode: 0 is combined, 1 is
            // LAN, 2 is Wi-Fi.
            string[] modes = { "รวม", "LAN", "Wi-Fi" };
            for (int i = 0; i < modes.Length; i++)
            {
                int idx = i;
                Button modeButton = new Button { Text = modes[i], Width = 50, Height = 24, FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 8f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = Padding.Empty, UseVisualStyleBackColor = false };
                modeButton.FlatAppearance.BorderSize = 0;
                Round(modeButton, 6);
                // Records the mode, switches which queue the graph draws, and restyles the three
                // buttons so the chosen one is highlighted.
                modeButton.Click += (s, e) =>
                {
                    netGraphMode = idx;
                    netTrend.SetMode(idx);
                    ApplyNetModeStyle();
                };
                netModeButtons[i] = modeButton;
                netModePanel.Controls.Add(modeButton);
            }
            graphHeader.Controls.Add(netModePanel, 1, 0);
            // Placeholder until the first sample. UpdateDashboard then replaces it with the
            // session totals in MB.
            netSessionTotals = new Label { Text = "ยอดสะสม: รับ 0.0 MB · ส่ง 0.0 MB", Font = new Font("Leelawadee UI", 8.5f), Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
            netTrend = new NetTrendControl { Dock = DockStyle.Fill };
            netGraphCard.Controls.Add(netTrend);
            netGraphCard.Controls.Add(netSessionTotals);
            netGraphCard.Controls.Add(graphHeader);
            bottomRow.Controls.Add(netGraphCard, 0, 0);
            netDiagCard = new NetDiagCard { Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0) };
            bottomRow.Controls.Add(netDiagCard, 1, 0);
            page.Controls.Add(bottomRow, 0, 2);
            pages[3] = page;
        }

        /// <summary>
        /// The selected mode button gets the card colour and blue text; the others get the soft
        /// card colour and muted text.
        /// </summary>
        private void ApplyNetModeStyle()
        {
            for (int i = 0; i < netModeButtons.Length; i++)
            {
                if (netModeButtons[i] != null)
                {
                    SuiteButtons.Selected(netModeButtons[i], netGraphMode == i);
                    netModeButtons[i].BackColor = netGraphMode == i ? theme.Card : theme.CardSoft;
                    netModeButtons[i].ForeColor = netGraphMode == i ? theme.Blue : theme.Muted;
                }
            }
        }

        /// <summary>
        /// Builds a plain-text network report from lastSample and puts it on the clipboard. Nothing
        /// is copied before a sample with link data exists. Missing optional values print as "-".
        /// Any failure, such as a busy clipboard, is swallowed.
        /// </summary>
        private void CopyNetworkSummary()
        {
            try
            {
                if (lastSample == null || lastSample.NetLink == null)
                {
                    return;
                }
                NetLinkSnapshot link = lastSample.NetLink;
                StringBuilder text = new StringBuilder();
                text.AppendLine("=== ข้อมูลเครือข่าย PC Performance Monitor ===");
                text.AppendLine("เครื่อง: " + Environment.MachineName + " | เวลา: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                if (link.Lan != null && link.Lan.Present)
                {
                    text.AppendLine(string.Format("LAN: {0} | {1} ({2} Mbps) | IP={3} | GW={4} | DNS={5}", link.Lan.Connected ? "เชื่อมต่อ" : "ไม่ได้เสียบสาย", link.Lan.Description, link.Lan.SpeedMbps, link.Lan.IpAddress, link.Lan.Gateway, link.Lan.Dns));
                }
                else
                {
                    text.AppendLine("LAN: ไม่พบการ์ด LAN");
                }
                if (link.Wifi != null && link.Wifi.Present)
                {
                    text.AppendLine(string.Format("Wi-Fi: {0} | SSID={1} | สัญญาณ={2}% | {3} Mbps | IP={4} | {5}", link.Wifi.Connected ? "เชื่อมต่อ" : "ไม่ได้เชื่อมต่อ", link.Wifi.Ssid, link.Wifi.SignalPercent.HasValue ? link.Wifi.SignalPercent.Value.ToString() : "-", link.Wifi.SpeedMbps, link.Wifi.IpAddress, link.Wifi.Description));
                }
                else
                {
                    text.AppendLine("Wi-Fi: ไม่พบการ์ดไร้สาย");
                }
                if (link.Diag != null)
                {
                    text.AppendLine(string.Format("Ping Gateway={0} ms | Ping Internet={1} ms (Loss {2}%) | DNS={3}", link.Diag.GatewayPingMs.HasValue ? link.Diag.GatewayPingMs.Value.ToString() : "-", link.Diag.InternetPingMs.HasValue ? link.Diag.InternetPingMs.Value.ToString() : "-", link.Diag.InternetLossPercent, link.Diag.DnsOk ? "ปกติ" : "มีปัญหา"));
                }
                Clipboard.SetText(text.ToString());
                copyNetBtn.Text = "✓ คัดลอกแล้ว";
                // A one-shot 2-second timer puts the button label back. It stops and disposes
                // itself in its own tick and skips the label change if the form is already gone.
                Timer reset = new Timer { Interval = 2000 };
                reset.Tick += (s, e) =>
                {
                    reset.Stop();
                    reset.Dispose();
                    if (!IsDisposed)
                    {
                        copyNetBtn.Text = "คัดลอกข้อมูลส่งช่าง";
                    }
                };
                reset.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Page 4 layout: a rounded card with a toolbar (title, search, sort buttons) above the
        /// process grid, and a 26 px status line below.
        /// </summary>
        private void BuildProcessesPage()
        {
            TableLayoutPanel page = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            procCard = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 10), Margin = Padding.Empty };
            Round(procCard, 16);
            TableLayoutPanel cardLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            cardLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            cardLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 3 };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            processTitle.Text = "โปรเซสทั้งหมด";
            processTitle.Font = new Font("Leelawadee UI", 13f, FontStyle.Bold);
            processTitle.Dock = DockStyle.Fill;
            processTitle.TextAlign = ContentAlignment.MiddleLeft;
            toolbar.Controls.Add(processTitle, 0, 0);
            searchWrap = new Panel { Width = 190, Height = 30, Padding = new Padding(10, 5, 10, 4), Anchor = AnchorStyles.Right, Margin = new Padding(0, 0, 10, 0) };
            Round(searchWrap, 10);
            search.BorderStyle = BorderStyle.None;
            search.Font = new Font("Leelawadee UI", 9.5f);
            search.Dock = DockStyle.Fill;
            search.AccessibleName = "ค้นหาโปรเซส";
            search.HandleCreated += (s, e) => SendMessage(search.Handle, EmSetCueBanner, (IntPtr)1, "ค้นหาโปรเซส…");
            // Every keystroke re-renders the grid from the cached displayedApps. No new sample is
            // taken.
            search.TextChanged += (s, e) => RenderApps();
            searchWrap.Controls.Add(search);
            toolbar.Controls.Add(searchWrap, 1, 0);
            sortPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Padding = new Padding(3), Margin = Padding.Empty };
            Round(sortPanel, 10);
            // Titles follow the sortBy values: CPU is 0, RAM is 1, I/O is 2.
            string[] sortTitles = { "CPU", "RAM", "I/O" };
            for (int i = 0; i < sortTitles.Length; i++)
            {
                int index = i;
                Button sortButton = new Button { Text = sortTitles[i], Width = 52, Height = 26, FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 8.5f, FontStyle.Bold), UseVisualStyleBackColor = false, Margin = Padding.Empty, Cursor = Cursors.Hand };
                sortButton.FlatAppearance.BorderSize = 0;
                sortButton.AccessibleName = "เรียงตาม " + sortTitles[i];
                sortButton.Click += (s, e) =>
                {
                    sortBy = index;
                    RenderApps();
                };
                Round(sortButton, 7);
                sortButtons[i] = sortButton;
                sortPanel.Controls.Add(sortButton);
            }
            toolbar.Controls.Add(sortPanel, 2, 0);
            cardLayout.Controls.Add(toolbar, 0, 0);
            ConfigureGrid();
            cardLayout.Controls.Add(grid, 0, 1);
            procCard.Controls.Add(cardLayout);
            page.Controls.Add(procCard, 0, 0);
            procStatusBar.Text = "กำลังอ่านข้อมูลระบบ…";
            procStatusBar.Font = new Font("Leelawadee UI", 8.5f);
            procStatusBar.Dock = DockStyle.Fill;
            procStatusBar.TextAlign = ContentAlignment.MiddleLeft;
            procStatusBar.Padding = new Padding(4, 4, 4, 0);
            page.Controls.Add(procStatusBar, 0, 1);
            pages[4] = page;
        }

        /// <summary>
        /// Records the page even while locked, so unlocking reveals it. While the overlay is
        /// visible all pages stay hidden, but the sidebar highlight still moves.
        /// </summary>
        private void SwitchPage(int index)
        {
            activePage = index;
            bool locked = licenseOverlay != null && licenseOverlay.Visible;
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].Visible = !locked && i == index;
                navButtons[i].SetActive(i == index);
            }
        }

        /// <summary>
        /// Pushes the current palette into every control built by BuildDashboard. It must not run
        /// before they all exist. It ends with RenderApps so the sort buttons take the new colours
        /// too.
        /// </summary>
        private void ApplyTheme()
        {
            BackColor = theme.Canvas;
            ForeColor = theme.Ink;
            ApplyTitleBarTheme();
            sidebarPanel.BackColor = theme.Sidebar;
            // The sidebar uses a dark background in both palettes, so the brand and button text
            // stay white whichever theme is active.
            brandTitle.ForeColor = Color.White;
            brandSub.ForeColor = theme.SidebarMuted;
            foreach (NavButton nav in navButtons)
            {
                nav.ApplyTheme(theme);
            }
            themeToggleBtn.Text = theme.IsDark ? "สลับเป็นโหมดสว่าง" : "สลับเป็นโหมดมืด";
            themeToggleBtn.BackColor = theme.SidebarHover;
            themeToggleBtn.ForeColor = Color.White;
            miniHudBtn.BackColor = theme.Blue;
            // Text on the blue accent is near-black in dark mode, where the accent is a light
            // blue, and white in light mode, where it is a deep blue. The same rule is used for
            // every accent button.
            miniHudBtn.ForeColor = theme.IsDark ? Color.FromArgb(9, 14, 26) : Color.White;
            shopBrandCard.BackColor = theme.SidebarHover;
            shopBrandTitle.ForeColor = Color.White;
            shopBrandSub.ForeColor = theme.SidebarMuted;
            contentHost.BackColor = theme.Canvas;
            licenseOverlay.BackColor = theme.Canvas;
            licenseBox.BackColor = theme.Card;
            licenseHeading.ForeColor = theme.Ink;
            licenseSub.ForeColor = theme.Muted;
            licenseMcLbl.ForeColor = theme.Blue;
            licenseCopyBtn.BackColor = theme.CardSoft;
            licenseCopyBtn.ForeColor = theme.Ink;
            licenseInputWrap.BackColor = theme.CardSoft;
            licenseKeyInput.BackColor = theme.CardSoft;
            licenseKeyInput.ForeColor = theme.Ink;
            licenseHint.ForeColor = theme.Muted;
            licenseActivateBtn.BackColor = theme.Blue;
            licenseActivateBtn.ForeColor = theme.IsDark ? Color.FromArgb(9, 14, 26) : Color.White;
            licenseBox.Invalidate();
            healthBanner.ApplyTheme(theme);
            cpuCard.ApplyTheme(theme, theme.Blue);
            ramCard.ApplyTheme(theme, theme.Teal);
            gpuCard.ApplyTheme(theme, theme.Violet);
            netBattCard.ApplyTheme(theme);
            overviewDisks.ApplyTheme(theme);
            cpuPageCard.BackColor = theme.Card;
            cpuPageHeader.ForeColor = theme.Ink;
            cpuPageStats.ForeColor = theme.Muted;
            bigCpuTrend.ApplyTheme(theme, theme.Blue);
            coreGridCard.BackColor = theme.Card;
            coreGrid.ApplyTheme(theme);
            storageHeader.ForeColor = theme.Ink;
            fullDisks.ApplyTheme(theme);
            netHeader.ForeColor = theme.Ink;
            pingBurstBtn.BackColor = theme.Blue;
            pingBurstBtn.ForeColor = theme.IsDark ? Color.FromArgb(9, 14, 26) : Color.White;
            copyNetBtn.BackColor = theme.Card;
            copyNetBtn.ForeColor = theme.Ink;
            lanCard.ApplyTheme(theme);
            wifiCard.ApplyTheme(theme);
            netGraphCard.BackColor = theme.Card;
            netGraphCard.ForeColor = theme.Ink;
            netModePanel.BackColor = theme.CardSoft;
            netSessionTotals.ForeColor = theme.Muted;
            netTrend.ApplyTheme(theme);
            netDiagCard.ApplyTheme(theme);
            ApplyNetModeStyle();
            procCard.BackColor = theme.Card;
            processTitle.ForeColor = theme.Ink;
            searchWrap.BackColor = theme.CardSoft;
            search.BackColor = theme.CardSoft;
            search.ForeColor = theme.Ink;
            sortPanel.BackColor = theme.CardSoft;
            procStatusBar.ForeColor = theme.Muted;
            grid.BackgroundColor = theme.Card;
            grid.GridColor = theme.Border;
            grid.DefaultCellStyle.BackColor = theme.Card;
            grid.DefaultCellStyle.ForeColor = theme.Ink;
            grid.DefaultCellStyle.SelectionBackColor = theme.SelectionBg;
            grid.DefaultCellStyle.SelectionForeColor = theme.Ink;
            grid.AlternatingRowsDefaultCellStyle.BackColor = theme.RowAlt;
            grid.ColumnHeadersDefaultCellStyle.BackColor = theme.Card;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = theme.Muted;
            RenderApps();
        }

        /// <summary>
        /// Reuses the mini window or creates it if none exists or it was disposed. The mini window
        /// is handed a callback that brings this form back. The last sample is shown at once. The
        /// main form is then hidden, and the timer keeps sampling because the mini window is
        /// visible.
        /// </summary>
        private void OpenMiniHud()
        {
            if (miniHud == null || miniHud.IsDisposed)
            {
                miniHud = new MiniHudForm(theme, () => RestoreFromMiniHud());
            }
            miniHud.ApplyTheme(theme);
            SuiteButtons.AttachChild(this, miniHud);
            if (lastSample != null)
            {
                miniHud.UpdateSample(lastSample);
            }
            Hide();
            miniHud.Show();
            miniHud.BringToFront();
        }

        /// <summary>
        /// Called from the mini window's expand button or a double-click. It hides the mini window,
        /// then shows, un-minimises and activates the main form.
        /// </summary>
        private void RestoreFromMiniHud()
        {
            if (miniHud != null && !miniHud.IsDisposed)
            {
                miniHud.Hide();
            }
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Closes, disposes and clears the mini window, so the next OpenMiniHud creates a new one.
        /// </summary>
        private void CloseMiniHud()
        {
            if (miniHud != null && !miniHud.IsDisposed)
            {
                miniHud.Close();
                miniHud.Dispose();
                miniHud = null;
            }
        }

        /// <summary>
        /// Sets up a read-only, full-row-select grid with four columns: name, CPU %, RAM MB and I/O
        /// KB/s. Column sorting is turned off because RenderApps controls the order. Custom
        /// painting adds icons and load bars.
        /// </summary>
        private void ConfigureGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowTemplate.Height = 32;
            grid.ColumnHeadersHeight = 32;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            grid.DefaultCellStyle.NullValue = "";
            grid.CellPainting += PaintProcessCell;
            // The cached icon bitmaps are freed when the grid is disposed.
            grid.Disposed += (s, e) => ClearProcessIcons();
            grid.Columns.Add("app", "แอป / โปรเซส");
            grid.Columns.Add("cpu", "CPU (%)");
            grid.Columns.Add("ram", "RAM (MB)");
            grid.Columns.Add("io", "I/O (KB/s)");
            grid.Columns[0].FillWeight = 190f;
            // The 30 px left padding leaves room for the 16 px icon that PaintProcessCell draws 7
            // px from the cell's left edge.
            grid.Columns[0].DefaultCellStyle.Padding = new Padding(30, 0, 4, 0);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                if (column.Index != 0)
                {
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        }

        /// <summary>
        /// Spreads one snapshot across the banner, metric cards, disk lists, CPU page, process
        /// grid, network cards, nav badges, tray check and mini window. It stores the sample first
        /// so that later handlers see the data currently on screen.
        /// </summary>
        private void UpdateDashboard(Snapshot sample)
        {
            lastSample = sample;
            healthBanner.UpdateHealth(sample.Health, DateTime.Now.ToString("HH:mm:ss"));

            // The CPU subtitle shows the core count when it is known, plus the system temperature
            // when the sample has one, for example "8 cores · 52.0°C".
            string cpuSub = sample.Cores > 0 ? sample.Cores + " คอร์" : "รวม";
            if (sample.SystemTempC.HasValue)
            {
                cpuSub = cpuSub + " · " + sample.SystemTempC.Value.ToString("0.0") + "°C";
            }
            cpuCard.UpdateMetric(sample.Cpu.ToString("0.0") + "%", cpuSub, sample.Cpu);

            // RAM use as a percentage of total, or 0 if the total is unknown. With 3.6 GiB used of
            // 8 GiB: 100 × 3.6 / 8 = 45%. The card shows "3.6 GB" with the subtitle "45% of 8.0
            // GB".
            double ramPct = sample.RamTotal > 0L ? 100d * sample.RamUsed / sample.RamTotal : 0d;
            ramCard.UpdateMetric((sample.RamUsed / 1073741824d).ToString("0.0") + " GB", string.Format("{0:0}% จาก {1:0.0} GB", ramPct, sample.RamTotal / 1073741824d), ramPct);

            // Without a usable GPU the card is hidden and its column set to width 0. The other
            // three columns then share the width as 34/33/33. With a GPU, the columns go back to
            // 25% each.
            bool hasGpu = sample.Gpu != null && sample.Gpu.Available;
            gpuCard.Visible = hasGpu;
            if (hasGpu)
            {
                heroGrid.ColumnStyles[0].Width = 25f;
                heroGrid.ColumnStyles[1].Width = 25f;
                heroGrid.ColumnStyles[2].Width = 25f;
                heroGrid.ColumnStyles[3].Width = 25f;
                string gpuSub;
                // The subtitle prefers used/total VRAM in GB, then used VRAM alone in MB, and
                // otherwise the GPU name cut to 22 characters. A temperature is appended when one
                // is present.
                if (sample.Gpu.VramTotal > 0L)
                {
                    gpuSub = string.Format("VRAM {0:0.0}/{1:0.0} GB", sample.Gpu.VramUsed / 1073741824d, sample.Gpu.VramTotal / 1073741824d);
                }
                else if (sample.Gpu.VramUsed > 0L)
                {
                    gpuSub = string.Format("VRAM {0:0} MB", sample.Gpu.VramUsed / 1048576d);
                }
                else
                {
                    gpuSub = ShortText(sample.Gpu.Name, 22);
                }
                if (sample.Gpu.TempC.HasValue)
                {
                    gpuSub = gpuSub + " · " + sample.Gpu.TempC.Value.ToString("0") + "°C";
                }
                gpuCard.UpdateMetric(sample.Gpu.Usage.ToString("0.0") + "%", gpuSub, sample.Gpu.Usage);
            }
            else
            {
                heroGrid.ColumnStyles[0].Width = 34f;
                heroGrid.ColumnStyles[1].Width = 33f;
                heroGrid.ColumnStyles[2].Width = 0f;
                heroGrid.ColumnStyles[3].Width = 33f;
            }

            netBattCard.UpdateData(sample.NetLink, sample.NetRecvBytes, sample.NetSentBytes, sample.Battery, sample.UptimeSec);
            overviewDisks.UpdateDisks(sample.Disks, sample.LatencyMs, sample.DiskFree, sample.DiskSize, sample.DiskHealth);
            fullDisks.UpdateDisks(sample.Disks, sample.LatencyMs, sample.DiskFree, sample.DiskSize, sample.DiskHealth);

            cpuPageHeader.Text = string.Format("CPU รวม {0:0.0}% ({1} คอร์){2}", sample.Cpu, sample.Cores, sample.SystemTempC.HasValue ? " · อุณหภูมิระบบ " + sample.SystemTempC.Value.ToString("0.0") + "°C" : "");
            cpuPageStats.Text = string.Format("เปิดเครื่องมา {0}  ·  โปรเซส {1:N0}  ·  เธรด {2:N0}  ·  แฮนเดิล {3:N0}", FormatUptime(sample.UptimeSec), sample.ProcessCount, sample.ThreadCount, sample.HandleCount);
            // Each sample adds one point to the 300-point CPU trend.
            bigCpuTrend.Append(sample.Cpu);
            coreGrid.UpdateCores(sample.CpuPerCore);

            // A null app list becomes an empty array, so RenderApps and the title counts always
            // have a list to work with.
            displayedApps = sample.Apps ?? new AppLoad[0];
            RenderApps();
            procStatusBar.Text = string.Format("เปิดเครื่องมา {0}  ·  โปรเซส {1:N0}  ·  เธรด {2:N0}  ·  แฮนเดิล {3:N0}  ·  เครือข่าย ↓ {4} ↑ {5}", FormatUptime(sample.UptimeSec), sample.ProcessCount, sample.ThreadCount, sample.HandleCount, FormatRate(sample.NetRecvBytes), FormatRate(sample.NetSentBytes));

            // The adapter cards, traffic graph, session totals and diagnostics are only updated
            // when link data exists. If it is missing, they keep showing the previous sample's
            // values.
            if (sample.NetLink != null)
            {
                lanCard.UpdateAdapter(sample.NetLink.Lan);
                wifiCard.UpdateAdapter(sample.NetLink.Wifi);
                // Per-adapter traffic is receive plus send. A missing adapter counts as 0, so the
                // LAN and Wi-Fi queues stay the same length as the combined one.
                double lanBps = sample.NetLink.Lan != null ? sample.NetLink.Lan.RecvBytesPerSec + sample.NetLink.Lan.SentBytesPerSec : 0d;
                double wifiBps = sample.NetLink.Wifi != null ? sample.NetLink.Wifi.RecvBytesPerSec + sample.NetLink.Wifi.SentBytesPerSec : 0d;
                netTrend.Append(sample.NetRecvBytes + sample.NetSentBytes, lanBps, wifiBps);
                netSessionTotals.Text = string.Format("ยอดสะสมตั้งแต่เปิดแอป: รับ {0:0.0} MB  ·  ส่ง {1:0.0} MB", sample.NetLink.SessionRecvBytes / 1048576d, sample.NetLink.SessionSentBytes / 1048576d);
                netDiagCard.UpdateDiag(sample.NetLink.Diag);
            }

            navButtons[0].SetBadge(sample.Health != null ? sample.Health.Score + "/100" : "—");
            navButtons[1].SetBadge(sample.Cpu.ToString("0.0") + "%");
            navButtons[2].SetBadge((sample.Disks != null ? sample.Disks.Count : 0) + " ก้อน");
            string netBadge = "—";
            if (sample.NetLink != null)
            {
                if (sample.NetLink.Lan != null && sample.NetLink.Lan.Connected)
                {
                    // The network badge prefers a connected LAN and shows its speed: 2500 Mbps
                    // becomes "2.5G", 1000 becomes "1G", 100 becomes "100M". Next comes connected
                    // Wi-Fi with its signal strength. Otherwise it shows offline, or a dash when
                    // there is no link data.
                    netBadge = sample.NetLink.Lan.SpeedMbps >= 1000L ? (sample.NetLink.Lan.SpeedMbps / 1000d).ToString("0.#") + "G" : sample.NetLink.Lan.SpeedMbps + "M";
                }
                else if (sample.NetLink.Wifi != null && sample.NetLink.Wifi.Connected)
                {
                    netBadge = sample.NetLink.Wifi.SignalPercent.HasValue ? "Wi-Fi " + sample.NetLink.Wifi.SignalPercent.Value + "%" : "Wi-Fi";
                }
                else
                {
                    netBadge = "ออฟไลน์";
                }
            }
            navButtons[3].SetBadge(netBadge);
            navButtons[4].SetBadge(sample.ProcessCount.ToString());

            // Runs on every sample, but CheckCriticalTrayAlert returns early once a warning has
            // been shown today.
            CheckCriticalTrayAlert(sample);
            if (miniHud != null && !miniHud.IsDisposed && miniHud.Visible)
            {
                miniHud.UpdateSample(sample);
            }
        }

        /// <summary>
        /// Shows at most one tray warning per day. A disk with the failing health label takes
        /// priority. Otherwise a drive whose key contains "C:" triggers a warning when its free
        /// space is under 5% of its size. For example, 20 GB free of 500 GB is 4%, which warns; 30
        /// GB free is 6%, which does not.
        /// </summary>
        private void CheckCriticalTrayAlert(Snapshot sample)
        {
            if (lastCriticalBalloonDate == DateTime.Today)
            {
                return;
            }
            string message = null;
            if (sample.DiskHealth != null)
            {
                foreach (KeyValuePair<string, DiskHealthSnapshot> disk in sample.DiskHealth)
                {
                    if (disk.Value.Health == "เสี่ยงเสีย")
                    {
                        message = "ตรวจพบดิสก์ #" + disk.Key + " สุขภาพเสี่ยงเสีย แนะนำสำรองข้อมูลและติดต่อร้าน";
                        break;
                    }
                }
            }
            if (message == null && sample.DiskFree != null && sample.DiskSize != null)
            {
                foreach (KeyValuePair<string, long> size in sample.DiskSize)
                {
                    long free;
                    // Drives with a size of zero are skipped, which also avoids dividing by zero.
                    // Free space is looked up under the same key as the size.
                    if (size.Value > 0L && size.Key.IndexOf("C:", StringComparison.OrdinalIgnoreCase) >= 0 && sample.DiskFree.TryGetValue(size.Key, out free) && 100d * free / size.Value < 5d)
                    {
                        message = "ไดรฟ์ C: เหลือพื้นที่น้อยกว่า 5% อาจทำให้เครื่องช้าหรือค้างได้";
                        break;
                    }
                }
            }
            if (message != null)
            {
                // The date is recorded before the balloon is shown, so a failing ShowBalloonTip
                // still counts as today's warning.
                lastCriticalBalloonDate = DateTime.Today;
                try
                {
                    tray.Icon = Icon ?? SystemIcons.Warning;
                    tray.Visible = true;
                    tray.ShowBalloonTip(6000, "แจ้งเตือนสุขภาพเครื่อง", message, ToolTipIcon.Warning);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Header cells (row index below 0) keep default painting. Column 0 draws the normal cell
        /// and then a 16 px process icon. Columns 1 and 2 draw a translucent, right-aligned load
        /// bar behind the text. Setting Handled stops the default painting from drawing over the
        /// result.
        /// </summary>
        private void PaintProcessCell(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            if (e.ColumnIndex == 0 && e.Value != null)
            {
                string name = e.Value.ToString();
                Bitmap icon;
                if (!processIcons.TryGetValue(name, out icon))
                {
                    // When the cache reaches 256 names it is cleared and refilled as rows are
                    // painted, which keeps icon handles and memory bounded.
                    if (processIcons.Count >= 256)
                    {
                        ClearProcessIcons();
                    }
                    icon = ReadProcessIcon(name);
                    processIcons[name] = icon;
                }
                e.Paint(e.CellBounds, e.PaintParts);
                e.Graphics.DrawImage(icon, e.CellBounds.Left + 7, e.CellBounds.Top + (e.CellBounds.Height - 16) / 2, 16, 16);
                e.Handled = true;
                return;
            }
            if ((e.ColumnIndex == 1 || e.ColumnIndex == 2) && e.RowIndex < grid.Rows.Count)
            {
                AppLoad app = grid.Rows[e.RowIndex].Tag as AppLoad;
                if (app == null)
                {
                    return;
                }
                // CPU fills the bar at 25% and RAM at 2048 MB. For example, 9% CPU gives 0.36, and
                // 775,946,240 bytes (740 MB) gives 740 / 2048 ≈ 0.36.
                double fraction = e.ColumnIndex == 1 ? Math.Min(1d, app.Cpu / 25d) : Math.Min(1d, app.Ram / 1048576d / 2048d);
                e.PaintBackground(e.CellBounds, true);
                // Fractions at or below 2% draw no bar. Above that, the bar is (cell width − 6) ×
                // fraction wide, at least 3 px, and placed 3 px from the right edge. A 100 px cell
                // at 0.36 gives (100 − 6) × 0.36 ≈ 33 px.
                if (fraction > 0.02)
                {
                    int barWidth = Math.Max(3, (int)((e.CellBounds.Width - 6) * fraction));
                    Color barColor = e.ColumnIndex == 1 ? theme.Blue : theme.Teal;
                    int alpha = theme.IsDark ? 48 : 34;
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, barColor)))
                    {
                        e.Graphics.FillRectangle(brush, e.CellBounds.Right - barWidth - 3, e.CellBounds.Top + 4, barWidth, e.CellBounds.Height - 8);
                    }
                }
                e.PaintContent(e.CellBounds);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Finds running processes with this name and returns the icon of the first executable that
        /// can be read. Paths that start with a double backslash (network paths) are skipped.
        /// Processes whose module cannot be read throw, and those errors are ignored. If nothing
        /// works it returns the generic application icon. Every Process object is disposed in
        /// finally.
        /// </summary>
        private static Bitmap ReadProcessIcon(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        string path = process.MainModule.FileName;
                        if (path.StartsWith("\\\\", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        using (Icon icon = Icon.ExtractAssociatedIcon(path))
                        {
                            if (icon != null)
                            {
                                // Converts the icon to a new bitmap before the using block
                                // disposes the icon, so the cache owns a bitmap that outlives it.
                                return icon.ToBitmap();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
            return SystemIcons.Application.ToBitmap();
        }

        /// <summary>
        /// Disposes every cached bitmap before clearing the dictionary, so clearing the cache does
        /// not leak GDI handles.
        /// </summary>
        private void ClearProcessIcons()
        {
            foreach (Bitmap icon in processIcons.Values)
            {
                icon.Dispose();
            }
            processIcons.Clear();
        }

        /// <summary>
        /// Rebuilds the grid from displayedApps. It styles the sort buttons, saves the selected
        /// name and the first visible row, filters by a case-insensitive substring of the name,
        /// sorts by the chosen metric (highest first, ties by name), refills the rows, and then
        /// restores the scroll position and selection.
        /// </summary>
        private void RenderApps()
        {
            for (int i = 0; i < sortButtons.Length; i++)
            {
                Button button = sortButtons[i];
                if (button != null)
                {
                    SuiteButtons.Selected(button, sortBy == i);
                    button.BackColor = sortBy == i ? theme.Card : theme.CardSoft;
                    button.ForeColor = sortBy == i ? theme.Blue : theme.Muted;
                }
            }
            // Selection and scroll position are saved before Rows.Clear, which resets both.
            string selectedName = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Cells[0].Value as string : null;
            int firstRow = grid.FirstDisplayedScrollingRowIndex;
            grid.Rows.Clear();
            string query = (search.Text ?? "").Trim();
            IEnumerable<AppLoad> apps = displayedApps;
            if (query.Length > 0)
            {
                // Apps with a null name never match a non-empty search. An empty search keeps
                // every app.
                apps = apps.Where(app => app.Name != null && app.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            AppLoad[] sorted = apps
                .OrderByDescending(app => sortBy != 0 ? (sortBy == 1 ? app.Ram : app.Io) : app.Cpu)
                .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            // The title shows matches against the total when searching, for example "(3/120)", and
            // the total app count otherwise.
            processTitle.Text = query.Length > 0 ? string.Format("ผลการค้นหา ({0}/{1})", sorted.Length, displayedApps.Length) : string.Format("โปรเซสทั้งหมด ({0} แอป)", displayedApps.Length);
            foreach (AppLoad app in sorted)
            {
                // RAM and I/O are shown with integer division. 775,946,240 bytes ÷ 1,048,576 shows
                // 740 MB, and 1,536 bytes/s of I/O shows 1 KB/s.
                int rowIndex = grid.Rows.Add(app.Name, app.Cpu.ToString("0.0"), (app.Ram / 1048576L).ToString("N0"), (app.Io / 1024L).ToString("N0"));
                // The row keeps its AppLoad in Tag, so PaintProcessCell can read raw CPU and RAM
                // numbers instead of parsing the formatted text.
                grid.Rows[rowIndex].Tag = app;
                grid.Rows[rowIndex].Cells[0].ToolTipText = app.Name;
            }
            grid.ClearSelection();
            if (firstRow >= 0 && grid.RowCount > 0)
            {
                // The old scroll row is clamped to the new last row, because filtering may have
                // left fewer rows.
                grid.FirstDisplayedScrollingRowIndex = Math.Min(firstRow, grid.RowCount - 1);
            }
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Restores the selection by exact name. If several rows share that name, all of
                // them are selected.
                if (selectedName != null && selectedName == row.Cells[0].Value as string)
                {
                    row.Selected = true;
                }
            }
        }

        /// <summary>
        /// Hooks SizeChanged so the control's clip region is rebuilt as a rounded rectangle every
        /// time it is resized. The first shape appears only after the first resize. The corner
        /// diameter is the smaller of 2 × radius and the width or height minus 1. For radius 10 on
        /// a 15×12 control that is min(20, 14, 11) = 11. The previous region is disposed after it
        /// is replaced.
        /// </summary>
        internal static void Round(Control control, int radius)
        {
            control.SizeChanged += (s, e) =>
            {
                // Controls under 2 px in either direction keep their old region, which avoids arcs
                // of zero or negative size.
                if (control.Width < 2 || control.Height < 2)
                {
                    return;
                }
                float diameter = Math.Min(radius * 2, Math.Min(control.Width - 1, control.Height - 1));
                Rectangle bounds = control.ClientRectangle;
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddArc(0f, 0f, diameter, diameter, 180f, 90f);
                    path.AddArc(bounds.Width - diameter, 0f, diameter, diameter, 270f, 90f);
                    path.AddArc(bounds.Width - diameter, bounds.Height - diameter, diameter, diameter, 0f, 90f);
                    path.AddArc(0f, bounds.Height - diameter, diameter, diameter, 90f, 90f);
                    path.CloseFigure();
                    Region oldRegion = control.Region;
                    control.Region = new Region(path);
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                }
            };
        }

        /// <summary>
        /// Returns a closed rounded rectangle path that the caller must dispose. The diameter is
        /// limited to the shorter side, so a thin bar, such as 9 px high with radius 4.5, becomes a
        /// capsule.
        /// </summary>
        internal static GraphicsPath RoundedRect(RectangleF r, float radius)
        {
            float diameter = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.X, r.Y, diameter, diameter, 180f, 90f);
            path.AddArc(r.Right - diameter, r.Y, diameter, diameter, 270f, 90f);
            path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(r.X, r.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Negative input counts as 0. Under a day the format is hh:mm:ss. From one day up, the day
        /// count is shown first: 93,784 seconds becomes "1 day 02:03:04".
        /// </summary>
        internal static string FormatUptime(long seconds)
        {
            if (seconds < 0L)
            {
                seconds = 0L;
            }
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            if (span.Days > 0)
            {
                return string.Format("{0} วัน {1:00}:{2:00}:{3:00}", span.Days, span.Hours, span.Minutes, span.Seconds);
            }
            return string.Format("{0:00}:{1:00}:{2:00}", span.Hours, span.Minutes, span.Seconds);
        }

        /// <summary>
        /// Negative rates count as 0. From 1,048,576 the rate is shown in MB/s, from 1,024 in KB/s,
        /// otherwise in whole B/s. For example, 1,536 becomes "1.5 KB/s" and 2,097,152 becomes "2.0
        /// MB/s".
        /// </summary>
        internal static string FormatRate(double bytesPerSec)
        {
            if (bytesPerSec < 0d)
            {
                bytesPerSec = 0d;
            }
            if (bytesPerSec >= 1048576d)
            {
                return (bytesPerSec / 1048576d).ToString("0.0") + " MB/s";
            }
            if (bytesPerSec >= 1024d)
            {
                return (bytesPerSec / 1024d).ToString("0.0") + " KB/s";
            }
            return bytesPerSec.ToString("0") + " B/s";
        }

        /// <summary>
        /// Null or empty gives "". Longer text keeps max − 1 characters plus an ellipsis, so the
        /// result is exactly max characters long: with max 5, "Ethernet" becomes "Ethe…".
        /// </summary>
        internal static string ShortText(string text, int max)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            if (text.Length > max)
            {
                return text.Substring(0, max - 1) + "…";
            }
            return text;
        }

        /// <summary>
        /// Shared chart routine. It draws dotted guides at 25% and 55% of the height and at the
        /// bottom. With at least two points it draws a filled area and a line for values clamped to
        /// 0–100, with a dot on the newest point. Points are spaced evenly across the width, and
        /// the height keeps a 3 px margin at top and bottom.
        /// </summary>
        private static void DrawAreaSparkline(Graphics g, RectangleF area, double[] values, Color accent, ThemePalette pal)
        {
            using (Pen gridPen = new Pen(Color.FromArgb(pal.IsDark ? 36 : 24, pal.Muted), 1f))
            {
                gridPen.DashStyle = DashStyle.Dot;
                g.DrawLine(gridPen, area.Left, area.Top + area.Height * 0.25f, area.Right, area.Top + area.Height * 0.25f);
                g.DrawLine(gridPen, area.Left, area.Top + area.Height * 0.55f, area.Right, area.Top + area.Height * 0.55f);
                g.DrawLine(gridPen, area.Left, area.Bottom - 1f, area.Right, area.Bottom - 1f);
            }
            if (values == null || values.Length < 2)
            {
                return;
            }
            PointF[] points = new PointF[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                float x = area.Left + area.Width * i / Math.Max(1, values.Length - 1);
                // Maps 0–100 onto the height minus 6 px. For a 100 px area, 50 lands at bottom −
                // 0.5 × 94 − 3 = bottom − 50, and 100 lands 3 px below the top.
                float y = area.Bottom - (float)(Math.Max(0d, Math.Min(100d, values[i])) / 100d) * (area.Height - 6f) - 3f;
                points[i] = new PointF(x, y);
            }
            using (GraphicsPath fill = new GraphicsPath())
            {
                fill.AddLines(points);
                fill.AddLine(points[points.Length - 1].X, area.Bottom, points[0].X, area.Bottom);
                fill.CloseFigure();
                // The fill fades from the accent, partly transparent, at the top to fully
                // transparent at the bottom. The gradient is a little stronger in the dark theme.
                using (LinearGradientBrush brush = new LinearGradientBrush(area, Color.FromArgb(pal.IsDark ? 95 : 65, accent), Color.FromArgb(0, accent), 90f))
                {
                    g.FillPath(brush, fill);
                }
            }
            using (Pen linePen = new Pen(accent, 2.2f))
            {
                linePen.LineJoin = LineJoin.Round;
                g.DrawLines(linePen, points);
            }
            PointF last = points[points.Length - 1];
            using (SolidBrush dot = new SolidBrush(accent))
            {
                g.FillEllipse(dot, last.X - 3.5f, last.Y - 3.5f, 7f, 7f);
            }
        }

        /// <summary>
        /// Mutable colour set used by every control in this form. Controls hold a reference to it,
        /// so ApplyMasterTheme changing fields on a new instance and then passing it out updates
        /// everyone consistently.
        /// </summary>
        internal sealed class ThemePalette
        {
            public bool IsDark;
            public Color Canvas;
            public Color Card;
            public Color CardSoft;
            public Color Border;
            public Color Ink;
            public Color Muted;
            public Color Sidebar;
            public Color SidebarHover;
            public Color SidebarText;
            public Color SidebarMuted;
            public Color Blue;
            public Color Teal;
            public Color Violet;
            public Color Green;
            public Color Amber;
            public Color Red;
            public Color RowAlt;
            public Color SelectionBg;
            public Color Track;

            /// <summary>
            /// Returns a new instance each call, so changing one window's palette never changes
            /// another palette already handed out.
            /// </summary>
            public static ThemePalette Create(bool dark)
            {
                if (dark)
                {
                    return new ThemePalette
                    {
                        IsDark = true,
                        Canvas = Color.FromArgb(9, 14, 26),
                        Card = Color.FromArgb(20, 29, 47),
                        CardSoft = Color.FromArgb(29, 41, 62),
                        Border = Color.FromArgb(39, 53, 78),
                        Ink = Color.FromArgb(248, 250, 252),
                        Muted = Color.FromArgb(148, 163, 184),
                        Sidebar = Color.FromArgb(11, 18, 32),
                        SidebarHover = Color.FromArgb(24, 36, 58),
                        SidebarText = Color.FromArgb(226, 232, 240),
                        SidebarMuted = Color.FromArgb(128, 145, 170),
                        Blue = Color.FromArgb(56, 189, 248),
                        Teal = Color.FromArgb(45, 212, 191),
                        Violet = Color.FromArgb(167, 139, 250),
                        Green = Color.FromArgb(52, 211, 153),
                        Amber = Color.FromArgb(251, 191, 36),
                        Red = Color.FromArgb(248, 113, 113),
                        RowAlt = Color.FromArgb(16, 24, 39),
                        SelectionBg = Color.FromArgb(30, 58, 95),
                        Track = Color.FromArgb(38, 52, 76)
                    };
                }
                return new ThemePalette
                {
                    IsDark = false,
                    Canvas = Color.FromArgb(242, 244, 248),
                    Card = Color.White,
                    CardSoft = Color.FromArgb(238, 242, 247),
                    Border = Color.FromArgb(220, 227, 238),
                    Ink = Color.FromArgb(15, 23, 42),
                    Muted = Color.FromArgb(100, 116, 139),
                    Sidebar = Color.FromArgb(17, 24, 39),
                    SidebarHover = Color.FromArgb(31, 41, 55),
                    SidebarText = Color.FromArgb(226, 232, 240),
                    SidebarMuted = Color.FromArgb(148, 163, 184),
                    Blue = Color.FromArgb(0, 99, 206),
                    Teal = Color.FromArgb(13, 148, 136),
                    Violet = Color.FromArgb(124, 58, 237),
                    Green = Color.FromArgb(16, 185, 129),
                    Amber = Color.FromArgb(217, 119, 6),
                    Red = Color.FromArgb(220, 38, 38),
                    RowAlt = Color.FromArgb(248, 250, 252),
                    SelectionBg = Color.FromArgb(219, 234, 254),
                    Track = Color.FromArgb(226, 232, 240)
                };
            }
        }

        /// <summary>
        /// Sidebar entry painted by hand: a rounded highlight when active (accent colour) or
        /// hovered, the label on the left, and an optional badge pill on the right.
        /// </summary>
        private sealed class NavButton : Control
        {
            private readonly string label;
            private string badge = "";
            private bool active;
            private bool hovered;
            private ThemePalette pal = ThemePalette.Create(true);

            internal NavButton(string text)
            {
                label = text;
                DoubleBuffered = true;
                ResizeRedraw = true;
                Cursor = Cursors.Hand;
                MouseEnter += (s, e) =>
                {
                    hovered = true;
                    Invalidate();
                };
                MouseLeave += (s, e) =>
                {
                    hovered = false;
                    Invalidate();
                };
            }

            internal void SetActive(bool isActive)
            {
                active = isActive;
                Invalidate();
            }

            internal void SetBadge(string text)
            {
                badge = text ?? "";
                Invalidate();
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Sidebar);
                RectangleF bounds = new RectangleF(0f, 1f, Width - 1, Height - 2);
                if (active || hovered)
                {
                    using (GraphicsPath path = RoundedRect(bounds, 11f))
                    using (SolidBrush brush = new SolidBrush(active ? pal.Blue : pal.SidebarHover))
                    {
                        g.FillPath(brush, path);
                    }
                }
                Color textColor = active ? (pal.IsDark ? Color.FromArgb(9, 14, 26) : Color.White) : pal.SidebarText;
                Color badgeBack = active ? Color.FromArgb(36, 0, 0, 0) : Color.FromArgb(30, 255, 255, 255);
                using (Font labelFont = new Font("Leelawadee UI", 9.5f, FontStyle.Bold))
                using (Font badgeFont = new Font("Leelawadee UI", 8f, FontStyle.Bold))
                {
                    // The label area stops 74 px short of the right edge to leave room for the
                    // badge. Long labels end with an ellipsis instead of running under it.
                    TextRenderer.DrawText(g, label, labelFont, new Rectangle(12, 0, Width - 74, Height), textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    if (badge.Length > 0)
                    {
                        Size size = TextRenderer.MeasureText(g, badge, badgeFont);
                        // The pill is sized to the measured badge text plus 8 px, sits 14 px from
                        // the right edge and is centred vertically at 20 px high.
                        RectangleF pill = new RectangleF(Width - size.Width - 14, (Height - 20) / 2f, size.Width + 8, 20f);
                        using (GraphicsPath path = RoundedRect(pill, 7f))
                        using (SolidBrush brush = new SolidBrush(badgeBack))
                        {
                            g.FillPath(brush, path);
                        }
                        TextRenderer.DrawText(g, badge, badgeFont, Rectangle.Round(pill), textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            }
        }

        /// <summary>
        /// Overview banner with a coloured score box, the health level, up to two alerts and the
        /// time of the last update. Until the first sample it shows 100 and a normal level.
        /// </summary>
        private sealed class HealthBanner : Control
        {
            private HealthSummary health;
            private ThemePalette pal = ThemePalette.Create(true);
            private string timeText = "กำลังอ่านข้อมูล…";

            internal HealthBanner()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void UpdateHealth(HealthSummary h, string time)
            {
                health = h;
                timeText = "อัปเดต " + time;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Canvas);
                RectangleF bounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 16f))
                using (SolidBrush brush = new SolidBrush(pal.Card))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                int score = health != null ? health.Score : 100;
                string level = health != null ? health.Level : "ปกติ";
                // Scores of 85 and above are green, 65 to 84 amber, and below 65 red. The mini
                // window's status dot uses the same thresholds.
                Color scoreColor = score >= 85 ? pal.Green : score >= 65 ? pal.Amber : pal.Red;
                // Only the first two alerts are joined, because the line has a single row and ends
                // with an ellipsis.
                string alerts = health != null && health.Alerts != null && health.Alerts.Length > 0
                    ? string.Join("  ·  ", health.Alerts.Take(2).ToArray())
                    : "ทรัพยากรเครื่องทำงานอยู่ในเกณฑ์ปกติทุกส่วน";
                RectangleF scoreBox = new RectangleF(16f, (Height - 40) / 2f, 88f, 40f);
                using (GraphicsPath path = RoundedRect(scoreBox, 12f))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(pal.IsDark ? 38 : 26, scoreColor)))
                using (Pen pen = new Pen(Color.FromArgb(120, scoreColor), 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                using (Font scoreFont = new Font("Leelawadee UI", 13f, FontStyle.Bold))
                using (Font titleFont = new Font("Leelawadee UI", 12f, FontStyle.Bold))
                using (Font smallFont = new Font("Leelawadee UI", 9f))
                {
                    TextRenderer.DrawText(g, score + "/100", scoreFont, Rectangle.Round(scoreBox), scoreColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, "สุขภาพเครื่อง: " + level, titleFont, new Rectangle(118, 12, Width - 250, 24), pal.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, alerts, smallFont, new Rectangle(118, 38, Width - 250, 22), pal.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, timeText, smallFont, new Rectangle(Width - 130, 0, 114, Height), pal.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Overview metric card: title, large value, subtitle, a ring gauge in the top-right, and a
        /// sparkline of the last 60 percentages. UpdateMetric clamps each value to 0–100 before it
        /// is stored.
        /// </summary>
        private sealed class HeroMetricCard : Control
        {
            private readonly string title;
            private string subText;
            private double percent;
            private string valueText = "—";
            private readonly Queue<double> history = new Queue<double>();
            private ThemePalette pal = ThemePalette.Create(true);
            private Color accent = Color.FromArgb(56, 189, 248);

            internal HeroMetricCard(string name, string subtitle)
            {
                title = name;
                subText = subtitle;
                Dock = DockStyle.Fill;
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p, Color c)
            {
                pal = p;
                accent = c;
                Invalidate();
            }

            internal void UpdateMetric(string val, string sub, double pct)
            {
                valueText = val;
                subText = sub;
                percent = Math.Max(0d, Math.Min(100d, pct));
                // Keeps at most 60 points: one minute at the one-second sample rate.
                if (history.Count >= 60)
                {
                    history.Dequeue();
                }
                history.Enqueue(percent);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Canvas);
                RectangleF bounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 16f))
                using (SolidBrush brush = new SolidBrush(pal.Card))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                int ringSize = 60;
                RectangleF ring = new RectangleF(Width - ringSize - 16, 14f, ringSize, ringSize);
                using (Pen trackPen = new Pen(pal.Track, 6f))
                using (Pen arcPen = new Pen(accent, 6f))
                {
                    arcPen.StartCap = LineCap.Round;
                    arcPen.EndCap = LineCap.Round;
                    g.DrawEllipse(trackPen, ring);
                    // 1% equals 3.6 degrees, drawn clockwise from the top (−90°). 45% sweeps 162°.
                    // Sweeps of 1° or less are skipped so a near-zero value does not draw a lone
                    // round cap.
                    float sweep = (float)(percent * 3.6);
                    if (sweep > 1f)
                    {
                        g.DrawArc(arcPen, ring, -90f, sweep);
                    }
                }
                using (Font titleFont = new Font("Leelawadee UI", 9.5f, FontStyle.Bold))
                using (Font valueFont = new Font("Leelawadee UI", 18f, FontStyle.Bold))
                using (Font subFont = new Font("Leelawadee UI", 8.5f))
                using (Font ringFont = new Font("Leelawadee UI", 9f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, title, titleFont, new Rectangle(14, 12, Width - 90, 20), accent, TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, valueText, valueFont, new Rectangle(14, 32, Width - 88, 34), pal.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, subText, subFont, new Rectangle(14, 68, Width - 28, 20), pal.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, percent.ToString("0") + "%", ringFont, Rectangle.Round(ring), pal.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                RectangleF sparkArea = new RectangleF(14f, 96f, Width - 28, Height - 110);
                // The sparkline is skipped when the card is too small to leave more than 20 px
                // each way below the 96 px header.
                if (sparkArea.Width > 20f && sparkArea.Height > 20f)
                {
                    DrawAreaSparkline(g, sparkArea, history.ToArray(), accent, pal);
                }
            }
        }

        /// <summary>
        /// Overview card for the active link type, download and upload rates, battery (when
        /// present) and uptime.
        /// </summary>
        private sealed class NetBatteryCard : Control
        {
            private NetLinkSnapshot link;
            private BatterySnapshot battery;
            private double downBps;
            private double upBps;
            private long uptimeSec;
            private ThemePalette pal = ThemePalette.Create(true);

            internal NetBatteryCard()
            {
                Dock = DockStyle.Fill;
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void UpdateData(NetLinkSnapshot net, double down, double up, BatterySnapshot batt, long upSec)
            {
                link = net;
                downBps = down;
                upBps = up;
                battery = batt;
                uptimeSec = upSec;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Canvas);
                RectangleF bounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 16f))
                using (SolidBrush brush = new SolidBrush(pal.Card))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                string heading = "เครือข่าย";
                // The heading depends on the link kind: Wi-Fi shows signal strength, LAN shows
                // speed in Mbps or Gbps, and any other kind is shown by name.
                if (link != null && link.Kind != null)
                {
                    if (link.Kind == "Wi-Fi")
                    {
                        heading = "Wi-Fi" + (link.SignalPercent.HasValue ? " · สัญญาณ " + link.SignalPercent.Value + "%" : "");
                    }
                    else if (link.Kind == "LAN")
                    {
                        heading = "LAN · " + (link.SpeedMbps >= 1000L ? (link.SpeedMbps / 1000d).ToString("0.#") + " Gbps" : link.SpeedMbps + " Mbps");
                    }
                    else
                    {
                        heading = "เครือข่าย · " + link.Kind;
                    }
                }
                using (Font headingFont = new Font("Leelawadee UI", 9.5f, FontStyle.Bold))
                using (Font valueFont = new Font("Leelawadee UI", 10.5f, FontStyle.Bold))
                using (Font smallFont = new Font("Leelawadee UI", 8.5f))
                {
                    TextRenderer.DrawText(g, heading, headingFont, new Rectangle(14, 12, Width - 28, 22), pal.Green, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    DrawPillRow(g, new RectangleF(14f, 42f, Width - 28, 34f), "↓ รับข้อมูล", FormatRate(downBps), pal.Blue, smallFont, valueFont);
                    DrawPillRow(g, new RectangleF(14f, 82f, Width - 28, 34f), "↑ ส่งข้อมูล", FormatRate(upBps), pal.Violet, smallFont, valueFont);
                    int rowY = 128;
                    // The battery row appears only when a battery is present. Desktops show just
                    // the two rate rows and the uptime line.
                    if (battery != null && battery.Present)
                    {
                        string batteryLabel = battery.Charging ? "แบตเตอรี่ (กำลังชาร์จ)" : "แบตเตอรี่";
                        string batteryValue = battery.Percent + "%" + (battery.HealthPercent.HasValue ? " · สุขภาพ " + battery.HealthPercent.Value + "%" : "");
                        DrawPillRow(g, new RectangleF(14f, rowY, Width - 28, 34f), batteryLabel, batteryValue, pal.Teal, smallFont, valueFont);
                    }
                    TextRenderer.DrawText(g, "เปิดเครื่องมา " + FormatUptime(uptimeSec), smallFont, new Rectangle(14, Height - 32, Width - 28, 22), pal.Muted, TextFormatFlags.VerticalCenter);
                }
            }

            private void DrawPillRow(Graphics g, RectangleF r, string left, string right, Color accent, Font fLeft, Font fRight)
            {
                using (GraphicsPath path = RoundedRect(r, 9f))
                using (SolidBrush brush = new SolidBrush(pal.CardSoft))
                {
                    g.FillPath(brush, path);
                }
                Rectangle textRect = Rectangle.Round(r);
                textRect.Inflate(-8, 0);
                TextRenderer.DrawText(g, left, fLeft, textRect, pal.Muted, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, right, fRight, textRect, accent, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Disk list. The overview uses a compact form with a heading and up to two columns. The
        /// storage page uses a single column. UpdateDisks rebuilds the rows in name order from the
        /// sample's dictionaries. Missing latency, space or health entries leave defaults: zero, a
        /// generic media type and the normal health label.
        /// </summary>
        private sealed class DiskListPanel : Control
        {
            private readonly bool compactGrid;
            private ThemePalette pal = ThemePalette.Create(true);
            private readonly List<DiskRow> rows = new List<DiskRow>();

            internal DiskListPanel(bool twoColumns)
            {
                compactGrid = twoColumns;
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void UpdateDisks(Dictionary<string, double> disks, Dictionary<string, double> latency, Dictionary<string, long> free, Dictionary<string, long> size, Dictionary<string, DiskHealthSnapshot> healthMap)
            {
                rows.Clear();
                if (disks != null)
                {
                    foreach (string name in disks.Keys.OrderBy(k => k))
                    {
                        DiskRow row = new DiskRow { Name = name, Busy = disks[name], Media = "Disk", Health = "ปกติ" };
                        double latencyMs;
                        if (latency != null && latency.TryGetValue(name, out latencyMs))
                        {
                            row.LatencyMs = latencyMs;
                        }
                        long freeBytes;
                        if (free != null && free.TryGetValue(name, out freeBytes))
                        {
                            row.Free = freeBytes;
                        }
                        long sizeBytes;
                        if (size != null && size.TryGetValue(name, out sizeBytes))
                        {
                            row.Size = sizeBytes;
                        }
                        // The health map is looked up by the first word of the disk name, while
                        // the other maps use the full name.
                        string diskKey = name.Split(' ')[0];
                        DiskHealthSnapshot health;
                        if (healthMap != null && healthMap.TryGetValue(diskKey, out health))
                        {
                            row.Media = health.MediaType;
                            row.Health = health.Health;
                            row.TempC = health.TempC;
                        }
                        rows.Add(row);
                    }
                }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Canvas);
                RectangleF bounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 16f))
                using (SolidBrush brush = new SolidBrush(pal.Card))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                int pad = 16;
                int top = pad;
                if (compactGrid)
                {
                    using (Font titleFont = new Font("Leelawadee UI", 10.5f, FontStyle.Bold))
                    using (Font hintFont = new Font("Leelawadee UI", 8.5f))
                    {
                        TextRenderer.DrawText(g, "ดิสก์ทั้งหมด (" + rows.Count + " ก้อน)", titleFont, new Rectangle(pad, top - 2, Width / 2, 24), pal.Ink, TextFormatFlags.VerticalCenter);
                        TextRenderer.DrawText(g, "พื้นที่ว่าง · ความเร็วตอบสนอง · สุขภาพ", hintFont, new Rectangle(Width / 2, top - 2, Width / 2 - pad, 24), pal.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    }
                    top += 30;
                }
                if (rows.Count == 0)
                {
                    using (Font font = new Font("Leelawadee UI", 9.5f))
                    {
                        TextRenderer.DrawText(g, "กำลังอ่านข้อมูลดิสก์…", font, new Rectangle(pad, top, Width - pad * 2, 40), pal.Muted, TextFormatFlags.VerticalCenter);
                    }
                    return;
                }
                // Two columns only in compact mode with more than one disk and more than 560 px of
                // width. With width 800 and three disks: boxWidth = (800 − 32 − 10) / 2 = 379, on
                // two rows.
                int columns = compactGrid && rows.Count > 1 && Width > 560 ? 2 : 1;
                int gap = 10;
                int boxWidth = (Width - pad * 2 - gap * (columns - 1)) / columns;
                int rowCount = (rows.Count + columns - 1) / columns;
                int available = Math.Max(60, Height - top - pad);
                // Box height is the available space split across rows, kept between 64 px and 92
                // px (compact) or 96 px (full).
                int boxHeight = Math.Min(compactGrid ? 92 : 96, Math.Max(64, (available - gap * (rowCount - 1)) / Math.Max(1, rowCount)));
                using (Font nameFont = new Font("Leelawadee UI", 9.5f, FontStyle.Bold))
                using (Font subFont = new Font("Leelawadee UI", 8.5f))
                {
                    for (int i = 0; i < rows.Count; i++)
                    {
                        int col = i % columns;
                        int row = i / columns;
                        RectangleF box = new RectangleF(pad + col * (boxWidth + gap), top + row * (boxHeight + gap), boxWidth, boxHeight);
                        // Rows are drawn in order and drawing stops at the first box that would
                        // run past the bottom, so a short panel shows only the first disks.
                        if (box.Bottom > Height - 4)
                        {
                            break;
                        }
                        DrawDiskBox(g, box, rows[i], nameFont, subFont);
                    }
                }
            }

            private void DrawDiskBox(Graphics g, RectangleF box, DiskRow d, Font fName, Font fSub)
            {
                using (GraphicsPath path = RoundedRect(box, 12f))
                using (SolidBrush brush = new SolidBrush(pal.CardSoft))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                // Used space is a percentage of capacity, clamped to 0–100, or 0 when the size is
                // unknown. Red is used for the failing health label or 88% used or more, amber for
                // the check-soon label or 78% or more, and green otherwise.
                double usedPct = d.Size > 0L ? Math.Max(0d, Math.Min(100d, 100d * (d.Size - d.Free) / d.Size)) : 0d;
                Color stateColor = d.Health == "เสี่ยงเสีย" || usedPct >= 88d ? pal.Red : d.Health == "ควรตรวจสอบ" || usedPct >= 78d ? pal.Amber : pal.Green;
                string title = "Disk " + d.Name + "  [" + d.Media + "]";
                string info = d.LatencyMs.ToString("0.00") + " ms · ทำงาน " + d.Busy.ToString("0") + "%" + (d.TempC.HasValue ? " · " + d.TempC.Value.ToString("0") + "°C" : "");
                int x = (int)box.X + 12;
                int w = (int)box.Width - 24;
                TextRenderer.DrawText(g, title, fName, new Rectangle(x, (int)box.Y + 8, w / 2 + 20, 20), pal.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, info, fSub, new Rectangle(x + w / 2 - 20, (int)box.Y + 8, w / 2 + 20, 20), pal.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                RectangleF track = new RectangleF(x, box.Y + 34f, w, 9f);
                using (GraphicsPath path = RoundedRect(track, 4.5f))
                using (SolidBrush brush = new SolidBrush(pal.Track))
                {
                    g.FillPath(brush, path);
                }
                if (usedPct > 0.5)
                {
                    // The fill is drawn only above 0.5% and is at least 9 px wide, so the rounded
                    // ends of the capsule still render for small values.
                    float fillWidth = Math.Max(9f, (float)(w * usedPct / 100d));
                    RectangleF fill = new RectangleF(x, box.Y + 34f, fillWidth, 9f);
                    using (GraphicsPath path = RoundedRect(fill, 4.5f))
                    using (SolidBrush brush = new SolidBrush(stateColor))
                    {
                        g.FillPath(brush, path);
                    }
                }
                string space = d.Size > 0L ? string.Format("ว่าง {0:0.0} / {1:0.0} GB ({2:0}%)", d.Free / 1073741824d, d.Size / 1073741824d, usedPct) : "ไม่มีข้อมูลความจุ";
                TextRenderer.DrawText(g, space, fSub, new Rectangle(x, (int)box.Y + 46, w - 80, 18), pal.Muted, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, "สุขภาพ: " + d.Health, fSub, new Rectangle(x + w - 95, (int)box.Y + 46, 95, 18), stateColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            private sealed class DiskRow
            {
                public string Name;
                public string Media;
                public string Health;
                public double Busy;
                public double LatencyMs;
                public double? TempC;
                public long Free;
                public long Size;
            }
        }

        /// <summary>
        /// CPU trend chart that keeps the last 300 samples, clamped to 0–100, and draws them with
        /// the shared sparkline routine.
        /// </summary>
        private sealed class AreaTrend : Control
        {
            private const int Capacity = 300;
            private readonly Queue<double> points = new Queue<double>();
            private ThemePalette pal = ThemePalette.Create(true);
            private Color accent = Color.FromArgb(56, 189, 248);

            internal AreaTrend()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p, Color c)
            {
                pal = p;
                accent = c;
                Invalidate();
            }

            internal void Append(double v)
            {
                if (points.Count == Capacity)
                {
                    points.Dequeue();
                }
                points.Enqueue(Math.Max(0d, Math.Min(100d, v)));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.Clear(pal.Card);
                DrawAreaSparkline(e.Graphics, new RectangleF(4f, 6f, Width - 8, Height - 12), points.ToArray(), accent, pal);
            }
        }

        /// <summary>
        /// Per-core grid. Each logical processor is a cell with a vertical bar, coloured blue,
        /// amber (65% or more) or red (85% or more). Hover tooltips hit-test with the column count
        /// and cell size saved at the last paint, so they match what is on screen.
        /// </summary>
        private sealed class CoreGridPanel : Control
        {
            private ThemePalette pal = ThemePalette.Create(true);
            private double[] values = new double[0];
            private readonly ToolTip tip = new ToolTip();
            private int hovered = -1;
            private int lastCols = 1;
            private int lastCellW = 48;
            private int lastCellH = 68;

            internal CoreGridPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                MouseMove += OnHover;
                MouseLeave += (s, e) =>
                {
                    hovered = -1;
                    tip.Hide(this);
                };
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void UpdateCores(double[] cores)
            {
                values = cores ?? new double[0];
                Invalidate();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    tip.Dispose();
                }
                base.Dispose(disposing);
            }

            private void OnHover(object sender, MouseEventArgs e)
            {
                // There are no tooltips above the 34 px title or when there are no cores. An
                // existing tooltip is hidden once when the pointer leaves the cells.
                int count = values.Length;
                if (count == 0 || e.Y < 34)
                {
                    if (hovered != -1)
                    {
                        hovered = -1;
                        tip.Hide(this);
                    }
                    return;
                }
                // Each cell plus its 8 px gap forms one step. With 60 px cells, x = 140 lands in
                // column 140 / 68 = 2, and with 4 columns, row 1 gives index 1 × 4 + 2 = 6.
                int col = e.X / (lastCellW + 8);
                int row = (e.Y - 34) / (lastCellH + 8);
                int index = row * lastCols + col;
                if (col < 0 || col >= lastCols || index < 0 || index >= count)
                {
                    if (hovered != -1)
                    {
                        hovered = -1;
                        tip.Hide(this);
                    }
                    return;
                }
                // The tooltip text is set only when the hovered core changes, so moving inside one
                // cell does not reset the tooltip.
                if (index != hovered)
                {
                    hovered = index;
                    tip.SetToolTip(this, string.Format("คอร์ #{0}: {1:0.0}%", index, values[index]));
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Card);
                int count = values.Length;
                using (Font titleFont = new Font("Leelawadee UI", 11f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, "โหลด CPU รายคอร์ (" + count + " Logical Processors)", titleFont, new Rectangle(0, 0, Width, 26), pal.Ink, TextFormatFlags.VerticalCenter);
                }
                if (count == 0)
                {
                    return;
                }
                int top = 34;
                // Up to 4 cores get one column each. 5 to 8 cores use 4 columns, and more than 8
                // use 8. For example, 12 cores give 8 columns on two rows.
                int cols = count <= 4 ? count : count <= 8 ? 4 : count <= 16 ? 8 : 8;
                int rowCount = (count + cols - 1) / cols;
                int gap = 8;
                int cellW = Math.Max(48, (Width - gap * (cols - 1)) / cols);
                // Cell height shares the space below the title between the rows, kept between 68
                // px and 120 px.
                int cellH = Math.Max(68, Math.Min(120, (Height - top - gap * (rowCount - 1)) / Math.Max(1, rowCount)));
                lastCols = cols;
                lastCellW = cellW;
                lastCellH = cellH;
                using (Font labelFont = new Font("Leelawadee UI", 8f))
                using (Font valueFont = new Font("Leelawadee UI", 8.5f, FontStyle.Bold))
                {
                    for (int i = 0; i < count; i++)
                    {
                        int col = i % cols;
                        int row = i / cols;
                        RectangleF cell = new RectangleF(col * (cellW + gap), top + row * (cellH + gap), cellW, cellH);
                        double load = Math.Max(0d, Math.Min(100d, values[i]));
                        Color loadColor = load >= 85d ? pal.Red : load >= 65d ? pal.Amber : pal.Blue;
                        using (GraphicsPath path = RoundedRect(cell, 10f))
                        using (SolidBrush brush = new SolidBrush(pal.CardSoft))
                        using (Pen pen = new Pen(Color.FromArgb(80, loadColor), 1f))
                        {
                            g.FillPath(brush, path);
                            g.DrawPath(pen, path);
                        }
                        TextRenderer.DrawText(g, "C" + i, labelFont, new Rectangle((int)cell.X, (int)cell.Y + 4, (int)cell.Width, 16), pal.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        float barX = cell.X + 10f;
                        float barW = cell.Width - 20f;
                        float barY = cell.Y + 22f;
                        float barH = Math.Max(16f, cell.Height - 44f);
                        using (SolidBrush trackBrush = new SolidBrush(pal.Track))
                        {
                            g.FillRectangle(trackBrush, barX, barY, barW, barH);
                        }
                        // The bar fills upward from the bottom of its track in proportion to the
                        // load. Fills of 1 px or less are skipped.
                        float fillH = (float)(barH * load / 100d);
                        if (fillH > 1f)
                        {
                            using (SolidBrush fillBrush = new SolidBrush(loadColor))
                            {
                                g.FillRectangle(fillBrush, barX, barY + barH - fillH, barW, fillH);
                            }
                        }
                        TextRenderer.DrawText(g, load.ToString("0") + "%", valueFont, new Rectangle((int)cell.X, (int)cell.Bottom - 20, (int)cell.Width, 18), loadColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }
                }
            }
        }

        /// <summary>
        /// LAN or Wi-Fi adapter card. The state line, the colours and which info lines appear
        /// depend on three cases: adapter missing, present but disconnected, or connected. Rates
        /// and addresses show a dash unless the adapter is connected.
        /// </summary>
        private sealed class NetAdapterCard : Control
        {
            private readonly bool isWifi;
            private NetAdapterSnapshot data;
            private ThemePalette pal = ThemePalette.Create(true);

            internal NetAdapterCard(bool wireless)
            {
                isWifi = wireless;
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void UpdateAdapter(NetAdapterSnapshot snap)
            {
                data = snap;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Canvas);
                RectangleF bounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 16f))
                using (SolidBrush brush = new SolidBrush(pal.Card))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                Color accentColor = isWifi ? pal.Teal : pal.Blue;
                string tag = isWifi ? "Wi-Fi" : "LAN";
                string kind = isWifi ? "Wireless" : "Ethernet";
                bool present = data != null && data.Present;
                bool connected = present && data.Connected;
                string state;
                Color stateColor;
                if (!present)
                {
                    state = isWifi ? "ไม่พบการ์ด Wi-Fi" : "ไม่พบการ์ด LAN";
                    stateColor = pal.Muted;
                }
                else if (!connected)
                {
                    state = isWifi ? "ไม่ได้เชื่อมต่อ" : "ไม่ได้เสียบสาย";
                    stateColor = pal.Muted;
                }
                else if (isWifi)
                {
                    int signal = data.SignalPercent.HasValue ? data.SignalPercent.Value : 0;
                    state = data.SignalPercent.HasValue ? "● สัญญาณ " + signal + "%" : "● เชื่อมต่ออยู่";
                    // Wi-Fi signal of 65% or more is teal, 40–64% amber, and below 40% red. A
                    // connected adapter with no signal reading counts as good.
                    stateColor = !data.SignalPercent.HasValue || signal >= 65 ? pal.Teal : signal >= 40 ? pal.Amber : pal.Red;
                }
                else
                {
                    string speed = data.SpeedMbps >= 1000L ? (data.SpeedMbps / 1000d).ToString("0.#") + " Gbps" : data.SpeedMbps + " Mbps";
                    state = "● เชื่อมต่อ · " + speed;
                    // A connected LAN at 100 Mbps or less is shown in amber. Faster links, or a
                    // speed of 0 (unknown), are shown in green.
                    stateColor = data.SpeedMbps > 0L && data.SpeedMbps <= 100L ? pal.Amber : pal.Green;
                }
                using (Font tagFont = new Font("Leelawadee UI", 8.5f, FontStyle.Bold))
                using (Font titleFont = new Font("Leelawadee UI", 10.5f, FontStyle.Bold))
                using (Font smallFont = new Font("Leelawadee UI", 8.5f))
                using (Font valueFont = new Font("Leelawadee UI", 10.5f, FontStyle.Bold))
                {
                    RectangleF tagRect = new RectangleF(16f, 14f, 48f, 22f);
                    using (GraphicsPath path = RoundedRect(tagRect, 6f))
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(40, accentColor)))
                    {
                        g.FillPath(brush, path);
                    }
                    TextRenderer.DrawText(g, tag, tagFont, Rectangle.Round(tagRect), accentColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, kind, titleFont, new Rectangle(70, 14, Width - 210, 22), pal.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, state, tagFont, new Rectangle(Width - 155, 14, 139, 22), stateColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                    string detail = !present
                        ? "เครื่องนี้ไม่มีฮาร์ดแวร์ส่วนนี้"
                        : isWifi
                            ? (!string.IsNullOrEmpty(data.Ssid) ? "SSID: " + data.Ssid + (data.SpeedMbps > 0L ? " · " + data.SpeedMbps + " Mbps" : "") : data.Description)
                            : data.Description;
                    TextRenderer.DrawText(g, ShortText(detail, 48), smallFont, new Rectangle(16, 40, Width - 32, 18), pal.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    int y = 64;
                    // The signal bar appears only for connected Wi-Fi that reports a signal. When
                    // it is drawn, everything below moves down 14 px.
                    if (isWifi && connected && data.SignalPercent.HasValue)
                    {
                        RectangleF signalTrack = new RectangleF(16f, y, Width - 32, 7f);
                        using (GraphicsPath path = RoundedRect(signalTrack, 3.5f))
                        using (SolidBrush brush = new SolidBrush(pal.Track))
                        {
                            g.FillPath(brush, path);
                        }
                        // At least 7 px wide, so even a very weak signal shows as a round dot.
                        float signalWidth = Math.Max(7f, (float)((Width - 32) * data.SignalPercent.Value / 100d));
                        using (GraphicsPath path = RoundedRect(new RectangleF(16f, y, signalWidth, 7f), 3.5f))
                        using (SolidBrush brush = new SolidBrush(stateColor))
                        {
                            g.FillPath(brush, path);
                        }
                        y += 14;
                    }
                    int half = (Width - 40) / 2;
                    DrawRateBox(g, new RectangleF(16f, y, half, 46f), "↓ ดาวน์โหลด", connected ? FormatRate(data.RecvBytesPerSec) : "—", accentColor, smallFont, valueFont);
                    DrawRateBox(g, new RectangleF(24 + half, y, half, 46f), "↑ อัปโหลด", connected ? FormatRate(data.SentBytesPerSec) : "—", pal.Violet, smallFont, valueFont);
                    y += 56;
                    using (Pen pen = new Pen(pal.Border, 1f))
                    {
                        g.DrawLine(pen, 16, y, Width - 16, y);
                    }
                    y += 8;
                    DrawInfoLine(g, y, "IPv4", connected && !string.IsNullOrEmpty(data.IpAddress) ? data.IpAddress : "—", smallFont);
                    y += 20;
                    if (!isWifi)
                    {
                        DrawInfoLine(g, y, "Gateway (เราเตอร์)", connected && !string.IsNullOrEmpty(data.Gateway) ? data.Gateway : "—", smallFont);
                        y += 20;
                        DrawInfoLine(g, y, "DNS", connected && !string.IsNullOrEmpty(data.Dns) ? data.Dns : "—", smallFont);
                    }
                    else
                    {
                        DrawInfoLine(g, y, "การ์ดไร้สาย", present ? ShortText(data.Description, 32) : "—", smallFont);
                        y += 20;
                        DrawInfoLine(g, y, "Gateway", connected && !string.IsNullOrEmpty(data.Gateway) ? data.Gateway : "—", smallFont);
                    }
                }
            }

            private void DrawRateBox(Graphics g, RectangleF r, string lbl, string val, Color col, Font fLbl, Font fVal)
            {
                using (GraphicsPath path = RoundedRect(r, 10f))
                using (SolidBrush brush = new SolidBrush(pal.CardSoft))
                {
                    g.FillPath(brush, path);
                }
                TextRenderer.DrawText(g, lbl, fLbl, new Rectangle((int)r.X + 10, (int)r.Y + 4, (int)r.Width - 20, 16), pal.Muted, TextFormatFlags.Default);
                TextRenderer.DrawText(g, val, fVal, new Rectangle((int)r.X + 10, (int)r.Y + 21, (int)r.Width - 20, 22), col, TextFormatFlags.Default);
            }

            private void DrawInfoLine(Graphics g, int y, string left, string right, Font f)
            {
                TextRenderer.DrawText(g, left, f, new Rectangle(16, y, 130, 18), pal.Muted, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, right, f, new Rectangle(146, y, Width - 162, 18), pal.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Traffic chart with three parallel 300-point queues: combined, LAN and Wi-Fi. Append
        /// always adds to all three, so switching mode shows the same time span. Values are drawn
        /// relative to the busiest point in the chosen queue.
        /// </summary>
        private sealed class NetTrendControl : Control
        {
            private const int Capacity = 300;
            private int mode;
            private readonly Queue<double> allPts = new Queue<double>();
            private readonly Queue<double> lanPts = new Queue<double>();
            private readonly Queue<double> wifiPts = new Queue<double>();
            private ThemePalette pal = ThemePalette.Create(true);

            internal NetTrendControl()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void SetMode(int m)
            {
                mode = m;
                Invalidate();
            }

            internal void Append(double allBps, double lanBps, double wifiBps)
            {
                Enqueue(allPts, allBps);
                Enqueue(lanPts, lanBps);
                Enqueue(wifiPts, wifiBps);
                Invalidate();
            }

            private static void Enqueue(Queue<double> q, double val)
            {
                if (q.Count >= Capacity)
                {
                    q.Dequeue();
                }
                // Negative rates are stored as 0.
                q.Enqueue(Math.Max(0d, val));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Card);
                double[] raw = mode == 1 ? lanPts.ToArray() : mode == 2 ? wifiPts.ToArray() : allPts.ToArray();
                // The scale never drops below 10,240 B/s (10 KB/s), so a near-idle link is not
                // stretched to full height. If the peak is 2 MB/s, a 512 KB/s point is drawn at
                // 25%.
                double scale = 10240d;
                for (int i = 0; i < raw.Length; i++)
                {
                    if (raw[i] > scale)
                    {
                        scale = raw[i];
                    }
                }
                double[] scaled = new double[raw.Length];
                for (int i = 0; i < raw.Length; i++)
                {
                    scaled[i] = Math.Min(100d, 100d * raw[i] / scale);
                }
                Color color = mode == 2 ? pal.Teal : pal.Blue;
                DrawAreaSparkline(g, new RectangleF(4f, 18f, Width - 8, Math.Max(20, Height - 24)), scaled, color, pal);
                using (Font font = new Font("Leelawadee UI", 8f))
                {
                    TextRenderer.DrawText(g, "สเกลสูงสุด: " + FormatRate(scale), font, new Rectangle(4, 0, Width - 8, 16), pal.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Connection quality card with gateway ping, internet ping with packet loss, DNS status
        /// and, when there is room, the last ping-burst result. A null diagnostic shows a checking
        /// message in muted grey on every row.
        /// </summary>
        private sealed class NetDiagCard : Control
        {
            private NetDiagSnapshot diag;
            private ThemePalette pal = ThemePalette.Create(true);
            private string burstResult = "";

            internal NetDiagCard()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                Invalidate();
            }

            internal void UpdateDiag(NetDiagSnapshot d)
            {
                diag = d;
                Invalidate();
            }

            internal void SetBurstResult(string text)
            {
                burstResult = text ?? "";
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Canvas);
                RectangleF bounds = new RectangleF(0f, 0f, Width - 1, Height - 1);
                using (GraphicsPath path = RoundedRect(bounds, 16f))
                using (SolidBrush brush = new SolidBrush(pal.Card))
                using (Pen pen = new Pen(pal.Border, 1f))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                using (Font titleFont = new Font("Leelawadee UI", 10f, FontStyle.Bold))
                using (Font smallFont = new Font("Leelawadee UI", 8.5f))
                using (Font valueFont = new Font("Leelawadee UI", 9f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, "คุณภาพการเชื่อมต่อ (ในวง / นอกวง)", titleFont, new Rectangle(16, 12, Width - 32, 22), pal.Ink, TextFormatFlags.VerticalCenter);

                    bool hasGateway = diag != null && diag.GatewayPingMs.HasValue;
                    string gatewayText = hasGateway ? diag.GatewayPingMs.Value + " ms · ปกติ" : "กำลังตรวจ…";
                    // Gateway replies over 20 ms are amber, 20 ms or less green.
                    Color gatewayColor = hasGateway ? (diag.GatewayPingMs.Value > 20L ? pal.Amber : pal.Green) : pal.Muted;

                    bool hasInternet = diag != null && diag.InternetPingMs.HasValue;
                    string internetText;
                    if (hasInternet)
                    {
                        internetText = string.Format("{0} ms · Loss {1}%", diag.InternetPingMs.Value, diag.InternetLossPercent);
                    }
                    else if (diag == null)
                    {
                        internetText = "กำลังตรวจ…";
                    }
                    else
                    {
                        internetText = "ไม่ตอบสนอง (Loss " + diag.InternetLossPercent + "%)";
                    }
                    Color internetColor;
                    // Internet is green or amber only when it answered with under 10% loss. Amber
                    // means replies over 80 ms. A timeout, or 10% loss and above, is red.
                    if (hasInternet && diag.InternetLossPercent < 10)
                    {
                        internetColor = diag.InternetPingMs.Value > 80L ? pal.Amber : pal.Green;
                    }
                    else if (diag == null)
                    {
                        internetColor = pal.Muted;
                    }
                    else
                    {
                        internetColor = pal.Red;
                    }

                    string dnsText;
                    if (diag == null)
                    {
                        dnsText = "กำลังตรวจ…";
                    }
                    else if (!diag.DnsOk)
                    {
                        dnsText = "DNS มีปัญหา";
                    }
                    else
                    {
                        // If DNS works but has no timing, the time is shown as 0 ms.
                        dnsText = "ใช้งานปกติ (" + (diag.DnsMs ?? 0L) + " ms)";
                    }
                    Color dnsColor = diag == null ? pal.Muted : diag.DnsOk ? pal.Green : pal.Red;

                    DrawDiagRow(g, new RectangleF(16f, 44f, Width - 32, 34f), "Ping เราเตอร์ (Gateway)", gatewayText, gatewayColor, smallFont, valueFont);
                    DrawDiagRow(g, new RectangleF(16f, 84f, Width - 32, 34f), "Ping อินเทอร์เน็ต", internetText, internetColor, smallFont, valueFont);
                    DrawDiagRow(g, new RectangleF(16f, 124f, Width - 32, 34f), "สถานะ DNS", dnsText, dnsColor, smallFont, valueFont);
                    // The burst result box needs more than 180 px of height. Its height is the
                    // leftover space, up to 42 px, and the text wraps inside it.
                    if (burstResult.Length > 0 && Height > 180)
                    {
                        RectangleF resultBox = new RectangleF(16f, 166f, Width - 32, Math.Min(42, Height - 178));
                        using (GraphicsPath path = RoundedRect(resultBox, 9f))
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(30, pal.Blue)))
                        {
                            g.FillPath(brush, path);
                        }
                        Rectangle textRect = Rectangle.Round(resultBox);
                        textRect.Inflate(-8, -4);
                        TextRenderer.DrawText(g, burstResult, smallFont, textRect, pal.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    }
                }
            }

            private void DrawDiagRow(Graphics g, RectangleF r, string left, string right, Color col, Font fLeft, Font fRight)
            {
                using (GraphicsPath path = RoundedRect(r, 9f))
                using (SolidBrush brush = new SolidBrush(pal.CardSoft))
                {
                    g.FillPath(brush, path);
                }
                Rectangle textRect = Rectangle.Round(r);
                textRect.Inflate(-10, 0);
                TextRenderer.DrawText(g, left, fLeft, textRect, pal.Muted, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, right, fRight, textRect, col, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Borderless floating summary window, shown on top of other windows by default, placed 18
        /// px from the bottom-right corner of the primary screen's working area. It is dragged with
        /// the left mouse button, the pin button toggles always-on-top, and the expand button or a
        /// double-click calls back to restore the main window.
        /// </summary>
        private sealed class MiniHudForm : Form
        {
            private ThemePalette pal;
            private readonly Action onExpand;
            private Snapshot sample;
            private Point dragStart;
            private bool dragging;
            private readonly Button pinBtn;
            private readonly Button expandBtn;

            internal MiniHudForm(ThemePalette initialTheme, Action expandCallback)
            {
                pal = initialTheme;
                onExpand = expandCallback;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                Size = new Size(370, 108);
                DoubleBuffered = true;
                StartPosition = FormStartPosition.Manual;
                Rectangle workArea = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(workArea.Right - Width - 18, workArea.Bottom - Height - 18);
                Round(this, 16);

                pinBtn = new Button { Text = "ปักหมุด", Size = new Size(58, 22), Location = new Point(Width - 126, 10), FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 7.5f, FontStyle.Bold), Cursor = Cursors.Hand };
                pinBtn.FlatAppearance.BorderSize = 0;
                Round(pinBtn, 6);
                pinBtn.Click += (s, e) =>
                {
                    // The pin button's colours show the TopMost state, so it is restyled right
                    // after toggling.
                    TopMost = !TopMost;
                    ApplyTheme(pal);
                };

                expandBtn = new Button { Text = "ขยาย", Size = new Size(52, 22), Location = new Point(Width - 62, 10), FlatStyle = FlatStyle.Flat, Font = new Font("Leelawadee UI", 7.5f, FontStyle.Bold), Cursor = Cursors.Hand };
                expandBtn.FlatAppearance.BorderSize = 0;
                Round(expandBtn, 6);
                expandBtn.Click += (s, e) =>
                {
                    if (onExpand != null)
                    {
                        onExpand();
                    }
                };

                Controls.Add(pinBtn);
                Controls.Add(expandBtn);

                MouseDown += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        dragging = true;
                        dragStart = e.Location;
                    }
                };
                MouseMove += (s, e) =>
                {
                    if (dragging)
                    {
                        // Mouse positions are relative to the form. Adding the movement since the
                        // press to the current position moves the window so the grabbed point
                        // stays under the pointer.
                        Location = new Point(Left + e.X - dragStart.X, Top + e.Y - dragStart.Y);
                    }
                };
                MouseUp += (s, e) => dragging = false;
                DoubleClick += (s, e) =>
                {
                    if (onExpand != null)
                    {
                        onExpand();
                    }
                };
                ApplyTheme(pal);
            }

            internal void ApplyTheme(ThemePalette p)
            {
                pal = p;
                BackColor = pal.Card;
                pinBtn.BackColor = TopMost ? Color.FromArgb(45, pal.Green) : pal.CardSoft;
                pinBtn.ForeColor = TopMost ? pal.Green : pal.Muted;
                SuiteButtons.Selected(pinBtn, TopMost);
                expandBtn.BackColor = pal.Blue;
                expandBtn.ForeColor = pal.IsDark ? Color.FromArgb(9, 14, 26) : Color.White;
                Invalidate();
            }

            internal void UpdateSample(Snapshot s)
            {
                sample = s;
                Invalidate();
            }

            /// <summary>
            /// Draws a health dot, four value cells and a footer. The third cell shows GPU use when
            /// available, otherwise overall disk use. The network cell shows only the download
            /// rate, with "/s" removed to fit. The footer names the first app in the sample's list,
            /// or shows the double-click hint when there are no apps.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(pal.Card);
                using (Pen pen = new Pen(pal.Border, 1.5f))
                using (GraphicsPath path = RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 16f))
                {
                    g.DrawPath(pen, path);
                }
                Color dotColor = pal.Green;
                if (sample != null && sample.Health != null)
                {
                    // Same score thresholds as the health banner: 85 and above green, 65 to 84
                    // amber, below 65 red.
                    dotColor = sample.Health.Score >= 85 ? pal.Green : sample.Health.Score >= 65 ? pal.Amber : pal.Red;
                }
                using (SolidBrush brush = new SolidBrush(dotColor))
                {
                    g.FillEllipse(brush, 14, 16, 8, 8);
                }
                using (Font titleFont = new Font("Leelawadee UI", 9f, FontStyle.Bold))
                using (Font labelFont = new Font("Leelawadee UI", 7.5f, FontStyle.Bold))
                using (Font valueFont = new Font("Leelawadee UI", 10.5f, FontStyle.Bold))
                using (Font footFont = new Font("Leelawadee UI", 8f))
                {
                    TextRenderer.DrawText(g, "PC Performance Monitor", titleFont, new Rectangle(26, 10, 160, 20), pal.Ink, TextFormatFlags.VerticalCenter);
                    string cpuText = sample != null ? sample.Cpu.ToString("0.0") + "%" : "—";
                    double ramPct = sample != null && sample.RamTotal > 0L ? 100d * sample.RamUsed / sample.RamTotal : 0d;
                    string ramText = sample != null ? ramPct.ToString("0") + "%" : "—";
                    bool hasGpu = sample != null && sample.Gpu != null && sample.Gpu.Available;
                    string thirdLabel = hasGpu ? "GPU" : "Disk";
                    string thirdText;
                    if (hasGpu)
                    {
                        thirdText = sample.Gpu.Usage.ToString("0") + "%";
                    }
                    else if (sample != null && sample.Disk.HasValue)
                    {
                        thirdText = sample.Disk.Value.ToString("0") + "%";
                    }
                    else
                    {
                        thirdText = "—";
                    }
                    string netText = sample != null ? "↓" + FormatRate(sample.NetRecvBytes).Replace("/s", "") : "—";
                    DrawMiniCell(g, new RectangleF(12f, 38f, 82f, 42f), "CPU", cpuText, pal.Blue, labelFont, valueFont);
                    DrawMiniCell(g, new RectangleF(100f, 38f, 82f, 42f), "RAM", ramText, pal.Teal, labelFont, valueFont);
                    DrawMiniCell(g, new RectangleF(188f, 38f, 82f, 42f), thirdLabel, thirdText, pal.Violet, labelFont, valueFont);
                    DrawMiniCell(g, new RectangleF(276f, 38f, 82f, 42f), "NET", netText, pal.Green, labelFont, valueFont);
                    string footer = sample != null && sample.Apps != null && sample.Apps.Length > 0
                        ? "หนักสุด: " + sample.Apps[0].Name + " (" + sample.Apps[0].Cpu.ToString("0.0") + "%)"
                        : "ดับเบิลคลิกเพื่อขยายหน้าหลัก";
                    TextRenderer.DrawText(g, footer, footFont, new Rectangle(14, 84, Width - 28, 18), pal.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                }
            }

            /// <summary>
            /// Draws one mini cell: a rounded soft background, a small coloured label at the top
            /// and the value centred below it.
            /// </summary>
            private void DrawMiniCell(Graphics g, RectangleF r, string lbl, string val, Color col, Font fLbl, Font fVal)
            {
                using (GraphicsPath path = RoundedRect(r, 9f))
                using (SolidBrush brush = new SolidBrush(pal.CardSoft))
                {
                    g.FillPath(brush, path);
                }
                TextRenderer.DrawText(g, lbl, fLbl, new Rectangle((int)r.X, (int)r.Y + 3, (int)r.Width, 14), col, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, val, fVal, new Rectangle((int)r.X, (int)r.Y + 17, (int)r.Width, 22), pal.Ink, TextFormatFlags.HorizontalCenter);
            }
        }
    }
}
