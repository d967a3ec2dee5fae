/*
 * Downloads, verifies and installs signed updates of the running executable, then confirms the new
 * build started or puts the old one back. HandleOffer checks an offer's version and signature and
 * starts a background download. The download tries each server URL in turn, checks size, SHA-256
 * and signature again, and publishes the file as the staged update under Gate.
 * TryTriggerSilentUpdateIfReady, or a direct ApplyUpdateNow call, later re-verifies the staged
 * file from one open handle, renames the running exe to .old, writes the new bytes in its place
 * and starts it. The new process calls HandlePostUpdateStartup, and the healthy.txt marker it
 * writes is the only signal the old process waits for. A running scan blocks every swap, and
 * silent swaps also need the user to be idle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UsbGuard
{
    /// <summary>
    /// Background update checker + silent installer.
    ///
    /// Design:
    /// - HandleOffer is called when the server returns an update offer.
    /// - Downloads asynchronously to the update folder on a background thread.
    /// - Once download completes the offer is RUN-GATED: nothing swaps while a scan is in
    ///   progress (SetScanBusy) or while the user is actively using the PC.
    ///   In that case the offer is deferred silently (staged file stays valid) and re-checked
    ///   via TryTriggerSilentUpdateIfReady().
    /// - Swap: current EXE is copied to &lt;name&gt;.old, the new EXE replaces it, the new process is
    ///   launched with --updated-from &lt;oldVersion&gt;. The new process writes healthy.txt once it
    ///   has started; the old process watches for that file and exits. If it does not
    ///   appear within 60s the new process is killed and &lt;name&gt;.old is restored.
    ///
    /// The server must offer a GET /api/update/download?v=&amp;app= producing the file; its
    /// sha256 and size are bound to the release by a signed payload (<see cref="UpdateSigning"/>).
    /// </summary>
    public static class AppUpdater
    {
        /// <summary>
        /// How long the old process polls for the healthy marker before it kills the new process
        /// and restores the backup.
        /// </summary>
        private const int HealthyWaitSeconds = 60;
        // user counts as "active" if input within this many seconds → never swap mid-use
        private const int UserIdleSeconds = 120;

        // ---------- state ----------
        private static readonly object Gate = new object();
        private static volatile bool _scanBusy;      // a scan is running → no swap
        /// <summary>
        /// Set under Gate by HandleOffer and cleared in DownloadOffer's finally, so only one
        /// download runs at a time; an offer that arrives meanwhile is dropped, not queued.
        /// </summary>
        private static volatile bool _downloading;
        /// <summary>
        /// The six staged fields are written together under Gate once a download verifies, and
        /// ApplyUpdateNow reads them together under Gate, so a swap never mixes values from two
        /// offers.
        /// </summary>
        private static string _stagedVersion;          // verified & ready to install
        private static string _stagedPath;              // full path of verified installer
        private static string _stagedSha;               // sha256 the file is bound to
        private static long _stagedSize;                // declared size of the file
        private static bool _stagedRollback;            // intentional rollback offer
        private static string _stagedSig;               // signature over the payload
        /// <summary>
        /// Claimed under Gate by TryTriggerSilentUpdateIfReady and cleared in its worker's finally,
        /// so two silent swaps cannot overlap.
        /// </summary>
        private static volatile bool _swapping;

        /// <summary>Raised when a downloaded update has been verified and staged.</summary>
        public static event EventHandler UpdateReady;

        /// <summary>
        /// Invoked (on the updater thread) right before ApplyUpdateNow spawns the new process.
        /// The host uses this to release its single-instance lock so the new process can
        /// acquire it. Unset → no-op.
        /// </summary>
        public static Action BeforeSpawnReleaseLock;

        /// <summary>
        /// Invoked (on the updater thread) after a silent update confirmed the new process is
        /// healthy (healthy.txt present). The host uses this to close its own UI loop so the
        /// old process exits. Unset → no-op.
        /// </summary>
        public static Action OnSwapSucceededExit;

        /// <summary>Current installed version (assembly version major.minor.build).</summary>
        public static string CurrentVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
            }
        }

        /// <summary>
        /// Read under Gate so callers see the value the download thread last published.
        /// </summary>
        public static string StagedVersion { get { lock (Gate) return _stagedVersion; } }

        /// <summary>
        /// The marker sits in the update folder that both the old and the new process use, so its
        /// path is the only channel between them.
        /// </summary>
        private static string OkPath { get { return Path.Combine(AppPaths.UpdateDir, "healthy.txt"); } }

        // ---------- idle / busy detection ----------

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>Called while a scan is (not) running.</summary>
        public static void SetScanBusy(bool busy) { _scanBusy = busy; }

        /// <summary>True only if it is safe to swap right now.</summary>
        public static bool CanSwapNow(bool userTriggered)
        {
            // A running scan blocks every swap, including one the user asked for.
            if (_scanBusy) return false;
            if (userTriggered) return true; // explicit install requested by the user
            // For example, 90 seconds since the last input returns false and 130 seconds returns
            // true.
            return GetSystemIdleDuration().TotalSeconds >= UserIdleSeconds;
        }

        public static TimeSpan GetSystemIdleDuration()
        {
            try
            {
                LASTINPUTINFO lii = new LASTINPUTINFO();
                // GetLastInputInfo needs cbSize set to the struct's size before the call.
                lii.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                if (GetLastInputInfo(ref lii))
                {
                    // TickCount is a signed int, so it is cast to uint to match the unsigned
                    // dwTime tick value before the subtraction.
                    uint now = unchecked((uint)Environment.TickCount);
                    uint elapsed = now - lii.dwTime; // may wrap; fine for idle measurement
                    return TimeSpan.FromMilliseconds(elapsed);
                }
            }
            catch { }
            // If the call fails or throws, idle time is reported as zero, so CanSwapNow treats the
            // user as active and silent swaps wait.
            return TimeSpan.Zero;
        }

        // ---------- version compare ----------

        private static string NormVer(string v)
        {
            if (string.IsNullOrEmpty(v)) return "0.0.0";
            string t = v.Trim().TrimStart('v', 'V');
            // keep major.minor.build only
            string[] parts = t.Split('.');
            int maj = 0, min = 0, bld = 0;
            if (parts.Length > 0) int.TryParse(parts[0], out maj);
            if (parts.Length > 1) int.TryParse(parts[1], out min);
            if (parts.Length > 2) int.TryParse(parts[2], out bld);
            return maj + "." + min + "." + bld;
        }

        private static int CompareVer(string x, string y)
        {
            // Compares numerically through Version, so "1.10.0" counts as newer than "1.9.0",
            // unlike a string comparison.
            return new Version(NormVer(x)).CompareTo(new Version(NormVer(y)));
        }

        // ---------- public API ----------

        /// <summary>Call when the server returns an update offer.</summary>
        public static void HandleOffer(UpdOffer offer)
        {
            // Offers without a version, hash or signature are ignored without any error.
            if (offer == null || string.IsNullOrEmpty(offer.v)) return;
            if (string.IsNullOrEmpty(offer.sha) || string.IsNullOrEmpty(offer.sig)) return;

            // For example, offer "1.3.0" against current "1.2.5" gives 1 and goes on; offer
            // "1.2.0" without rb is dropped.
            int cmp = CompareVer(offer.v, CurrentVersion);
            if (cmp == 0) return;                 // already on this version
            if (cmp < 0 && !offer.rb) return;      // downgrade only for signed rollback

            // The signed payload binds app id, version, hash, size and rollback flag, so changing
            // any one field of the offer makes Verify fail here before anything is downloaded.
            string payload = UpdateSigning.Payload("usb-guard", offer.v, offer.sha, offer.size, offer.rb);
            if (!UpdateSigning.Verify(payload, offer.sig, LicenseManager.PublicKeyXml))
                return;

            // The staged check and the test-and-set of _downloading share the lock, so two offers
            // arriving together cannot both start a download thread.
            lock (Gate)
            {
                // Already have this exact version staged (and file still exists) → nothing to do.
                if (_stagedVersion == offer.v && !string.IsNullOrEmpty(_stagedPath) && File.Exists(_stagedPath))
                    return;

                if (_downloading) return; // already downloading an offer
                _downloading = true;
            }

            // A background thread, so an unfinished download does not keep the process alive on
            // exit.
            var t = new Thread(() => DownloadOffer(offer)) { IsBackground = true };
            t.Start();
        }

        private static void DownloadOffer(UpdOffer offer)
        {
            try
            {
                LicenseManager.EnsureTls();
                AppPaths.EnsureDirectories();

                string[] urls = LicenseManager.ServerUrls;
                // With no server configured it returns here, and the finally still clears
                // _downloading.
                if (urls == null || urls.Length == 0) return;

                // The file is written under a .download name first, so a partial transfer never
                // carries the .exe name that staging uses; names come from the normalised version,
                // so "v1.3" gives USBGuard_1.3.0.exe.
                string tmp = Path.Combine(AppPaths.UpdateDir, "USBGuard_" + NormVer(offer.v) + ".download");
                string finalPath = Path.Combine(AppPaths.UpdateDir, "USBGuard_" + NormVer(offer.v) + ".exe");

                // URLs are tried in order and the first that yields a verified file wins; an
                // exception or a mismatch moves on to the next.
                foreach (string baseUrl in urls)
                {
                    try
                    {
                        // baseUrl is joined directly to the path, so each server entry has to end
                        // with a slash.
                        string url = baseUrl + "api/update/download?v=" + Uri.EscapeDataString(offer.v)
                            + "&app=" + Uri.EscapeDataString("usb-guard");
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                        // Both timeouts are 30 seconds, so a stalled server throws and the loop
                        // falls through to the next URL.
                        req.Timeout = 30000;
                        req.ReadWriteTimeout = 30000;
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (Stream rs = resp.GetResponseStream())
                        using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buf = new byte[65536];
                            int n;
                            while ((n = rs.Read(buf, 0, buf.Length)) > 0) fs.Write(buf, 0, n);
                        }

                        // A file that fails size, hash or signature is deleted, and the next
                        // server is tried.
                        if (!VerifyFileMatchesOffer(tmp, offer))
                        {
                            try { File.Delete(tmp); } catch { }
                            continue;
                        }

                        // move verified file into place
                        if (File.Exists(finalPath)) File.Delete(finalPath);
                        // Any earlier file for the same version is removed first, because
                        // File.Move will not overwrite an existing file.
                        File.Move(tmp, finalPath);

                        // Publishing replaces any previously staged offer, so the latest verified
                        // download is the one that gets installed.
                        lock (Gate)
                        {
                            _stagedVersion = offer.v;
                            _stagedPath = finalPath;
                            _stagedSha = offer.sha;
                            _stagedSize = offer.size;
                            _stagedRollback = offer.rb;
                            _stagedSig = offer.sig;
                        }
                        // The handler is copied to a local first; it runs on the download thread,
                        // so UI subscribers have to marshal to their own thread.
                        EventHandler h = UpdateReady;
                        if (h != null) h(null, EventArgs.Empty);
                        return;
                    }
                    catch
                    {
                        // Any failure deletes the temp file before the next URL is tried.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                        // try next URL
                    }
                }
            }
            finally { _downloading = false; }
        }

        /// <summary>
        /// Verifies the downloaded file against the offer: size, SHA-256 and the signature
        /// over the payload. The signature covers the sha, so a swapped file fails.
        /// </summary>
        private static bool VerifyFileMatchesOffer(string path, UpdOffer offer)
        {
            FileInfo fi = new FileInfo(path);
            // The length check is cheap, so it runs before hashing the whole file.
            if (!fi.Exists || fi.Length != offer.size) return false;
            string actualSha = ComputeSha256(path);
            if (!string.Equals(actualSha, offer.sha, StringComparison.OrdinalIgnoreCase)) return false;
            // The payload is rebuilt from the computed hash and the real file length, not from the
            // offer's fields, so the signature is checked against what is actually on disk.
            string payload = UpdateSigning.Payload("usb-guard", offer.v, actualSha, fi.Length, offer.rb);
            return UpdateSigning.Verify(payload, offer.sig, LicenseManager.PublicKeyXml);
        }

        private static string ComputeSha256(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // Produces 64 lowercase hex characters; callers compare ignoring case, so an
                // uppercase hash in an offer still matches.
                byte[] hash = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(64);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Starts installing the staged update (silently) on a background thread if it is safe
        /// to swap now. Returns true if the install was started.
        ///
        /// On success <see cref="OnSwapSucceededExit"/> is invoked so the host can exit.
        /// </summary>
        public static bool TryTriggerSilentUpdateIfReady()
        {
            // Returns false without starting anything when nothing is staged, when the user is not
            // idle or a scan runs, or when another swap is already in progress.
            if (string.IsNullOrEmpty(StagedVersion)) return false;
            if (!CanSwapNow(false)) return false;
            lock (Gate) { if (_swapping) return false; _swapping = true; }

            // run on its own thread; on success the host is asked to exit
            var t = new Thread(() =>
            {
                try
                {
                    string err;
                    // false marks the call as not user-triggered, so ApplyUpdateNow repeats the
                    // idle check; true makes the new process start with --tray.
                    if (ApplyUpdateNow(false, true, out err))
                    {
                        // new process is up and healthy → retire this (old) process
                        Action exit = OnSwapSucceededExit;
                        if (exit != null) exit();
                    }
                }
                finally { _swapping = false; }
            }) { IsBackground = true };
            t.Start();
            return true;
        }

        /// <summary>
        /// Performs the actual swap: current EXE → .old, staged → current, start process with
        /// --updated-from, wait for healthy.txt. On any failure rolls back.
        /// </summary>
        public static bool ApplyUpdateNow(bool userTriggered, bool startInTray, out string error)
        {
            error = null;
            // Checked again here because ApplyUpdateNow can also be called directly with
            // userTriggered true, which skips the idle rule but not the scan rule.
            if (!CanSwapNow(userTriggered))
            {
                error = "ไม่สามารถอัปเดตระหว่างกำลังสแกนไฟล์ได้";
                return false;
            }

            string staged, version, sha, sig;
            long expectedSize;
            bool expectedRollback;
            // Takes a snapshot under the lock, so a download finishing during the swap cannot
            // change which file, hash or signature is used.
            lock (Gate)
            {
                staged = _stagedPath;
                version = _stagedVersion;
                sha = _stagedSha;
                expectedSize = _stagedSize;
                expectedRollback = _stagedRollback;
                sig = _stagedSig;
            }
            if (string.IsNullOrEmpty(staged) || !File.Exists(staged))
            {
                error = "ยังไม่มีไฟล์อัปเดตพร้อมติดตั้ง";
                return false;
            }

            // The running executable is renamed to the backup name below and a new file is created
            // at this same path.
            string currentExe = Process.GetCurrentProcess().MainModule.FileName;
            string backup = currentExe + ".old";
            Process newProc = null;
            bool movedToBackup = false;
            try
            {
                // One handle with FileShare.Read is held through both the checks and the copy, so
                // no other writer can open the file between hashing and copying.
                using (FileStream stagedStream = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Size is checked before the hash is computed.
                    if (stagedStream.Length != expectedSize)
                    {
                        error = "ขนาดไฟล์อัปเดตไม่ตรง";
                        return false;
                    }

                    string actualSha;
                    using (SHA256 stagedSha = SHA256.Create())
                    {
                        byte[] hash = stagedSha.ComputeHash(stagedStream);
                        var sb = new System.Text.StringBuilder(64);
                        foreach (byte b in hash) sb.Append(b.ToString("x2"));
                        actualSha = sb.ToString();
                    }
                    if (!string.Equals(actualSha, sha, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "ค่า SHA-256 ไม่ตรง";
                        return false;
                    }

                    // Same signature check as after the download, repeated because the staged file
                    // sat on disk between download and swap.
                    string payload = UpdateSigning.Payload("usb-guard", version, actualSha, stagedStream.Length, expectedRollback);
                    if (!UpdateSigning.Verify(payload, sig, LicenseManager.PublicKeyXml))
                    {
                        error = "ลายเซ็นอัปเดตไม่ถูกต้อง";
                        return false;
                    }

                    // remove stale backup / healthy marker
                    if (File.Exists(backup)) File.Delete(backup);
                    // An old marker is deleted so the wait loop below only sees one written by
                    // this launch.
                    if (File.Exists(OkPath)) File.Delete(OkPath);

                    // current → .old
                    File.Move(currentExe, backup);
                    movedToBackup = true;

                    // copy the verified bytes to the executable path from the same open handle,
                    // so the file that was checked is the one that gets installed.
                    stagedStream.Position = 0;
                    // FileMode.Create makes a fresh file at the executable path, which is empty
                    // after the move above.
                    using (FileStream dst = new FileStream(currentExe, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = stagedStream.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, n);
                    }
                }

                // let the host release its single-instance lock BEFORE the new process
                // tries to acquire it.
                Action release = BeforeSpawnReleaseLock;
                // An exception from the host callback is swallowed so it cannot abort the swap
                // after the executable has already been replaced.
                if (release != null) { try { release(); } catch { } }

                // start new process with --updated-from so it reports health
                string args = "--updated-from " + CurrentVersion + (startInTray ? " --tray" : "");
                // Passes this process's version after --updated-from; HandlePostUpdateStartup only
                // looks for the flag itself.
                newProc = Process.Start(new ProcessStartInfo(currentExe, args));

                // wait up to 60s for healthy marker
                DateTime deadline = DateTime.UtcNow.AddSeconds(HealthyWaitSeconds);
                // Polls every 500 ms, about 120 times in 60 seconds, and leaves early if the new
                // process has already exited, which then leads to rollback.
                while (DateTime.UtcNow < deadline)
                {
                    if (File.Exists(OkPath)) return true; // success → this old process will retire
                    if (newProc != null && newProc.HasExited) break;
                    Thread.Sleep(500);
                }

                // ---------- rollback ----------
                try
                {
                    // Kills the new process only if it is still running, and waits up to 5 seconds
                    // so its executable is released before being deleted.
                    if (newProc != null && !newProc.HasExited)
                    {
                        newProc.Kill();
                        newProc.WaitForExit(5000);
                    }
                }
                catch { }

                try
                {
                    // Deletes the new executable and moves the backup back to the original path.
                    if (File.Exists(currentExe)) File.Delete(currentExe);
                    if (File.Exists(backup)) File.Move(backup, currentExe);
                }
                catch { }

                // This fixed message is returned after a rollback caused by the new process
                // failing to report healthy.
                error = "เวอร์ชันใหม่ไม่สามารถเริ่มทำงานได้ ระบบย้อนกลับเวอร์ชันเดิมแล้ว";
                return false;
            }
            catch (Exception ex)
            {
                // attempt rollback
                try
                {
                    // Restores the backup whenever the running executable was moved to it,
                    // removing any partly written file at the executable path first.
                    if (newProc != null && !newProc.HasExited) { newProc.Kill(); newProc.WaitForExit(3000); }
                    if (movedToBackup && File.Exists(backup))
                    {
                        if (File.Exists(currentExe)) File.Delete(currentExe);
                        File.Move(backup, currentExe);
                    }
                }
                catch { }
                // On this path the caller gets the exception's own message rather than one of the
                // fixed messages.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same as <see cref="HandlePostUpdateStartup"/>.
        /// </summary>
        public static void MarkProcessHealthy(string[] args)
        {
            // Kept so either name can be called at startup; both do the same work.
            HandlePostUpdateStartup(args);
        }

        /// <summary>
        /// When launched with --updated-from: writes healthy.txt atomically and removes the
        /// ".old" backup of the executable.
        /// </summary>
        public static void HandlePostUpdateStartup(string[] args)
        {
            // Looks for the flag anywhere in args, ignoring case; its version value is not read.
            if (args == null) return;
            bool isPostApply = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--updated-from", StringComparison.OrdinalIgnoreCase))
                {
                    isPostApply = true;
                    break;
                }
            }
            if (!isPostApply) return;

            try
            {
                AppPaths.EnsureDirectories();
                // Writes the marker that the old process polls for in ApplyUpdateNow, with this
                // build's version as the content.
                AppPaths.WriteAllTextAtomic(OkPath, CurrentVersion);

                // clean the rollback copy once this executable is running.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                string backup = exe + ".old";
                // Once this build is running, the .old copy from the swap is removed; failures
                // here are swallowed so startup continues.
                if (File.Exists(backup)) File.Delete(backup);
            }
            catch { }
        }
    }
}
