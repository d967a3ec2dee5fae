/*
 * Holds action outcomes and the program's persisted settings. AppSettings keeps user options and
 * shop contact details in a per-user settings.ini and can also write the contact fields to a
 * portable file beside the executable. Load merges the two files, using a portable-file timestamp
 * recorded at save time to decide which contact data is newer. Shop images are stored as PNG
 * files, looked up beside the executable and then in the settings folder. File errors are
 * swallowed or reported through LastSaveWarning, so an unreadable or unwritable location leads to
 * defaults or a warning string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace PrinterQueueManager
{
/// <summary>
/// Ok always leaves RequiresElevation false; Fail records whether the failure needs elevation
/// alongside its message.
/// </summary>
public class ActionResult
{
    public bool Success { get; set; }
    public bool RequiresElevation { get; set; }
    public string Message { get; set; }

    public static ActionResult Ok(string message)
    {
        return new ActionResult { Success = true, Message = message };
    }

    public static ActionResult Fail(string message, bool requiresElevation)
    {
        return new ActionResult { Success = false, RequiresElevation = requiresElevation, Message = message };
    }
}

// ====================== Settings (dark mode + tray + auto-heal + shop contact) ======================
// Settings stored in %APPDATA% (GetUserSettingsPath) plus an optional
// portable shop_contact.ini next to the running EXE.
public class AppSettings
{
    /// <summary>
    /// This key in settings.ini holds the portable file's last-write time, in UTC ticks, as it was
    /// when settings.ini was saved. Load compares it with the portable file's current time to
    /// detect edits made afterwards.
    /// </summary>
    private const string PortableStampKey = "PortableContactStamp";

    public bool DarkMode { get; set; }
    public bool MinimizeToTray { get; set; }
    public bool AutoHealSpooler { get; set; }
    public bool AutoHealStuckJobs { get; set; }
    public bool AutoHealResetOnStuck { get; set; }
    public int StuckMinutesThreshold { get; set; }
    public string ShopName { get; set; }
    public string DeveloperName { get; set; }
    public string ShopPhone { get; set; }
    public string ShopLine { get; set; }
    public string ShopFacebook { get; set; }
    public string ShopNote { get; set; }
    /// <summary>
    /// Save and SaveShopContactPortable clear this first. It stays empty after a fully successful
    /// save and otherwise holds the user-facing failure text.
    /// </summary>
    public string LastSaveWarning { get { return _lastSaveWarning; } }
    private string _lastSaveWarning = "";

    /// <summary>
    /// These defaults remain for any key absent from both ini files. Contact fields also keep them
    /// when an ini value is empty.
    /// </summary>
    public AppSettings()
    {
        DarkMode = false;
        MinimizeToTray = false;
        AutoHealSpooler = false;
        AutoHealStuckJobs = false;
        AutoHealResetOnStuck = false;
        StuckMinutesThreshold = 3;
        ShopName = "evvorix and network";
        DeveloperName = "Nok Dev";
        ShopPhone = "ยังไม่ได้ระบุ (กดแก้ไขเพื่อใส่เบอร์โทรร้าน)";
        ShopLine = "ยังไม่ได้ระบุ (ใส่ Line ID หรือลิงก์ Line ร้าน)";
        ShopFacebook = "https://www.facebook.com";
        ShopNote = "บริการซ่อมคอมพิวเตอร์ ปริ้นเตอร์ วางระบบเครือข่าย และดูแลระบบ IT ครบวงจร";
    }

    /// <summary>
    /// Only builds the path. SaveUserSettingsFile creates the folder, so it may not exist yet when
    /// the path is used for reading.
    /// </summary>
    public static string GetUserSettingsPath()
    {
        string folder = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "DorrolinPrinterDoctor");
        return Path.Combine(folder, "settings.ini");
    }

    /// <summary>Optional portable shop_contact.ini next to the running exe.</summary>
    public static string GetPortableContactPath()
    {
        try
        {
            // If reading the main module throws or yields no directory, the portable file falls
            // back to the settings folder beside settings.ini.
            string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            if (!string.IsNullOrEmpty(exeDir))
                return Path.Combine(exeDir, "shop_contact.ini");
        }
        catch { }
        return Path.Combine(Path.GetDirectoryName(GetUserSettingsPath()), "shop_contact.ini");
    }

    /// <summary>
    /// Returns the last-write time in UTC ticks, or 0 when the path is empty, missing or
    /// unreadable. Callers treat 0 as no file.
    /// </summary>
    private static long GetFileStampUtc(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch { }
        return 0;
    }

    public static AppSettings Load()
    {
        var s = new AppSettings();
        string userPath = GetUserSettingsPath();
        string portablePath = GetPortableContactPath();
        var userMap = ReadIni(userPath);
        var portableMap = ReadIni(portablePath);

        // settings.ini is applied first, including its contact keys. The portable file may then
        // override only the contact fields, never options such as DarkMode or the stuck threshold.
        ApplyIniToSettings(s, userMap);

        // แก้ไข shop_contact.ini ข้างโปรแกรมแล้ว Reload → ข้อมูลติดต่อร้านต้องอัปเดต
        // ห้ามเอา settings.ini เก่ามาทับค่าติดต่อร้าน
        if (portableMap.Count > 0)
        {
            long portableStamp = GetFileStampUtc(portablePath);
            long userStamp = GetFileStampUtc(userPath);
            string stampText;
            long recordedStamp;
            bool portableWins;
            // With no settings.ini, the portable file wins. If settings.ini recorded a stamp, any
            // difference from the portable file's current stamp means it was edited or replaced
            // since the last save, so it wins: recorded 100 and now 250 means portable wins, while
            // recorded 250 and now 250 keeps the user values. Without a recorded stamp, the two
            // files' write times are compared.
            if (userStamp == 0)
                portableWins = true;
            else if (userMap.TryGetValue(PortableStampKey, out stampText)
                && long.TryParse(stampText, out recordedStamp))
                portableWins = recordedStamp != portableStamp;
            else
                portableWins = portableStamp > userStamp;

            if (portableWins)
            {
                ApplyContactIniToSettings(s, portableMap);
            }
            else
            {
                // Portable values go first and user values second, so user values win. A contact
                // key missing or empty in settings.ini still falls back to the portable value
                // rather than the built-in default.
                ApplyContactIniToSettings(s, portableMap);
                ApplyContactIniToSettings(s, userMap);
            }
        }

        return s;
    }

    internal static void WriteAllTextAtomic(string path, string content)
    {
        // The content goes to path.tmp first, with a UTF-8 BOM, so the target is replaced only
        // after the whole text is written and an interrupted write leaves the old file intact.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(true));
        try
        {
            if (File.Exists(path))
            {
                // File.Replace swaps in the temp file in one step. If the volume or access rules
                // reject that, copy-then-delete gives the same end result less atomically.
                try { File.Replace(tmp, path, null, true); return; }
                catch (IOException) { }
                catch (PlatformNotSupportedException) { }
                catch (UnauthorizedAccessException) { }
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
            else
                File.Move(tmp, path);
        }
        catch
        {
            // On any failure the temp file is removed and the exception is rethrown, so callers
            // see the original error.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Writes only settings.ini; the portable contact file is left untouched.
    /// </summary>
    public bool Save()
    {
        _lastSaveWarning = "";
        if (!SaveUserSettingsFile()) return false;
        return true;
    }

    private bool SaveUserSettingsFile()
    {
        try
        {
            string path = GetUserSettingsPath();
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            sb.AppendLine("DarkMode=" + (DarkMode ? "1" : "0"));
            sb.AppendLine("MinimizeToTray=" + (MinimizeToTray ? "1" : "0"));
            sb.AppendLine("AutoHealSpooler=" + (AutoHealSpooler ? "1" : "0"));
            sb.AppendLine("AutoHealStuckJobs=" + (AutoHealStuckJobs ? "1" : "0"));
            sb.AppendLine("AutoHealResetOnStuck=" + (AutoHealResetOnStuck ? "1" : "0"));
            sb.AppendLine("StuckMinutesThreshold=" + StuckMinutesThreshold);
            sb.AppendLine("ShopName=" + CleanLine(ShopName));
            sb.AppendLine("DeveloperName=" + CleanLine(DeveloperName));
            sb.AppendLine("ShopPhone=" + CleanLine(ShopPhone));
            sb.AppendLine("ShopLine=" + CleanLine(ShopLine));
            sb.AppendLine("ShopFacebook=" + CleanLine(ShopFacebook));
            sb.AppendLine("ShopNote=" + CleanLine(ShopNote));

            // Recording the portable file's current stamp marks that version as already seen, so
            // the next Load keeps these user values until the portable file changes again. With no
            // portable file the key is omitted, and Load then compares write times.
            long portableStamp = GetFileStampUtc(GetPortableContactPath());
            if (portableStamp != 0)
                sb.AppendLine(PortableStampKey + "=" + portableStamp);

            WriteAllTextAtomic(path, sb.ToString());
            return true;
        }
        catch (Exception ex)
        {
            // The exception is not propagated. The in-memory values stay in effect for this
            // session, and the warning says they will be lost at the next start.
            _lastSaveWarning = "บันทึกการตั้งค่าไม่สำเร็จ (" + GetUserSettingsPath() + "): " + ex.Message
                + "\nการเปลี่ยนแปลงจะใช้ได้เฉพาะตอนนี้ และจะหายไปเมื่อเปิดโปรแกรมครั้งถัดไป";
            return false;
        }
    }

    /// <summary>
    /// Writes the portable file first and settings.ini second. That order makes settings.ini record
    /// the new portable stamp, so both sources agree on the next Load. Returns true only when both
    /// writes succeed.
    /// </summary>
    public bool SaveShopContactPortable(out string savedPath)
    {
        _lastSaveWarning = "";
        string portablePath = savedPath = GetPortableContactPath();
        var sb = new StringBuilder();
        sb.AppendLine("# ข้อมูลติดต่อร้านสำหรับแสดงในโปรแกรม Printer Queue & Driver Doctor UI 3.0");
        sb.AppendLine("ShopName=" + CleanLine(ShopName));
        sb.AppendLine("DeveloperName=" + CleanLine(DeveloperName));
        sb.AppendLine("ShopPhone=" + CleanLine(ShopPhone));
        sb.AppendLine("ShopLine=" + CleanLine(ShopLine));
        sb.AppendLine("ShopFacebook=" + CleanLine(ShopFacebook));
        sb.AppendLine("ShopNote=" + CleanLine(ShopNote));

        bool portableOk = false;
        string portableErr = "";
        try
        {
            WriteAllTextAtomic(portablePath, sb.ToString());
            portableOk = true;
        }
        catch (Exception ex)
        {
            portableErr = ex.Message;
        }

        bool userOk = SaveUserSettingsFile();
        // Captured here because SaveUserSettingsFile sets _lastSaveWarning on failure, and the
        // branches below rebuild it.
        string userSaveWarning = _lastSaveWarning;

        if (portableOk)
        {
            if (!userOk) _lastSaveWarning = userSaveWarning;
            return userOk;
        }

        // When the portable write failed, savedPath is switched to settings.ini and the result is
        // false even if settings.ini was written.
        savedPath = GetUserSettingsPath();
        var warnings = new List<string>();
        if (!string.IsNullOrEmpty(userSaveWarning)) warnings.Add(userSaveWarning);

        string msg = "ไม่สามารถเขียนไฟล์ shop_contact.ini ข้างไฟล์โปรแกรมได้ (" + portablePath + "): " + portableErr;
        // The extra text depends on whether an older portable file still exists. If it does and
        // settings.ini was saved, the old file only misleads copies on other machines; if
        // settings.ini failed, the old file will override the edits at the next start. With no old
        // file, a successful user save is reported as the fallback.
        if (File.Exists(portablePath))
            msg += userOk
                ? "\nไฟล์ shop_contact.ini เดิมยังเป็นข้อมูลเก่า — เครื่องนี้จะใช้ข้อมูลใหม่จากการตั้งค่าผู้ใช้ แต่ถ้าก๊อปปี้โปรแกรมไปเครื่องอื่นจะแสดงข้อมูลเก่า"
                : "\nไฟล์ shop_contact.ini เดิมจะทับข้อมูลที่แก้ไขเมื่อเปิดโปรแกรมครั้งถัดไป";
        else if (userOk)
            msg += "\nบันทึกไว้ในการตั้งค่าของผู้ใช้บนเครื่องนี้แทน (ไม่มีไฟล์สำหรับก๊อปปี้ไปเครื่องลูกค้า)";

        warnings.Add(msg);
        _lastSaveWarning = string.Join("\n", warnings.ToArray());
        return false;
    }

    /// <summary>
    /// Each line is split at the first '=', so values may themselves contain '=', as URLs with
    /// query strings do. Blank lines, lines starting with # or ;, and lines with no key before '='
    /// are skipped, and a repeated key keeps its last value. Keys match case-insensitively, so
    /// 'shopname=X' still sets ShopName.
    /// </summary>
    private static Dictionary<string, string> ReadIni(string path)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return map;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (string raw in lines)
            {
                string ln = raw.Trim();
                if (string.IsNullOrEmpty(ln) || ln.StartsWith("#") || ln.StartsWith(";")) continue;
                int eq = ln.IndexOf('=');
                if (eq <= 0) continue;
                string key = ln.Substring(0, eq).Trim();
                string value = ln.Substring(eq + 1).Trim();
                map[key] = value;
            }
        }
        catch { } // corrupt file: fall back to defaults rather than crash.
        return map;
    }

    private static void ApplyIniToSettings(AppSettings s, Dictionary<string, string> map)
    {
        string v;
        // A flag becomes true only for '1' or 'true' in any case. Any other present value, such as
        // 'yes', sets it false, while an absent key keeps the current value.
        if (map.TryGetValue("DarkMode", out v))
            s.DarkMode = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        if (map.TryGetValue("MinimizeToTray", out v))
            s.MinimizeToTray = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        if (map.TryGetValue("AutoHealSpooler", out v))
            s.AutoHealSpooler = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        if (map.TryGetValue("AutoHealStuckJobs", out v))
            s.AutoHealStuckJobs = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        if (map.TryGetValue("AutoHealResetOnStuck", out v))
            s.AutoHealResetOnStuck = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
        int stuckMin;
        // The threshold must parse and lie in 1..60; '0' or '90' is ignored and the current value,
        // 3 by default, is kept.
        if (map.TryGetValue("StuckMinutesThreshold", out v)
            && int.TryParse(v, out stuckMin) && stuckMin >= 1 && stuckMin <= 60)
            s.StuckMinutesThreshold = stuckMin;
        ApplyContactIniToSettings(s, map);
    }

    /// <summary>Apply the shop contact keys found in an ini map.</summary>
    private static void ApplyContactIniToSettings(AppSettings s, Dictionary<string, string> map)
    {
        string v;
        // Empty values are skipped, so a blank field in a file keeps the earlier value instead of
        // clearing it.
        if (map.TryGetValue("ShopName", out v) && !string.IsNullOrEmpty(v)) s.ShopName = v;
        if (map.TryGetValue("DeveloperName", out v) && !string.IsNullOrEmpty(v)) s.DeveloperName = v;
        if (map.TryGetValue("ShopPhone", out v) && !string.IsNullOrEmpty(v)) s.ShopPhone = v;
        if (map.TryGetValue("ShopLine", out v) && !string.IsNullOrEmpty(v)) s.ShopLine = v;
        if (map.TryGetValue("ShopFacebook", out v) && !string.IsNullOrEmpty(v)) s.ShopFacebook = v;
        if (map.TryGetValue("ShopNote", out v) && !string.IsNullOrEmpty(v)) s.ShopNote = v;
    }

    /// <summary>Shop image folder: exe directory, else user config folder.</summary>
    public static string GetPortableAssetDirectory()
    {
        try
        {
            string exeDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            if (!string.IsNullOrEmpty(exeDir) && Directory.Exists(exeDir))
                return exeDir;
        }
        catch { }
        return Path.GetDirectoryName(GetUserSettingsPath());
    }

    /// <summary>Find baseName.* next to exe first, then user profile folder.</summary>
    public static string FindShopAssetPath(string baseName)
    {
        // Within each root the extensions are tried in this order, so a .png beats a .jpg of the
        // same base name. The first existing file is returned, or an empty string when none exists
        // in either root.
        var extensions = new[] { ".png", ".jpg", ".jpeg", ".bmp" };
        var roots = new[] { GetPortableAssetDirectory(), Path.GetDirectoryName(GetUserSettingsPath()) };
        foreach (string root in roots)
        {
            if (string.IsNullOrEmpty(root)) continue;
            foreach (string ext in extensions)
            {
                string candidate = Path.Combine(root, baseName + ext);
                try
                {
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch { }
            }
        }
        return "";
    }

    public static Bitmap LoadBitmapUnlocked(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
        try
        {
            // The bytes are loaded into memory and copied into a new Bitmap, so neither the source
            // file nor the memory stream stays in use once the image is returned. GDI+ keeps an
            // image tied to its source stream, and the copy removes that tie. The caller owns and
            // must dispose the returned bitmap; unreadable or non-image files give null.
            byte[] data = File.ReadAllBytes(filePath);
            using (var ms = new MemoryStream(data))
            using (var img = Image.FromStream(ms))
                return new Bitmap(img);
        }
        catch { return null; }
    }

    public static bool SaveShopAssetImage(string sourceFilePath, string baseName, out string savedPath, out string errorMsg)
    {
        savedPath = "";
        errorMsg = "";
        if (string.IsNullOrEmpty(sourceFilePath) || !File.Exists(sourceFilePath))
        {
            errorMsg = "ไม่พบไฟล์รูปภาพต้นฉบับ";
            return false;
        }

        // Decoding first rejects a non-image before any existing asset is deleted.
        Bitmap img = LoadBitmapUnlocked(sourceFilePath);
        if (img == null)
        {
            errorMsg = "ไม่สามารถอ่านไฟล์รูปภาพได้ กรุณาเลือกไฟล์ PNG, JPG หรือ BMP";
            return false;
        }

        try
        {
            // Prefer portable folder; fall back to profile.
            string dir = GetPortableAssetDirectory();
            // The image is always re-encoded as PNG whatever the source format, so it is stored
            // under the .png name.
            string portableTarget = Path.Combine(dir, baseName + ".png");
            string target;
            try
            {
                // Deleting every extension first leaves a single image per base name in that
                // folder.
                RemoveOldAssetVariants(dir, baseName);
                img.Save(portableTarget, System.Drawing.Imaging.ImageFormat.Png);
                target = portableTarget;
            }
            catch
            {
                // If writing beside the executable fails, for example in a read-only program
                // folder, the save is retried in the settings folder, which is created if needed.
                dir = Path.GetDirectoryName(GetUserSettingsPath());
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                target = Path.Combine(dir, baseName + ".png");
                RemoveOldAssetVariants(dir, baseName);
                // An image still left beside the executable would be found first by
                // FindShopAssetPath, so the new one could never be shown.
                string remaining = FindShopAssetPath(baseName);
                if (!string.IsNullOrEmpty(remaining))
                    throw new IOException("ไม่สามารถลบไฟล์รูปเดิมได้ (" + remaining + ") รูปใหม่จะไม่ถูกใช้แสดง");
                img.Save(target, System.Drawing.Imaging.ImageFormat.Png);
            }
            savedPath = target;
            return true;
        }
        catch (Exception ex)
        {
            errorMsg = ex.Message;
            return false;
        }
        finally
        {
            // The decoded bitmap is disposed on every path, success or failure.
            img.Dispose();
        }
    }

    public static void DeleteShopAssetImage(string baseName)
    {
        // Both roots are cleared so FindShopAssetPath finds nothing afterwards. Delete errors are
        // ignored file by file.
        RemoveOldAssetVariants(GetPortableAssetDirectory(), baseName);
        RemoveOldAssetVariants(Path.GetDirectoryName(GetUserSettingsPath()), baseName);
    }

    private static void RemoveOldAssetVariants(string dir, string baseName)
    {
        if (string.IsNullOrEmpty(dir)) return;
        string[] exts = new[] { ".png", ".jpg", ".jpeg", ".bmp" };
        foreach (string e in exts)
        {
            string p = Path.Combine(dir, baseName + e);
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
    }

    /// <summary>
    /// Line breaks become spaces so each value stays on its own key=value line. An embedded newline
    /// would otherwise start a line that ReadIni treats as a separate entry, so a two-line note
    /// would lose its second half.
    /// </summary>
    private static string CleanLine(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
}
