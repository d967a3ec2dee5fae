/*
 * Label/value rows for the driver-info and licence dialogs: the labels in a muted column sized to
 * the widest label (at most 40 % of the width), the values wrapping beside them, a thin separator
 * between rows. It reports its height for a width (IMeasure), so VStack can size it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Measuring and painting share LabelWidth and RowHeight, so the height that MeasureHeight
    /// reports matches the rows that OnPaint draws at the same width.
    /// </summary>
    public class KvGrid : Control, IMeasure
    {
        internal readonly List<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>();
        const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

        public KvGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Turning off Selectable and TabStop keeps the grid out of keyboard focus and tab
            // order.
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        /// <summary>A null value shows as "-".</summary>
        public void Add(string label, string value)
        {
            // An empty value also becomes "-", so every row shows something in the value column; a
            // null label becomes an empty string.
            Rows.Add(new KeyValuePair<string, string>(label ?? "", string.IsNullOrEmpty(value) ? "-" : value));
            Invalidate();
        }

        static Font LabelFont { get { return IosTheme.F(9f, false); } }
        static Font ValueFont { get { return IosTheme.F(9.25f, false); } }

        int LabelWidth(int width)
        {
            int w = 0;
            foreach (var r in Rows) w = Math.Max(w, TextRenderer.MeasureText(r.Key, LabelFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width);
            // Example at scale 1: the widest label is 100 px, giving 112; at a width of 200 the
            // cap is 80, so the label column is 80.
            return Math.Min(w + IosTheme.Px(12), width * 2 / 5);
        }

        int RowHeight(KeyValuePair<string, string> r, int labelW, int valueW)
        {
            // Labels wrap within the column minus an 8 px gap, the same rectangle that OnPaint
            // draws them in.
            int lh = TextRenderer.MeasureText(r.Key, LabelFont, new Size(Math.Max(10, labelW - IosTheme.Px(8)), int.MaxValue), Wrap).Height;
            int vh = TextRenderer.MeasureText(r.Value, ValueFont, new Size(Math.Max(10, valueW), int.MaxValue), Wrap).Height;
            // The extra 12 px is the 6 px top inset used in OnPaint plus 6 px below.
            return Math.Max(lh, vh) + IosTheme.Px(12);
        }

        public int MeasureHeight(int width)
        {
            int labelW = LabelWidth(width), h = 0;
            // The height depends on the width because both columns wrap. Separators add nothing,
            // since each one is drawn on the top edge of its own row.
            foreach (var r in Rows) h += RowHeight(r, labelW, width - labelW);
            return h;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int labelW = LabelWidth(Width), valueW = Width - labelW, y = 0;
            for (int i = 0; i < Rows.Count; i++)
            {
                var r = Rows[i];
                int h = RowHeight(r, labelW, valueW);
                // Only rows after the first get a line, so there is none above the first row.
                if (i > 0) using (var sep = new Pen(IosTheme.Separator)) g.DrawLine(sep, 0, y, Width, y);
                int pad = IosTheme.Px(6);
                TextRenderer.DrawText(g, r.Key, LabelFont, new Rectangle(0, y + pad, labelW - IosTheme.Px(8), h - pad), IosTheme.TextSecondary, Wrap);
                TextRenderer.DrawText(g, r.Value, ValueFont, new Rectangle(labelW, y + pad, valueW, h - pad), IosTheme.TextPrimary, Wrap);
                y += h;
            }
        }
    }
}
