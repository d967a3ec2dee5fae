/*
 * Checks whether a file carries a valid Windows signature and scans files with external
 * command-line engines, reporting each hit as a LayerFinding for the native-security layer; the
 * model classes above carry scan results, progress, summaries, quarantine records and settings
 * between the rest of the program and this layer. A signature check first asks WinVerifyTrust
 * about a signature embedded in the file, then falls back to catalog lookup with SHA256 and then
 * SHA1 hashes. The built-in antivirus scanner is found on every call through FindMpCmdRunPath, so
 * scanning, status reads and the elevated update never hold a stale path. All child processes have
 * their output drained asynchronously, which keeps a full pipe from stalling them.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using CollectionsGeneric = System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace UsbGuard
{
    #region Public Models

    /// <summary>
    /// One reason from one detection layer; a FileScanResult gathers several of these in its
    /// Findings list.
    /// </summary>
    public class LayerFinding
    {
        public LayerId Layer;
        public string RuleId;
        public ThreatVerdict Verdict;
        public string Title;
        public string Detail;
    }

    /// <summary>
    /// Result for one scanned file; the constructor guarantees Findings is never null and stamps
    /// the scan time.
    /// </summary>
    public class FileScanResult
    {
        public string FilePath;
        public string FileName;
        public long FileSize;
        public string Sha256;
        public ThreatVerdict Verdict;
        public bool RequiresConfirmation;
        public string ArchiveInnerPath;
        public bool CloudPending;
        public bool IsSignedValid;
        public string SignerPublisher;
        /// <summary>
        /// Starts empty rather than null, so callers can add findings without checking.
        /// </summary>
        public CollectionsGeneric.List<LayerFinding> Findings;
        public string ActionTaken;
        public string QuarantineId;
        public DateTime ScannedAtUtc;

        /// <summary>
        /// ScannedAtUtc records when the object was created, not when scanning finished.
        /// </summary>
        public FileScanResult()
        {
            Findings = new CollectionsGeneric.List<LayerFinding>();
            ScannedAtUtc = DateTime.UtcNow;
        }
    }

    public class ScanProgress
    {
        public string CurrentFile;
        public int ScannedCount;
        public int TotalCount;
        public int MaliciousCount;
        public int SuspiciousCount;
        public int Percent;
    }

    /// <summary>
    /// Totals for one scan run; Results starts empty and Id is unique per instance.
    /// </summary>
    public class ScanSummary
    {
        public string Id;
        public ScanMode Mode;
        public string TargetLabel;
        public string UsbSerial;
        public DateTime StartedUtc;
        public DateTime FinishedUtc;
        public int TotalFiles;
        public int CleanCount;
        public int SuspiciousCount;
        public int MaliciousCount;
        public int QuarantinedCount;
        public int DefenderHandledCount;
        public int SkippedCount;
        public bool Cancelled;
        public bool CancelledByDriveRemoval;
        public CollectionsGeneric.List<FileScanResult> Results;

        public ScanSummary()
        {
            // The "N" format gives 32 hex digits with no hyphens or braces.
            Id = Guid.NewGuid().ToString("N");
            Results = new CollectionsGeneric.List<FileScanResult>();
        }
    }

    public class UsbDriveInfo
    {
        public string DriveRoot;
        public string VolumeLabel;
        public string FileSystem;
        public long TotalBytes;
        public long FreeBytes;
        public long UsedBytes;
        public string SerialNumber;
        public string Model;
        public bool IsFixedUsbDisk;
        public bool IsTrusted;
    }

    public class HiddenFolderItem
    {
        public string FolderPath;
        public string FolderName;
        public string PairedLnkPath;
        public bool Selected;

        /// <summary>
        /// Every hidden folder starts out ticked, so an item the user never touches stays selected.
        /// </summary>
        public HiddenFolderItem()
        {
            Selected = true;
        }
    }

    /// <summary>
    /// LayerReasons is created empty in the constructor, so it is never null on a new entry.
    /// </summary>
    public class QuarantineEntry
    {
        public string Id;
        public string OriginalName;
        public string OriginalPath;
        public string UsbSerial;
        public string Sha256;
        public long OriginalSize;
        public string Verdict;
        public string ReasonSummary;
        public CollectionsGeneric.List<string> LayerReasons;
        public long QuarantinedUnix;
        public string VaultFileName;

        public QuarantineEntry()
        {
            LayerReasons = new CollectionsGeneric.List<string>();
        }
    }

    public class PatternRule
    {
        public string Id;
        public string Title;
        public string Severity;
        public string Extensions;
        public string Pattern;
        public bool IsRegex;
        public string Description;
    }

    public class AllowlistItem
    {
        public string Sha256;
        public string Note;
        public long AddedUnix;
    }

    public class ScanLogRecord
    {
        public string Id;
        public long TimestampUnix;
        public string Mode;
        public string Target;
        public int TotalFiles;
        public int MaliciousCount;
        public int SuspiciousCount;
        public int QuarantinedCount;
        public int DefenderHandledCount;
        public int SkippedCount;
        public bool Cancelled;
        public CollectionsGeneric.List<string> ThreatDetails;
        public ScanLogRecord()
        {
            ThreatDetails = new CollectionsGeneric.List<string>();
        }
    }

    public class AppSettingsData
    {
        public string Language;
        public bool DarkMode;
        public bool AutoScanUsb;
        public bool AutoQuarantineMalicious;
        public bool VirusTotalEnabled;
        public bool ShareStats;
        public string EncryptedAbuseChAuthKey;
        public string EncryptedVirusTotalApiKey;
        public string YaraExePath;
        public string YaraRulesDir;
        public string ClamScanPath;
        public long LastMalwareBazaarUpdateUnix;
        public CollectionsGeneric.List<AllowlistItem> Allowlist;
        public CollectionsGeneric.List<string> TrustedUsbSerials;
        public CollectionsGeneric.List<string> CustomBlocklistHashes;

        /// <summary>
        /// New settings default to language "th", auto-scan and auto-quarantine on, and the
        /// VirusTotal lookup and stats sharing off; all three lists start empty rather than null.
        /// </summary>
        public AppSettingsData()
        {
            Language = "th";
            DarkMode = false;
            AutoScanUsb = true;
            AutoQuarantineMalicious = true;
            VirusTotalEnabled = false;
            ShareStats = false;
            Allowlist = new CollectionsGeneric.List<AllowlistItem>();
            TrustedUsbSerials = new CollectionsGeneric.List<string>();
            CustomBlocklistHashes = new CollectionsGeneric.List<string>();
        }
    }

    public class DefenderStatus
    {
        public bool Available;
        public string SignatureVersion;
        /// <summary>
        /// Stays null when the registry holds no usable applied-signature time.
        /// </summary>
        public DateTime? UpdatedUtc;
        public string ExecutablePath;
    }

    public class VirusTotalResult
    {
        public bool Found;
        public int MaliciousCount;
        public int SuspiciousCount;
        public int HarmlessCount;
        public string Permalink;
        public string Error;
    }

    public class RestoreResult
    {
        public bool Success;
        public bool DestinationMissing;
        public bool CollisionDetected;
        public string RestoredPath;
        public string Error;
    }

    /// <summary>
    /// What InspectZip found in one archive, nested archives included: every inner finding, the
    /// entries judged Malicious or Suspicious, the number of file entries seen, and the first cap
    /// that stopped the inspection early.
    /// </summary>
    public class ArchiveInspectionResult
    {
        public CollectionsGeneric.List<LayerFinding> Findings;
        public CollectionsGeneric.List<string> MaliciousEntries;
        public CollectionsGeneric.List<string> SuspiciousEntries;
        public int TotalEntries;
        public bool ExceededZipBombCap;
        public string CapReason;

        public ArchiveInspectionResult()
        {
            Findings = new CollectionsGeneric.List<LayerFinding>();
            MaliciousEntries = new CollectionsGeneric.List<string>();
            SuspiciousEntries = new CollectionsGeneric.List<string>();
        }
    }

    public class DbUpdateReport
    {
        public bool Success;
        public int HashCount;
        public int RulesCount;
        public string Message;
    }

    #endregion

    #region Native / System Security (Layer 4)

    public static class NativeSecurityAnalyzer
    {
        /// <summary>
        /// Action ID passed to every WinVerifyTrust call here, for both embedded and catalog
        /// checks.
        /// </summary>
        private static readonly Guid ActionGenericVerifyV2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWinTrustData);

        /// <summary>
        /// Layouts must match the native structs field for field, in this order, because
        /// WinVerifyTrust reads them by position and checks cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
            public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
            public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData;
            public string pwszURLReference; public uint dwProvFlags; public uint dwUIContext;
        }

        /// <summary>
        /// Walks the whole InnerException chain and returns true at the first exception carrying
        /// error 225.
        /// </summary>
        public static bool IsWinError225(Exception ex)
        {
            // Check HRESULT for VIRUS_THREAT (0x800700E1) or Win32Exception 225
            while (ex != null)
            {
                int hr = Marshal.GetHRForException(ex);
                // The mask keeps the low 16 bits, so 0x800700E1 gives 0xE1, which is 225; any
                // facility carrying code 225 also matches.
                if (hr == unchecked((int)0x800700E1) || (hr & 0xFFFF) == 225) return true;
                // A Win32Exception reports a generic HRESULT, so its NativeErrorCode has to be
                // checked separately.
                Win32Exception wex = ex as Win32Exception;
                if (wex != null && wex.NativeErrorCode == 225) return true;
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Returns true for an embedded Authenticode signature that verifies, or else for a
        /// matching catalog signature; publisher gets the certificate subject or "" when none can
        /// be read.
        /// </summary>
        public static bool IsAuthenticodeSigned(string filePath, out string publisher)
        {
            publisher = "";
            // A missing or empty path returns false at once and never reaches the catalog
            // fallback.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;

            IntPtr pWinTrustData = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = filePath;

                // The file-info struct must sit in unmanaged memory because WINTRUST_DATA only
                // holds a pointer to it; the finally block frees it.
                pWinTrustData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pWinTrustData, false);

                WINTRUST_DATA wtd = new WINTRUST_DATA();
                wtd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                wtd.dwUIChoice = 2; // WTD_UI_NONE
                wtd.fdwRevocationChecks = 0; // WTD_REVOKE_NONE (Offline/No check for speed)
                wtd.dwUnionChoice = 1; // WTD_CHOICE_FILE
                wtd.pFile = pWinTrustData;
                wtd.dwStateAction = 1; // WTD_STATEACTION_VERIFY
                wtd.dwProvFlags = 4096; // WTD_CACHE_ONLY_URL_RETRIEVAL (No network timeouts)

                // Status 0 means the signature verified; any other value falls through to the
                // catalog check below.
                uint status = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref wtd);

                // Release State Data
                wtd.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                // The close call releases the state data the verify call opened, and it runs
                // whether or not verification succeeded.
                try { WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref wtd); } catch { }

                if (status == 0)
                {
                    try
                    {
                        // Reads the signer from the file's embedded certificate; if that throws,
                        // the method still returns true with publisher left as "".
                        X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
                        if (cert != null)
                        {
                            publisher = cert.Subject ?? "";
                        }
                    }
                    catch { }
                    return true;
                }
            }
            catch { }
            finally
            {
                // Runs on every path, including the early return on success.
                if (pWinTrustData != IntPtr.Zero) Marshal.FreeHGlobal(pWinTrustData);
            }

            // Catalog-signed signature fallback
            bool isCatalogSigned = IsCatalogSigned(filePath, out publisher);
            // Reached after a failed verify or any exception; this overwrites publisher, so a
            // failed embedded check never leaves a stale value.
            return isCatalogSigned;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_CATALOG_INFO
        {
            public uint cbStruct;
            public uint dwCatalogVersion;
            public string pcwszCatalogFilePath;
            public string pcwszMemberTag;
            public string pcwszMemberFilePath;
            public IntPtr hMemberFile;
            public IntPtr pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext;
        }

        [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        /// <summary>
        /// Tries SHA256 first, then SHA1; publisher comes from the first hash that verifies, and
        /// stays "" when both fail.
        /// </summary>
        private static bool IsCatalogSigned(string filePath, out string publisher)
        {
            publisher = "";
            string[] algs = new string[] { "SHA256", "SHA1" };
            foreach (string alg in algs)
            {
                if (TryVerifyCatalogWithAlg(filePath, alg, out publisher))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hashes the file with the given algorithm, finds a system catalog holding that hash, and
        /// verifies the file as a member of that catalog; every failure, thrown or returned, ends
        /// as false.
        /// </summary>
        private static bool TryVerifyCatalogWithAlg(string filePath, string hashAlg, out string publisher)
        {
            publisher = "";
            IntPtr hCatAdmin = IntPtr.Zero;
            IntPtr hCatInfo = IntPtr.Zero;
            IntPtr pCatalogInfo = IntPtr.Zero;
            GCHandle handleHash = default(GCHandle);

            try
            {
                // The hash algorithm name picks which catalog database the context searches.
                if (!CryptCATAdminAcquireContext2(out hCatAdmin, IntPtr.Zero, hashAlg, IntPtr.Zero, 0))
                {
                    return false;
                }

                // Compute file hash
                byte[] fileHashBytes;
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    uint cbHash = 0;
                    // First call with a null buffer only asks for the hash length; a length of 0
                    // means hashing is not possible, so the method gives up.
                    CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, fs.SafeFileHandle.DangerousGetHandle(), ref cbHash, null, 0);
                    if (cbHash == 0)
                    {
                        return false;
                    }

                    // Second call fills a buffer of the reported size, for example 32 bytes for
                    // SHA256.
                    fileHashBytes = new byte[cbHash];
                    if (!CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, fs.SafeFileHandle.DangerousGetHandle(), ref cbHash, fileHashBytes, 0))
                    {
                        return false;
                    }
                }

                // Find containing catalog
                hCatInfo = CryptCATAdminEnumCatalogFromHash(hCatAdmin, fileHashBytes, (uint)fileHashBytes.Length, 0, IntPtr.Zero);
                // A zero handle means no installed catalog lists this hash.
                if (hCatInfo == IntPtr.Zero)
                {
                    return false;
                }

                CATALOG_INFO ci = new CATALOG_INFO();
                ci.cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO));
                // Fills the catalog file path, which both the member verification and the
                // publisher lookup need.
                if (!CryptCATCatalogInfoFromContext(hCatInfo, ref ci, 0))
                {
                    return false;
                }

                // Run Authenticode verification with catalog member
                StringBuilder sb = new StringBuilder(fileHashBytes.Length * 2);
                // The member tag is the hash in uppercase hex, two characters per byte, so a
                // 32-byte hash gives a 64-character tag.
                foreach (byte b in fileHashBytes)
                {
                    sb.Append(b.ToString("X2"));
                }

                // Pinning keeps the array from moving while its address sits in unmanaged memory
                // for WinVerifyTrust; the finally block unpins it.
                handleHash = GCHandle.Alloc(fileHashBytes, GCHandleType.Pinned);
                IntPtr pCalcHash = handleHash.AddrOfPinnedObject();

                WINTRUST_CATALOG_INFO wtci = new WINTRUST_CATALOG_INFO();
                wtci.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO));
                // Names the catalog found above so verification checks the file against that
                // catalog.
                wtci.pcwszCatalogFilePath = ci.wszCatalogFile;
                wtci.pcwszMemberTag = sb.ToString();
                wtci.pcwszMemberFilePath = filePath;
                wtci.pbCalculatedFileHash = pCalcHash;
                wtci.cbCalculatedFileHash = (uint)fileHashBytes.Length;

                // Like the file-info case, the catalog struct is copied to unmanaged memory
                // because WINTRUST_DATA takes only a pointer.
                pCatalogInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)));
                Marshal.StructureToPtr(wtci, pCatalogInfo, false);

                WINTRUST_DATA wtd = new WINTRUST_DATA();
                wtd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                wtd.dwUIChoice = 2; // WTD_UI_NONE
                wtd.fdwRevocationChecks = 0; // WTD_REVOKE_NONE
                wtd.dwUnionChoice = 2; // WTD_CHOICE_CATALOG
                wtd.pFile = pCatalogInfo;
                wtd.dwStateAction = 1; // WTD_STATEACTION_VERIFY
                wtd.dwProvFlags = 4096; // WTD_CACHE_ONLY_URL_RETRIEVAL

                // Same verify-then-close sequence as the embedded check, with the catalog union
                // choice instead of a file.
                uint status = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref wtd);

                wtd.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                try { WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, ref wtd); } catch { }

                if (status == 0)
                {
                    // Placeholder publisher, used when the catalog's own certificate subject
                    // cannot be read or is empty.
                    publisher = "Windows Catalog Signed";
                    try
                    {
                        X509Certificate cert = X509Certificate.CreateFromSignedFile(ci.wszCatalogFile);
                        if (cert != null && !string.IsNullOrEmpty(cert.Subject))
                        {
                            publisher = cert.Subject;
                        }
                    }
                    catch { }
                    return true;
                }
            }
            catch { }
            finally
            {
                // Cleanup runs on every exit path; the catalog context is released before the
                // admin context because its release call needs the admin handle.
                if (handleHash.IsAllocated) handleHash.Free();
                if (pCatalogInfo != IntPtr.Zero) Marshal.FreeHGlobal(pCatalogInfo);
                if (hCatInfo != IntPtr.Zero && hCatAdmin != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
                if (hCatAdmin != IntPtr.Zero) CryptCATAdminReleaseContext(hCatAdmin, 0);
            }
            return false;
        }

        /// <summary>
        /// Returns the first MpCmdRun.exe found, or null; callers treat null as the scanner not
        /// being available.
        /// </summary>
        public static string FindMpCmdRunPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Windows Defender", "MpCmdRun.exe");
            // The Program Files copy wins whenever it exists; the platform folders are searched
            // only when it is missing.
            if (File.Exists(path)) return path;

            string platformDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows Defender", "Platform");
            try
            {
                if (Directory.Exists(platformDir))
                {
                    string[] subdirs = Directory.GetDirectories(platformDir);
                    // After an ordinal case-insensitive sort the loop walks from the end, so the
                    // lexically greatest folder name is tried first; with folders "4.18.1" and
                    // "4.18.2", "4.18.2" is checked first.
                    Array.Sort(subdirs, StringComparer.OrdinalIgnoreCase);
                    for (int i = subdirs.Length - 1; i >= 0; i--)
                    {
                        string candidate = Path.Combine(subdirs[i], "MpCmdRun.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Always returns a status object; a missing scanner or an unreadable registry only leaves
        /// fields empty.
        /// </summary>
        public static DefenderStatus GetDefenderSignatureInfo()
        {
            DefenderStatus status = new DefenderStatus();
            status.ExecutablePath = FindMpCmdRunPath();
            status.Available = !string.IsNullOrEmpty(status.ExecutablePath);

            try
            {
                // The 64-bit registry view is forced so the same key is read even when this
                // process runs as 32-bit.
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey sigKey = baseKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows Defender\Signature Updates"))
                {
                    if (sigKey != null)
                    {
                        status.SignatureVersion = sigKey.GetValue("AVSignatureVersion") as string;
                        object applied = sigKey.GetValue("AVSignatureApplied");
                        byte[] bArr = applied as byte[];
                        // The applied time must be exactly 8 bytes, a FILETIME; any other shape
                        // leaves UpdatedUtc null.
                        if (bArr != null && bArr.Length == 8)
                        {
                            // A zero or negative value is skipped so an unset time never turns
                            // into a date.
                            long fileTime = BitConverter.ToInt64(bArr, 0);
                            if (fileTime > 0)
                            {
                                status.UpdatedUtc = DateTime.FromFileTimeUtc(fileTime);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return status;
        }

        /// <summary>
        /// Returns a Malicious finding only when the scanner exits with code 2; a clean file,
        /// missing scanner, missing file, cancellation, 30-second timeout and any exception all
        /// return null.
        /// </summary>
        public static LayerFinding ScanWithDefenderCli(string filePath, Func<bool> isCancelled)
        {
            string mpStr = FindMpCmdRunPath();
            // The scanner path is looked up again here on every call.
            if (string.IsNullOrEmpty(mpStr) || string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = mpStr;
                // Double quotes are stripped from the path so it cannot break out of the quoted
                // argument.
                psi.Arguments = "-Scan -ScanType 3 -File \"" + filePath.Replace("\"", "") + "\" -DisableRemediation";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;

                using (Process proc = Process.Start(psi))
                {
                    if (proc == null) return null;
                    StringBuilder output = new StringBuilder();
                    // Output events arrive on other threads, so appends to the shared buffer are
                    // locked.
                    proc.OutputDataReceived += (s, e) => {
                        if (e.Data != null)
                        {
                            lock (output) output.AppendLine(e.Data);
                        }
                    };
                    // Standard error is read and discarded so the child never blocks on a full
                    // error pipe.
                    proc.ErrorDataReceived += (s, e) => { };

                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    // Polls every 50 ms instead of blocking, so cancellation is seen within about
                    // 50 ms and the whole scan is capped at 30 seconds.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                    while (!proc.HasExited)
                    {
                        // Cancellation kills the scanner and reports no finding, the same as a
                        // clean file.
                        if (isCancelled != null && isCancelled())
                        {
                            try { proc.Kill(); } catch { }
                            return null;
                        }
                        if (DateTime.UtcNow > deadline)
                        {
                            try { proc.Kill(); } catch { }
                            return null;
                        }
                        System.Threading.Thread.Sleep(50);
                    }
                    // The wait with no timeout also waits for the asynchronous output handlers to
                    // finish, so the buffer is complete before it is parsed.
                    proc.WaitForExit();

                    if (proc.ExitCode == 2) // Threat found
                    {
                        string outStr = output.ToString();
                        string threatName = "Windows Defender Threat";
                        // Looks for a line such as "Threat : Name" in any case; without one, the
                        // fixed default name is used.
                        Match m = Regex.Match(outStr, @"(?im)^\s*Threat\s*:\s*(.+)$");
                        if (m.Success)
                        {
                            threatName = m.Groups[1].Value.Trim();
                        }
                        return new LayerFinding
                        {
                            Layer = LayerId.Layer4NativeSecurity,
                            RuleId = "Defender.CliDetect",
                            Verdict = ThreatVerdict.Malicious,
                            Title = "Windows Defender detected: " + threatName,
                            Detail = threatName
                        };
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Starts a signature update with elevation and waits up to 90 seconds; returns true only
        /// on exit code 0, otherwise false with a message in error.
        /// </summary>
        public static bool LaunchElevatedDefenderUpdate(out string error)
        {
            error = null;
            string mpStr = FindMpCmdRunPath();
            if (string.IsNullOrEmpty(mpStr))
            {
                error = "ไม่พบ Windows Defender (MpCmdRun.exe)";
                return false;
            }

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(mpStr, "-SignatureUpdate");
                // Shell execute is required for the "runas" verb, which is what brings up the
                // elevation prompt.
                psi.UseShellExecute = true;
                psi.Verb = "runas";

                using (Process proc = Process.Start(psi))
                {
                    if (proc != null)
                    {
                        // Waits 90 seconds at most; if the process is still running, reading
                        // ExitCode throws and the general catch returns its message.
                        proc.WaitForExit(90000);
                        if (proc.ExitCode == 0) return true;
                        error = "MpCmdRun exit code: " + proc.ExitCode;
                        return false;
                    }
                }
            }
            catch (Win32Exception wex)
            {
                // 1223 is the error Windows returns when the user declines the elevation prompt,
                // so it gets its own fixed message.
                if (wex.NativeErrorCode == 1223)
                {
                    error = "ผู้ใช้ยกเลิกคำขอสิทธิ์ UAC";
                }
                else
                {
                    error = wex.Message;
                }
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Opens the Windows Security threat settings page through its URI scheme; any failure is
        /// ignored silently.
        /// </summary>
        public static void OpenWindowsSecuritySettings()
        {
            try
            {
                Process.Start(new ProcessStartInfo("windowsdefender://threatsettings") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Runs YARA and then ClamAV only when each is configured and present, and returns at most
        /// one finding from each; the list is empty, never null, when nothing matches or nothing is
        /// set up.
        /// </summary>
        public static CollectionsGeneric.List<LayerFinding> ScanWithOptionalCliEngines(
            string filePath, string yaraPath, string yaraRulesDir, string clamScanPath)
        {
            CollectionsGeneric.List<LayerFinding> findings = new CollectionsGeneric.List<LayerFinding>();
            // A missing target gives an empty list, so callers can always iterate the result.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return findings;

            // 1. Run YARA CLI if configured
            if (!string.IsNullOrEmpty(yaraPath) && File.Exists(yaraPath) &&
                !string.IsNullOrEmpty(yaraRulesDir) && Directory.Exists(yaraRulesDir))
            {
                try
                {
                    // Only top-level files matching "*.yar" in the rules folder are used, each run
                    // as a separate process with a 15-second limit.
                    foreach (string rule in Directory.GetFiles(yaraRulesDir, "*.yar"))
                    {
                        string stdOut;
                        // Exit code 0 with non-blank output counts as a match; a timeout returns
                        // -1 and is treated as no match.
                        int code = RunShortCli(yaraPath, "\"" + rule + "\" \"" + filePath.Replace("\"", "") + "\"", 15000, out stdOut);
                        if (code == 0 && !string.IsNullOrWhiteSpace(stdOut))
                        {
                            // The first token of YARA's output is taken as the rule name.
                            string[] lines = stdOut.Trim().Split(new char[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            string ruleName = lines[0];
                            findings.Add(new LayerFinding
                            {
                                Layer = LayerId.Layer4NativeSecurity,
                                RuleId = "YARA." + ruleName,
                                Verdict = ThreatVerdict.Malicious,
                                Title = "YARA rule matched: " + ruleName,
                                Detail = Path.GetFileName(rule) + " -> " + ruleName
                            });
                            // Stops after the first matching rules file, so at most one YARA
                            // finding is added.
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            // 2. Run ClamScan CLI if configured
            if (!string.IsNullOrEmpty(clamScanPath) && File.Exists(clamScanPath))
            {
                try
                {
                    string stdOut;
                    // ClamAV gets 30 seconds; only exit code 1 adds a finding, and its trimmed
                    // output becomes the detail.
                    int code = RunShortCli(clamScanPath, "--no-summary \"" + filePath.Replace("\"", "") + "\"", 30000, out stdOut);
                    if (code == 1) // FOUND
                    {
                        findings.Add(new LayerFinding
                        {
                            Layer = LayerId.Layer4NativeSecurity,
                            RuleId = "ClamAV.Detect",
                            Verdict = ThreatVerdict.Malicious,
                            Title = "ClamAV detected malware",
                            Detail = stdOut.Trim()
                        });
                    }
                }
                catch
                {
                }
            }

            return findings;
        }

        /// <summary>
        /// Thin wrapper kept private for the optional engines; it adds nothing to
        /// RunCliWithAsyncDrain.
        /// </summary>
        private static int RunShortCli(string exe, string args, int timeoutMs, out string stdout)
        {
            return RunCliWithAsyncDrain(exe, args, timeoutMs, out stdout);
        }

        /// <summary>
        /// Runs a process with output redirected and returns its exit code, or -1 if it did not
        /// start or ran past timeoutMs; it does not catch exceptions from Process.Start, so callers
        /// must.
        /// </summary>
        public static int RunCliWithAsyncDrain(string exe, string args, int timeoutMs, out string stdout)
        {
            stdout = "";
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            using (Process proc = Process.Start(psi))
            {
                // -1 marks a process that never started, the same value a timeout returns.
                if (proc == null) return -1;

                StringBuilder outBuf = new StringBuilder();
                // Output lines are collected under a lock because the handler runs on thread-pool
                // threads.
                proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (outBuf) outBuf.AppendLine(e.Data); };
                proc.ErrorDataReceived += (s, e) => { };

                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // On timeout the process is killed and whatever output was gathered so far is
                // still returned.
                if (!proc.WaitForExit(timeoutMs))
                {
                    try { proc.Kill(); } catch { }
                    stdout = outBuf.ToString();
                    return -1;
                }

                // The wait with no timeout, after the timed wait succeeds, lets the output
                // handlers finish so stdout is complete.
                proc.WaitForExit();
                stdout = outBuf.ToString();
                return proc.ExitCode;
            }
        }
    }

    #endregion
}
