/*
 * Collects opt-in diagnostics for each product and stages them in a small JSON queue file in the
 * suite data folder. PrepareCheck is the entry point. For pc-care-tools it attaches a cached
 * machine and printer snapshot and queues health risk counters at most hourly. For printer-doctor
 * and usb-guard it moves pending usage counters into the queue. For every product it then returns
 * the oldest queued batch, which stays queued and is returned again until AckBatch is called with
 * its id. All cache and queue access runs under one lock, and ClearAll wipes both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using PrinterQueueManager;

/// <summary>
/// ความยินยอมแบบ default-deny: ส่งข้อมูลวินิจฉัยเฉพาะเมื่อผู้ใช้เปิดการแชร์ไว้
/// </summary>
internal static class SuiteDiagnostics
{
    /// <summary>
    /// Caps enforced by SaveQueueLocked: at most 30 batches, then the oldest batches are dropped
    /// until the serialized JSON is at most 65536 UTF-8 bytes.
    /// </summary>
    private const int MaxQueuedBatches = 30;
    private const int MaxQueueBytes = 65536;
    /// <summary>
    /// Guards the cached snapshot fields, both timestamps and every read-modify-write of the queue
    /// file, so PrepareCheck, AckBatch and ClearAll cannot interleave.
    /// </summary>
    private static readonly object Gate = new object();
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// MinValue means nothing has been collected yet, so the first PrepareCheck always collects;
    /// ClearAll resets to it.
    /// </summary>
    private static DateTime lastSnapshotUtc = DateTime.MinValue;
    private static DateTime lastHealthUtc = DateTime.MinValue;
    private static WindowsInfo.Info cachedOs;
    private static SystemHardwareSnapshot cachedSys;
    private static List<HeartbeatPrinter> cachedPrinters;

    internal static bool ShareEnabled
    {
        // Sharing is on only while the preference file exists, so a missing or deleted file means
        // no payload is prepared.
        get { return File.Exists(HistorySession.Preference); }
    }

    /// <summary>ยินยอมแชร์ + มีไฟล์ network-diagnostics.enabled ⇒ ฟีเจอร์ network พร้อม</summary>
    internal static bool NetworkEnabled
    {
        get
        {
            return ShareEnabled
                && File.Exists(Path.Combine(SuiteLicenseChecker.DataFolder, "network-diagnostics.enabled"));
        }
    }

    private static string QueuePath
    {
        get { return Path.Combine(SuiteLicenseChecker.DataFolder, "diagnostics-queue.json"); }
    }

    /// <summary>
    /// ปิดการแชร์: ล้างคิว + cache + ตัวนับสะสมที่ยังไม่ส่งทันที
    /// </summary>
    internal static void ClearAll()
    {
        lock (Gate)
        {
            // Resetting both timestamps makes the first PrepareCheck after sharing is turned back
            // on collect a fresh snapshot and a fresh health batch.
            lastSnapshotUtc = DateTime.MinValue;
            lastHealthUtc = DateTime.MinValue;
            cachedOs = null; cachedSys = null; cachedPrinters = null;
            try { if (File.Exists(QueuePath)) File.Delete(QueuePath); } catch { }
            // ล้างตัวนับสะสมที่ยังไม่ส่ง (Printer / USB Guard)
            try { PrinterQueueManager.UsageStats.Clear(); } catch { }
            try
            {
                Dictionary<string, long> pending = UsbGuard.UsageStats.Snapshot();
                if (pending != null && pending.Count > 0) UsbGuard.UsageStats.Commit(pending); // Commit = ล้างตัวนับที่ค้าง
            }
            catch { }
        }
    }

    /// <summary>
    /// เตรียม payload (snapshot เครื่อง + batch สถิติจากคิว) คืน null ถ้าปิดแชร์อยู่
    /// snapshot รีเฟรชทุก 1 ชม. batch จะถูกลบจากคิวเมื่อ AckBatch เท่านั้น
    /// </summary>
    internal static CheckPayload PrepareCheck(string product)
    {
        // Checked once without the lock as a cheap early exit, and again inside it because
        // ClearAll may remove the preference file while this call waits on Gate.
        if (!ShareEnabled) return null;
        lock (Gate)
        {
            if (!ShareEnabled) return null;
            CheckPayload payload = new CheckPayload();
            DateTime now = DateTime.UtcNow;
            if (string.Equals(product, "pc-care-tools", StringComparison.OrdinalIgnoreCase))
            {
                // Refreshes when either the OS or hardware value is missing or an hour has passed.
                // If a Get throws, the old cached value is kept, and a value that is still null
                // forces a retry on the next call.
                if (cachedOs == null || cachedSys == null || now - lastSnapshotUtc >= RefreshInterval)
                {
                    try { cachedOs = WindowsInfo.Get(); } catch { }
                    try { cachedSys = SystemHardwareInfo.Get(); } catch { }
                    try { cachedPrinters = CollectPrinters(); } catch { }
                    lastSnapshotUtc = now;
                }
                payload.Os = cachedOs;
                payload.Sys = cachedSys;
                payload.Printers = cachedPrinters;
                // ความเสี่ยงสุขภาพ — ส่งเฉพาะตัวนับ ทุก 1 ชม.
                if (now - lastHealthUtc >= RefreshInterval)
                {
                    // The timestamp advances even when no counters are found or the enqueue fails,
                    // so at most one health batch is queued per hour. An empty result queues
                    // nothing.
                    Dictionary<string, long> hc = CollectHealthCounters();
                    if (hc.Count > 0) EnqueueLocked(product, hc);
                    lastHealthUtc = now;
                }
            }
            else if (string.Equals(product, "printer-doctor", StringComparison.OrdinalIgnoreCase))
            {
                // Commit ตัวนับเฉพาะเมื่อเข้าคิวสำเร็จ
                try
                {
                    // If EnqueueLocked fails, Commit is skipped and the counters stay pending for
                    // a later call.
                    Dictionary<string, long> snap = PrinterQueueManager.UsageStats.Snapshot();
                    if (snap != null && snap.Count > 0 && EnqueueLocked(product, snap))
                        PrinterQueueManager.UsageStats.Commit(snap);
                }
                catch { }
            }
            else if (string.Equals(product, "usb-guard", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Dictionary<string, long> snap = UsbGuard.UsageStats.Snapshot();
                    if (snap != null && snap.Count > 0 && EnqueueLocked(product, snap))
                        UsbGuard.UsageStats.Commit(snap);
                }
                catch { }
            }
            // Runs for every product, including unrecognised ones, and returns the oldest valid
            // queued batch for that product without removing it.
            StatBatch batch = PeekLocked(product);
            if (batch != null)
            {
                payload.BatchId = batch.id; // ลบจากคิวเมื่อ AckBatch
                payload.Stats = batch.stats;
            }
            return payload;
        }
    }

    internal static void AckBatch(string batchId)
    {
        if (string.IsNullOrEmpty(batchId)) return;
        lock (Gate)
        {
            List<StatBatch> queue = LoadQueueLocked();
            // Ids are matched exactly. An unknown or already acknowledged id removes nothing and
            // leaves the file untouched. If the last batch is removed, SaveQueueLocked deletes the
            // file.
            int removed = queue.RemoveAll(delegate(StatBatch b) { return b != null && string.Equals(b.id, batchId, StringComparison.Ordinal); });
            if (removed > 0) SaveQueueLocked(queue);
        }
    }

    // ---------------------------------------------------------- คิวไฟล์

    internal sealed class StatBatch
    {
        /// <summary>
        /// The lower-case property names become the JSON keys in the queue file. at is the enqueue
        /// time from LicenseFormat.NowUnix.
        /// </summary>
        public string id { get; set; }
        public string product { get; set; }
        public long at { get; set; }
        public Dictionary<string, long> stats { get; set; }
    }

    /// <summary>
    /// Os, Sys and Printers are set only for pc-care-tools. BatchId and Stats are set only when a
    /// queued batch exists for the product.
    /// </summary>
    internal sealed class CheckPayload
    {
        public WindowsInfo.Info Os;
        public SystemHardwareSnapshot Sys;
        public List<HeartbeatPrinter> Printers;
        public string BatchId;
        public Dictionary<string, long> Stats;
    }

    private static List<StatBatch> LoadQueueLocked()
    {
        try
        {
            if (!File.Exists(QueuePath)) return new List<StatBatch>();
            FileInfo fi = new FileInfo(QueuePath);
            // A file over 131072 bytes, unreadable JSON or any read error all yield an empty
            // queue, so the next save overwrites the file with only new batches.
            if (fi.Length > 128L * 1024L) return new List<StatBatch>(); // corruption guard
            List<StatBatch> q = new JavaScriptSerializer().Deserialize<List<StatBatch>>(File.ReadAllText(QueuePath, Encoding.UTF8));
            return q ?? new List<StatBatch>();
        }
        catch { return new List<StatBatch>(); }
    }

    private static bool SaveQueueLocked(List<StatBatch> queue)
    {
        try
        {
            // บีบ FIFO จนอยู่ใต้ขีด
            while (queue.Count > MaxQueuedBatches) queue.RemoveAt(0);
            // Trims the caller's list in place. For example, 32 batches first lose the two oldest
            // to reach 30, then further oldest batches go until the JSON is at most 65536 bytes,
            // always keeping at least one.
            JavaScriptSerializer ser1 = new JavaScriptSerializer();
            string json1 = ser1.Serialize(queue);
            while (queue.Count > 1 && Encoding.UTF8.GetByteCount(json1) > MaxQueueBytes)
            {
                queue.RemoveAt(0);
                json1 = ser1.Serialize(queue);
            }
            // An empty queue is stored as no file at all.
            if (queue.Count == 0)
            {
                if (File.Exists(QueuePath)) File.Delete(QueuePath);
                return true;
            }
            // A single remaining batch that is still over the byte cap is not written, and the
            // save reports failure.
            if (Encoding.UTF8.GetByteCount(json1) > MaxQueueBytes) return false;
            Directory.CreateDirectory(SuiteLicenseChecker.DataFolder);
            // Writing to a uniquely named temp file and then replacing or moving it means a reader
            // sees either the old or the new complete queue. The finally block removes the temp
            // file if the write or the swap fails.
            string tmp = QueuePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, json1, new UTF8Encoding(false));
                // Replace/rename แบบอะตอม กัน crash กลางเขียน
                if (File.Exists(QueuePath))
                    File.Replace(tmp, QueuePath, null);
                else
                    File.Move(tmp, QueuePath);
                return true;
            }
            finally
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
        catch { return false; }
    }

    private static bool EnqueueLocked(string product, Dictionary<string, long> counters)
    {
        if (counters == null || counters.Count == 0) return false;
        // Keys that are empty or longer than 200 characters, and values outside 1..100000, are
        // dropped. For example, {a:5, b:0, c:150000} keeps only a:5, and if nothing survives no
        // batch is added.
        Dictionary<string, long> clean = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, long> kv in counters)
        {
            if (string.IsNullOrEmpty(kv.Key) || kv.Key.Length > 200) continue;
            if (kv.Value <= 0 || kv.Value > 100000L) continue;
            clean[kv.Key] = kv.Value;
        }
        if (clean.Count == 0) return false;
        List<StatBatch> queue = LoadQueueLocked();
        // Batches are appended at the end, so list order is oldest first; PeekLocked and the FIFO
        // trim depend on that.
        queue.Add(new StatBatch { id = Guid.NewGuid().ToString("N"), product = product, at = LicenseFormat.NowUnix(), stats = clean });
        return SaveQueueLocked(queue);
    }

    private static StatBatch PeekLocked(string product)
    {
        List<StatBatch> queue = LoadQueueLocked();
        for (int i = 0; i < queue.Count; i++)
        {
            StatBatch b = queue[i];
            if (b == null) continue;
            if (string.Equals(b.product, product, StringComparison.OrdinalIgnoreCase)
                && b.stats != null && b.stats.Count > 0 && !string.IsNullOrEmpty(b.id))
                return b;
        }
        return null; // ไม่มี batch
    }

    /// <summary>
    /// ตัวนับความเสี่ยงสุขภาพ — ล้วนตัวนับ:
    /// care_disk_risk / care_disk_hot / care_temp_high / care_batt_low /
    /// care_sys_err_24h / care_wu_reboot
    /// </summary>
    private static Dictionary<string, long> CollectHealthCounters()
    {
        // Only problems are recorded: each counter is added only when positive, and each probe has
        // its own try so one failing sensor does not lose the others.
        Dictionary<string, long> c = new Dictionary<string, long>(StringComparer.Ordinal);
        // lock typeof(Sampler) กันอ่านสุขภาพดิสก์พร้อมกับ Sampler
        try
        {
            Dictionary<string, DiskHealthSnapshot> h;
            lock (typeof(Sampler)) { h = HardwareSensors.GetDiskHealth(); }
            int risk = 0, hot = 0;
            foreach (DiskHealthSnapshot s in h.Values)
            {
                // Counts a disk as at risk when its Health equals either of the two listed labels,
                // and as hot at 60 °C or above.
                if (s.Health == "เสี่ยงเสีย" || s.Health == "ควรตรวจสอบ") risk++;
                if (s.TempC.HasValue && s.TempC.Value >= 60) hot++;
            }
            if (risk > 0) c["care_disk_risk"] = risk;
            if (hot > 0) c["care_disk_hot"] = hot;
        }
        catch { }
        // Flags a system temperature of 85 °C or above, and a present battery whose health is
        // below 60 percent.
        try { double? t = HardwareSensors.ReadSystemTempC(); if (t.HasValue && t.Value >= 85) c["care_temp_high"] = 1; } catch { }
        try { BatterySnapshot b = HardwareSensors.ReadBattery(); if (b.Present && b.HealthPercent.HasValue && b.HealthPercent.Value < 60) c["care_batt_low"] = 1; } catch { }
        try
        {
            using (EventLog sys = new EventLog("System"))
            {
                // นับ error ใน System log ช่วง 24 ชม. ล่าสุด (สแกนไม่เกิน 500 รายการ)
                int err24 = 0, n = sys.Entries.Count, scanned2 = 0;
                DateTime since = DateTime.Now.AddDays(-1);
                // Walks backwards from the newest entry and stops at the first entry older than 24
                // hours or after 500 entries, so at most 500 errors are counted.
                for (int i = n - 1; i >= 0 && scanned2 < 500; i--, scanned2++)
                {
                    EventLogEntry ev = sys.Entries[i];
                    if (ev.TimeGenerated < since) break;
                    if (ev.EntryType == EventLogEntryType.Error) err24++;
                }
                if (err24 > 0) c["care_sys_err_24h"] = Math.Min(err24, 500);
            }
        }
        catch { }
        try
        {
            // Opens the 64-bit registry view regardless of process bitness. The mere existence of
            // the key sets care_wu_reboot.
            using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey cur = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            {
                if (cur != null) c["care_wu_reboot"] = 1;
            }
        }
        catch { }
        return c;
    }

    /// <summary>
    /// รายการเครื่องพิมพ์ที่รายงาน (สูงสุด 40 เครื่อง):
    /// n ชื่อคิว, m ชื่อไดรเวอร์ที่ใช้รายงาน, p ชนิดพอร์ต (USB/LAN/WSD/แชร์/อื่น ๆ),
    /// o DriverOrigin.Code, ov vendor, d ชื่อไดรเวอร์, s สถานะภาษาไทย,
    /// bad = มีปัญหา (ออฟไลน์/พักพิมพ์/error/เสี่ยง/วิกฤต), v = เครื่องพิมพ์เสมือน
    /// </summary>
    private static List<HeartbeatPrinter> CollectPrinters()
    {
        // Entries without a name are skipped and at most 40 printers are returned. A null list
        // from PrinterService yields an empty list.
        List<HeartbeatPrinter> list = new List<HeartbeatPrinter>();
        List<DriverAnalysis> drivers;
        List<PrinterInfo> raw = PrinterService.GetPrinters(out drivers);
        if (raw == null) return list;
        foreach (PrinterInfo p in raw)
        {
            if (p == null || string.IsNullOrEmpty(p.Name)) continue;
            DriverOriginInfo origin = DriverOriginInfo.For(p);
            // ชื่อชนิดพอร์ตแบบอ่านง่าย
            string portTH = p.PortKind == PortKind.Usb ? "USB"
                : p.PortKind == PortKind.TcpIp ? "LAN"
                : p.PortKind == PortKind.Wsd ? "WSD"
                : p.PortKind == PortKind.SharedNetwork ? "แชร์"
                : "อื่น ๆ";
            // ใช้ชื่อไดรเวอร์จริงเมื่อเป็นไดรเวอร์ผู้ผลิตหรือไม่ตรงรุ่น มิฉะนั้นใช้ชื่อคิว
            string realDriver = (p.Driver != null && origin != null
                && (origin.Kind == DriverOriginKind.Manufacturer || origin.Kind == DriverOriginKind.Mismatch)
                && !string.IsNullOrEmpty(p.Driver.DriverName)) ? p.Driver.DriverName : p.Name;
            // Virtual printers are never marked bad. Other printers are bad when offline, paused,
            // in an error state above 2, or at warning or critical health.
            bool bad = !p.IsVirtualPrinter && (p.IsWorkOffline || p.IsPaused
                || p.DetectedErrorState > 2 || p.Health == HealthSeverity.Critical || p.Health == HealthSeverity.Warning);
            // ใช้สถานะภาษาไทยที่มี ถ้าไม่มีสรุปจาก bad
            string statusTH = !string.IsNullOrWhiteSpace(p.StatusTextThai) ? p.StatusTextThai
                : bad ? (p.IsWorkOffline ? "ออฟไลน์" : p.IsPaused ? "พักการพิมพ์" : "มีปัญหา")
                : "พร้อมใช้งาน";
            // d takes the driver name from the driver analysis when present, otherwise the
            // printer's own DriverName. o falls back to unknown when no origin is found.
            list.Add(new HeartbeatPrinter
            {
                n = p.Name,
                m = realDriver,
                p = portTH,
                o = origin != null ? origin.Code : "unknown",
                ov = origin != null ? origin.Vendor : null,
                d = p.Driver != null ? p.Driver.DriverName : p.DriverName,
                s = statusTH,
                bad = bad,
                v = p.IsVirtualPrinter // เครื่องพิมพ์เสมือน ไม่นับเป็นปัญหา
            });
            // Checked after adding, so the 40th printer is included before the loop stops.
            if (list.Count >= 40) break;
        }
        return list;
    }
}

/// <summary>
/// The customer's consent to send history to the shop, held as the two files SuiteDiagnostics
/// reads: Preference for sharing at all and network-diagnostics.enabled for the network details.
/// With neither file nothing is sent.
/// </summary>
internal sealed class HistorySession : IDisposable
{
    internal static string Preference
    {
        get { return Path.Combine(SuiteLicenseChecker.DataFolder, "history-sharing.enabled"); }
    }
    private static string NetworkFile
    {
        get { return Path.Combine(SuiteLicenseChecker.DataFolder, "network-diagnostics.enabled"); }
    }
    internal bool Enabled { get { return SuiteDiagnostics.ShareEnabled; } }
    internal bool NetworkEnabled { get { return SuiteDiagnostics.NetworkEnabled; } }
    internal void Enable(bool on) { Set(Preference, on); }
    internal void SetNetwork(bool on) { Set(NetworkFile, on); }
    private static void Set(string path, bool on)
    {
        if (!on) { if (File.Exists(path)) File.Delete(path); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, DateTime.UtcNow.ToString("o"));
    }
    /// <summary>Holds no resource; the hub disposes it with its other parts.</summary>
    public void Dispose() { }
}
