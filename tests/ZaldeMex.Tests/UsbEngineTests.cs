/*
 * Exercises the USB Guard engine end to end on real files: the quarantine vault, settings with
 * stored keys, the sorted hash store, pattern rules, zip inspection caps, folder scans with
 * automatic quarantine, scan logs and the offline update pack. Each test instance makes its own
 * root under the temp path, with a drive folder for the files being scanned, and points
 * DORROLINSUITE_DATA_DIR at a data folder beside it, so settings, vault and database start empty.
 * Dispose restores the variable and deletes the root. Because the variable is process-wide, the
 * class joins a collection shared by the tests that set it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UsbGuard;
using Xunit;

// The USB Guard data folder follows DORROLINSUITE_DATA_DIR, which is process-wide: tests that set it
// share this collection so they never run at the same time.
[CollectionDefinition("DORROLINSUITE_DATA_DIR")]
public class DataDirCollection { }

[Collection("DORROLINSUITE_DATA_DIR")]
public class UsbEngineTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance; xUnit builds a new instance for every test, so no two tests
    /// share files.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "usbengine-" + Guid.NewGuid().ToString("N"));
    readonly string work;
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the value from before
    /// the test (possibly null) for Dispose to put back.
    /// </summary>
    readonly string previous = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");

    public UsbEngineTests()
    {
        work = Path.Combine(root, "drive");
        Directory.CreateDirectory(work);
        // Set before any engine object is built; the data folder itself is not created here.
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", previous);
        // Cleanup errors are swallowed so that a file still held open cannot fail a test whose
        // asserts have already passed.
        try { Directory.Delete(root, true); } catch { }
    }

    string Make(string name, string text) { return Make(name, Encoding.UTF8.GetBytes(text)); }
    /// <summary>
    /// Writes the bytes under the drive folder, first creating any subfolders in the name, such as
    /// "a/run.bat", and returns the full path.
    /// </summary>
    string Make(string name, byte[] data)
    {
        string p = Path.Combine(work, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>
    /// A Malicious result with one autorun finding; its Title is what the vault later reports as
    /// the entry's reason summary.
    /// </summary>
    static FileScanResult Malicious(string path)
    {
        var r = new FileScanResult { FilePath = path, FileName = Path.GetFileName(path), Verdict = ThreatVerdict.Malicious };
        r.Findings.Add(new LayerFinding { Layer = LayerId.Layer1UsbHeuristics, RuleId = "USB.Autorun", Verdict = ThreatVerdict.Malicious, Title = "Malicious USB autorun.inf command", Detail = "open=x.exe" });
        return r;
    }

    // ---- The quarantine vault ----

    [Fact]
    public void VaultQuarantinesUnrunnableThenRestoresAndDeletes()
    {
        // The vault must not store these bytes verbatim, which the test checks against the .qvault
        // file.
        byte[] content = Encoding.ASCII.GetBytes("MZ\x90\0 payload");
        string path = Make("tool.exe", content);
        var vault = new QuarantineVault();

        // The original file disappears and DataDir/Quarantine gains <Id>.qvault; a second vault
        // instance lists the entry, so entries are read back from disk.
        var entry = vault.QuarantineFile(path, Malicious(path), "SER1");
        Assert.False(File.Exists(path));
        string stored = Directory.GetFiles(Path.Combine(AppPaths.DataDir, "Quarantine"), entry.Id + ".qvault").Single();
        Assert.NotEqual(content, File.ReadAllBytes(stored));
        var listed = new QuarantineVault().List().Single();
        Assert.Equal(path, listed.OriginalPath);
        Assert.Equal("Malicious", listed.Verdict);
        Assert.Equal("Malicious USB autorun.inf command", listed.ReasonSummary);
        // The recorded hash is of the original content, not of the bytes stored in the vault.
        Assert.Equal(ThreatDatabase.ComputeSha256Stream(new MemoryStream(content)), listed.Sha256);

        // A null destination restores to the original path; a successful restore removes the
        // entry, so Count drops to 0.
        var back = vault.Restore(entry.Id, null, false);
        Assert.True(back.Success);
        Assert.False(back.CollisionDetected);
        Assert.Equal(content, File.ReadAllBytes(path));
        Assert.Equal(0, vault.Count);

        // DeletePermanently removes both the listing and the vault file, and returns false for an
        // Id it no longer has.
        var again = vault.QuarantineFile(path, Malicious(path), "");
        Assert.True(vault.DeletePermanently(again.Id));
        Assert.Empty(vault.List());
        Assert.Empty(Directory.GetFiles(Path.Combine(AppPaths.DataDir, "Quarantine"), "*.qvault"));
        Assert.False(vault.DeletePermanently(again.Id));
    }

    [Fact]
    public void VaultRestoreRenamesOnCollisionAndReportsMissingPlace()
    {
        var vault = new QuarantineVault();
        string taken = Make("a/run.bat", "echo one");
        // A result with no findings is enough to quarantine a file.
        var e1 = vault.QuarantineFile(taken, new FileScanResult { Verdict = ThreatVerdict.Malicious }, "");
        // A different file now sits at the original path, so the restore meets a collision.
        Make("a/run.bat", "echo mine");
        // With true as the third argument, the restored file's hash joins the allowlist with the
        // file name as its note; a taken name gets " (1)" before the extension instead of being
        // overwritten.
        var r1 = vault.Restore(e1.Id, null, true);
        Assert.True(r1.Success && r1.CollisionDetected);
        Assert.Equal(Path.Combine(work, "a", "run (1).bat"), r1.RestoredPath);
        Assert.Equal("echo one", File.ReadAllText(r1.RestoredPath));
        Assert.Equal("echo mine", File.ReadAllText(taken));
        Assert.Contains(SettingsStore.Load().Allowlist, a => a.Sha256 == e1.Sha256 && a.Note == "run.bat");

        // This entry is quarantined with a null scan result, and then its whole folder is deleted.
        string gone = Make("b/x.vbs", "x");
        var e2 = vault.QuarantineFile(gone, null, "");
        Directory.Delete(Path.Combine(work, "b"), true);
        // With the folder gone, restore fails and reports DestinationMissing but keeps the entry;
        // passing a folder then restores the file there under its original name.
        var r2 = vault.Restore(e2.Id, null, false);
        Assert.False(r2.Success);
        Assert.True(r2.DestinationMissing);
        Assert.Single(vault.List());
        var r3 = vault.Restore(e2.Id, Path.Combine(work, "a"), false);
        Assert.True(r3.Success);
        Assert.Equal("x", File.ReadAllText(Path.Combine(work, "a", "x.vbs")));
        // A restored entry is no longer in the vault, so restoring it a second time fails.
        Assert.False(vault.Restore(e2.Id, null, false).Success);
    }

    [Fact]
    public void VaultQuarantineOfMissingFileThrowsAndKeepsNothing()
    {
        var vault = new QuarantineVault();
        // A path that does not exist throws an IOException or a subclass of it, and no entry is
        // added.
        Assert.ThrowsAny<IOException>(() => vault.QuarantineFile(Path.Combine(work, "none.exe"), null, ""));
        Assert.Equal(0, vault.Count);
    }

    // ---- Settings ----

    [Fact]
    public void SettingsSaveLoadWithKeysStoredEncrypted()
    {
        // With no settings file present, Load gives defaults, in which AutoQuarantineMalicious is
        // on.
        Assert.True(SettingsStore.Load().AutoQuarantineMalicious);
        var s = SettingsStore.Load();
        s.Language = "en";
        s.AutoScanUsb = false;
        s.VirusTotalEnabled = true;
        SettingsStore.Save(s);
        // Keys and trusted devices are saved through their own setters, separately from Save; the
        // VirusTotal key is trimmed of surrounding spaces.
        SettingsStore.SetVirusTotalApiKey(" vt-secret-key ");
        SettingsStore.SetAbuseChAuthKey("abuse-secret");
        SettingsStore.SetTrustedUsb("USB-42", true);

        var t = SettingsStore.Load();
        Assert.Equal("en", t.Language);
        Assert.False(t.AutoScanUsb);
        Assert.True(t.VirusTotalEnabled);
        Assert.Equal("vt-secret-key", SettingsStore.GetVirusTotalApiKey());
        Assert.Equal("abuse-secret", SettingsStore.GetAbuseChAuthKey());
        // Trusted USB serials are matched without regard to case.
        Assert.True(SettingsStore.IsTrustedUsb("usb-42"));
        string raw = File.ReadAllText(Path.Combine(AppPaths.DataDir, "settings.json"));
        // Neither key may appear as plain text in settings.json.
        Assert.DoesNotContain("vt-secret-key", raw);
        Assert.DoesNotContain("abuse-secret", raw);

        SettingsStore.SetTrustedUsb("USB-42", false);
        // Untrusting removes the serial, and an empty key reads back as an empty string.
        SettingsStore.SetVirusTotalApiKey("");
        Assert.False(SettingsStore.IsTrustedUsb("USB-42"));
        Assert.Equal("", SettingsStore.GetVirusTotalApiKey());
        // A settings file that is not valid JSON makes Load fall back to defaults, Language "th"
        // among them, instead of throwing.
        File.WriteAllText(Path.Combine(AppPaths.DataDir, "settings.json"), "{not json");
        Assert.Equal("th", SettingsStore.Load().Language);
    }

    // ---- The hash store ----

    [Fact]
    public void HashStoreSortsDedupesAndMatchesAnyCase()
    {
        // Two valid 64-character hex hashes; the upper-case copy of a is a duplicate and
        // "not-a-hash" is dropped, which leaves 2.
        string a = new string('a', 64), b = "0123456789abcdef".PadRight(64, 'f');
        var db = new ThreatDatabase();
        db.WriteSortedHashStore(new[] { b, a, a.ToUpperInvariant(), "not-a-hash" });
        // A new instance reads the store that was written to disk, and lookups ignore case.
        var fresh = new ThreatDatabase();
        Assert.Equal(2, fresh.HashCount);
        Assert.True(fresh.ContainsMaliciousHash(b.ToUpperInvariant()));
        Assert.False(fresh.ContainsMaliciousHash(new string('c', 64)));
    }

    // ---- Rule matching (bundled rules) ----

    [Fact]
    public void BundledRulesMatchByExtensionAndSeverity()
    {
        var db = new ThreatDatabase();
        // With no custom rules saved, the bundled set alone holds at least 10 rules.
        Assert.True(db.RuleCount >= 10);
        const string cradle = "$c = New-Object Net.WebClient\r\nIEX ($c.DownloadString('http://example.invalid/a.ps1'))";
        // The same download text matches as .ps1 but not as .md, so a rule's file extensions gate
        // whether its pattern is tried at all.
        var hit = db.MatchPatternRules(Make("get.ps1", cradle));
        Assert.Contains(hit, f => f.RuleId == "Rule.PsDownloadCradle" && f.Verdict == ThreatVerdict.Malicious);
        Assert.Empty(db.MatchPatternRules(Make("notes.md", cradle)));
        // Hiding files with attrib is a Suspicious match, not a Malicious one.
        Assert.Contains(db.MatchPatternRules(Make("hide.bat", "attrib +h +s E:\\*")), f => f.Verdict == ThreatVerdict.Suspicious);
        // The stream overload takes the entry name for extension matching, so archive entries can
        // be checked without a file on disk.
        Assert.Contains(db.MatchPatternRulesOnStream("x/eicar.com", new MemoryStream(Encoding.ASCII.GetBytes("X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"))),
            f => f.RuleId == "Rule.EicarTest" && f.Verdict == ThreatVerdict.Malicious);
    }

    // ---- Archive caps ----

    static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        // leaveOpen is true so the MemoryStream survives disposing the archive, which finishes
        // writing the zip before ToArray copies it.
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var e in entries)
                using (var s = z.CreateEntry(e.name).Open()) s.Write(e.data, 0, e.data.Length);
        return ms.ToArray();
    }

    [Fact]
    public void ArchiveInspectionCountsEntriesAndStopsAtCaps()
    {
        // The outer zip holds one inner zip with two entries, giving 3 entries in total; the
        // callback flags only autorun.inf, which is reported by its full nested path.
        byte[] inner = Zip(("autorun.inf", Encoding.ASCII.GetBytes("[autorun]")), ("b.txt", new byte[] { 1 }));
        // The callback gets each entry's name and stream and returns its findings, or null for
        // none.
        var ok = StaticBinaryAnalyzer.InspectZip(Make("ok.zip", Zip(("pack/inner.zip", inner))), (name, s) =>
            name.EndsWith("autorun.inf") ? new System.Collections.Generic.List<LayerFinding> { new LayerFinding { Verdict = ThreatVerdict.Malicious } } : null);
        Assert.False(ok.ExceededZipBombCap);
        Assert.Equal(3, ok.TotalEntries);
        Assert.Equal(new[] { "pack/inner.zip/autorun.inf" }, ok.MaliciousEntries);

        // deep.zip holds l2.zip, which holds l3.zip, which holds the entries: one level deeper
        // than ok.zip, and that trips the depth cap, with "depth" in the reason.
        var deep = StaticBinaryAnalyzer.InspectZip(Make("deep.zip", Zip(("l2.zip", Zip(("l3.zip", inner))))), null);
        Assert.True(deep.ExceededZipBombCap);
        Assert.Contains("depth", deep.CapReason);

        // 4 MiB of zeros compresses to a tiny entry; expanding it trips the zip-bomb cap, reported
        // as a single Suspicious finding.
        var bomb = StaticBinaryAnalyzer.InspectZip(Make("bomb.zip", Zip(("zeros.bin", new byte[4 * 1024 * 1024]))), null);
        Assert.True(bomb.ExceededZipBombCap);
        Assert.Single(bomb.Findings, f => f.RuleId == "Static.ZipBombCap" && f.Verdict == ThreatVerdict.Suspicious);
    }

    const string Downloader = "$w = New-Object Net.WebClient\r\nIEX ($w.DownloadString('http://example.invalid/p.ps1'))\r\n";

    ScanOrchestrator Orchestrator()
    {
        // As the hub joins it: a fresh database and vault, no VirusTotal client (no key is set).
        return new ScanOrchestrator(new ThreatDatabase(), new QuarantineVault(), null) { SkipDefenderCliForTest = true };
    }

    ScanSummary Scan(ScanOrchestrator orch) { return orch.RunScan(new[] { work }, ScanMode.Manual, "", null, null, null, null); }

    // ---- Scan a folder, auto-quarantine ----

    [Fact]
    public void FolderScanFindsEachThreatAndQuarantinesMalicious()
    {
        // Six files, each meant to trip one check: an autorun file, a double extension, a download
        // script, a .pdf whose leading bytes do not fit its type, a zip holding an autorun file,
        // and plain text.
        Make("autorun.inf", "[autorun]\r\nopen=setup.exe\r\n");
        Make("invoice.pdf.exe", "plain");
        Make("update.ps1", Downloader);
        Make("report.pdf", Encoding.ASCII.GetBytes("MZ\x90\0\x03\0\0\0 not really a document"));
        Make("photos.zip", Zip(("autorun.inf", Encoding.ASCII.GetBytes("[autorun]\r\nopen=x.exe\r\n"))));
        Make("notes.txt", "shopping list");

        var summary = Scan(Orchestrator());
        var by = summary.Results.ToDictionary(r => r.FileName);
        Assert.Equal(6, summary.TotalFiles);
        Assert.Contains(by["autorun.inf"].Findings, f => f.RuleId == "USB.Autorun");
        Assert.Contains(by["invoice.pdf.exe"].Findings, f => f.RuleId == "USB.DoubleExtension");
        Assert.Contains(by["update.ps1"].Findings, f => f.RuleId == "Static.SuspiciousScript");
        Assert.Contains(by["report.pdf"].Findings, f => f.RuleId == "Static.MagicMismatch");
        Assert.Contains(by["photos.zip"].Findings, f => f.RuleId == "USB.ArchiveAutorun");
        // Suspicious files are left in place, as the last assert confirms; only the three
        // Malicious ones are quarantined.
        Assert.Equal(ThreatVerdict.Suspicious, by["invoice.pdf.exe"].Verdict);
        Assert.Equal(ThreatVerdict.Suspicious, by["report.pdf"].Verdict);
        Assert.Equal(ThreatVerdict.Clean, by["notes.txt"].Verdict);
        foreach (var name in new[] { "autorun.inf", "update.ps1", "photos.zip" })
        {
            Assert.Equal(ThreatVerdict.Malicious, by[name].Verdict);
            Assert.Equal("Quarantined", by[name].ActionTaken);
            Assert.False(File.Exists(Path.Combine(work, name)));
        }
        Assert.Equal(3, summary.QuarantinedCount);
        // The vault lists exactly those three original names.
        Assert.Equal(new[] { "autorun.inf", "photos.zip", "update.ps1" }, new QuarantineVault().List().Select(e => e.OriginalName).OrderBy(n => n));
        Assert.True(File.Exists(Path.Combine(work, "invoice.pdf.exe")));
    }

    [Fact]
    public void MaliciousArchiveWithSeveralEntriesWaitsForConfirmation()
    {
        // Unlike photos.zip, this archive has more than one entry, so its malicious entry only
        // marks the file PendingConfirm and records which entry it was, and nothing is
        // quarantined.
        Make("bundle.zip", Zip(("autorun.inf", Encoding.ASCII.GetBytes("[autorun]")), ("readme.txt", new byte[] { 65 })));
        var r = Scan(Orchestrator()).Results.Single();
        Assert.Equal(ThreatVerdict.Malicious, r.Verdict);
        Assert.Equal("PendingConfirm", r.ActionTaken);
        Assert.Equal("autorun.inf", r.ArchiveInnerPath);
        Assert.Equal(0, new QuarantineVault().Count);
    }

    // ---- Scan logs ----

    [Fact]
    public void ScanLogsSaveLoadAndExportCsv()
    {
        Make("autorun.inf", "[autorun]\r\nopen=setup.exe\r\n");
        var orch = Orchestrator();
        // Two scans of the same folder: the first quarantines autorun.inf, so the second finds no
        // files.
        orch.SaveLog(Scan(orch));
        orch.SaveLog(Scan(orch));
        var logs = orch.LoadLogs();
        // LoadLogs returns the newest log first: logs[0] is the second scan with 0 files, and
        // logs[1] is the first scan with 1 quarantined.
        Assert.Equal(2, logs.Count);
        Assert.Equal(1, logs[1].QuarantinedCount);
        Assert.Equal(0, logs[0].TotalFiles);
        Assert.Single(logs[1].ThreatDetails, d => d.StartsWith("[Malicious] ") && d.Contains("autorun.inf"));
        // Row 0 is the header and rows follow the order LoadLogs gave, so row 2 is the first scan;
        // text fields are quoted and the Cancelled flag comes last.
        var csv = orch.ExportLogs(logs, "csv").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Timestamp,Mode,Target,TotalFiles,Malicious,Suspicious,Quarantined,DefenderHandled,Skipped,Cancelled", csv[0]);
        Assert.EndsWith(",\"Manual\",\"" + work + "\",1,1,0,1,0,0,False", csv[2]);
    }

    // ---- Threat database ----

    [Fact]
    public void HashStoreAndAllowlistDecideTheScan()
    {
        string known = Make("tool.bin", "known bad payload");
        // Only this file's hash is written to the store, and the scan reports it through the hash
        // layer.
        string shaKnown = ThreatDatabase.ComputeSha256Streaming(known);
        string allowed = Make("autorun.inf", "[autorun]\r\nopen=setup.exe\r\n");
        // Allowlisting the autorun file's hash makes the scan mark it Clean and Allowlisted and
        // leave it on the drive, although the folder-scan test shows that the same content is
        // otherwise quarantined.
        SettingsStore.AddAllowlist(ThreatDatabase.ComputeSha256Streaming(allowed), "lab drive");
        // Written before the orchestrator is built, so the fresh ThreatDatabase inside it reads
        // this store.
        new ThreatDatabase().WriteSortedHashStore(new[] { shaKnown });

        var by = Scan(Orchestrator()).Results.ToDictionary(r => r.FileName);
        Assert.Contains(by["tool.bin"].Findings, f => f.RuleId == "Hash.MalwareBazaar");
        Assert.Equal("Quarantined", by["tool.bin"].ActionTaken);
        Assert.Equal(ThreatVerdict.Clean, by["autorun.inf"].Verdict);
        Assert.Equal("Allowlisted", by["autorun.inf"].ActionTaken);
        Assert.True(File.Exists(allowed));
    }

    [Fact]
    public void OfflinePackExportImportAndTamperRejected()
    {
        var db = new ThreatDatabase();
        db.WriteSortedHashStore(new[] { new string('a', 64), new string('b', 64) });
        string err;
        // Custom rules are saved as JSON; the rule count taken after saving is what the import on
        // the other data folder must reproduce.
        Assert.True(db.SaveCustomRulesJson("[{\"Id\":\"Shop.Marker\",\"Title\":\"Shop marker\",\"Severity\":\"High\",\"Extensions\":\".txt\",\"Pattern\":\"shop-marker-42\"}]", out err));
        int rules = db.RuleCount;
        string pack = new ThreatDbUpdater(db).ExportOfflinePack(Path.Combine(root, "pack.zip"));

        // An empty data folder acts as another PC; Dispose still restores the variable when the
        // test ends.
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "other-pc"));
        var other = new ThreatDatabase();
        Assert.Equal(0, other.HashCount);
        var rep = new ThreatDbUpdater(other).ImportOfflinePack(pack);
        Assert.True(rep.Success, rep.Message);
        Assert.Equal(2, other.HashCount);
        Assert.Equal(rules, other.RuleCount);
        Assert.True(other.ContainsMaliciousHash(new string('b', 64)));
        Assert.Contains(other.MatchPatternRules(Make("n.txt", "x shop-marker-42")), f => f.RuleId == "Shop.Marker");

        // hashes.bin is swapped for 12 zero bytes; the import must reject the altered pack and
        // leave the 2 hashes already imported in place.
        using (var z = ZipFile.Open(pack, ZipArchiveMode.Update))
        {
            z.GetEntry("hashes.bin").Delete();
            using (var s = z.CreateEntry("hashes.bin").Open()) s.Write(new byte[12], 0, 12);
        }
        var bad = new ThreatDbUpdater(new ThreatDatabase()).ImportOfflinePack(pack);
        Assert.False(bad.Success);
        Assert.Equal(2, new ThreatDatabase().HashCount);
    }
}
