/*
 * Holds two parallel string tables, Thai and English, that the static constructor fills once, and
 * answers lookups from whichever table the shared _lang field selects. SetLanguage is the only
 * writer of _lang, and it raises LanguageChanged only when the value actually changes, so handlers
 * can re-read their text through T or Tf. T picks the active table, then tries English, then
 * returns the key itself. Tf runs T and then fills in placeholders, returning the raw template if
 * formatting throws. AllEnglishKeys and HasThaiKey expose the key sets so callers can compare the
 * two tables.
 */
using System;
using System.Collections.Generic;

namespace UsbGuard
{
    // Central bilingual (Thai / English) string registry.
    //
    // Usage:
    //   I18n.T("dash.title")              -> localized string for current language
    //   I18n.Tf("scan.progress", n, tot)  -> localized string with {0},{1} placeholders
    //
    // If a key is ever missing, T() falls back to the English entry, and if
    // that is also missing it returns the key string itself.
    public static class I18n
    {
        /// <summary>
        /// Starts as Thai, so any lookup made before the first SetLanguage call returns Thai text.
        /// After that it only ever holds "th" or "en", because SetLanguage normalizes its input
        /// before storing it.
        /// </summary>
        private static string _lang = "th";

        /// <summary>
        /// Raised with a null sender, since a static class has no instance, and with
        /// EventArgs.Empty. Because the event is static, its delegate list keeps each subscriber
        /// reachable until that subscriber removes its handler.
        /// </summary>
        public static event EventHandler LanguageChanged;

        /// <summary>
        /// This is a read-only view of the shared field; the language can be changed only through
        /// SetLanguage.
        /// </summary>
        public static string CurrentLang { get { return _lang; } }

        /// <summary>
        /// The Ordinal comparer makes key matching exact and case-sensitive. "Dash.title" would
        /// miss both tables, and T would then return it unchanged.
        /// </summary>
        static readonly Dictionary<string, string> Th = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Besides serving the English UI, this table is the fallback for every lookup, and its key
        /// set is what AllEnglishKeys returns.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The static constructor runs once, before the first access to any member, so both tables
        /// are complete before the first T call. Every entry goes through Add, so each key always
        /// gets its Thai and English text together.
        /// </summary>
        static I18n()
        {
            // ----- Dashboard / license / shield -----
            Add("app.title",            "USB Drive Protection — ระบบป้องกัน USB และสแกนไวรัสหลายชั้น", "USB Drive Protection — Multi-Layer USB & Antivirus Protection");
            Add("app.brand",            "ร้านคอมพิวเตอร์ตัวอย่าง แอนด์ เน็ตเวิร์ค",         "dorrolincomputer and network");
            Add("app.developer",        "พัฒนาโดย ExampleDev",                            "Developed by ExampleDev");
            Add("nav.dashboard",        "ภาพรวม",                                    "Dashboard");
            Add("nav.scanner",          "สแกนและวิเคราะห์",                            "Scanner");
            Add("nav.usb",              "USB Drive Protection & กู้โฟลเดอร์",        "USB Drive Protection & Repair");
            Add("nav.quarantine",       "ห้องกักกัน",                                 "Quarantine");
            Add("nav.logs",             "ประวัติและรายงาน",                             "Scan Logs");
            Add("nav.settings",         "อัปเดตและตั้งค่า",                             "Updates & Settings");

            Add("lic.licensed",         "เปิดใช้งานแล้ว",                               "Licensed");
            Add("lic.locked",           "ยังไม่ได้ใส่คีย์",                            "Activation Required");
            Add("lic.expired",          "คีย์หมดอายุ",                                 "License Expired");
            Add("lic.needcheck",        "ต้องเชื่อมต่อเพื่อตรวจสอบคีย์",                "Online Check Required");
            Add("lic.pending",          "กำลังตรวจสอบคีย์...",                           "Checking License...");
            Add("lic.banner_locked",    "กรุณากรอกคีย์ DRARILIO-... จากร้านเพื่อปลดล็อกการสแกนและเกราะป้องกัน USB (ห้องกักกันและประวัติยังเปิดใช้งานได้ปกติ)", "Enter a valid DRARILIO-... license key to unlock scanning & USB protection (Quarantine & Scan Logs remain accessible).");
            Add("lic.dialog_title",     "ลงทะเบียนคีย์ USB Drive Protection",           "USB Drive Protection License Activation");
            Add("lic.machine_code",     "รหัสเครื่องของคุณ:",                              "Your Machine Code:");
            Add("lic.copy_code",        "คัดลอกรหัสเครื่อง",                             "Copy Code");
            Add("lic.copied",           "คัดลอกแล้ว!",                                  "Copied!");
            Add("lic.key_label",        "คีย์โปรแกรม (DRARILIO-XXXX-XXXX-XXXX):",            "License Key (DRARILIO-XXXX-XXXX-XXXX):");
            Add("lic.activate",         "เปิดใช้งานคีย์",                                "Activate Key");
            Add("lic.check_now",        "ตรวจสอบสิทธิ์ตอนนี้",                          "Check Now");
            // Needs two arguments, {0} for the end value and {1} for the remaining days.
            // Tf("lic.expires", x) with only one argument makes string.Format throw, so Tf returns
            // this template with its braces still in it.
            Add("lic.expires",          "ใช้ได้ถึง: {0} (เหลือ {1} วัน)",                "Valid until: {0} ({1} days left)");
            Add("lic.customer",         "ลูกค้า: {0}",                                 "Customer: {0}");
            Add("lic.contact_shop",     "ติดต่อร้านเพื่อขอ/ต่ออายุคีย์",               "Contact Shop for License / Renewal");

            Add("dash.shield_on",       "เกราะป้องกัน USB ทำงานอยู่",                    "USB Auto-Guard Active");
            Add("dash.shield_paused",   "พักเกราะป้องกัน USB ชั่วคราว",                   "USB Auto-Guard Paused");
            Add("dash.shield_locked",   "รอเปิดใช้งานด้วยคีย์",                          "Locked — License Required");

            Add("dash.drop_hint",       "ลากไฟล์หรือโฟลเดอร์มาวางที่นี่เพื่อสแกน (ได้ Path จริง กักกันได้ทันที)", "Drag & drop files or folders here to scan (full path-aware & quarantinable)");
            Add("dash.pick_files",      "เลือกไฟล์",                                   "Pick Files");
            Add("dash.pick_folder",     "เลือกโฟลเดอร์",                               "Pick Folder");
            Add("dash.quick_scan",      "สแกนด่วนพื้นที่เสี่ยง",                           "Quick Scan");

            Add("dash.usb_connected",   "ไดรฟ์ USB ที่เชื่อมต่ออยู่ ({0})",              "Connected USB Drives ({0})");
            Add("dash.usb_section",     "ไดรฟ์ USB ที่เชื่อมต่ออยู่",                    "Connected USB Drives");
            Add("dash.no_usb",          "ยังไม่มีแฟลชไดรฟ์หรือ External USB เสียบอยู่",   "No USB drives currently connected");

            Add("dash.defender_ready",  "พร้อมใช้งาน",                                  "Engine Ready");
            Add("dash.kpi_scans",       "การสแกนทั้งหมด",                              "Total Scans");
            Add("dash.kpi_quarantine",  "ไฟล์ในห้องกักกัน",                             "Quarantined Files");
            Add("dash.kpi_hashes",      "แฮชมัลแวร์ในเครื่อง",                          "Local Malware Hashes");
            Add("dash.kpi_defender",    "ซิกเนเจอร์ Defender",                         "Defender Signatures");

            // ----- Scanner -----
            Add("scan.start",           "เริ่มสแกน",                                  "Start Scan");
            Add("scan.cancel",          "ยกเลิกการสแกน",                                "Cancel Scan");
            Add("scan.ready",           "พร้อมสแกน",                                  "Ready to scan");
            Add("scan.empty_hint",      "เลือกไฟล์ โฟลเดอร์ หรือสแกนไดรฟ์ USB เพื่อตรวจสอบผลวิเคราะห์ 5 ชั้นที่นี่ — คลิกแถวใดก็ได้เพื่อดูหลักฐานละเอียด", "Pick files, a folder, or scan a USB drive to inspect 5-layer findings here — click any row to view detailed evidence.");
            // Uses four placeholders in the order done, total, percent, item. The percent is
            // supplied by the caller and is not computed here. Tf("scan.progress", 3, 12, 25,
            // "a.exe") in English gives "Scanning 3/12 (25%) — a.exe".
            Add("scan.progress",        "กำลังสแกน {0}/{1} ({2}%) — {3}",               "Scanning {0}/{1} ({2}%) — {3}");
            // Both languages keep the argument order total, malicious, suspicious, quarantined, so
            // one Tf call fits either table.
            Add("scan.done",            "สแกนเสร็จสิ้น: {0} ไฟล์ (อันตราย {1}, น่าสงสัย {2}, กักกันแล้ว {3})", "Scan complete: {0} files (Malicious {1}, Suspicious {2}, Quarantined {3})");
            Add("scan.cancelled",       "ยกเลิกการสแกนแล้ว ({0} ไฟล์)",                   "Scan cancelled ({0} files)");
            Add("scan.drive_removed",   "ไดรฟ์ USB ถูกถอดออกระหว่างสแกน",                 "USB drive was removed during scan");
            Add("scan.col_verdict",     "ผลตรวจ",                                     "Verdict");
            Add("scan.col_file",        "ไฟล์",                                       "File");
            Add("scan.col_action",      "การจัดการ",                                   "Action");
            Add("scan.col_reason",      "หลักฐานสำคัญ",                                  "Key Evidence");
            Add("scan.details_title",   "รายละเอียดการวิเคราะห์ 5 ชั้น",                  "5-Layer Evidence Breakdown");
            Add("scan.quarantine_selected", "กักกันไฟล์ที่เลือก",                          "Quarantine Selected");
            Add("scan.allow_selected",  "เชื่อถือไฟล์นี้ (Allowlist)",                    "Trust File (Allowlist)");
            Add("scan.cloud_pending",   "กำลังตรวจคลาวด์...",                            "Checking Cloud...");
            Add("scan.cloud_alert",     "VirusTotal ตรวจพบความเสี่ยงบนไฟล์: {0} ({1} ค่าย) — กดเพื่อกักกันทันที", "VirusTotal flagged: {0} ({1} engines) — click to quarantine now");
            Add("scan.quarantine_now",  "กักกันทันที",                                  "Quarantine Now");

            // ----- Verdict labels -----
            Add("verdict.clean",        "ปลอดภัย",                                    "Clean");
            Add("verdict.suspicious",   "น่าสงสัย",                                    "Suspicious");
            Add("verdict.malicious",    "อันตราย",                                     "Malicious");
            Add("verdict.skipped",      "ข้าม",                                        "Skipped");
            Add("verdict.defender",     "Defender จัดการแล้ว",                          "Defender Handled");

            // ----- USB -----
            Add("usb.col_drive",        "ไดรฟ์",                                       "Drive");
            Add("usb.col_label",        "ชื่อไดรฟ์ / รุ่น",                               "Label / Model");
            Add("usb.col_fs",           "ระบบไฟล์",                                    "FS");
            Add("usb.col_space",        "ใช้งาน / ทั้งหมด",                               "Used / Total");
            Add("usb.col_trusted",      "สถานะ",                                       "Trusted");
            Add("usb.scan_now",         "สแกนไดรฟ์นี้",                                  "Scan Drive");
            Add("usb.trust_toggle",     "เชื่อถือไดรฟ์นี้ (Trusted)",                      "Trust Drive");
            Add("usb.untrust_toggle",   "ยกเลิก Trusted",                              "Untrust Drive");
            Add("usb.refresh",          "รีเฟรชไดรฟ์",                                   "Refresh Drives");

            Add("usb.repair_title",     "เครื่องมือกู้คืนโฟลเดอร์ที่ถูกไวรัสซ่อน",          "USB Hidden Folder Recovery");
            // The escaped quotes embed a button label inside the hint. In each language the quoted
            // text matches the usb.repair_scan entry of that same language, so the two need to
            // change together.
            Add("usb.repair_hint",      "เลือกไดรฟ์ USB ด้านบน แล้วกด \"ค้นหาโฟลเดอร์ที่ถูกซ่อน\" เพื่อตรวจหาโฟลเดอร์ที่ถูกไวรัสซ่อนและทางลัด .lnk ปลอม", "Select a USB drive above, then click \"Find Hidden Folders\" to detect virus-hidden folders and decoy .lnk shortcuts.");
            Add("usb.repair_scan",      "ค้นหาโฟลเดอร์ที่ถูกซ่อน",                         "Find Hidden Folders");
            Add("usb.repair_run",       "กู้คืนโฟลเดอร์ที่เลือก + กักกัน .lnk ปลอม",        "Recover Selected + Quarantine Decoy .lnk");
            Add("usb.repair_none",      "ไม่พบโฟลเดอร์ที่ถูกซ่อนบนไดรฟ์ที่เลือก",              "No hidden folders detected on selected drive");
            Add("usb.repair_done",      "กู้คืนโฟลเดอร์เรียบร้อย {0} รายการ",               "Recovered {0} hidden folder(s)");

            // {0} is inserted exactly as the caller formats it; this table adds no unit or size
            // formatting of its own.
            Add("usb.large_prompt",     "พบ External USB ขนาดใหญ่ ({0}) — รัน Fast Guard เสร็จแล้ว ต้องการสแกนลึกทั้งไดรฟ์หรือไม่?", "Large external USB ({0}) detected — Fast Guard finished. Run a full deep scan?");

            // ----- Vault -----
            Add("vault.col_file",       "ชื่อไฟล์",                                    "File");
            Add("vault.col_path",       "ตำแหน่งเดิม",                                   "Original Path");
            Add("vault.col_reason",     "เหตุผลที่กักกัน",                               "Reason");
            Add("vault.col_time",       "เวลาที่กักกัน",                                  "Time");
            Add("vault.restore",        "กู้คืนไฟล์",                                   "Restore File");
            Add("vault.restore_allow",  "กู้คืน + เพิ่มเข้า Allowlist",                     "Restore + Allowlist");
            Add("vault.delete",         "ลบถาวร",                                       "Delete Permanently");
            Add("vault.delete_confirm", "ยืนยันลบไฟล์นี้ออกจากห้องกักกันอย่างถาวร? (ไม่สามารถย้อนกลับได้)", "Permanently delete this quarantined file? This cannot be undone.");
            Add("vault.drive_missing",  "ไม่พบไดรฟ์ต้นทางเดิม กรุณาเลือกโฟลเดอร์ปลายทางเพื่อกู้คืน", "Original drive is not connected. Choose a destination folder for restore.");
            Add("vault.empty",          "ห้องกักกันว่างเปล่า",                            "Quarantine vault is empty");

            // ----- Logs -----
            Add("logs.col_time",        "วัน-เวลา",                                    "Time");
            Add("logs.col_mode",        "โหมดสแกน",                                    "Mode");
            Add("logs.col_target",      "เป้าหมายที่สแกน",                                "Target");
            Add("logs.col_files",       "ไฟล์",                                        "Files");
            Add("logs.col_malicious",   "อันตราย",                                     "Malicious");
            Add("logs.col_quarantined", "กักกันแล้ว",                                    "Quarantined");
            Add("logs.export_csv",      "ส่งออก CSV",                                  "Export CSV");
            Add("logs.export_txt",      "ส่งออก TXT",                                  "Export TXT");
            Add("logs.export_json",     "ส่งออก JSON",                                 "Export JSON");
            Add("logs.exported",        "บันทึกรายงานเรียบร้อยแล้ว",                       "Report exported successfully");

            // ----- Settings -----
            Add("set.sec_protection",   "การป้องกันและคีย์ API",                          "Protection & Cloud API");
            Add("set.sec_database",     "ฐานข้อมูลไวรัสและ Windows Defender",               "Threat Database & Windows Defender");
            Add("set.sec_system",       "การติดตั้งลงเครื่องและเวอร์ชันโปรแกรม",               "System Integration & App Updates");

            // The English label also carries the Thai word, and the Thai label the English one, so
            // a reader of either language can find the switch while the other language is active.
            Add("set.language",         "ภาษา / Language:",                           "Language / ภาษา:");
            Add("set.dark_mode",        "โหมดมืด (Dark Mode)",                          "Dark Mode");
            Add("set.auto_usb",         "สแกน USB อัตโนมัติเมื่อเสียบ",                    "Auto-scan USB drives on plug-in");
            Add("set.auto_quarantine",  "ย้ายไฟล์ Malicious เข้าห้องกักกันอัตโนมัติทันที", "Auto-quarantine Malicious files immediately");
            Add("set.share_stats",      "แชร์ชื่อคอม, Windows, สเปก และยอดสแกน",        "Share PC name, Windows, specs and scan counts");
            Add("set.vt_enable",        "เปิดใช้ VirusTotal (ส่งเฉพาะค่า SHA-256 Hash)",     "Enable VirusTotal (SHA-256 hash lookup only)");
            Add("set.abuse_key",        "abuse.ch Auth-Key (ฟรี สำหรับ MalwareBazaar):",    "abuse.ch Auth-Key (free for MalwareBazaar):");
            Add("set.vt_key",           "VirusTotal API Key (Opt-in):",              "VirusTotal API Key (Opt-in):");
            Add("set.save",             "บันทึกการตั้งค่า",                                "Save Settings");
            Add("set.saved",            "บันทึกการตั้งค่าเรียบร้อยแล้ว",                    "Settings saved");

            Add("set.upd_defender",     "อัปเดตซิกเนเจอร์ Defender (ขอสิทธิ์ UAC)",        "Update Defender Signatures (UAC)");
            Add("set.upd_defender_web", "เปิดหน้า Windows Security",                    "Open Windows Security");
            Add("set.upd_mb",           "อัปเดตฐานข้อมูล MalwareBazaar",                 "Update MalwareBazaar Hashes");
            Add("set.export_db",        "ส่งออกแพ็กฐานข้อมูลออฟไลน์ (.zip)",                "Export Offline DB Pack (.zip)");
            Add("set.import_db",        "นำเข้าแพ็กฐานข้อมูลออฟไลน์ (.zip)",                "Import Offline DB Pack (.zip)");

            Add("set.install_pc",       "ติดตั้งลงเครื่องนี้ (ไม่ต้องใช้สิทธิ์ Admin)",       "Install to This PC (No Admin)");
            Add("set.uninstall_pc",     "ถอนการติดตั้ง",                                  "Uninstall");
            Add("set.autostart",        "เปิดทำงานอัตโนมัติพร้อม Windows",                     "Start automatically with Windows");
            Add("set.explorer_menu",    "เมนูคลิกขวา Windows Explorer ('Scan with USB Drive Protection')", "Windows Explorer context menu ('Scan with USB Drive Protection')");
            // The "v" prefix is part of the template, so callers pass the bare version number.
            // This entry and set.apply_app_upd both follow this rule.
            Add("set.app_version",      "เวอร์ชันโปรแกรม: v{0}",                         "Program Version: v{0}");
            Add("set.check_app_upd",    "ตรวจหาเวอร์ชันใหม่จากร้าน",                        "Check Program Update");
            Add("set.apply_app_upd",    "อัปเดตเป็น v{0} ตอนนี้",                        "Update to v{0} Now");

            // ----- Tray -----
            Add("tray.open",            "เปิด USB Drive Protection",                   "Open USB Drive Protection");
            Add("tray.pause",           "พักเกราะ USB ชั่วคราว",                          "Pause USB Drive Protection");
            Add("tray.resume",          "เปิดเกราะ USB",                                 "Resume USB Drive Protection");
            Add("tray.quick",           "สแกนด่วน",                                    "Quick Scan");
            Add("tray.exit",            "ออกจากโปรแกรม",                                 "Exit");

            // ----- Uninstall -----
            Add("uninst.title",         "ยืนยันการถอนการติดตั้ง USB Drive Protection",    "Confirm USB Drive Protection Uninstall");
            // The embedded \n puts the question on its own line in whatever dialog shows this
            // text. {0} is the vault file count.
            Add("uninst.warn_vault",    "มีไฟล์ถูกกักกันอยู่ในห้องกักกัน {0} ไฟล์!\nคุณต้องการดำเนินการอย่างไร?", "There are {0} file(s) currently in the Quarantine Vault!\nHow would you like to proceed?");
            Add("uninst.cancel",        "ยกเลิกไปกู้คืนไฟล์ก่อน",                       "Cancel (Review Vault First)");
            Add("uninst.keep",          "ถอนการติดตั้งแต่เก็บโฟลเดอร์ Quarantine ไว้",      "Uninstall & Keep Quarantine Vault");
            Add("uninst.wipe",          "ลบโปรแกรมและไฟล์กักกันทั้งหมดถาวร",               "Uninstall & Permanently Wipe All Data");
        }

        /// <summary>
        /// Assigning through the indexer means a repeated key silently replaces the earlier pair
        /// instead of throwing as Dictionary.Add would, so the last call wins. Because both tables
        /// are written together, they end up with identical key sets.
        /// </summary>
        static void Add(string key, string th, string en)
        {
            Th[key] = th;
            En[key] = en;
        }

        // Switch the active UI language ("th" or "en") and notify subscribers.
        public static void SetLanguage(string lang)
        {
            // Only "en", matched case-insensitively, selects English. Anything else selects Thai,
            // including null, "TH" or "fr". For example, "EN" becomes "en" and "jp" becomes "th".
            string next = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "th";
            // The old value is compared before it is overwritten. Calling SetLanguage("th") while
            // already in Thai stores the same value and raises no event.
            bool changed = !string.Equals(_lang, next, StringComparison.Ordinal);
            _lang = next;
            // Handlers run synchronously on the caller's thread after _lang has been updated, so
            // any T call inside a handler already returns text in the new language.
            if (changed && LanguageChanged != null)
                LanguageChanged(null, EventArgs.Empty);
        }

        // Look up a translated string. Falls back to English, then the key itself.
        public static string T(string key)
        {
            // A null or empty key yields an empty string rather than the key, so T never returns
            // null to the caller.
            if (string.IsNullOrEmpty(key)) return "";
            // The test is an exact match on "en", and every other value selects Thai. This relies
            // on _lang holding only the normalized values that SetLanguage writes.
            Dictionary<string, string> table = (_lang == "en") ? En : Th;
            string s;
            if (table.TryGetValue(key, out s)) return s;
            // When English is active, this second lookup repeats the first and misses again, so
            // the key is returned. For example, T("dash.unknown") returns "dash.unknown" in both
            // languages.
            if (En.TryGetValue(key, out s)) return s;
            return key;
        }

        // Translated formatting with {0},{1},... placeholders.
        public static string Tf(string key, params object[] args)
        {
            // T never returns null, so fmt always holds either real text or the key itself.
            string fmt = T(key);
            // The bare catch covers format failures, such as fewer arguments than the highest
            // placeholder needs or stray braces in the template. In those cases the unformatted
            // template is shown instead of an exception reaching the UI. Extra arguments beyond
            // the placeholders are ignored by string.Format.
            try { return string.Format(fmt, args); }
            catch { return fmt; }
        }

        /// <summary>
        /// Returns the English dictionary's own key collection, typed as IEnumerable so callers can
        /// only enumerate it. Checking each key with HasThaiKey finds English entries that have no
        /// Thai text; with every entry added through Add, there are none.
        /// </summary>
        public static IEnumerable<string> AllEnglishKeys()
        {
            return En.Keys;
        }

        public static bool HasThaiKey(string key)
        {
            // Uses the same ordinal, case-sensitive comparer as T. Dictionary.ContainsKey throws
            // ArgumentNullException for a null key, unlike T, which returns an empty string for
            // null.
            return Th.ContainsKey(key);
        }
    }
}
