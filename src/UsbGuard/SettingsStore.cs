/*
 * Keeps USB Guard's settings (AppSettingsData) as settings.json in AppPaths.DataDir. Load never
 * returns null: a missing or unreadable file gives the defaults. The abuse.ch and VirusTotal keys
 * are stored only encrypted for the current Windows user (DPAPI); the getters give the plain key,
 * or "" when none is stored or it cannot be decrypted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace UsbGuard
{
    public static class SettingsStore
    {
        /// <summary>
        /// One lock guards every read-modify-write of settings.json. Load takes it too, and C#
        /// locks are re-entrant, so AddAllowlist and the setters can call Load and Save while
        /// already holding it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// The same entropy is passed to both Protect and Unprotect. A blob protected with other
        /// entropy fails to decrypt, and Unprotect then returns "".
        /// </summary>
        private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("UsbGuard.Settings.ApiKey");

        private static string SettingsPath { get { return Path.Combine(AppPaths.DataDir, "settings.json"); } }

        public static AppSettingsData Load()
        {
            lock (Gate)
            {
                try
                {
                    if (File.Exists(SettingsPath))
                    {
                        // Content that deserializes to null falls through to the defaults. A parse
                        // error is swallowed the same way, and the next Save replaces the
                        // unreadable file.
                        var data = new JavaScriptSerializer().Deserialize<AppSettingsData>(File.ReadAllText(SettingsPath, Encoding.UTF8));
                        if (data != null) return data;
                    }
                }
                catch { }
                return new AppSettingsData();
            }
        }

        public static void Save(AppSettingsData settings)
        {
            // A null settings object is ignored, so the file on disk is left as it was.
            if (settings == null) return;
            lock (Gate)
            {
                // Creates the data folder first, so the first save on a new machine can write.
                AppPaths.EnsureDirectories();
                AppPaths.WriteAllTextAtomic(SettingsPath, new JavaScriptSerializer().Serialize(settings));
            }
        }

        /// <summary>A hash already on the list is not added twice.</summary>
        public static void AddAllowlist(string sha256, string note)
        {
            if (string.IsNullOrWhiteSpace(sha256)) return;
            lock (Gate)
            {
                var s = Load();
                // Matching ignores case, so "ABC…" and "abc…" count as one hash; null items are
                // skipped.
                foreach (var item in s.Allowlist)
                    if (item != null && string.Equals(item.Sha256, sha256, StringComparison.OrdinalIgnoreCase)) return;
                s.Allowlist.Add(new AllowlistItem { Sha256 = sha256, Note = note ?? "", AddedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                Save(s);
            }
        }

        public static bool IsTrustedUsb(string serial)
        {
            if (string.IsNullOrEmpty(serial)) return false;
            // Takes no lock of its own, because Load locks.
            return Load().TrustedUsbSerials.Exists(s => string.Equals(s, serial, StringComparison.OrdinalIgnoreCase));
        }

        public static void SetTrustedUsb(string serial, bool trusted)
        {
            if (string.IsNullOrEmpty(serial)) return;
            lock (Gate)
            {
                var s = Load();
                // All case-insensitive matches are removed before the add, so calling this twice
                // with true still leaves one entry, and false only removes.
                s.TrustedUsbSerials.RemoveAll(x => string.Equals(x, serial, StringComparison.OrdinalIgnoreCase));
                if (trusted) s.TrustedUsbSerials.Add(serial);
                Save(s);
            }
        }

        public static string GetAbuseChAuthKey() { return Unprotect(Load().EncryptedAbuseChAuthKey); }
        public static string GetVirusTotalApiKey() { return Unprotect(Load().EncryptedVirusTotalApiKey); }

        /// <summary>An empty key clears the stored one.</summary>
        public static void SetAbuseChAuthKey(string key)
        {
            // Load, change and Save run under a single lock, so two setters running at once cannot
            // drop each other's change.
            lock (Gate) { var s = Load(); s.EncryptedAbuseChAuthKey = Protect(key); Save(s); }
        }

        public static void SetVirusTotalApiKey(string key)
        {
            lock (Gate) { var s = Load(); s.EncryptedVirusTotalApiKey = Protect(key); Save(s); }
        }

        private static string Protect(string plain)
        {
            // Whitespace gives "", which Unprotect also maps to "". The key is trimmed first, so "
            // abc " reads back as "abc".
            if (string.IsNullOrWhiteSpace(plain)) return "";
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain.Trim()), KeyEntropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            // Bad Base64, or a blob from another Windows user, throws here and is turned into "".
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), KeyEntropy, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }
    }
}
