/*
 * Inventories attached USB volumes through WMI's chain from disk to partition to logical disk,
 * with DriveInfo adding removable volumes that WMI missed. Successive inventories are diffed by
 * root plus serial to find arrivals. A per-instance debounce drops repeat arrivals of the same
 * drive within five seconds, and the drive's used bytes pick a quick or full scan. Top-level
 * folders marked both Hidden and System are collected with any same-named root .lnk, and repair
 * quarantines that shortcut before clearing the two flags. VirusTotalClient hands hash lookups to
 * one background thread that keeps per-minute and per-day limits, shares a lock-guarded queue,
 * cache and counters with callers, and keeps answers for seven days in a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace UsbGuard
{
    public class UsbMonitorAndRepair
    {
        // 5-second debounce per drive root + serial pair
        private readonly object _debounceGate = new object();
        /// <summary>
        /// Holds the last accepted arrival time for each normalized key; it is read and written
        /// only under _debounceGate, and entries are never removed.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastArrivals = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true when the same drive arrived less than five seconds after the last accepted
        /// arrival, and false otherwise, recording the time only in the false case.
        /// </summary>
        public bool ShouldDebounceArrival(string driveRoot, string serial, DateTime utcNow)
        {
            // Drops the trailing backslash and upper-cases the root, so "e:\" with serial "ABC"
            // becomes "E:|ABC"; null root or serial count as empty.
            string key = (driveRoot ?? "").TrimEnd('\\').ToUpperInvariant() + "|" + (serial ?? "");
            lock (_debounceGate)
            {
                if (_lastArrivals.TryGetValue(key, out DateTime last))
                {
                    // A debounced arrival leaves the stored time unchanged, so arrivals at 0 s, 3
                    // s and 6 s give false, true, false: 6 - 0 is not below 5.
                    if ((utcNow - last).TotalSeconds < 5.0)
                        return true; // Debounced
                }
                _lastArrivals[key] = utcNow;
                return false; // Not debounced
            }
        }

        /// <summary>Large USB threshold = 32 GiB (34,359,738,368 bytes).</summary>
        public const long LargeUsbThresholdBytes = 32L * 1024 * 1024 * 1024;

        // Drive-arrival detection — diffs previous vs current inventory, keyed by drive root + serial.
        public static List<UsbDriveInfo> FindNewlyArrivedDrives(List<UsbDriveInfo> previous, List<UsbDriveInfo> current)
        {
            // Returns drives in current whose root-plus-serial key was absent from previous; a
            // null current yields an empty list.
            List<UsbDriveInfo> added = new List<UsbDriveInfo>();
            if (current == null) return added;

            HashSet<string> oldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null previous leaves oldKeys empty, so every non-null current drive counts as
            // newly arrived.
            if (previous != null)
            {
                foreach (UsbDriveInfo pu in previous)
                {
                    if (pu != null)
                        oldKeys.Add((pu.DriveRoot ?? "").TrimEnd('\\') + "|" + (pu.SerialNumber ?? ""));
                }
            }

            foreach (UsbDriveInfo cu in current)
            {
                if (cu == null) continue;
                // Builds the key the same way as for previous, case-insensitively, so "E:\" and
                // "e:" with one serial match; duplicates within current are each added.
                string key = (cu.DriveRoot ?? "").TrimEnd('\\') + "|" + (cu.SerialNumber ?? "");
                if (!oldKeys.Contains(key))
                    added.Add(cu);
            }
            return added;
        }

        // Auto Shield USB scan mode: large drives => UsbFastGuard; small drives => UsbAutoFull.
        public static ScanMode PickAutoScanMode(UsbDriveInfo drive)
        {
            // Compares used bytes rather than capacity, and strictly: a drive with exactly 32 GiB
            // used still gets UsbAutoFull, as does a null drive.
            if (drive != null && drive.UsedBytes > LargeUsbThresholdBytes)
                return ScanMode.UsbFastGuard;
            return ScanMode.UsbAutoFull;
        }

        // Inventory USB drives (WMI Win32_DiskDrive plus removable-drive fallback via DriveInfo).
        public static List<UsbDriveInfo> GetConnectedUsbDrives()
        {
            // Keyed by drive root, so a volume reached through several WMI paths, or again by the
            // fallback, keeps only one entry.
            Dictionary<string, UsbDriveInfo> map = new Dictionary<string, UsbDriveInfo>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Any WMI failure is swallowed by the empty catch below, so the DriveInfo fallback
                // still runs and the method never throws.
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT DeviceID, InterfaceType, Model, SerialNumber, PNPDeviceID FROM Win32_DiskDrive WHERE InterfaceType='USB'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        using (mo)
                    {
                        string diskID = Convert.ToString(mo["DeviceID"]);
                        string model = Convert.ToString(mo["Model"] ?? "USB Drive").Trim();
                        // Uses the PNP device ID when the disk reports no serial, and an empty
                        // string when neither exists.
                        string serial = Convert.ToString(mo["SerialNumber"] ?? mo["PNPDeviceID"] ?? "").Trim();

                        // Backslashes in the disk ID are doubled because the ID sits inside a
                        // quoted WQL string literal.
                        string query = "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + diskID.Replace("\\", "\\\\") + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition";
                        using (ManagementObjectSearcher partSearcher = new ManagementObjectSearcher(query))
                        {
                        foreach (ManagementObject part in partSearcher.Get())
                        {
                            using (part)
                            {
                            string partID = Convert.ToString(part["DeviceID"]);
                            string logicalQuery = "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partID + "'} WHERE AssocClass=Win32_LogicalDiskToPartition";
                            using (ManagementObjectSearcher logicalSearcher = new ManagementObjectSearcher(logicalQuery))
                            {
                            foreach (ManagementObject logical in logicalSearcher.Get())
                            {
                                using (logical)
                                {
                                string deviceId = Convert.ToString(logical["DeviceID"]);
                                if (string.IsNullOrEmpty(deviceId)) continue;

                                // WMI logical disk IDs come without a trailing separator, so one
                                // is appended to match DriveInfo.Name roots such as "E:\".
                                string driveRoot = deviceId.EndsWith("\\") ? deviceId : deviceId + "\\";
                                // The true flag only allows IsFixedUsbDisk; BuildDriveInfo sets it
                                // only if Windows also reports the volume as Fixed.
                                UsbDriveInfo info = BuildDriveInfo(driveRoot, model, serial, true);
                                if (info != null)
                                    map[driveRoot] = info;
                                }
                            }
                            }
                            }
                        }
                        }
                    }
                    }
                }
            }
            catch
            {
            }

            // Fallback inventory: removable volumes detected by DriveInfo
            try
            {
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    // Only ready removable volumes are considered; fixed USB disks appear only
                    // through the WMI pass above.
                    if (di.DriveType == DriveType.Removable && di.IsReady)
                    {
                        string root = di.Name;
                        if (!map.ContainsKey(root))
                        {
                            // Without WMI data, the root minus its backslash, such as "F:", stands
                            // in as the serial, so the same letter with another stick gives the
                            // same key.
                            UsbDriveInfo info = BuildDriveInfo(root, "Removable USB Drive", root.TrimEnd('\\'), false);
                            if (info != null)
                                map[root] = info;
                        }
                        else
                        {
                            // A volume found by WMI that DriveInfo also lists as removable has its
                            // fixed-disk flag cleared.
                            map[root].IsFixedUsbDisk = false; // Confirmed removable physical type
                        }
                    }
                }
            }
            catch
            {
            }

            List<UsbDriveInfo> list = new List<UsbDriveInfo>(map.Values);
            // Sorted by root so callers get a stable order, such as "E:\" before "F:\".
            list.Sort((a, b) => string.Compare(a.DriveRoot, b.DriveRoot, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// Reads the volume through DriveInfo and returns null if it is not ready or any property
        /// read throws, so callers just skip it.
        /// </summary>
        private static UsbDriveInfo BuildDriveInfo(string root, string model, string serial, bool isFixedUsb)
        {
            try
            {
                DriveInfo di = new DriveInfo(root);
                if (!di.IsReady) return null;

                UsbDriveInfo info = new UsbDriveInfo();
                info.DriveRoot = di.Name;
                info.VolumeLabel = string.IsNullOrEmpty(di.VolumeLabel) ? "USB Drive" : di.VolumeLabel;
                info.FileSystem = di.DriveFormat;
                info.TotalBytes = di.TotalSize;
                info.FreeBytes = di.AvailableFreeSpace;
                // Clamped at zero in case free space exceeds total size.
                info.UsedBytes = Math.Max(0L, di.TotalSize - di.AvailableFreeSpace);
                info.Model = model;
                // An empty serial falls back to the root without its backslash, matching the
                // fallback inventory's key.
                info.SerialNumber = string.IsNullOrEmpty(serial) ? di.Name.TrimEnd('\\') : serial;
                info.IsFixedUsbDisk = isFixedUsb && di.DriveType == DriveType.Fixed;
                // The trusted flag is looked up by the final serial, so fallback drives are looked
                // up by drive letter.
                info.IsTrusted = SettingsStore.IsTrustedUsb(info.SerialNumber);
                return info;
            }
            catch
            {
                return null;
            }
        }

        // USB autorun hidden folder detection
        public static List<HiddenFolderItem> FindHiddenUsbFolders(string driveRoot)
        {
            // Returns an empty list for a null, empty or missing root; only the root's direct
            // subfolders are examined.
            List<HiddenFolderItem> items = new List<HiddenFolderItem>();
            if (string.IsNullOrEmpty(driveRoot) || !Directory.Exists(driveRoot)) return items;

            try
            {
                string[] dirs = Directory.GetDirectories(driveRoot);
                foreach (string dir in dirs)
                {
                    string name = Path.GetFileName(dir);
                    if (string.IsNullOrEmpty(name)) continue;

                    // Windows housekeeping folders are skipped, since they are often Hidden and
                    // System themselves.
                    if (string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "RECYCLER", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "FOUND.000", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    FileAttributes attrs;
                    // A folder whose attributes cannot be read is skipped rather than ending the
                    // scan.
                    try { attrs = File.GetAttributes(dir); } catch { continue; }

                    // Both flags must be set; a folder that is only Hidden is not reported.
                    if ((attrs & FileAttributes.Hidden) != 0 && (attrs & FileAttributes.System) != 0)
                    {
                        HiddenFolderItem item = new HiddenFolderItem();
                        item.FolderPath = dir;
                        item.FolderName = name;

                        // A shortcut counts as paired only if it sits at the drive root with the
                        // folder's exact name plus ".lnk", such as "Photos" and "Photos.lnk".
                        string lnkPath = Path.Combine(driveRoot, name + ".lnk");
                        if (File.Exists(lnkPath))
                        {
                            item.PairedLnkPath = lnkPath;
                        }
                        items.Add(item);
                    }
                }
            }
            catch
            {
            }
            // An exception after enumeration started returns the items collected so far, not an
            // empty list.
            return items;
        }

        // Restore hidden folders & quarantine suspicious decoy shortcut files
        public static int RepairHiddenFolders(List<HiddenFolderItem> items, QuarantineVault vault)
        {
            // Only items with Selected set are processed; the return value counts folders made
            // visible, not shortcuts quarantined.
            if (items == null) return 0;
            int repaired = 0;

            foreach (HiddenFolderItem item in items)
            {
                // Skips null items, unselected items and items without a folder path.
                if (item == null || !item.Selected || string.IsNullOrEmpty(item.FolderPath)) continue;

                try
                {
                    // Quarantine paired decoy .lnk
                    if (!string.IsNullOrEmpty(item.PairedLnkPath) && File.Exists(item.PairedLnkPath) && vault != null)
                    {
                        // The shortcut is quarantined under a synthetic malicious scan result, so
                        // the vault records the rule ID and the folder name.
                        FileScanResult scanResult = new FileScanResult();
                        scanResult.FilePath = item.PairedLnkPath;
                        scanResult.FileName = Path.GetFileName(item.PairedLnkPath);
                        scanResult.Verdict = ThreatVerdict.Malicious;

                        LayerFinding finding = new LayerFinding();
                        finding.Layer = LayerId.Layer1UsbHeuristics;
                        finding.RuleId = "USB.HiddenFolderDecoyLnk";
                        finding.Verdict = ThreatVerdict.Malicious;
                        finding.Title = "Decoy .lnk paired with hidden USB folder";
                        finding.Detail = item.FolderName;
                        scanResult.Findings.Add(finding);

                        // The shortcut is handled before the folder is unhidden; if quarantining
                        // throws, the catch below skips unhiding that folder too.
                        vault.QuarantineFile(item.PairedLnkPath, scanResult, "");
                    }

                    // Restore folder visibility
                    if (Directory.Exists(item.FolderPath))
                    {
                        // A null vault skips quarantine, but the folder is still unhidden here.
                        FileAttributes attrs = File.GetAttributes(item.FolderPath);
                        // Only Hidden and System are cleared; ReadOnly, Archive and the other
                        // flags are kept.
                        FileAttributes newAttrs = attrs & ~FileAttributes.Hidden & ~FileAttributes.System;
                        // If clearing leaves no flags at all, Directory is written instead of a
                        // zero attribute value.
                        if (newAttrs == 0) newAttrs = FileAttributes.Directory;

                        File.SetAttributes(item.FolderPath, newAttrs);
                        repaired++;
                    }
                }
                catch
                {
                }
            }

            if (repaired > 0)
            {
                // The statistic is recorded only for a non-zero count, and a failure there cannot
                // change the returned count.
                try { UsageStats.Add("ug_folders_repaired", repaired); } catch { }
            }
            return repaired;
        }

        /// <summary>
        /// An untrusted drive that carries the marks of a USB worm: an autorun.inf at its root, or a
        /// hidden folder with a decoy shortcut of the same name.
        /// </summary>
        public static bool IsDangerousUsb(UsbDriveInfo drive)
        {
            if (drive == null || drive.IsTrusted || string.IsNullOrEmpty(drive.DriveRoot)) return false;
            return File.Exists(Path.Combine(drive.DriveRoot, "autorun.inf")) ||
                FindHiddenUsbFolders(drive.DriveRoot).Any(h => !string.IsNullOrEmpty(h.PairedLnkPath));
        }

        /// <summary>Removes the drive's letter (mountvol X: /D), so Windows no longer mounts the volume.</summary>
        public static void RemoveLogicalDrive(UsbDriveInfo drive)
        {
            RunWindowsTool("mountvol.exe", drive.DriveRoot.TrimEnd('\\') + " /D");
        }

        /// <summary>
        /// Lets USB storage load again (USBSTOR start type 3, on demand) and has Plug and Play scan
        /// for devices, so ports whose drives were blocked or dropped come back.
        /// </summary>
        public static void RepairUsbPorts()
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\USBSTOR", true))
                if (key != null) key.SetValue("Start", 3, Microsoft.Win32.RegistryValueKind.DWord);
            RunWindowsTool("pnputil.exe", "/scan-devices");
        }

        /// <summary>Runs a Windows tool hidden and throws when it cannot start or reports failure.</summary>
        private static void RunWindowsTool(string exe, string arguments)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var proc = System.Diagnostics.Process.Start(psi))
            {
                proc.WaitForExit();
                if (proc.ExitCode != 0) throw new InvalidOperationException(exe + " " + arguments + ": exit code " + proc.ExitCode);
            }
        }
    }

    /// <summary>
    /// Must be stopped with Stop to end its worker, though the worker is a background thread and
    /// will not keep the process alive.
    /// </summary>
    public class VirusTotalClient
    {
        /// <summary>
        /// Resolved on every access, so it follows AppPaths.DbDir.
        /// </summary>
        private string CachePath => Path.Combine(AppPaths.DbDir, "vt_cache.json");
        private const int MaxPerMinute = 4; // VT public tier: 4/min
        private const int MaxPerDay = 500; // VT public tier: 500/day

        /// <summary>
        /// Guards the queue, cache, minute window and day counters, and is shared by caller threads
        /// and the worker.
        /// </summary>
        private readonly object _queueGate = new object();
        private readonly Queue<LookupJob> _queue = new Queue<LookupJob>();
        /// <summary>
        /// Wakes the worker when a job is queued or Stop is called; the worker also polls every 500
        /// ms.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        /// <summary>
        /// Holds the times of requests sent in the last 60 seconds, oldest first.
        /// </summary>
        private readonly List<DateTime> _minuteWindow = new List<DateTime>();
        private readonly Dictionary<string, CachedEntry> _cache = new Dictionary<string, CachedEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly string _endpointPrefix;
        /// <summary>
        /// The UTC date the day counter belongs to; when the date changes, the counter resets to
        /// zero.
        /// </summary>
        private DateTime _dayStartUtc = DateTime.UtcNow.Date;
        private int _dayCount;
        private volatile bool _running = true;
        private Thread _worker;

        public VirusTotalClient() : this("https://www.virustotal.com/api/v3/files/")
        {
        }

        public VirusTotalClient(string endpointPrefix)
        {
            _endpointPrefix = endpointPrefix;
            // The disk cache is loaded before the worker starts, so the first job already sees the
            // stored answers.
            LoadCache();

            _worker = new Thread(WorkerLoop);
            _worker.IsBackground = true;
            _worker.Start();
        }

        public VirusTotalResult TryGetCached(string sha256)
        {
            // Hash matching ignores case; entries older than 604,800 seconds (seven days) or with
            // a negative age are treated as misses.
            if (string.IsNullOrEmpty(sha256)) return null;
            lock (_queueGate)
            {
                if (_cache.TryGetValue(sha256, out CachedEntry ce) && ce != null && ce.Result != null)
                {
                    long age = LicenseFormat.NowUnix() - ce.StoredUnix;
                    // An entry stored 100 seconds ago is returned, while an eight-day-old one
                    // returns null but stays in memory until the next save prunes it.
                    if (age >= 0 && age <= (7 * 24 * 3600)) return ce.Result;
                }
            }
            return null;
        }

        public void EnqueueLookup(string filePath, string sha256, string apiKey, Action<string, VirusTotalResult> onCompleted)
        {
            // Requests without a hash, key or callback are dropped silently, with no callback.
            if (string.IsNullOrEmpty(sha256) || string.IsNullOrEmpty(apiKey) || onCompleted == null) return;

            VirusTotalResult cached = TryGetCached(sha256);
            if (cached != null)
            {
                // Even a cache hit calls back on a thread-pool thread, so the caller never gets
                // its callback during this call.
                ThreadPool.QueueUserWorkItem(_ => onCompleted(filePath, cached));
                return;
            }

            lock (_queueGate)
            {
                _queue.Enqueue(new LookupJob
                {
                    FilePath = filePath,
                    Sha256 = sha256.ToLowerInvariant(),
                    ApiKey = apiKey,
                    Callback = onCompleted
                });
            }
            // Set after the lock is released, so the woken worker can take the lock at once.
            _signal.Set();
        }

        public void Stop()
        {
            // Jobs still queued when the loop exits get no callback.
            _running = false;
            try { _signal.Set(); } catch { }
        }

        private void WorkerLoop()
        {
            while (_running)
            {
                LookupJob job = null;
                lock (_queueGate)
                {
                    // Only one job is taken at a time, and the network call runs outside the lock
                    // so callers can keep queuing.
                    if (_queue.Count > 0) job = _queue.Dequeue();
                }

                if (job == null)
                {
                    _signal.WaitOne(500);
                    continue;
                }

                // Checked again because an earlier job for the same hash may have filled the cache
                // after this one was queued.
                VirusTotalResult cachedAgain = TryGetCached(job.Sha256);
                if (cachedAgain != null)
                {
                    SafeCallback(job, cachedAgain);
                    continue;
                }

                if (!WaitRateLimitSlot())
                {
                    // A false result reports the daily-quota error to the caller and moves on to
                    // the next job.
                    SafeCallback(job, new VirusTotalResult { Error = "Daily VirusTotal quota (500/day) reached" });
                    continue;
                }

                VirusTotalResult res = QueryHash(job.Sha256, job.ApiKey);
                // Only results without an error are cached, so a not-found answer is stored for
                // seven days, while network or parse failures are retried on the next lookup.
                if (string.IsNullOrEmpty(res.Error))
                {
                    SaveCacheEntry(job.Sha256, res);
                }
                SafeCallback(job, res);
            }
        }

        /// <summary>
        /// Blocks until a request slot is free within both limits and returns true after counting
        /// it, or false when the daily count is spent or the client stops.
        /// </summary>
        private bool WaitRateLimitSlot()
        {
            while (_running)
            {
                int waitMs = 0;
                lock (_queueGate)
                {
                    DateTime now = DateTime.UtcNow;
                    if (now.Date != _dayStartUtc)
                    {
                        _dayStartUtc = now.Date;
                        _dayCount = 0;
                    }

                    if (_dayCount >= 500) return false;

                    // Sliding window: timestamps 60 seconds old or older are dropped before
                    // counting.
                    _minuteWindow.RemoveAll(t => (now - t).TotalSeconds >= 60.0);

                    if (_minuteWindow.Count < 4)
                    {
                        _minuteWindow.Add(now);
                        _dayCount++;
                        return true;
                    }

                    // Example: requests at 0, 10, 20 and 30 s leave the window full at 40 s;
                    // elapsed is 40, so waitMs is 20,500, with a 250 ms floor.
                    double elapsedSinceFirst = (now - _minuteWindow[0]).TotalSeconds;
                    waitMs = (int)((60.5 - elapsedSinceFirst) * 1000.0);
                    if (waitMs < 250) waitMs = 250;
                }
                // Sleeps outside the lock for at most one second, then rechecks, so Stop and a UTC
                // date change are noticed within a second.
                Thread.Sleep(Math.Min(waitMs, 1000));
            }
            return false;
        }

        private VirusTotalResult QueryHash(string sha256, string apiKey)
        {
            LicenseManager.EnsureTls();
            try
            {
                // The hash is URL-escaped and appended to the endpoint prefix, and the API key
                // goes in the x-apikey header.
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_endpointPrefix + Uri.EscapeDataString(sha256));
                req.Method = "GET";
                req.Headers["x-apikey"] = apiKey;
                // Both the connect and the read-write timeout are 12 seconds, so one stalled
                // request holds up the queue for about that long at most.
                req.Timeout = 12000;
                req.ReadWriteTimeout = 12000;

                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    string body = reader.ReadToEnd();
                    return ParseVtResponse(sha256, body);
                }
            }
            catch (System.Net.WebException wex)
            {
                var httpResp = wex.Response as System.Net.HttpWebResponse;
                try
                {
                    // A 404 means the service has no record of the hash; it returns Found false
                    // with a permalink and no error, so it is cached.
                    if (httpResp != null && httpResp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return new VirusTotalResult { Found = false, Permalink = "https://www.virustotal.com/gui/file/" + sha256 };
                    }
                }
                finally { if (httpResp != null) httpResp.Dispose(); }
                // Any other HTTP or network failure returns only the message as Error; the error
                // response is disposed in the finally block above.
                return new VirusTotalResult { Error = wex.Message };
            }
            catch (Exception ex)
            {
                return new VirusTotalResult { Error = ex.Message };
            }
        }

        /// <summary>
        /// Walks data, attributes and last_analysis_stats in the returned JSON; a missing level
        /// leaves the counts at their defaults with Found still true.
        /// </summary>
        private static VirusTotalResult ParseVtResponse(string sha256, string json)
        {
            VirusTotalResult r = new VirusTotalResult();
            r.Found = true;
            r.Permalink = "https://www.virustotal.com/gui/file/" + sha256;

            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var root = ser.Deserialize<Dictionary<string, object>>(json);
                if (root != null && root.ContainsKey("data"))
                {
                    var data = root["data"] as Dictionary<string, object>;
                    if (data != null && data.ContainsKey("attributes"))
                    {
                        var attrs = data["attributes"] as Dictionary<string, object>;
                        if (attrs != null && attrs.ContainsKey("last_analysis_stats"))
                        {
                            var stats = attrs["last_analysis_stats"] as Dictionary<string, object>;
                            if (stats != null)
                            {
                                // Convert.ToInt32 accepts the numeric types the serializer
                                // produces for JSON numbers.
                                if (stats.ContainsKey("malicious")) r.MaliciousCount = Convert.ToInt32(stats["malicious"]);
                                if (stats.ContainsKey("suspicious")) r.SuspiciousCount = Convert.ToInt32(stats["suspicious"]);
                                if (stats.ContainsKey("harmless")) r.HarmlessCount = Convert.ToInt32(stats["harmless"]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure keeps Found true and the permalink but sets Error, so the result
                // is sent to the callback without being cached.
                r.Error = ex.Message;
            }
            return r;
        }

        private static void SafeCallback(LookupJob job, VirusTotalResult res)
        {
            // Exceptions from the caller's callback are swallowed so the worker thread survives
            // them.
            try { job.Callback(job.FilePath, res); } catch { }
        }

        // VT response cache entry — stored result plus cached-at time.
        private class CachedEntry
        {
            /// <summary>
            /// Seconds from LicenseFormat.NowUnix, compared against the 604,800-second limit.
            /// </summary>
            public long StoredUnix;
            public VirusTotalResult Result;
        }

        /// <summary>
        /// A missing or unreadable cache file is ignored and the client starts with an empty cache;
        /// loaded entries of any age are kept, and reads filter them by age.
        /// </summary>
        private void LoadCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // The file maps hash strings to entries, and the public fields let
                    // JavaScriptSerializer rebuild CachedEntry objects.
                    var loaded = ser.Deserialize<Dictionary<string, CachedEntry>>(File.ReadAllText(CachePath, System.Text.Encoding.UTF8));
                    if (loaded != null)
                    {
                        lock (_queueGate)
                        {
                            foreach (var kv in loaded) _cache[kv.Key] = kv.Value;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds or replaces the entry, prunes entries older than seven days or null, then rewrites
        /// the whole file, all under the shared lock.
        /// </summary>
        private void SaveCacheEntry(string sha256, VirusTotalResult res)
        {
            lock (_queueGate)
            {
                long now = LicenseFormat.NowUnix();
                _cache[sha256] = new CachedEntry { StoredUnix = now, Result = res };
                var stale = new List<string>();
                foreach (var kv in _cache)
                {
                    // The limit is strictly greater than seven days, matching TryGetCached, which
                    // still returns an entry that is exactly seven days old.
                    if (kv.Value == null || (now - kv.Value.StoredUnix) > (7L * 24 * 3600))
                        stale.Add(kv.Key);
                }
                foreach (string s in stale) _cache.Remove(s);

                try
                {
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // The file is written while the lock is held, so callers checking the cache
                    // wait for the write; a failed write leaves the in-memory cache updated.
                    AppPaths.WriteAllTextAtomic(CachePath, ser.Serialize(_cache));
                }
                catch { }
            }
        }

        /// <summary>
        /// Each job carries its own API key and callback, so callers with different keys can share
        /// one queue.
        /// </summary>
        private class LookupJob
        {
            public string FilePath;
            public string Sha256;
            public string ApiKey;
            public Action<string, VirusTotalResult> Callback;
        }
    }
}
