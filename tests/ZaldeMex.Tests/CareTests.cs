/*
 * Runs the suite's care features against this machine and a throwaway folder tree. It covers the
 * PC Doctor rows, the large and duplicate file finder, the temp cleaner, the warranty reminder,
 * the Windows repair gate, the care log rollover, and the hub's care page reached through
 * reflection. Each test gets its own root under the temp folder. The constructor points
 * DORROLINSUITE_DATA_DIR and XDG_DATA_HOME into that root, and Dispose restores both variables and
 * deletes the tree. The hub test installs its own synchronization context and pumps it by hand, so
 * window continuations run on the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The care files live in DORROLINSUITE_DATA_DIR, and the temp cleaner reads LocalApplicationData
// (XDG_DATA_HOME here): both are process-wide.
[Collection("DORROLINSUITE_DATA_DIR")]
public class CareTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID-named root and no
    /// files are shared between tests.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "care-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before the
    /// test overwrote them. When Dispose passes back a null, the variable becomes unset again.
    /// </summary>
    readonly string savedData = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");
    readonly string savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    // Licence checks made while the hub runs go to a closed port of this machine.
    static CareTests() { WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true); }

    public CareTests()
    {
        // Creates local/Temp up front under the folder that XDG_DATA_HOME will point to, which is
        // where the cleaner test expects CareFiles.Temp to lie.
        Directory.CreateDirectory(Path.Combine(root, "local", "Temp"));
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", savedData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedXdg);
        // Only IOException is swallowed, so a file still in use leaves the tree behind without
        // failing the test; other exceptions, such as access denied, still surface.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Index 0 is the row's own label, so the tests read the second and third columns with 1 and 2.
    /// </summary>
    static string Cell(CareFiles.Entry e, int i) => e.SubItems[i].Text;

    [Fact]
    public void PcDoctorGivesRowsOfThisMachine()
    {
        List<CareFiles.Entry> rows = CareChecks.PcDoctor();
        // Every row must carry itself as Tag, have exactly three cells and be either OK or
        // Attention. The care page test later relies on Tag being a CareFiles.Entry.
        Assert.All(rows, r => { Assert.Same(r, r.Tag); Assert.Equal(3, r.SubItems.Count); Assert.Contains(r.Status, new[] { "OK", "Attention" }); });
        // First throws when no row exists for the root mount, which fails the test.
        CareFiles.Entry disk = rows.First(r => r.Text == "ไดรฟ์ /");
        Assert.StartsWith("ว่าง ", Cell(disk, 1));
        // The third column shows the same string as the entry's Remedy.
        Assert.Equal(Cell(disk, 2), disk.Remedy);
        // No thermal zone, battery or Windows Storage here: shown as absent.
        Assert.Equal("ไม่มีข้อมูล", Cell(rows.First(r => r.Text == "อุณหภูมิระบบ"), 1));
        Assert.Equal("Windows ไม่รายงานสถานะ", Cell(rows.First(r => r.Text == "SSD / HDD"), 2));
    }

    /// <summary>
    /// All bytes equal fill, so two files with the same size and fill are identical; this is how
    /// the duplicate pairs are built.
    /// </summary>
    static string Write(string path, int size, byte fill)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        return path;
    }

    [Fact]
    public void LargeAndDuplicateFilesAreListedButNotRecycled()
    {
        string folder = Path.Combine(root, "docs");
        // a.bin and sub/copy.bin are 1 MiB of byte 1 each, a duplicate pair in different folders.
        Write(Path.Combine(folder, "a.bin"), 1048576, 1);
        Write(Path.Combine(folder, "sub", "copy.bin"), 1048576, 1);
        // other.bin matches in size but not in content, so the same size alone must not mark it as
        // a duplicate.
        Write(Path.Combine(folder, "other.bin"), 1048576, 2);   // same size, other content
        Write(Path.Combine(folder, "small.bin"), 1000, 1);
        // SetLength gives a 100 MiB file without writing its bytes one by one, which is enough to
        // count as large.
        using (var big = File.Create(Path.Combine(folder, "big.iso"))) big.SetLength(104857600);
        var said = new List<string>();
        // The synchronous sink records each report before Scan returns. Progress<T> would post
        // reports through the synchronization context instead.
        CareFiles files = CareFiles.Scan(CancellationToken.None, folder, new SyncProgress(said));
        List<CareFiles.Entry> rows = CareFiles.Inspect(files, CancellationToken.None);
        // Names are sorted with big.iso first and the rest alphabetically. The index checks below
        // still rely on Inspect putting the large file before the pair.
        Assert.Equal(new[] { "big.iso", "a.bin", "copy.bin" }, rows.Select(r => r.Text).OrderBy(n => n == "big.iso" ? 0 : 1).ThenBy(n => n));
        Assert.Equal("ไฟล์ใหญ่", rows[0].Kind);
        // Both duplicates carry one shared kind text that starts with the duplicate marker, which
        // groups the pair.
        Assert.StartsWith("ซ้ำ • ", rows[1].Kind);
        Assert.Equal(rows[1].Kind, rows[2].Kind);
        Assert.All(rows, r => Assert.Equal("Attention", r.Status));
        Assert.Equal(2, said.Count);
        // Recycle must return false for every large or duplicate row, and a.bin must still exist,
        // so these rows are only listed.
        Assert.All(rows, r => Assert.False(CareFiles.Recycle(r)));
        Assert.True(File.Exists(Path.Combine(folder, "a.bin")));
    }

    sealed class SyncProgress : IProgress<string>
    {
        readonly List<string> said;
        public SyncProgress(List<string> s) { said = s; }
        public void Report(string value) { said.Add(value); }
    }

    /// <summary>
    /// Writes 10 bytes into the cleaner's Temp folder and sets the write and creation times the
    /// given number of days back, 8 by default.
    /// </summary>
    string OldTmp(string name, int days = 8)
    {
        string path = Write(Path.Combine(CareFiles.Temp, name), 10, 3);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-days));
        File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-days));
        return path;
    }

    [Fact]
    public void SmartCleanerRecyclesOnlyOldTmpFilesStillAsScanned()
    {
        Assert.StartsWith(root, CareFiles.Temp);
        string old = OldTmp("old.tmp"), changed = OldTmp("changed.tmp");
        // Only the two 8-day-old .tmp files may be listed. young.tmp is 3 days old, old.log has
        // another extension, and sub/deep.tmp is new and sits in a subfolder.
        OldTmp("young.tmp", 3);
        OldTmp("old.log");
        Write(Path.Combine(CareFiles.Temp, "sub", "deep.tmp"), 10, 3);
        // A null folder and a null progress sink give the temp cleaner's scan.
        List<CareFiles.Entry> rows = CareFiles.Inspect(CareFiles.Scan(CancellationToken.None, null, null), CancellationToken.None);
        Assert.Equal(new[] { "changed.tmp", "old.tmp" }, rows.Select(r => r.Text).OrderBy(n => n));
        Assert.All(rows, r => Assert.Equal("Action", r.Status));
        // Appending after the scan changes the file, so Recycle must refuse it. The untouched
        // old.tmp is recycled and then no longer exists.
        File.AppendAllText(changed, "x");
        Assert.False(CareFiles.Recycle(rows.First(r => r.Path == changed)));
        Assert.True(CareFiles.Recycle(rows.First(r => r.Path == old)));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(changed));
    }

    [Fact]
    public void WarrantyNoticeCountsDaysWhileAlertsAreOn()
    {
        // The warranty file is written directly, so the data folder it is expected to sit in is
        // created first.
        Directory.CreateDirectory(Path.Combine(root, "data"));
        File.WriteAllText(CareChecks.Warranty, DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"));
        // Without care-alerts.enabled the notice stays null, even five days before expiry.
        Assert.Null(CareChecks.WarrantyNotice());
        string alerts = Path.Combine(root, "data", "care-alerts.enabled");
        File.WriteAllText(alerts, "");
        // Once the alerts flag file exists, the notice is the remaining day count as text, 5 here.
        Assert.Equal("5", CareChecks.WarrantyNotice());
        var check = new CareChecks(); check.Reminders();
        // Reminders adds a row of label, short date and remaining-days text, and an alert that
        // starts with the warranty label.
        Assert.Equal(new[] { "ประกัน", DateTime.Today.AddDays(5).ToString("d"), "เหลือ 5 วัน" }, check.Rows.First(r => r[0] == "ประกัน"));
        Assert.Contains(check.Alerts, a => a.StartsWith("ประกัน: "));
        // The tray speaks up when the whole notice is an integer of 1 or less.
        foreach (int days in new[] { 1, 0, -2 })
        {
            File.WriteAllText(CareChecks.Warranty, DateTime.Today.AddDays(days).ToString("yyyy-MM-dd"));
            // Tomorrow gives 1, today gives 0 and two days ago gives -2, each parsed back from the
            // notice.
            Assert.True(int.TryParse(CareChecks.WarrantyNotice(), out int n) && n == days && n <= 1);
        }
        // This fixed date, written with a trailing newline, must give a null notice.
        File.WriteAllText(CareChecks.Warranty, "2030-01-01\n");
        Assert.Null(CareChecks.WarrantyNotice());
        File.Delete(alerts);
    }

    [Fact]
    public void WindowsRepairReachesTheElevatedRunOnlyForATechnician()
    {
        // Safe mode is not prepared here, and Prepare throws UnauthorizedAccessException for both
        // flag combinations, so the elevated run is never reached.
        Assert.False(WindowsRepairRunner.WillPrepareSafeMode());
        Assert.Throws<UnauthorizedAccessException>(() => WindowsRepairRunner.Prepare(null, false, false));
        Assert.Throws<UnauthorizedAccessException>(() => WindowsRepairRunner.Prepare(null, true, true));
        List<CareFiles.Entry> rows = CareChecks.WindowsRepair();
        // Exactly two rows in this order: SFC reports that no CBS.log was found, and the
        // pending-restart row is OK.
        Assert.Equal(new[] { "SFC", "รอเริ่มใหม่" }, rows.Select(r => r.Text));
        Assert.Equal("ไม่พบ CBS.log", Cell(rows[0], 1));
        Assert.Equal("OK", rows[1].Status);
    }

    [Fact]
    public void CareLogRollsOverPast256KB()
    {
        // care.log lies directly in the data folder.
        string log = Path.Combine(root, "data", "care.log");
        CareLog.Record("first", new IOException());
        Assert.Contains(" first IOException ", File.ReadAllText(log));
        // 256 KiB of filler pushes the log past its limit, so the next Record starts a fresh file
        // and keeps the old one as care.log.previous.
        File.AppendAllText(log, new string('x', 256 * 1024));
        CareLog.Record("second", null);
        // With a null exception, nothing follows the message except the newline; the first record
        // shows that a type name otherwise follows.
        Assert.EndsWith(" second " + Environment.NewLine, File.ReadAllText(log));
        Assert.Contains(" first ", File.ReadAllText(log + ".previous"));
    }

    /// <summary>
    /// Mono posts window continuations to the thread that first made a window; the test runs them
    /// on its own thread as it pumps.
    /// </summary>
    sealed class Loop : SynchronizationContext
    {
        /// <summary>
        /// Post only queues work. Run drains the queue on the calling thread and keeps going
        /// through items that are posted while it drains.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> work = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        public override void Post(SendOrPostCallback d, object state) { work.Enqueue(() => d(state)); }
        public void Run() { while (work.TryDequeue(out var next)) next(); }
    }
    /// <summary>
    /// Reads a private instance field by name; a wrong name or type throws and fails the test.
    /// </summary>
    static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    [Fact]
    public void CarePageListsChecksAndTicksFileRows()
    {
        var loop = new Loop();
        SynchronizationContext before = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(loop);
        try { CarePage(loop); }
        // Later tests on this thread must not post their continuations to a loop nobody runs.
        finally { SynchronizationContext.SetSynchronizationContext(before); }
    }

    void CarePage(Loop loop)
    {
        // pump drains posted continuations, processes window messages and sleeps 10 ms, for up to
        // 20 seconds. It then asserts the condition, so a timeout fails the test.
        Action<Func<bool>> pump = done => { var until = DateTime.Now.AddSeconds(20); while (!done() && DateTime.Now < until) { loop.Run(); Application.DoEvents(); Thread.Sleep(10); } Assert.True(done()); };
        string folder = Path.Combine(root, "docs");
        // Two 1 MiB files of byte 1 make one duplicate pair for the file check.
        Write(Path.Combine(folder, "a.bin"), 1048576, 1);
        Write(Path.Combine(folder, "b.bin"), 1048576, 1);
        using (var f = new SuiteHubForm())
        {
            f.Show();
            Get<Button>(f, "healthNav").PerformClick();
            // careBusy stays true while the checks that the health click started are running.
            pump(() => !Get<bool>(f, "careBusy"));
            var results = Get<CareResults>(f, "results");
            // Health rows have no checkboxes; only the file rows further down can be ticked.
            Assert.False(results.CheckBoxes);
            Assert.Contains(results.Items.Cast<ListViewItem>(), i => i.Text == "อุณหภูมิระบบ" && i.Tag is CareFiles.Entry);
            // Check is private, so it is invoked with the large/duplicate check name and the
            // folder to scan.
            typeof(SuiteHubForm).GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { "ไฟล์ใหญ่ / ซ้ำ", folder });
            pump(() => !Get<bool>(f, "careBusy"));
            Assert.True(results.CheckBoxes);
            Assert.Equal(new[] { "a.bin", "b.bin" }, results.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(n => n));
            results.Items[0].Checked = true;
            Assert.True(Get<Button>(f, "clean").Enabled);
            // One ticked 1048576-byte row enables clean, and the status line reports one file of
            // 1.00 MB.
            Assert.StartsWith("เลือก 1 ไฟล์ • 1.00 MB", Get<Label>(f, "careStatus").Text);
        }
    }
}
