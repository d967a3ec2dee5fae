/*
 * Two Windows Forms building blocks: a custom-painted header with a tinted icon disc beside a bold
 * title and an optional subtitle, and a row pairing a two-line label column with a switch. The
 * header's MeasureHeight and OnPaint share one Measure call with the same fonts and flags, so the
 * height a layout requests matches what is drawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public class StatusHeader : Control, IMeasure
    {
        public IosTone Tone;
        public Ui3Icon IconKind;
        public string Title = "", Subtitle = "";
        public Color SubtitleColor = Color.Empty;
        private static readonly TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        // Icon column sized for a 36px disc with a 12px gap.
        private int IconSize { get { return IosTheme.Px(36); } }
        private int TextX { get { return IconSize + IosTheme.Px(12); } }
        /// <summary>
        /// UserPaint with double buffering and ResizeRedraw makes every resize repaint the whole
        /// control from OnPaint.
        /// </summary>
        public StatusHeader() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        private void Measure(int width, out int th, out int sh)
        {
            // Text width is what remains to the right of the icon column, kept at 10 or more so
            // MeasureText always gets a positive width.
            int tw = Math.Max(10, width - TextX);
            th = TextRenderer.MeasureText(Title, IosTheme.F(11.5f, true), new Size(tw, int.MaxValue), Wrap).Height;
            // An empty subtitle measures as 0, which also drops the gap above it in MeasureHeight
            // and OnPaint.
            sh = !string.IsNullOrEmpty(Subtitle) ? TextRenderer.MeasureText(Subtitle, IosTheme.F(9f, false), new Size(tw, int.MaxValue), Wrap).Height : 0;
        }
        /// <summary>
        /// Height is the taller of the icon and the text block, plus 1. With a subtitle the block
        /// is th plus the gap plus sh; without one it is just th.
        /// </summary>
        public int MeasureHeight(int width) { int th, sh; Measure(width, out th, out sh); return Math.Max(IconSize, th + (sh > 0 ? IosTheme.Px(3) + sh : 0)) + 1; }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int th, sh; Measure(Width, out th, out sh);
            int blockH = th + (sh > 0 ? IosTheme.Px(3) + sh : 0);
            // The content, as tall as the larger of icon and text, is centred vertically; Math.Max
            // stops it from starting above the top edge when the control is shorter than its
            // content.
            int top = Math.Max(0, (Height - Math.Max(IconSize, blockH)) / 2);
            var icon = new Rectangle(0, top + Math.Max(0, (blockH - IconSize) / 2), IconSize, IconSize);
            if (blockH > IconSize) icon.Y = top; // anchor to title block when copy wraps several lines
            using (var b = new SolidBrush(IosTheme.ToneSoft(Tone))) g.FillEllipse(b, icon);
            int ip = IosTheme.Px(9); Ui3IconPainter.DrawIcon(g, IconKind, new RectangleF(icon.X + ip, icon.Y + ip, icon.Width - 2 * ip, icon.Height - 2 * ip), IosTheme.ToneText(Tone));
            // Text shorter than the icon is centred against it; taller text gets an offset of 0
            // and starts at top.
            int ty = top + Math.Max(0, (IconSize - blockH) / 2);
            int tw2 = Math.Max(10, Width - TextX);
            TextRenderer.DrawText(g, Title, IosTheme.F(11.5f, true), new Rectangle(TextX, ty, tw2, th), IosTheme.ToneText(Tone), Wrap);
            // An empty SubtitleColor falls back to the theme's secondary text color.
            if (sh > 0) TextRenderer.DrawText(g, Subtitle, IosTheme.F(9f, false), new Rectangle(TextX, ty + th + IosTheme.Px(3), tw2, sh), SubtitleColor.IsEmpty ? IosTheme.TextSecondary : SubtitleColor, Wrap);
        }
    }

    public class SwitchRow : HRow
    {
        public IosSwitch Switch { get; private set; }
        /// <summary>
        /// The background color is applied to the row, the column and both labels, so the whole row
        /// shows one color.
        /// </summary>
        public SwitchRow(string title, string sub, Color bg)
        {
            BackColor = bg;
            var col = new VStack { Gap = IosTheme.Px(2), BackColor = bg };
            var l1 = new WrapLabel(title, IosTheme.F(9.75f, false), IosTheme.TextPrimary) { BackColor = bg };
            var l2 = new WrapLabel(sub, IosTheme.F(8.75f, false), IosTheme.TextSecondary) { BackColor = bg };
            col.Controls.Add(l1); col.Controls.Add(l2);
            Switch = new IosSwitch();
            Controls.Add(col); Controls.Add(Switch);
        }
    }
}
