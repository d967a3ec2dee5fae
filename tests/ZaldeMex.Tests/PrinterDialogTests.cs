using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrinterQueueManager;
using Xunit;

/// <summary>
/// The printer dialogs: the test-page wizard's sheets and catalogue, driver info, licence and
/// computer rename.
/// </summary>
[Collection("Theme")]
public class PrinterDialogTests : IDisposable
{
    // The dialogs write history, usage counters and licence state under these folders.
    static readonly string[] Vars = { "PD_DATA_DIR", "XDG_CONFIG_HOME", "DORROLINSUITE_DATA_DIR" };
    readonly string[] saved = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
    readonly string root = Path.Combine(Path.GetTempPath(), "printer-dialogs-" + Guid.NewGuid().ToString("N"));

    public PrinterDialogTests()
    {
        foreach (string v in Vars) Environment.SetEnvironmentVariable(v, Path.Combine(root, v));
    }

    public void Dispose()
    {
        for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], saved[i]);
        try { Directory.Delete(root, true); } catch { }
    }

    static IEnumerable<Control> All(Control c)
    {
        foreach (Control child in c.Controls) { yield return child; foreach (Control d in All(child)) yield return d; }
    }

    static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        return All(root).OfType<T>().Where(c => c.Visible).FirstOrDefault(match);
    }

    static void Click(Control c)
    {
        Assert.NotNull(c);
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
    }

    /// <summary>Runs the message loop until the condition holds (work posted back through BeginInvoke).</summary>
    static void PumpUntil(Func<bool> done, int seconds = 15)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        Assert.True(done(), "timed out");
    }

    static string StepTitle(Form f) { var h = Find<TestStepHeader>(f, x => true); return h == null ? null : h.Title; }
    /// <summary>
    /// Renders one page the way PrintDocument's PrintPage does: PrintPageEventArgs over a bitmap
    /// the size of the paper (hundredths of an inch at 100 dpi, so one pixel per unit).
    /// </summary>
    static Bitmap RenderPage(TestKind kind, bool color, int widthHi, int heightHi, int pageIndex = 0)
    {
        var bmp = new Bitmap(widthHi, heightHi);
        bmp.SetResolution(100, 100);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            var page = new Rectangle(0, 0, widthHi, heightHi);
            var e = new PrintPageEventArgs(g, Rectangle.Inflate(page, -50, -50), page, new PageSettings());
            var ctx = new TestDrawContext { PrinterName = "Office Inkjet", Color = color, PageIndex = pageIndex, PageCount = 3, SetTitle = kind.ToString() };
            TestPagePrinter.DrawPage(e, ctx, kind);
        }
        return bmp;
    }

    static int Ink(Bitmap bmp, Rectangle area)
    {
        int n = 0;
        for (int y = area.Top; y < area.Bottom; y += 2)
            for (int x = area.Left; x < area.Right; x += 2)
                if (bmp.GetPixel(x, y).GetBrightness() < 0.9f) n++;
        return n;
    }

    static bool HasColour(Bitmap bmp)
    {
        for (int y = 0; y < bmp.Height; y += 2)
            for (int x = 0; x < bmp.Width; x += 2)
            {
                Color c = bmp.GetPixel(x, y);
                if (Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) > 40) return true;
            }
        return false;
    }

    [Fact]
    public void EachTestSheetPrintsItsOwnPageThroughThePrintPagePath()
    {
        var seen = new HashSet<string>();
        foreach (TestKind kind in Enum.GetValues(typeof(TestKind)))
        {
            // A4 for the page sets, a 58 x 100 mm slip for the label set.
            bool label = kind == TestKind.Label;
            using (Bitmap page = RenderPage(kind, true, label ? 228 : 827, label ? 394 : 1169))
            {
                int ink = Ink(page, new Rectangle(0, 0, page.Width, page.Height));
                Assert.True(ink > 200, kind + " printed almost nothing");
                // Below the header, away from frames and rulers, each sheet draws something different.
                var sig = new System.Text.StringBuilder();
                for (int y = page.Height / 8; y < page.Height - 16; y += 16)
                    sig.Append(Ink(page, new Rectangle(page.Width / 8, y, page.Width * 3 / 4, 16)) > 0 ? '1' : '0');
                Assert.True(seen.Add(sig.ToString()), kind + " looks like another sheet");
            }
        }
    }

    [Fact]
    public void SheetsShowWhatTheirQuestionsAskAbout()
    {
        // Mono printers get grey steps instead of the four colour bars, and nothing coloured.
        foreach (TestKind kind in new[] { TestKind.Quick, TestKind.ColorNozzle, TestKind.TextBarcode })
            using (Bitmap mono = RenderPage(kind, false, 827, 1169))
                Assert.False(HasColour(mono), kind + " in mono");
        using (Bitmap colour = RenderPage(TestKind.Quick, true, 827, 1169))
            Assert.True(HasColour(colour));
        // Paper feed: the frame 5 mm inside each edge shows on all four sides, and the big page
        // number sits in the middle.
        using (Bitmap feed = RenderPage(TestKind.PaperFeed, true, 827, 1169, 1))
        {
            int f = (int)Math.Round(5 / 0.254);
            Assert.True(Ink(feed, new Rectangle(f - 2, 300, 5, 500)) > 0, "left");
            Assert.True(Ink(feed, new Rectangle(827 - f - 3, 300, 5, 500)) > 0, "right");
            Assert.True(Ink(feed, new Rectangle(300, f - 2, 200, 5)) > 0, "top");
            Assert.True(Ink(feed, new Rectangle(300, 1169 - f - 3, 200, 5)) > 0, "bottom");
            Assert.True(Ink(feed, new Rectangle(350, 480, 130, 200)) > 500, "page number");
        }
        // Label: everything stays on the narrow slip.
        using (Bitmap slip = RenderPage(TestKind.Label, true, 228, 394))
            Assert.True(Ink(slip, new Rectangle(0, 300, 228, 90)) > 50, "density strip at the bottom");
    }

    [Fact]
    public void CatalogueFitsTheSetsToThePrinterFamily()
    {
        Assert.Equal(PrinterFamily.Label, TestPageCatalog.DetectFamily("XP-58 Receipt", "", 210));
        Assert.Equal(PrinterFamily.Label, TestPageCatalog.DetectFamily("Office", "Generic", 80));
        Assert.Equal(PrinterFamily.Laser, TestPageCatalog.DetectFamily("Brother HL-L2370DN", null, 210));
        Assert.Equal(PrinterFamily.Inkjet, TestPageCatalog.DetectFamily("EPSON L3210", "EPSON L3210 Series", 0));
        int hidden;
        var inkjet = TestPageCatalog.SetsFor(PrinterFamily.Inkjet, true, out hidden);
        Assert.Equal(2, hidden);
        Assert.True(inkjet[0].Kind == TestKind.Quick && inkjet[0].Recommended && !inkjet.Skip(1).Any(s => s.Recommended));
        var monoInkjet = TestPageCatalog.SetsFor(PrinterFamily.Inkjet, false, out hidden);
        Assert.DoesNotContain(monoInkjet, s => s.Kind == TestKind.ColorNozzle);
        var labels = TestPageCatalog.SetsFor(PrinterFamily.Label, false, out hidden);
        Assert.Equal(new[] { TestKind.Label, TestKind.Queue }, labels.Select(s => s.Kind).ToArray());
        Assert.Equal(6, hidden);
        // Every printed set has questions; colour changes only the quick set's first one.
        foreach (TestKind kind in Enum.GetValues(typeof(TestKind)))
            Assert.Equal(kind == TestKind.Queue, TestPageCatalog.QuestionsFor(kind, true).Count == 0);
        Assert.NotEqual(TestPageCatalog.QuestionsFor(TestKind.Quick, true)[0].Question, TestPageCatalog.QuestionsFor(TestKind.Quick, false)[0].Question);
    }

    [Fact]
    public void WizardStepsThroughTheQuestionsAndTheAnswersReachTheResult()
    {
        var printers = new List<PrinterInfo> { new PrinterInfo { Name = "Office Inkjet", DriverName = "EPSON L3210 Series", IsDefault = true } };
        using (var d = new TestPageDialog(printers, null, null, null))
        {
            d.Show();
            // The pick panel offers the inkjet sets with the quick one chosen.
            var print = Find<IosButton>(d, b => b.Text == "พิมพ์ชุด \"ด่วน\"");
            Click(print);
            // Mono here has no printer: the print thread's failure comes back as the failure step.
            PumpUntil(() => StepTitle(d) == "พิมพ์ไม่สำเร็จ");
            // As a printer would, the page goes out: the same hand-back with success.
            typeof(TestPageDialog).GetMethod("AfterPrint", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(d, new object[] { ActionResult.Ok("ส่งหน้าทดสอบแล้ว") });
            Click(Find<IosButton>(d, b => b.Text == "เริ่มดูผล"));
            List<TestQuestion> qs = TestPageCatalog.QuestionsFor(TestKind.Quick, true);
            Assert.Equal(qs[0].Question, StepTitle(d));
            Click(Find<IosButton>(d, b => b.Text == "ใช่"));
            Assert.Equal(qs[1].Question, StepTitle(d));
            Click(Find<IosButton>(d, b => b.Text == "ไม่"));
            Click(Find<IosButton>(d, b => b.Text == "ใช่"));
            // Only the "no" answer becomes a finding, with its cause and fix.
            Assert.Equal("พบปัญหา 1 อย่าง", StepTitle(d));
            Assert.NotNull(Find<Label>(d, l => l.Text == qs[1].ProblemTitle));
            Assert.NotNull(Find<Label>(d, l => l.Text == qs[1].ProblemFix));
            Assert.Null(Find<Label>(d, l => l.Text == qs[0].ProblemTitle));
            Assert.EndsWith("|ทดสอบชุดด่วน Office Inkjet: " + qs[1].ProblemTitle, CustomerSettings.ReadHistory()[0]);
        }
    }

    [Fact]
    public void QueueTestWatchesThePrintersQueueForItsOwnJobs()
    {
        var printers = new List<PrinterInfo> { new PrinterInfo { Name = "Office Inkjet", DriverName = "EPSON L3210 Series" } };
        using (var d = new TestPageDialog(printers, "office inkjet", null, null))
        {
            d.Show();
            // The queue set is the last of the six inkjet rows; the customer clicks it.
            var options = Find<TestOptionList>(d, o => true);
            typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(options,
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, options.Height * 11 / 12, 0) });
            Click(Find<IosButton>(d, b => b.Text == "พิมพ์ชุด \"คิวงาน\""));
            PumpUntil(() => StepTitle(d) == "พิมพ์ไม่สำเร็จ");
            typeof(TestPageDialog).GetMethod("AfterPrint", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(d, new object[] { ActionResult.Ok("ส่งงานทดสอบคิว 3 งานแล้ว") });
            // The watch polls the printer's jobs for the test's document names; no spooler can be
            // read here, and an unreadable queue is a failure, not an empty queue.
            Assert.Equal("กำลังตรวจคิวงาน...", StepTitle(d));
            PumpUntil(() => StepTitle(d) == "งานค้างในคิว");
            Assert.EndsWith("|ทดสอบคิวงาน Office Inkjet: มีงานทดสอบเกิด Error ในคิว", CustomerSettings.ReadHistory()[0]);
        }
    }

    [Fact]
    public void DriverInfoDialogShowsThePrintersRows()
    {
        var p = new PrinterInfo { Name = "Canon G3010 series", DriverName = "Canon G3010 series", PortName = "USB001" };
        p.Driver = new DriverAnalysis { DriverName = "Canon G3010 series", Manufacturer = "Canon", VersionString = "3.10.0.0", DriverDate = "2022-05-01", IsWhqlSigned = true };
        List<KeyValuePair<string, string>> rows = null;
        string header = null;
        Exception error = null;
        var t = new Timer { Interval = 300 };
        t.Tick += delegate
        {
            // This thread's dialog only (other test classes run alongside); it is closed even if a read throws.
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && !x.InvokeRequired);
            if (f == null) return;
            t.Stop();
            try
            {
                rows = All(f).OfType<KvGrid>().SelectMany(k => k.Rows).ToList();
                header = All(f).OfType<StatusHeader>().Select(h => h.Subtitle).FirstOrDefault();
            }
            catch (Exception ex) { error = ex; }
            f.Close();
        };
        t.Start();
        DriverInfoDialog.Show(null, p, null);
        t.Dispose();
        Assert.Null(error);
        Assert.Equal("Canon G3010 series", header);
        Assert.Equal(new[] { "เครื่องพิมพ์", "Driver", "ผู้ผลิต Driver", "ลายเซ็นดิจิทัล", "เวอร์ชัน" }, rows.Select(r => r.Key).ToArray());
        Assert.Equal("Canon", rows[2].Value);
        Assert.Equal("ผ่านการรับรอง Microsoft (WHQL)", rows[3].Value);
        Assert.Equal("3.10.0.0 · 2022-05-01", rows[4].Value);
    }

    [Fact]
    public void RenameRefusesBadNamesAndAGoodOneReachesTheRenameService()
    {
        string name, error;
        Assert.True(ComputerRenameService.ValidateName(" shop-pc01 ", out name, out error));
        Assert.Equal("SHOP-PC01", name);
        Assert.True(ComputerRenameService.ValidateName(new string('A', 15), out name, out error));
        foreach (string bad in new[] { "", "123", "-AB", "AB-", new string('A', 16), "SHOP_PC", "ร้านค้า", "SHOP PC" })
        {
            Assert.False(ComputerRenameService.ValidateName(bad, out name, out error), bad);
            Assert.StartsWith("ใช้ A-Z ตัวเลข หรือขีดกลาง 1–15 ตัว", error);
        }
        Assert.Equal("ต้องเปิดใช้งานคีย์แชร์ก่อน", ComputerRenameService.Rename("SHOP-PC01", false).Message);
        Assert.StartsWith("ใช้ A-Z", ComputerRenameService.Rename("-AB", true).Message);
        Assert.StartsWith("ชื่อใหม่ตรงกับชื่อเดิม", ComputerRenameService.Rename(Environment.MachineName.ToLowerInvariant(), true).Message);
        // A good name goes on to Windows (WMI Win32_ComputerSystem.Rename); Mono has no WMI, so it
        // ends in the service's own failure.
        ActionResult r = ComputerRenameService.Rename("SHOP-PC01", true);
        Assert.False(r.Success);
        Assert.StartsWith("เปลี่ยนชื่อไม่สำเร็จ", r.Message);
        // The dialog, without the share key, refuses before renaming.
        using (var d = new ComputerRenameDialog())
        {
            d.Show();
            Find<TextBox>(d, b => b.AccessibleName == "ชื่อคอมพิวเตอร์ใหม่").Text = "SHOP-PC01";
            Find<CheckBox>(d, c => true).Checked = true;
            var apply = Find<Button>(d, b => b.Text == "เปลี่ยนชื่อและรีสตาร์ต");
            Assert.True(apply.Enabled);
            apply.PerformClick();
            Assert.NotNull(Find<WrapLabel>(d, l => l.Text == "ต้องเปิดใช้งานคีย์แชร์ก่อน"));
        }
    }

    [Fact]
    public void LicenceDialogStaysLockedAndChecksOnlyWellFormedKeys()
    {
        LicenseManager.Start();
        PumpUntil(() => !LicenseManager.MachineCode.StartsWith("กำลัง"));
        using (var d = new LicenseDialog(null))
        {
            d.Show();
            Assert.Equal(LicenseManager.MachineCode, Find<TextBox>(d, b => b.AccessibleName == "รหัสเครื่องขอคีย์หลัก").Text);
            Assert.False(LicenseManager.Allowed);
            Assert.Contains(All(d).OfType<StatusHeader>(), h => h.Tone == IosTone.Danger && h.Title.StartsWith("คีย์หลัก"));
            TextBox key = Find<TextBox>(d, b => b.AccessibleName == "คีย์หลัก");
            Func<WrapLabel> refused = () => Find<WrapLabel>(d, l => l.Text.StartsWith("รูปแบบคีย์ไม่ถูกต้อง"));
            key.Text = "DRARILIO-1234";
            Click(Find<IosButton>(d, b => b.Text == "เปิดใช้งานคีย์หลัก"));
            Assert.NotNull(refused());
            // A key in the right form goes to the licence server, which is not reachable here.
            key.Text = LicenseFormat.NewKey();
            Click(Find<IosButton>(d, b => b.Text == "เปิดใช้งานคีย์หลัก"));
            PumpUntil(() => Find<WrapLabel>(d, l => l.Text.StartsWith("เชื่อมต่อร้านไม่ได้")) != null);
            Assert.False(LicenseManager.Allowed);
            Assert.NotNull(Find<IosButton>(d, b => b.Text == "เปิดใช้งานคีย์หลัก" && b.Enabled));
        }
    }
}
