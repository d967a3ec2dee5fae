/*
 * Refreshes the threat database from outside sources. UpdateMalwareBazaar downloads a list of
 * recent SHA-256 hashes, keeps only valid lines and hands them to the database, which rewrites and
 * reloads its hash table; a cooldown stored in settings limits how often a real download runs.
 * ExportOfflinePack zips the hash file and custom rules with a manifest of their SHA-256 digests.
 * ImportOfflinePack checks such a pack in a staging folder before copying its files into place and
 * reloading. Results return as reports with a success flag, counts and a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace UsbGuard
{
    public class ThreatDbUpdater
    {
        /// <summary>
        /// Minimum gap of five minutes between real MalwareBazaar downloads.
        /// </summary>
        private const int CooldownSeconds = 300;
        private readonly ThreatDatabase _db;

        public ThreatDbUpdater(ThreatDatabase db)
        {
            _db = db;
        }

        /// <summary>abuse.ch MalwareBazaar recent SHA-256 export (requires free Auth-Key).</summary>
        public DbUpdateReport UpdateMalwareBazaar(string authKey, Func<string, string> httpGetOverride)
        {
            var report = new DbUpdateReport();
            if (string.IsNullOrWhiteSpace(authKey))
            {
                report.Success = false;
                report.Message = "กรุณากรอก abuse.ch Auth-Key ฟรีก่อนอัปเดต MalwareBazaar";
                return report;
            }

            var s = SettingsStore.Load();
            long now = LicenseFormat.NowUnix();
            // The cooldown is skipped when an override fetch is supplied, and it applies only
            // after a successful update, since the timestamp is saved only then. For example, a
            // last update at 1000 and now at 1120 gives a wait of 300 - 120 = 180 seconds.
            if (httpGetOverride == null && s.LastMalwareBazaarUpdateUnix > 0
                && (now - s.LastMalwareBazaarUpdateUnix) < CooldownSeconds)
            {
                long wait = CooldownSeconds - (now - s.LastMalwareBazaarUpdateUnix);
                report.Success = false;
                report.Message = string.Format("กรุณารออีก {0} วินาทีก่อนอัปเดต MalwareBazaar อีกครั้ง", wait);
                return report;
            }

            // The key is trimmed and URL-escaped as a path segment of the export URL.
            var url = "https://mb-api.abuse.ch/v2/files/exports/" + Uri.EscapeDataString(authKey.Trim()) + "/recent.txt";
            try
            {
                string body;
                if (httpGetOverride != null)
                {
                    body = httpGetOverride(url);
                }
                else
                {
                    // The 20-second timeout covers waiting for the response; an HTTP error status
                    // throws WebException, which ends in the catch below.
                    LicenseManager.EnsureTls();
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.UserAgent = "DorrolinUSBGuard/" + AppUpdater.CurrentVersion;
                    req.Timeout = 20000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        body = sr.ReadToEnd();
                    }
                }

                var hashes = new List<string>();
                if (!string.IsNullOrEmpty(body))
                {
                    // Blank lines and lines starting with # are skipped; a line is kept only if it
                    // parses as 64 hex digits, and it is kept in its trimmed text form.
                    foreach (var line in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var t = line.Trim();
                        if (t.Length == 0 || t.StartsWith("#")) { continue; }
                        byte[] tmp;
                        if (ThreatDatabase.TryParseSha256Hex(t, out tmp))
                        {
                            hashes.Add(t);
                        }
                    }
                }

                // An empty result leaves the existing database and the cooldown timestamp
                // untouched.
                if (hashes.Count == 0)
                {
                    report.Success = false;
                    report.Message = "ไม่พบรายการ SHA-256 ที่ถูกต้องจาก MalwareBazaar (โปรดตรวจ Auth-Key)";
                    return report;
                }

                // Replaces the whole hash table with this download; previous entries are not
                // merged in.
                _db.WriteSortedHashStore(hashes);
                // The timestamp is saved only after the hash store write succeeds.
                s.LastMalwareBazaarUpdateUnix = now;
                SettingsStore.Save(s);

                report.Success = true;
                report.HashCount = _db.HashCount;
                report.RulesCount = _db.RuleCount;
                report.Message = string.Format("อัปเดตฐานข้อมูล MalwareBazaar สำเร็จ ({0:N0} แฮช)", _db.HashCount);
            }
            catch (Exception ex)
            {
                report.Success = false;
                report.Message = "อัปเดต MalwareBazaar ไม่สำเร็จ: " + ex.Message;
            }

            return report;
        }

        /// <summary>Export hashes.bin, custom_rules.json, and integrity manifest as a .zip for offline import.</summary>
        public string ExportOfflinePack(string outputZipPath)
        {
            // Overwrites an existing output file. Each data file is optional, and its manifest
            // digest stays null when the file is absent.
            if (string.IsNullOrEmpty(outputZipPath)) { throw new ArgumentException("outputZipPath required"); }
            AppPaths.EnsureDirectories();
            if (File.Exists(outputZipPath)) { File.Delete(outputZipPath); }

            var manifest = new OfflinePackManifest();
            manifest.FormatVersion = 1;
            manifest.ExportedUnix = LicenseFormat.NowUnix();

            using (var zip = ZipFile.Open(outputZipPath, ZipArchiveMode.Create))
            {
                if (File.Exists(_db.HashBinPath))
                {
                    manifest.HashesSha256 = ThreatDatabase.ComputeSha256Streaming(_db.HashBinPath);
                    zip.CreateEntryFromFile(_db.HashBinPath, "hashes.bin", CompressionLevel.Optimal);
                }
                if (File.Exists(_db.CustomRulesPath))
                {
                    manifest.CustomRulesSha256 = ThreatDatabase.ComputeSha256Streaming(_db.CustomRulesPath);
                    zip.CreateEntryFromFile(_db.CustomRulesPath, "custom_rules.json", CompressionLevel.Optimal);
                }

                var ser = new JavaScriptSerializer();
                var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
                // Writes the manifest as UTF-8 without a byte order mark.
                using (var w = new StreamWriter(manifestEntry.Open(), new UTF8Encoding(false)))
                {
                    w.Write(ser.Serialize(manifest));
                }
            }
            return outputZipPath;
        }

        /// <summary>
        /// Stages entries in a uniquely named folder under the database directory, which the
        /// finally block deletes on every path. A missing manifest, an unsupported version, a
        /// digest mismatch or invalid rules ends the import before anything is copied into place,
        /// so the live database changes only after all checks pass.
        /// </summary>
        public DbUpdateReport ImportOfflinePack(string zipPath)
        {
            var report = new DbUpdateReport();
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
            {
                report.Success = false;
                report.Message = "ไม่พบไฟล์แพ็กฐานข้อมูลออฟไลน์";
                return report;
            }

            string tempDir = Path.Combine(AppPaths.DbDir, "import_stage_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                OfflinePackManifest man = null;
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    var me = zip.GetEntry("manifest.json");
                    if (me == null)
                    {
                        report.Message = "แพ็กไม่มี manifest.json";
                        return report;
                    }
                    using (var sr = new StreamReader(me.Open(), Encoding.UTF8))
                    {
                        var ser = new JavaScriptSerializer();
                        man = ser.Deserialize<OfflinePackManifest>(sr.ReadToEnd());
                    }
                    if (man == null || man.FormatVersion != 1)
                    {
                        report.Message = "รูปแบบ manifest.json ไม่รองรับ";
                        return report;
                    }

                    var entryHash = zip.GetEntry("hashes.bin");
                    string hashesPath = null;
                    if (entryHash != null)
                    {
                        hashesPath = Path.Combine(tempDir, "hashes.bin");
                        entryHash.ExtractToFile(hashesPath, true);
                        var actual = ThreatDatabase.ComputeSha256Streaming(hashesPath);
                        // A pack whose manifest lacks a digest for a file that is present fails
                        // this check, because a computed digest never equals null.
                        if (!string.Equals(actual, man.HashesSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            report.Message = "ค่า SHA-256 ของ hashes.bin ไม่ตรงกับ manifest (ไฟล์อาจถูกแก้ไขหรือเสียหาย)";
                            return report;
                        }
                    }

                    var entryRules = zip.GetEntry("custom_rules.json");
                    string rulesPath = null;
                    string rulesJson = null;
                    if (entryRules != null)
                    {
                        rulesPath = Path.Combine(tempDir, "custom_rules.json");
                        entryRules.ExtractToFile(rulesPath, true);
                        var actualR = ThreatDatabase.ComputeSha256Streaming(rulesPath);
                        if (!string.Equals(actualR, man.CustomRulesSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            report.Message = "ค่า SHA-256 ของ custom_rules.json ไม่ตรงกับ manifest";
                            return report;
                        }
                        // Rules are validated by compiling them before any live file is replaced.
                        rulesJson = File.ReadAllText(rulesPath, Encoding.UTF8);
                        string perr;
                        if (!_db.ValidateCustomRulesJson(rulesJson, out perr))
                        {
                            report.Message = "ชุดกฎ custom_rules.json ไม่ถูกต้อง: " + perr;
                            return report;
                        }
                    }

                    if (hashesPath != null)
                    {
                        // The hash file is copied straight over the live one, while the rules go
                        // through SaveCustomRulesJson, which writes the file and reloads the
                        // rules; its result is ignored because the JSON was already validated.
                        File.Copy(hashesPath, _db.HashBinPath, true);
                    }
                    if (rulesJson != null)
                    {
                        string sErr;
                        _db.SaveCustomRulesJson(rulesJson, out sErr);
                    }

                    // A full reload picks up the copied hash file, which nothing above has loaded
                    // yet.
                    _db.Load();
                    report.Success = true;
                    report.HashCount = _db.HashCount;
                    report.RulesCount = _db.RuleCount;
                    report.Message = string.Format("นำเข้าแพ็กออฟไลน์สำเร็จ ({0:N0} แฮช, {1} กฎ)", _db.HashCount, _db.RuleCount);
                    return report;
                }
            }
            catch (Exception ex)
            {
                report.Success = false;
                report.Message = "นำเข้าแพ็กออฟไลน์ไม่สำเร็จ: " + ex.Message;
                return report;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Serialized as manifest.json. Import requires FormatVersion 1, and ExportedUnix is
        /// written but not checked on import.
        /// </summary>
        private class OfflinePackManifest
        {
            public int FormatVersion;
            public long ExportedUnix;
            public string HashesSha256;
            public string CustomRulesSha256;
        }
    }
}
