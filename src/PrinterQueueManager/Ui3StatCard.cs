/*
 * Draws a statistic card: a tinted rounded square holding an icon on the left, with a title, a
 * large value and a sub line stacked to its right. SetData replaces the value, sub line and accent
 * colours and then repaints; the title and icon are set through their properties. OnPaint scales
 * every measure to the card's height against a 96 px reference. When the card is too short for the
 * normal layout, it shrinks the box, then the gaps, then the fonts, step by step.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    // การ์ดสถิติ
    public class Ui3StatCard : Ui3CardPanel
    {
        public string TitleText { get; set; }
        public string ValueText { get; set; }
        public string SubText { get; set; }
        public Ui3Icon Icon { get; set; }
        public Color AccentColor { get; set; }
        public Color AccentSoftColor { get; set; }

        public Ui3StatCard()
        {
            TitleText = "";
            ValueText = "0";
            SubText = "";
            Icon = Ui3Icon.Printer;
            AccentColor = Ui3Theme.Primary;
            AccentSoftColor = Ui3Theme.PrimarySoft;
            CornerRadius = 14;
            Height = 96;
        }

        public void SetData(string value, string sub, Color accent, Color accentSoft)
        {
            // A null value shows "-", and a null sub line shows nothing.
            ValueText = value ?? "-";
            SubText = sub ?? "";
            AccentColor = accent;
            AccentSoftColor = accentSoft;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base card paints first, so the icon and text are drawn on top of it.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = Width;
            int h = Height;
            if (w <= 2 || h <= 2)
                return;
            float scale = Ui3Theme.GetLayoutScale(g, h, 96);
            // The box is a scaled 46, but no taller than the height minus a scaled 16 (and at
            // least 16). Its top moves to the vertical centre when it would not fit below the 22
            // offset.
            int boxSize = Math.Min(Ui3Theme.Scale(scale, 46), Math.Max(16, h - Ui3Theme.Scale(scale, 16)));
            int pad = Ui3Theme.Scale(scale, 16);
            int textTop = Ui3Theme.Scale(scale, 22);
            if (textTop + boxSize > h - 4)
                textTop = Math.Max(2, (h - boxSize) / 2);
            Rectangle boxRc = new Rectangle(pad, textTop, boxSize, boxSize);
            // The corner radius and icon keep ratios of 12/46 and 22/46 to the box size. A 46 box
            // gives radius 12, icon 22 and icon pad 12; a 30 box gives radius 7, icon 14 and pad
            // 8.
            using (GraphicsPath p = Ui3Theme.CreateRoundedRect(boxRc, boxSize * 12 / 46))
            using (var br = new SolidBrush(AccentSoftColor))
                g.FillPath(br, p);
            int iconSize = boxSize * 22 / 46;
            int iconPad = (boxSize - iconSize) / 2;
            Ui3IconPainter.DrawIcon(g, Icon, new RectangleF(boxRc.X + iconPad, boxRc.Y + iconPad, iconSize, iconSize), AccentColor);
            int textX = pad + boxSize + Ui3Theme.Scale(scale, 12);
            // The text width never drops below 40, even on narrow cards.
            int textW = Math.Max(40, w - textX - Ui3Theme.Scale(scale, 14));
            using (Font fTitleN = new Font("Segoe UI", 8.75f, FontStyle.Regular))
            using (Font fValN = new Font("Segoe UI", 15.5f, FontStyle.Bold))
            using (Font fSubN = new Font("Segoe UI", 8.25f, FontStyle.Regular))
            {
                // Each font is fitted to the text width. The finally block disposes any that
                // differ from the three base fonts, which the using blocks dispose themselves.
                Font fTitle = Ui3Theme.FitFont(g, TitleText, fTitleN, textW, 0, 0.6f);
                Font fVal = Ui3Theme.FitFont(g, ValueText, fValN, textW, 0, 0.6f);
                Font fSub = Ui3Theme.FitFont(g, SubText, fSubN, textW, 0, 0.6f);
                try
                {
                    int titleLineH = Ui3Theme.MeasureLine(g, TitleText, fTitle).Height;
                    int valLineH = Ui3Theme.MeasureLine(g, ValueText, fVal).Height;
                    int subLineH = Ui3Theme.MeasureLine(g, SubText, fSub).Height;
                    int gap1 = Ui3Theme.Scale(scale, 14);
                    int titleH = Math.Max(Ui3Theme.Scale(scale, 20), titleLineH);
                    int valH = Math.Max(Ui3Theme.Scale(scale, 30), valLineH);
                    int subH = Math.Max(Ui3Theme.Scale(scale, 18), subLineH);
                    int gap2 = Ui3Theme.Scale(scale, 2);
                    // At base values the normal stack is 14+20+30+2+18 = 84, which fits the 92 px
                    // available on a 96 px card.
                    if (gap1 + titleH + valH + gap2 + subH > h - 4)
                    {
                        int availableH = h - 4;
                        int sumNatural = titleLineH + valLineH + subLineH;
                        // If even the measured heights overflow, each font is refitted to its
                        // share of the space. For example, at height 60 with lines of 15, 28 and
                        // 15 (58 > 56), the ratio is about 0.966, giving targets of 14, 27 and 14.
                        // A fitted font that is replaced here is disposed here, because the
                        // finally block only sees the last one.
                        if (sumNatural > availableH)
                        {
                            float ratio = (float)availableH / sumNatural;
                            Font fTitle2 = Ui3Theme.FitFont(g, TitleText, fTitle, 0, (int)(titleLineH * ratio), 0.6f);
                            Font fVal2 = Ui3Theme.FitFont(g, ValueText, fVal, 0, (int)(valLineH * ratio), 0.6f);
                            Font fSub2 = Ui3Theme.FitFont(g, SubText, fSub, 0, (int)(subLineH * ratio), 0.6f);
                            if (fTitle2 != fTitle && fTitle != fTitleN) fTitle.Dispose();
                            if (fVal2 != fVal && fVal != fValN) fVal.Dispose();
                            if (fSub2 != fSub && fSub != fSubN) fSub.Dispose();
                            fTitle = fTitle2;
                            fVal = fVal2;
                            fSub = fSub2;
                            titleLineH = Ui3Theme.MeasureLine(g, TitleText, fTitle).Height;
                            valLineH = Ui3Theme.MeasureLine(g, ValueText, fVal).Height;
                            subLineH = Ui3Theme.MeasureLine(g, SubText, fSub).Height;
                        }
                        titleH = titleLineH;
                        valH = valLineH;
                        subH = subLineH;
                        gap2 = 0;
                        // The gaps are dropped and the stack is centred vertically, with its top
                        // at least 2.
                        gap1 = Math.Max(2, (h - (titleH + valH + subH)) / 2);
                    }
                    int y1 = gap1;
                    int y2 = y1 + titleH;
                    int y3 = y2 + valH + gap2;
                    TextRenderer.DrawText(g, TitleText, fTitle, new Rectangle(textX, y1, textW, titleH), Ui3Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, ValueText, fVal, new Rectangle(textX, y2, textW, valH), AccentColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, SubText, fSub, new Rectangle(textX, y3, textW, subH), Ui3Theme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
                finally
                {
                    if (fTitle != fTitleN) fTitle.Dispose();
                    if (fVal != fValN) fVal.Dispose();
                    if (fSub != fSubN) fSub.Dispose();
                }
            }
        }
    }
}
