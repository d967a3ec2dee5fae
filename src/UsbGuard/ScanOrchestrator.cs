/*
 * Runs one malware scan over given files and folders and keeps a capped history of scan logs.
 * RunScan reserves a process-wide scan slot, snapshots the allow and block hash lists from
 * settings, collects target files through CollectTargets and WalkDirectory, then passes each file
 * to ScanSingleFile and tallies its verdict into a ScanSummary. ScanSingleFile layers USB
 * heuristics, static and zip analysis, hash and pattern rules, signature checks, the Defender CLI
 * and optional CLI engines, then may quarantine the file or queue a VirusTotal lookup. SaveLog,
 * LoadLogs and ExportLogs read, write and format the stored scan history.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UsbGuard
{
    public class ScanOrchestrator
    {
        /// <summary>
        /// May be null; every hash and pattern step checks it first, so scans still run without a
        /// threat database.
        /// </summary>
        private readonly ThreatDatabase _db;
        private readonly QuarantineVault _vault;
        /// <summary>
        /// When null, or when no API key is loaded, cloud lookups are never queued.
        /// </summary>
        private readonly VirusTotalClient _vt;
        /// <summary>
        /// Guards the check-and-set on _isScanning, so two callers cannot both see the slot as
        /// free.
        /// </summary>
        private readonly object _scanGate = new object();
        /// <summary>
        /// Volatile so IsScanning reads the latest value outside the lock.
        /// </summary>
        private volatile bool _isScanning;
        /// <summary>
        /// When true, the per-file Defender CLI step in ScanSingleFile is never run; every other
        /// layer still runs.
        /// </summary>
        public bool SkipDefenderCliForTest;
        public bool IsScanning { get { return _isScanning; } }

        /// <summary>
        /// Returns false without changing anything when a scan already holds the slot. On success
        /// it marks the slot busy and reports this to AppUpdater under the same lock. The caller
        /// must pair a true result with ReleaseScanSlot.
        /// </summary>
        public bool TryReserveScanSlot()
        {
            lock (_scanGate)
            {
                if (_isScanning)
                    return false;
                _isScanning = true;
                AppUpdater.SetScanBusy(true);
                return true;
            }
        }

        /// <summary>
        /// Clears the slot whether or not this caller holds it, so it must only follow a successful
        /// TryReserveScanSlot.
        /// </summary>
        public void ReleaseScanSlot()
        {
            lock (_scanGate)
            {
                _isScanning = false;
                AppUpdater.SetScanBusy(false);
            }
        }

        /// <summary>
        /// Extensions that send a file to the per-file Defender CLI even when no other layer has
        /// flagged it. Entries include the leading dot to match Path.GetExtension output.
        /// </summary>
        private static readonly string[] DefenderTargetExtensions =
        {
            ".exe", ".dll", ".scr", ".com", ".msi", ".sys",
            ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta",
            ".lnk", ".pif", ".inf", ".doc", ".docm", ".xls", ".xlsm", ".ppt", ".pptm",
            ".zip", ".iso"
        };

        /// <summary>
        /// UsbFastGuard mode collects only files with these extensions, plus autorun.inf.
        /// </summary>
        private static readonly string[] FastGuardExtensions =
        {
            ".exe", ".scr", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta",
            ".ps1", ".lnk", ".inf", ".msi", ".dll", ".com", ".pif", ".docm", ".xlsm", ".zip"
        };

        /// <summary>
        /// Files with these extensions are queued for a VirusTotal lookup even when their local
        /// verdict is Clean.
        /// </summary>
        private static readonly string[] VtCandidateExtensions =
        {
            ".exe", ".dll", ".scr", ".ps1", ".vbs", ".bat", ".cmd", ".js", ".hta", ".msi"
        };

        /// <summary>
        /// Returns true for a Suspicious or Malicious preliminary verdict, for any file named
        /// autorun.inf, or for a Defender target extension. For example, a Clean notes.txt returns
        /// false, while a Clean setup.EXE returns true because its extension is lowercased first.
        /// ScanSingleFile already skips Malicious files before calling this.
        /// </summary>
        public static bool ShouldInvokePerFileDefender(string filePath, ThreatVerdict preliminaryVerdict)
        {
            if (preliminaryVerdict == ThreatVerdict.Suspicious || preliminaryVerdict == ThreatVerdict.Malicious)
                return true;
            var ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();
            var name = Path.GetFileName(filePath) ?? "";
            if (string.Equals(name, "autorun.inf", StringComparison.OrdinalIgnoreCase))
                return true;
            return MatchesExt(ext, DefenderTargetExtensions);
        }

        public ScanOrchestrator(ThreatDatabase db, QuarantineVault vault, VirusTotalClient vt)
        {
            _db = db;
            _vault = vault;
            _vt = vt;
        }

        /// <summary>
        /// Results flow out while the scan runs: onFileResult once per file, then onProgress.
        /// onCloudUpdated may fire after this method returns, when a queued VirusTotal lookup
        /// completes. isCancelled is polled between files and during collection. Early returns for
        /// drive removal leave the counts at zero and record no telemetry.
        /// </summary>
        public ScanSummary RunScan(string[] paths, ScanMode mode, string usbSerial,
            Action<ScanProgress> onProgress,
            Action<FileScanResult> onFileResult,
            Action<FileScanResult> onCloudUpdated,
            Func<bool> isCancelled)
        {
            var summary = new ScanSummary();
            summary.Mode = mode;
            // With no paths, the mode name stands in as the target label.
            summary.TargetLabel = paths != null && paths.Length > 0 ? string.Join(", ", paths) : mode.ToString();
            summary.UsbSerial = usbSerial ?? "";
            summary.StartedUtc = DateTime.UtcNow;

            // The scan runs whether or not the slot was free; only a call that reserved the slot
            // releases it in the finally block.
            bool reserved = TryReserveScanSlot();
            try
            {
                var settings = SettingsStore.Load();
                // The key is read only when VirusTotal is enabled; an empty key later disables
                // cloud lookups for this scan.
                string vtApiKey = settings.VirusTotalEnabled ? SettingsStore.GetVirusTotalApiKey() : "";

                // Case-insensitive sets make hash matching independent of hex letter case. These
                // are copied once, so list edits made during the scan have no effect on it.
                var allowlistSnapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (settings.Allowlist != null)
                {
                    foreach (var item in settings.Allowlist)
                    {
                        if (item != null && !string.IsNullOrEmpty(item.Sha256)) allowlistSnapshot.Add(item.Sha256);
                    }
                }
                var blocklistSnapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (settings.CustomBlocklistHashes != null)
                {
                    foreach (var h in settings.CustomBlocklistHashes)
                    {
                        if (!string.IsNullOrEmpty(h)) blocklistSnapshot.Add(h);
                    }
                }

                // A non-null root means the target is treated as a removable drive. Its
                // disappearance is checked before collection, after collection and before each
                // file, and ends the scan as cancelled by drive removal.
                string singleRootHint = ResolveUsbRootIfApplicable(paths, mode, usbSerial);
                if (!string.IsNullOrEmpty(singleRootHint) && !Directory.Exists(singleRootHint))
                {
                    summary.Cancelled = true;
                    summary.CancelledByDriveRemoval = true;
                    summary.FinishedUtc = DateTime.UtcNow;
                    return summary;
                }

                var files = CollectTargets(paths, mode, isCancelled);
                if (!string.IsNullOrEmpty(singleRootHint) && !Directory.Exists(singleRootHint))
                {
                    summary.Cancelled = true;
                    summary.CancelledByDriveRemoval = true;
                    summary.FinishedUtc = DateTime.UtcNow;
                    return summary;
                }
                summary.TotalFiles = files.Count;
                int processed = 0;
                foreach (var filePath in files)
                {
                    if (isCancelled != null && isCancelled()) { summary.Cancelled = true; break; }
                    if (!string.IsNullOrEmpty(singleRootHint) && !Directory.Exists(singleRootHint))
                    {
                        summary.Cancelled = true;
                        summary.CancelledByDriveRemoval = true;
                        break;
                    }
                    // Scanning one file never throws for ordinary I/O failures; these come back as
                    // Skipped or DefenderHandled results.
                    var fileResult = ScanSingleFile(filePath, settings, allowlistSnapshot, blocklistSnapshot, vtApiKey, usbSerial, onCloudUpdated, isCancelled);
                    summary.Results.Add(fileResult);
                    processed++;

                    switch (fileResult.Verdict)
                    {
                        case ThreatVerdict.Clean: summary.CleanCount++; break;
                        case ThreatVerdict.Suspicious: summary.SuspiciousCount++; break;
                        case ThreatVerdict.Malicious:
                            summary.MaliciousCount++;
                            // Only Malicious results are checked for quarantine. A file whose
                            // quarantine hit the IsWinError225 case was already switched to
                            // DefenderHandled and is counted under that case instead.
                            if (fileResult.ActionTaken == "Quarantined") summary.QuarantinedCount++;
                            break;
                        case ThreatVerdict.DefenderHandled: summary.DefenderHandledCount++; break;
                        case ThreatVerdict.Skipped: summary.SkippedCount++; break;
                    }

                    if (onFileResult != null) onFileResult(fileResult);
                    if (onProgress != null)
                    {
                        // Percent uses long arithmetic to avoid overflow. For example, 7 of 9
                        // files gives 700 / 9 = 77. An empty list reports 100.
                        onProgress(new ScanProgress
                        {
                            CurrentFile = filePath,
                            ScannedCount = processed,
                            TotalCount = files.Count,
                            MaliciousCount = summary.MaliciousCount,
                            SuspiciousCount = summary.SuspiciousCount,
                            Percent = files.Count > 0 ? (int)((processed * 100L) / files.Count) : 100
                        });
                    }
                }

                // Replaces the collected count with the number actually scanned. A scan cancelled
                // after 40 of 100 files reports 40.
                summary.TotalFiles = processed;
                summary.FinishedUtc = DateTime.UtcNow;
                RecordUsageTelemetry(summary);
                return summary;
            }
            finally
            {
                if (reserved)
                    ReleaseScanSlot();
            }
        }

        /// <summary>
        /// Applies only to a single non-empty path. It returns that path's root when a USB serial
        /// is supplied, when the mode is a USB mode, or when the drive reports as Removable.
        /// Otherwise it returns null, and drive-removal checks are off. A DriveInfo failure also
        /// yields null.
        /// </summary>
        private static string ResolveUsbRootIfApplicable(string[] paths, ScanMode mode, string usbSerial)
        {
            if (paths == null || paths.Length != 1 || string.IsNullOrEmpty(paths[0])) return null;
            var root = Path.GetPathRoot(paths[0]);
            if (string.IsNullOrEmpty(root)) return null;
            if (!string.IsNullOrEmpty(usbSerial)) return root;
            if (mode == ScanMode.UsbAutoFull || mode == ScanMode.UsbFastGuard) return root;
            try
            {
                var di = new DriveInfo(root);
                if (di.DriveType == DriveType.Removable) return root;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Exceptions are swallowed so a telemetry failure never changes a finished scan's result.
        /// </summary>
        private void RecordUsageTelemetry(ScanSummary summary)
        {
            try
            {
                if (summary.Mode == ScanMode.UsbAutoFull || summary.Mode == ScanMode.UsbFastGuard)
                    UsageStats.Add("ug_usb_scans", 1L);
                if (summary.TotalFiles > 0)
                    UsageStats.Add("ug_files_scanned", (long)summary.TotalFiles);
                if (summary.QuarantinedCount > 0)
                    UsageStats.Add("ug_threats_quarantined", (long)summary.QuarantinedCount);
            }
            catch { }
        }

        /// <summary>
        /// File paths are added as given, and folders are walked recursively. Entries are not
        /// de-duplicated, so a file reached through two given paths is listed twice. A failure on
        /// one path is swallowed and the remaining paths are still collected.
        /// </summary>
        private List<string> CollectTargets(string[] paths, ScanMode mode, Func<bool> isCancelled)
        {
            var list = new List<string>();
            if (paths == null) return list;

            foreach (var raw in paths)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                if (isCancelled != null && isCancelled()) break;

                try
                {
                    if (File.Exists(raw))
                    {
                        list.Add(raw);
                    }
                    else if (Directory.Exists(raw))
                    {
                        // Fast mode stops two folder levels below the root and keeps only the
                        // fast-guard extensions. Other modes go down 64 levels and keep every
                        // file.
                        int maxDepth = mode == ScanMode.UsbFastGuard ? 2 : 64;
                        bool fastOnly = mode == ScanMode.UsbFastGuard;
                        WalkDirectory(raw, 0, maxDepth, fastOnly, list, isCancelled);
                    }
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// Depth 0 is the starting folder. With maxDepth 2 on E:\, the walk collects E:\a.exe,
        /// E:\x\b.exe and E:\x\y\c.exe but never descends into E:\x\y\z.
        /// </summary>
        private static void WalkDirectory(string dir, int depth, int maxDepth, bool fastFilter, List<string> acc, Func<bool> isCancelled)
        {
            if (isCancelled != null && isCancelled()) return;
            if (depth > maxDepth) return;

            // Trailing backslashes are trimmed so the folder's own name can be compared with the
            // system folders that are skipped.
            string lowerName = Path.GetFileName(dir.TrimEnd('\\'));
            if (string.Equals(lowerName, "System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(lowerName, "$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Listing files and listing subfolders are wrapped separately, so a folder whose files
            // cannot be listed may still be descended into.
            try
            {
                foreach (var f in Directory.GetFiles(dir))
                {
                    if (isCancelled != null && isCancelled()) return;
                    if (fastFilter)
                    {
                        var ext = (Path.GetExtension(f) ?? "").ToLowerInvariant();
                        var name = Path.GetFileName(f) ?? "";
                        bool keep = MatchesExt(ext, FastGuardExtensions) ||
                                    string.Equals(name, "autorun.inf", StringComparison.OrdinalIgnoreCase);
                        if (!keep) continue;
                    }
                    acc.Add(f);
                }
            }
            catch { }

            // Files at the deepest allowed level are collected, but their subfolders are not
            // visited.
            if (depth == maxDepth) return;
            try
            {
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    if (isCancelled != null && isCancelled()) return;
                    WalkDirectory(sub, depth + 1, maxDepth, fastFilter, acc, isCancelled);
                }
            }
            catch { }
        }

        /// <summary>
        /// The result starts Clean and changes as layers add findings. AggregateVerdict runs twice:
        /// first to give a preliminary verdict that decides whether Defender runs, then again after
        /// the Defender and CLI engine findings are added. A Malicious outcome may lead to
        /// quarantine; any other outcome may queue a cloud lookup that can raise the verdict later.
        /// </summary>
        private FileScanResult ScanSingleFile(
            string filePath,
            AppSettingsData settings,
            HashSet<string> allowlistSnapshot,
            HashSet<string> blocklistSnapshot,
            string vtApiKey,
            string usbSerial,
            Action<FileScanResult> onCloudUpdated,
            Func<bool> isCancelled)
        {
            var res = new FileScanResult();
            res.FilePath = filePath;
            res.FileName = Path.GetFileName(filePath);
            res.Verdict = ThreatVerdict.Clean;

            FileInfo fi;
            try
            {
                fi = new FileInfo(filePath);
                if (!fi.Exists) { res.Verdict = ThreatVerdict.Skipped; res.ActionTaken = "Missing"; return res; }
                res.FileSize = fi.Length;
            }
            catch (Exception ex)
            {
                // When IsWinError225 recognizes the exception, the file is reported as handled by
                // Defender rather than as access denied.
                if (NativeSecurityAnalyzer.IsWinError225(ex)) { MarkDefenderHandled(res); return res; }
                res.Verdict = ThreatVerdict.Skipped; res.ActionTaken = "AccessDenied"; return res;
            }

            try
            {
                // The hash is computed before any other analysis because the allowlist, the
                // blocklist and the cloud lookup all key on it.
                res.Sha256 = ThreatDatabase.ComputeSha256Streaming(filePath);
            }
            catch (Exception ex)
            {
                if (NativeSecurityAnalyzer.IsWinError225(ex)) { MarkDefenderHandled(res); return res; }
                res.Verdict = ThreatVerdict.Skipped;
                res.ActionTaken = "LockedOrUnreadable";
                res.Findings.Add(new LayerFinding
                {
                    Layer = LayerId.Layer3HashAndPattern,
                    RuleId = "IO.Skipped",
                    Verdict = ThreatVerdict.Skipped,
                    Title = "Skipped (File in use or unreadable)",
                    Detail = ex.Message
                });
                return res;
            }

            // An allowlisted hash returns Clean at once and skips every other layer, including
            // Defender, quarantine and VirusTotal.
            if (allowlistSnapshot != null && allowlistSnapshot.Contains(res.Sha256))
            {
                res.Verdict = ThreatVerdict.Clean;
                res.ActionTaken = "Allowlisted";
                return res;
            }

            res.Findings.AddRange(UsbHeuristicsAnalyzer.Analyze(filePath));

            bool isMultiFileMaliciousZip = false;
            bool isSingleFileMaliciousZip = false;

            string ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();
            
            // The limit is 100 × 1024 × 1024 = 104,857,600 bytes. Larger files skip static and zip
            // analysis and the Defender CLI, but still get hash, pattern, heuristic and signature
            // checks.
            if (fi.Length > 100L * 1024 * 1024)
            {
                res.Findings.Add(new LayerFinding
                {
                    Layer = LayerId.Layer2StaticBinary,
                    RuleId = "Static.SkippedLargeFile",
                    Verdict = ThreatVerdict.Clean,
                    Title = "Skipped deep static analysis (>100 MB)",
                    Detail = "Large file scanned by streaming hash only."
                });
            }
            else
            {
                res.Findings.AddRange(StaticBinaryAnalyzer.AnalyzeFile(filePath));

                if (ext == ".zip")
                {
                    // Each entry is hashed against the malware store, matched against pattern
                    // rules, and checked for being an autorun.inf. The returned findings are
                    // merged into this file's result.
                    var innerInspection = StaticBinaryAnalyzer.InspectZip(filePath, (entryName, entryStream) =>
                    {
                        var localFindings = new List<LayerFinding>();
                        // Hashing consumes the entry stream, so the position is saved and restored
                        // before the pattern rules read the same entry from the start.
                        long savedPos = entryStream.Position;
                        
                        string innerHash = ThreatDatabase.ComputeSha256Stream(entryStream);
                        if (_db != null && _db.ContainsMaliciousHash(innerHash))
                        {
                            localFindings.Add(new LayerFinding
                            {
                                Layer = LayerId.Layer3HashAndPattern,
                                RuleId = "Hash.ArchiveEntryMatch",
                                Verdict = ThreatVerdict.Malicious,
                                Title = "Malware hash inside archive: " + entryName,
                                Detail = "SHA-256: " + innerHash
                            });
                        }
                        entryStream.Position = savedPos;

                        if (_db != null)
                        {
                            localFindings.AddRange(_db.MatchPatternRulesOnStream(entryName, entryStream));
                        }

                        string innerName = Path.GetFileName(entryName);
                        if (string.Equals(innerName, "autorun.inf", StringComparison.OrdinalIgnoreCase))
                        {
                            localFindings.Add(new LayerFinding { Layer = LayerId.Layer1UsbHeuristics, RuleId = "USB.ArchiveAutorun", Verdict = ThreatVerdict.Malicious, Title = "autorun.inf inside archive: " + entryName, Detail = entryName });
                        }
                        return localFindings;
                    });

                    res.Findings.AddRange(innerInspection.Findings);

                    // The first malicious entry is recorded as the inner path. The archive's entry
                    // count then decides whether a Malicious verdict will need confirmation
                    // instead of automatic quarantine.
                    if (innerInspection.MaliciousEntries.Count > 0)
                    {
                        res.ArchiveInnerPath = innerInspection.MaliciousEntries[0];
                        if (innerInspection.TotalEntries > 1) isMultiFileMaliciousZip = true;
                        else isSingleFileMaliciousZip = true;
                    }
                }
            }

            if (_db != null)
            {
                // The custom blocklist snapshot is checked together with the database's own store.
                if (_db.ContainsMaliciousHash(res.Sha256, blocklistSnapshot))
                {
                    res.Findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer3HashAndPattern,
                        RuleId = "Hash.MalwareBazaar",
                        Verdict = ThreatVerdict.Malicious,
                        Title = "Known malware SHA-256 hash match",
                        Detail = "Matched local malware hash store (" + res.Sha256.Substring(0, 16) + "...)"
                    });
                }
                res.Findings.AddRange(_db.MatchPatternRules(filePath));
            }

            // Only these binary types get a signature check. A valid signature can later downgrade
            // a file whose only suspicious finding is high PE entropy.
            if (ext == ".exe" || ext == ".dll" || ext == ".scr" || ext == ".msi")
            {
                string pub;
                res.IsSignedValid = NativeSecurityAnalyzer.IsAuthenticodeSigned(filePath, out pub);
                res.SignerPublisher = pub;
            }

            AggregateVerdict(res, isMultiFileMaliciousZip, isSingleFileMaliciousZip);

            // Files already judged Malicious skip Defender, because its answer could not change
            // the outcome.
            if (!SkipDefenderCliForTest && fi.Length <= 100L * 1024 * 1024 && res.Verdict != ThreatVerdict.Malicious && ShouldInvokePerFileDefender(filePath, res.Verdict))
            {
                var defenderResult = NativeSecurityAnalyzer.ScanWithDefenderCli(filePath, isCancelled);
                if (defenderResult != null)
                {
                    res.Findings.Add(defenderResult);
                }
            }

            if (settings != null)
            {
                res.Findings.AddRange(NativeSecurityAnalyzer.ScanWithOptionalCliEngines(filePath, settings.YaraExePath, settings.YaraRulesDir, settings.ClamScanPath));
            }

            AggregateVerdict(res, isMultiFileMaliciousZip, isSingleFileMaliciousZip);

            // Quarantine happens only when auto-quarantine is enabled and a vault exists. A
            // Malicious result that needs confirmation is marked PendingConfirm and left in place.
            if (res.Verdict == ThreatVerdict.Malicious && !res.RequiresConfirmation)
            {
                if (settings != null && settings.AutoQuarantineMalicious && _vault != null)
                {
                    try
                    {
                        var entry = _vault.QuarantineFile(filePath, res, usbSerial);
                        // A null entry leaves ActionTaken unchanged, so the file is not counted as
                        // quarantined.
                        if (entry != null)
                        {
                            res.ActionTaken = "Quarantined";
                            res.QuarantineId = entry.Id;
                        }
                    }
                    catch (Exception ex)
                    {
                        // When IsWinError225 recognizes the exception, the result is switched to
                        // DefenderHandled, so the summary counts it there instead of as Malicious.
                        if (NativeSecurityAnalyzer.IsWinError225(ex)) MarkDefenderHandled(res);
                        else res.ActionTaken = "QuarantineFailed: " + ex.Message;
                    }
                }
            }
            else if (res.Verdict == ThreatVerdict.Malicious && res.RequiresConfirmation)
            {
                res.ActionTaken = "PendingConfirm";
            }

            // Only files not already Malicious are sent to the cloud: Suspicious files of any
            // type, plus candidate extensions even when Clean.
            if (_vt != null && !string.IsNullOrEmpty(vtApiKey) && res.Verdict != ThreatVerdict.Malicious)
            {
                if (res.Verdict == ThreatVerdict.Suspicious || MatchesExt(ext, VtCandidateExtensions))
                {
                    res.CloudPending = true;
                    // The callback runs when the lookup completes, possibly after RunScan has
                    // returned and after the summary has tallied this result. Three or more
                    // flagging engines turn the verdict Malicious and require confirmation, but
                    // the file is never quarantined here. Callers learn of the change only through
                    // onCloudUpdated, which fires whether or not the file was flagged.
                    _vt.EnqueueLookup(filePath, res.Sha256, vtApiKey, (fp, vtRes) =>
                    {
                        res.CloudPending = false;
                        if (vtRes != null && vtRes.Found && vtRes.MaliciousCount >= 3)
                        {
                            lock (res.Findings)
                            {
                                res.Findings.Add(new LayerFinding
                                {
                                    Layer = LayerId.Layer5CloudVirusTotal,
                                    RuleId = "Cloud.VirusTotal",
                                    Verdict = ThreatVerdict.Malicious,
                                    Title = string.Format("VirusTotal flagged ({0} engines)", vtRes.MaliciousCount),
                                    Detail = vtRes.Permalink ?? ""
                                });
                            }
                            res.Verdict = ThreatVerdict.Malicious;
                            res.RequiresConfirmation = true;
                            res.ActionTaken = "CloudAlertPendingConfirm";
                        }
                        if (onCloudUpdated != null) onCloudUpdated(res);
                    });
                }
            }

            return res;
        }

        /// <summary>
        /// Overwrites any earlier verdict and action, and adds a finding so that logs and reports
        /// show why the file was not scanned further.
        /// </summary>
        private static void MarkDefenderHandled(FileScanResult res)
        {
            res.Verdict = ThreatVerdict.DefenderHandled;
            res.ActionTaken = "DefenderHandled";
            res.Findings.Add(new LayerFinding
            {
                Layer = LayerId.Layer4NativeSecurity,
                RuleId = "Defender.RealTimePreempt",
                Verdict = ThreatVerdict.DefenderHandled,
                Title = "Detected & handled by Windows Defender Real-Time",
                Detail = "Windows Defender Real-Time Protection intercepted file access (WinError 225)."
            });
        }

        /// <summary>
        /// A Malicious finding wins over a Suspicious one, and Clean applies when neither is
        /// present. The one exception is a validly signed file whose only suspicious findings are
        /// Static.PeHighEntropy, which is judged Clean. RequiresConfirmation is only ever set here,
        /// never cleared, so the second call cannot undo the first.
        /// </summary>
        private static void AggregateVerdict(FileScanResult res, bool isMultiFileMaliciousZip, bool isSingleFileMaliciousZip)
        {
            bool hasMalicious = false;
            bool hasSuspicious = false;
            bool onlyBenignHeuristics = true;
            
            foreach (var f in res.Findings)
            {
                if (f.Verdict == ThreatVerdict.Malicious)
                {
                    hasMalicious = true;
                    onlyBenignHeuristics = false;
                }
                else if (f.Verdict == ThreatVerdict.Suspicious)
                {
                    hasSuspicious = true;
                    if (f.RuleId != "Static.PeHighEntropy")
                    {
                        onlyBenignHeuristics = false;
                    }
                }
            }
            
            // For example, a signed setup.exe whose only finding is Static.PeHighEntropy is judged
            // Clean. The same file with any other Suspicious rule stays Suspicious.
            if (!hasMalicious && hasSuspicious && onlyBenignHeuristics && res.IsSignedValid)
            {
                res.Verdict = ThreatVerdict.Clean;
                return;
            }
            
            if (hasMalicious)
            {
                res.Verdict = ThreatVerdict.Malicious;
                // A malicious archive with more than one entry needs confirmation. This applies
                // even when another layer also found the file Malicious.
                if (isMultiFileMaliciousZip && !isSingleFileMaliciousZip)
                {
                    res.RequiresConfirmation = true;
                }
            }
            else if (hasSuspicious)
            {
                res.Verdict = ThreatVerdict.Suspicious;
            }
            else
            {
                res.Verdict = ThreatVerdict.Clean;
            }
        }

        /// <summary>
        /// Compares case-insensitively. The extension must carry its leading dot, as
        /// Path.GetExtension returns it.
        /// </summary>
        private static bool MatchesExt(string ext, string[] list)
        {
            foreach (var e in list)
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private string LogsPath { get { return Path.Combine(AppPaths.LogsDir, "scan_logs.json"); } }

        /// <summary>
        /// Adds the summary to the front of the stored history and keeps only the 200 newest
        /// records. Because LoadLogs returns an empty list for an unreadable file, saving after
        /// such a failure replaces the history with this one record.
        /// </summary>
        public void SaveLog(ScanSummary summary)
        {
            if (summary == null) return;
            var logs = LoadLogs();
            var rec = new ScanLogRecord();
            rec.Id = summary.Id;
            // A summary that never got a finish time, still at DateTime.MinValue, is stamped with
            // the current time instead.
            rec.TimestampUnix = LicenseFormat.ToUnix(summary.FinishedUtc == DateTime.MinValue ? DateTime.UtcNow : summary.FinishedUtc);
            rec.Mode = summary.Mode.ToString();
            rec.Target = summary.TargetLabel ?? "";
            rec.TotalFiles = summary.TotalFiles;
            rec.MaliciousCount = summary.MaliciousCount;
            rec.SuspiciousCount = summary.SuspiciousCount;
            rec.QuarantinedCount = summary.QuarantinedCount;
            rec.DefenderHandledCount = summary.DefenderHandledCount;
            rec.SkippedCount = summary.SkippedCount;
            rec.Cancelled = summary.Cancelled;

            foreach (var res in summary.Results)
            {
                // Only Malicious, Suspicious and DefenderHandled files are listed, each described
                // by its first finding's title, or by its verdict when it has no findings.
                if (res.Verdict == ThreatVerdict.Malicious || res.Verdict == ThreatVerdict.Suspicious || res.Verdict == ThreatVerdict.DefenderHandled)
                {
                    string detail = res.Findings.Count > 0 ? res.Findings[0].Title : res.Verdict.ToString();
                    rec.ThreatDetails.Add(string.Format("[{0}] {1} ({2})", res.Verdict, res.FilePath, detail));
                }
            }
            logs.Insert(0, rec);
            if (logs.Count > 200) logs.RemoveRange(200, logs.Count - 200);

            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            AppPaths.WriteAllTextAtomic(LogsPath, ser.Serialize(logs));
        }

        /// <summary>
        /// Returns an empty list when the file is missing, cannot be parsed or deserializes to
        /// null, so callers never receive null.
        /// </summary>
        public List<ScanLogRecord> LoadLogs()
        {
            AppPaths.EnsureDirectories();
            if (!File.Exists(LogsPath)) return new List<ScanLogRecord>();
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var data = ser.Deserialize<List<ScanLogRecord>>(File.ReadAllText(LogsPath, System.Text.Encoding.UTF8));
                return data ?? new List<ScanLogRecord>();
            }
            catch { return new List<ScanLogRecord>(); }
        }

        /// <summary>
        /// A null format gives the text report, and any format other than json or csv also falls
        /// through to it. Timestamps are converted from Unix time to local time.
        /// </summary>
        public string ExportLogs(List<ScanLogRecord> logs, string format)
        {
            if (logs == null) logs = new List<ScanLogRecord>();
            string f = (format ?? "txt").ToLowerInvariant();
            if (f == "json")
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                return ser.Serialize(logs);
            }
            var sb = new System.Text.StringBuilder();
            if (f == "csv")
            {
                sb.AppendLine("Timestamp,Mode,Target,TotalFiles,Malicious,Suspicious,Quarantined,DefenderHandled,Skipped,Cancelled");
                foreach (var l in logs)
                {
                    var ts = LicenseFormat.FromUnix(l.TimestampUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    // Timestamp, mode and target are quoted, but only the target has its embedded
                    // quotes doubled. Cancelled prints as True or False.
                    sb.AppendFormat("\"{0}\",\"{1}\",\"{2}\",{3},{4},{5},{6},{7},{8},{9}\r\n",
                        ts, l.Mode, (l.Target ?? "").Replace("\"", "\"\""), l.TotalFiles, l.MaliciousCount, l.SuspiciousCount,
                        l.QuarantinedCount, l.DefenderHandledCount, l.SkippedCount, l.Cancelled);
                }
            }
            else
            {
                sb.AppendLine("USB Guard Scan Report — Sample Vendor");
                sb.AppendLine("=============================================================");
                foreach (var l in logs)
                {
                    string ts = LicenseFormat.FromUnix(l.TimestampUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    sb.AppendFormat("[{0}] {1} | {2} | Files={3}, Malicious={4}, Suspicious={5}, Quarantined={6}\r\n",
                        ts, l.Mode, l.Target, l.TotalFiles, l.MaliciousCount, l.SuspiciousCount, l.QuarantinedCount);
                    // Threat detail lines appear only in the text report; the CSV layout has no
                    // column for them.
                    if (l.ThreatDetails != null)
                    {
                        foreach (var d in l.ThreatDetails) sb.AppendLine("   - " + d);
                    }
                }
            }
            return sb.ToString();
        }
    }
}
