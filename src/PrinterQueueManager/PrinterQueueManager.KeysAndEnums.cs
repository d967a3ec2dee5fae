/*
 * Holds the licence key and token helpers, the update-package signature scheme and the shared
 * enums for printer, USB and licensing states. LicenseFormat builds, checks and displays
 * twelve-symbol keys whose last two symbols are checksums, and adds time, hashing, hardware-match
 * and date helpers. TokenCrypto signs a LicensePayload serialized by a caller-supplied JSON
 * function, and later returns that exact JSON only if its RSA SHA-256 signature verifies against a
 * public key given as XML. UpdateSigning builds the pipe-separated text an update signature covers
 * and verifies it the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

namespace PrinterQueueManager
{
    public static class LicenseFormat
    {
        /// <summary>
        /// A symbol's index here is its value in the checksums; a symbol outside this string makes
        /// a key invalid.
        /// </summary>
        public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // 32, no 0/O/1/I
        public const int TrialDays = 7;
        public const int OfflineGraceDays = 30;

        /// <summary>
        /// Returns -1 for any character outside the alphabet.
        /// </summary>
        static int IndexOf(char c) { return Alphabet.IndexOf(c); }

        // Accepts the key with or without dashes/spaces/lowercase or with a
        // DRARILIO- prefix.
        public static string NormalizeKey(string text)
        {
            // Null or empty input yields null, as does anything not reducing to exactly twelve
            // alphabet symbols; separators and other punctuation are simply dropped, and the
            // eight-letter DRARILIO prefix is cut whole, so abcd-efgh-jkmn and
            // DRARILIO-ABCD-EFGH-JKMN both become ABCDEFGHJKMN.
            if (string.IsNullOrEmpty(text)) return null;
            var raw = new StringBuilder();
            foreach (char c in text.ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) raw.Append(c);
            string s = raw.ToString();
            if (s.StartsWith("DRARILIO")) s = s.Substring(8);
            if (s.Length != 12) return null;
            foreach (char c in s) if (IndexOf(c) < 0) return null;
            return s;
        }

        // Two check symbols over 10 random ones catch single-character
        // transcription errors.
        static string CheckChars(string body10)
        {
            // Each symbol is weighted by position in both sums: for ten B symbols (value 1), s1 is
            // 55 and s2 is 345 times 12, or 4140, which mod 32 give 23 and 12, so the check
            // symbols are Z and N.
            int s1 = 0, s2 = 0;
            for (int i = 0; i < 10; i++)
            {
                int v = IndexOf(body10[i]);
                s1 += (i + 1) * v;
                s2 += (i * 7 + 3) * (v + 11);
            }
            return new string(new[] { Alphabet[s1 % 32], Alphabet[s2 % 32] });
        }

        public static bool IsValidBody(string body12)
        {
            // Expects an already normalized body; null or any length other than twelve fails
            // before the checksum is computed.
            if (body12 == null || body12.Length != 12) return false;
            return CheckChars(body12.Substring(0, 10)) == body12.Substring(10, 2);
        }

        public static string Format(string body12)
        {
            // Requires at least twelve characters and splits them into three groups of four after
            // the prefix; shorter input throws from Substring.
            return "DRARILIO-" + body12.Substring(0, 4) + "-" + body12.Substring(4, 4) + "-" + body12.Substring(8, 4);
        }

        public static string Canonical(string text)
        {
            // Chains NormalizeKey, the checksum test and Format, returning null when either check
            // rejects the text.
            string body = NormalizeKey(text);
            if (body == null || !IsValidBody(body)) return null;
            return Format(body);
        }

        public static string NewKey()
        {
            var b = new byte[10];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var body = new StringBuilder();
            // 256 is a multiple of 32, so b % 32 picks every symbol equally often; the two check
            // symbols are appended before grouping.
            for (int i = 0; i < 10; i++) body.Append(Alphabet[b[i] % 32]);
            string bodyText = body.ToString();
            return Format(bodyText + CheckChars(bodyText));
        }

        // Hides the middle group of a formatted key for display.
        public static string Masked(string key)
        {
            // Null becomes an empty string, and a value shorter than 19 characters is returned
            // unchanged.
            if (string.IsNullOrEmpty(key) || key.Length < 19) return key ?? "";
            return key.Substring(0, 9) + "-••••-" + key.Substring(15);
        }

        /// <summary>
        /// The cast truncates fractional seconds; Local and Unspecified values are converted to UTC
        /// before the epoch is subtracted.
        /// </summary>
        public static long ToUnix(DateTime utc) { return (long)(utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
        public static DateTime FromUnix(long s) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s); }
        public static long NowUnix() { return ToUnix(DateTime.UtcNow); }

        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                // Null hashes as the empty string; the result is always 64 lowercase hex
                // characters.
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder();
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static int HwMatches(IList<string> a, IList<string> b)
        {
            if (a == null || b == null) return 0;
            int n = 0;
            // Only the first three entries are compared, index by index rather than as sets, and
            // an empty entry never counts, so the result is 0 to 3.
            for (int i = 0; i < 3 && i < a.Count && i < b.Count; i++)
                if (!string.IsNullOrEmpty(a[i]) && string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        public static string ThaiDate(DateTime local)
        {
            string[] months = { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };
            // The month array is indexed by DateTime.Month minus one and the year is shifted by
            // 543, so 5 March 2024 prints 5, the third entry and 2567.
            return string.Format("{0} {1} {2}", local.Day, months[local.Month - 1], local.Year + 543);
        }
        public static string ThaiDateShort(DateTime local)
        {
            string[] months = { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };
            // Prints the shifted year's last two digits with a leading zero: a year of 2057
            // becomes 2600 and prints as 00.
            return string.Format("{0} {1} {2:00}", local.Day, months[local.Month - 1], (local.Year + 543) % 100);
        }
    }

    /// <summary>
    /// Produced by TokenCrypto.Sign: p holds the Base64 payload JSON bytes and s the Base64
    /// signature over exactly those bytes.
    /// </summary>
    public class SignedToken
    {
        public string p { get; set; }
        public string s { get; set; }
    }

    /// <summary>
    /// The object TokenCrypto.Sign hands to its toJson delegate before signing.
    /// </summary>
    public class LicensePayload
    {
        public string app { get; set; }
        public string t { get; set; }
        public string k { get; set; }
        public string c { get; set; }
        public string n { get; set; }
        public string m { get; set; }
        public string[] h { get; set; }
        public long i { get; set; }
        public long e { get; set; }
        public long ck { get; set; }
        public long ts { get; set; }
    }

    public static class UpdateSigning
    {
        public static string Payload(string version, string sha256, long size, bool rollback)
        {
            // The hash is lowercased and null becomes empty, so version 1.4.9, hash AB12, size
            // 2048 and no rollback yield PDUPD1|1.4.9|ab12|2048|0.
            return "PDUPD1|" + version + "|" + (sha256 ?? "").ToLowerInvariant() + "|" + size + "|" + (rollback ? "1" : "0");
        }

        // Printer Doctor signatures remain byte-for-byte compatible;
        // every sibling bundle binds its application identity.
        public static string Payload(string app, string version, string sha256,
                                     long size, bool rollback)
        {
            // A null, empty or printer-doctor identity, in any case, falls back to the PDUPD1
            // text; any other app is trimmed and lowercased after a PDUPD2 marker, so a signature
            // made for one app never matches another's payload.
            if (string.IsNullOrEmpty(app) ||
                string.Equals(app, "printer-doctor", StringComparison.OrdinalIgnoreCase))
                return Payload(version, sha256, size, rollback);
            return "PDUPD2|" + app.Trim().ToLowerInvariant() + "|" + version + "|" +
                   (sha256 ?? "").ToLowerInvariant() + "|" + size + "|" +
                   (rollback ? "1" : "0");
        }

        public static bool Verify(string payload, string sigBase64, string publicKeyXml)
        {
            // A missing signature or key returns false without touching RSA.
            if (string.IsNullOrEmpty(sigBase64) || string.IsNullOrEmpty(publicKeyXml)) return false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                {
                    // Keeps the imported public key out of the Windows key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // The payload is verified as UTF-8 bytes hashed with SHA-256, so signer and
                    // verifier must build the identical string.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(payload),
                        sha, Convert.FromBase64String(sigBase64));
                }
            }
            catch { return false; }
        }
    }

    public static class TokenCrypto
    {
        /// <summary>
        /// The caller supplies the RSA provider, which must hold a private key, and keeps ownership
        /// of it; only the hash object is disposed here.
        /// </summary>
        public static SignedToken Sign(LicensePayload payload, RSACryptoServiceProvider rsa, Func<object, string> toJson)
        {
            byte[] json = Encoding.UTF8.GetBytes(toJson(payload));
            byte[] sig;
            using (var sha = new SHA256CryptoServiceProvider())
                sig = rsa.SignData(json, sha);
            // The signed bytes are stored verbatim, so verification never depends on
            // re-serializing the payload the same way.
            return new SignedToken { p = Convert.ToBase64String(json), s = Convert.ToBase64String(sig) };
        }

        // Returns the payload JSON only when the token still verifies, so a
        // swapped or edited token is rejected.
        public static string Verify(SignedToken token, string publicKeyXml)
        {
            if (token == null || string.IsNullOrEmpty(token.p) || string.IsNullOrEmpty(token.s) || string.IsNullOrEmpty(publicKeyXml)) return null;
            try
            {
                byte[] json = Convert.FromBase64String(token.p);
                byte[] sig = Convert.FromBase64String(token.s);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // A failed check returns null before any text is decoded.
                    using (var sha = new SHA256CryptoServiceProvider()) if (!rsa.VerifyData(json, sha, sig)) return null;
                }
                return Encoding.UTF8.GetString(json);
            }
            catch { return null; }
        }
    }

}
namespace UsbGuard
{
    /// <summary>
    /// Unlike the PrinterQueueManager enum of the same name, this one has no trial states, so the
    /// numeric values of the two differ from Expired onward.
    /// </summary>
    public enum LicState { Pending, Licensed, Expired, NeedCheck, Locked }
    /// <summary>
    /// Numbering starts at 1, so the later layers are 2 to 5 and the default value 0 names no
    /// layer.
    /// </summary>
    public enum LayerId { Layer1UsbHeuristics = 1, Layer2StaticBinary, Layer3HashAndPattern, Layer4NativeSecurity, Layer5CloudVirusTotal }
    public enum ScanMode { Quick, Manual, UsbAutoFull, UsbFastGuard, ContextMenu }
    public enum ThreatVerdict { Clean, Suspicious, Malicious, Skipped, DefenderHandled }
    public enum UninstallMode { Cancel, KeepQuarantine, WipeAll }
}
namespace PrinterQueueManager
{
    public enum PortKind { TcpIp, Wsd, Usb, SharedNetwork, LocalLegacy, Virtual, Other }
    public enum DriverCategory
    {
        OfficialManufacturer,
        MicrosoftClassGeneric,
        MicrosoftVirtual,
        ThirdPartyVirtual,
        UnknownOrCustom
    }
    public enum HandoverAction { ActivateExisting, ReplaceOlder }
    public enum HealthSeverity { Good, Info, Warning, Critical }
    public interface IMeasure
    {
        int MeasureHeight(int width);
    }
    public enum IosTone { Neutral, Accent, Success, Warning, Danger }
    public enum LicState { Pending, Licensed, Trial, TrialOver, Expired, NeedCheck, Locked }
    public enum PrinterFamily { Inkjet, Laser, Label }
    public enum TestKind { Quick, ColorNozzle, Alignment, PaperFeed, TextBarcode, Laser, Label, Queue }
    public enum Ui3Icon
    {
        None,
        Printer,
        Queue,
        ShieldCheck,
        Chip,
        Wrench,
        Refresh,
        Broom,
        Restart,
        Export,
        Pause,
        Play,
        Online,
        Star,
        TestPage,
        Ping,
        Gear,
        Globe,
        Folder,
        Copy,
        Cancel,
        Alert,
        Spark,
        Moon,
        Sun,
        Network,
        Trash,
        Bell,
        Phone,
        Check,
        Swap,
        QrCode,
        Image,
        PrinterSearch,
        Shield,
        ShieldAlert,
        Undo,
        Share,
        Plus,
        PaperOutput,
        Info,
        Database
    }
}
/// <summary>
/// Declared outside any namespace, so code in the assembly reaches it by its bare name.
/// </summary>
internal enum StartupKind { Registry, Folder, Store, Task }

namespace CustomerMonitorUpdates
{
    internal static class AppUpdater
    {
        /// <summary>
        /// As a const, this string is compiled into each place that reads it.
        /// </summary>
        internal const string CurrentVersion = "1.4.9";
    }
}
