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
public partial class UsbEngineTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "usbengine-" + Guid.NewGuid().ToString("N"));
    readonly string work;
    readonly string previous = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");

    public UsbEngineTests()
    {
        work = Path.Combine(root, "drive");
        Directory.CreateDirectory(work);
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "data"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", previous);
        try { Directory.Delete(root, true); } catch { }
    }

    string Make(string name, string text) { return Make(name, Encoding.UTF8.GetBytes(text)); }
    string Make(string name, byte[] data)
    {
        string p = Path.Combine(work, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, data);
        return p;
    }

    static FileScanResult Malicious(string path)
    {
        var r = new FileScanResult { FilePath = path, FileName = Path.GetFileName(path), Verdict = ThreatVerdict.Malicious };
        r.Findings.Add(new LayerFinding { Layer = LayerId.Layer1UsbHeuristics, RuleId = "USB.Autorun", Verdict = ThreatVerdict.Malicious, Title = "Malicious USB autorun.inf command", Detail = "open=x.exe" });
        return r;
    }

    // ---- Job 2: the quarantine vault ----

    [Fact]
    public void VaultQuarantinesUnrunnableThenRestoresAndDeletes()
    {
        byte[] content = Encoding.ASCII.GetBytes("MZ\x90\0 payload");
        string path = Make("tool.exe", content);
        var vault = new QuarantineVault();

        var entry = vault.QuarantineFile(path, Malicious(path), "SER1");
        Assert.False(File.Exists(path));
        string stored = Directory.GetFiles(Path.Combine(AppPaths.DataDir, "Quarantine"), entry.Id + ".qvault").Single();
        Assert.NotEqual(content, File.ReadAllBytes(stored));
        var listed = new QuarantineVault().List().Single();
        Assert.Equal(path, listed.OriginalPath);
        Assert.Equal("Malicious", listed.Verdict);
        Assert.Equal("Malicious USB autorun.inf command", listed.ReasonSummary);
        Assert.Equal(ThreatDatabase.ComputeSha256Stream(new MemoryStream(content)), listed.Sha256);

        var back = vault.Restore(entry.Id, null, false);
        Assert.True(back.Success);
        Assert.False(back.CollisionDetected);
        Assert.Equal(content, File.ReadAllBytes(path));
        Assert.Equal(0, vault.Count);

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
        var e1 = vault.QuarantineFile(taken, new FileScanResult { Verdict = ThreatVerdict.Malicious }, "");
        Make("a/run.bat", "echo mine");
        var r1 = vault.Restore(e1.Id, null, true);
        Assert.True(r1.Success && r1.CollisionDetected);
        Assert.Equal(Path.Combine(work, "a", "run (1).bat"), r1.RestoredPath);
        Assert.Equal("echo one", File.ReadAllText(r1.RestoredPath));
        Assert.Equal("echo mine", File.ReadAllText(taken));
        Assert.Contains(SettingsStore.Load().Allowlist, a => a.Sha256 == e1.Sha256 && a.Note == "run.bat");

        string gone = Make("b/x.vbs", "x");
        var e2 = vault.QuarantineFile(gone, null, "");
        Directory.Delete(Path.Combine(work, "b"), true);
        var r2 = vault.Restore(e2.Id, null, false);
        Assert.False(r2.Success);
        Assert.True(r2.DestinationMissing);
        Assert.Single(vault.List());
        var r3 = vault.Restore(e2.Id, Path.Combine(work, "a"), false);
        Assert.True(r3.Success);
        Assert.Equal("x", File.ReadAllText(Path.Combine(work, "a", "x.vbs")));
        Assert.False(vault.Restore(e2.Id, null, false).Success);
    }

    [Fact]
    public void VaultQuarantineOfMissingFileThrowsAndKeepsNothing()
    {
        var vault = new QuarantineVault();
        Assert.ThrowsAny<IOException>(() => vault.QuarantineFile(Path.Combine(work, "none.exe"), null, ""));
        Assert.Equal(0, vault.Count);
    }

    // ---- Job 5: settings ----

    [Fact]
    public void SettingsSaveLoadWithKeysStoredEncrypted()
    {
        Assert.True(SettingsStore.Load().AutoQuarantineMalicious);
        var s = SettingsStore.Load();
        s.Language = "en";
        s.AutoScanUsb = false;
        s.VirusTotalEnabled = true;
        SettingsStore.Save(s);
        SettingsStore.SetVirusTotalApiKey(" vt-secret-key ");
        SettingsStore.SetAbuseChAuthKey("abuse-secret");
        SettingsStore.SetTrustedUsb("USB-42", true);

        var t = SettingsStore.Load();
        Assert.Equal("en", t.Language);
        Assert.False(t.AutoScanUsb);
        Assert.True(t.VirusTotalEnabled);
        Assert.Equal("vt-secret-key", SettingsStore.GetVirusTotalApiKey());
        Assert.Equal("abuse-secret", SettingsStore.GetAbuseChAuthKey());
        Assert.True(SettingsStore.IsTrustedUsb("usb-42"));
        string raw = File.ReadAllText(Path.Combine(AppPaths.DataDir, "settings.json"));
        Assert.DoesNotContain("vt-secret-key", raw);
        Assert.DoesNotContain("abuse-secret", raw);

        SettingsStore.SetTrustedUsb("USB-42", false);
        SettingsStore.SetVirusTotalApiKey("");
        Assert.False(SettingsStore.IsTrustedUsb("USB-42"));
        Assert.Equal("", SettingsStore.GetVirusTotalApiKey());
        File.WriteAllText(Path.Combine(AppPaths.DataDir, "settings.json"), "{not json");
        Assert.Equal("th", SettingsStore.Load().Language);
    }

    // ---- Job 4 (part): the hash store ----

    [Fact]
    public void HashStoreSortsDedupesAndMatchesAnyCase()
    {
        string a = new string('a', 64), b = "0123456789abcdef".PadRight(64, 'f');
        var db = new ThreatDatabase();
        db.WriteSortedHashStore(new[] { b, a, a.ToUpperInvariant(), "not-a-hash" });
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
        Assert.True(db.RuleCount >= 10);
        const string cradle = "$c = New-Object Net.WebClient\r\nIEX ($c.DownloadString('http://example.invalid/a.ps1'))";
        var hit = db.MatchPatternRules(Make("get.ps1", cradle));
        Assert.Contains(hit, f => f.RuleId == "Rule.PsDownloadCradle" && f.Verdict == ThreatVerdict.Malicious);
        Assert.Empty(db.MatchPatternRules(Make("notes.md", cradle)));
        Assert.Contains(db.MatchPatternRules(Make("hide.bat", "attrib +h +s E:\\*")), f => f.Verdict == ThreatVerdict.Suspicious);
        Assert.Contains(db.MatchPatternRulesOnStream("x/eicar.com", new MemoryStream(Encoding.ASCII.GetBytes("X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"))),
            f => f.RuleId == "Rule.EicarTest" && f.Verdict == ThreatVerdict.Malicious);
    }

    // ---- Archive caps ----

    static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var e in entries)
                using (var s = z.CreateEntry(e.name).Open()) s.Write(e.data, 0, e.data.Length);
        return ms.ToArray();
    }

    [Fact]
    public void ArchiveInspectionCountsEntriesAndStopsAtCaps()
    {
        byte[] inner = Zip(("autorun.inf", Encoding.ASCII.GetBytes("[autorun]")), ("b.txt", new byte[] { 1 }));
        var ok = StaticBinaryAnalyzer.InspectZip(Make("ok.zip", Zip(("pack/inner.zip", inner))), (name, s) =>
            name.EndsWith("autorun.inf") ? new System.Collections.Generic.List<LayerFinding> { new LayerFinding { Verdict = ThreatVerdict.Malicious } } : null);
        Assert.False(ok.ExceededZipBombCap);
        Assert.Equal(3, ok.TotalEntries);
        Assert.Equal(new[] { "pack/inner.zip/autorun.inf" }, ok.MaliciousEntries);

        var deep = StaticBinaryAnalyzer.InspectZip(Make("deep.zip", Zip(("l2.zip", Zip(("l3.zip", inner))))), null);
        Assert.True(deep.ExceededZipBombCap);
        Assert.Contains("depth", deep.CapReason);

        var bomb = StaticBinaryAnalyzer.InspectZip(Make("bomb.zip", Zip(("zeros.bin", new byte[4 * 1024 * 1024]))), null);
        Assert.True(bomb.ExceededZipBombCap);
        Assert.Single(bomb.Findings, f => f.RuleId == "Static.ZipBombCap" && f.Verdict == ThreatVerdict.Suspicious);
    }
}
