/*
 * Checks the printer tool's back end piece by piece: key format, parsing of net view output,
 * driver classification and registry reading, the LAN scan, the spooler service, the share engine,
 * the single-instance handover and the licence lock. Most tests feed hand-built inputs to static
 * methods. The service tests expect every spooler call on this host to fail, and check that the
 * failures come back as results with messages. The LAN scan tests run alone in their own
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrinterQueueManager;
using Xunit;

public class PrinterBackendTests
{
    // A key in the shown format, bare or spaced, normalises and passes its checksum.
    [Fact]
    public void KeyInShownFormatWithOrWithoutPrefixIsAccepted()
    {
        // Substring(9) drops the first nine characters, the prefix and its dash, and Replace
        // removes the group dashes, leaving the bare body.
        string key = LicenseFormat.NewKey();
        string body = key.Substring(9).Replace("-", "");
        Assert.Equal(key, LicenseFormat.Canonical(key));
        // Canonical accepts the body alone and in lower case, and gives back the key exactly as
        // NewKey formed it.
        Assert.Equal(key, LicenseFormat.Canonical(body.ToLowerInvariant()));
        // A lower-case prefix with spaces around it, and spaces between groups, are accepted too.
        Assert.Equal(key, LicenseFormat.Canonical(" drarilio " + body.Substring(0, 4) + " " + body.Substring(4, 4) + " " + body.Substring(8)));
        // USB Drive Protection reads the same key format.
        Assert.Equal(key, UsbGuard.LicenseFormat.Canonical(key));
        // The USB guard's own LicenseFormat must agree on both forms.
        Assert.Equal(key, UsbGuard.LicenseFormat.Canonical(body));
    }

    [Fact]
    public void MistypedOrForeignKeysAreRefused()
    {
        string key = LicenseFormat.NewKey();
        string body = key.Substring(9).Replace("-", "");
        // Moving the first character one place along the 32-character alphabet, wrapping at the
        // end, keeps the format but breaks the checksum, so Canonical returns null.
        char next = LicenseFormat.Alphabet[(LicenseFormat.Alphabet.IndexOf(body[0]) + 1) % 32];
        Assert.Null(LicenseFormat.Canonical(next + body.Substring(1)));
        // A key whose last group is one character short, and one whose last group ends in 0, both
        // normalise to null; a ten-character body fails IsValidBody.
        Assert.Null(LicenseFormat.NormalizeKey("DRARILIO-ABCD-EFGH-JKM"));
        Assert.Null(LicenseFormat.NormalizeKey("ABCD-EFGH-JKM0"));
        Assert.False(LicenseFormat.IsValidBody("ABCDEFGHJK"));
    }

    // The net view fallback keeps each print share once, after the dashed line.
    [Fact]
    public void NetViewOutputGivesPrintSharesWithUncPaths()
    {
        // The decoy line that looks like a print share sits before the dashed header and must be
        // skipped. The Disk row is dropped, the share whose type column is in Thai is kept, and
        // the row differing from HP1020 only in case is dropped.
        string output = string.Join("\r\n", new[] {
            "Shared resources at \\\\OFFICE-PC", "", "Decoy  Print  before the header", "",
            "Share name   Type   Used as  Comment", "-------------------------------------------",
            "HP1020       Print           HP LaserJet 1020", "Users        Disk", "ใบเสร็จ      เครื่องพิมพ์",
            "hp1020       Print           again", "The command completed successfully." });
        List<RemoteSharedPrinter> shares = PrinterSharingService.ParseNetViewOutput("OFFICE-PC", output);
        Assert.Equal(new[] { "HP1020", "ใบเสร็จ" }, shares.Select(s => s.ShareName).ToArray());
        Assert.Equal(@"\\OFFICE-PC\HP1020", shares[0].UncPath);
        // The comment column is taken from the text after the type.
        Assert.Equal("HP LaserJet 1020", shares[0].Comment);
        // A blank server name gives no shares at all.
        Assert.Empty(PrinterSharingService.ParseNetViewOutput(" ", output));
        // BuildUncPath joins the server and the share after two leading backslashes.
        Assert.Equal(@"\\192.168.1.5\Office", PrinterSharingService.BuildUncPath("192.168.1.5", "Office"));
    }


    // Drivers are classified from their names, makers and the printer they serve.
    [Fact]
    public void DriverAnalyzerSortsDriversIntoTheirCategories()
    {
        var all = new List<DriverAnalysis> {
            new DriverAnalysis { DriverName = "Microsoft Print To PDF", Provider = "Microsoft", Environment = "Windows x64" },
            new DriverAnalysis { DriverName = "Microsoft IPP Class Driver", Provider = "Microsoft", Environment = "Windows x64" },
            new DriverAnalysis { DriverName = "Canon G2010 series", Environment = "Windows NT x86" },
            new DriverAnalysis { DriverName = "Canon G2010 series", Manufacturer = "Canon", Environment = "Windows x64" },
            new DriverAnalysis { DriverName = "POS-80 Thermal", Environment = "Windows x64" } };
        // The printer name and port are passed along with the driver name; the virtual and class
        // drivers are told apart from there.
        Assert.Equal(DriverCategory.MicrosoftVirtual, DriverAnalyzer.FindDriverForPrinter(all, "Microsoft Print To PDF", "Microsoft Print to PDF", "PORTPROMPT:").Category);
        Assert.Equal(DriverCategory.MicrosoftClassGeneric, DriverAnalyzer.FindDriverForPrinter(all, "Microsoft IPP Class Driver", "Office", "WSD-1").Category);
        // The driver name is matched ignoring case; of the two entries with that name, the x64
        // entry with a maker set is picked, and its brand comes from that maker.
        DriverAnalysis canon = DriverAnalyzer.FindDriverForPrinter(all, "canon g2010 series", "Canon G2010", "USB001");
        Assert.Equal(DriverCategory.OfficialManufacturer, canon.Category);
        Assert.Equal("Windows x64", canon.Environment);
        Assert.Equal("Canon", canon.DetectedBrand);
        // A driver with no maker and no recognised name falls to UnknownOrCustom, which is also
        // the category of a fresh DriverAnalysis.
        Assert.Equal(DriverCategory.UnknownOrCustom, DriverAnalyzer.FindDriverForPrinter(all, "POS-80 Thermal", "Receipt", "USB002").Category);
        Assert.Equal(DriverCategory.UnknownOrCustom, new DriverAnalysis().Category);
    }

    // The driver key keeps its date as a FILETIME and its version as a number, as Windows stores them.
    [Fact]
    public void RegistryDriverDateAndVersionAreReadAsWindowsStoresThem()
    {
        // Writes a driver key under the local machine's print environment; the finally removes it,
        // and DeleteSubKeyTree's false stops a missing key from throwing.
        const string Drivers = @"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3";
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Drivers + @"\Zz Registry Driver"))
        {
            // The date is stored as a binary value: the eight bytes of a UTC FILETIME, in this
            // machine's byte order.
            key.SetValue("DriverDate", BitConverter.GetBytes(new DateTime(2006, 6, 21, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()), Microsoft.Win32.RegistryValueKind.Binary);
            // The version packs four 16-bit fields into one QWORD: 10 in the top field, 0 next,
            // then 19041 and 1, which must read back as 10.0.19041.1.
            key.SetValue("DriverVersion", (10L << 48) | (19041L << 16) | 1, Microsoft.Win32.RegistryValueKind.QWord);
        }
        try
        {
            DriverAnalysis d = DriverAnalyzer.CollectAllDrivers().Single(x => string.Equals(x.DriverName, "Zz Registry Driver", StringComparison.OrdinalIgnoreCase));
            // The date comes back in month/day/year order.
            Assert.Equal("06/21/2006", d.DriverDate);
            Assert.Equal("10.0.19041.1", d.VersionString);
        }
        finally { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Drivers + @"\Zz Registry Driver", false); }
    }
}

// The LAN scan finds a printer port that answers on this machine. The single-address probe
// refuses loopback, so the scan runs over 127.0.0.x, which never leaves the machine; its cancel hook
// lets one worker probe every host in turn, and the test runs alone, because connects that wait on
// a busy Mono thread pool miss the scan's 320 ms limit.
[CollectionDefinition("LanScan", DisableParallelization = true)]
public class LanScanCollection { }

/// <summary>
/// The collection defined above disables parallel runs, so nothing else competes for the thread
/// pool while the scan runs.
/// </summary>
[Collection("LanScan")]
public class LanScanTests
{
    [Fact]
    public void ScanFindsTheRawPortOfALocalListener()
    {
        TcpListener listener = null;
        int port = 0;
        // Binds the first of the two printer ports that is free on loopback; if both are taken,
        // listener stays null and the test fails at the next assertion.
        foreach (int candidate in new[] { 9100, 631 })
        {
            try { listener = new TcpListener(IPAddress.Loopback, candidate); listener.Start(); port = candidate; break; }
            catch (SocketException) { listener = null; }
        }
        Assert.NotNull(listener);
        try
        {
            int workers, io;
            ThreadPool.GetMinThreads(out workers, out io);
            // Raises the pool minimum to at least 64 threads, so connect completions do not wait
            // for new threads to be injected.
            ThreadPool.SetMinThreads(Math.Max(workers, 64), Math.Max(io, 64));
            int last = 0;
            LanPrinterResult r = null;
            // A connect whose completion waits behind other tests' pool work can miss the limit,
            // so the scan gets three tries.
            for (int attempt = 0; attempt < 3 && r == null; attempt++)
            {
                int owner = 0;
                // In this cancel hook, the first thread to call it claims owner through
                // CompareExchange, and every other thread then gets true, so a single worker
                // probes all the hosts.
                Func<bool> otherWorkers = () =>
                {
                    int id = Thread.CurrentThread.ManagedThreadId;
                    Interlocked.CompareExchange(ref owner, id, 0);
                    return Volatile.Read(ref owner) != id;
                };
                // The progress callback keeps the last count reported, and only the result for the
                // first loopback host is kept.
                r = NetworkAndFixService.ScanLanForPrinters("127.0.0.", (done, total) => last = done, otherWorkers)
                    .SingleOrDefault(x => x.IpAddress == "127.0.0.1");
            }
            Assert.NotNull(r);
            Assert.True(port == 9100 ? r.HasPort9100 : r.HasPort631);
            Assert.Contains(port.ToString(), r.OpenPorts);
            Assert.False(string.IsNullOrEmpty(r.ModelOrDesc));
            // The scan covers hosts 1 to 254 of the prefix, so the final progress count is 254.
            Assert.Equal(254, last);
        }
        finally { listener.Stop(); }
        // Probing a single loopback address is refused outright, and a prefix of only two octets
        // scans nothing.
        Assert.Throws<ArgumentException>(() => NetworkAndFixService.ProbePrinterAddress("127.0.0.1"));
        Assert.Empty(NetworkAndFixService.ScanLanForPrinters("10.0", null, null));
    }

    [Fact]
    public void ScanPrefixParsingTakesThreeOctets()
    {
        string prefix;
        // Surrounding spaces and a trailing dot are trimmed away.
        Assert.True(NetworkAndFixService.TryParseSubnetPrefix(" 192.168.1. ", out prefix));
        Assert.Equal("192.168.1", prefix);
        // A full address keeps only its first three octets.
        Assert.True(NetworkAndFixService.TryParseSubnetPrefix("10.0.7.25", out prefix));
        Assert.Equal("10.0.7", prefix);
        // An octet over 255, too few octets, and a sign before a digit all fail.
        Assert.False(NetworkAndFixService.TryParseSubnetPrefix("10.0.256", out prefix));
        Assert.False(NetworkAndFixService.TryParseSubnetPrefix("10.0", out prefix));
        Assert.False(NetworkAndFixService.TryParseSubnetPrefix("10.0.+7", out prefix));
    }
}

// Every PrinterService operation reaches its Windows call; here each answers "failed".
public class PrinterServiceTests
{
    [Fact]
    public void PerPrinterCommandsFailWithoutASpooler()
    {
        // Each command takes a printer name and returns an ActionResult.
        var commands = new Func<string, ActionResult>[] {
            PrinterService.PurgePrinterQueue, PrinterService.PausePrinter, PrinterService.ResumePrinter,
            PrinterService.SetPrinterOnline, PrinterService.SetDefaultPrinter, PrinterService.PrintTestPage };
        foreach (var command in commands)
        {
            // None may succeed here, and each must explain its failure in Message.
            ActionResult r = command("Office Laser");
            Assert.False(r.Success);
            Assert.False(string.IsNullOrEmpty(r.Message));
        }
    }

    [Fact]
    public void ReadersGiveEmptyResultsAndStrictJobsThrow()
    {
        List<DriverAnalysis> drivers;
        // Reading printers gives an empty list, and the out parameter still holds a non-null
        // driver list.
        Assert.Empty(PrinterService.GetPrinters(out drivers));
        Assert.NotNull(drivers);
        Assert.Empty(PrinterService.GetPrintJobs(null));
        // The lenient reader returns an empty list when the read fails, while the strict reader
        // throws.
        Assert.ThrowsAny<Exception>(() => PrinterService.GetPrintJobsStrict(null));
        // With no spooler, the status reports neither running nor spool access, and carries a
        // non-empty error message.
        SpoolerStatusInfo s = PrinterService.GetSpoolerStatus();
        Assert.False(s.IsRunning);
        Assert.False(s.SpoolAccessible);
        Assert.NotEqual("", s.ErrorMessage);
    }

    [Fact]
    public void SpoolerRepairsFailAndReleaseTheGuard()
    {
        var steps = new List<int>();
        // steps.Add receives each step number reported; a failed forced clear must still clear the
        // in-progress flag.
        Assert.False(PrinterService.ForceClearSpoolerDirect(steps.Add).Success);
        Assert.False(PrinterService.IsSpoolerOperationInProgress);
        Assert.False(PrinterService.RestartSpoolerDirect().Success);
        Assert.False(PrinterService.RepairAutomatically(new List<PrintJobInfo> { new PrintJobInfo { PrinterName = "Office", JobId = 12 } }).Success);
        Assert.False(PrinterService.IsSpoolerOperationInProgress);
        // Without a signed licence the elevated helper is never started.
        ActionResult elevated = PrinterService.RunElevatedSelfAction("force-clear", "", 0);
        // Without a signed licence the result fails, and its message must contain the expected
        // text.
        Assert.False(elevated.Success);
        Assert.Contains("ปลดล็อก", elevated.Message);

        // With the flag held by hand, a forced clear must refuse before any step runs; the finally
        // releases the flag whatever the assertions do.
        PrinterService.MarkSpoolerOperationStart();
        try
        {
            steps.Clear();
            Assert.True(PrinterService.IsSpoolerOperationInProgress);
            Assert.False(PrinterService.ForceClearSpoolerDirect(steps.Add).Success);
            Assert.Empty(steps);
        }
        finally { PrinterService.MarkSpoolerOperationEnd(); }
        Assert.False(PrinterService.IsSpoolerOperationInProgress);
    }

    [Fact]
    public void RepairRemovesOnlyTheTargetJobsSpoolFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), "spool-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Three files belong to job 12 by their number, one of them with a prefix; 00013.SPL
            // and notes.txt do not.
            foreach (string f in new[] { "00012.SPL", "00012.SHD", "FP00012.SPL", "00013.SPL", "notes.txt" })
                File.WriteAllText(Path.Combine(dir, f), "x");
            int failed;
            // Clearing for job 12 removes those three files and reports the count.
            Assert.Equal(3, PrinterService.ClearSpoolFiles(dir, new[] { 12 }, out failed));
            Assert.Equal(new[] { "00013.SPL", "notes.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            // With no job list, the two remaining files are removed as well, and none fails.
            Assert.Equal(2, PrinterService.ClearSpoolFiles(dir, null, out failed));
            Assert.Equal(0, failed);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void DiagnosticReportNamesPrintersJobsAndDrivers()
    {
        var driver = new DriverAnalysis { DriverName = "Canon G2010 series", CategoryTitleThai = "ไดร์เวอร์ผู้ผลิต" };
        // The printer list contains a null entry, which the report must tolerate.
        var printers = new List<PrinterInfo> { new PrinterInfo { Name = "Office Laser", IsDefault = true, Driver = driver }, null };
        var jobs = new List<PrintJobInfo> { new PrintJobInfo { PrinterName = "Office Laser", DocumentName = "invoice.pdf", JobId = 7, StatusMask = NativeSpooler.JOB_STATUS_DELETING } };
        // A default SpoolerStatusInfo leads to the unknown-status line checked below.
        string report = PrinterService.BuildDiagnosticReport(printers, jobs, new List<DriverAnalysis> { driver }, new SpoolerStatusInfo());
        // The report must mark the default printer, show the stuck deleting job with its document
        // name, and include the driver name.
        Assert.Contains("Office Laser [เครื่องหลัก]", report);
        Assert.Contains("invoice.pdf · กำลังลบ (ค้าง)", report);
        Assert.Contains("Canon G2010 series", report);
        Assert.Contains("ไม่ทราบสถานะ", report);
        // Input that is null throughout still gives a report, naming zero printers.
        Assert.Contains("เครื่องพิมพ์ 0 เครื่อง", PrinterService.BuildDiagnosticReport(null, null, null, null));
    }
}

// The hub's printer-sharing tool: nothing to list here, and sharing refuses without the share licence,
// with a text that RunTool does not take for success.
public class ShareEngineTests
{
    [Fact]
    public void ShareEngineListsNothingAndRefusesWithoutLicence()
    {
        // No printers are listed on this host.
        Assert.Empty(ShareEngine.ListPrinters());
        string r = ShareEngine.SetPrinterShare("Office Laser", true, "Office");
        Assert.Contains("คีย์เสริม · แชร์ปริ้นเตอร์", r);
        // The refusal names the share licence and starts with neither of the success texts that
        // RunTool checks for.
        Assert.False(r.StartsWith("แชร์เครื่องพิมพ์แล้ว") || r.StartsWith("ยกเลิกการแชร์เครื่องพิมพ์แล้ว"));
    }
}

// A new copy replaces only older verified copies of itself in its own session; a queue
// counts as busy while any job is active or a printer reports printing.
public class PrinterHandoverTests
{
    /// <summary>
    /// Builds a running copy with the given process id, session and version, the product name used
    /// by the handover, and a fixed company string.
    /// </summary>
    static RunningInstanceInfo Copy(int pid, int session, string version, string product = "Printer Doctor")
    {
        return new RunningInstanceInfo { Pid = pid, SessionId = session, Version = new Version(version), ProductName = product, CompanyName = " Evvorix and Network " };
    }

    [Fact]
    public void DecideReplacesOnlyOlderVerifiedCopiesInThisSession()
    {
        var current = new Version(1, 4, 9);
        // The current copy is pid 10 in session 1 at 1.4.9. Pid 10 itself, pid 12 in session 2 and
        // pid 13 of another product are ignored, which leaves pid 11 at 1.4.7 to replace.
        HandoverDecision d = SingleInstanceHandover.Decide(current, 10, 1, new[] {
            Copy(10, 1, "1.4.0"), Copy(11, 1, "1.4.7"), Copy(12, 2, "1.3.0"), Copy(13, 1, "1.2.0", "Other Tool") });
        Assert.Equal(HandoverAction.ReplaceOlder, d.Action);
        Assert.Equal(new[] { 11 }, d.OlderInstances.Select(c => c.Pid).ToArray());

        // When a copy of the same version already runs in the session, the new copy activates it
        // and replaces nothing, even though an older copy is present.
        d = SingleInstanceHandover.Decide(current, 10, 1, new[] { Copy(11, 1, "1.4.7"), Copy(14, 1, "1.4.9") });
        Assert.Equal(HandoverAction.ActivateExisting, d.Action);
        Assert.Empty(d.OlderInstances);
        // Without a known current version, the decision is to activate the existing copy, not
        // replace it.
        Assert.Equal(HandoverAction.ActivateExisting, SingleInstanceHandover.Decide(null, 10, 1, new[] { Copy(11, 1, "1.0") }).Action);
    }

    [Fact]
    public void ActivePrintingFollowsJobsBeforePrinterCounts()
    {
        var office = new PrinterInfo { Name = "Office", JobCount = 1 };
        var printed = new PrintJobInfo { PrinterName = "office", StatusMask = NativeSpooler.JOB_STATUS_PRINTED };
        // A printed job for the printer, matched ignoring case, outweighs the printer's job count
        // of 1, so nothing is active.
        Assert.False(Updater.HasActivePrinting(new[] { office }, new[] { printed }));
        // With no job list, the printer's job count decides.
        Assert.True(Updater.HasActivePrinting(new[] { office }, null));
        // A printed job that is also being deleted still counts as active.
        Assert.True(Updater.HasActivePrinting(null, new[] { printed, new PrintJobInfo { PrinterName = "Office", StatusMask = NativeSpooler.JOB_STATUS_PRINTED | NativeSpooler.JOB_STATUS_DELETING } }));
        // A job with no status bits counts as active.
        Assert.True(Updater.HasActivePrinting(null, new[] { new PrintJobInfo { PrinterName = "Office" } }));
        // A printer with extended status 4 counts as active even with an empty job list.
        Assert.True(Updater.HasActivePrinting(new[] { new PrinterInfo { Name = "Label", ExtendedPrinterStatus = 4 } }, new PrintJobInfo[0]));
    }
}

// The licence side: the embedded key is a public key only, and with no server and no token
// every module stays locked.
public class PrinterLicenceTests
{
    [Fact]
    public void LicenceStaysLockedWithTheEmbeddedPublicKey()
    {
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
        {
            // The key goes into a throwaway provider; setting PersistKeyInCsp to false keeps it
            // out of the key store.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(SuiteLicenseChecker.PublicKey());
            // The embedded XML must carry only the public half, 2048 bits long.
            Assert.True(rsa.PublicOnly);
            Assert.Equal(2048, rsa.KeySize);
        }
        // Every layer must agree: HasSignedLicense is false, there is no bearer for the share
        // product, a bearer whose signature fails is refused, the hosted state is Locked and
        // LicenseManager.Allowed is false.
        Assert.False(SuiteLicenseChecker.HasSignedLicense("printer-doctor"));
        Assert.Null(SuiteLicenseChecker.Bearer("printer-doctor-share"));
        Assert.False(SuiteLicenseChecker.VerifyBearer("printer-doctor", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"p\":\"e30=\",\"s\":\"AAAA\"}"))));
        Assert.Equal(LicState.Locked, HostedLicense.Printer("printer-doctor").State);
        Assert.False(LicenseManager.Allowed);
    }
}
