/*
 * Decides whether a newly started copy should take over from older copies of itself running in the
 * same Windows session, then carries that out. DiscoverRunningInstances builds candidate records
 * from each process's executable version resources. Decide filters those records by session,
 * identity and version and picks an action. TryExecuteHandover runs discovery and Decide, then
 * either signals the existing copy to show itself or asks older copies to exit, killing them only
 * when the request cannot be sent. Success is judged by the caller-supplied mutex wait, not by
 * process state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PrinterQueueManager
{
    public static class SingleInstanceHandover
    {
        private const string ExpectedProduct = "Printer Doctor";
        private const string ExpectedCompany = "evvorix and network";

        public static Version CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0); }
        }

        /// <summary>
        /// Identity check shared by discovery and Decide. A null version, or one whose Major is 0
        /// or less, is rejected before any name is compared. Null names count as empty, and names
        /// are trimmed and compared ignoring case, so padding or letter case in version resources
        /// does not matter.
        /// </summary>
        public static bool IsVerifiedPrinterDoctor(string productName, string companyName, Version version)
        {
            if (version == null || version.Major <= 0) return false;
            if (!string.Equals((productName ?? "").Trim(), ExpectedProduct, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals((companyName ?? "").Trim(), ExpectedCompany, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// FileVersionInfo reports each part as an int; clamping each part to at least 0 keeps the
        /// Version constructor from throwing on a negative part.
        /// </summary>
        public static Version ParseFileVersion(FileVersionInfo info)
        {
            if (info == null) return null;
            return new Version(
                Math.Max(0, info.FileMajorPart),
                Math.Max(0, info.FileMinorPart),
                Math.Max(0, info.FileBuildPart),
                Math.Max(0, info.FilePrivatePart));
        }

        public static HandoverDecision Decide(
            Version currentVersion,
            int currentPid,
            int currentSessionId,
            IEnumerable<RunningInstanceInfo> candidates)
        {
            // The default answer is to activate the existing copy. It is also returned unchanged
            // on null input, so a missing version or candidate list never leads to a takeover.
            var decision = new HandoverDecision { Action = HandoverAction.ActivateExisting };
            if (currentVersion == null || candidates == null) return decision;

            var sawVerified = false;
            var sawCurrentOrNewer = false;
            foreach (var c in candidates)
            {
                // Skips this process and any copy in another session, so a copy belonging to
                // another logged-on session is never put in OlderInstances.
                if (c == null || c.Pid == currentPid) continue;
                if (c.SessionId != currentSessionId) continue;
                if (!IsVerifiedPrinterDoctor(c.ProductName, c.CompanyName, c.Version)) continue;

                sawVerified = true;
                // Tracks the highest verified version seen; it has no effect on the chosen action.
                if (decision.HighestRunningVersion == null || c.Version > decision.HighestRunningVersion)
                {
                    decision.HighestRunningVersion = c.Version;
                }

                // An equal version counts as current-or-newer, so a second launch of the same
                // build defers. Example: running 1.4.8 with candidates 1.4.7 and 1.4.9, the 1.4.9
                // copy sets the flag, and the result stays ActivateExisting even though 1.4.7 is
                // older.
                if (c.Version >= currentVersion)
                {
                    sawCurrentOrNewer = true;
                }
                else
                {
                    decision.OlderInstances.Add(c);
                }
            }

            if (sawVerified && !sawCurrentOrNewer && decision.OlderInstances.Count > 0)
            {
                decision.Action = HandoverAction.ReplaceOlder;
            }
            else
            {
                // Clearing the list means OlderInstances is non-empty only when Action is
                // ReplaceOlder, so a decision that did not ask for a takeover hands no PIDs to
                // kill.
                decision.OlderInstances.Clear();
            }
            return decision;
        }

        /// <summary>
        /// Returns verified copies in the given session other than the current process. If
        /// enumeration fails, the list is empty, and an exception while inspecting one process
        /// skips only that process, so the scan continues.
        /// </summary>
        public static List<RunningInstanceInfo> DiscoverRunningInstances(int currentPid, int currentSessionId)
        {
            var list = new List<RunningInstanceInfo>();
            Process[] all;
            try
            {
                all = Process.GetProcesses();
            }
            catch
            {
                return list;
            }

            foreach (var p in all)
            {
                // Every Process from GetProcesses is disposed whether it is kept or skipped; only
                // plain values are stored in RunningInstanceInfo.
                using (p)
                {
                    try
                    {
                        if (p.Id == currentPid) continue;
                        if (p.SessionId != currentSessionId) continue;
                        var path = p.MainModule != null ? p.MainModule.FileName : null;
                        // Identity comes from the executable's version resources on disk, so a
                        // process whose module path is empty or whose file is missing is not
                        // counted.
                        if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                        var info = FileVersionInfo.GetVersionInfo(path);
                        var ver = ParseFileVersion(info);
                        if (!IsVerifiedPrinterDoctor(info.ProductName, info.CompanyName, ver)) continue;
                        list.Add(new RunningInstanceInfo
                        {
                            Pid = p.Id,
                            SessionId = p.SessionId,
                            Version = ver,
                            ProductName = info.ProductName,
                            CompanyName = info.CompanyName,
                            ExePath = path
                        });
                    }
                    catch
                    {
                        // access denied / exited — ignore
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Waits at most 5 s after Kill. Every exception is swallowed, so a process that cannot be
        /// opened or killed is left as it is, with no error reported.
        /// </summary>
        public static void TerminateProcessSafely(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    if (!p.HasExited)
                    {
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
            }
            catch
            {
                // already gone or access denied
            }
        }

        /// <summary>
        /// Executes the take-over decision.
        ///
        /// The handover is two-phase:
        ///   P1  — ask the older instance to leave and wait for the existing mutex to be
        ///         released. If it does not leave in time, false is returned and the
        ///         existing instance is shown instead.
        ///   P2  — only when the request could not be sent: kill the older PIDs as a last
        ///         resort and wait briefly for the mutex to drop.
        /// </summary>
        public static bool TryExecuteHandover(
            Version currentVersion,
            int currentPid,
            int currentSessionId,
            Func<List<RunningInstanceInfo>> discover,
            Func<bool> signalUpgradeExit,
            Func<int, bool> waitMutex,
            Action<int> killProcess,
            Action signalShowExisting,
            out bool busyOlderRunning)
        {
            // busyOlderRunning becomes true only when the older copy accepted the exit request but
            // the mutex was not released within 15 s.
            busyOlderRunning = false;
            // A null discover delegate gives an empty list, which Decide turns into
            // ActivateExisting.
            var discoverFn = discover != null ? discover() : new List<RunningInstanceInfo>();
            var decision = Decide(currentVersion, currentPid, currentSessionId, discoverFn);
            if (decision.Action != HandoverAction.ReplaceOlder)
            {
                if (signalShowExisting != null) signalShowExisting();
                return false;
            }

            // Phase 1: polite ask, then wait up to 15 s for mutex release.
            if (signalUpgradeExit != null && signalUpgradeExit())
            {
                // A null waitMutex counts as a failed wait, so the existing copy is shown.
                if (waitMutex != null && waitMutex(15000)) return true;
                busyOlderRunning = true;
                if (signalShowExisting != null) signalShowExisting();
                return false;
            }

            // Phase 2: fall back to targeted kill of verified older PIDs.
            if (waitMutex != null && waitMutex(500)) return true;

            // Only PIDs from OlderInstances are passed to killProcess, and Decide has already
            // verified them by identity, session and lower version. The 500 ms wait just before
            // gives a copy that is already exiting a chance to finish first.
            foreach (var old in decision.OlderInstances)
            {
                if (killProcess != null) killProcess(old.Pid);
            }
            // The result depends on the mutex dropping within 6 s, not on whether the kills
            // succeeded; without a waitMutex delegate this path always reports failure.
            return waitMutex != null && waitMutex(6000);
        }
    }
}
