/*
 * Decides whether protected features are unlocked by keeping a server-signed licence token on disk
 * and re-verifying it offline against the embedded public key and this machine's identity.
 * Activation and a periodic heartbeat post JSON to the configured servers in turn. Each accepted
 * reply can replace the token, revoke it with a signed blocked token, or carry an update offer.
 * Usage counts are kept in a small key=value file and sent on heartbeats. They are subtracted only
 * after the server answers ok. Key format, check characters, time conversion and the pure state
 * rules live in separate static helpers used by this flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace UsbGuard
{
    /// <summary>
    /// Snapshot shown to the UI: Expires and Checked are local times, DaysLeft is whole days
    /// rounded up and never negative, and Allowed is true only for Licensed.
    /// </summary>
    public class LicenseView
    {
        public LicState State;
        public string Customer;
        public string Note;
        public string Key;
        public DateTime Expires;   // local
        public DateTime Checked;   // local last verified
        public int DaysLeft;
        public bool Allowed { get { return LicensePolicy.IsFeatureAllowed(State); } }
    }

    /// <summary>สถิติการใช้งาน (จำนวนครั้ง ไม่ใช่เนื้อหาไฟล์)</summary>
    public static class UsageStats
    {
        /// <summary>
        /// Gate serialises all access to _pending, which is loaded lazily from disk and rewritten
        /// after every change, so counts survive restarts until the server accepts them.
        /// </summary>
        static readonly object Gate = new object();
        static Dictionary<string, long> _pending;

        static string PendingPath { get { return Path.Combine(AppPaths.DataDir, "stats_pending.txt"); } }

        /// <summary>
        /// Runs only under Gate. Each line is split at its last '=', so keys may themselves contain
        /// '='. Lines with no '=', a leading '=' or an unparsable number are skipped, and a read
        /// error leaves whatever was parsed so far.
        /// </summary>
        static void EnsureLoaded()
        {
            if (_pending != null) return;
            _pending = new Dictionary<string, long>();
            try
            {
                if (File.Exists(PendingPath))
                {
                    foreach (string line in File.ReadAllLines(PendingPath, Encoding.UTF8))
                    {
                        int i = line.LastIndexOf('=');
                        if (i <= 0) continue;
                        long v;
                        if (long.TryParse(line.Substring(i + 1), out v))
                            _pending[line.Substring(0, i)] = v;
                    }
                }
            }
            catch { }
        }

        static void SavePending()
        {
            try
            {
                AppPaths.EnsureDirectories();
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, long> kv in _pending)
                    sb.Append(kv.Key.Replace("\n", " ").Replace("\r", " ")).Append('=').Append(kv.Value).Append('\n');
                // Write errors are swallowed; the counts stay in memory and are written again on
                // the next save.
                AppPaths.WriteAllTextAtomic(PendingPath, sb.ToString());
            }
            catch { }
        }

        public static void Add(string key) { Add(key, 1); }

        public static void Add(string key, long delta)
        {
            // Empty keys and non-positive deltas are ignored, so counts only grow here; every
            // accepted call rewrites the whole file.
            if (string.IsNullOrEmpty(key) || delta <= 0) return;
            lock (Gate)
            {
                EnsureLoaded();
                long cur;
                _pending.TryGetValue(key, out cur);
                _pending[key] = cur + delta;
                SavePending();
            }
        }

        /// <summary>
        /// Returns a copy so a caller can send it while Add keeps changing the live dictionary.
        /// </summary>
        public static Dictionary<string, long> Snapshot()
        {
            lock (Gate)
            {
                EnsureLoaded();
                return new Dictionary<string, long>(_pending);
            }
        }

        /// <summary>
        /// Subtracts what was sent instead of clearing, so increments made during the request
        /// survive. For example, if pending open=5 is snapshotted and sent while two Adds raise it
        /// to 7, Commit leaves 4. Keys that reach zero or below are removed, and keys no longer
        /// pending are skipped.
        /// </summary>
        public static void Commit(Dictionary<string, long> sent)
        {
            if (sent == null) return;
            lock (Gate)
            {
                EnsureLoaded();
                foreach (KeyValuePair<string, long> kv in sent)
                {
                    long cur;
                    if (!_pending.TryGetValue(kv.Key, out cur)) continue;
                    if (cur <= kv.Value) _pending.Remove(kv.Key);
                    else _pending[kv.Key] = cur - kv.Value;
                }
                SavePending();
            }
        }
    }

    /// <summary>Activation + periodic entitlement check against our server.</summary>
    public static class LicenseManager
    {
        public const string ProductId = "usb-guard";

        private static readonly object Gate = new object();
        /// <summary>
        /// Starts Locked and is replaced only through SetView or ConfigureForTest.
        /// </summary>
        private static LicenseView _current = new LicenseView { State = LicState.Locked };
        /// <summary>
        /// Filled once by EnsureResourcesLoaded; an empty key string or an empty server array means
        /// nothing was found.
        /// </summary>
        private static string _publicKeyXml;
        private static string[] _servers;
        private static System.Threading.Timer _heartbeatTimer;

        public static event EventHandler StateChanged;

        /// <summary>
        /// Reads through HostedLicense.Usb() rather than from _current.
        /// </summary>
        public static LicenseView CurrentView { get { return HostedLicense.Usb(); } }

        public static string PublicKeyXml { get { EnsureResourcesLoaded(); return _publicKeyXml; } }

        public static string[] ServerUrls { get { EnsureResourcesLoaded(); return _servers; } }

        public static void EnsureTls()
        {
            // Tries a combined protocol value first and falls back to Tls12 alone if that
            // assignment throws; a second failure is ignored and the previous setting stays.
            try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288); }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch { }
            }
        }

        /// <summary>Test hook — overrides embedded key/server trust anchors.</summary>
        public static void ConfigureForTest(string publicKeyXml, string[] serverUrls)
        {
            // EnsureResourcesLoaded fills only null or empty fields, so non-empty values set here
            // are kept, and the view restarts Locked.
            lock (Gate)
            {
                _publicKeyXml = publicKeyXml;
                _servers = serverUrls;
                _current = new LicenseView { State = LicState.Locked };
            }
        }

        /// <summary>
        /// Returns null when the resource is missing or unreadable, which makes callers try a file
        /// beside the executable instead.
        /// </summary>
        private static string ReadEmbeddedText(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(resourceName))
                {
                    if (s == null) return null;
                    using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                        return r.ReadToEnd();
                }
            }
            catch { return null; }
        }

        private static void EnsureResourcesLoaded()
        {
            lock (Gate)
            {
                // An embedded resource wins over the file beside the executable; if neither exists
                // the key becomes an empty string, which the signature verifiers reject.
                if (string.IsNullOrEmpty(_publicKeyXml))
                {
                    string pub = ReadEmbeddedText("LicensePublic.xml");
                    if (string.IsNullOrEmpty(pub))
                    {
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license_public.xml");
                        if (File.Exists(path)) pub = File.ReadAllText(path, Encoding.UTF8);
                    }
                    _publicKeyXml = pub ?? "";
                }
                if (_servers == null)
                {
                    string raw = ReadEmbeddedText("LicenseServers.txt");
                    if (string.IsNullOrEmpty(raw))
                    {
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license_server.txt");
                        if (File.Exists(path)) raw = File.ReadAllText(path, Encoding.UTF8);
                    }
                    List<string> list = new List<string>();
                    if (!string.IsNullOrEmpty(raw))
                    {
                        // One URL per line. Blank lines are dropped and URLs rejected by
                        // IsAllowedServerUrl are skipped. A trailing slash is added so a relative
                        // path can be appended directly.
                        foreach (string line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string u = line.Trim();
                            if (!IsAllowedServerUrl(u)) continue;
                            list.Add(u.EndsWith("/") ? u : u + "/");
                        }
                    }
                    _servers = list.ToArray();
                }
            }
        }

        /// <summary>
        /// Accepts https only, or plain http to the loopback address when the
        /// USBGUARD_ALLOW_TEST_HTTP environment variable is exactly "1".
        /// </summary>
        private static bool IsAllowedServerUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return true;
            if (Environment.GetEnvironmentVariable("USBGUARD_ALLOW_TEST_HTTP") == "1" &&
                url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// TLS, trust anchors and machine identity are set up first so LoadLocalToken can verify
        /// the saved token for this machine before usage is counted.
        /// </summary>
        public static void Start()
        {
            EnsureTls();
            EnsureResourcesLoaded();
            MachineIdentity.Compute();
            LoadLocalToken();
            UsageStats.Add("open");

            // Created once until Stop. The first check runs after 15,000 ms, then every 900,000 ms
            // (15 minutes), on thread-pool threads; CheckNow's error text is discarded.
            if (_heartbeatTimer == null)
                _heartbeatTimer = new System.Threading.Timer(delegate { string e; CheckNow(out e); }, null, 15000, 900000);
        }

        public static void Stop()
        {
            try { if (_heartbeatTimer != null) { _heartbeatTimer.Dispose(); _heartbeatTimer = null; } } catch { }
        }

        private static JavaScriptSerializer Json()
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            // Raised to the maximum so large tokens or responses are not rejected by the
            // serializer's default length limit.
            s.MaxJsonLength = int.MaxValue;
            return s;
        }

        /// <summary>
        /// Any failure (missing file, bad JSON, bad signature, wrong app or machine) leaves the
        /// view Locked, and SetView still runs so listeners are notified.
        /// </summary>
        public static void LoadLocalToken()
        {
            EnsureResourcesLoaded();
            MachineIdentity.Compute();
            LicenseView next = new LicenseView { State = LicState.Locked };
            try
            {
                if (File.Exists(AppPaths.LicensePath))
                {
                    string raw = File.ReadAllText(AppPaths.LicensePath, Encoding.UTF8);
                    SignedToken tok = Json().Deserialize<SignedToken>(raw);
                    LicenseView v = VerifyTokenToView(tok);
                    if (v != null) next = v;
                }
            }
            catch { }
            SetView(next);
        }

        /// <summary>
        /// Returns null unless the signature verifies, the payload is a "lic" token for this
        /// product, and the machine matches by code or by at least two of the first three hardware
        /// hashes.
        /// </summary>
        private static LicenseView VerifyTokenToView(SignedToken tok)
        {
            string plain = TokenCrypto.Verify(tok, PublicKeyXml);
            if (string.IsNullOrEmpty(plain)) return null;
            LicensePayload p = Json().Deserialize<LicensePayload>(plain);
            if (!LicensePolicy.IsLicensePayloadForApp(p, ProductId)) return null;
            if (!string.Equals(p.m, MachineIdentity.Code, StringComparison.OrdinalIgnoreCase) &&
                LicenseFormat.HwMatches(p.h, MachineIdentity.Hw) < 2)
                return null;
            long now = LicenseFormat.NowUnix();
            // 30 days, i.e. 2,592,000 seconds, measured from ck, or from i when ck is not set.
            long gracePolicy = 30L * 24L * 3600L;
            // For example, with e still ahead and ck set 31 days ago, now exceeds ck + 2,592,000,
            // so the state is NeedCheck; once now reaches e the state is Expired whatever ck says.
            LicState st = LicensePolicy.GetLicenseState(p.e, p.ck > 0 ? p.ck : p.i, now, gracePolicy);
            return new LicenseView
            {
                State = st,
                Customer = p.c ?? "",
                Note = p.n ?? "",
                Key = p.k ?? "",
                Expires = LicenseFormat.FromUnix(p.e).ToLocalTime(),
                Checked = LicenseFormat.FromUnix(p.ck > 0 ? p.ck : p.i).ToLocalTime(),
                DaysLeft = Math.Max(0, (int)Math.Ceiling((p.e - now) / 86400.0))
            };
        }

        /// <summary>
        /// Stores the signed token itself rather than the view, so every load verifies it again.
        /// </summary>
        private static void SaveLocalToken(SignedToken tok)
        {
            AppPaths.EnsureDirectories();
            AppPaths.WriteAllTextAtomic(AppPaths.LicensePath, Json().Serialize(tok));
        }

        /// <summary>
        /// Delete errors are ignored; the caller resets the in-memory view separately.
        /// </summary>
        private static void ClearLocalToken()
        {
            try { if (File.Exists(AppPaths.LicensePath)) File.Delete(AppPaths.LicensePath); } catch { }
        }

        private static void SetView(LicenseView v)
        {
            lock (Gate) { _current = v; }
            // The handler is copied before the null check so an unsubscribe in between cannot null
            // it; it runs on the caller's thread, a thread-pool thread for heartbeat checks.
            EventHandler h = StateChanged;
            if (h != null) h(null, EventArgs.Empty);
        }

        /// <summary>
        /// Always sends app, machine identity, version and the share flag; the key is sent only
        /// when known. PC name, OS, hardware and non-empty usage stats are added only when
        /// ShareStats is on.
        /// </summary>
        private static Dictionary<string, object> BuildRequestPayload(string key, Dictionary<string, long> stats)
        {
            MachineIdentity.Compute();
            AppSettingsData cfg = SettingsStore.Load();
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["app"] = ProductId;
            if (!string.IsNullOrEmpty(key)) payload["key"] = key;
            payload["machine"] = MachineIdentity.Code;
            payload["hw"] = MachineIdentity.Hw;
            payload["ver"] = AppUpdater.CurrentVersion;
            payload["shareKnown"] = true;
            payload["share"] = cfg.ShareStats;
            if (cfg.ShareStats)
            {
                payload["pc"] = Environment.MachineName;
                payload["os"] = WindowsInfo.Get();
                payload["sys"] = SystemHardwareInfo.Collect();
                if (stats != null && stats.Count > 0)
                    payload["stats"] = stats;
            }
            return payload;
        }

        /// <summary>
        /// Property names match the server's JSON keys: lic carries a new licence token, blocked a
        /// signed revocation, and upd an update offer.
        /// </summary>
        private class WireResp
        {
            public bool ok { get; set; }
            public string error { get; set; }
            public string state { get; set; }
            public SignedToken lic { get; set; }
            public SignedToken blocked { get; set; }
            public UpdOffer upd { get; set; }
        }

        /// <summary>
        /// Tries servers in order and returns the first response that parses. Any exception moves
        /// on to the next server. If all fail, the result is null and error holds the last
        /// exception message.
        /// </summary>
        private static WireResp PostToServers(string path, Dictionary<string, object> payload, out string error)
        {
            EnsureTls();
            EnsureResourcesLoaded();
            error = null;
            string[] servers = ServerUrls;
            if (servers == null || servers.Length == 0)
            {
                error = "ไม่พบที่อยู่เซิร์ฟเวอร์คีย์";
                return null;
            }
            string body = Json().Serialize(payload);
            byte[] data = Encoding.UTF8.GetBytes(body);
            foreach (string baseUrl in servers)
            {
                // Checked again because ConfigureForTest can set URLs that never passed the filter
                // in EnsureResourcesLoaded.
                if (!IsAllowedServerUrl(baseUrl)) continue;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + path.TrimStart('/'));
                    req.Method = "POST";
                    req.ContentType = "application/json; charset=utf-8";
                    // 10-second limits on the request and on reading or writing, so a dead server
                    // delays the fallback by about that much.
                    req.Timeout = 10000;
                    req.ReadWriteTimeout = 10000;
                    req.ContentLength = data.Length;
                    using (Stream st = req.GetRequestStream()) { st.Write(data, 0, data.Length); }
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = r.ReadToEnd();
                        // A response that fails to deserialise throws, is caught below, and also
                        // moves on to the next server.
                        return Json().Deserialize<WireResp>(json);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// The key is canonicalised first, so a malformed key or wrong check characters fail
        /// without contacting a server; the returned token is saved and applied only after it
        /// verifies for this machine.
        /// </summary>
        public static bool Activate(string rawKey, out string error)
        {
            error = null;
            string key = LicenseFormat.Canonical(rawKey);
            if (key == null) { error = "รูปแบบคีย์ไม่ถูกต้อง (DRARILIO-XXXX-XXXX-XXXX)"; return false; }
            WireResp r = PostToServers("api/activate", BuildRequestPayload(key, null), out error);
            if (r == null)
            {
                if (string.IsNullOrEmpty(error)) error = "เชื่อมต่อเซิร์ฟเวอร์ไม่สำเร็จ";
                return false;
            }
            if (!r.ok || r.lic == null)
            {
                error = string.IsNullOrEmpty(r.error) ? "เปิดใช้งานคีย์ไม่สำเร็จ" : r.error;
                return false;
            }
            LicenseView v = VerifyTokenToView(r.lic);
            if (v == null) { error = "ลายเซ็นคีย์ไม่ถูกต้อง"; return false; }
            SaveLocalToken(r.lic);
            SetView(v);
            return true;
        }

        /// <summary>
        /// Sends the current key and pending usage counts; on a network failure it returns false
        /// and the counts stay queued for the next try.
        /// </summary>
        public static bool CheckNow(out string error)
        {
            error = null;
            string key = CurrentView != null ? CurrentView.Key : null;
            Dictionary<string, long> snap = UsageStats.Snapshot();
            WireResp r = PostToServers("api/check", BuildRequestPayload(key, snap), out error);
            if (r == null) return false;
            if (!r.ok) { error = r.error; return false; }

            // Committed only once the server replied ok, so a failed or rejected check keeps the
            // counts for retry.
            UsageStats.Commit(snap);

            // A verified new licence token replaces the stored one; a token that fails
            // verification is ignored and the current view stays.
            if (r.lic != null)
            {
                LicenseView v = VerifyTokenToView(r.lic);
                if (v != null)
                {
                    SaveLocalToken(r.lic);
                    SetView(v);
                }
            }
            else if (r.blocked != null)
            {
                // A blocked token must itself verify and name this product and machine code before
                // the local licence is deleted and the view is locked.
                string plain = TokenCrypto.Verify(r.blocked, PublicKeyXml);
                if (!string.IsNullOrEmpty(plain))
                {
                    LicensePayload p = Json().Deserialize<LicensePayload>(plain);
                    if (LicensePolicy.IsBlockedPayloadValid(p, ProductId, MachineIdentity.Code))
                    {
                        ClearLocalToken();
                        SetView(new LicenseView { State = LicState.Locked });
                    }
                }
            }

            // Update offers are passed on whether or not the licence changed.
            if (r.upd != null) AppUpdater.HandleOffer(r.upd);
            return true;
        }
    }

    // Key generation + checksum + time helpers.
    // Key format: DRARILIO-XXXX-XXXX-XXXX = 10 random base32 chars + 2 check chars.
    public static class LicenseFormat
    {
        /// <summary>
        /// Exactly 32 characters, so any value mod 32 maps straight to one character.
        /// </summary>
        public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // removed I L O 0 1
        public const int OfflineGraceDays = 30;

        static int IndexOf(char c) { return Alphabet.IndexOf(c); }

        /// <summary>
        /// Upper-cases the text and keeps only ASCII letters and digits, so dashes and spaces are
        /// ignored; returns null unless exactly 12 characters remain, all from Alphabet.
        /// </summary>
        public static string NormalizeKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            StringBuilder sb = new StringBuilder();
            foreach (char c in text.ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            string s = sb.ToString();
            if (s.StartsWith("DRARILIO")) s = s.Substring(8);
            if (s.Length != 12) return null;
            foreach (char c in s) if (IndexOf(c) < 0) return null;
            return s;
        }

        /// <summary>
        /// Two weighted sums over the alphabet indices of the 10 body characters, each taken mod
        /// 32. If every character is 'A' (index 0), s1 = 0 and s2 = 11 × 345 = 3795, and 3795 % 32
        /// = 19, so the check characters are "AV".
        /// </summary>
        static string CheckChars(string body10)
        {
            int s1 = 0, s2 = 0;
            for (int i = 0; i < 10; i++)
            {
                int v = IndexOf(body10[i]);
                s1 += (i + 1) * v;
                s2 += (i * 7 + 3) * (v + 11);
            }
            return new string(new[] { Alphabet[s1 % 32], Alphabet[s2 % 32] });
        }

        /// <summary>
        /// True only when the last two characters equal CheckChars of the first ten.
        /// </summary>
        public static bool IsValidBody(string body12)
        {
            if (body12 == null || body12.Length != 12) return false;
            return CheckChars(body12.Substring(0, 10)) == body12.Substring(10, 2);
        }

        /// <summary>
        /// Expects a 12-character body; shorter input throws.
        /// </summary>
        public static string Format(string body12)
        {
            return "DRARILIO-" + body12.Substring(0, 4) + "-" + body12.Substring(4, 4) + "-" + body12.Substring(8, 4);
        }

        public static string Canonical(string text)
        {
            string b = NormalizeKey(text);
            if (b == null || !IsValidBody(b)) return null;
            return Format(b);
        }

        public static string NewKey()
        {
            byte[] data = new byte[10];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            StringBuilder sb = new StringBuilder();
            // 256 is a multiple of 32, so reducing each random byte mod 32 makes every alphabet
            // character equally likely.
            for (int i = 0; i < 10; i++) sb.Append(Alphabet[data[i] % 32]);
            string b = sb.ToString();
            return Format(b + CheckChars(b));
        }

        public static string Masked(string key)
        {
            // Keys shorter than 19 characters are returned unchanged; otherwise the middle group
            // is replaced with dots and the rest is kept.
            if (string.IsNullOrEmpty(key) || key.Length < 19) return key ?? "";
            return key.Substring(0, 9) + "-••••-" + key.Substring(15);
        }

        public static long ToUnix(DateTime utc)
        {
            // The cast truncates fractional seconds toward zero.
            return (long)(utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static DateTime FromUnix(long s) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(s); }

        public static long NowUnix() { return ToUnix(DateTime.UtcNow); }

        public static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in d) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Counts how many of the first 3 hardware hashes match (case-insensitive).
        public static int HwMatches(IList<string> a, IList<string> b)
        {
            if (a == null || b == null) return 0;
            int n = 0;
            // An empty hash in a never counts, so missing hardware data cannot match.
            for (int i = 0; i < 3 && i < a.Count && i < b.Count; i++)
                if (!string.IsNullOrEmpty(a[i]) && string.Equals(a[i], b[i], StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        static readonly string[] ThaiMonths = { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };

        /// <summary>Format a local date in Thai (Buddhist year), e.g. "9 ต.ค. 2569".</summary>
        public static string ThaiDate(DateTime local)
        {
            // Month is 1-based, hence the -1 index; the Buddhist year is the Gregorian year plus
            // 543, so 2026 becomes 2569.
            return string.Format("{0} {1} {2}", local.Day, ThaiMonths[local.Month - 1], local.Year + 543);
        }
    }

    // Signed token: base64 payload + base64 RSA signature.
    public class SignedToken { public string p { get; set; } public string s { get; set; } }

    /// <summary>
    /// Short names mirror the token JSON: t separates "lic" from "blocked", m is the machine code,
    /// h the hardware hashes, and e, i and ck are Unix seconds read by VerifyTokenToView.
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

    public class UpdOffer
    {
        public string v { get; set; }
        public string sha { get; set; }
        public long size { get; set; }
        public bool rb { get; set; }
        public string sig { get; set; }
    }

    /// <summary>Pure entitlement rules.</summary>
    public static class LicensePolicy
    {
        /// <summary>
        /// Only Licensed unlocks features; NeedCheck and Expired are treated like Locked here.
        /// </summary>
        public static bool IsFeatureAllowed(LicState state)
        {
            return state == LicState.Licensed;
        }

        public static bool CanAccessQuarantine(LicState state)
        {
            return true;
        }

        public static bool CanAccessLogs(LicState state)
        {
            return true;
        }

        public static bool CanUninstall(LicState state)
        {
            return true;
        }

        public static LicState GetLicenseState(long expires, long checkedAt, long now, long offlineGraceSeconds)
        {
            // Expiry is tested before the grace window, so an expired licence never reports
            // NeedCheck, and now equal to expires already counts as Expired.
            if (now >= expires) return LicState.Expired;
            if (now > checkedAt + offlineGraceSeconds) return LicState.NeedCheck;
            return LicState.Licensed;
        }

        /// <summary>
        /// Requires the type "lic" exactly, case-sensitive, and a non-empty app equal to
        /// expectedApp ignoring case.
        /// </summary>
        public static bool IsLicensePayloadForApp(LicensePayload payload, string expectedApp)
        {
            if (payload == null) return false;
            if (!string.Equals(payload.t, "lic", StringComparison.Ordinal)) return false;
            if (string.IsNullOrEmpty(payload.app)) return false;
            return string.Equals(payload.app, expectedApp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blocked tokens must name this machine code; hardware hashes are not considered.
        /// </summary>
        public static bool IsBlockedPayloadValid(LicensePayload payload, string expectedApp, string machine)
        {
            return payload != null
                && string.Equals(payload.t, "blocked", StringComparison.Ordinal)
                && string.Equals(payload.app, expectedApp, StringComparison.OrdinalIgnoreCase)
                && string.Equals(payload.m, machine, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class UpdateSigning
    {
        /// <summary>
        /// Builds the exact text that update signatures cover: a fixed prefix, then the trimmed
        /// lower-case app, the version as given, the lower-case hash, the size and the rollback
        /// flag, joined by '|'.
        /// </summary>
        public static string Payload(string app, string version, string sha256, long size, bool rollback)
        {
            string a = (app ?? "").Trim().ToLowerInvariant();
            return "PDUPD2|" + a + "|" + version + "|" + (sha256 ?? "").ToLowerInvariant() + "|" + size + "|" + (rollback ? "1" : "0");
        }

        /// <summary>
        /// Any base64, key or crypto error returns false instead of throwing; PersistKeyInCsp is
        /// false so the imported public key is not stored in a key container.
        /// </summary>
        public static bool Verify(string payload, string sigBase64, string publicKeyXml)
        {
            if (string.IsNullOrEmpty(sigBase64) || string.IsNullOrEmpty(publicKeyXml)) return false;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(payload), sha, Convert.FromBase64String(sigBase64));
                }
            }
            catch { return false; }
        }
    }

    public static class TokenCrypto
    {
        /// <summary>
        /// Signs the UTF-8 JSON bytes with SHA-256 and stores both the bytes and the signature as
        /// base64, so Verify checks exactly the bytes that were signed.
        /// </summary>
        public static SignedToken Sign(LicensePayload payload, RSACryptoServiceProvider rsa, Func<object, string> toJson)
        {
            byte[] data = Encoding.UTF8.GetBytes(toJson(payload));
            byte[] sig;
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                sig = rsa.SignData(data, sha);
            return new SignedToken { p = Convert.ToBase64String(data), s = Convert.ToBase64String(sig) };
        }

        /// <summary>
        /// Returns the decoded payload text only if the signature matches; a null field, empty key,
        /// bad base64 or crypto error yields null.
        /// </summary>
        public static string Verify(SignedToken token, string publicKeyXml)
        {
            if (token == null || string.IsNullOrEmpty(token.p) || string.IsNullOrEmpty(token.s) || string.IsNullOrEmpty(publicKeyXml)) return null;
            try
            {
                byte[] data = Convert.FromBase64String(token.p);
                byte[] sig = Convert.FromBase64String(token.s);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
                        if (!rsa.VerifyData(data, sha, sig)) return null;
                }
                return Encoding.UTF8.GetString(data);
            }
            catch { return null; }
        }
    }
}
