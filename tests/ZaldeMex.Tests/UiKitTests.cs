/*
 * Checks the shared drawing helpers the printer screens rely on: tone colours in light and dark
 * themes, colour blending, pixel scaling with the compact layout, fitting a font to a box, and the
 * icon painter. IosTheme keeps process-wide state (dark mode, scale, compact flag), so every test
 * that changes it puts the old value back in a finally block. Colours are compared by ordering,
 * using plain RGB distance and a weighted luma, rather than by exact values, so palette changes
 * that keep the ordering still pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PrinterQueueManager;
using Xunit;

/// <summary>
/// IosTheme and Ui3Theme are static: classes that switch them share this collection, which runs
/// alone, apart from the parallel tests.
/// </summary>
[CollectionDefinition("Theme", DisableParallelization = true)]
public class ThemeCollection { }

/// <summary>The rules the printer screens' painting rests on.</summary>
[Collection("Theme")]
public class UiKitTests
{
    /// <summary>
    /// Runs once per theme; the finally block switches back to light mode so later tests that read
    /// IosTheme colours see light mode again.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ToneColoursFollowTheToneAndTheTheme(bool dark)
    {
        try
        {
            IosTheme.SetDark(dark);
            // Read after SetDark, so each comparison uses the palette of the mode under test.
            Assert.Equal(IosTheme.Accent, IosTheme.ToneColor(IosTone.Accent));
            Assert.Equal(IosTheme.Green, IosTheme.ToneColor(IosTone.Success));
            Assert.Equal(IosTheme.Orange, IosTheme.ToneColor(IosTone.Warning));
            Assert.Equal(IosTheme.Red, IosTheme.ToneColor(IosTone.Danger));
            Assert.Equal(IosTheme.Gray, IosTheme.ToneColor(IosTone.Neutral));
            // Neutral is the one tone whose text colour is checked by identity; it uses the
            // secondary text colour instead of a tinted one.
            Assert.Equal(IosTheme.TextSecondary, IosTheme.ToneText(IosTone.Neutral));
            foreach (IosTone tone in new[] { IosTone.Accent, IosTone.Success, IosTone.Warning, IosTone.Danger })
            {
                // Each of the four coloured tones has solid, soft, border and text variants; the
                // loop checks how they are ordered relative to Surface, not their RGB values.
                Color solid = IosTheme.ToneColor(tone), soft = IosTheme.ToneSoft(tone), border = IosTheme.ToneBorder(tone), text = IosTheme.ToneText(tone);
                // The soft fill sits nearer the surface than the border, the border nearer than the solid colour.
                Assert.True(Distance(soft, IosTheme.Surface) < Distance(border, IosTheme.Surface));
                Assert.True(Distance(border, IosTheme.Surface) < Distance(solid, IosTheme.Surface));
                // Text on the tint reads better than the solid colour would: darker in light, lighter in dark.
                Assert.True(Math.Abs(Luma(text) - Luma(soft)) > Math.Abs(Luma(solid) - Luma(soft)), tone + " text contrast");
                // Ties text brightness to the mode: in dark mode the text must be lighter than the
                // solid colour, in light mode it must not be.
                Assert.Equal(dark, Luma(text) > Luma(solid));
            }
            Assert.Equal(dark, IosTheme.Dark);
            // Dark mode means the canvas is darker than the primary text, and light mode the
            // reverse, judged by luma.
            Assert.Equal(dark, Luma(IosTheme.Canvas) < Luma(IosTheme.TextPrimary));
        }
        finally { IosTheme.SetDark(false); }
    }

    [Fact]
    public void BlendWeighsTheFirstColourAndClamps()
    {
        // Blend(a, b, w) takes w of a plus 1 - w of b in each channel, with w clamped to 0..1, so
        // 1.5 acts as 1 and gives a, and -1 acts as 0 and gives b.
        Color a = Color.FromArgb(200, 100, 0), b = Color.FromArgb(0, 0, 100);
        Assert.Equal(a.ToArgb(), IosTheme.Blend(a, b, 1f).ToArgb());
        Assert.Equal(b.ToArgb(), IosTheme.Blend(a, b, 0f).ToArgb());
        // 0.25 of a: 50, 25, 75 (the switch track a quarter of the way to on).
        Assert.Equal(Color.FromArgb(50, 25, 75).ToArgb(), IosTheme.Blend(a, b, .25f).ToArgb());
        Assert.Equal(a.ToArgb(), IosTheme.Blend(a, b, 1.5f).ToArgb());
        Assert.Equal(b.ToArgb(), IosTheme.Blend(a, b, -1f).ToArgb());
        // The input alpha is dropped: a colour with alpha 10 blended at one half still gives an
        // opaque result.
        Assert.Equal(255, IosTheme.Blend(Color.FromArgb(10, a), b, .5f).A);
    }

    [Fact]
    public void PxAndScaleRoundAt100And150Percent()
    {
        // The current scale and compact flag are saved for the finally block; SetScale's second
        // argument is the working-area height that decides Compact.
        float oldScale = IosTheme.S;
        bool oldCompact = IosTheme.Compact;
        try
        {
            IosTheme.SetScale(1f, 1000);
            Assert.Equal(13, IosTheme.Px(13));
            Assert.Equal(new Size(560, 592), IosTheme.Px(560, 592));
            Assert.False(IosTheme.Compact);
            Assert.Equal(1f, IosTheme.FontFactor);
            IosTheme.SetScale(1.5f, 1000);
            Assert.Equal(20, IosTheme.Px(13));          // 19.5 rounds away from zero
            Assert.Equal(11, IosTheme.Px(7));           // 10.5
            Assert.Equal(2, IosTheme.Px(1.2f));         // 1.8
            // Pt and Pad scale every coordinate the same way: 10 × 1.5 = 15 and 2 × 1.5 = 3, and
            // padding 2, 4, 6, 8 becomes 3, 6, 9, 12.
            Assert.Equal(new Point(15, 3), IosTheme.Pt(10, 2));
            Assert.Equal(new Padding(3, 6, 9, 12), IosTheme.Pad(2, 4, 6, 8));
            // A 1000 px working area is short for a 150 % layout, so the compact layout and smaller fonts apply.
            Assert.True(IosTheme.Compact);
            // In compact mode F shrinks the requested size, and F(10f) and F(10f, false) return
            // the very same Font object, so the result is cached and shared.
            Assert.True(IosTheme.F(10f).Size < 10f);
            Assert.Same(IosTheme.F(10f), IosTheme.F(10f, false));
            // Scale rounds the same way Px does: 1.5 × 13 = 19.5 gives 20, and 1.5 × 42 = 63.
            Assert.Equal(13, Ui3Theme.Scale(1f, 13));
            Assert.Equal(20, Ui3Theme.Scale(1.5f, 13));
            Assert.Equal(63, Ui3Theme.Scale(1.5f, 42));
            using (var bmp = new Bitmap(4, 4))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // 63 over 42 gives the plain ratio 1.5; 5 over 96 would be about 0.05 but comes
                // back as 0.5, so very small ratios are raised to 0.5.
                Assert.Equal(1.5f, Ui3Theme.GetLayoutScale(g, 63, 42));
                Assert.Equal(0.5f, Ui3Theme.GetLayoutScale(g, 5, 96));
            }
        }
        finally { IosTheme.SetScale(oldScale, oldCompact ? 0 : 100000); }
    }

    [Fact]
    public void FitFontShrinksToTheBoxButNotBelowTheFloor()
    {
        using (var bmp = new Bitmap(4, 4))
        using (Graphics g = Graphics.FromImage(bmp))
        using (var font = new Font("Segoe UI", 16f, FontStyle.Bold))
        {
            const string text = "เครื่องพิมพ์ออนไลน์ Printer online";
            // The measured size of the line at full size is the reference that every box below is
            // cut from.
            Size full = Ui3Theme.MeasureLine(g, text, font);
            // When the text already fits, FitFont returns the input font itself, so only the
            // smaller results are new fonts that need disposing.
            Assert.Same(font, Ui3Theme.FitFont(g, text, font, full.Width, full.Height, .5f));
            // A width and height of 0 set no limit, so the input font comes back unchanged.
            Assert.Same(font, Ui3Theme.FitFont(g, text, font, 0, 0, .5f));
            // Three quarters of the full width forces a smaller size, which stays at or above the
            // 8 pt floor (half of 16) and keeps the bold style.
            using (Font narrow = Ui3Theme.FitFont(g, text, font, full.Width * 3 / 4, 0, .5f))
            {
                Assert.True(narrow.Size < font.Size && narrow.Size >= 8f);
                Assert.True(Ui3Theme.MeasureLine(g, text, narrow).Width <= full.Width * 3 / 4);
                Assert.Equal(font.Style, narrow.Style);
            }
            // A height limit of four fifths of the line, with no width limit, shrinks the font
            // until the measured height fits.
            using (Font shortBox = Ui3Theme.FitFont(g, text, font, 0, full.Height * 4 / 5, .5f))
                Assert.True(Ui3Theme.MeasureLine(g, text, shortBox).Height <= full.Height * 4 / 5);
            // A box too small for any size gives the floor, minScale of the size.
            using (Font floor = Ui3Theme.FitFont(g, text, font, 10, 0, .6f))
                Assert.Equal(16f * .6f, floor.Size, 3);
        }
    }

    [Fact]
    public void EveryIconDrawsItsOwnGlyphInsideTheBounds()
    {
        // Each icon is drawn black on white into a 24-pixel box at (8, 8) and all 1600 pixels are
        // read back; its whole pattern of 0s and 1s must differ from the pattern of every icon
        // drawn before it.
        var seen = new Dictionary<string, Ui3Icon>();
        foreach (Ui3Icon icon in Enum.GetValues(typeof(Ui3Icon)))
        {
            using (var bmp = new Bitmap(40, 40))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                Ui3IconPainter.DrawIcon(g, icon, new RectangleF(8, 8, 24, 24), Color.Black);
                var ink = new System.Text.StringBuilder();
                int outside = 0, inside = 0;
                for (int y = 0; y < 40; y++)
                    for (int x = 0; x < 40; x++)
                    {
                        // A red channel below 128 counts as ink; with black on white, antialiased
                        // edge pixels land on either side depending on their coverage.
                        bool dark = bmp.GetPixel(x, y).R < 128;
                        ink.Append(dark ? '1' : '0');
                        if (!dark) continue;
                        // The box covers pixels 8..31; the 6..33 window leaves two pixels on each
                        // side for antialiasing to spill into.
                        if (x < 6 || y < 6 || x > 33 || y > 33) outside++; else inside++;
                    }
                Assert.Equal(0, outside);
                if (icon == Ui3Icon.None) { Assert.Equal(0, inside); continue; }
                Assert.True(inside > 10, icon + " draws nothing");
                string key = ink.ToString();
                // The dictionary is keyed by the full pixel pattern, so an icon that draws exactly
                // the same pixels as an earlier one fails with that earlier icon's name in the
                // message.
                Assert.False(seen.ContainsKey(key), icon + " looks like " + (seen.ContainsKey(key) ? seen[key].ToString() : ""));
                seen[key] = icon;
            }
        }
    }

    /// <summary>
    /// Straight-line distance in RGB space, used here only to put colours in order relative to one
    /// another.
    /// </summary>
    static double Distance(Color a, Color b)
    {
        return Math.Sqrt(Math.Pow(a.R - b.R, 2) + Math.Pow(a.G - b.G, 2) + Math.Pow(a.B - b.B, 2));
    }

    /// <summary>
    /// Weighted brightness on a 0..255 scale: white scores 255 and black 0, and green counts the
    /// most.
    /// </summary>
    static double Luma(Color c) { return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B; }
}
