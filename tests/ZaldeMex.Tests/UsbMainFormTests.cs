/*
 * Tests the USB protection window by hosting a live MainForm as a child of a plain Form and
 * reaching its private fields and handlers through reflection, with each test's data directory
 * pointed at a fresh temp folder that holds a seeded fake drive. Modal prompts are answered
 * through static shared state: Answer queues steps, and a WinForms timer running Watch gives each
 * newly seen modal form the next step. A prompt that cannot be answered is closed by GiveUp, which
 * stores a message; Check throws it after each Window.Call and in Dispose. xUnit does not run
 * tests of the same collection in parallel, so that static state is not used by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using UsbGuard;
using Xunit;

/// <summary>
/// The USB Drive Protection window, built live as the hub builds it after a successful licence
/// check (the window's own gate still reads locked here), hosted inside a form, and driven through
/// its own handlers. Modal prompts (CareDialog, file and folder pickers, message boxes) are
/// answered from a timer that ticks inside their modal loop.
/// </summary>
[Collection("DORROLINSUITE_DATA_DIR")]
public class UsbMainFormTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder; the "N" format
    /// gives 32 hex digits with no dashes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "usbui-" + Guid.NewGuid().ToString("N"));
    readonly string drive;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the constructor overwrites it, and Dispose can put that value back.
    /// </summary>
    readonly string previous = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");

    public UsbMainFormTests()
    {
        drive = Path.Combine(root, "drive");
        Directory.CreateDirectory(drive);
        // The windows built in a test read and write their saved data under this folder, so the
        // whole root can be deleted at the end and nothing carries over to the next test.
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "data"));
        // These three files give the scans known results: the autorun file is flagged as malicious
        // and quarantined, the double-named executable raises a double-extension finding, and
        // notes.txt stays on the drive.
        File.WriteAllText(Path.Combine(drive, "autorun.inf"), "[autorun]\r\nopen=setup.exe\r\n");
        File.WriteAllText(Path.Combine(drive, "notes.txt"), "meeting notes");
        File.WriteAllBytes(Path.Combine(drive, "invoice.pdf.exe"), Encoding.ASCII.GetBytes("MZ\x90\0 invoice"));
    }

    public void Dispose()
    {
        // The timer is stopped first so that no late tick answers a prompt in another test. The
        // queue and maps are static, so they must be emptied here.
        if (watch != null) { watch.Dispose(); watch = null; }
        pending.Clear();
        seen.Clear();
        log.Clear();
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", previous);
        // Language and dark mode are static settings, and the language and theme tests change
        // them. Resetting them to Thai and light mode gives every test the same starting state.
        I18n.SetLanguage("th");
        UiTheme.DarkMode = false;
        try { Directory.Delete(root, true); } catch { }
        // Check runs after cleanup, so a prompt that got stuck in this test still fails it while
        // the temp folder is removed anyway.
        Check();
    }

    // ---- harness ----

    sealed class Window : IDisposable
    {
        internal readonly Form Host = new Form { ClientSize = new System.Drawing.Size(1100, 740) };
        internal readonly MainForm Form;
        internal readonly VirusTotalClient Vt = new VirusTotalClient();
        internal readonly ThreatDatabase Db = new ThreatDatabase();
        internal readonly QuarantineVault Vault = new QuarantineVault();

        internal Window()
        {
            Form = new MainForm(Db, Vault, new ScanOrchestrator(Db, Vault, Vt), new UsbMonitorAndRepair(), new ThreatDbUpdater(Db));
            Form.TopLevel = false;
            Form.FormBorderStyle = FormBorderStyle.None;
            Form.Dock = DockStyle.Fill;
            Host.Controls.Add(Form);
            Host.Show();
            Form.Show();
            // Pumping messages once lets the Show and Load work run before any test reads the
            // window's state.
            Application.DoEvents();
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field surfaces as a
        /// NullReferenceException and not as a false assertion.
        /// </summary>
        internal T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); }
        internal void Call(string method, params object[] args)
        {
            var m = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // A handler that takes two parameters and is called with no args gets (null,
            // EventArgs.Empty) as its sender and event data. Calls such as
            // ("ExportLogsInteractive", "csv") pass their args unchanged. Exceptions from the
            // target arrive wrapped in TargetInvocationException.
            m.Invoke(Form, m.GetParameters().Length == 2 && args.Length == 0 ? new object[] { null, EventArgs.Empty } : args);
            Check();
        }
        /// <summary>
        /// Calling the protected OnClick raises Click and runs the button's handlers directly,
        /// without the focus and selection path of a user click.
        /// </summary>
        internal void Click(string button) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Get<Button>(button), new object[] { EventArgs.Empty }); }
        internal ListView List(string field) { return Get<ListView>(field); }
        internal void Select(string list, Func<ListViewItem, bool> which)
        {
            var lv = List(list);
            // Clearing the selection first leaves exactly one selected item, the first match;
            // First throws if no item matches.
            lv.SelectedItems.Clear();
            lv.Items.Cast<ListViewItem>().First(which).Selected = true;
        }

        /// <summary>Picks the folder in the window's folder picker and waits for the scan to end.</summary>
        internal void ScanFolder(string folder)
        {
            // The folder picker opens modally inside the handler and blocks it, so its answer must
            // be queued before the call.
            Answer(PickFolder(folder));
            Call("OnPickFolderClick");
            // The scan ends asynchronously. Waiting for both the disabled Cancel button and the
            // full progress bar keeps the test from reading results from a scan that is only
            // partly done.
            Pump(() => !Get<Button>("_btnCancelScan").Enabled && Get<ModernProgressBar>("_scanProgress").Value == 100);
        }

        /// <summary>
        /// SubItems[0] is the item's own Text, so index 0 is the first column; for example, column
        /// 1 of _lvScanResults holds the file paths.
        /// </summary>
        internal string[] Column(string list, int index) { return List(list).Items.Cast<ListViewItem>().Select(i => i.SubItems[index].Text).ToArray(); }

        /// <summary>
        /// Disposing the host also disposes the MainForm, which is one of its child controls.
        /// </summary>
        public void Dispose() { Vt.Stop(); Host.Dispose(); }
    }

    static void Pump(Func<bool> done)
    {
        // Waits up to 30 seconds, pumping messages every 15 ms so that UI-thread callbacks and
        // timers keep running, and throws TimeoutException if the condition never holds.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Answers the next modal dialogs in order and returns the texts each one showed. One timer per test ticks
    /// inside the modal loops; each answer runs after its tick, so the timer also ticks in a prompt the answer
    /// opens. A prompt still open 10 s after it showed (unanswered, or its answer threw or left it open) is
    /// cancelled, and the test fails with its text instead of hanging.
    /// </summary>
    static List<string> Answer(params Action<Form>[] steps)
    {
        // Every step queued by one call shares this list, so shown[i] is the title and control
        // texts of the i-th prompt those steps answered.
        var shown = new List<string>();
        foreach (var step in steps) pending.Enqueue(Tuple.Create(step, shown));
        // The timer is made once and reused until Dispose. A WinForms timer ticks through the
        // message queue, so it keeps firing inside a modal dialog's own message loop.
        if (watch == null) { watch = new System.Windows.Forms.Timer { Interval = 60 }; watch.Tick += Watch; watch.Start(); }
        return shown;
    }

    static System.Windows.Forms.Timer watch;
    static readonly Queue<Tuple<Action<Form>, List<string>>> pending = new Queue<Tuple<Action<Form>, List<string>>>();
    static readonly Dictionary<Form, DateTime> seen = new Dictionary<Form, DateTime>();
    static readonly List<string> log = new List<string>();
    static string stuck;

    static void Watch(object sender, EventArgs e)
    {
        // The open forms are copied with ToList because answering or closing a form changes
        // Application.OpenForms during the loop. Forms owned by another thread are skipped.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible && !x.InvokeRequired).ToList())
        {
            DateTime since;
            // A form that has already been seen is only checked against the 10-second limit and is
            // never given a second answer.
            if (seen.TryGetValue(f, out since))
            {
                if (DateTime.UtcNow - since > TimeSpan.FromSeconds(10)) GiveUp(f, "was still open after 10 s");
                continue;
            }
            seen[f] = DateTime.UtcNow;
            // Every new prompt is logged, even when no answer is waiting, so an unexpected dialog
            // shows up in the failure message.
            log.Add("[" + Describe(f) + "]");
            if (pending.Count == 0) continue;
            var next = pending.Dequeue();
            // The text is captured before the answer runs, while the prompt still shows its
            // content.
            next.Item2.Add(f.Text + "\n" + Texts(f));
            // BeginInvoke lets this tick return before the answer runs. If the answer opens
            // another prompt, the timer can then tick inside that prompt's loop as well; any
            // exception thrown by the step is turned into a GiveUp.
            f.BeginInvoke(new Action(() => { try { next.Item1(f); } catch (Exception ex) { GiveUp(f, "could not be answered: " + ex.Message); } }));
        }
    }

    static void GiveUp(Form f, string why)
    {
        // Only the first failure is kept. Setting Cancel and closing the form ends its modal loop,
        // so the blocked call returns and the test can go on to fail.
        stuck = stuck ?? "Modal prompt '" + f.Text + "' " + why + "; prompts shown: " + string.Join(" ", log);
        f.DialogResult = DialogResult.Cancel;
        f.Close();
    }

    static string Describe(Form f)
    {
        // If the form type has a private msgbox_text field, its value describes the prompt;
        // otherwise the form's non-empty control texts are joined with spaces.
        var box = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        return f.Text + ": " + (box != null ? box.GetValue(f) : string.Join(" ", Texts(f).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)));
    }

    static void Check()
    {
        // The stored message is cleared before it is thrown, so a later Check does not report the
        // same failure again.
        string why = stuck;
        stuck = null;
        if (why != null) throw new Xunit.Sdk.XunitException(why);
    }

    /// <summary>
    /// Walks the control tree depth first, writing each control's text followed by the texts of its
    /// children, one per line.
    /// </summary>
    static string Texts(Control c) { return string.Join("\n", c.Controls.Cast<Control>().Select(x => x.Text + "\n" + Texts(x))); }
    static readonly Action<Form> Ok = f => f.DialogResult = DialogResult.OK;
    static readonly Action<Form> Cancel = f => f.DialogResult = DialogResult.Cancel;
    /// <summary>
    /// Searches all nested controls for the first button whose text matches exactly; if none
    /// matches, First throws and Watch reports it through GiveUp.
    /// </summary>
    static Action<Form> Press(string text) { return f => Controls(f).OfType<Button>().First(b => b.Text == text).PerformClick(); }
    static IEnumerable<Control> Controls(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x))); }
    /// <summary>
    /// Reads the modal form's private owner field to reach the dialog component that opened it,
    /// such as a FolderBrowserDialog.
    /// </summary>
    static object Dialog(Form f) { return f.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f); }
    static Action<Form> PickFolder(string path) { return f => { ((FolderBrowserDialog)Dialog(f)).SelectedPath = path; Press("OK")(f); }; }
    static Action<Form> FileName(string path, string button)
    {
        return f =>
        {
            // Mono's dialog refuses a name while the folder it shows is missing (a remembered folder since
            // deleted, or no Desktop): show the file's own folder first.
            var view = typeof(FileDialog).GetField("mwfFileView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Dialog(f));
            view.GetType().GetMethod("ChangeDirectory", new[] { typeof(object), typeof(string), typeof(string) }).Invoke(view, new object[] { null, Path.GetDirectoryName(path), null });
            // The file-name box is the editable combo box whose exact type is ComboBox; the
            // exact-type check excludes derived combo boxes.
            f.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Press(button)(f);
        };
    }

    // ---- jobs ----

    [Fact]
    public void PreviewOpensWithSamplePagesAndEveryActionLocked()
    {
        // CreatePreview is static and takes no arguments. It returns a window filled with sample
        // rows and no live services.
        using (var form = (MainForm)typeof(MainForm).GetMethod("CreatePreview", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null))
        {
            form.Show();
            Application.DoEvents();
            Assert.Equal(2, ((ListView)Field(form, "_lvScanResults")).Items.Count);
            Assert.Equal("sample.tmp", ((ListView)Field(form, "_lvVault")).Items[0].Text);
            Assert.Single(((ListView)Field(form, "_lvLogs")).Items);
            Assert.False(form.AreGatedActionsEnabled());
            Assert.False(((Button)Field(form, "_btnVaultRestore")).Enabled);
            Assert.False(((Control)Field(form, "_licenseBanner")).Visible);
            // Section 3 is the vault page, and the tests below use section 4 for the logs page.
            form.SwitchSection(3);
            Assert.True(((Control)Field(form, "_lvVault")).Visible);
        }
    }

    /// <summary>
    /// Reads private fields on a MainForm that is not wrapped in Window, as the preview is.
    /// </summary>
    static object Field(MainForm form, string name) { return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form); }

    [Fact]
    public void LiveWindowWithoutLicenceLocksScanningButKeepsVaultAndLogs()
    {
        using (var w = new Window())
        {
            // A Window is built without any licence, so the locked banner is expected.
            Assert.True(w.Get<Control>("_licenseBanner").Visible);
            Assert.False(w.Form.AreGatedActionsEnabled());
            Assert.True(w.Form.IsQuarantineViewAccessible());
            Assert.True(w.Form.IsLogsViewAccessible());
            // The USB list comes from WMI, which this machine lacks: the dashboard shows its placeholder.
            Assert.Equal(I18n.T("dash.no_usb"), w.Get<ListBox>("_lstDashUsb").Items[0]);
            Assert.Empty(w.List("_lvUsbDrives").Items);
        }
    }

    [Fact]
    public void LockedWindowAnswersDropAndQuickScanWithTheLicenceInfo()
    {
        using (var w = new Window())
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { drive });
            // Each of the two locked actions answers with one prompt, and both are dismissed with
            // OK. The checks after the calls show that nothing was scanned, quarantined or logged.
            var shown = Answer(Ok, Ok);
            w.Call("OnFormDragDrop", w.Form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            w.Call("OnQuickScanClick");
            Assert.Equal(2, shown.Count);
            Assert.Empty(w.List("_lvScanResults").Items);
            Assert.True(File.Exists(Path.Combine(drive, "autorun.inf")));
            Assert.Empty(new ScanOrchestrator(null, null, null).LoadLogs());
        }
    }

    [Fact]
    public void ManualFolderScanListsResultsAndQuarantinesTheSelectedRow()
    {
        using (var w = new Window())
        {
            w.ScanFolder(drive);
            // The status counts the three seeded files.
            Assert.Equal(I18n.Tf("scan.done", 3, 1, 1, 1), w.Get<Label>("_lblScanStatus").Text);
            var files = w.Column("_lvScanResults", 1);
            Assert.Equal(3, files.Length);
            int autorun = Array.FindIndex(files, f => f.EndsWith("autorun.inf"));
            Assert.Equal(I18n.T("verdict.malicious"), w.List("_lvScanResults").Items[autorun].Text);
            // The autorun file is quarantined during the scan without being selected, because
            // auto-quarantine is on by default.
            Assert.Equal("Quarantined", w.Column("_lvScanResults", 2)[autorun]);
            Assert.False(File.Exists(Path.Combine(drive, "autorun.inf")));

            w.Select("_lvScanResults", i => i.SubItems[1].Text.EndsWith("invoice.pdf.exe"));
            // Joining the detail text with the rule IDs of the row's Tag lets the check pass
            // whether the ID appears in the text or only in the findings.
            Assert.Contains("USB.DoubleExtension", w.Get<TextBox>("_txtEvidenceDetail").Text + string.Join(" ", ((FileScanResult)w.List("_lvScanResults").SelectedItems[0].Tag).Findings.Select(f => f.RuleId)));
            Assert.Contains("Double extension", w.Get<TextBox>("_txtEvidenceDetail").Text);
            w.Call("OnQuarantineSelectedClick");
            Assert.False(File.Exists(Path.Combine(drive, "invoice.pdf.exe")));
            Assert.Equal("Quarantined", w.List("_lvScanResults").SelectedItems[0].SubItems[2].Text);
            // The vault now holds two entries: the autorun file from the scan and the file
            // quarantined by hand.
            Assert.Equal(2, w.List("_lvVault").Items.Count);
            Assert.True(File.Exists(Path.Combine(drive, "notes.txt")));
        }
    }

    [Fact]
    public void VaultPageRestoresAndDeletesAfterConfirmation()
    {
        using (var w = new Window())
        {
            w.ScanFolder(drive);
            w.Form.SwitchSection(3);
            Assert.Equal(new[] { "autorun.inf" }, w.Column("_lvVault", 0));
            w.Select("_lvVault", i => true);
            w.Click("_btnVaultRestore");
            Assert.True(File.Exists(Path.Combine(drive, "autorun.inf")));
            Assert.Empty(w.List("_lvVault").Items);

            // The restore put autorun.inf back on the drive, so a new scan quarantines it again
            // and gives the delete tests an entry to work on.
            w.ScanFolder(drive);
            w.Form.SwitchSection(3);
            w.Select("_lvVault", i => true);
            // Cancel on the confirmation must leave the vault entry in place; asked[0] holds that
            // confirmation's text.
            var asked = Answer(Cancel);
            w.Call("OnDeleteSelectedVaultClick");
            Assert.Contains(I18n.T("vault.delete_confirm"), asked[0]);
            Assert.Single(w.Vault.List());
            Answer(Ok);
            w.Call("OnDeleteSelectedVaultClick");
            Assert.Empty(w.Vault.List());
            Assert.Empty(w.List("_lvVault").Items);
            Assert.False(File.Exists(Path.Combine(drive, "autorun.inf")));
        }
    }

    [Fact]
    public void LogsPageListsScansAndExportsCsv()
    {
        using (var w = new Window())
        {
            w.ScanFolder(drive);
            w.Form.SwitchSection(4);
            // Column 2 holds the scanned path and column 1 the scan kind. There is one row,
            // because only one scan was run.
            Assert.Equal(new[] { drive }, w.Column("_lvLogs", 2));
            Assert.Equal(new[] { "Manual" }, w.Column("_lvLogs", 1));
            string csv = Path.Combine(root, "report.csv");
            // Two prompts come in order: the save dialog and then a message whose text includes
            // the saved path.
            var shown = Answer(FileName(csv, "Save"), Ok);
            w.Call("ExportLogsInteractive", "csv");
            Assert.Contains(csv, shown[1]);
            var lines = File.ReadAllLines(csv);
            // The row for the single scan is the second line, and it contains the scanned folder.
            Assert.Equal(2, lines.Length);
            Assert.Contains(drive, lines[1]);
        }
    }

    [Fact]
    public void SettingsPageSavesAndReadsBack()
    {
        using (var w = new Window())
        {
            // Automatic USB scanning is on by default.
            Assert.True(w.Get<CheckBox>("_chkAutoUsb").Checked);
            w.Get<CheckBox>("_chkAutoUsb").Checked = false;
            w.Get<CheckBox>("_chkVtEnable").Checked = true;
            w.Get<TextBox>("_txtVtKey").Text = "vt-key-1";
            var shown = Answer(Ok);
            w.Call("OnSaveSettingsClick");
            Assert.Contains(I18n.T("set.saved"), shown[0]);
        }
        // A second window on the same data directory must load the values saved by the first. The
        // AbuseIPDB key was never typed, so it stays empty.
        using (var w = new Window())
        {
            Assert.False(w.Get<CheckBox>("_chkAutoUsb").Checked);
            Assert.True(w.Get<CheckBox>("_chkVtEnable").Checked);
            Assert.True(w.Get<CheckBox>("_chkAutoQuarantine").Checked);
            Assert.Equal("vt-key-1", w.Get<TextBox>("_txtVtKey").Text);
            Assert.Equal("", w.Get<TextBox>("_txtAbuseKey").Text);
        }
    }

    [Fact]
    public void LanguageSwitchRelabelsTheWindowAndIsKept()
    {
        using (var w = new Window())
        {
            // Thai is expected at start; Dispose resets the language to "th" so that this holds
            // whatever test ran before.
            Assert.Equal("ภาพรวม", w.Form.GetNavButtonText(0));
            w.Click("_btnLangQuick");
            Assert.Equal("Dashboard", w.Form.GetNavButtonText(0));
            Assert.Equal("USB drives", w.Form.GetNavButtonText(2));
            Assert.Equal("ไทย / EN", w.Get<Button>("_btnLangQuick").Text);
            Assert.Equal("en", SettingsStore.Load().Language);
        }
        // The new window loads the saved English choice, and one more toggle brings the Thai
        // labels back.
        using (var w = new Window())
        {
            Assert.Equal("Dashboard", w.Form.GetNavButtonText(0));
            w.Click("_btnLangQuick");
            Assert.Equal("ไดรฟ์ USB", w.Form.GetNavButtonText(2));
        }
    }

    [Fact]
    public void DarkThemeRecoloursTheWindowAndTheQuickToggleKeepsIt()
    {
        using (var w = new Window())
        {
            var light = w.List("_lvVault").BackColor;
            w.Click("_btnThemeQuick");
            // The quick toggle saves dark mode to the settings as well as recolouring the window.
            Assert.True(SettingsStore.Load().DarkMode);
            Assert.Equal(UiTheme.BgMain, w.Form.BackColor);
            Assert.True(UiTheme.BgMain.GetBrightness() < 0.3f);
            Assert.NotEqual(light, w.List("_lvVault").BackColor);
            Assert.Equal(UiTheme.BgCard, w.List("_lvVault").BackColor);
            Assert.Equal(UiTheme.TextPrimary, w.Get<Label>("_lblShieldStatus").ForeColor);
            // The hub takes the theme over: the toggle hides and the hub's choice is applied.
            w.Form.ApplyMasterTheme(false);
            Assert.False(w.Get<Button>("_btnThemeQuick").Visible);
            Assert.Equal(light, w.List("_lvVault").BackColor);
        }
    }

    [Fact]
    public void OfflineThreatPackExportsAndImportsIntoAnotherDatabase()
    {
        string pack = Path.Combine(root, "pack.zip");
        string sha = ThreatDatabase.ComputeSha256Streaming(Path.Combine(drive, "notes.txt"));
        using (var w = new Window())
        {
            // The hash of notes.txt is stored as the only malicious hash, so the exported pack
            // holds exactly one entry.
            w.Db.WriteSortedHashStore(new[] { sha });
            var shown = Answer(FileName(pack, "Save"), Ok);
            w.Call("OnExportOfflineDbClick");
            Assert.Contains(pack, shown[1]);
            using (var zip = ZipFile.OpenRead(pack)) Assert.NotNull(zip.GetEntry("hashes.bin"));
        }
        // Pointing at a new data folder gives the second window an empty database to import into.
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", Path.Combine(root, "other"));
        using (var w = new Window())
        {
            Assert.Equal(0, w.Db.HashCount);
            var shown = Answer(FileName(pack, "Open"), Ok);
            w.Call("OnImportOfflineDbClick");
            // The import message is checked in Thai, because Thai is the active language.
            Assert.Contains("นำเข้าฐานข้อมูลแล้ว", shown[1]);
            Assert.Equal(1, w.Db.HashCount);
            Assert.True(w.Db.ContainsMaliciousHash(sha));
        }
    }

    [Fact]
    public void AllowlistedFileScansCleanNextTime()
    {
        using (var w = new Window())
        {
            w.ScanFolder(drive);
            w.Select("_lvScanResults", i => i.SubItems[1].Text.EndsWith("invoice.pdf.exe"));
            // Allowlisting marks the row and saves one entry; the next scan rates the file clean
            // but still labels it Allowlisted.
            w.Call("OnAllowSelectedClick");
            Assert.Equal("Allowlisted", w.List("_lvScanResults").SelectedItems[0].SubItems[2].Text);
            Assert.Single(SettingsStore.Load().Allowlist);
            w.ScanFolder(drive);
            int row = Array.FindIndex(w.Column("_lvScanResults", 1), f => f.EndsWith("invoice.pdf.exe"));
            Assert.Equal(I18n.T("verdict.clean"), w.List("_lvScanResults").Items[row].Text);
            Assert.Equal("Allowlisted", w.Column("_lvScanResults", 2)[row]);
        }
    }

    [Fact]
    public void UninstallPromptReturnsTheChoiceMade()
    {
        using (var owner = new Form())
        {
            owner.Show();
            // Show blocks in its own modal loop, so each answer is queued before the call. Closing
            // the dialog without pressing a button gives Cancel.
            Answer(Press(I18n.T("uninst.keep")));
            Assert.Equal(UninstallMode.KeepQuarantine, UninstallPromptDialog.Show(owner, 2));
            Answer(Press(I18n.T("uninst.wipe")));
            Assert.Equal(UninstallMode.WipeAll, UninstallPromptDialog.Show(owner, 2));
            Answer(f => f.Close());
            Assert.Equal(UninstallMode.Cancel, UninstallPromptDialog.Show(owner, 2));
            // With nothing in the vault a plain yes/no box asks instead.
            var shown = Answer(Press("Yes"));
            Assert.Equal(UninstallMode.WipeAll, UninstallPromptDialog.Show(owner, 0));
            Answer(Press("No"));
            Assert.Equal(UninstallMode.Cancel, UninstallPromptDialog.Show(owner, 0));
        }
    }

    // ---- rules ----

    [Fact]
    public void DangerousUsbIsAnUntrustedDriveWithAutorun()
    {
        // Cases traced here: an untrusted drive with autorun.inf is dangerous, a trusted one is
        // not, one without autorun.inf is not, and null returns false.
        var info = new UsbDriveInfo { DriveRoot = drive + Path.DirectorySeparatorChar, SerialNumber = "S1" };
        Assert.True(UsbMonitorAndRepair.IsDangerousUsb(info));
        info.IsTrusted = true;
        Assert.False(UsbMonitorAndRepair.IsDangerousUsb(info));
        File.Delete(Path.Combine(drive, "autorun.inf"));
        info.IsTrusted = false;
        Assert.False(UsbMonitorAndRepair.IsDangerousUsb(info));
        Assert.False(UsbMonitorAndRepair.IsDangerousUsb(null));
    }
}
