/*
 * Keeps per-machine license state for a main product and an optional share product, backed by
 * signed token files, a small state file and a registry timestamp under a shared data folder.
 * Start loads the embedded public key and server list, computes the machine identity, loads local
 * files under Gate, then runs CheckNow on a timer. Checks and activations build a request, post it
 * to the first server that answers, verify the signed reply and only then replace or delete the
 * local token. Per-product generation counters let a reply that arrives after a newer change be
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PrinterQueueManager
{
    /// <summary>
    /// All state is static and every field below is read and written under Gate, except where a
    /// method notes otherwise.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Serializes access to the license payloads, trial and seen timestamps, the share flag and
        /// the generation counters.
        /// </summary>
        private static readonly object Gate = new object();
        public const string MainProductId = "printer-doctor";
        public const string ShareProductId = "printer-doctor-share";
        private static bool _ready;
        /// <summary>
        /// Verified payloads of the main license, share license and trial files; null when a file
        /// is missing or fails verification.
        /// </summary>
        private static LicensePayload _lic, _shareLic, _trial;
        /// <summary>
        /// _localTrial is the earliest trial start seen in the state file, registry or clock;
        /// _lastSeen is the highest clock reading saved so far and only moves forward.
        /// </summary>
        private static long _localTrial, _lastSeen;
        private static bool _share;
        private static Timer _timer;
        private static string _publicKey;
        private static List<string> _servers;
        private static string _lastGoodServer;
        /// <summary>
        /// Zero or one, set through Interlocked so only one check runs at a time.
        /// </summary>
        private static int _checking;
        /// <summary>
        /// Bumped whenever the main license is replaced or removed, so a check reply built against
        /// an older value is ignored.
        /// </summary>
        private static long _mainGeneration;
        private static long _shareGeneration;

        // Live printer list for the heartbeat.
        public static Func<List<HeartbeatPrinter>> PrinterProvider;

        /// <summary>
        /// Raised after the initial load, after a check that succeeded for either product, and
        /// after activation, often on a background thread.
        /// </summary>
        public static event EventHandler Changed;

        public static string DataFolder
        {
            get
            {
                // Environment variable override first.
                string o = Environment.GetEnvironmentVariable("PD_DATA_DIR");
                // A non-blank override is trimmed and created before use; the folder is created on
                // every read of this property.
                if (!string.IsNullOrWhiteSpace(o))
                {
                    string od = o.Trim();
                    Directory.CreateDirectory(od);
                    return od;
                }
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorrolinPrinterDoctor");
                // If the machine-wide folder cannot be created, the per-user application data
                // folder is used instead.
                try { Directory.CreateDirectory(d); }
                catch
                {
                    d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorrolinPrinterDoctor");
                    Directory.CreateDirectory(d);
                }
                return d;
            }
        }
        /// <summary>
        /// Signed tokens are stored as JSON; state.ini holds the share flag and the trial and seen
        /// timestamps.
        /// </summary>
        private static string LicPath { get { return Path.Combine(DataFolder, "license.dat"); } }
        private static string ShareLicPath { get { return Path.Combine(DataFolder, "license_share.dat"); } }
        private static string TrialPath { get { return Path.Combine(DataFolder, "trial.dat"); } }
        private static string StatePath { get { return Path.Combine(DataFolder, "state.ini"); } }

        public static string MachineCode
        {
            // Code stays null until MachineIdentity.Compute finishes on the start thread, so a
            // fixed placeholder message is shown meanwhile.
            get { return MachineIdentity.Code ?? "กำลังอ่านรหัสเครื่อง..."; }
        }
        public static bool Ready { get { return true; } }

        public static bool ShareStats
        {
            get { lock (Gate) { return _share; } }
            // Turning sharing off saves the state and then clears collected usage data outside the
            // lock.
            set { lock (Gate) { _share = value; SaveState(); } if (!value) UsageStats.Clear(); }
        }

        public static LicenseView Current
        {
            get { lock (Gate) { return HostedLicense.Printer(MainProductId); } }
        }

        public static LicenseView ShareCurrent
        {
            get { lock (Gate) { return HostedLicense.Printer(ShareProductId); } }
        }
        public static bool Allowed { get { return Current.Allowed; } }
        public static bool ShareAllowed { get { return ShareCurrent.Allowed; } }

        /// <summary>
        /// Returns null both when the embedded resource is absent and when reading it throws.
        /// </summary>
        private static string Resource(string name)
        {
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                { if (s == null) return null; using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd(); }
            }
            catch { return null; }
        }

        private static JavaScriptSerializer Js()
        {
            // A fresh serializer is made per call, with the JSON length limit raised to 4,194,304
            // characters.
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        }

        // Make sure HTTPS (TLS 1.2) works.
        public static void EnsureTls()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }
            try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)12288; } catch { }
        }

        public static void Start()
        {
            EnsureTls();
            // Loading runs on a background thread so reading WMI and files does not block the
            // caller.
            new Thread(() =>
            {
                try
                {
                    _publicKey = Resource("LicensePublic.xml");
                    _servers = new List<string>();
                    var raw = Resource("LicenseServers.txt") ?? "";
                    foreach (var line in raw.Split(new[] { '\n' }))
                    {
                        var l = line.Trim();
                        // Only lines starting with "http" become servers; Trim strips a trailing
                        // carriage return and a slash is added so endpoint plus path forms a valid
                        // URL.
                        if (l.StartsWith("http")) _servers.Add(l.EndsWith("/") ? l : l + "/");
                    }
                    MachineIdentity.Compute();
                    // _ready is set in both the normal and the failure path, so checks and
                    // activation are never blocked forever by a failed load.
                    lock (Gate) { LoadLocal(); _ready = true; }
                }
                catch { lock (Gate) { _ready = true; } }
                RaiseChanged();
                // First check after 6 seconds, then every 15 minutes; keeping the timer in a
                // static field stops it from being collected.
                _timer = new Timer(delegate { CheckNow(); }, null, 6000, 15 * 60 * 1000);
            }) { IsBackground = true }.Start();
        }

        private static void RaiseChanged()
        {
            // Copying the delegate first means a handler removed between the null test and the
            // call cannot cause a null call; handler exceptions are swallowed.
            var h = Changed;
            if (h != null) { try { h(null, EventArgs.Empty); } catch { } }
        }

        // ---- verification / local files ----

        private static LicensePayload ReadToken(string path, string expectedApp)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var tok = Js().Deserialize<SignedToken>(File.ReadAllText(path, Encoding.UTF8));
                // The trial file passes null, so it gets only the signature and machine checks,
                // not the product and type checks.
                return expectedApp == null ? Accept(tok) : AcceptForApp(tok, expectedApp);
            }
            catch { return null; }
        }

        private static LicensePayload Accept(SignedToken tok)
        {
            var json = TokenCrypto.Verify(tok, _publicKey);
            if (json == null) return null;
            var p = Js().Deserialize<LicensePayload>(json);
            if (p == null) return null;
            // A payload made for another machine code is still accepted when
            // LicenseFormat.HwMatches reports at least two matching hardware hashes.
            if (p.m != MachineIdentity.Code && LicenseFormat.HwMatches(p.h, MachineIdentity.Hw) < 2)
                return null;
            return p;
        }

        private static LicensePayload AcceptForApp(SignedToken tok, string expectedApp)
        {
            LicensePayload payload = Accept(tok);
            // Adds the product and "lic" type check on top of signature and machine verification.
            return LicensePolicy.IsLicensePayloadForApp(payload, expectedApp) ? payload : null;
        }

        private static long RegistryTrial()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorrolinPrinterDoctor"))
                {
                    long v;
                    // A missing key, missing value or unparsable text all give 0, meaning no
                    // registry timestamp.
                    if (k != null && long.TryParse(Convert.ToString(k.GetValue("ts")), out v)) return v;
                }
            }
            catch { }
            return 0;
        }

        private static void LoadLocal()
        {
            _lic = ReadToken(LicPath, MainProductId);
            _shareLic = ReadToken(ShareLicPath, ShareProductId);
            _trial = ReadToken(TrialPath, null);
            long filed = 0;
            try
            {
                if (File.Exists(StatePath))
                {
                    var lines = File.ReadAllLines(StatePath);
                    foreach (var ln in lines)
                    {
                        int i = ln.IndexOf('=');
                        if (i < 0) continue;
                        // Each line splits at its first '='; a value that does not parse leaves n
                        // at 0, and any share value other than "0" turns sharing on.
                        var k = ln.Substring(0, i); var v = ln.Substring(i + 1); long n; long.TryParse(v, out n);
                        if (k == "share") _share = v != "0";
                        else if (k == "seen") _lastSeen = n;
                        else if (k == "trial") filed = n;
                    }
                }
            }
            catch { }
            long reg = RegistryTrial();
            long now = LicenseFormat.NowUnix();
            long adjusted = now;
            // The trial start is the earliest positive value of the file, the registry and now;
            // with trial=500, no registry value and now=1000 the result is 500.
            if (filed > 0 && filed < adjusted) adjusted = filed;
            if (reg > 0 && reg < adjusted) adjusted = reg;
            _localTrial = adjusted;
            // The registry is rewritten whenever it differs, so in the example above it becomes
            // 500 and later loads keep the earliest value.
            if (reg != adjusted)
            {
                try { using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DorrolinPrinterDoctor")) k.SetValue("ts", adjusted.ToString()); }
                catch { }
            }
            // Saving here also records the current clock into _lastSeen.
            SaveState();
        }

        private static void SaveState()
        {
            try
            {
                long now = LicenseFormat.NowUnix();
                // _lastSeen never goes backward, which BuildView relies on to spot a clock set
                // back.
                if (now > _lastSeen) _lastSeen = now;
                File.WriteAllText(StatePath,
                    "share=" + (_share ? "1" : "0") + "\r\ntrial=" + _localTrial + "\r\nseen=" + _lastSeen + "\r\n");
            }
            catch { }
        }

        private static LicenseView BuildView(LicensePayload payload)
        {
            var v = new LicenseView();
            // Before loading finishes every view reports Pending, whatever the payload.
            if (!_ready)
            {
                v.State = LicState.Pending;
                return v;
            }
            // A clock set back by more than an hour is ignored; with _lastSeen=1,000,000 and a
            // clock reading 990,000, now becomes 996,400.
            long now = Math.Max(LicenseFormat.NowUnix(), _lastSeen - 3600);
            if (payload != null)
            {
                v.Customer = payload.c; v.Note = payload.n; v.Key = payload.k;
                v.Expires = LicenseFormat.FromUnix(payload.e).ToLocalTime();
                v.Checked = LicenseFormat.FromUnix(payload.ck).ToLocalTime();
                // Days are rounded up: 90,000 seconds left gives 2, while a payload that expired
                // 100 seconds ago gives 0.
                v.DaysLeft = (int)Math.Ceiling((payload.e - now) / 86400.0);
                // The grace of 2,592,000 seconds is 30 days after the last successful server
                // check.
                v.State = LicensePolicy.GetLicenseState(payload.e, payload.ck, now, 2592000L);
                return v;
            }
            // No payload means Locked.
            v.State = LicState.Locked;
            return v;
        }

        // ---- network ----

        private class Req
        {
            public string app;
            public string key;
            public string machine;
            public string pc;
            public string ver;
            /// <summary>
            /// Not serialized; it stays local so ApplyResponseForRequest can compare it with the
            /// current counter.
            /// </summary>
            [ScriptIgnore] public long licenseGeneration;
            public string[] hw;
            public WindowsInfo.Info os;
            public SystemHardwareSnapshot sys;
            public bool share;
            public bool shareKnown;
            public Dictionary<string, long> stats;
            public List<HeartbeatPrinter> printers;
        }
        private class Resp
        {
            public bool ok;
            public string error;
            public string state;
            public SignedToken lic;
            public SignedToken trial;
            public SignedToken blocked;
            public UpdOffer upd;
        }

        private static Req BuildRequest(string app, string key, bool withData, out Dictionary<string, long> statsSent)
        {
            // Product ids compare without regard to case throughout.
            bool shareProduct = string.Equals(app, ShareProductId, StringComparison.OrdinalIgnoreCase);
            var req = new Req { app = app };
            statsSent = null;
            lock (Gate)
            {
                var current = shareProduct ? _shareLic : _lic;
                // An explicit key, used for activation, wins; otherwise the stored license key is
                // sent, or null when none is held.
                req.key = key ?? (current != null ? current.k : null);
                req.licenseGeneration = shareProduct ? _shareGeneration : _mainGeneration;
                // Only the main product sends the share choice, so the share product always has
                // share and shareKnown false.
                req.share = !shareProduct && _share;
                req.shareKnown = !shareProduct;
            }
            req.machine = MachineIdentity.Code;
            req.hw = MachineIdentity.Hw;
            // Machine name, Windows info and hardware details are added only when sharing is on.
            req.pc = req.share ? Environment.MachineName : null;
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            // Version.Build is -1 when not set, so it is clamped to 0.
            req.ver = v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
            if (req.share) req.os = WindowsInfo.Get();
            if (req.share)
            {
                try { req.sys = SystemHardwareInfo.Get(); } catch { }
            }
            // Usage stats and printers go only with a main product check that asked for data while
            // sharing is on; statsSent returns the exact snapshot so the caller can commit it
            // later.
            if (!shareProduct && withData && req.share)
            {
                statsSent = UsageStats.Snapshot();
                req.stats = statsSent;
                var provider = PrinterProvider;
                if (provider != null) { try { req.printers = provider(); } catch { } }
            }
            return req;
        }

        private static Resp Post(string path, Req req, out bool reached)
        {
            // TLS settings are applied again before every request.
            EnsureTls();
            reached = false;
            // With no servers configured the call returns null and reached stays false.
            if (_servers == null || _servers.Count == 0) return null;
            var body = Encoding.UTF8.GetBytes(Js().Serialize(req));
            var order = new List<string>();
            var last = _lastGoodServer;
            if (!string.IsNullOrEmpty(last)) order.Add(last);
            // The last server that answered is tried first, then the rest in configured order.
            foreach (var s in _servers) if (s != last) order.Add(s);
            foreach (var endpoint in order)
            {
                try
                {
                    var http = (HttpWebRequest)WebRequest.Create(endpoint + path);
                    http.Method = "POST";
                    http.ContentType = "application/json; charset=utf-8";
                    // Each server gets 7 seconds to connect and 7 seconds per read or write before
                    // the next one is tried.
                    http.Timeout = 7000;
                    http.ReadWriteTimeout = 7000;
                    http.UserAgent = "PrinterDoctor/" + req.ver;
                    http.ContentLength = body.Length;
                    using (var rs = http.GetRequestStream()) rs.Write(body, 0, body.Length);
                    using (var resp = (HttpWebResponse)http.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        Resp r = Js().Deserialize<Resp>(sr.ReadToEnd());
                        // Only a reply that deserializes to a non-null object counts; error
                        // statuses throw and are caught, moving on to the next server.
                        if (r != null) { _lastGoodServer = endpoint; reached = true; return r; }
                    }
                }
                catch { }
            }
            return null;
        }

        private static void Save(string path, SignedToken tok)
        {
            // Write failures are ignored, so the in-memory license can outlive a failed save.
            try { File.WriteAllText(path, Js().Serialize(tok), Encoding.UTF8); } catch { }
        }

        private static void ApplyResponseForApp(string app, Resp r)
        {
            bool shareProduct = string.Equals(app, ShareProductId, StringComparison.OrdinalIgnoreCase);
            lock (Gate)
            {
                // A block token is verified with Accept only, since its type is "blocked" and
                // would fail the "lic" check.
                LicensePayload newShareBlock = (r.blocked != null) ? Accept(r.blocked) : null;
                if (r.lic != null)
                {
                    var p = AcceptForApp(r.lic, app);
                    // A signed license for this product replaces the stored one, bumps the
                    // generation and is written to disk.
                    if (p != null)
                    {
                        if (shareProduct) { _shareLic = p; _shareGeneration++; Save(ShareLicPath, r.lic); }
                        else { _lic = p; _mainGeneration++; Save(LicPath, r.lic); }
                    }
                }
                else if (r.state == "revoked" || r.state == "locked")
                {
                    // The local license is dropped only when the server sent a signed block naming
                    // this product and this machine code.
                    if (LicensePolicy.IsBlockedPayloadValid(newShareBlock, app, MachineIdentity.Code))
                    {
                        if (shareProduct) { _shareLic = null; _shareGeneration++; try { if (File.Exists(ShareLicPath)) File.Delete(ShareLicPath); } catch { } }
                        else { _lic = null; _mainGeneration++; try { if (File.Exists(LicPath)) File.Delete(LicPath); } catch { } }
                    }
                }
                // Runs for every reply, so _lastSeen advances even when nothing changed.
                SaveState();
            }
        }

        private static void ApplyResponseForRequest(Req req, Resp response)
        {
            lock (Gate)
            {
                bool share = string.Equals(req.app, ShareProductId, StringComparison.OrdinalIgnoreCase);
                long current = share ? _shareGeneration : _mainGeneration;
                // If activation or another reply changed this product's license after the request
                // was built, the reply is stale and is dropped.
                if (req.licenseGeneration != current) return;
                ApplyResponseForApp(req.app, response);
            }
        }

        /// <summary>
        /// Mirrors the rules of ApplyResponseForApp so a reply can be rejected before anything is
        /// changed.
        /// </summary>
        private static bool IsResponseValidForApp(string app, Resp response)
        {
            if (response.lic != null)
                return AcceptForApp(response.lic, app) != null;
            // A reply with neither a license nor a revoked or locked state is treated as invalid.
            if (response.state != "revoked" && response.state != "locked")
                return false;
            LicensePayload blocked = (response.blocked != null) ? Accept(response.blocked) : null;
            return LicensePolicy.IsBlockedPayloadValid(blocked, app, MachineIdentity.Code);
        }

        private static bool CheckApp(string app, bool withData)
        {
            Dictionary<string, long> statsSent;
            var req = BuildRequest(app, null, withData, out statsSent);
            bool reached;
            Resp r = Post("api/check", req, out reached);
            // An unreachable server or a reply with ok false leaves all local state alone.
            if (r == null || !r.ok) return false;
            // Check the signed envelope before changing or deleting a local token.
            if (!IsResponseValidForApp(app, r)) return false;
            ApplyResponseForRequest(req, r);
            // Usage stats are committed only after the reply has been verified and applied.
            if (withData && statsSent != null) UsageStats.Commit(statsSent);
            if (string.Equals(app, MainProductId, StringComparison.OrdinalIgnoreCase) && r.upd != null)
            {
                // Update offers are passed on only from main product checks; any failure in the
                // updater is ignored.
                try { Updater.Offer(r.upd, _lastGoodServer, _publicKey); } catch { }
            }
            return true;
        }

        // Background callers skip the share product unless it is owned;
        // CheckAllNow also checks it when it is not owned.
        public static bool CheckNow() { return CheckInternal(false); }
        public static bool CheckAllNow() { return CheckInternal(true); }
        /// <summary>
        /// includeUnownedShare is false for CheckNow and true for CheckAllNow.
        /// </summary>
        private static bool CheckInternal(bool includeUnownedShare)
        {
            if (!_ready) return false;
            // Unsigned arithmetic survives TickCount wrapping; entered=4,294,967,000 and a later
            // tick of 1,000 give 1,296 ms elapsed.
            uint entered = unchecked((uint)Environment.TickCount);
            while (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
            {
                // Timer and foreground activation can race. Let the full
                // main+share check wait (bounded) for the running one.
                if (!includeUnownedShare || unchecked((uint)Environment.TickCount - entered) >= 30000U)
                    return false;
                Thread.Sleep(50);
            }
            try
            {
                bool shareOwned;
                lock (Gate) { shareOwned = _shareLic != null; }
                // The main product is always checked and carries stats, while the share product
                // never does.
                bool mainOk = CheckApp(MainProductId, true);
                bool shareOk = (includeUnownedShare || shareOwned) && CheckApp(ShareProductId, false);
                if (mainOk || shareOk) RaiseChanged();
                // CheckAllNow needs both checks to succeed, while CheckNow succeeds if either did.
                return includeUnownedShare ? mainOk && shareOk : mainOk || shareOk;
            }
            finally { Interlocked.Exchange(ref _checking, 0); }
        }

        public static string Activate(string keyText)
        {
            return ActivateFor(MainProductId, keyText);
        }

        public static string ActivateShare(string keyText)
        {
            return ActivateFor(ShareProductId, keyText);
        }

        private static string ActivateFor(string app, string keyText)
        {
            // Returns null on success, otherwise a message for the user.
            if (!_ready) return "กำลังเตรียมข้อมูลเครื่อง กรุณาลองอีกครั้งในอีกสักครู่";
            var canon = LicenseFormat.Canonical(keyText);
            // Canonical returns null for text that is not in key format, so nothing is sent.
            if (canon == null) return "รูปแบบคีย์ไม่ถูกต้อง ตรวจตัวอักษรอีกครั้ง (DRARILIO-XXXX-XXXX-XXXX)";
            Dictionary<string, long> unused;
            var req = BuildRequest(app, canon, false, out unused);
            bool reached;
            Resp r = Post("api/activate", req, out reached);
            if (!reached || r == null) return "เชื่อมต่อร้านไม่ได้ ตรวจว่าเครื่องต่ออินเทอร์เน็ตอยู่ แล้วลองใหม่";
            if (!r.ok)
            {
                // A server error text is passed straight to the user.
                if (!string.IsNullOrEmpty(r.error)) return r.error;
                return "เปิดใช้งานไม่สำเร็จ กรุณาติดต่อร้าน";
            }
            bool shareProduct = string.Equals(app, ShareProductId, StringComparison.OrdinalIgnoreCase);
            var p = AcceptForApp(r.lic, app);
            // The signed license must verify for this product and machine before it is stored.
            if (p == null) return "ได้รับข้อมูลจากร้านไม่ถูกต้อง กรุณาติดต่อร้าน";
            lock (Gate)
            {
                // Bumping the generation makes any check reply already in flight stale.
                if (shareProduct) { _shareLic = p; _shareGeneration++; Save(ShareLicPath, r.lic); }
                else { _lic = p; _mainGeneration++; Save(LicPath, r.lic); }
                SaveState();
            }
            RaiseChanged();
            // A follow-up check runs on the thread pool so the caller returns at once.
            ThreadPool.QueueUserWorkItem(delegate { CheckNow(); });
            return null;
        }
    }

    // Working gate policy. Keep this pure: no registry, timers, or network.
    public static class LicensePolicy
    {
        /// <summary>
        /// Only Licensed opens the gate; Pending, Locked, Expired and NeedCheck all keep it closed.
        /// </summary>
        public static bool IsAllowed(LicState state)
        {
            return state == LicState.Licensed;
        }

        public static LicState GetLicenseState(long expires, long checkedAt, long now, long offlineGraceSeconds)
        {
            // Expiry wins over the check age; with expires=1000, now=1000 gives Expired.
            if (now >= expires) return LicState.Expired;
            // With checkedAt=0 and 30 days of grace, now=2,592,001 gives NeedCheck while 2,592,000
            // is still Licensed.
            if (now > checkedAt + offlineGraceSeconds) return LicState.NeedCheck;
            return LicState.Licensed;
        }

        public static bool IsLicensePayloadForApp(LicensePayload payload, string expectedApp)
        {
            if (payload == null) return false;
            if (!string.Equals(payload.t, "lic", StringComparison.Ordinal)) return false;
            // The main product also accepts tokens with no app field, while the share product
            // needs an exact match.
            if (string.Equals(expectedApp, LicenseManager.MainProductId, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(payload.app) || string.Equals(payload.app, expectedApp, StringComparison.OrdinalIgnoreCase);
            return string.Equals(payload.app, expectedApp, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBlockedPayloadValid(LicensePayload payload, string expectedApp, string machine)
        {
            // Unlike the machine check in Accept, the machine code here is compared without regard
            // to case.
            return payload != null && string.Equals(payload.t, "blocked", StringComparison.Ordinal)
                && string.Equals(payload.app, expectedApp, StringComparison.OrdinalIgnoreCase)
                && string.Equals(payload.m, machine, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A snapshot built by BuildView; changing it does not affect the stored license.
    /// </summary>
    public class LicenseView
    {
        public LicState State;
        public string Customer, Note, Key;
        public DateTime Expires, Checked;
        public int DaysLeft;
        public bool Allowed { get { return LicensePolicy.IsAllowed(State); } }
    }

    public static class MachineIdentity
    {
        /// <summary>
        /// Both stay null until Compute has run.
        /// </summary>
        public static string Code { get; private set; }
        public static string[] Hw { get; private set; }

        private static bool Junk(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            var t = s.Trim().ToLowerInvariant();
            // Rejects placeholder text and values made only of zeros or only of f's with dashes,
            // such as an all-zero UUID.
            return t.Length < 3 || t.Contains("to be filled") || t.Contains("default string")
                || t.Contains("not applicable") || t == "none" || t == "n/a"
                || t.Contains("not specified") || t.Contains("system serial")
                || t.Replace("0", "").Replace("-", "").Length == 0
                || t.Replace("f", "").Replace("-", "").Length == 0;
        }

        private static string Wmi(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                foreach (ManagementObject o in s.Get())
                {
                    using (o)
                    {
                        object v = o[prop];
                        // Returns the first value that is not rejected by Junk, trimmed; null when
                        // none is found or the query fails.
                        if (v != null && !Junk(v.ToString())) return v.ToString().Trim();
                    }
                }
            }
            catch { }
            return null;
        }

        public static void Compute()
        {
            string board = Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            // The board UUID is used only when no usable board serial exists.
            if (board == null) board = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            string cpu = Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            string guid = null;
            try
            {
                // The 64-bit registry view is opened so the same MachineGuid is read from a 32-bit
                // process.
                using (var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var c = rk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (c != null) guid = c.GetValue("MachineGuid") as string;
            }
            catch { }
            var raw = new[] { board, cpu, guid };
            var hw = new string[3];
            for (int i = 0; i < 3; i++)
                hw[i] = string.IsNullOrEmpty(raw[i]) ? "" : LicenseFormat.Sha256Hex("pd|" + i + "|" + raw[i].ToUpperInvariant()).Substring(0, 16);
            // When no hardware value is found, the machine name hash fills the last slot so the
            // code is still stable per name.
            if (hw[0] == "" && hw[1] == "" && hw[2] == "") hw[2] = LicenseFormat.Sha256Hex("pd|name|" + Environment.MachineName).Substring(0, 16);
            string h = LicenseFormat.Sha256Hex(string.Join("|", hw));
            var sb = new StringBuilder("PD-");
            // Twelve hex pairs of the combined hash are each reduced mod 32 into a 32-character
            // alphabet without I, O, 0 or 1; pair "ff" (255) gives index 31, '9'.
            for (int i = 0; i < 12; i++)
            {
                // Dashes before the fifth and ninth characters give the form PD-XXXX-XXXX-XXXX.
                if (i == 4 || i == 8) sb.Append('-');
                sb.Append("ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Convert.ToInt32(h.Substring(i * 2, 2), 16) % 32]);
            }
            // Hw is set before Code, so a reader that sees a non-null Code also has the hashes.
            Hw = hw; Code = sb.ToString();
        }
    }
}
