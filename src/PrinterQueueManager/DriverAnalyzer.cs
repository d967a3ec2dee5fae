/*
 * Builds an inventory of the printer drivers installed on this machine and sorts each one into one
 * of five categories, with Thai reasons and advice. CollectAllDrivers merges three sources into
 * one map keyed by driver name and environment: the StandardCimv2 MSFT_PrinterDriver class first,
 * then Win32_PrinterDriver, then the Print registry keys. Each later source only fills fields that
 * are still empty. Every merged record then goes through InspectFilesAndClassify, which reads the
 * INF, the driver DLLs and the catalog signature through a process-wide cache, detects a brand
 * from keyword tables and picks a category by a fixed order of checks. FindDriverForPrinter reuses
 * that list to classify a copy against one printer's name and port, and BuildDriverSearchUrl turns
 * the result into a support or search link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrinterQueueManager
{
    /// <summary>
    /// Holds no state apart from the static file-info cache at the end, so its methods can be
    /// called repeatedly. The brand table below is scanned in order and the first keyword hit wins,
    /// so an entry placed earlier takes precedence over a later entry whose keyword also appears in
    /// the same text. Keywords that end in a space rely on the callers padding the searched text
    /// with spaces. They can then match a whole word at the very end of the text, but not the start
    /// of a longer word.
    /// </summary>
    public static class DriverAnalyzer
    {
        // ==========================================
        // รายชื่อผู้ผลิตเครื่องพิมพ์ระดับโลก (Official Brand Detections)
        // ==========================================
        private static readonly BrandInfo[] KnownBrands = new[]
        {
            new BrandInfo("Canon",      new[]{"canon","pixma","imageclass","imagerunner","maxify","selphy"},          "https://th.canon/th/support"),
            new BrandInfo("Epson",      new[]{"epson","seiko epson","ecotank","workforce","surecolor"},               "https://www.epson.co.th/support"),
            new BrandInfo("HP",         new[]{"hewlett-packard","hewlett packard","hp inc","hp ","laserjet","deskjet","officejet","smart tank","ink tank","neverstop","designjet","pagewide"},"https://support.hp.com/th-th/drivers/printers"),
            new BrandInfo("Brother",    new[]{"brother"},                                                            "https://support.brother.com/g/b/countrytop.aspx?c=th&lang=th"),
            new BrandInfo("FUJIFILM / Fuji Xerox", new[]{"fujifilm","fuji xerox","apeos","docuprint","docucentre"}, "https://support-fb.fujifilm.com/"),
            new BrandInfo("Xerox",      new[]{"xerox","phaser","workcentre","versalink"},                             "https://www.support.xerox.com/"),
            new BrandInfo("Ricoh",      new[]{"ricoh","lanier","savin","gestetner","aficio"},                          "https://support.ricoh.com/"),
            new BrandInfo("Kyocera",    new[]{"kyocera","ecosys","taskalfa"},                                         "https://www.kyoceradocumentsolutions.com/support/"),
            new BrandInfo("Konica Minolta",new[]{"konica","minolta","bizhub"},                                        "https://www.konicaminolta.com/"),
            new BrandInfo("Pantum",     new[]{"pantum"},                                                              "https://global.pantum.com/support/download/driver/"),
            new BrandInfo("Samsung",    new[]{"samsung","xpress","proxpress"},                                        "https://support.hp.com/th-th/drivers/printers"),
            new BrandInfo("Lexmark",    new[]{"lexmark"},                                                            "https://support.lexmark.com/"),
            new BrandInfo("Sharp",      new[]{"sharp"},                                                              "https://global.sharp/products/copier/downloads/"),
            new BrandInfo("Toshiba",    new[]{"toshiba","e-studio"},                                                  "https://business.toshiba.com/support/downloads/"),
            new BrandInfo("OKI",        new[]{"oki ","okidata","oki data","oki electric"},                            "https://www.oki.com/"),
            
            // --- Barcode / Label / POS Thermal Printers ---
            new BrandInfo("Zebra",      new[]{"zebra","zdesigner","zd220","zd230","zt230","gk420","gc420"},            "https://www.zebra.com/ap/en/support-downloads/printers.html"),
            new BrandInfo("TSC",        new[]{"tsc ","tsc auto id","te200","te210","ttp-"},                           "https://www.tscprinters.com/EN/downloads"),
            new BrandInfo("Xprinter",   new[]{"xprinter","xp-365","xp-420","xp-58","xp-80"},                          "https://www.xprintertech.com/drivers-2"),
            new BrandInfo("Bixolon",    new[]{"bixolon"},                                                             "https://www.bixolon.com/download_center.php"),
            new BrandInfo("Star Micronics",new[]{"star micronics","star tsp","tsp100","tsp143"},                        "https://www.starmicronics.com/support/"),
            new BrandInfo("Honeywell",  new[]{"honeywell","intermec","datamax"},                                      "https://sps.honeywell.com/"),
            new BrandInfo("SATO",       new[]{"sato "},                                                               "https://www.satoworldwide.com/"),
            new BrandInfo("Citizen",    new[]{"citizen systems","citizen cl-","citizen ct-"},                           "https://www.citizen-systems.co.jp/en/printer/download/"),
            new BrandInfo("Godex",      new[]{"godex"},                                                               "https://www.godexintl.com/downloads"),
            new BrandInfo("Gprinter",   new[]{"gprinter","gp-"},                                                      "https://www.google.com/search?q=Gprinter+official+driver+Windows"),
            new BrandInfo("Rongta",     new[]{"rongta"},                                                              "https://www.rongtatech.com/category/downloads/"),
            new BrandInfo("Dymo",       new[]{"dymo","labelwriter"},                                                  "https://www.dymo.com/support"),
            new BrandInfo("Panasonic",  new[]{"panasonic"},                                                           "https://panasonic.net/cns/office/support/"),
            new BrandInfo("Deli",       new[]{"deli "},                                                               "https://www.deliworld.com/")
        };

        // ==========================================
        // รายชื่อไดร์เวอร์เสมือน (Virtual) ของ Microsoft และผู้ผลิตโปรแกรมอื่น
        // ==========================================
        private static readonly string[] MicrosoftVirtualDriverPatterns = new[]
        {
            "microsoft print to pdf",
            "microsoft xps document writer",
            "send to microsoft onenote",
            "microsoft shared fax driver",
            "microsoft virtual print class driver",
            "microsoft software printer driver",
            "remote desktop easy print",
            "ts easy print"
        };

        /// <summary>
        /// Lower-case substrings checked against the driver name and the printer name. Several of
        /// them overlap the Microsoft virtual list, and those cases are settled by the Microsoft
        /// virtual check, which runs first in InspectFilesAndClassify.
        /// </summary>
        private static readonly string[] ThirdPartyVirtualPatterns = new[]
        {
            "snagit","techsmith","adobe pdf","foxit","cutepdf","pdfcreator","nitro pdf","bullzip",
            "dopdf","novapdf","primopdf","pdf24","anydesk","teamviewer","fineprint","pdffactory",
            "webex","citrix","remote desktop","ts easy print","easy print","onenote","evernote",
            "wps pdf","phantompdf","soda pdf","clawpdf","ghostscript"
        };

        /// <summary>
        /// Lower-case substrings that mark a driver name as a Microsoft generic or class driver.
        /// MatchesAny tests them with Contains, so a longer name that embeds one of them also
        /// matches.
        /// </summary>
        private static readonly string[] MicrosoftGenericDriverPatterns = new[]
        {
            "microsoft ipp class driver","universal print class driver","microsoft enhanced point and print",
            "microsoft pcl6 class driver","microsoft ps class driver","microsoft pcl class driver",
            "generic / text only","generic / postscript","generic ibm graphics","microsoft point and print"
        };

        // ==========================================
        // สแกนไดร์เวอร์เครื่องพิมพ์ทั้งหมดในระบบ (Global Driver Database)
        // ==========================================
        public static List<DriverAnalysis> CollectAllDrivers()
        {
            // Keyed by "name|environment" ignoring case, so the same driver installed for x64 and
            // for x86 stays as two records, while case variants of one name merge. Each source
            // below is wrapped so that its failure keeps what the earlier sources produced and the
            // later steps still run.
            var map = new Dictionary<string, DriverAnalysis>(StringComparer.OrdinalIgnoreCase);

            // 1) อ่านข้อมูลเชิงลึกจาก MSFT_PrinterDriver (namespace root\StandardCimv2) ใน WMI
            try
            {
                // Connects explicitly to the local StandardCimv2 namespace. If the namespace or
                // class is missing, the exception is swallowed below and the map simply starts
                // empty.
                var scope = new ManagementScope(@"\\.\root\StandardCimv2");
                scope.Connect();
                var query = new ObjectQuery("SELECT Name, Manufacturer, Provider, MajorVersion, DriverVersion, InfPath, PrinterEnvironment, IsPackageAware, HardwareID, OEMUrl, ConfigFile, DataFile, DriverPath FROM MSFT_PrinterDriver");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject o in results)
                    {
                        string name = SafeStr(o["Name"]);
                        // Records without a name cannot be keyed or matched later, so they are
                        // dropped.
                        if (string.IsNullOrEmpty(name)) continue;
                        
                        string env = SafeStr(o["PrinterEnvironment"]);
                        // Example: name "Sample Driver" with environment "Windows x64" gives the
                        // key "Sample Driver|Windows x64". A later row with the same key
                        // overwrites the earlier one through the indexer assignment.
                        string uniqueKey = name + "|" + env;

                        var d = new DriverAnalysis
                        {
                            DriverName = name,
                            Manufacturer = SafeStr(o["Manufacturer"]),
                            Provider = SafeStr(o["Provider"]),
                            MajorVersion = SafeInt(o["MajorVersion"]),
                            RawDriverVersion = SafeULong(o["DriverVersion"]),
                            InfPath = SafeStr(o["InfPath"]),
                            Environment = env,
                            IsPackageAware = SafeBool(o["IsPackageAware"]),
                            HardwareId = SafeStr(o["HardwareID"]),
                            OemUrl = SafeStr(o["OEMUrl"]),
                            ConfigFile = SafeStr(o["ConfigFile"]),
                            DataFile = SafeStr(o["DataFile"]),
                            DriverPath = SafeStr(o["DriverPath"])
                        };
                        // Example: a raw value whose four 16-bit parts are 10, 0, 19041 and 1
                        // becomes "10.0.19041.1". A raw 0 becomes "-", which the registry and INF
                        // steps later treat as missing.
                        d.VersionString = DecodeDriverVersion(d.RawDriverVersion);
                        map[uniqueKey] = d;
                    }
                }
            }
            catch { /* เผื่อ Windows บางรุ่นไม่รับ StandardCimv2 ก็ยังทำงานต่อได้ */ }

            // 2) เสริมความถูกต้องและตัวช่วยสำรองข้อมูลจาก Win32_PrinterDriver
            try
            {
                // Uses the default local scope. This class can fill gaps left by
                // MSFT_PrinterDriver or supply drivers that it did not list.
                using (var searcher = new ManagementObjectSearcher("SELECT Name, ConfigFile, DataFile, DriverPath, InfName, OEMUrl, SupportedPlatform, Version FROM Win32_PrinterDriver"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject o in results)
                    {
                        string name = SafeStr(o["Name"]);
                        if (string.IsNullOrEmpty(name)) continue;

                        // Win32_PrinterDriver มักจะส่งมาในรูปแบบ "DriverName,Version,Platform"
                        string[] parts = name.Split(',');
                        // Example: "Sample Driver,3,Windows x64" splits into the name "Sample
                        // Driver" and, when SupportedPlatform is empty, the platform "Windows
                        // x64". A name without commas is used whole, with an empty platform.
                        string driverName = parts[0].Trim();
                        string platform = SafeStr(o["SupportedPlatform"]);
                        if (string.IsNullOrEmpty(platform) && parts.Length >= 3) platform = parts[2].Trim();

                        // The exact key is tried first, then any record with the same name whose
                        // environment matches or where either side is empty. A Win32 row without a
                        // platform therefore attaches to an existing record instead of creating a
                        // duplicate.
                        var match = FindByNameAndEnv(map, driverName, platform);
                        if (match == null)
                        {
                            // MajorVersion comes from the Version property here. A missing or
                            // non-numeric value becomes 0 through SafeInt.
                            match = new DriverAnalysis { DriverName = driverName, Environment = platform, MajorVersion = SafeInt(o["Version"]) };
                            map[driverName + "|" + platform] = match;
                        }

                        // Only empty fields are filled, so values already read from
                        // MSFT_PrinterDriver always win over this source.
                        if (string.IsNullOrEmpty(match.ConfigFile)) match.ConfigFile = SafeStr(o["ConfigFile"]);
                        if (string.IsNullOrEmpty(match.DataFile)) match.DataFile = SafeStr(o["DataFile"]);
                        if (string.IsNullOrEmpty(match.DriverPath)) match.DriverPath = SafeStr(o["DriverPath"]);

                        // สำหรับ v3 driver, InfName สามารถนำไปต่อกับ FileRepository เพื่อหา inf path เต็มได้
                        if (string.IsNullOrEmpty(match.InfPath)) match.InfPath = SafeStr(o["InfName"]);
                        if (string.IsNullOrEmpty(match.OemUrl)) match.OemUrl = SafeStr(o["OEMUrl"]);
                    }
                }
            }
            catch { /* ไม่รองรับ หรือไม่มี WMI ข้ามไปได้ */ }

            // 3) ดึงข้อมูลวันที่ไดร์เวอร์และ Provider/Manufacturer เพิ่มเติม จาก Registry โดยตรง
            EnrichFromRegistry(map);

            // Classification runs only after all three sources are merged, because the file checks
            // and category rules read the provider, manufacturer, INF path and file paths gathered
            // by every source.
            var all = new List<DriverAnalysis>(map.Values);
            foreach (var drv in all)
            {
                InspectFilesAndClassify(drv);
            }

            // เรียงลำดับชื่อไดร์เวอร์เพื่อความสวยงาม
            all.Sort((a, b) =>
            {
                // Ties on name are broken by environment, so the x64 and x86 copies of one driver
                // sit next to each other in a fixed order.
                int c = string.Compare(a.DriverName, b.DriverName, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.Environment, b.Environment, StringComparison.OrdinalIgnoreCase);
            });

            // The returned records are the same objects held in the map, each already classified
            // without printer or port context.
            return all;
        }

        // ==========================================
        // ค้นหาไดร์เวอร์แม่แบบที่ใช้จริงสำหรับเครื่องพิมพ์ที่ติดตั้งไว้ (Bind to Printer)
        // ==========================================
        public static DriverAnalysis FindDriverForPrinter(List<DriverAnalysis> allDrivers, string driverName, string printerName, string portName)
        {
            // Binds a printer queue to one entry of the driver list by exact case-insensitive
            // name, then classifies a copy with the printer and port names added. The first name
            // match is kept, but an entry whose environment contains "x64" replaces it and ends
            // the search. For example, entries for "Windows NT x86" and "Windows x64", in that
            // order, resolve to the x64 one.
            DriverAnalysis found = null;
            // A null list or an empty driver name skips the search and falls through to a bare
            // record.
            if (!string.IsNullOrEmpty(driverName) && allDrivers != null)
            {
                foreach (var d in allDrivers)
                {
                    if (string.Equals(d.DriverName, driverName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (found == null) found = d;
                        // เน้นเลือกไดร์เวอร์สถาปัตยกรรม x64 เป็นหลัก เพราะ Windows 10/11 ยุคใหม่รันเป็น x64 เต็มรูปแบบ
                        if (d.Environment.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            found = d;
                            break;
                        }
                    }
                }
            }

            DriverAnalysis analysis;
            if (found != null)
            {
                // A copy is classified so that printer-specific reasons and categories do not
                // overwrite the shared entry held in the caller's list.
                analysis = CloneDriver(found);
            }
            else
            {
                // With no match the record carries only the name. Classification can then rest
                // only on the driver name, the printer name and the port.
                analysis = new DriverAnalysis { DriverName = driverName ?? "" };
            }

            // Passing printerName and portName enables the printer-name and port checks that
            // CollectAllDrivers never triggers.
            InspectFilesAndClassify(analysis, printerName, portName);
            return analysis;
        }

        /// <summary>
        /// Copies the identification and file-derived fields only. Category, badges, texts,
        /// reasons, recommendations, detected brand and support link are left unset, and
        /// InspectFilesAndClassify fills them again where they apply.
        /// </summary>
        private static DriverAnalysis CloneDriver(DriverAnalysis src)
        {
            return new DriverAnalysis
            {
                DriverName = src.DriverName, Manufacturer = src.Manufacturer, Provider = src.Provider,
                MajorVersion = src.MajorVersion, RawDriverVersion = src.RawDriverVersion, VersionString = src.VersionString,
                DriverDate = src.DriverDate, Environment = src.Environment, InfPath = src.InfPath, InfProvider = src.InfProvider,
                InfDriverVer = src.InfDriverVer, InfCatalogFile = src.InfCatalogFile, DriverPath = src.DriverPath,
                ConfigFile = src.ConfigFile, DataFile = src.DataFile, HardwareId = src.HardwareId, OemUrl = src.OemUrl,
                IsPackageAware = src.IsPackageAware, FileCompanyName = src.FileCompanyName, FileDescription = src.FileDescription,
                DigitalSigner = src.DigitalSigner, IsWhqlSigned = src.IsWhqlSigned
            };
        }

        /// <summary>
        /// Looks up a record first by its exact composite key, then by a linear scan for the same
        /// name where either environment is empty or both match ignoring case. The first record
        /// enumerated that fits is returned. Example: looking up "Sample Driver" with an empty
        /// environment returns a record of that name whatever its environment.
        /// </summary>
        private static DriverAnalysis FindByNameAndEnv(Dictionary<string, DriverAnalysis> map, string name, string env)
        {
            DriverAnalysis d;
            if (map.TryGetValue(name + "|" + env, out d)) return d;
            foreach (var kvp in map.Values)
            {
                if (string.Equals(kvp.DriverName, name, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrEmpty(env) || string.IsNullOrEmpty(kvp.Environment) || string.Equals(kvp.Environment, env, StringComparison.OrdinalIgnoreCase)))
                {
                    return kvp;
                }
            }
            return null;
        }

        // ==========================================
        // อ่านข้อมูล Registry เพื่อหาวันที่ไดร์เวอร์ (DriverDate), เจ้าของสิทธิ์ (Manufacturer), และผู้จำหน่าย (Provider)
        // ==========================================
        private static void EnrichFromRegistry(Dictionary<string, DriverAnalysis> map)
        {
            // สแกนทั้ง Version-3 และ Version-4 ของสถาปัตยกรรม x64 และ x86
            string[] paths = new[]
            {
                @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3",
                @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-4",
                @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-3",
                @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-4"
            };

            // Walks the v3 and v4 driver keys for both the x64 and x86 environments under HKLM. A
            // missing key is skipped, and any registry error on one path is swallowed so the
            // remaining paths are still read.
            foreach (var regPath in paths)
            {
                try
                {
                    using (RegistryKey root = Registry.LocalMachine.OpenSubKey(regPath))
                    {
                        if (root == null) continue;

                        // The environment label comes from the path text rather than from the key.
                        // Records created here therefore carry exactly "Windows x64" or "Windows
                        // NT x86".
                        string env = regPath.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0 ? "Windows x64" : "Windows NT x86";
                        // Example: the path ending in Version-4 yields 4; every other path yields
                        // 3.
                        int major = regPath.EndsWith("Version-4") ? 4 : 3;

                        string[] driverNames = root.GetSubKeyNames();
                        foreach (var dName in driverNames)
                        {
                            using (RegistryKey driverKey = root.OpenSubKey(dName))
                            {
                                if (driverKey == null) continue;

                                // Each subkey name is treated as a driver name. An existing record
                                // of that name is reused when its environment matches or is empty;
                                // otherwise a new record is added with the path's environment and
                                // major version.
                                var existing = FindByNameAndEnv(map, dName, env);
                                if (existing == null)
                                {
                                    existing = new DriverAnalysis { DriverName = dName, Environment = env, MajorVersion = major };
                                    map[dName + "|" + env] = existing;
                                }

                                // As with Win32_PrinterDriver, these values only fill fields that
                                // the earlier sources left empty.
                                if (string.IsNullOrEmpty(existing.Manufacturer)) existing.Manufacturer = SafeStr(driverKey.GetValue("Manufacturer"));
                                if (string.IsNullOrEmpty(existing.Provider)) existing.Provider = SafeStr(driverKey.GetValue("Provider"));
                                if (string.IsNullOrEmpty(existing.InfPath)) existing.InfPath = SafeStr(driverKey.GetValue("InfPath"));
                                if (string.IsNullOrEmpty(existing.OemUrl)) existing.OemUrl = SafeStr(driverKey.GetValue("OEM URL"));
                                if (string.IsNullOrEmpty(existing.HardwareId)) existing.HardwareId = SafeStr(driverKey.GetValue("HardwareID"));

                                // วันที่ไดร์เวอร์ และ เวอร์ชัน
                                if (string.IsNullOrEmpty(existing.DriverDate) || existing.DriverDate == "-")
                                {
                                    // A DriverDate of "-" counts as missing, the same as an empty
                                    // one. A binary or numeric registry value is read as a
                                    // FILETIME and written as MM/dd/yyyy, other values as text,
                                    // and a value equal to 01/01/1601 is never copied.
                                    string dDate = RegDateStr(driverKey.GetValue("DriverDate"));
                                    if (!string.IsNullOrEmpty(dDate) && dDate != "01/01/1601")
                                        existing.DriverDate = dDate;
                                }
                                if (string.IsNullOrEmpty(existing.VersionString) || existing.VersionString == "-")
                                {
                                    // A numeric or binary registry version is decoded the same
                                    // way as MSFT_PrinterDriver's, other values are taken as text.
                                    string rawVer = RegVersionStr(driverKey.GetValue("DriverVersion"));
                                    if (!string.IsNullOrEmpty(rawVer) && rawVer != "0.0.0.0")
                                        existing.VersionString = rawVer;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }

        // ==========================================
        // ตรวจสอบและจำแนกหมวดหมู่เชิงลึก (Core Auto-Classification Engine)
        // ==========================================
        private static void InspectFilesAndClassify(DriverAnalysis d, string printerName = null, string portName = null)
        {
            // Fills the file-derived fields, then assigns exactly one category with a Thai badge,
            // title, summary, reasons and recommendations. The tests run in a fixed order:
            // Microsoft virtual, add-on virtual, Microsoft generic or class, vendor, unknown. Each
            // branch returns, so an earlier match wins. Reasons and recommendations get new lists
            // on every call, so running it twice does not pile up text.
            d.Reasons = new List<string>();
            d.Recommendations = new List<string>();

            // The key is built before any file is read, so it reflects whatever file-derived
            // fields the record already carries. A copy from FindDriverForPrinter that already has
            // those fields therefore forms a different key from its fresh counterpart. On a hit,
            // the INF, DLL and catalog reads are skipped entirely.
            string cacheKey = BuildFileCacheKey(d);
            if (!TryApplyCachedFileInfo(cacheKey, d))
            {
                // อ่านข้อมูลจาก INF file ลึกลงไป หากจำเป็น
                if (!string.IsNullOrEmpty(d.InfPath) && File.Exists(d.InfPath) && string.IsNullOrEmpty(d.InfProvider))
                {
                    // The INF is parsed only when the path exists and no INF provider is known
                    // yet. A bare file name, such as the InfName from Win32_PrinterDriver, is
                    // checked by File.Exists against the process's current directory.
                    ParseInfFile(d);
                }

                // อ่าน Metadata ของไฟล์ .dll ไดร์เวอร์ เพื่อหาลายเซ็น Microsoft WHQL
                if (string.IsNullOrEmpty(d.FileCompanyName) && string.IsNullOrEmpty(d.DigitalSigner))
                {
                    // Binaries are read only when neither a company name nor a signer is known, so
                    // a record that already has either keeps it.
                    InspectDriverBinaries(d);
                }

                // ตรวจสอบ Digital Signature จากไฟล์ .cat catalog
                InspectCatalogSignature(d);

                // The catalog check above runs after the DLL check, so a signer found in the
                // catalog replaces any signer taken from a DLL. The outcome is then stored, empty
                // results included, so later records with the same key skip all file access.
                StoreCachedFileInfo(cacheKey, d);
            }

            // ใส่วันที่/เวอร์ชันจาก INF หากยังไม่มี
            if (string.IsNullOrEmpty(d.DriverDate) || d.DriverDate == "-")
            {
                // InfDriverVer is read as "date,version". Example: "06/21/2006,10.0.19041.1" sets
                // the date to "06/21/2006" and, if no version is known, the version to
                // "10.0.19041.1". The version is taken from here only when the date was also
                // missing. This step runs after the cache step because the INF values come from
                // the parse or from the cache.
                if (!string.IsNullOrEmpty(d.InfDriverVer))
                {
                    var parts = d.InfDriverVer.Split(',');
                    if (parts.Length > 0) d.DriverDate = parts[0].Trim();
                    if ((string.IsNullOrEmpty(d.VersionString) || d.VersionString == "-") && parts.Length > 1)
                        d.VersionString = parts[1].Trim();
                }
            }

            // ค้นหายี่ห้อ
            var brand = DetectBrand(d, printerName);
            // brand also looks at the printer name, while brandFromFile looks only at driver data.
            // The vendor branch below counts only brandFromFile, so a printer named after a brand
            // cannot on its own make its driver count as a vendor driver. Example: a queue whose
            // name holds a brand keyword, on a driver with no brand text, gets brand set and
            // brandFromFile null.
            var brandFromFile = DetectBrand(d, null); // เฉพาะข้อมูลไดร์เวอร์
            if (brand != null)
            {
                d.DetectedBrand = brand.DisplayName;
                // The driver's own OEM URL takes precedence over the brand table link. Without a
                // brand the OEM URL is still used, and with neither, OfficialSupportUrl keeps its
                // earlier value.
                d.OfficialSupportUrl = !string.IsNullOrEmpty(d.OemUrl) ? d.OemUrl : brand.SupportUrl;
            }
            else if (!string.IsNullOrEmpty(d.OemUrl))
            {
                d.OfficialSupportUrl = d.OemUrl;
            }

            // All texts are lower-cased once with the invariant culture, so the lower-case pattern
            // lists and Contains checks below compare directly. Null inputs become empty strings,
            // which MatchesAny and IsMicrosoftString treat as no match.
            string driverNameLower = (d.DriverName ?? "").ToLowerInvariant();
            string printerNameLower = (printerName ?? "").ToLowerInvariant();
            string portNameLower = (portName ?? "").ToLowerInvariant();
            string manufacturerLower = (d.Manufacturer ?? "").ToLowerInvariant();
            string providerLower = (d.Provider ?? "").ToLowerInvariant();
            string infProviderLower = (d.InfProvider ?? "").ToLowerInvariant();
            string infPathFileName = string.IsNullOrEmpty(d.InfPath) ? "" : Path.GetFileName(d.InfPath).ToLowerInvariant();
            string fileCompanyLower = (d.FileCompanyName ?? "").ToLowerInvariant();
            string digitalSignerLower = (d.DigitalSigner ?? "").ToLowerInvariant();
            string dataFileLower = (d.DataFile ?? "").ToLowerInvariant();

            // ---------------------------------------------
            // 1. ตรวจสอบว่าเป็นเครื่องพิมพ์จำลองของ Microsoft หรือไม่
            // ---------------------------------------------
            bool isMicrosoftProvider = IsMicrosoftString(providerLower) || (string.IsNullOrEmpty(providerLower) && IsMicrosoftString(infProviderLower));
            // The provider check above falls back to the INF provider only when the provider field
            // is empty. A non-Microsoft provider is therefore never overridden by a Microsoft INF
            // provider.
            bool isMicrosoftManufacturer = IsMicrosoftString(manufacturerLower);
            // Matches the INF file name alone against these forms, each ending in .inf: prnms
            // followed by digits, ntprint with optional digits, prn plus two letters plus cl plus
            // digits, or prnge plus digits. Example: "ntprint.inf" matches and "oem12.inf" does
            // not.
            bool isMicrosoftInfFile = Regex.IsMatch(infPathFileName, @"^(prnms\d+|ntprint\d*|prn[a-z]{2}cl\d+|prnge\d+)\.inf$");
            // Either INF DriverVer text that begins with this date, or a DriverDate exactly equal
            // to it, counts. A date written in another format does not match.
            bool isClassDriverDate = (d.InfDriverVer ?? "").StartsWith("06/21/2006") || (d.DriverDate ?? "") == "06/21/2006";
            bool isClassDriverFriendlyName = driverNameLower.Contains("class driver") || driverNameLower.Contains("point and print");

            // A Microsoft virtual driver is recognised by its own name, by a printer name of the
            // built-in PDF or XPS printers, or by a printer name containing "onenote" or "fax"
            // when the provider or manufacturer is Microsoft. The printer-name parts only apply
            // when FindDriverForPrinter passes a printer name.
            bool isMsVirtual = MatchesAny(driverNameLower, MicrosoftVirtualDriverPatterns) ||
                               MatchesAny(printerNameLower, new[] { "microsoft print to pdf", "microsoft xps" }) ||
                               ((isMicrosoftProvider || isMicrosoftManufacturer) && MatchesAny(printerNameLower, new[] { "onenote", "fax" }));

            // IPP and universal print class drivers are excluded so that a class driver behind a
            // queue named like a virtual printer still reaches the generic branch. Example: the
            // driver "Microsoft IPP Class Driver" on a queue named "Microsoft Print to PDF" skips
            // this branch. Unless the add-on virtual test matches, it lands in Microsoft generic.
            if (isMsVirtual && !driverNameLower.Contains("ipp class") && !driverNameLower.Contains("universal print class"))
            {
                d.Category = DriverCategory.MicrosoftVirtual;
                d.ShortBadge = "Microsoft จำลอง (ปกติ)";
                d.CategoryTitleThai = "เครื่องพิมพ์จำลองมาตรฐานของ Microsoft (ใช้งานได้ปกติ)";
                d.SummaryThai = "เป็นเครื่องพิมพ์เสมือนที่มาพร้อม Windows/Office เช่น PDF, OneNote หรือ Fax ซึ่งต้องใช้ไดร์เวอร์ของ Microsoft อยู่แล้ว";
                d.Reasons.Add(string.Format("ชื่อไดร์เวอร์ '{0}' เป็นเครื่องพิมพ์จำลองของ Microsoft", d.DriverName));
                if (!string.IsNullOrEmpty(d.Provider)) d.Reasons.Add("ผู้ให้บริการ (Provider): " + d.Provider);
                d.Recommendations.Add("ไม่ต้องเปลี่ยนไดร์เวอร์ — เครื่องพิมพ์จำลองนี้ทำงานปกติบน Windows 10/11");
                return;
            }

            // 2. ตรวจสอบว่าเป็น Third-Party Virtual Printer (โปรแกรมจำลองอื่นๆ เช่น SnagIt, PDF ผู้ผลิตเสริม)
            bool isVirtualPort = portNameLower == "portprompt:" || portNameLower == "nul:" || portNameLower == "file:" || portNameLower.Contains("shrfax") || portNameLower.Contains("techsmith") || portNameLower.Contains("pdf") || portNameLower.Contains("snagit");
            // The port test above treats prompting, null and file ports, and any port name
            // containing the listed substrings, as virtual. It counts only when neither the
            // provider nor the manufacturer is Microsoft. The driver-name, printer-name and
            // data-file matches apply whatever the provider. Example: the port "FILE:" with a
            // non-Microsoft provider lands here.
            if (MatchesAny(driverNameLower, ThirdPartyVirtualPatterns) ||
                MatchesAny(printerNameLower, ThirdPartyVirtualPatterns) ||
                MatchesAny(dataFileLower, new[] { "snagit", "foxit", "cutepdf", "pdfcreator" }) ||
                (isVirtualPort && !isMicrosoftManufacturer && !isMicrosoftProvider))
            {
                // Name and data-file hits reach this branch even with a Microsoft provider, as
                // long as the Microsoft virtual check above did not match first.
                d.Category = DriverCategory.ThirdPartyVirtual;
                d.ShortBadge = "โปรแกรมจำลอง";
                d.CategoryTitleThai = "เครื่องพิมพ์จำลองจากโปรแกรมเสริม (Virtual Printer)";
                d.SummaryThai = "เป็นเครื่องพิมพ์เสมือนที่ติดตั้งมาจากโปรแกรมอื่น (เช่น PDF / จับภาพหน้าจอ) ไม่ใช่เครื่องพิมพ์กระดาษจริง";
                d.Reasons.Add(string.Format("ตรวจพบว่าเป็นเครื่องพิมพ์จำลอง ('{0}')", d.DriverName));
                // The port is listed only when a port name was supplied, which happens only in the
                // per-printer analysis.
                if (!string.IsNullOrEmpty(portName)) d.Reasons.Add("พอร์ตที่ใช้งาน: " + portName);
                d.Recommendations.Add("ไม่ใช่เครื่องพิมพ์จริง หากไม่ได้ใช้งานสามารถข้ามหรือติ๊ก 'ซ่อนเครื่องพิมพ์จำลอง' ได้");
                return;
            }

            // ---------------------------------------------
            // 3. ตรวจสอบว่าเป็น Microsoft Generic / Class Driver (ไม่ใช่ Official)
            // ---------------------------------------------
            bool isMsGenericByName = MatchesAny(driverNameLower, MicrosoftGenericDriverPatterns);
            // Class Driver: ชื่อเป็น Class Driver / Point and Print และมี Provider Microsoft, หรือใช้ ms inf generic ของ Windows, หรือมีวันที่ 06/21/2006 คงที่
            bool isClassDriverSystem = isClassDriverFriendlyName && (isMicrosoftProvider || isMicrosoftInfFile || isClassDriverDate);
            // A driver also counts as generic when both provider and manufacturer are Microsoft,
            // or when the provider is Microsoft, the manufacturer is empty and the INF name
            // matches the in-box pattern. On this test alone, a Microsoft provider with a
            // non-Microsoft manufacturer does not qualify.
            bool isMsManufactureGeneric = (isMicrosoftProvider && isMicrosoftManufacturer) ||
                                          (isMicrosoftProvider && string.IsNullOrEmpty(manufacturerLower) && isMicrosoftInfFile);

            if (isMsGenericByName || isClassDriverSystem || isMsManufactureGeneric)
            {
                d.Category = DriverCategory.MicrosoftClassGeneric;
                // All Microsoft generic outcomes share this badge; only the title and summary vary
                // below.
                d.ShortBadge = "Microsoft (ไม่ใช่ Official)";
                
                // The title and summary pick the most specific wording: IPP class drivers first,
                // then class or point-and-print names, then the plain generic text.
                if (driverNameLower.Contains("ipp class"))
                {
                    d.CategoryTitleThai = "ไดร์เวอร์ Microsoft IPP Class Driver (ไม่ใช่ฉบับ Official)";
                    d.SummaryThai = "Windows ติดตั้งไดร์เวอร์กลาง (IPP Class Driver) ให้อัตโนมัติ ซึ่งเป็นสาเหตุยอดนิยมที่ทำให้พิมพ์ติดๆ ดับๆ คิวค้าง หรือตั้งค่ากระดาษไม่ตรง";
                }
                else if (isClassDriverFriendlyName)
                {
                    // Example: a class driver whose manufacturer field holds a non-Microsoft name
                    // shows that name in parentheses. An empty or Microsoft manufacturer gets the
                    // plain Microsoft wording.
                    if (!isMicrosoftManufacturer && !string.IsNullOrEmpty(d.Manufacturer))
                    {
                        d.CategoryTitleThai = string.Format("ไดร์เวอร์พื้นฐาน Class Driver จาก Microsoft / Windows Update ({0})", d.Manufacturer);
                        d.SummaryThai = "เป็นไดร์เวอร์รุ่นย่อ (Class Driver) ที่มากับ Windows Update ไม่ใช่ไดร์เวอร์ฉบับเต็ม (Official Full Driver) จากผู้ผลิตโดยตรง";
                    }
                    else
                    {
                        d.CategoryTitleThai = "ไดร์เวอร์พื้นฐานของ Microsoft (ไม่ใช่ฉบับ Official จากผู้ผลิต)";
                        d.SummaryThai = "กำลังใช้งานไดร์เวอร์มาตรฐานจาก Microsoft แนะนำให้เปลี่ยนเป็นไดร์เวอร์แท้จากผู้ผลิตเพื่อความเสถียร";
                    }
                }
                else
                {
                    d.CategoryTitleThai = "ไดร์เวอร์พื้นฐานของ Microsoft (ไม่ใช่ฉบับ Official จากผู้ผลิต)";
                    d.SummaryThai = "กำลังใช้งานไดร์เวอร์มาตรฐานจาก Microsoft แนะนำให้เปลี่ยนเป็นไดร์เวอร์แท้จากผู้ผลิตเพื่อความเสถียร";
                }

                // Each reason is added only for evidence that actually held, so the list shows why
                // this branch was chosen. The provider reason falls back to the INF provider when
                // Provider is empty, matching how isMicrosoftProvider was computed.
                if (isMsGenericByName) d.Reasons.Add(string.Format("ชื่อไดร์เวอร์ '{0}' เป็นไดร์เวอร์กลางของ Microsoft", d.DriverName));
                if (isMicrosoftProvider) d.Reasons.Add(string.Format("ผู้ให้บริการไดร์เวอร์ (Provider) คือ '{0}'", !string.IsNullOrEmpty(d.Provider) ? d.Provider : d.InfProvider));
                if (isMicrosoftInfFile) d.Reasons.Add(string.Format("ใช้ไฟล์ INF มาตรฐานของ Windows ({0})", Path.GetFileName(d.InfPath)));
                if (isClassDriverDate) d.Reasons.Add("วันที่ไดร์เวอร์เป็น 06/21/2006 (เอกลักษณ์ของไดร์เวอร์ In-Box จาก Microsoft)");
                // The v4 remark appears only for v4 drivers that also carry a class-driver name.
                if (d.MajorVersion == 4) { if (isClassDriverFriendlyName) d.Reasons.Add("เป็นโครงสร้าง v4 Class Driver แบบพื้นฐาน"); }

                // The brand here may come from the printer name, which lets the per-printer
                // analysis name a vendor even for a generic driver.
                if (brand != null)
                    d.Recommendations.Add(string.Format("แนะนำให้ดาวน์โหลดไดร์เวอร์ฉบับเต็ม (Official) จากเว็บผู้ผลิต {0} ให้ตรงรุ่นเครื่องพิมพ์", brand.DisplayName));
                else
                    d.Recommendations.Add("แนะนำให้ดาวน์โหลดไดร์เวอร์ฉบับเต็ม (Official) จากเว็บไซต์ผู้ผลิตเครื่องพิมพ์ให้ตรงรุ่น");
                d.Recommendations.Add("หลังติดตั้งไดร์เวอร์แท้แล้ว ควรลบคิวเดิมที่เป็น Microsoft IPP/Class Driver ออก หรือเปลี่ยนไดร์เวอร์ใน Printer Properties -> Advanced");
                return;
            }

            // ---------------------------------------------
            // 4. ตรวจสอบว่าเป็น Official Manufacturer Driver (ผู้ผลิต หรือ Brand เทียบได้)
            // ---------------------------------------------
            bool hasManufacturerInfo = !string.IsNullOrEmpty(d.Provider) && !IsMicrosoftString(providerLower);
            // Any single non-Microsoft value among provider, manufacturer, INF provider or DLL
            // company, or a brand keyword in the driver data, is enough for the vendor category.
            // Empty values never count.
            bool hasMfgInfo = !string.IsNullOrEmpty(d.Manufacturer) && !IsMicrosoftString(manufacturerLower);
            bool hasInfProvider = !string.IsNullOrEmpty(d.InfProvider) && !IsMicrosoftString(infProviderLower);
            bool hasSignatureCompany = !string.IsNullOrEmpty(d.FileCompanyName) && !IsMicrosoftString(fileCompanyLower);
            // A signer flagged as hardware compatibility by the catalog or DLL check is not
            // counted as vendor evidence. It is reported through the WHQL reason further down
            // instead.
            bool hasSignerName = !string.IsNullOrEmpty(d.DigitalSigner) && !IsMicrosoftString(digitalSignerLower) && !d.IsWhqlSigned;

            if (hasManufacturerInfo || hasMfgInfo || hasInfProvider || hasSignatureCompany || hasSignerName || brandFromFile != null)
            {
                d.Category = DriverCategory.OfficialManufacturer;
                // The displayed brand falls back in this order: brand keyword from driver data,
                // manufacturer, provider, then DLL company name. Example: no keyword hit, an empty
                // manufacturer and the provider "X" give the badge "Official (X)".
                string brandName = brandFromFile != null ? brandFromFile.DisplayName : (!string.IsNullOrEmpty(d.Manufacturer) ? d.Manufacturer : (!string.IsNullOrEmpty(d.Provider) ? d.Provider : d.FileCompanyName));

                d.ShortBadge = string.IsNullOrEmpty(brandName) ? "Official (ผู้ผลิต)" : string.Format("Official ({0})", brandName);
                d.CategoryTitleThai = string.Format("ไดร์เวอร์แท้จากผู้ผลิต (Official Manufacturer Driver{0})", string.IsNullOrEmpty(brandName) ? "" : " - " + brandName);
                d.SummaryThai = "ตรวจพบว่าใช้ไดร์เวอร์จากผู้ผลิตโดยตรง ไม่ใช่ไดร์เวอร์พื้นฐานของ Microsoft";

                if (hasMfgInfo) d.Reasons.Add("ผู้ผลิต (Manufacturer): " + d.Manufacturer);
                // Provider is preferred. The INF provider is listed only when Provider gave no
                // vendor evidence.
                if (hasManufacturerInfo) d.Reasons.Add("ผู้ให้บริการ (Provider): " + d.Provider);
                else if (hasInfProvider) d.Reasons.Add("ผู้ให้บริการในไฟล์ INF: " + d.InfProvider);
                if (hasSignatureCompany) d.Reasons.Add("บริษัทเจ้าของไฟล์ไดร์เวอร์ (DLL): " + d.FileCompanyName);
                if (hasSignerName) d.Reasons.Add("ลายเซ็นดิจิทัลโดย: " + d.DigitalSigner);
                else if (d.IsWhqlSigned) d.Reasons.Add("ผ่านการรับรองลายเซ็นดิจิทัล Microsoft WHQL (ปกติสำหรับไดร์เวอร์แท้)");

                // The INF file name is listed for any INF that does not match the in-box Windows
                // pattern.
                if (!string.IsNullOrEmpty(d.InfPath) && !isMicrosoftInfFile) d.Reasons.Add("ไฟล์ INF ของผู้ผลิต: " + Path.GetFileName(d.InfPath));

                // A Microsoft provider can still reach this branch when the manufacturer names
                // someone else, and the note explains that mix.
                if (isMicrosoftProvider) 
                {
                    if (hasMfgInfo) d.Reasons.Add("หมายเหตุ: Provider ระบุเป็น Microsoft (อาจติดตั้งผ่าน Windows Update แต่เป็นแพ็กเกจเฉพาะรุ่นของผู้ผลิต)");
                }
                
                d.Recommendations.Add("ไดร์เวอร์เป็นฉบับผู้ผลิตแล้ว — หากยังพิมพ์ติดๆ ดับๆ ให้ตรวจสอบพอร์ต (หลีกเลี่ยง WSD), สาย USB/สัญญาณ Wi-Fi และคิวงานค้างใน Spooler");
                return;
            }

            // ---------------------------------------------
            // 5. ไม่ระบุที่มาที่ชัดเจน
            // ---------------------------------------------
            d.Category = DriverCategory.UnknownOrCustom;
            // Reached only when every earlier test failed. No field held Microsoft or vendor
            // evidence, and the driver data held no brand keyword.
            d.ShortBadge = "ไม่ระบุผู้ผลิต";
            d.CategoryTitleThai = "ไม่สามารถยืนยันผู้ผลิตได้ชัดเจน (ไดร์เวอร์กำหนดเอง / ข้อมูลไม่ครบ)";
            d.SummaryThai = "ไม่พบข้อมูล Manufacturer หรือ Provider ในระบบ กรุณาตรวจสอบรายละเอียดไฟล์ด้านล่าง";
            d.Reasons.Add("ข้อมูล Manufacturer และ Provider ในระบบว่างอยู่");
            // Here brand comes from text that includes the printer name. The driver data alone
            // held no brand keyword, or the vendor branch would have been taken.
            if (brand != null) d.Reasons.Add(string.Format("ชื่อเครื่องพิมพ์ดูเหมือนยี่ห้อ {0} แต่ไม่พบข้อมูลยืนยันจากตัวไดร์เวอร์", brand.DisplayName));
            if (!string.IsNullOrEmpty(d.ConfigFile)) d.Reasons.Add("ConfigFile: " + Path.GetFileName(d.ConfigFile));
            if (!string.IsNullOrEmpty(d.DataFile)) d.Reasons.Add("DataFile: " + Path.GetFileName(d.DataFile));
            d.Recommendations.Add("หากเครื่องพิมพ์มีปัญหา แนะนำให้ดาวน์โหลดไดร์เวอร์ล่าสุดจากเว็บไซต์ผู้ผลิตมาติดตั้งทับ");
        }

        // ==========================================
        // อ่านรายละเอียดจากไฟล์ INF โดยตรง
        // ==========================================
        private static void ParseInfFile(DriverAnalysis d)
        {
            // Reads the whole INF as text. From [Version] it takes Provider, DriverVer and the
            // first CatalogFile* key; from [Strings] and any [Strings.*] section it takes
            // key/value pairs. On any read error nothing is assigned, because the results are
            // stored only at the end.
            try
            {
                string[] lines = File.ReadAllLines(d.InfPath);
                var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string currentSection = "";
                string rawProvider = "", rawDriverVer = "", rawCatalog = "";

                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    // Whole-line comments are dropped before the inline comment search.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";")) continue;

                    // ตัดคอมเมนต์ท้ายบรรทัด (ถ้าไม่ได้อยู่ในเครื่องหมายคำพูด)
                    int commentIndex = FindUnquotedChar(trimmed, ';');
                    // Example: Provider = "A;B" ; note keeps "A;B", because the first semicolon
                    // lies inside quotes.
                    if (commentIndex >= 0) trimmed = trimmed.Substring(0, commentIndex).Trim();

                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        // Section names are lower-cased, so [Version], [version] and [VERSION] are
                        // all recognised.
                        currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim().ToLowerInvariant();
                        continue;
                    }

                    int eq = trimmed.IndexOf('=');
                    // eq > 0 skips lines with nothing before the equals sign as well as lines
                    // without one.
                    if (eq > 0)
                    {
                        string key = trimmed.Substring(0, eq).Trim();
                        // Surrounding double quotes are stripped from the value, so the %token%
                        // check below sees the bare token.
                        string value = trimmed.Substring(eq + 1).Trim().Trim('"');

                        if (currentSection == "version")
                        {
                            if (key.Equals("Provider", StringComparison.OrdinalIgnoreCase)) rawProvider = value;
                            else if (key.Equals("DriverVer", StringComparison.OrdinalIgnoreCase)) rawDriverVer = value;
                            else if (key.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(rawCatalog)) rawCatalog = value;
                        }
                        else if (currentSection == "strings" || currentSection.StartsWith("strings."))
                        {
                            // The first definition of a string key wins. Whether that is the
                            // [Strings] or a localized [Strings.*] value depends on which section
                            // comes first in the file.
                            if (!strings.ContainsKey(key)) strings[key] = value;
                        }
                    }
                }

                // แก้ไข token %...% หากมี
                if (rawProvider.StartsWith("%") && rawProvider.EndsWith("%") && rawProvider.Length > 2)
                {
                    // Only a provider that is one whole %token% is resolved. Example: %Mfg% is
                    // replaced by the value stored under Mfg, and an unknown token is kept as
                    // written, percent signs included.
                    string strKey = rawProvider.Substring(1, rawProvider.Length - 2);
                    if (strings.TryGetValue(strKey, out string resolved)) rawProvider = resolved;
                }

                d.InfProvider = rawProvider;
                d.InfDriverVer = rawDriverVer;
                d.InfCatalogFile = rawCatalog;
            }
            catch { }
        }

        /// <summary>
        /// Joins, with '|', the name, environment, file paths, raw version and the file-derived
        /// fields already on the record. Any difference among them gives a separate cache entry,
        /// and the cache's comparer ignores case.
        /// </summary>
        private static string BuildFileCacheKey(DriverAnalysis d)
        {
            return string.Join("|", new[]
            {
                d.DriverName ?? "",
                d.Environment ?? "",
                d.InfPath ?? "",
                d.DriverPath ?? "",
                d.ConfigFile ?? "",
                d.RawDriverVersion.ToString(),
                d.InfProvider ?? "",
                d.FileCompanyName ?? "",
                d.DigitalSigner ?? ""
            });
        }

        /// <summary>
        /// Copies only the seven file-derived fields from the cache. The lock covers just the
        /// dictionary lookup; the cached object is never changed after StoreCachedFileInfo creates
        /// it.
        /// </summary>
        private static bool TryApplyCachedFileInfo(string key, DriverAnalysis d)
        {
            CachedFileInfo cached;
            lock (FileInfoCacheLock)
            {
                if (!FileInfoCache.TryGetValue(key, out cached)) return false;
            }

            d.InfProvider = cached.InfProvider;
            d.InfDriverVer = cached.InfDriverVer;
            d.InfCatalogFile = cached.InfCatalogFile;
            d.FileCompanyName = cached.FileCompanyName;
            d.FileDescription = cached.FileDescription;
            d.DigitalSigner = cached.DigitalSigner;
            d.IsWhqlSigned = cached.IsWhqlSigned;
            return true;
        }

        /// <summary>
        /// Snapshots the file-derived fields, empty ones included, so a later record with the same
        /// key also skips the file reads when nothing was found.
        /// </summary>
        private static void StoreCachedFileInfo(string key, DriverAnalysis d)
        {
            var cached = new CachedFileInfo
            {
                InfProvider = d.InfProvider,
                InfDriverVer = d.InfDriverVer,
                InfCatalogFile = d.InfCatalogFile,
                FileCompanyName = d.FileCompanyName,
                FileDescription = d.FileDescription,
                DigitalSigner = d.DigitalSigner,
                IsWhqlSigned = d.IsWhqlSigned
            };

            lock (FileInfoCacheLock)
            {
                // The cache is bounded by dropping everything at once. When it already holds more
                // than 2000 entries the next store clears it first, so it never exceeds 2001
                // entries, and the store that clears leaves one.
                if (FileInfoCache.Count > 2000) FileInfoCache.Clear();
                FileInfoCache[key] = cached;
            }
        }

        // ==========================================
        // อ่าน digital signature จากไฟล์ .cat catalog ของ INF
        // ==========================================
        private static void InspectCatalogSignature(DriverAnalysis d)
        {
            // Finds the catalog for the INF's package and reads the common name of its first
            // signer into DigitalSigner. It sets IsWhqlSigned when that name contains "Hardware
            // Compatibility". It returns without changes when the INF, the catalog or a signer
            // certificate is missing, and any file or decode error is swallowed.
            try
            {
                if (string.IsNullOrEmpty(d.InfPath) || !File.Exists(d.InfPath)) return;
                string infFolder = Path.GetDirectoryName(d.InfPath);
                if (string.IsNullOrEmpty(infFolder)) return;

                string catPath = null;
                if (!string.IsNullOrEmpty(d.InfCatalogFile))
                {
                    // The catalog named by CatalogFile in the INF is looked for next to the INF
                    // itself.
                    var candidate = Path.Combine(infFolder, d.InfCatalogFile.Trim());
                    if (File.Exists(candidate)) catPath = candidate;
                }

                // Without a named catalog, a folder whose path contains FileRepository falls back
                // to the first .cat file that Directory.GetFiles returns there. Other folders get
                // no fallback.
                if (catPath == null && infFolder.IndexOf("FileRepository", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var cats = Directory.GetFiles(infFolder, "*.cat", SearchOption.TopDirectoryOnly);
                    if (cats.Length > 0) catPath = cats[0];
                }

                if (catPath == null) return;

                var signed = new SignedCms();
                // SignedCms.Decode parses the catalog as CMS/PKCS #7 signed data. Only the first
                // signer's certificate subject is read.
                signed.Decode(File.ReadAllBytes(catPath));
                if (signed.SignerInfos.Count > 0 && signed.SignerInfos[0].Certificate != null)
                {
                    string signer = ExtractCn(signed.SignerInfos[0].Certificate.Subject);
                    if (!string.IsNullOrEmpty(signer))
                    {
                        d.DigitalSigner = signer;
                        // This overwrites any signer and WHQL flag taken from the DLLs. The flag
                        // is reset to false when the catalog signer's name lacks that text.
                        d.IsWhqlSigned = signer.IndexOf("Hardware Compatibility", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
            }
            catch { /* ข้ามหากไฟล์ catalog เปิดไม่ได้ */ }
        }

        // ==========================================
        // อ่าน Version Info / Digital Signature ของไฟล์ .dll ไดร์เวอร์
        // ==========================================
        private static void InspectDriverBinaries(DriverAnalysis d)
        {
            // Gathers candidate files in a fixed order: DriverPath, ConfigFile, then at most three
            // DLLs found under the INF folder. It reads the version-info company name and the
            // Authenticode signer from them. DLLs from the INF folder are not added when the INF
            // name starts with prnms.
            var filesToInspect = new List<string>();
            if (!string.IsNullOrEmpty(d.DriverPath) && File.Exists(d.DriverPath)) filesToInspect.Add(d.DriverPath);
            if (!string.IsNullOrEmpty(d.ConfigFile) && File.Exists(d.ConfigFile)) filesToInspect.Add(d.ConfigFile);

            // เพิ่มไฟล์ DLL สูงสุด 3 ไฟล์จากโฟลเดอร์ของไฟล์ INF (เช่น FileRepository)
            if (!string.IsNullOrEmpty(d.InfPath) && File.Exists(d.InfPath))
            {
                string infFileName = Path.GetFileName(d.InfPath).ToLowerInvariant();
                if (!infFileName.StartsWith("prnms"))
                {
                    try
                    {
                        string folder = Path.GetDirectoryName(d.InfPath);
                        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                        {
                            // AllDirectories searches subfolders too. Only the first three paths
                            // returned are added, and a folder error drops just this extra step.
                            var dlls = Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories);
                            for (int i = 0; i < dlls.Length && i < 3; i++)
                                filesToInspect.Add(dlls[i]);
                        }
                    }
                    catch { }
                }
            }

            foreach (var file in filesToInspect)
            {
                try
                {
                    string fileNameLower = Path.GetFileName(file).ToLowerInvariant();
                    // ไฟล์ UI และ Lite UI มักจะเป็นไฟล์สาธารณะที่ Microsoft WHQL เซ็นสลับกับผู้ผลิตได้
                    bool isUiLikeFile = fileNameLower == "unidrvui.dll" || fileNameLower == "unidrv.dll" ||
                                        fileNameLower == "ps5ui.dll" || fileNameLower == "pscript5.dll" ||
                                        fileNameLower == "printconfig.dll" || fileNameLower == "mxdwdrv.dll";

                    // The listed shared core files only supply a company name or signer when none
                    // is set yet, while any other file overrides them. The loop stops at the first
                    // non-shared file that leaves a company name set. Example: a DriverPath of
                    // unidrv.dll sets a company first; a ConfigFile from the package with its own
                    // company then replaces it and ends the loop.
                    var vi = FileVersionInfo.GetVersionInfo(file);
                    if (!string.IsNullOrEmpty(vi.CompanyName))
                    {
                        if (string.IsNullOrEmpty(d.FileCompanyName) || !isUiLikeFile)
                        {
                            d.FileCompanyName = vi.CompanyName.Trim();
                            d.FileDescription = (vi.FileDescription ?? "").Trim();
                        }
                    }

                    // อ่านลายเซ็นดิจิทัล
                    if (string.IsNullOrEmpty(d.DigitalSigner) || !isUiLikeFile)
                    {
                        try
                        {
                            // CreateFromSignedFile reads the Authenticode signer certificate and
                            // throws for an unsigned file. The inner catch absorbs that, so the
                            // company name already taken from this file is kept.
                            var cert = X509Certificate.CreateFromSignedFile(file);
                            if (cert != null)
                            {
                                string certSigner = ExtractCn(cert.Subject);
                                if (!string.IsNullOrEmpty(certSigner))
                                {
                                    // พยายามเลือกเจ้าของลายเซ็น Printer Driver/OEM หากมีหลายไฟล์
                                    d.DigitalSigner = certSigner;
                                    // The flag is only ever set to true here. Once one file is
                                    // flagged, a later file with another signer replaces
                                    // DigitalSigner but leaves the flag set.
                                    if (certSigner.IndexOf("Hardware Compatibility", StringComparison.OrdinalIgnoreCase) >= 0)
                                        d.IsWhqlSigned = true;
                                }
                            }
                        }
                        catch { }
                    }

                    // หาก เจอ Company Name ของไดร์เวอร์หลัก จบการค้นหา
                    if (!isUiLikeFile && !string.IsNullOrEmpty(d.FileCompanyName)) break;
                }
                catch { }
            }
        }

        // ==========================================
        // ระบุยี่ห้อเครื่องพิมพ์จากชื่อไดร์เวอร์, ชื่อเครื่อง, หรือข้อมูล INF
        // ==========================================
        public static string BrandFromText(string text)
        {
            // Returns the display name of the first brand whose keyword occurs in the text, or
            // null for null or empty text. The text is lower-cased and padded with a space on each
            // side, so a keyword that ends in a space also matches a word at the very end of the
            // text.
            if (string.IsNullOrEmpty(text)) return null;
            string s = " " + text.ToLowerInvariant() + " ";
            foreach (var b in KnownBrands)
            {
                foreach (var kw in b.Keywords)
                {
                    if (s.Contains(kw)) return b.DisplayName;
                }
            }
            return null;
        }

        private static BrandInfo DetectBrand(DriverAnalysis d, string printerName)
        {
            // Joins manufacturer, provider, INF provider, driver name, printer name and DLL
            // company into one space-padded, lower-case string. string.Format writes null fields
            // as empty, and the first keyword hit in table order decides the brand.
            string combined = string.Format(" {0} {1} {2} {3} {4} {5} ",
                d.Manufacturer, d.Provider, d.InfProvider, d.DriverName, printerName ?? "", d.FileCompanyName).ToLowerInvariant();
            foreach (var b in KnownBrands)
            {
                foreach (var kw in b.Keywords)
                {
                    if (combined.Contains(kw)) return b;
                }
            }
            return null;
        }

        // ==========================================
        // สร้างลิงก์ Google ค้นหาไดร์เวอร์ (กรณีเครื่องพิมพ์ไม่มีลิงก์ตรง และเลือกลิงก์อัตโนมัติที่ดีที่สุด)
        // ==========================================
        public static string BuildDriverSearchUrl(PrinterInfo printer)
        {
            // Returns as is a support URL already chosen by InspectFilesAndClassify. Otherwise it
            // builds a web search URL from the printer name plus fixed search words, escaped with
            // Uri.EscapeDataString so spaces and symbols survive in the query string.
            if (printer != null && printer.Driver != null)
            {
                // 1. ใช้ลิงก์ผู้ผลิตของไดร์เวอร์รุ่นนี้โดยตรง หากมี (แม่นยำที่สุด)
                if (!string.IsNullOrEmpty(printer.Driver.OfficialSupportUrl))
                    return printer.Driver.OfficialSupportUrl;
            }

            // 2. ค้นหาชื่อเครื่องพิมพ์บน Google ตรงๆ หากไม่มีลิงก์ผู้ผลิต
            string printerName = printer != null ? printer.Name : "";
            // With a null printer the query holds only the fixed words. A null Name is treated as
            // empty by string concatenation.
            string query = System.Uri.EscapeDataString(printerName + " official printer driver Windows 10 11 download");
            return "https://www.google.com/search?q=" + query;
        }

        // ช่วยเหลือ Decode รหัสไดร์เวอร์ DriverVersion (64-bit) -> v.v.v.v
        public static string DecodeDriverVersion(ulong raw)
        {
            // A zero raw version returns "-", the placeholder that the other steps treat as
            // missing. Otherwise the value splits into four 16-bit fields from the high end, each
            // printed in decimal, so every part ranges from 0 to 65535.
            if (raw == 0) return "-";
            ulong ver = (raw >> 48) & 0xFFFF;
            ulong sub = (raw >> 32) & 0xFFFF;
            ulong rev = (raw >> 16) & 0xFFFF;
            ulong bld = raw & 0xFFFF;
            return string.Format("{0}.{1}.{2}.{3}", ver, sub, rev, bld);
        }

        /// <summary>
        /// Expects text that is already lower-cased. Any value containing "microsoft" counts, and
        /// empty or null text never does.
        /// </summary>
        private static bool IsMicrosoftString(string valueLower)
        {
            if (string.IsNullOrEmpty(valueLower)) return false;
            return valueLower.Contains("microsoft");
        }

        /// <summary>
        /// Substring test against lower-case patterns. The text must already be lower-cased, and
        /// null or empty text never matches.
        /// </summary>
        private static bool MatchesAny(string textLower, string[] patterns)
        {
            if (string.IsNullOrEmpty(textLower)) return false;
            foreach (var p in patterns)
            {
                if (textLower.Contains(p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first target character outside double quotes, or -1. Each quote
        /// toggles the state, so a doubled quote toggles twice. Example: in x="a;b";c the result is
        /// 7, the second semicolon.
        /// </summary>
        private static int FindUnquotedChar(string text, char target)
        {
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '"') inQuotes = !inQuotes;
                else if (text[i] == target && !inQuotes) return i;
            }
            return -1;
        }

        /// <summary>
        /// Takes the first CN= value up to the next comma and strips spaces and quotes. Example:
        /// "CN=Sample Signer, O=Org" gives "Sample Signer". A subject without CN= is returned
        /// whole, and null or empty gives an empty string.
        /// </summary>
        private static string ExtractCn(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return "";
            var m = Regex.Match(subject, @"CN=([^,]+)");
            if (m.Success) return m.Groups[1].Value.Trim().Trim('"');
            return subject;
        }

        // Safe data getters
        private static string SafeStr(object o) { return o == null ? "" : o.ToString().Trim(); }
        private static string RegDateStr(object o)
        {
            long ft;
            if (o is byte[] b) { if (b.Length < 8) return ""; ft = BitConverter.ToInt64(b, 0); }
            else if (o is long l) ft = l;
            else return SafeStr(o);
            if (ft <= 0) return "";
            try { return DateTime.FromFileTimeUtc(ft).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture); }
            catch { return ""; }
        }
        private static string RegVersionStr(object o)
        {
            if (o is byte[] b) return b.Length < 8 ? "" : DecodeDriverVersion(BitConverter.ToUInt64(b, 0));
            if (o is long l) return DecodeDriverVersion((ulong)l);
            return SafeStr(o);
        }
        /// <summary>
        /// These helpers turn WMI or registry values into strings or numbers without throwing. Null
        /// gives an empty string, 0 or false, and text that does not parse gives 0 or false;
        /// SafeStr also trims.
        /// </summary>
        private static int SafeInt(object o) { if (o == null) return 0; int i; return int.TryParse(o.ToString(), out i) ? i : 0; }
        private static ulong SafeULong(object o) { if (o == null) return 0; ulong l; return ulong.TryParse(o.ToString(), out l) ? l : 0; }
        /// <summary>
        /// bool.TryParse accepts "True" or "False" in any case, so a boxed bool converts through
        /// its ToString.
        /// </summary>
        private static bool SafeBool(object o) { if (o == null) return false; bool b; return bool.TryParse(o.ToString(), out b) && b; }

        /// <summary>
        /// One row of the brand table: the display name, lower-case keywords matched as substrings,
        /// and the support link used when the driver has no OEM URL.
        /// </summary>
        private class BrandInfo
        {
            public string DisplayName;
            public string[] Keywords;
            public string SupportUrl;
            public BrandInfo(string displayName, string[] keywords, string supportUrl)
            { DisplayName = displayName; Keywords = keywords; SupportUrl = supportUrl; }
        }

        /// <summary>
        /// Holds only the fields read from INF, DLL and catalog files. A cache hit restores those
        /// without touching the provider, paths or version read from WMI and the registry.
        /// </summary>
        private class CachedFileInfo
        {
            public string InfProvider;
            public string InfDriverVer;
            public string InfCatalogFile;
            public string FileCompanyName;
            public string FileDescription;
            public string DigitalSigner;
            public bool IsWhqlSigned;
        }

        /// <summary>
        /// Process-wide cache shared by every call, with keys compared ignoring case. It is only
        /// read or written while FileInfoCacheLock is held.
        /// </summary>
        private static readonly Dictionary<string, CachedFileInfo> FileInfoCache =
            new Dictionary<string, CachedFileInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Private lock object taken around every FileInfoCache lookup, insert and clear.
        /// </summary>
        private static readonly object FileInfoCacheLock = new object();
    }
}
