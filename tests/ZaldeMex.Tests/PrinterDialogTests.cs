using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using PrinterQueueManager;
using Xunit;

/// <summary>
/// The printer dialogs: the test-page wizard's sheets and catalogue, driver info, licence and
/// computer rename.
/// </summary>
[Collection("Theme")]
public class PrinterDialogTests
{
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
}
