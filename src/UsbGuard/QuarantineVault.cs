/*
 * The quarantine vault: a "Quarantine" folder under AppPaths.DataDir holding one <Id>.qvault file
 * per quarantined file and an index.json of QuarantineEntry records. A vault file holds the
 * original bytes XOR-ed with a key taken from the entry's Id, so it neither runs nor opens as what
 * it was; Restore reverses this from the index record alone. Every call rereads the index, and a
 * lock shared by all instances keeps two callers from writing it at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace UsbGuard
{
    public class QuarantineVault
    {
        private static readonly object Gate = new object();

        private static string VaultDir { get { return Path.Combine(AppPaths.DataDir, "Quarantine"); } }
        private static string IndexPath { get { return Path.Combine(VaultDir, "index.json"); } }

        public int Count { get { return List().Count; } }

        public List<QuarantineEntry> List()
        {
            lock (Gate) return LoadIndex();
        }

        /// <summary>
        /// Moves the file into the vault and returns its record. Throws when the file cannot be read
        /// or removed; in that case nothing is left behind in the vault.
        /// </summary>
        public QuarantineEntry QuarantineFile(string filePath, FileScanResult result, string usbSerial)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("filePath required");
            string fullPath = Path.GetFullPath(filePath);
            lock (Gate)
            {
                Directory.CreateDirectory(VaultDir);
                var entry = new QuarantineEntry();
                entry.Id = Guid.NewGuid().ToString("N");
                entry.VaultFileName = entry.Id + ".qvault";
                entry.OriginalName = Path.GetFileName(fullPath);
                entry.OriginalPath = fullPath;
                entry.UsbSerial = usbSerial ?? "";
                entry.Sha256 = result != null && !string.IsNullOrEmpty(result.Sha256) ? result.Sha256 : ThreatDatabase.ComputeSha256Streaming(fullPath);
                entry.OriginalSize = new FileInfo(fullPath).Length;
                entry.Verdict = result != null ? result.Verdict.ToString() : ThreatVerdict.Malicious.ToString();
                entry.QuarantinedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (result != null)
                {
                    entry.ReasonSummary = result.Findings.Count > 0 ? result.Findings[0].Title : entry.Verdict;
                    foreach (var f in result.Findings)
                        entry.LayerReasons.Add(f.RuleId + ": " + (string.IsNullOrEmpty(f.Detail) ? f.Title : f.Detail));
                }
                else entry.ReasonSummary = entry.Verdict;

                string vaultFile = Path.Combine(VaultDir, entry.VaultFileName);
                try
                {
                    Transform(fullPath, vaultFile, entry.Id);
                    File.Delete(fullPath);
                    var index = LoadIndex();
                    index.Add(entry);
                    SaveIndex(index);
                }
                catch
                {
                    try { if (File.Exists(vaultFile) && File.Exists(fullPath)) File.Delete(vaultFile); } catch { }
                    throw;
                }
                return entry;
            }
        }

        /// <summary>
        /// Restores to destinationFolderOrNull, or to the original folder when null. A missing folder
        /// gives DestinationMissing; a taken name gives a renamed copy and CollisionDetected.
        /// </summary>
        public RestoreResult Restore(string id, string destinationFolderOrNull, bool addToAllowlist)
        {
            var res = new RestoreResult();
            lock (Gate)
            {
                var index = LoadIndex();
                var entry = index.Find(e => e.Id == id);
                if (entry == null) { res.Error = "ไม่พบรายการในห้องกักกัน"; return res; }
                try
                {
                    string folder = destinationFolderOrNull ?? Path.GetDirectoryName(entry.OriginalPath);
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    {
                        res.DestinationMissing = true;
                        res.Error = I18n.T("vault.drive_missing");
                        return res;
                    }
                    string vaultFile = Path.Combine(VaultDir, entry.VaultFileName);
                    if (!File.Exists(vaultFile)) { res.Error = "ไม่พบไฟล์ในห้องกักกัน: " + entry.VaultFileName; return res; }

                    string target = Path.Combine(folder, entry.OriginalName);
                    string stem = Path.GetFileNameWithoutExtension(entry.OriginalName);
                    string ext = Path.GetExtension(entry.OriginalName);
                    for (int n = 1; File.Exists(target) || Directory.Exists(target); n++)
                    {
                        res.CollisionDetected = true;
                        target = Path.Combine(folder, stem + " (" + n + ")" + ext);
                    }
                    Transform(vaultFile, target, entry.Id);
                    File.Delete(vaultFile);
                    index.Remove(entry);
                    SaveIndex(index);
                    if (addToAllowlist) SettingsStore.AddAllowlist(entry.Sha256, entry.OriginalName);
                    res.Success = true;
                    res.RestoredPath = target;
                }
                catch (Exception ex) { res.Error = ex.Message; }
            }
            return res;
        }

        public bool DeletePermanently(string id)
        {
            lock (Gate)
            {
                var index = LoadIndex();
                var entry = index.Find(e => e.Id == id);
                if (entry == null) return false;
                try
                {
                    string vaultFile = Path.Combine(VaultDir, entry.VaultFileName);
                    if (File.Exists(vaultFile)) File.Delete(vaultFile);
                    index.Remove(entry);
                    SaveIndex(index);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>XOR with the 16 bytes of the Id's Guid; the same call undoes itself.</summary>
        private static void Transform(string from, string to, string id)
        {
            byte[] key = Guid.ParseExact(id, "N").ToByteArray();
            using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dst = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                long pos = 0;
                int read;
                while ((read = src.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < read; i++) buf[i] ^= key[(pos + i) % key.Length];
                    pos += read;
                    dst.Write(buf, 0, read);
                }
            }
        }

        private static List<QuarantineEntry> LoadIndex()
        {
            try
            {
                if (File.Exists(IndexPath))
                {
                    var list = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<QuarantineEntry>>(File.ReadAllText(IndexPath, Encoding.UTF8));
                    if (list != null) return list;
                }
            }
            catch { }
            return new List<QuarantineEntry>();
        }

        private static void SaveIndex(List<QuarantineEntry> index)
        {
            AppPaths.WriteAllTextAtomic(IndexPath, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(index));
        }
    }
}
