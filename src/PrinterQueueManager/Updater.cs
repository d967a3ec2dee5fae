/*
 * Downloads a newer build of the running executable (or an older one when the offer's rb flag is
 * set), installs it while the program is idle, hands control to it, and restores the old file if
 * the new one never reports in. Offer checks the version, the signature and the failure count,
 * then starts one background Download. Download writes a .part file, checks its size and SHA-256,
 * and records the staged path, hash and size under Gate before raising Ready. ApplyAndRestart
 * hashes the staged file again, swaps it in through the .old rename, starts it and watches for
 * healthy.txt. The new process finds UpdatedFrom in its arguments and calls ReportHealthy, which
 * writes that marker and later removes the leftovers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PrinterQueueManager
{
    // Silent hot-upgrade. The process itself does everything:
    //   1. The server offers a newer version (+ signature + sha256 + size).
    //   2. A background thread downloads the exe, verifies size + sha256, and parks it in the update folder.
    //   3. When nothing is printing and the customer has been idle for a while, we apply it: the running
    //      exe renames itself to .old (Windows allows renaming a running file), copies the new one into
    //      place and starts it with --updated-from.
    //   4. The new process writes healthy.txt. The old process sees that and exits; the new process
    //      deletes .old a while later, after the old one is no longer running.
    // A staged update is never installed while another window is open, the main window is visible,
    // a job/printer is busy, the customer is still active, or printing is quiet for < 3 minutes.
    // Rollback: if the new exe does not report healthy in time or dies, the old one is renamed back.
    public class UpdOffer { public string v, sha, sig; public long size; public bool rb; }

    public static class Updater
    {
        /// <summary>
        /// Guards the four _staged fields and the check-and-set of _downloading in Offer. Readers
        /// copy all four fields under the lock, so the path, hash and size they get always belong
        /// to the same version.
        /// </summary>
        static readonly object Gate = new object();
        private const int HealthyWaitSeconds = 60;
        public const int PrintQuietSeconds = 180;
        public const int UserIdleSeconds = 120;
        /// <summary>
        /// Spooler job status bits, used in IsJobActiveForUpdate: COMPLETE and RETAINED count as
        /// finished, and RENDERING_LOCALLY counts as active.
        /// </summary>
        const uint JOB_STATUS_COMPLETE = 0x1000, JOB_STATUS_RETAINED = 0x2000, JOB_STATUS_RENDERING_LOCALLY = 0x4000;
        /// <summary>
        /// Offer sets this under Gate, and the download thread clears it in its finally block, so
        /// at most one download runs at a time.
        /// </summary>
        static volatile bool _downloading;
        static string _stagedVersion, _stagedPath, _stagedSha;
        static long _stagedSize;

        public static string CurrentVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                // Math.Max turns a missing build part (-1) into 0, so the result always has three
                // parts, e.g. 2.3.0. Revision is never included.
                return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
            }
        }

        static string Folder
        {
            get
            {
                string d = Path.Combine(LicenseManager.DataFolder, "update");
                // The folder is created on every access, so callers can write into it without
                // checking first.
                Directory.CreateDirectory(d);
                return d;
            }
        }
        /// <summary>
        /// Holds "version|count" for one version only. RestoreOld rewrites it, FailCount reads it,
        /// and ReportHealthy deletes it.
        /// </summary>
        static string FailPath { get { return Path.Combine(Folder, "failed.txt"); } }
        /// <summary>
        /// Handshake marker: ApplyAndRestart deletes it before starting the new exe, the new
        /// process writes it in ReportHealthy, and the old process polls for it.
        /// </summary>
        static string OkPath { get { return Path.Combine(Folder, "healthy.txt"); } }

        public static string StagedVersion { get { lock (Gate) return _stagedVersion; } }

        /// <summary>
        /// Always the file of the current process. After a swap, the new process gets the same path
        /// the old exe had before it was renamed.
        /// </summary>
        static string ExePath { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        public static event EventHandler Ready;

        internal static string BuildUpdateArguments(string fromVersion)
        {
            return BuildUpdateArguments(fromVersion, false);
        }

        internal static string BuildUpdateArguments(string fromVersion, bool startInTray)
        {
            // e.g. BuildUpdateArguments("1.4.2", true) gives "--updated-from 1.4.2 --tray", and
            // UpdatedFrom reads "1.4.2" back out of it.
            return startInTray
                ? "--updated-from " + fromVersion + " --tray"
                : "--updated-from " + fromVersion;
        }
        // Windows' tick clock is unsigned 32-bit and wraps; unsigned subtraction stays correct across the wrap.
        public static uint ComputeIdleMilliseconds(uint nowTick, uint lastInputTick)
        { return nowTick - lastInputTick; }
        public static TimeSpan GetSystemIdleDuration()
        {
            try
            {
                LASTINPUTINFO lii = new LASTINPUTINFO();
                lii.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                if (GetLastInputInfo(ref lii))
                {
                    // Environment.TickCount is signed and goes negative after about 24.9 days; the
                    // uint cast gives the same unsigned tick as dwTime. E.g. now 0x10 and last
                    // input 0xFFFFFFF0 gives 0x20, which is 32 ms.
                    uint idle = ComputeIdleMilliseconds((uint)Environment.TickCount, lii.dwTime);
                    return TimeSpan.FromMilliseconds(idle);
                }
            }
            catch { }
            return TimeSpan.Zero;   // assume active when unknown, do not update
        }

        // A job that is printing, spooling, deleting, restarting or rendering locally is active;
        // a printed, completed or retained job is not. Any other job still counts as active.
        public static bool IsJobActiveForUpdate(PrintJobInfo job)
        {
            // A null entry never blocks an update.
            if (job == null) return false;
            uint flags = job.StatusMask;
            const uint JOB_STATUS_DELETING = 0x4, JOB_STATUS_SPOOLING = 0x8, JOB_STATUS_PRINTING = 0x10,
                JOB_STATUS_PRINTED = 0x80, JOB_STATUS_RESTART = 0x800;
            const uint ACTIVE = JOB_STATUS_DELETING | JOB_STATUS_SPOOLING | JOB_STATUS_PRINTING
                                | JOB_STATUS_RESTART | JOB_STATUS_RENDERING_LOCALLY;
            const uint TERMINAL = JOB_STATUS_PRINTED | JOB_STATUS_COMPLETE | JOB_STATUS_RETAINED;
            // Active bits win over finished bits, e.g. a mask of PRINTED|DELETING (0x84) is
            // active. IsPrinting alone is enough whatever the mask says.
            if (job.IsPrinting || (flags & ACTIVE) != 0)
                return true;
            if ((flags & TERMINAL) != 0) return false;
            // A queued job whose mask has no status bits at all (0) returns true here and blocks
            // the update.
            return true;
        }

        // A printer may retain JobCount after its job already printed; only claim that printer is busy
        // when no job for it is present in the same snapshot.
        public static bool HasActivePrinting(IEnumerable<PrinterInfo> printers, IEnumerable<PrintJobInfo> jobs)
        {
            // Collects every printer named in the job list. Because any active job returns early,
            // by the time the printer loop runs this set only holds printers whose listed jobs
            // have all finished.
            HashSet<string> printersWithStoppedJobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (jobs != null)
                foreach (PrintJobInfo job in jobs)
                    if (job != null) {
                        if (!string.IsNullOrEmpty(job.PrinterName))
                            printersWithStoppedJobs.Add(job.PrinterName);
                        if (IsJobActiveForUpdate(job)) return true;
                    }
            if (printers == null) return false;
            foreach (PrinterInfo p in printers)
            {
                if (p == null) continue;
                // A value of 4 or 5 in either status field marks the printer busy, whatever its
                // job counts say.
                if (p.PrinterStatus == 4 || p.PrinterStatus == 5 ||
                    p.ExtendedPrinterStatus == 4 || p.ExtendedPrinterStatus == 5) return true;
                // JobCount > 0 is ignored only when a jobs snapshot exists and names this printer.
                // With jobs null, or for an unnamed printer, any queued count means busy.
                if (p.JobCount > 0 && (jobs == null || string.IsNullOrEmpty(p.Name)
                                       || !printersWithStoppedJobs.Contains(p.Name))) return true;
            }
            return false;
        }
        public static bool CanApplySilentUpdate(bool hasStagedUpdate, bool isUpdating, bool isBusy,
            bool isSpoolerBusy, int openFormsCount, bool mainWindowVisible, bool mainWindowMinimized,
            bool hasActivePrinting, DateTime lastPrintActivityUtc, DateTime nowUtc, TimeSpan userIdleDuration)
        {
            // A pure check: every condition must pass, and the first failing one returns false.
            if (!hasStagedUpdate || isUpdating || isBusy || isSpoolerBusy)
                return false;
            // The main window counts as one open form, so any second form blocks the update.
            if (openFormsCount > 1)
                return false;
            // A visible but minimized main window is allowed.
            if (mainWindowVisible && !mainWindowMinimized)
                return false;
            if (hasActivePrinting)
                return false;
            // DateTime.MinValue means no print activity was recorded, and the quiet-time check is
            // skipped.
            if (lastPrintActivityUtc != DateTime.MinValue)
            {
                double quietSeconds = (nowUtc - lastPrintActivityUtc).TotalSeconds;
                // E.g. a print 100 s ago is under the 180 s threshold and blocks the update; one
                // 200 s ago passes.
                if (quietSeconds < PrintQuietSeconds)
                    return false;
            }
            // E.g. a user idle for 119 s still blocks the update; the unknown-idle result of zero
            // from GetSystemIdleDuration always blocks it.
            if (userIdleDuration.TotalSeconds < UserIdleSeconds)
                return false;
            return true;
        }

        static int Compare(string a, string b)
        {
            Version va, vb;
            // A string that won't parse counts as 0.0, below any real version. Version treats
            // missing parts as -1, so "1.2" sorts below "1.2.0".
            if (!Version.TryParse(a, out va)) va = new Version(0, 0);
            if (!Version.TryParse(b, out vb)) vb = new Version(0, 0);
            return va.CompareTo(vb);
        }

        static int FailCount(string v)
        {
            try
            {
                if (!File.Exists(FailPath)) return 0;
                string[] p = File.ReadAllText(FailPath).Trim().Split('|');
                int n;
                // The count applies only when the stored version matches exactly. E.g. "1.5.0|2"
                // gives 2 for "1.5.0" and 0 for "1.6.0"; any read or parse error also gives 0.
                return p.Length == 2 && p[0] == v && int.TryParse(p[1], out n) ? n : 0;
            }
            catch { return 0; }
        }

        static void Log(string text)
        {
            // Entries use local time, and write errors are ignored.
            try { File.AppendAllText(Path.Combine(Folder, "update.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n", Encoding.UTF8); }
            catch { }
        }

        public static void Offer(UpdOffer o, string baseUrl, string publicKeyXml)
        {
            if (o == null || string.IsNullOrEmpty(o.v) || string.IsNullOrEmpty(baseUrl)) return;
            string cur = CurrentVersion;
            int cmp = Compare(o.v, cur);
            // The same version is ignored, and a lower one is accepted only when o.rb is set. The
            // comparison uses CurrentVersion's three-part form.
            if (cmp == 0 || (cmp < 0 && !o.rb)) return;
            // The signed payload is built from v, sha, size and rb. A failed check is logged and
            // drops the offer before anything is downloaded.
            if (!UpdateSigning.Verify(UpdateSigning.Payload(o.v, o.sha, o.size, o.rb), o.sig, publicKeyXml))
            { Log("rejected offer " + o.v + ": bad signature"); return; }
            if (FailCount(o.v) >= 2) return;       // this version already failed twice here
            lock (Gate)
            {
                // The check and the flag set happen under one lock, so two offers arriving
                // together can't both start a download.
                if (_stagedVersion == o.v || _downloading) return;
                _downloading = true;
            }
            // A background thread that doesn't keep the process alive. On failure the error is
            // logged, the staged state is left as it was, and the finally block lets a later offer
            // try again.
            new Thread(delegate()
            {
                try { Download(o, baseUrl); }
                catch (Exception ex) { Log("download " + o.v + " failed: " + ex.Message); }
                finally { _downloading = false; }
            }) { IsBackground = true }.Start();
        }

        static void Download(UpdOffer o, string baseUrl)
        {
            LicenseManager.EnsureTls();
            string dest = Path.Combine(Folder, "PrinterDoctor_" + o.v + ".exe");
            // Bytes go to a .part name first, so a partial download never has the final file name.
            string part = dest + ".part";
            // The path is appended straight after baseUrl, so baseUrl must end with '/'.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + "api/update/download?v=" + Uri.EscapeDataString(o.v));
            req.Timeout = 60000; req.ReadWriteTimeout = 60000;
            req.UserAgent = "PrinterDoctor/" + CurrentVersion;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write))
            {
                byte[] buf = new byte[65536];
                long total = 0;
                int n;
                while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // Stops once the running total passes the announced size, before writing that
                    // buffer.
                    if (total > o.size) throw new InvalidDataException("file larger than announced");
                    fs.Write(buf, 0, n);
                }
            }
            // verify the whole file before it can ever run
            string sha;
            // The hash is computed from the file on disk after the write stream has closed, as
            // lowercase hex.
            using (SHA256 h = SHA256.Create())
            using (FileStream fs = File.OpenRead(part))
            {
                StringBuilder sb = new StringBuilder();
                byte[] d = h.ComputeHash(fs);
                foreach (byte b in d) sb.Append(b.ToString("x2"));
                sha = sb.ToString();
            }
            FileInfo fi = new FileInfo(part);
            // Also catches a file shorter than announced. The hash comparison ignores case.
            if (fi.Length != o.size || !string.Equals(sha, o.sha, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException("SHA-256 / size mismatch");
            }
            // Replaces any earlier download of the same version.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(part, dest);
            // The staged state is set only after the file has its final name and has passed both
            // checks.
            lock (Gate)
            {
                _stagedVersion = o.v; _stagedPath = dest; _stagedSha = o.sha; _stagedSize = o.size;
            }
            Log("staged " + o.v + " (" + o.size + " bytes, sha ok, signature ok)");
            // The handler is copied first and raised on the download thread, not the UI thread;
            // exceptions from handlers are swallowed.
            EventHandler h2 = Ready;
            if (h2 != null) try { h2(null, EventArgs.Empty); } catch { }
        }

        // ---- apply + rollback ------------------------------------------------------------------

        static string OldPath(string exe)
        {
            // E.g. C:\App\Main.exe gives C:\App\Main.old, in the same folder as the exe.
            return Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".old");
        }

        // Exiting and resuming are marshalled back to the UI thread through invokeOnUi.
        public static bool ApplyAndRestart(Action<Action> invokeOnUi, Action exitApp, Action resume)
        { return ApplyAndRestart(invokeOnUi, exitApp, resume, false); }

        /// <summary>
        /// Returns false when nothing was started; by then the running exe is in place again, or
        /// restore was attempted. Returns true once the new process is running, and the watcher
        /// thread then decides between exitApp and resume.
        /// </summary>
        public static bool ApplyAndRestart(Action<Action> invokeOnUi, Action exitApp, Action resume,
            bool startInTray)
        {
            string path, ver, sha; long size;
            lock (Gate) { path = _stagedPath; ver = _stagedVersion; sha = _stagedSha; size = _stagedSize; }
            if (path == null || !File.Exists(path)) return false;
            string exe = ExePath;
            string old = OldPath(exe);
            FileStream verified;
            // Hashes the staged file again right before installing and keeps it open, so it is
            // copied from the same stream that was checked.
            try { verified = OpenVerifiedUpdate(path, sha, size); }
            catch (Exception ex)
            {
                Log("staged update rejected before install: " + ex.Message);
                lock (Gate)
                {
                    // Clears the staging only if it still points at this file, so a newer download
                    // staged in the meantime is kept.
                    if (_stagedPath == path)
                    { _stagedVersion = null; _stagedPath = null; _stagedSha = null; _stagedSize = 0; }
                }
                return false;
            }
            using (verified)
            {
                // Any earlier .old is removed first, because File.Move fails when the target
                // exists.
                try { if (File.Exists(old)) File.Delete(old); File.Move(exe, old); }
                catch (Exception ex) { Log("cannot rename running exe: " + ex.Message); return false; }
                // CreateNew fails if a file already sits at the exe path, so nothing is silently
                // overwritten.
                try { using (FileStream o = new FileStream(exe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) verified.CopyTo(o); }
                catch (Exception ex)
                {
                    Log("cannot place new exe: " + ex.Message);
                    try { if (File.Exists(exe)) File.Delete(exe); File.Move(old, exe); } catch { }   // put the old one back
                    return false;
                }
            }
            // Clears any old marker, so the watcher below reacts only to one written by the
            // process about to start.
            try { if (File.Exists(OkPath)) File.Delete(OkPath); } catch { }
            // Still the running, old assembly's version. It is passed to the new process and used
            // in the log and history lines.
            string from = CurrentVersion;
            Log("installing " + ver + " over " + from
                + (startInTray ? " (silent tray)" : ""));
            // Released before the new process starts, and reacquired on every failure path below.
            CustomerProgram.ReleaseSingleInstance();

            Process p;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, BuildUpdateArguments(from, startInTray));
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                p = Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log("cannot start new exe: " + ex.Message);
                // RestoreOld also raises this version's failure count and clears the staging.
                RestoreOld(exe, old, ver);
                CustomerProgram.ReacquireSingleInstance();
                // Adds a history line naming the failed version and the version kept.
                CustomerSettings.AddHistory("อัปเดตเป็น v" + ver + " ไม่สำเร็จ — ใช้เวอร์ชันเดิม v" + from + " ต่อ");
                return false;
            }

            new Thread(delegate()
            {
                bool becameHealthy = false;
                // Polls every 500 ms. The loop ends early if the marker appears or the new process
                // exits; an exit before the marker counts as a failure.
                for (int i = 0; i < 120; i++)        // up to 60s
                {
                    Thread.Sleep(500);
                    if (File.Exists(OkPath)) { becameHealthy = true; break; }
                    // If the process state can't be read, it counts as exited.
                    try { if (p.HasExited) break; } catch { break; }
                }
                if (becameHealthy)
                {
                    Log(ver + " started fine; old process exits");
                    // exitApp runs on the UI thread through invokeOnUi.
                    invokeOnUi(exitApp);
                }
                else
                {
                    Log(ver + " did not report healthy; rolling back to " + from);
                    // Kills the new process so its file can be deleted, waiting up to 10 s for it
                    // to exit.
                    try { if (!p.HasExited) { p.Kill(); p.WaitForExit(10000); } } catch { }
                    RestoreOld(exe, old, ver);
                    // Reacquire, history and resume run in that order on the UI thread.
                    invokeOnUi(delegate()
                    {
                        CustomerProgram.ReacquireSingleInstance();
                        CustomerSettings.AddHistory("อัปเดตเป็น v" + ver + " ไม่สำเร็จ — ใช้เวอร์ชันเดิม v" + from + " ต่อ");
                        resume();
                    });
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        static void RestoreOld(string exe, string old, string ver)
        {
            // Up to 10 tries, 500 ms apart, because a process that was just killed may still hold
            // the file.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (File.Exists(exe)) File.Delete(exe);
                    File.Move(old, exe);
                    break;
                }
                catch { Thread.Sleep(500); }
            }
            // Two failures of the same version make Offer skip it. Recording a different version
            // starts its count at 1.
            try { File.WriteAllText(FailPath, ver + "|" + (FailCount(ver) + 1)); } catch { }
            // Cleared so the same file won't be applied again.
            lock (Gate) { _stagedVersion = null; _stagedPath = null; _stagedSha = null; _stagedSize = 0; }
        }

        internal static FileStream OpenVerifiedUpdate(string path, string sha256, long size)
        {
            // An empty hash or a size of zero or less is rejected before the file is opened.
            if (string.IsNullOrEmpty(sha256) || size <= 0)
                throw new InvalidDataException("missing signed update metadata");
            // FileShare.Read lets other readers in but keeps writers out for as long as this
            // stream is open.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (fs.Length != size) throw new InvalidDataException("staged update size changed");
                string actual;
                using (SHA256 h = SHA256.Create())
                    actual = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("staged update SHA-256 changed");
                // Hashing read to the end, so the stream is rewound for the caller's copy. On
                // success the caller owns the stream.
                fs.Position = 0;
                return fs;
            }
            catch
            {
                fs.Dispose();
                throw;
            }
        }

        // Removes the downloaded installer of the version now running, unless it is still the staged one.
        internal static void CleanupConsumedUpdate(string consumedVersion)
        {
            // Uses the same naming as Download.
            string staged = Path.Combine(Folder, "PrinterDoctor_" + consumedVersion + ".exe");
            lock (Gate)
            { if (!string.Equals(_stagedPath, staged, StringComparison.OrdinalIgnoreCase) && File.Exists(staged)) File.Delete(staged); }
        }

        public static string UpdatedFrom(string[] args)
        {
            if (args == null) return null;
            // Stops one before the end, so a trailing --updated-from with no value gives null. The
            // first match wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], "--updated-from", StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }

        // The new process calls this once it has actually started; the old process exits when it sees
        // healthy.txt, and the leftovers are cleaned up in the background.
        public static void ReportHealthy(string from)
        {
            // The old process checks only whether this file exists; errors writing it are ignored.
            try { File.WriteAllText(OkPath, CurrentVersion); } catch { }
            Log(CurrentVersion + " reports healthy (from " + from + ")");
            new Thread(delegate()
            {
                Thread.Sleep(20000);                  // give the old process time to exit first
                string old = OldPath(ExePath);
                // Up to 20 tries, 3 s apart, while the old process may still hold the file.
                for (int i = 0; i < 20 && File.Exists(old); i++)
                {
                    try { File.Delete(old); }
                    catch { Thread.Sleep(3000); }
                }
                try
                {
                    // Deleting failed.txt resets every failure count.
                    CleanupConsumedUpdate(CurrentVersion);
                    if (File.Exists(OkPath)) File.Delete(OkPath);
                    if (File.Exists(FailPath)) File.Delete(FailPath);
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
