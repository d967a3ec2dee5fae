/*
 * Enforces one running copy per Windows session with a named mutex. If another copy already holds
 * it, the code either waits for it after an update or passes callbacks to the hand-over logic,
 * which can signal, wait for or end the older copy. It then opens the main form and starts a
 * background thread that turns cross-process event signals into UI calls. Per-user settings live
 * in an ini file and fix history in a capped text file, both in the same AppData folder. The rest
 * is dialog-building helpers and plain records for disk, drive and driver details.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace PrinterQueueManager
{
 // ====================================================================
 // CustomerProgram - หน้าหลักสำหรับลูกค้า ("Print Queue Fix")
 // ====================================================================
 public static class CustomerProgram
 {
    /// <summary>
    /// The "Local\" prefix places the mutex and both events in the per-session namespace, so copies
    /// running in other user sessions neither block nor signal this one.
    /// </summary>
    private const string MutexName = "Local\\DorrolinPrinterDoctorCustomer";
    private const string ShowEventName = "Local\\DorrolinPrinterDoctorCustomer_Show";
    private const string UpgradeExitEventName = "Local\\DorrolinPrinterDoctorCustomer_UpgradeExit";
    /// <summary>
    /// Only Run sets _mutex, and the mutex is disposed when Run returns. _ownsMutex tracks whether
    /// this process currently holds it, so release and reacquire stay balanced.
    /// </summary>
    private static Mutex _mutex;
    private static bool _ownsMutex;

    // ปล่อย mutex ของ instance นี้ (ถ้าถืออยู่)
    public static void ReleaseSingleInstance()
    {
        // Mutex ownership belongs to the thread that acquired it, so ReleaseMutex throws when
        // called from any other thread. The empty catch swallows that, and the flag is cleared
        // either way.
        if (_mutex != null && _ownsMutex)
        {
            try { _mutex.ReleaseMutex(); } catch { }
            _ownsMutex = false;
        }
    }

    // ขอ mutex กลับ รอสูงสุด 10 วินาที
    public static void ReacquireSingleInstance()
    {
        // Returns without waiting when Run has not set the mutex or it is already held. An
        // abandoned mutex still grants ownership, so it counts as acquired. On timeout the flag
        // stays false.
        if (_mutex == null || _ownsMutex) return;
        try { _ownsMutex = _mutex.WaitOne(10000); }
        catch (AbandonedMutexException) { _ownsMutex = true; }
    }

    public static int Run(string[] args)
    {
        bool createdNew;
        // With initiallyOwned true, createdNew true means this process created the mutex and owns
        // it. False means another copy already has it, and this process does not own it.
        using (Mutex mutex = new Mutex(true, MutexName, out createdNew))
        {
            _mutex = mutex;
            _ownsMutex = createdNew;

            // Only launches for which Updater.UpdatedFrom returns non-null wait for the old copy.
            // For example, if the old copy exits after 12 s, WaitOne returns true and this copy
            // continues alone. After 30 s without a release it falls through to the hand-over path
            // below.
            if (!createdNew && Updater.UpdatedFrom(args) != null)
            {
                // เปิดหลังอัปเดต: รอ instance เดิมปล่อย mutex สูงสุด 30 วินาที
                try { _ownsMutex = mutex.WaitOne(30000); }
                catch (AbandonedMutexException) { _ownsMutex = true; }
                createdNew = _ownsMutex;
            }

            if (!createdNew)
            {
                int currentPid;
                int currentSessionId;
                using (Process currentProcess = Process.GetCurrentProcess())
                {
                    currentPid = currentProcess.Id;
                    currentSessionId = currentProcess.SessionId;
                }

                // Callbacks passed in order: list running copies in this session, set the
                // upgrade-exit event, wait for the mutex with a given timeout, end a process, and
                // set the show event. A false result stops this launch.
                var decision = SingleInstanceHandover.TryExecuteHandover(
                    SingleInstanceHandover.CurrentVersion,
                    currentPid,
                    currentSessionId,
                    () => SingleInstanceHandover.DiscoverRunningInstances(currentPid, currentSessionId),
                    () =>
                    {
                        try
                        {
                            // OpenExisting throws when no running copy has created the event, and
                            // the catch turns that into false.
                            using (EventWaitHandle upgradeExit = EventWaitHandle.OpenExisting(UpgradeExitEventName))
                            {
                                upgradeExit.Set();
                                return true;
                            }
                        }
                        catch
                        {
                            return false;
                        }
                    },
                    timeoutMs =>
                    {
                        // This callback writes the shared _ownsMutex, so later calls to
                        // ReleaseSingleInstance and ReacquireSingleInstance see ownership gained
                        // here.
                        try { _ownsMutex = mutex.WaitOne(timeoutMs); }
                        catch (AbandonedMutexException) { _ownsMutex = true; }
                        return _ownsMutex;
                    },
                    SingleInstanceHandover.TerminateProcessSafely,
                    () =>
                    {
                        try
                        {
                            // If the show event cannot be opened, the failure is ignored and
                            // nothing else happens.
                            using (EventWaitHandle show = EventWaitHandle.OpenExisting(ShowEventName))
                            {
                                show.Set();
                            }
                        }
                        catch
                        {
                        }
                    },
                    out bool repairStillRunning);
                // When the hand-over declines, the process returns 0 without any UI. The message
                // appears only when the out flag reports that the other copy is still repairing.
                if (!decision)
                {
                    if (repairStillRunning)
                    {
                        MessageBox.Show("Print Queue Fix รุ่นเดิมกำลังซ่อมเครื่องพิมพ์อยู่ กรุณารอให้ซ่อมเสร็จแล้วเปิดไฟล์นี้อีกครั้ง",
                            CustomerBranding.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }
                createdNew = true;
            }

            // Both events are auto-reset, so each Set wakes one WaitAny and then clears itself.
            // They are created only after ownership is settled, so later launches open this copy's
            // events.
            using (EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName))
            using (EventWaitHandle upgradeExitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, UpgradeExitEventName))
            {
                bool trayLaunch = false;
                if (args != null)
                {
                    foreach (string arg in args)
                    {
                        // The flag is matched case-insensitively at any position, and repeating it
                        // has no further effect.
                        if (string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase))
                        {
                            trayLaunch = true;
                        }
                    }
                }

                LicenseManager.Start();
                UsageStats.Add("open");
                // The same UpdatedFrom result that chose the 30 s wait is handed to the form. It
                // is null for ordinary launches.
                string nextExe = Updater.UpdatedFrom(args);
                CustomerForm form = new CustomerForm(trayLaunch, nextExe);
                // Stand-alone, the share card and the tray's sharing item open the Printer Sharing
                // page in its own window, as a preview while the sharing licence is locked.
                form.OpenSharingModule = delegate { new ShareMainForm(preview: !LicenseManager.ShareAllowed).Show(); };
                // Order matters: WaitAny returns 0 for show and 1 for upgrade-exit, and the loop
                // below depends on that.
                EventWaitHandle[] signals = new EventWaitHandle[] { showEvent, upgradeExitEvent };

                // Thread ฟังสัญญาณจาก instance อื่น (แสดงหน้าต่าง / ปิดเพื่ออัปเดต)
                Thread signalThread = new Thread(delegate()
                {
                    try
                    {
                        while (true)
                        {
                            // Blocks with no timeout. BeginInvoke runs the call on the UI thread
                            // that owns the form. If the form is disposed before BeginInvoke runs,
                            // the exception reaches the outer catch and the thread ends.
                            int idx = WaitHandle.WaitAny(signals);
                            if (form.IsDisposed) break;
                            if (idx == 0)
                            {
                                form.BeginInvoke((MethodInvoker)delegate { form.ShowFromTray(); });
                            }
                            else
                            {
                                form.BeginInvoke((MethodInvoker)delegate { form.RequestUpgradeExit(); });
                                // After an upgrade-exit request the loop stops, so later show
                                // signals go unanswered.
                                break;
                            }
                        }
                    }
                    catch { }
                });
                // A background thread does not keep the process alive once Application.Run
                // returns.
                signalThread.IsBackground = true;
                signalThread.Start();

                Application.Run(form);
            }
            GC.KeepAlive(mutex);
        }
        return 0;
    }
 }

 // ===================== การตั้งค่าลูกค้า (เก็บในโฟลเดอร์ AppData ของลูกค้า) =====================
 public class CustomerSettings
 {
    /// <summary>
    /// These initial values are what Load returns when the file is missing, unreadable or lacks a
    /// key.
    /// </summary>
    public bool AutoFix = true;          // แก้ไข/ลบงานค้างอัตโนมัติเมื่อเจอ
    public bool StartWithWindows = true; // เปิดพร้อมวินโดวส์และอยู่ใน System tray
    public bool LockDefault = true;      // ป้องกันเครื่องพิมพ์ Default หาย
    public bool Notify = true;           // แจ้งเตือนเมื่อแก้ไขสำเร็จ
    public bool DarkMode;                // โหมดมืด
    public bool FirstRunDone;            // เคยเริ่มใช้งานครั้งแรกแล้ว
    public bool TrayHintShown = false;   // แสดงข้อความแนะนำ system tray ครั้งแรกแล้ว
    /// <summary>
    /// Load ignores values that are non-numeric or outside 1–60 and keeps 5.
    /// </summary>
    public int  StuckMinutes = 5;        // อายุงานค้าง (นาที) ที่จะให้แก้ (1-60) - ค่าเริ่มต้น 5 นาที
    public string LicNotice = "";        // เคยเตือน License ใกล้หมดอายุไปแล้ว
    public string LicEndShown = "";      // เคยแจ้ง License หมดอายุไปแล้ว
    /// <summary>
    /// Load uses long.TryParse, which writes 0 on invalid text, so a malformed value resets this to
    /// 0.
    /// </summary>
    public long KnownExpiry = 0;         // เก็บ "วันหมดอายุ" ไว้ใน ini

    public static string Folder
    {
        get
        {
            // The folder is created each time the property is read. A creation failure is ignored
            // and the path is still returned.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorrolinPrinterDoctor");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
    }
    static string FilePath { get { return Path.Combine(Folder, "customer.ini"); } }
    public static string HistoryPath { get { return Path.Combine(Folder, "customer_history.txt"); } }

    public static CustomerSettings Load()
    {
        CustomerSettings s = new CustomerSettings();
        try
        {
            if (!File.Exists(FilePath)) return s;
            string[] lines = File.ReadAllLines(FilePath, Encoding.UTF8);
            foreach (string line in lines)
            {
                // Splits on the first '=', so values may contain '='. Lines with no '=', or with
                // '=' first, are skipped, and unknown keys are ignored. A repeated key overwrites
                // the earlier one. An exception keeps whatever was parsed so far.
                int sep = line.IndexOf('=');
                if (sep <= 0) continue;
                string key = line.Substring(0, sep).Trim();
                string val = line.Substring(sep + 1).Trim();
                // Only an exact "1" after trimming counts as true, so "true" or "yes" reads as
                // false.
                bool b = val == "1";
                switch (key)
                {
                    case "AutoFix": s.AutoFix = b; break;
                    case "StartWithWindows": s.StartWithWindows = b; break;
                    case "LockDefault": s.LockDefault = b; break;
                    case "Notify": s.Notify = b; break;
                    case "DarkMode": s.DarkMode = b; break;
                    case "FirstRunDone": s.FirstRunDone = b; break;
                    case "TrayHintShown": s.TrayHintShown = b; break;
                    case "LicNotice": s.LicNotice = val; break;
                    case "LicEndShown": s.LicEndShown = val; break;
                    case "KnownExpiry": long.TryParse(val, out s.KnownExpiry); break;
                    case "StuckMinutes":
                        int mins; if (int.TryParse(val, out mins) && mins >= 1 && mins <= 60) s.StuckMinutes = mins;
                        break;
                }
            }
        }
        catch { }
        return s;
    }
    public void Save()
    {
        try
        {
            // Writes every key in the format Load reads, with booleans as 1/0, and replaces the
            // whole file. Write failures are dropped silently.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AutoFix=" + (AutoFix ? "1" : "0"));
            sb.AppendLine("StartWithWindows=" + (StartWithWindows ? "1" : "0"));
            sb.AppendLine("LockDefault=" + (LockDefault ? "1" : "0"));
            sb.AppendLine("Notify=" + (Notify ? "1" : "0"));
            sb.AppendLine("DarkMode=" + (DarkMode ? "1" : "0"));
            sb.AppendLine("FirstRunDone=" + (FirstRunDone ? "1" : "0"));
            sb.AppendLine("TrayHintShown=" + (TrayHintShown ? "1" : "0"));
            sb.AppendLine("StuckMinutes=" + StuckMinutes);
            sb.AppendLine("LicNotice=" + LicNotice);
            sb.AppendLine("LicEndShown=" + LicEndShown);
            sb.AppendLine("KnownExpiry=" + KnownExpiry);
            // UTF8Encoding(false) writes no byte-order mark. Load reads with Encoding.UTF8, which
            // accepts the file with or without one.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }
        catch { }
    }

    public static void AddHistory(string text)
    {
        try
        {
            // Reads the whole file, appends "yyyy-MM-dd HH:mm|text", then keeps the newest 100.
            // For example, 100 existing lines plus one gives 101, so RemoveRange(0, 1) drops the
            // oldest. Null text throws inside the try, and nothing is written.
            List<string> lines = new List<string>();
            if (File.Exists(HistoryPath)) lines.AddRange(File.ReadAllLines(HistoryPath, Encoding.UTF8));
            // Invariant culture keeps the timestamp format independent of the user's locale. Line
            // breaks become spaces so each entry stays on one line.
            lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "|" + text.Replace("\r", " ").Replace("\n", " "));
            if (lines.Count > 100) lines.RemoveRange(0, lines.Count - 100);
            File.WriteAllLines(HistoryPath, lines.ToArray(), new UTF8Encoding(false));
        }
        catch { }
    }
    public static List<string> ReadHistory()
    {
        List<string> lines = new List<string>();
        try { if (File.Exists(HistoryPath)) lines.AddRange(File.ReadAllLines(HistoryPath, Encoding.UTF8)); } catch { }
        // Returns newest first. A missing or unreadable file gives an empty list.
        lines.Reverse();
        return lines;
    }
 }

 // ===================== พื้นฐานหน้าต่างเล็ก/Popup =====================
 public static class DialogKit
 {
    public static Form NewDialog(string title, int width)
    {
        // Builds the dialog without showing it. The height is only a starting value, which
        // FitHeight replaces to match content.
        Form f = new Form();
        f.Text = title;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.ShowInTaskbar = false;
        f.StartPosition = FormStartPosition.CenterParent;
        f.BackColor = IosTheme.Canvas;
        f.Font = IosTheme.F(9.5f, false);
        // KeyPreview lets the form see Escape before child controls, so Escape closes it from any
        // focused control.
        f.KeyPreview = true;
        f.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) f.Close(); };
        // Hooked to HandleCreated because the title-bar call needs an existing window handle.
        f.HandleCreated += delegate { Ui3Theme.ApplyWin11TitleBar(f.Handle); };
        f.ClientSize = new Size(width, IosTheme.Px(200));
        return f;
    }

    // ปุ่มมนมาตรฐาน (สีเต็ม / กราวด์) สูง 36 px ตามจอ
    public static IosButton Button(string text, bool primary, Color fill)
    {
        IosButton b = new IosButton();
        b.Text = text;
        b.Primary = primary;
        b.CustomFill = fill;
        b.Radius = IosTheme.Px(10f);
        b.Height = IosTheme.Px(36);
        Font txt = primary ? IosTheme.F(10f, true) : IosTheme.F(9.25f, false);
        // Width is the caption measured in the font matching the button style, plus fixed padding.
        // Longer captions widen the button, with no cap.
        int need = TextRenderer.MeasureText(text, txt).Width + IosTheme.Px(30);
        b.Width = need;
        return b;
    }

    // ข้อความพันบรรทัด สูงเท่าเนื้อหา
    public static WrapLabel Label(string text, float size, bool bold, Color color, Color bg)
    {
        return new WrapLabel(text, IosTheme.F(size, bold), color) { BackColor = bg };
    }

    // ปรับความสูงหน้าต่างตามเนื้อหา ถ้าเกินจอให้เลื่อนได้
    public static void FitHeight(Form f, VStack root)
    {
        // Measures content at the current client width and caps the window at the screen's working
        // height minus a margin. For example, needH 900 and maxH 700 give a 700-high client with
        // AutoScroll on, while root keeps 900 so it scrolls.
        int needH = root.MeasureHeight(f.ClientSize.Width);
        int maxH = Screen.FromControl(f).WorkingArea.Height - IosTheme.Px(80);
        f.AutoScroll = needH > maxH;
        f.ClientSize = new Size(f.ClientSize.Width, Math.Min(needH, maxH));
        root.Height = needH;
        root.PerformLayout();
    }

    public static bool CopyText(string text)
    {
        // copy=true keeps the text on the clipboard after the app exits. It retries 5 times, 100
        // ms apart, while the clipboard is busy, then returns false.
        try { Clipboard.SetDataObject(text, true, 5, 100); return true; }
        catch { return false; }
    }
 }

 // ===================== ข้อมูลฮาร์ดแวร์สำหรับ Diag =====================
 public class DiskHardwareInfo
 {
    public string m; public string t; public long gb;
 }
 public class DriveHardwareInfo
 {
    public string d; public string l; public double tgb; public double fgb;
 }

 // ===================== ผลวิเคราะห์ Driver =====================
 public class DriverAnalysis
 {
    /// <summary>
    /// Strings start as "" (or "-" for version and date) so display code gets text even when a
    /// field is never set.
    /// </summary>
    public string DriverName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Provider { get; set; } = "";
    public int MajorVersion { get; set; } = 0;
    public ulong RawDriverVersion { get; set; } = 0;
    public string VersionString { get; set; } = "-";
    public string DriverDate { get; set; } = "-";
    public string Environment { get; set; } = "";
    public string InfPath { get; set; } = "";
    public string InfProvider { get; set; } = "";
    public string InfDriverVer { get; set; } = "";
    public string InfCatalogFile { get; set; } = "";
    public string DriverPath { get; set; } = "";
    public string ConfigFile { get; set; } = "";
    public string DataFile { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string OemUrl { get; set; } = "";
    public bool IsPackageAware { get; set; } = false;

    // PE Metadata
    public string FileCompanyName { get; set; } = "";
    public string FileDescription { get; set; } = "";

    // Authenticode
    public string DigitalSigner { get; set; } = "";
    public bool IsWhqlSigned { get; set; } = false;

    // Verdict
    public DriverCategory Category { get; set; } = DriverCategory.UnknownOrCustom;
    public string ShortBadge { get; set; } = "";
    public string CategoryTitleThai { get; set; } = "";
    public string SummaryThai { get; set; } = "";
    public string DetectedBrand { get; set; } = "";
    public string OfficialSupportUrl { get; set; } = "";
    public int UsedByPrinterCount { get; set; } = 0;

    /// <summary>
    /// Both lists start empty rather than null, so callers can add items or loop over them
    /// directly.
    /// </summary>
    public List<string> Reasons { get; set; } = new List<string>();
    public List<string> Recommendations { get; set; } = new List<string>();
    public string DriverTypeLabel
    {
        get
        {
            // For example, MajorVersion 4 gives "Type 4 (v4)", 5 gives "Type 5", and 0 or negative
            // gives "-".
            if (MajorVersion == 4) return "Type 4 (v4)";
            if (MajorVersion == 3) return "Type 3 (v3)";
            if (MajorVersion > 0) return string.Format("Type {0}", MajorVersion);
            return "-";
        }
    }
 }
}
