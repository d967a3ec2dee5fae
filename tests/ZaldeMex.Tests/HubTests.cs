/*
 * Drives the hub window, its nested dialogs and its workspace through reflection, because most of
 * what these tests check is private. Get reads a field, and Call invokes the first method whose
 * name and argument count match, either on an instance or, when given a Type, statically. The
 * constructor points DORROLINSUITE_DATA_DIR at a fresh folder under the temp path, and Dispose
 * restores the old value and removes the folder, so settings saved in one test never reach
 * another. Asynchronous UI work is started inside Here and finished by Pump, which must run on the
 * same thread so the posted continuations are found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The hub as Main builds it: the window, its pages and the command-line operations. Licence
/// checks made while these tests run go through a proxy on a closed port of this machine, so they
/// fail as offline and never leave it.
/// </summary>
[Collection("DORROLINSUITE_DATA_DIR")]
public class HubTests : IDisposable
{
    /// <summary>
    /// Covers private, protected and public members, both instance and static, so one lookup finds
    /// a member whatever its access; Get and Call use it for fields and methods alike.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder; the "N"
    /// format writes the GUID without dashes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "hub-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the value from before
    /// the constructor overwrites it.
    /// </summary>
    readonly string previous = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");

    /// <summary>
    /// A static constructor runs once per process, so the proxy stays in place for every later test
    /// as well; Dispose does not reset it.
    /// </summary>
    static HubTests() { WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9", true); }
    public HubTests() { Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", root); }
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", previous);
        // Deletion errors are swallowed, for example when a file in the folder is still open, so
        // cleanup alone never fails a test.
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// A missing field name gives a null FieldInfo and so a NullReferenceException here. Private
    /// fields declared on a base class are not found through the runtime type.
    /// </summary>
    static object Get(object o, string name) { return (o as Type ?? o.GetType()).GetField(name, Any).GetValue(o is Type ? null : o); }
    static object Call(object o, string name, params object[] args)
    {
        var type = o as Type ?? o.GetType();
        // Overloads are told apart only by parameter count, and the first match in reflection
        // order wins.
        return type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o is Type ? null : o, args);
    }
    /// <summary>
    /// Mono posts every window's continuations to the thread that first made a window, so a test
    /// that awaits UI work runs its continuations here, on the test's own thread, as Pump goes.
    /// </summary>
    sealed class Loop : SynchronizationContext
    {
        /// <summary>
        /// The queue is concurrent because Post can be called from any thread, while Run is called
        /// only from the thread that pumps.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<Action> work = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        /// <summary>
        /// Post only queues the callback; nothing runs until the owning thread calls Run, which
        /// keeps continuations on the test thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { work.Enqueue(() => d(state)); }
        /// <summary>
        /// Work posted while the queue is draining is picked up in the same call, because the loop
        /// keeps dequeuing until the queue is empty.
        /// </summary>
        public void Run() { while (work.TryDequeue(out var next)) next(); }
    }
    /// <summary>
    /// There is one Loop per thread, so Here and Pump called on the same test thread share it, and
    /// parallel test threads never drain each other's work.
    /// </summary>
    static readonly ThreadLocal<Loop> loop = new ThreadLocal<Loop>(() => new Loop());
    static T Here<T>(Func<T> start)
    {
        // The Loop is the current context only while start runs, so awaits inside start capture
        // it; the finally restores the caller's context even when start throws.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(loop.Value);
        try { return start(); } finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }
    static void Pump(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(20);
        // Each round runs queued continuations, then lets Windows Forms handle pending messages,
        // then sleeps 10 ms, until the deadline 20 seconds after entry.
        while (!done() && DateTime.Now < until) { loop.Value.Run(); Application.DoEvents(); Thread.Sleep(10); }
        // done is checked once more after the loop, so a timeout shows up as a failed assertion
        // instead of a silent return.
        Assert.True(done());
    }
    /// <summary>
    /// Control.Visible reads false when any parent is hidden, so a page counts as shown only if
    /// every container above it is also visible.
    /// </summary>
    static bool Shown(object control) { return ((Control)control).Visible; }

    /// <summary>
    /// What Main does before Application.Run.
    /// </summary>
    static SuiteHubForm Start(bool background = false)
    {
        var f = new SuiteHubForm();
        // Tests pass the default of false, and SetupTray runs before Show, in the same order as
        // Main.
        Call(f, "SetupTray", background);
        f.Show();
        // Lets messages queued by Show be handled before the test reads the window's state.
        Application.DoEvents();
        return f;
    }

    [Fact]
    public void StartShowsTheOverviewWithTheFiveModulesAndTheManagerOnTheRail()
    {
        using var f = Start();
        // The rail holds five module entries; the manager is kept in its own field, outside this
        // array.
        Assert.Equal(5, ((Array)Get(f, "navItems")).Length);
        Assert.NotNull(Get(f, "managerNav"));
        Assert.NotNull(Get(f, "usage"));
        Assert.True(Shown(Get(f, "overview")));
        Assert.False(Shown(Get(f, "workspace")));
        Assert.True(f.Visible);
    }

    /// <summary>
    /// The tray menu that SetupTray hands to the form's Disposed handler.
    /// </summary>
    static ContextMenuStrip Tray(Form f)
    {
        // Reads Component's protected event list and its static Disposed key, then scans each
        // handler's target for a ContextMenuStrip field. A static handler has a null target and is
        // skipped, and null is returned when no field holds a menu.
        var events = (EventHandlerList)typeof(Component).GetProperty("Events", Any).GetValue(f);
        foreach (var handler in events[typeof(Component).GetField("EventDisposed", Any).GetValue(null)].GetInvocationList())
            foreach (var field in handler.Target?.GetType().GetFields(Any) ?? new FieldInfo[0])
                if (field.GetValue(handler.Target) is ContextMenuStrip menu) return menu;
        return null;
    }

    [Fact]
    public void TrayOpensTheCarePageRestoresFollowsStartWithWindowsAndExits()
    {
        // The real start-with-Windows setting is saved so the finally block can restore it after
        // the toggle below.
        bool before = SuiteUpdate.ConfirmedStarting();
        var f = Start();
        try
        {
            var menu = Tray(f);
            var items = menu.Items.Cast<ToolStripItem>().ToArray();
            f.Hide();
            // Item 0 must bring the hidden window back and open the care page; item 1 must only
            // bring the window back.
            items[0].PerformClick();
            Assert.True(f.Visible);
            Assert.True(Shown(Get(f, "care")));
            f.Hide();
            items[1].PerformClick();
            Assert.True(f.Visible);
            var startup = (ToolStripMenuItem)items[3];
            // OnOpening is raised by hand, as opening the menu would raise it, so the check mark
            // is refreshed from the saved setting before it is read.
            Call(menu, "OnOpening", new CancelEventArgs());
            Assert.Equal(before, startup.Checked);
            // Clicking the startup item flips the setting; the next OnOpening must show the
            // flipped value, and ConfirmedStarting must read it back.
            startup.PerformClick();
            Call(menu, "OnOpening", new CancelEventArgs());
            Assert.Equal(!before, startup.Checked);
            Assert.Equal(!before, SuiteUpdate.ConfirmedStarting());
            // Item 4 exits and must dispose the form; the finally disposes it again and restores
            // the startup setting.
            items[4].PerformClick();
            Assert.True(f.IsDisposed);
        }
        finally { SuiteUpdate.SetConfirmedStarting(before); f.Dispose(); }
    }

    [Fact]
    public void SecondStartReturnsAtOnce()
    {
        // Another thread takes the hub's session-local named mutex and holds it until released,
        // standing in for a hub that is already running. A mutex must be released by the thread
        // that owns it, which is why a separate thread is used.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var owner = new Thread(() =>
        {
            using var mutex = new Mutex(false, @"Local\DorrolinSuiteHub");
            mutex.WaitOne(); held.Set(); release.Wait(); mutex.ReleaseMutex();
        });
        owner.Start();
        held.Wait();
        // The finally lets the owner thread release the mutex and exit even if Main hangs or the
        // assertion fails.
        try
        {
            // The cast keeps the empty array as Main's single argument instead of spreading it
            // into Call's params. Main must return within 10 seconds while another thread holds
            // the mutex.
            var second = Task.Run(() => Call(typeof(SuiteHubForm), "Main", (object)new string[0]));
            Assert.True(second.Wait(10000));
        }
        finally { release.Set(); owner.Join(); }
    }

    [Fact]
    public void StartingWithWindowsIsReadBack()
    {
        bool before = SuiteUpdate.ConfirmedStarting();
        try
        {
            // The setting is written true and then false, so both directions are read back
            // whatever the machine's own setting was.
            SuiteUpdate.SetConfirmedStarting(true);
            Assert.True(SuiteUpdate.ConfirmedStarting());
            SuiteUpdate.SetConfirmedStarting(false);
            Assert.False(SuiteUpdate.ConfirmedStarting());
        }
        finally { SuiteUpdate.SetConfirmedStarting(before); }
    }

    [Fact]
    public void RailOpensEachModuleInPreviewTheManagerAndBackToTheOverview()
    {
        using var f = Start();
        var modules = (SuiteModuleInfo[])Get(f, "modules");
        var workspace = Get(f, "workspace");
        for (int i = 0; i < modules.Length; i++)
        {
            Call(f, "SelectModule", i);
            // Selecting a module fills the workspace's details asynchronously, so the test pumps
            // until they appear before checking which module is current.
            Pump(() => Get(workspace, "details") != null);
            Assert.Same(modules[i], Get(workspace, "current"));
            Assert.True(Shown(workspace));
            Assert.False(Shown(Get(f, "overview")));
        }
        // Opening the manager hides the workspace, and ShowOverview in turn hides the manager.
        Call(f, "ShowManager");
        Assert.True(Shown(Get(f, "manager")));
        Assert.False(Shown(workspace));
        Call(f, "ShowOverview");
        Assert.True(Shown(Get(f, "overview")));
        Assert.False(Shown(Get(f, "manager")));
    }

    [Fact]
    public void OverviewQuickToolsGoWhereTheySay()
    {
        using var f = Start();
        var quick = (Button[])Get(Get(f, "overview"), "quick");
        var modules = (SuiteModuleInfo[])Get(f, "modules");
        // Quick tool 0 opens the care page on its cleaner check. careHome returns to the overview
        // before each following button, because the quick buttons sit on the overview.
        quick[0].PerformClick();
        Assert.True(Shown(Get(f, "care")));
        Assert.Equal("Smart Cleaner", Get(f, "currentCheck"));
        var home = (Button)Get(f, "careHome");
        home.PerformClick();
        // Tool 2 opens module 1 and tool 3 opens module 4 in the workspace; tool 1 is not
        // exercised.
        quick[2].PerformClick();
        Assert.False(Shown(Get(f, "care")));
        Assert.Same(modules[1], Get(Get(f, "workspace"), "current"));
        home.PerformClick();
        quick[3].PerformClick();
        Assert.Same(modules[4], Get(Get(f, "workspace"), "current"));
        home.PerformClick();
        ((Button)Get(Get(f, "overview"), "license")).PerformClick();
        // The overview's licence button must open the preferences page with licensesPage set.
        Assert.True(Shown(Get(f, "preferences")));
        Assert.True((bool)Get(f, "licensesPage"));
    }

    [Fact]
    public void ToolsMenuOfALockedModuleOnlyDescribesTheTool()
    {
        using var f = Start();
        var workspace = Get(f, "workspace");
        // Each pair is a module index and a tool command; for every pair, the workspace's state
        // label must show the same preview notice.
        foreach (var (index, command) in new[] { (4, "usbsettings"), (4, "logs"), (4, "dangerous-usb"), (4, "usb-ports"), (1, "report"), (3, "unshare") })
        {
            Call(f, "SelectModule", index);
            Call(workspace, "Command", command, "เครื่องมือ");
            Assert.Equal("ตัวอย่าง · เครื่องมือ ใช้กับเครื่องจริงหลังปลดล็อก", ((Label)Get(workspace, "state")).Text);
        }
    }

    [Fact]
    public void UnlockDialogRefusesAnEmptyKeyAndAKeyTheShopCannotConfirm()
    {
        // Module 1 of the default set; nothing in this test unlocks it, so it must still be locked
        // at the end.
        var module = SuiteLicenseChecker.CreateDefaultModules()[1];
        var type = typeof(SuiteHubForm).GetNestedType("KeyUnlockDialog", Any);
        // The constructor is non-public, so CreateInstance is given the binding flags; its
        // arguments are the module, the light palette, a key string and null.
        using var dialog = (Form)Activator.CreateInstance(type, Any, null, new object[] { module, SuiteHubForm.HubTheme.Palette(false), "KS-TEST-TEST-TEST", null }, null);
        dialog.Show();
        var feedback = (Label)Get(dialog, "feedbackLbl");
        // The call is started inside Here so its continuations queue on this thread's Loop, then
        // pumped until the task completes; with the key box empty, the feedback must be the
        // empty-key message.
        var empty = Here(() => (Task)Call(dialog, "DoActivateAsync"));
        Pump(() => empty.IsCompleted);
        Assert.Equal("กรุณากรอกคีย์ปลดล็อกก่อนครับ", feedback.Text);
        ((TextBox)Get(dialog, "keyInput")).Text = "ABCD-EFGH-JKLM-NPQR";
        var keyed = Here(() => (Task)Call(dialog, "DoActivateAsync"));
        Pump(() => keyed.IsCompleted);
        Assert.False(module.Unlocked);
        Assert.False(SuiteLicenseChecker.HasSignedLicense(module.ProductId));
        Assert.Equal(module.StatusText, feedback.Text);
        Assert.NotEqual("กำลังตรวจสิทธิ์…", feedback.Text);
    }

    [Fact]
    public void NightModeIsSavedAndReadAtTheNextStart()
    {
        using (var f = Start())
        {
            Call(f, "ShowPreferences", true);
            Assert.True(Shown(Get(f, "preferences")));
            var modes = (Button[])Get(f, "modeButtons");
            // The mode buttons are told apart by their Tag; exactly one must carry "dark", or
            // Single throws.
            modes.Single(b => (string)b.Tag == "dark").PerformClick();
            Assert.True(((SuiteHubForm.HubTheme)Get(f, "theme")).IsDark);
            var toast = (Label)Get(f, "toast");
            Assert.True(toast.Visible && toast.Text.Length > 0);
        }
        // A second form, never started, reads the saved mode from the same data folder, since
        // DORROLINSUITE_DATA_DIR is still set.
        using (var again = new SuiteHubForm())
        {
            Assert.True(((SuiteHubForm.HubTheme)Get(again, "theme")).IsDark);
            Assert.Equal("dark", Get(again, "themeMode"));
        }
    }

    [Fact]
    public void CarePageOpensFromTheRailAndLeavesForTheOverview()
    {
        using var f = Start();
        ((Button)Get(f, "healthNav")).PerformClick();
        // The health button on the rail opens the care page on its doctor check.
        Assert.True(Shown(Get(f, "care")));
        Assert.Equal("PC Doctor", Get(f, "currentCheck"));
        Call(f, "ShowOverview");
        Assert.False(Shown(Get(f, "care")));
        Assert.True(Shown(Get(f, "overview")));
    }

    /// <summary>
    /// params gathers every value after the first, so the first value is the exit code RunOperation
    /// must return and the remaining strings form the command line.
    /// </summary>
    [Theory]
    [InlineData(6, "--startup", "enable", "eA==", "not-a-token")]
    [InlineData(6, "--startup", "enable", "eA==")]
    [InlineData(2, "--tool", "printer-doctor", "eA==")]
    [InlineData(2, "--status", "printer-doctor", "eA==", "t")]
    [InlineData(6, "--tool", "no-such-product", "eA==", "t")]
    [InlineData(6, "--operation", "printer-doctor", "eA==", "not-a-token")]
    public void RunOperationRefusesBadArgumentsAndTokens(int code, params string[] args)
    {
        // The cast passes the whole array as RunOperation's single argument, and the boxed int
        // result is compared with the expected code.
        Assert.Equal(code, Call(typeof(SuiteHubForm), "RunOperation", (object)args));
    }

    [Fact]
    public void ElevationNeedsASignedLicence()
    {
        // A base64 envelope holding a payload and a signature that must fail verification.
        string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"payload\":\"e30=\",\"sig\":\"AAAA\"}"));
        Assert.False(ElevatedAction.Check("printer-doctor", unsigned));
        // Text that is not base64 is refused as well, and Start must throw
        // InvalidOperationException for the same product.
        Assert.False(ElevatedAction.Check("printer-doctor", "%%%"));
        Assert.Throws<InvalidOperationException>(() => ElevatedAction.Start("printer-doctor", "--tool printer-doctor eA=="));
        // Code 6, which RunOperation returns above for refused tokens, maps to the failed-check
        // message.
        Assert.Equal("ตรวจสิทธิ์ใช้งานไม่ผ่าน", ElevatedAction.Result(6, "repair"));
    }

    [Fact]
    public void ElevatedRequestsStartZaldeMexWhicheverProgramAsks()
    {
        // The test host stands where PrinterDoctor.exe would: another program of the suite.
        Assert.NotEqual("ZaldeMex.exe", Path.GetFileName(Application.ExecutablePath));
        // The test host is not the hub, yet Program must still name the hub's executable, and that
        // file must exist next to the tests.
        Assert.Equal("ZaldeMex.exe", Path.GetFileName(ElevatedAction.Program));
        Assert.True(File.Exists(ElevatedAction.Program));
    }

    [Fact]
    public void UnlockedCountCountsTheModulesAndTheStartupToolButNotTheSuite()
    {
        // The form is never started, because UnlockedCount needs only the module objects: module 4
        // plus the startup tool gives 2, and the suite entry is left out.
        using var f = new SuiteHubForm();
        ((SuiteModuleInfo[])Get(f, "modules"))[4].Unlocked = true;
        ((SuiteModuleInfo)Get(f, "startupTool")).Unlocked = true;
        ((SuiteModuleInfo)Get(f, "suite")).Unlocked = true;
        Assert.Equal(2, f.UnlockedCount());
    }

    [Fact]
    public void WatcherReportsOnlyChangedShares()
    {
        var workspace = typeof(SuiteHubForm).GetNestedType("ModuleWorkspace", Any);
        var folders = new List<LanFolderItem> { new LanFolderItem { ShareName = "Docs", LocalPath = @"C:\Docs" } };
        var now = new List<LanFolderItem> { new LanFolderItem { ShareName = "Docs", LocalPath = @"C:\Docs" }, new LanFolderItem { ShareName = "Forms", LocalPath = @"C:\Forms" }, };
        // With no earlier list nothing is pending, so the first look reports no change.
        Assert.Empty((IList)Call(workspace, "PendingFiles", null, now));
        // Only the share missing from the earlier list is pending.
        Assert.Equal(new[] { "Forms" }, ((List<LanFolderItem>)Call(workspace, "PendingFiles", folders, now)).Select(x => x.ShareName));
        // Changing an existing share's path makes it pending too, so both shares count.
        now[0].LocalPath = @"D:\Docs";
        Assert.Equal(2, ((IList)Call(workspace, "PendingFiles", folders, now)).Count);
        var printers = new List<PrinterQueueManager.ShareablePrinterInfo> { new PrinterQueueManager.ShareablePrinterInfo { Name = "Office" }, new PrinterQueueManager.ShareablePrinterInfo { Name = "Receipt", Shared = true } };
        var shared = new List<PrinterQueueManager.ShareablePrinterInfo> { new PrinterQueueManager.ShareablePrinterInfo { Name = "Office", Shared = true }, new PrinterQueueManager.ShareablePrinterInfo { Name = "Receipt", Shared = true } };
        Assert.Empty((IList)Call(workspace, "PendingShares", null, shared));
        // Office went from unshared to shared and is reported; Receipt was shared in both lists
        // and is not.
        Assert.Equal(new[] { "Office" }, ((List<PrinterQueueManager.ShareablePrinterInfo>)Call(workspace, "PendingShares", printers, shared)).Select(x => x.Name));
    }
}
