/*
 * Decides whether each tool in the suite is unlocked on this machine, and keeps that decision in a
 * cache encrypted for the current user. A machine code is built once from hashed hardware
 * identifiers and kept in static fields. Every token check compares the token's machine field
 * against this code, so EnsureMachineIdentity must run before VerifyToken. RefreshModule runs one
 * refresh per product at a time: it reads any cached token, posts a check or activation to the
 * licence service, then either writes the newly signed token atomically or deletes the cache. The
 * read helpers decrypt the same cache file and accept it only after signature, product, machine
 * and time checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class SuiteLicenseChecker
{
    /// <summary>
    /// Requests go to this base plus "check" or "activate", chosen in RefreshLocked.
    /// </summary>
    internal const string Endpoint = "https://license.example/api/";
    internal const string StartupId = "startup-app-manager";
    internal const string SuiteId = "pc-care-tools";
    /// <summary>
    /// Keys are product ids compared case-insensitively. The table is filled on the first
    /// RefreshModule call, and each value guards one product's cache file.
    /// </summary>
    private static readonly Dictionary<string, object> RefreshLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The property names must match the service's JSON keys, or deserialization leaves them null.
    /// lic is the signed token to cache; upd is read only for suite checks.
    /// </summary>
    private sealed class Reply
    {
        public string state { get; set; }
        public string error { get; set; }
        public PrinterQueueManager.SignedToken lic { get; set; }
        public SuiteUpdate.Offer upd { get; set; }
    }
    private static string cachedPubKey;
    /// <summary>
    /// Set by EnsureMachineIdentity together with machineHw, and null until then; VerifyToken
    /// compares tokens against it.
    /// </summary>
    private static string machineCode;
    private static string[] machineHw;

    /// <summary>
    /// Returns a new serializer on every access, so no serializer instance is shared.
    /// </summary>
    private static JavaScriptSerializer Json
    {
        get { return new JavaScriptSerializer(); }
    }

    /// <summary>
    /// The environment variable, made absolute, overrides the location; otherwise a folder under
    /// local application data is used. All lic_*.bin caches live here.
    /// </summary>
    public static string DataFolder
    {
        get
        {
            string configured = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorrolinSuite");
        }
    }

    /// <summary>
    /// Returns a new array on each call. These ProductIds also seed the refresh lock table, so a
    /// tool left out of this list cannot be refreshed. StatusText starts as the "checking" text
    /// until a refresh replaces it.
    /// </summary>
    public static SuiteModuleInfo[] CreateDefaultModules()
    {
        return new[]
        {
            new SuiteModuleInfo
            {
                ProductId = "customer-monitor",
                Title = "PC Performance Monitor",
                Subtitle = "ดูว่าแอปไหนใช้ CPU หน่วยความจำ หรือดิสก์หนักตอนเครื่องช้า",
                ExeName = "CustomerMonitor.exe",
                ProjectFolder = "Customer Monitor",
                RequiresAdmin = false,
                StatusText = "กำลังตรวจสิทธิ์…"
            },
            new SuiteModuleInfo
            {
                ProductId = "printer-doctor",
                Title = "Print Queue Fix",
                Subtitle = "เคลียร์คิวงานพิมพ์ค้าง รีสตาร์ต Spooler และซ่อมระบบเครื่องพิมพ์",
                ExeName = "PrinterDoctor.exe",
                ProjectFolder = "Printer Queue Clear",
                RequiresAdmin = true,
                StatusText = "กำลังตรวจสิทธิ์…"
            },
            new SuiteModuleInfo
            {
                ProductId = "printer-doctor-share",
                Title = "Printer Sharing",
                Subtitle = "แชร์เครื่องพิมพ์ผ่านวง LAN จัดการพาธแชร์และเครื่องพิมพ์เครือข่าย",
                ExeName = "ShareManager.exe",
                ProjectFolder = "Share Manager",
                RequiresAdmin = true,
                StatusText = "กำลังตรวจสิทธิ์…"
            },
            new SuiteModuleInfo
            {
                ProductId = "network-file-share",
                Title = "Folder Sharing",
                Subtitle = "แชร์ไฟล์และโฟลเดอร์ผ่านเน็ตเวิร์ก กำหนดสิทธิ์อ่าน/เขียน และ Firewall",
                ExeName = "NetworkFileShare.exe",
                ProjectFolder = "Network File Share",
                RequiresAdmin = true,
                StatusText = "กำลังตรวจสิทธิ์…"
            },
            new SuiteModuleInfo
            {
                ProductId = "usb-guard",
                Title = "USB Drive Protection",
                Subtitle = "ป้องกันและสแกนไวรัสแฟลชไดรฟ์หลายชั้นอัตโนมัติ พร้อมกักกันไฟล์",
                ExeName = "USBGuard.exe",
                ProjectFolder = "USBGuard",
                RequiresAdmin = true,
                StatusText = "กำลังตรวจสิทธิ์…"
            }
        };
    }

    /// <summary>
    /// Has no ExeName or ProjectFolder, but its id is still seeded as a known product for
    /// RefreshModule.
    /// </summary>
    internal static SuiteModuleInfo CreateStartupTool()
    {
        return new SuiteModuleInfo
        {
            ProductId = StartupId,
            Title = "Startup & App Manager",
            Subtitle = "แอปเริ่มพร้อม Windows และประวัติการใช้ CPU",
            RequiresAdmin = false,
            StatusText = "กำลังตรวจสิทธิ์…"
        };
    }

    /// <summary>
    /// Refreshing this entry with no key also reports the result to SuiteUpdate.
    /// </summary>
    internal static SuiteModuleInfo CreateSuite()
    {
        return new SuiteModuleInfo
        {
            ProductId = SuiteId,
            Title = "PC Care Tools ทั้งชุด",
            Subtitle = "คีย์เดียวปลดล็อกทุกโปรแกรมในเครื่องนี้",
            RequiresAdmin = false,
            StatusText = "กำลังตรวจสิทธิ์…"
        };
    }

    /// <summary>
    /// Reads the embedded SuitePublic.xml on first use and returns the stored text afterwards.
    /// </summary>
    internal static string PublicKey()
    {
        if (cachedPubKey == null)
        {
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("SuitePublic.xml")))
                cachedPubKey = reader.ReadToEnd();
        }
        return cachedPubKey;
    }

    /// <summary>
    /// The dash is only a display fallback for when no code has been set.
    /// </summary>
    public static string GetMachineCode()
    {
        EnsureMachineIdentity();
        return machineCode ?? "—";
    }

    /// <summary>
    /// Returns at once when a code already exists, so after the first success the hardware is not
    /// queried again.
    /// </summary>
    private static void EnsureMachineIdentity()
    {
        if (!string.IsNullOrEmpty(machineCode)) return;
        // Uses the board serial first and falls back to the system product UUID when the serial
        // query gives nothing usable.
        string s1 = ReadWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") ??
                    ReadWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        string s2 = ReadWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
        string s3 = null;
        // The 64-bit registry view is opened so that a 32-bit process reads the same key. Any
        // registry failure leaves s3 null, which is treated like any other missing source.
        try
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key != null) s3 = key.GetValue("MachineGuid") as string;
            }
        }
        catch { }

        string[] raw = { s1, s2, s3 };
        string[] h = new string[3];
        // Each source is salted with its index, uppercased so that case differences do not change
        // the code, hashed, and cut to 16 hex characters. A missing source becomes an empty slot,
        // so positions stay fixed.
        for (int i = 0; i < 3; i++)
            h[i] = string.IsNullOrEmpty(raw[i]) ? "" : PrinterQueueManager.LicenseFormat.Sha256Hex("ks|" + i + "|" + raw[i].ToUpperInvariant()).Substring(0, 16);
        // When all three sources are missing, the machine name fills the last slot, so the code is
        // never built from three empty slots.
        if (h[0] == "" && h[1] == "" && h[2] == "")
            h[2] = PrinterQueueManager.LicenseFormat.Sha256Hex("ks|name|" + Environment.MachineName).Substring(0, 16);
        string combo = PrinterQueueManager.LicenseFormat.Sha256Hex(string.Join("|", h));
        // The alphabet has 32 characters and leaves out I, O, 0 and 1, so each byte maps to a
        // character by its value mod 32.
        const string alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        StringBuilder sb = new StringBuilder("KS-");
        // The first 24 hex digits give 12 bytes, one character each, with dashes after the 4th and
        // 8th, forming KS-XXXX-XXXX-XXXX. For example, the pair "A7" is 167, 167 % 32 = 7, and
        // alpha[7] = 'H'.
        for (int i = 0; i < 12; i++)
        {
            if (i == 4 || i == 8) sb.Append('-');
            int v = Convert.ToInt32(combo.Substring(i * 2, 2), 16) % alpha.Length;
            sb.Append(alpha[v]);
        }
        // machineHw is sent as "hw" in every refresh request. It is assigned before machineCode,
        // so the early return only happens once both are set.
        machineHw = h;
        machineCode = sb.ToString();
    }

    /// <summary>
    /// Returns the first value that is at least 3 characters long after trimming. Returns null when
    /// no value qualifies or the query throws, so callers can chain lookups with ??.
    /// </summary>
    private static string ReadWmi(string q, string prop)
    {
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(q))
            using (ManagementObjectCollection c = s.Get())
                foreach (ManagementObject o in c)
                {
                    string v = Convert.ToString(o[prop] ?? "").Trim();
                    if (v.Length >= 3) return v;
                }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Every cache read and write uses this lic_&lt;productId&gt;.bin path.
    /// </summary>
    private static string CachePath(string productId)
    {
        return Path.Combine(DataFolder, "lic_" + productId + ".bin");
    }

    /// <summary>
    /// Checks the signature with the embedded key, then requires this product (case-insensitive),
    /// this machine's code, type "lic", an expiry e still ahead, and a check time ck at most 300
    /// seconds in the future and under 30 days old. Example: with ck = 1,000,000, now = 999,750
    /// passes, but now = 3,592,000 fails because the gap equals 2,592,000. The caller must have set
    /// machineCode.
    /// </summary>
    private static bool VerifyToken(PrinterQueueManager.SignedToken token, string expectedProduct)
    {
        string payload = PrinterQueueManager.TokenCrypto.Verify(token, PublicKey());
        // An empty result means the signature did not verify.
        if (string.IsNullOrEmpty(payload)) return false;
        PrinterQueueManager.LicensePayload p = Json.Deserialize<PrinterQueueManager.LicensePayload>(payload);
        long now = PrinterQueueManager.LicenseFormat.NowUnix();
        return p != null &&
               string.Equals(p.app, expectedProduct, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(p.m, machineCode, StringComparison.OrdinalIgnoreCase) &&
               p.t == "lic" &&
               p.e > now && now >= p.ck - 300 &&
               now - p.ck < 30L * 24 * 3600;
    }

    /// <summary>
    /// A missing file, data protected for another user, malformed JSON or a failed check all give
    /// false.
    /// </summary>
    internal static bool HasSignedLicense(string product)
    {
        EnsureMachineIdentity();
        try
        {
            byte[] protectedData = File.ReadAllBytes(CachePath(product));
            byte[] cleartext = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            PrinterQueueManager.SignedToken token = Json.Deserialize<PrinterQueueManager.SignedToken>(Encoding.UTF8.GetString(cleartext));
            return VerifyToken(token, product);
        }
        catch { return false; }
    }

    /// <summary>
    /// Verifies the signature a second time to get the payload text; returns null when no verified
    /// cached token exists.
    /// </summary>
    internal static PrinterQueueManager.LicensePayload SignedPayload(string product)
    {
        EnsureMachineIdentity();
        try
        {
            byte[] protectedData = File.ReadAllBytes(CachePath(product));
            byte[] cleartext = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            PrinterQueueManager.SignedToken token = serializer.Deserialize<PrinterQueueManager.SignedToken>(Encoding.UTF8.GetString(cleartext));
            if (!VerifyToken(token, product)) return null;
            return serializer.Deserialize<PrinterQueueManager.LicensePayload>(PrinterQueueManager.TokenCrypto.Verify(token, PublicKey()));
        }
        catch { return null; }
    }

    /// <summary>
    /// History requests reuse the monitor's licence token.
    /// </summary>
    internal static string HistoryBearer()
    {
        return Bearer("customer-monitor");
    }

    /// <summary>
    /// Returns the base64 of the decrypted monitor token and sets identity to a JSON array of the
    /// payload's app, m and k. Both stay null when any step fails.
    /// </summary>
    internal static string MonitorAuthorization(out string identity)
    {
        EnsureMachineIdentity();
        identity = null;
        try
        {
            byte[] protectedData = File.ReadAllBytes(CachePath("customer-monitor"));
            byte[] cleartext = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            PrinterQueueManager.SignedToken token = serializer.Deserialize<PrinterQueueManager.SignedToken>(Encoding.UTF8.GetString(cleartext));
            if (!VerifyToken(token, "customer-monitor")) return null;
            PrinterQueueManager.LicensePayload payload = serializer.Deserialize<PrinterQueueManager.LicensePayload>(PrinterQueueManager.TokenCrypto.Verify(token, PublicKey()));
            identity = serializer.Serialize(new[] { payload.app, payload.m, payload.k });
            return Convert.ToBase64String(cleartext);
        }
        catch { return null; }
    }

    /// <summary>
    /// The bearer is the base64 of the decrypted token JSON, returned only when the token verifies
    /// for this product and machine.
    /// </summary>
    internal static string Bearer(string product)
    {
        EnsureMachineIdentity();
        try
        {
            byte[] data = File.ReadAllBytes(CachePath(product));
            byte[] clear = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            PrinterQueueManager.SignedToken token = new JavaScriptSerializer().Deserialize<PrinterQueueManager.SignedToken>(Encoding.UTF8.GetString(clear));
            return VerifyToken(token, product) ? Convert.ToBase64String(clear) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reverses Bearer. Bad base64 or JSON gives false rather than an exception, and a bearer built
    /// on another machine fails the machine check.
    /// </summary>
    internal static bool VerifyBearer(string product, string bearer)
    {
        EnsureMachineIdentity();
        try
        {
            byte[] data = Convert.FromBase64String(bearer);
            PrinterQueueManager.SignedToken token = Json.Deserialize<PrinterQueueManager.SignedToken>(Encoding.UTF8.GetString(data));
            return VerifyToken(token, product);
        }
        catch { return false; }
    }

    /// <summary>
    /// Throws ArgumentException for a product that is not in the lock table; otherwise it waits
    /// only on another refresh of the same product.
    /// </summary>
    public static void RefreshModule(SuiteModuleInfo m, string activationKey)
    {
        object moduleLock;
        lock (RefreshLocks)
        {
            // An empty table means this is the first call. Seeding all seven locks inside the
            // outer lock means later calls only look them up.
            if (RefreshLocks.Count == 0)
            {
                foreach (SuiteModuleInfo tool in CreateDefaultModules()) RefreshLocks[tool.ProductId] = new object();
                RefreshLocks[StartupId] = new object();
                RefreshLocks[SuiteId] = new object();
            }
            if (!RefreshLocks.TryGetValue(m.ProductId, out moduleLock)) throw new ArgumentException("Unknown product");
        }
        // คลิกตรวจเรื่อง แล้วรีเฟรชอัตโนมัติทับกันจะชนกันที่ไฟล์ cache.
        lock (moduleLock) RefreshLocked(m, activationKey);
    }

    /// <summary>
    /// Reports the outcome through m.Unlocked and m.StatusText rather than a return value.
    /// </summary>
    private static void RefreshLocked(SuiteModuleInfo m, string activationKey)
    {
        EnsureMachineIdentity();
        bool wasUnlocked = false;
        string activationEmail = null;
        string cacheFile = CachePath(m.ProductId);
        // A valid cached token marks the module as already unlocked and supplies k, the key sent
        // on a plain check. A corrupt or foreign cache is ignored here.
        if (File.Exists(cacheFile))
        {
            try
            {
                byte[] data = File.ReadAllBytes(cacheFile);
                byte[] clear = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                PrinterQueueManager.SignedToken token = Json.Deserialize<PrinterQueueManager.SignedToken>(Encoding.UTF8.GetString(clear));
                if (VerifyToken(token, m.ProductId))
                {
                    wasUnlocked = true;
                    PrinterQueueManager.LicensePayload payload = Json.Deserialize<PrinterQueueManager.LicensePayload>(PrinterQueueManager.TokenCrypto.Verify(token, PublicKey()));
                    activationEmail = payload != null ? payload.k : null;
                }
            }
            catch { }
        }

        try
        {
            // A blank key means a check of the existing licence, which sends the stored k, or null
            // when there is no valid cache. A non-blank key means an activation with the canonical
            // form of the key.
            bool isCheck = string.IsNullOrWhiteSpace(activationKey);
            string key = isCheck ? activationEmail : PrinterQueueManager.LicenseFormat.Canonical(activationKey);
            // A key rejected by Canonical stops the refresh before any request is made and keeps
            // the previous unlock state.
            if (!isCheck && key == null)
            {
                m.Unlocked = wasUnlocked;
                m.StatusText = "รูปแบบคีย์ไม่ถูกต้อง";
                return;
            }

            // Diagnostics are gathered only for checks. The machine name is sent only when sharing
            // is on, and "share" and "shareKnown" pass the setting itself.
            bool shareDiagnostics = SuiteDiagnostics.ShareEnabled;
            SuiteDiagnostics.CheckPayload diagnostics = isCheck && shareDiagnostics != false ? SuiteDiagnostics.PrepareCheck(m.ProductId) : null;
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "app", m.ProductId },
                { "key", key }, { "machine", machineCode }, { "ver", "1.4.9" },
                { "hw", machineHw }, { "pc", shareDiagnostics ? Environment.MachineName : null }, { "share", shareDiagnostics }, { "shareKnown", true }
            };
            // Optional fields are added only when present, and the batch id only goes with at
            // least one stat.
            if (diagnostics != null)
            {
                if (diagnostics.Os != null) body["os"] = diagnostics.Os;
                if (diagnostics.Sys != null) body["sys"] = diagnostics.Sys;
                if (diagnostics.Printers != null) body["printers"] = diagnostics.Printers;
                if (diagnostics.Stats != null && diagnostics.Stats.Count > 0)
                {
                    body["stats"] = diagnostics.Stats;
                    if (!string.IsNullOrEmpty(diagnostics.BatchId)) body["statsBatch"] = diagnostics.BatchId;
                }
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint + (isCheck ? "check" : "activate"));
            request.Method = "POST";
            request.ContentType = "application/json";
            // ปลายทางอยู่คงที่และห้ามเปลี่ยน host ต้อง fail closed หาก proxy พา request ไปจุดอื่น
            request.AllowAutoRedirect = false;
            // Both limits are 6 seconds; a timeout throws a WebException, which the catch block
            // below handles.
            request.Timeout = 6000;
            request.ReadWriteTimeout = 6000;
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            Reply reply;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) reply = Json.Deserialize<Reply>(reader.ReadToEnd());
            // The batch is acknowledged only when the service replied with a state.
            if (reply != null && !string.IsNullOrEmpty(reply.state) && diagnostics != null && !string.IsNullOrEmpty(diagnostics.BatchId))
                SuiteDiagnostics.AckBatch(diagnostics.BatchId);
            // Only suite checks update the update state: a reply without a state counts as a
            // failed check; otherwise upd is passed on, even when it is null.
            if (m.ProductId == SuiteId)
            {
                if (isCheck)
                {
                    if (reply == null || string.IsNullOrEmpty(reply.state))
                        SuiteUpdate.CheckFailed();
                    else
                        SuiteUpdate.Observe(reply.upd);
                }
            }
            // A "licensed" reply is accepted only if its token verifies here; otherwise the
            // refresh falls through to the locked branch.
            if (reply != null && reply.state == "licensed" && reply.lic != null &&
                VerifyToken(reply.lic, m.ProductId))
            {
                Directory.CreateDirectory(DataFolder);
                // cache ใหม่ต้องยังอยู่เมื่อไฟดับ/ไฟล์ถูกล็อกหลังเขียน:
                // 1) เขียนไฟล์ชั่วคราว แล้ว ReplaceFile แบบอะตอมิกทับของเดิม
                // 2) เขียนเสร็จ (รวมถึงครึ่งทาง) ไม่แตะไฟล์เดิม
                string temporary = cacheFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(reply.lic)), null, DataProtectionScope.CurrentUser));
                    // Replace is used when a cache already exists and Move when it does not. The
                    // finally block removes the temporary file if writing or swapping failed.
                    if (File.Exists(cacheFile)) File.Replace(temporary, cacheFile, null);
                    else File.Move(temporary, cacheFile);
                }
                finally
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
                m.Unlocked = true;
                m.StatusText = "ปลดล็อกแล้ว · พร้อมใช้งาน";
            }
            else
            {
                // Any other reply locks the module and deletes the cache, so later offline starts
                // also stay locked. The service's error text is shown when one is given.
                m.Unlocked = false;
                if (File.Exists(cacheFile)) File.Delete(cacheFile);
                m.StatusText = reply != null && !string.IsNullOrEmpty(reply.error) ? reply.error : "ล็อกอยู่ · ต้องใช้คีย์ของผลิตภัณฑ์นี้";
            }
        }
        catch (Exception ex)
        {
            // Network, parsing and file errors all land here. A previously verified cache keeps
            // the module unlocked and is shown as offline; otherwise ConnectionError supplies the
            // text.
            CareLog.Record("license-" + m.ProductId, ex);
            if (m.ProductId == SuiteId && string.IsNullOrWhiteSpace(activationKey))
                SuiteUpdate.CheckFailed();
            m.Unlocked = wasUnlocked;
            m.StatusText = wasUnlocked ? "ปลดล็อกแล้ว (ออฟไลน์)" : ConnectionError(ex as WebException);
        }
    }

    /// <summary>
    /// A null argument, meaning a non-web exception, gives the generic failure text.
    /// ConnectionClosed and any status not listed share the connection message.
    /// </summary>
    internal static string ConnectionError(WebException e)
    {
        if (e == null) return "ตรวจสิทธิ์ไม่สำเร็จ";
        switch (e.Status)
        {
            case WebExceptionStatus.NameResolutionFailure:
                return "ค้นหาโดเมนร้านไม่ได้";
            case WebExceptionStatus.TrustFailure:
            case WebExceptionStatus.SecureChannelFailure:
                return "ตรวจใบรับรองหรือ TLS ไม่ผ่าน";
            case WebExceptionStatus.ProtocolError:
                return "เซิร์ฟเวอร์ตอบกลับผิดพลาด";
            case WebExceptionStatus.Timeout:
                return "ติดต่อร้านหมดเวลา";
            case WebExceptionStatus.ConnectionClosed:
            default:
                return "เชื่อมต่อร้านไม่ได้";
        }
    }
}
