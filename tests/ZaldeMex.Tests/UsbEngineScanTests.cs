using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UsbGuard;
using Xunit;

public partial class UsbEngineTests
{
    const string Downloader = "$w = New-Object Net.WebClient\r\nIEX ($w.DownloadString('http://example.invalid/p.ps1'))\r\n";

    ScanOrchestrator Orchestrator()
    {
        // As the hub joins it: a fresh database and vault, no VirusTotal client (no key is set).
        return new ScanOrchestrator(new ThreatDatabase(), new QuarantineVault(), null) { SkipDefenderCliForTest = true };
    }

    ScanSummary Scan(ScanOrchestrator orch) { return orch.RunScan(new[] { work }, ScanMode.Manual, "", null, null, null, null); }

    // ---- Job 1: scan a folder, auto-quarantine ----

    [Fact]
    public void FolderScanFindsEachThreatAndQuarantinesMalicious()
    {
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
        Assert.Equal(new[] { "autorun.inf", "photos.zip", "update.ps1" }, new QuarantineVault().List().Select(e => e.OriginalName).OrderBy(n => n));
        Assert.True(File.Exists(Path.Combine(work, "invoice.pdf.exe")));
    }

    [Fact]
    public void MaliciousArchiveWithSeveralEntriesWaitsForConfirmation()
    {
        Make("bundle.zip", Zip(("autorun.inf", Encoding.ASCII.GetBytes("[autorun]")), ("readme.txt", new byte[] { 65 })));
        var r = Scan(Orchestrator()).Results.Single();
        Assert.Equal(ThreatVerdict.Malicious, r.Verdict);
        Assert.Equal("PendingConfirm", r.ActionTaken);
        Assert.Equal("autorun.inf", r.ArchiveInnerPath);
        Assert.Equal(0, new QuarantineVault().Count);
    }

    // ---- Job 3: scan logs ----

    [Fact]
    public void ScanLogsSaveLoadAndExportCsv()
    {
        Make("autorun.inf", "[autorun]\r\nopen=setup.exe\r\n");
        var orch = Orchestrator();
        orch.SaveLog(Scan(orch));
        orch.SaveLog(Scan(orch));
        var logs = orch.LoadLogs();
        Assert.Equal(2, logs.Count);
        Assert.Equal(1, logs[1].QuarantinedCount);
        Assert.Equal(0, logs[0].TotalFiles);
        Assert.Single(logs[1].ThreatDetails, d => d.StartsWith("[Malicious] ") && d.Contains("autorun.inf"));
        var csv = orch.ExportLogs(logs, "csv").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Timestamp,Mode,Target,TotalFiles,Malicious,Suspicious,Quarantined,DefenderHandled,Skipped,Cancelled", csv[0]);
        Assert.EndsWith(",\"Manual\",\"" + work + "\",1,1,0,1,0,0,False", csv[2]);
    }

    // ---- Job 4: threat database ----

    [Fact]
    public void HashStoreAndAllowlistDecideTheScan()
    {
        string known = Make("tool.bin", "known bad payload");
        string shaKnown = ThreatDatabase.ComputeSha256Streaming(known);
        string allowed = Make("autorun.inf", "[autorun]\r\nopen=setup.exe\r\n");
        SettingsStore.AddAllowlist(ThreatDatabase.ComputeSha256Streaming(allowed), "lab drive");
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
        Assert.True(db.SaveCustomRulesJson("[{\"Id\":\"Shop.Marker\",\"Title\":\"Shop marker\",\"Severity\":\"High\",\"Extensions\":\".txt\",\"Pattern\":\"shop-marker-42\"}]", out err));
        int rules = db.RuleCount;
        string pack = new ThreatDbUpdater(db).ExportOfflinePack(Path.Combine(root, "pack.zip"));

        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "other-pc"));
        var other = new ThreatDatabase();
        Assert.Equal(0, other.HashCount);
        var rep = new ThreatDbUpdater(other).ImportOfflinePack(pack);
        Assert.True(rep.Success, rep.Message);
        Assert.Equal(2, other.HashCount);
        Assert.Equal(rules, other.RuleCount);
        Assert.True(other.ContainsMaliciousHash(new string('b', 64)));
        Assert.Contains(other.MatchPatternRules(Make("n.txt", "x shop-marker-42")), f => f.RuleId == "Shop.Marker");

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
