/*
 * Draws the test pages of the test-page wizard. ctx.G is in millimetres with its origin at the
 * paper corner, and ctx.W × ctx.H is the paper size. Each page has a header (set title, printer,
 * time, page number, shop logo) and numbered sections holding exactly what the set's questions
 * (TestPageCatalog.QuestionsFor) ask the customer to look at; "หัวข้อที่ 1" on a question is
 * section 1 here. Without colour every colour patch prints in black or grey.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PrinterQueueManager
{
    /// <summary>
    /// Stateless: every method draws straight onto ctx.G and passes the running y position in
    /// millimetres along, so nothing carries over between pages.
    /// </summary>
    public static class TestPageRenderer
    {
        /// <summary>
        /// The one font family used by every piece of text on the test pages.
        /// </summary>
        const string FontName = "Tahoma";
        /// <summary>
        /// Process ink colours. Quick and ColorNozzle use them only when ctx.Color is set, so they
        /// never reach a mono page.
        /// </summary>
        static readonly Color Cyan = Color.FromArgb(0, 174, 239), Magenta = Color.FromArgb(236, 0, 140), Yellow = Color.FromArgb(255, 236, 0);

        /// <summary>
        /// The header is drawn first and returns the y just below its rule; the chosen set draws
        /// from there down. Any kind without its own case, the queue test included, gets the short
        /// Queue page.
        /// </summary>
        public static void Draw(TestDrawContext ctx, TestKind kind)
        {
            Graphics g = ctx.G;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Narrow (slip/label) paper gets a 3 mm margin, A4 and the like 12 mm.
            float m = ctx.W < 120 ? 3f : 12f;
            // On an A4-width page m is 12, so content spans 186 mm; on 80 mm slip paper m is 3 and
            // content spans 74 mm.
            float y = Header(ctx, m);
            switch (kind)
            {
                case TestKind.Quick: Quick(ctx, m, y); break;
                case TestKind.ColorNozzle: ColorNozzle(ctx, m, y); break;
                case TestKind.Alignment: Alignment(ctx, m, y); break;
                case TestKind.PaperFeed: PaperFeed(ctx, m, y); break;
                case TestKind.TextBarcode: TextBarcode(ctx, m, y); break;
                case TestKind.Laser: Laser(ctx, m, y); break;
                case TestKind.Label: Label(ctx, m, y); break;
                default: Queue(ctx, m, y); break;
            }
        }

        // ---- page furniture ----

        static float Header(TestDrawContext ctx, float m)
        {
            Graphics g = ctx.G;
            bool narrow = ctx.W < 120;
            float right = ctx.W - m;
            // The logo is drawn only on wide paper, fitted into a 30 × 14 mm box at the top right;
            // the title width then shrinks by 34 mm (30 for the box plus a 4 mm gap).
            if (ctx.Logo != null && !narrow) Fit(g, ctx.Logo, new RectangleF(right - 30, m, 30, 14));
            float textW = right - m - (ctx.Logo != null && !narrow ? 34 : 0);
            float y = m;
            y += Text(g, "หน้าทดสอบ · " + ctx.SetTitle, narrow ? 9 : 14, true, Color.Black, m, y, textW);
            // Two lines: printer name, then time, page number and colour mode. Math.Max shows a
            // PageCount of 0 as 1.
            string sub = ctx.PrinterName + "\n" + DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " · หน้า " + (ctx.PageIndex + 1) + "/" + Math.Max(1, ctx.PageCount)
                + (ctx.Color ? " · สี" : " · ขาวดำ");
            y += Text(g, sub, narrow ? 6.5f : 8.5f, false, Color.DimGray, m, y + 0.5f, textW);
            // When a logo is shown, the rule is pushed down to at least the logo's bottom edge (m
            // + 14) so the line never crosses it, then 2 mm more.
            y = Math.Max(y, ctx.Logo != null && !narrow ? m + 14 : y) + 2;
            using (var pen = new Pen(Color.Gray, 0.2f)) g.DrawLine(pen, m, y, right, y);
            return y + 4;
        }

        static float Section(Graphics g, int n, string title, float x, float y, float w)
        {
            // Returns the y below the numbered title plus a 1.5 mm gap, which the caller draws
            // from.
            return y + Text(g, n + ". " + title, 10.5f, true, Color.Black, x, y, w) + 1.5f;
        }

        /// <summary>Draws text at (x, y) wrapped to width w; returns its height in mm.</summary>
        static float Text(Graphics g, string s, float pt, bool bold, Color c, float x, float y, float w)
        {
            return Text(g, s, pt, bold, c, new RectangleF(x, y, w, 0), StringAlignment.Near, StringAlignment.Near);
        }

        /// <summary>
        /// Text is laid out in device pixels: the box is mapped through the page transform and
        /// the font sized from points at the device's DPI, which gives the same page on every
        /// GDI+ (some lay text out wrongly in millimetre page units). A box height of 0 means as
        /// tall as the text.
        /// </summary>
        static float Text(Graphics g, string s, float pt, bool bold, Color c, RectangleF box, StringAlignment h, StringAlignment v)
        {
            // Both corners of the box pass through the world transform and then the page-unit
            // scale. At 600 dpi in millimetre units, unit is 600 / 25.4 ≈ 23.6, so x = 12 mm lands
            // at about 283 px.
            var pts = new[] { box.Location, new PointF(box.Right, box.Bottom) };
            using (Matrix world = g.Transform) world.TransformPoints(pts);
            float dpi = g.DpiY, unit = (g.PageUnit == GraphicsUnit.Millimeter ? dpi / 25.4f : 1f) * g.PageScale;
            for (int i = 0; i < 2; i++) pts[i] = new PointF(pts[i].X * unit, pts[i].Y * unit);
            // The caller's transform and page unit are saved here and restored in the finally, so
            // the pixel-space drawing never leaks into later millimetre drawing, even on an
            // exception.
            GraphicsState state = g.Save();
            try
            {
                g.ResetTransform();
                g.PageUnit = GraphicsUnit.Pixel;
                // Points become pixels at the device DPI: 10.5 pt at 600 dpi is 87.5 px.
                using (var f = new Font(FontName, pt * dpi / 72f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                using (var b = new SolidBrush(c))
                using (var sf = new StringFormat { Alignment = h, LineAlignment = v })
                {
                    // The wrap width is at least 1 px so a zero or negative box still measures.
                    float dw = Math.Max(1, pts[1].X - pts[0].X);
                    SizeF size = g.MeasureString(s, f, (int)dw, sf);
                    // A zero box height uses the measured height plus 1 px so the last line is not
                    // clipped; a real height lets PaperFeed centre its number vertically on the
                    // page.
                    float dh = box.Height > 0 ? pts[1].Y - pts[0].Y : size.Height + 1;
                    g.DrawString(s, f, b, new RectangleF(pts[0].X, pts[0].Y, dw, dh), sf);
                    // The returned height converts back from pixels to millimetres: 120 px at 600
                    // dpi is about 5.08 mm.
                    return size.Height * 25.4f / dpi;
                }
            }
            finally { g.Restore(state); }
        }

        static void Fit(Graphics g, Image img, RectangleF box)
        {
            // Scales uniformly by the tighter ratio, then right-aligns and centres vertically. A
            // 300 × 100 image in a 30 × 14 box gets k = 0.1, so it is drawn 30 × 10 mm, 2 mm down.
            float k = Math.Min(box.Width / img.Width, box.Height / img.Height);
            float w = img.Width * k, h = img.Height * k;
            g.DrawImage(img, box.Right - w, box.Y + (box.Height - h) / 2, w, h);
        }

        static void Fill(Graphics g, Color c, float x, float y, float w, float h)
        {
            using (var b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h);
        }

        static Color Ink(TestDrawContext ctx, Color c)
        {
            // In colour the input colour is returned unchanged; otherwise it becomes a grey of
            // equal weighted brightness. Magenta (236, 0, 140) gives 70.6 + 0 + 16.0 ≈ 86.
            if (ctx.Color) return c;
            int l = (int)(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
            return Color.FromArgb(l, l, l);
        }

        /// <summary>
        /// 0% is white and 100% black; integer maths gives Grey(25) = 255 − 63 = 192.
        /// </summary>
        static Color Grey(int percent) { int v = 255 - 255 * percent / 100; return Color.FromArgb(v, v, v); }

        /// <summary>A millimetre ruler of the given length with 1/5/10 mm ticks and cm numbers.</summary>
        static void Ruler(Graphics g, float x, float y, float length, bool vertical)
        {
            using (var pen = new Pen(Color.Black, 0.15f))
            {
                if (vertical) g.DrawLine(pen, x, y, x, y + length); else g.DrawLine(pen, x, y, x + length, y);
                // One tick per whole millimetre: a 100 mm ruler draws 101 ticks, 4 mm long at each
                // centimetre, 2.5 mm at each 5 mm, 1.5 mm otherwise.
                for (int i = 0; i <= (int)length; i++)
                {
                    float t = i % 10 == 0 ? 4f : i % 5 == 0 ? 2.5f : 1.5f;
                    if (vertical) g.DrawLine(pen, x, y + i, x + t, y + i); else g.DrawLine(pen, x + i, y, x + i, y + t);
                    if (i % 10 == 0)
                    {
                        // Labels are centimetre numbers (i / 10), offset beside or below the 4 mm
                        // tick.
                        if (vertical) Text(g, (i / 10).ToString(), 5.5f, false, Color.Black, x + 4.2f, y + i - 1.2f, 5);
                        else Text(g, (i / 10).ToString(), 5.5f, false, Color.Black, x + i - 0.8f, y + 4.2f, 5);
                    }
                }
            }
        }

        // Code 39: nine elements per character (bar, space, bar, ...), 1 = wide. Digits, '-' and
        // the '*' start/stop character cover the codes printed here.
        static readonly string Code39Chars = "0123456789-*";
        /// <summary>
        /// Twelve patterns, one per character of Code39Chars in the same order; Barcode finds each
        /// by that character's index.
        /// </summary>
        static readonly string[] Code39 = { "000110100", "100100001", "001100001", "101100000", "000110001", "100110000",
            "001110000", "000100101", "100100100", "001100100", "010000101", "010010100" };

        static void Barcode(Graphics g, string digits, float x, float y, float narrow, float h)
        {
            // Every code is framed by the start/stop character on both sides.
            string text = "*" + digits + "*";
            // Wide elements are 2.5 narrow units; pos advances across the page as bars and spaces
            // are laid down.
            float wide = narrow * 2.5f, pos = x;
            foreach (char ch in text)
            {
                string p = Code39[Code39Chars.IndexOf(ch)];
                for (int i = 0; i < 9; i++)
                {
                    float w = p[i] == '1' ? wide : narrow;
                    // Even positions are bars and are filled; odd positions are spaces and only
                    // move pos.
                    if (i % 2 == 0) Fill(g, Color.Black, pos, y, w, h);
                    pos += w;
                }
                // A narrow gap separates one character from the next.
                pos += narrow;
            }
            // The readable digits go under the bars, wrapped to the barcode's full width.
            Text(g, digits, 7, false, Color.Black, x, y + h + 0.5f, pos - x);
        }

        /// <summary>
        /// Each character is 3 wide and 6 narrow elements plus the gap, 14.5 narrow units in all.
        /// An 11-character code plus its two stop characters is 13 × 14.5 = 188.5 units, which at
        /// 0.33 mm comes to about 62 mm.
        /// </summary>
        static float BarcodeWidth(string digits, float narrow) { return (digits.Length + 2) * (narrow * 3 * 2.5f + narrow * 7); }

        /// <summary>The shop's QR picture, or a marked box when the shop has none.</summary>
        static void Qr(TestDrawContext ctx, float x, float y, float size)
        {
            // A shop QR image is scaled into the square; without one, a dashed square with a grey
            // caption marks its place.
            if (ctx.Qr != null) { ctx.G.DrawImage(ctx.Qr, x, y, size, size); return; }
            using (var pen = new Pen(Color.Gray, 0.3f) { DashStyle = DashStyle.Dash }) ctx.G.DrawRectangle(pen, x, y, size, size);
            Text(ctx.G, "QR ของร้าน", 6.5f, false, Color.Gray, x + 1, y + size / 2 - 2, size - 2);
        }

        /// <summary>
        /// An 11-character code of digits and '-', all of which Code39Chars covers.
        /// </summary>
        static string Code() { return DateTime.Now.ToString("yyMMdd-HHmm"); }

        // ---- the eight sets ----

        static void Quick(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G; float w = ctx.W - 2 * m;
            if (ctx.Color)
            {
                y = Section(g, 1, "สี 4 แถบ: ฟ้า · ชมพู · เหลือง · ดำ", m, y, w);
                Color[] bars = { Cyan, Magenta, Yellow, Color.Black };
                string[] names = { "ฟ้า (C)", "ชมพู (M)", "เหลือง (Y)", "ดำ (K)" };
                // Four bars with three 3 mm gaps: a 186 mm content width gives bars of 44.25 mm.
                float bw = (w - 9) / 4;
                for (int i = 0; i < 4; i++)
                {
                    Fill(g, bars[i], m + i * (bw + 3), y, bw, 18);
                    Text(g, names[i], 8, false, Color.Black, m + i * (bw + 3), y + 19, bw);
                }
            }
            else
            {
                y = Section(g, 1, "แถบเทา 5 ช่อง: ดำไปเทาอ่อน", m, y, w);
                // Five grey bars with four 3 mm gaps, stepping 100, 80, 60, 40, 20%.
                float bw = (w - 12) / 5;
                for (int i = 0; i < 5; i++)
                {
                    Fill(g, Grey(100 - i * 20), m + i * (bw + 3), y, bw, 18);
                    Text(g, (100 - i * 20) + "%", 8, false, Color.Black, m + i * (bw + 3), y + 19, bw);
                }
            }
            // Clears the 18 mm bars and their labels before the next section.
            y += 30;
            y = Section(g, 2, "เส้นทแยงตรวจหัวพิมพ์ (ต้องต่อเนื่อง ไม่ขาด)", m, y, w);
            // Colour pages cycle all four inks along the diagonals; mono pages use black only.
            Color[] lines = ctx.Color ? new[] { Cyan, Magenta, Yellow, Color.Black } : new[] { Color.Black };
            using (var pen = new Pen(Color.Black, 0.25f))
                for (int i = 0; i * 3f < w - 20; i++)
                {
                    pen.Color = lines[i % lines.Length];
                    g.DrawLine(pen, m + i * 3f, y + 25, m + i * 3f + 20, y);
                }
            y += 32;
            y = Section(g, 3, "ตัวหนังสือเล็กถึงใหญ่", m, y, w);
            // Each sample line moves y down by its own measured height plus 1 mm.
            foreach (float pt in new[] { 5f, 6f, 8f, 10f, 12f })
                y += Text(g, pt + " pt  ตัวอย่างข้อความภาษาไทย ABC abc 0123456789", pt, false, Color.Black, m, y, w) + 1;
        }

        static void ColorNozzle(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G; float w = ctx.W - 2 * m;
            Color[] inks = ctx.Color ? new[] { Cyan, Magenta, Yellow, Color.Black } : new[] { Color.Black };
            string[] names = { "C", "M", "Y", "K" };
            y = Section(g, 1, "ลายขั้นบันไดตรวจหัวพิมพ์ทีละสี (ทุกขั้นต้องมีเส้น)", m, y, w);
            // Blocks share the width with 3 mm gaps: four inks on 186 mm give 44.25 mm blocks, and
            // a mono page gets a single full-width black block.
            float blockW = (w - 3 * (inks.Length - 1)) / inks.Length;
            using (var pen = new Pen(Color.Black, 0.15f))
                for (int c = 0; c < inks.Length; c++)
                {
                    pen.Color = inks[c];
                    float x0 = m + c * (blockW + 3);
                    // 16 steps of short lines, each step one line lower, like a printer's nozzle check.
                    for (int s = 0; s < 16; s++)
                        for (int k = 0; k < 4; k++)
                        {
                            // Each of the 16 steps is a 1/16 slice of the block, with segments 0.6
                            // mm shorter than the slice so neighbouring steps stay apart.
                            float lx = x0 + s * (blockW / 16);
                            // Four rows 5 mm apart, each step dropping 1.2 mm and returning to the
                            // top after every fourth step.
                            float ly = y + k * 5 + (s % 4) * 1.2f;
                            g.DrawLine(pen, lx, ly, lx + blockW / 16 - 0.6f, ly);
                        }
                    Text(g, ctx.Color ? names[c] : "K", 8, true, Color.Black, x0, y + 21, blockW);
                }
            y += 30;
            y = Section(g, 2, "แถบไล่เฉดอ่อนไปเข้ม (ต้องเนียน ไม่มีเส้นคาด)", m, y, w);
            foreach (Color c in inks)
            {
                // Angle 0 makes each strip fade horizontally from white at the left to full ink at
                // the right.
                using (var b = new LinearGradientBrush(new RectangleF(m, y, w, 7), Color.White, c, 0f)) g.FillRectangle(b, m, y, w, 7);
                y += 9;
            }
            y += 3;
            y = Section(g, 3, "สีผสมและสีผิว", m, y, w);
            Color[] mixes = { Color.FromArgb(230, 30, 40), Color.FromArgb(0, 160, 70), Color.FromArgb(30, 60, 200), Color.FromArgb(245, 140, 20),
                Color.FromArgb(130, 50, 160), Color.FromArgb(120, 80, 40), Color.FromArgb(255, 224, 196), Color.FromArgb(241, 194, 150),
                Color.FromArgb(224, 172, 125), Color.FromArgb(198, 134, 90), Color.FromArgb(141, 85, 54), Color.FromArgb(90, 56, 37) };
            string[] mixNames = { "แดง", "เขียว", "น้ำเงิน", "ส้ม", "ม่วง", "น้ำตาล", "ผิว 1", "ผิว 2", "ผิว 3", "ผิว 4", "ผิว 5", "ผิว 6" };
            // Twelve swatches with eleven 2 mm gaps; Ink turns each into grey on mono pages.
            float sw = (w - 11 * 2) / 12;
            for (int i = 0; i < mixes.Length; i++)
            {
                Fill(g, Ink(ctx, mixes[i]), m + i * (sw + 2), y, sw, 14);
                Text(g, mixNames[i], 6.5f, false, Color.Black, m + i * (sw + 2), y + 15, sw + 2);
            }
        }

        static void Alignment(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G; float w = ctx.W - 2 * m;
            y = Section(g, 1, "เส้นคู่แนวตั้ง: ช่อง 0 ควรตรงกันพอดีที่สุด", m, y, w);
            // Nine equal columns, one per offset group from −4 to +4.
            float col = w / 9;
            using (var pen = new Pen(Color.Black, 0.2f))
            {
                for (int k = -4; k <= 4; k++)
                {
                    // Column centre; group k sits in column k + 4.
                    float x = m + (k + 4) * col + col / 2;
                    // Each group pairs a line with one offset by k × 0.1 mm: group 0 overlaps exactly.
                    for (int j = 0; j < 3; j++)
                    {
                        float lx = x - 3 + j * 3;
                        g.DrawLine(pen, lx, y, lx, y + 9);
                        // The lower half of each line is shifted sideways by k × 0.1 mm, so group
                        // −4 steps 0.4 mm left.
                        g.DrawLine(pen, lx + k * 0.1f, y + 9, lx + k * 0.1f, y + 18);
                    }
                    Text(g, k.ToString("+0;-0;0"), k == 0 ? 9 : 7.5f, k == 0, Color.Black, x - 3, y + 19, 10);
                }
                y += 28;
                y = Section(g, 2, "เส้นคู่แนวนอน", m, y, w);
                for (int k = -4; k <= 4; k++)
                {
                    float x = m + (k + 4) * col + 1;
                    for (int j = 0; j < 3; j++)
                    {
                        float ly = y + j * 3;
                        g.DrawLine(pen, x, ly, x + col / 2 - 1, ly);
                        // The right half of each line is shifted vertically by k × 0.1 mm.
                        g.DrawLine(pen, x + col / 2 - 1, ly + k * 0.1f, x + col - 2, ly + k * 0.1f);
                    }
                    Text(g, k.ToString("+0;-0;0"), k == 0 ? 9 : 7.5f, k == 0, Color.Black, x, y + 9, col);
                }
                y += 18;
                y = Section(g, 3, "วงกลม 60 มม. (ต้องกลม ไม่รี) และไม้บรรทัด 100 มม.", m, y, w);
                // 60 mm circle with a small cross marking its centre at (m + 35, y + 30).
                g.DrawEllipse(pen, m + 5, y, 60, 60);
                g.DrawLine(pen, m + 35, y + 28, m + 35, y + 32);
                g.DrawLine(pen, m + 33, y + 30, m + 37, y + 30);
            }
            // The ruler is cut short on narrow pages so it stays inside the content width.
            Ruler(g, m + 75, y + 10, Math.Min(100, w - 75), false);
            Text(g, "0 ถึง 10 ซม. = 100 มม.", 7.5f, false, Color.Black, m + 75, y + 20, 60);
            // A smudge-free check for ghosting: the same word in fine and bold strokes.
            Text(g, "ภาพคมไม่มีเงาซ้อน  Sharp Text", 11, false, Color.Black, m + 75, y + 32, w - 75);
        }

        static void PaperFeed(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G;
            // A frame 5 mm inside every edge: a missing side means printing off the paper or skew.
            using (var pen = new Pen(Color.Black, 0.5f)) g.DrawRectangle(pen, 5, 5, ctx.W - 10, ctx.H - 10);
            // A 160 pt page number centred on the whole page, using the box-height case of Text.
            Text(g, (ctx.PageIndex + 1).ToString(), 160, true, Color.Black, new RectangleF(0, 0, ctx.W, ctx.H), StringAlignment.Center, StringAlignment.Center);
            // The caption sits 40 mm below the page's vertical centre.
            Text(g, "แผ่นที่ " + (ctx.PageIndex + 1) + " จาก " + Math.Max(1, ctx.PageCount) + " · กรอบต้องครบ 4 ด้านและขนานกับขอบกระดาษ",
                10, false, Color.Black, m, ctx.H / 2 + 40, ctx.W - 2 * m);
        }

        static void TextBarcode(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G; float w = ctx.W - 2 * m;
            y = Section(g, 1, "ขนาดตัวอักษร 4–24 pt", m, y, w);
            foreach (float pt in new[] { 4f, 5f, 6f, 7f, 8f, 10f, 12f, 14f, 18f, 24f })
                y += Text(g, pt + " pt  กขค ABC abc 123", pt, false, Color.Black, m, y, w) + 0.5f;
            y += 3;
            y = Section(g, 2, "สระและวรรณยุกต์ภาษาไทย", m, y, w);
            foreach (float pt in new[] { 10f, 14f, 20f })
                y += Text(g, "น้ำ  ปู่  ก๋วยเตี๋ยว  ผู้ใหญ่  ฤๅษี", pt, false, Color.Black, m, y, w) + 0.5f;
            y += 3;
            y = Section(g, 3, "เส้นบาง บาร์โค้ด และ QR", m, y, w);
            float ly = y;
            foreach (float lw in new[] { 0.1f, 0.2f, 0.3f, 0.5f })
            {
                using (var pen = new Pen(Color.Black, lw)) g.DrawLine(pen, m, ly, m + 50, ly);
                Text(g, lw.ToString("0.0") + " มม.", 6.5f, false, Color.Black, m + 52, ly - 1.5f, 20);
                ly += 5;
            }
            Barcode(g, Code(), m + 78, y, 0.33f, 15);
            Qr(ctx, ctx.W - m - 28, y, 28);
        }

        static void Laser(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G;
            // The ruler runs down the left margin so a repeating mark's spacing can be read off.
            Ruler(g, 2, y, ctx.H - y - 5, true);
            // Content starts 4 mm right of the margin so it clears the ruler's ticks and numbers.
            float x = m + 4, w = ctx.W - x - m;
            y = Section(g, 1, "บล็อกดำเต็ม (ต้องเข้มสม่ำเสมอ)", x, y, w);
            Fill(g, Color.Black, x, y, w, 45);
            y += 50;
            y = Section(g, 2, "พื้นเทา 25 / 50 / 75%", x, y, w);
            // Three grey blocks with two 3 mm gaps.
            float bw = (w - 6) / 3;
            for (int i = 0; i < 3; i++)
            {
                Fill(g, Grey(25 * (i + 1)), x + i * (bw + 3), y, bw, 45);
                Text(g, 25 * (i + 1) + "%", 8, false, Color.Black, x + i * (bw + 3), y + 46, bw);
            }
            y += 56;
            y = Section(g, 3, "พื้นที่ว่าง: รอยเปื้อนซ้ำเป็นระยะ ให้วัดระยะด้วยไม้บรรทัดด้านซ้าย", x, y, w);
            Text(g, "ระยะรอยซ้ำช่วยบอกชิ้นส่วนที่เสีย (ดรัม / ชุดความร้อน)", 8, false, Color.DimGray, x, y, w);
        }

        static void Label(TestDrawContext ctx, float m, float y)
        {
            Graphics g = ctx.G; float w = ctx.W - 2 * m;
            // Border 1 mm inside the label edge.
            using (var pen = new Pen(Color.Black, 0.4f)) g.DrawRectangle(pen, 1, 1, ctx.W - 2, ctx.H - 2);
            // The bar width fits the whole code into the content width, capped at 0.33 mm: a 50 mm
            // width gives 50 / 188.5 ≈ 0.265 mm.
            float narrow = Math.Min(0.33f, w / BarcodeWidth(Code(), 1f));
            Barcode(g, Code(), m, y, narrow, 10);
            y += 15;
            // The QR shrinks to what the page leaves above the density strip (about 14 mm).
            float q = Math.Min(Math.Min(26, w), ctx.H - y - 16);
            // A QR under 8 mm is left out entirely; otherwise it is centred and y moves below it.
            if (q >= 8) { Qr(ctx, m + (w - q) / 2, y, q); y += q + 2; }
            y += Text(g, "แถบความเข้ม", 7, true, Color.Black, m, y, w) + 0.5f;
            // Five cells fill the content width exactly, with no gaps.
            float sw = w / 5;
            for (int i = 0; i < 5; i++)
            {
                Fill(g, Grey(20 * (i + 1)), m + i * sw, y, sw, 6);
                Text(g, 20 * (i + 1) + "%", 5.5f, false, Color.Black, m + i * sw, y + 6.5f, sw);
            }
        }

        static void Queue(TestDrawContext ctx, float m, float y)
        {
            // The queue test prints only this number and note under the header, keeping each job
            // small.
            Text(ctx.G, "งานทดสอบคิว " + (ctx.PageIndex + 1) + "/" + Math.Max(1, ctx.PageCount) + "\nงานเล็กนี้ใช้ตรวจว่าคิวงานพิมพ์ออกครบ ไม่ค้าง",
                11, false, Color.Black, m, y, ctx.W - 2 * m);
        }
    }
}
