/*
 * Provides the test-page picker for a print troubleshooter. TestPageCatalog.DetectFamily
 * classifies the printer from its name, driver and paper width. SetsFor filters a fixed catalogue
 * of test sets for that printer type and marks the first remaining one as recommended. That list
 * is handed to TestOptionList.SetSets, which paints one fixed-height row per set and raises
 * SelectionChanged when the user clicks a different row. After printing, QuestionsFor supplies the
 * check questions for the chosen kind, each with a hint, a likely cause and a fix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>รายการเซ็ตทดสอบแบบเลือกแถว (ไอคอน · ชื่อ · คำอธิบาย · จำนวนหน้า · หมึก)</summary>
    public class TestOptionList : Control
    {
        /// <summary>
        /// Every row has this one height, so hit-testing is a plain division of the mouse Y by
        /// RowH, and the control's height is a multiple of it.
        /// </summary>
        static readonly int RowH = IosTheme.Px(60);
        /// <summary>
        /// Index into _sets; SetSets resets it to 0 without raising SelectionChanged, so only user
        /// clicks fire the event.
        /// </summary>
        private int _selected;
        public int Selected { get { return _selected; } }
        public event EventHandler SelectionChanged;
        private List<TestSetInfo> _sets = new List<TestSetInfo>();
        /// <summary>
        /// -1 means no row is under the pointer; OnPaint compares each index against it to draw the
        /// hover fill.
        /// </summary>
        private int _hover = -1;

        public TestOptionList()
        {
            // UserPaint plus double buffering lets OnPaint draw every row itself without flicker;
            // ResizeRedraw repaints on width changes, since the pill and title widths depend on
            // Width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Returns exactly rows × RowH with no minimum, so 0 rows gives 0, unlike SetSets, which
        /// keeps at least one row of height.
        /// </summary>
        public int PreferredHeightFor(int rows) { return rows * RowH; }

        /// <summary>
        /// Replaces the whole list, selects the first row and resizes the control to fit, e.g. 5
        /// sets give 5 × RowH; an empty list still keeps one RowH of height.
        /// </summary>
        public void SetSets(List<TestSetInfo> sets)
        {
            _sets = sets;
            _selected = 0;
            Height = Math.Max(RowH, sets.Count * RowH);
            Invalidate();
        }

        /// <summary>
        /// The row under the pointer is e.Y / RowH; any point below the last row becomes -1, and
        /// the control repaints only when the hovered index actually changes.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { int i = e.Y / RowH; if (i >= _sets.Count) i = -1; if (i != _hover) { _hover = i; Invalidate(); } base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = -1; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Selection changes on release, not press; clicks below the last row and clicks on the
        /// already-selected row are ignored, so SelectionChanged fires only for a real change.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { int i = e.Y / RowH; if (i >= 0 && i < _sets.Count && i != _selected) { _selected = i; Invalidate(); if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); } base.OnMouseUp(e); }

        /// <summary>
        /// Picks the ink pill's tone: "มาก" gives Danger, "ปานกลาง" gives Warning, and any other
        /// value, such as "น้อย" or "น้อยมาก", falls through to Success.
        /// </summary>
        private static IosTone InkTone(string ink) { return ink == "มาก" ? IosTone.Danger : (ink == "ปานกลาง" ? IosTone.Warning : IosTone.Success); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(IosTheme.Surface);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            for (int i = 0; i < _sets.Count; i++)
            {
                TestSetInfo s = _sets[i];
                Rectangle row = new Rectangle(0, i * RowH, Width, RowH);
                if (i == _hover) using (SolidBrush hv = new SolidBrush(IosTheme.SurfaceHover)) g.FillRectangle(hv, row);
                // The separator is drawn on the top edge of every row except the first. It starts
                // at x = Px(44), so it does not run under the selection circle.
                if (i > 0) using (Pen sep = new Pen(IosTheme.Separator)) g.DrawLine(sep, IosTheme.Px(44), row.Y, row.Right, row.Y);
                // วงกลมเลือก
                Rectangle rr = new Rectangle(IosTheme.Px(14), row.Y + (RowH - IosTheme.Px(18)) / 2, IosTheme.Px(18), IosTheme.Px(18));
                // The selection circle is outlined in Accent for the selected row and TextMuted
                // otherwise; only the selected row also gets the filled inner dot.
                using (Pen rp = new Pen(i == _selected ? IosTheme.Accent : IosTheme.TextMuted, 1.6f)) g.DrawEllipse(rp, rr);
                if (i == _selected) using (SolidBrush dot = new SolidBrush(IosTheme.Accent)) g.FillEllipse(dot, rr.X + IosTheme.Px(4), rr.Y + IosTheme.Px(4), IosTheme.Px(10), IosTheme.Px(10));
                // ไอคอน
                IosTheme.DrawIconTile(g, new Rectangle(IosTheme.Px(42), row.Y + (RowH - IosTheme.Px(30)) / 2, IosTheme.Px(30), IosTheme.Px(30)), s.TileColor, s.Icon);
                // ด้านขวา สองบรรทัด: N หน้า / ป้ายหมึก
                Font fTiny = IosTheme.F(8.5f, false);
                // The pill text is the prefix "หมึก" joined to the set's Ink value, and its
                // measured width sizes the pill below.
                string inkTag = "หมึก" + s.Ink;
                Size tagSize = TextRenderer.MeasureText(inkTag, fTiny);
                // The selection flag is passed to IosTheme.F, so the title font of the selected
                // row is requested differently from the others.
                Font fName = IosTheme.F(10f, i == _selected);
                // The height of "Ag" in each font stands in for a line height: hTag is the title
                // line, hMeta2 the small second line.
                Size hName = TextRenderer.MeasureText(g, "Ag", fName); int hTag = hName.Height;
                Size hMeta = TextRenderer.MeasureText(g, "Ag", fTiny); int hMeta2 = hMeta.Height;
                // Centres the two-line block, title line plus a Px(2) gap plus the detail line,
                // vertically in the row; line2Top starts just below the title line and that gap.
                int line1Top = row.Y + (RowH - hTag - hMeta2 - IosTheme.Px(2)) / 2;
                int line2Top = line1Top + hTag + IosTheme.Px(2);
                int metaH = hMeta2 + IosTheme.Px(2);
                // The ink pill is right-aligned with a Px(14) margin from the row's right edge,
                // padded Px(14) wider than its text, and sits on the second line, nudged up by
                // Px(1).
                Rectangle pill = new Rectangle(row.Right - IosTheme.Px(14) - tagSize.Width - IosTheme.Px(14), line2Top - IosTheme.Px(1), tagSize.Width + IosTheme.Px(14), metaH);
                IosTheme.DrawPill(g, pill, inkTag, InkTone(s.Ink), fTiny);
                string pagesText = s.Pages + " หน้า"; Size psz = TextRenderer.MeasureText(pagesText, fTiny);
                // The page count is right-aligned to the pill's right edge on the first line, so
                // the two right-hand items line up in one column.
                TextRenderer.DrawText(g, pagesText, fTiny, new Rectangle(pill.Right - psz.Width, line1Top, psz.Width, hTag), IosTheme.TextSecondary, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                int textLeft = IosTheme.Px(84);
                // Title and description get the space between textLeft and the pill, less a Px(10)
                // gap; a Px(10) floor keeps the rectangle non-empty when the row is very narrow.
                int innerW = Math.Max(IosTheme.Px(10), pill.Left - textLeft - IosTheme.Px(10));
                TextRenderer.DrawText(g, s.Title, fName, new Rectangle(textLeft, line1Top, innerW, hTag), IosTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                if (s.Recommended)
                {
                    // The recommended badge is placed just after the measured width of the full
                    // title, which may be wider than the ellipsised text actually drawn.
                    Rectangle rp = new Rectangle(textLeft + TextRenderer.MeasureText(s.Title, fName).Width + IosTheme.Px(4), line1Top + (hTag - metaH) / 2, TextRenderer.MeasureText("แนะนำ", fTiny).Width + IosTheme.Px(12), metaH);
                    // The badge is drawn only when its right edge stays Px(4) clear of the ink
                    // pill, so on narrow rows it is simply dropped.
                    if (rp.Right < pill.Left - IosTheme.Px(4)) IosTheme.DrawPill(g, rp, "แนะนำ", IosTone.Accent, fTiny);
                }
                TextRenderer.DrawText(g, s.Description, fTiny, new Rectangle(textLeft, line2Top, innerW, hMeta2), IosTheme.TextSecondary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
        }
    }

    public static class TestPageCatalog
    {
        /// <summary>ตรวจว่าเครื่องเป็นประเภทใด จากชื่อเครื่อง ชื่อไดร์เวอร์ และความกว้างกระดาษ</summary>
        public static PrinterFamily DetectFamily(string printerName, string driverName, float paperWidthMm)
        {
            // Name and driver are joined with a space and lowercased, and each hint is then
            // matched as a substring anywhere in that text; null parts count as empty.
            string all = ((printerName ?? "") + " " + (driverName ?? "")).ToLowerInvariant();
            string[] labelHints = { "xprinter", "xp-", "tsc ", "tsc-", "zebra", "label", "pos-", "pos58", "pos80", "receipt", "thermal", "gprinter", "godex", "58mm", "80mm", "slip" };
            // Label hints are checked before anything else, so a label hint wins even if the text
            // also holds a laser hint.
            foreach (string h in labelHints) if (all.Contains(h)) return PrinterFamily.Label;
            // Width is checked only when positive, so 0 (unknown) skips it. Example: no hints and
            // 100 mm paper gives Label; 210 mm paper falls through to the laser hints.
            if (paperWidthMm > 0f && paperWidthMm < 120f) return PrinterFamily.Label;     // หน้ากว้าง < 12 ซม. น่าจะสลิป/สติกเกอร์
            string[] laserHints = { "laser", "lbp", "hl-l", "dcp-l", "mfc-l", "imageclass", "i-sensys", "ir-adv", "ricoh", "kyocera", "ecosys", "bizhub", "docuprint", "apeos", "pantum", "m404", "m501", "mf4", "mf2", "mf6" };
            foreach (string h in laserHints) if (all.Contains(h)) return PrinterFamily.Laser;
            // Anything matching no hint and not narrow defaults to Inkjet. Example: "Office Laser
            // 1" with 210 mm paper contains "laser" and returns Laser.
            return PrinterFamily.Inkjet;
        }

        public static string FamilyText(PrinterFamily f, bool color)
        {
            // The color flag only changes the wording for Laser and Inkjet; Label has one text
            // either way.
            switch (f) { case PrinterFamily.Laser: return color ? "เลเซอร์สี" : "เลเซอร์ขาวดำ"; case PrinterFamily.Label: return "เครื่องพิมพ์สติกเกอร์ / สลิป"; default: return color ? "อิงค์เจ็ท / อิงค์แท็งก์ · พิมพ์สีได้" : "อิงค์เจ็ท · ขาวดำ"; }
        }

        /// <summary>รายการเซ็ต กรองตามประเภทเครื่อง ตัวแรกที่เหลือถูกทำเครื่องหมายแนะนำ</summary>
        public static List<TestSetInfo> SetsFor(PrinterFamily family, bool color, out int hiddenCount)
        {
            // Fresh TestSetInfo objects are built on every call, so setting Recommended below
            // never carries over to an earlier call's list.
            List<TestSetInfo> all = new List<TestSetInfo>();
            all.Add(Make(TestKind.Quick, "ด่วน", "พิมพ์ได้ไหม ดูสีคร่าว ๆ อ่านผลเป็นภาษาไทย", 1, "น้อย", Ui3Icon.Spark, Color.FromArgb(29, 158, 117)));
            all.Add(Make(TestKind.ColorNozzle, "สีและหัวพิมพ์ละเอียด", "ลายตรวจหัวพิมพ์ทีละสี สีผสม แถบไล่เฉด สีผิว", 1, "ปานกลาง", Ui3Icon.Image, Color.FromArgb(212, 83, 126)));
            all.Add(Make(TestKind.Alignment, "ตั้งแนวหัวพิมพ์", "เส้นคู่แนวตั้ง/แนวนอน ไม้บรรทัด วงกลม ดูภาพเบลอ เงาซ้อน", 1, "น้อย", Ui3Icon.Swap, Color.FromArgb(127, 119, 221)));
            all.Add(Make(TestKind.PaperFeed, "การป้อนกระดาษ", "3 หน้าติดกัน เลขหน้า กรอบขอบ ดูกระดาษดึงซ้อน เบี้ยว", 3, "น้อย", Ui3Icon.Copy, Color.FromArgb(55, 138, 221)));
            all.Add(Make(TestKind.TextBarcode, "ตัวหนังสือและบาร์โค้ด", "ขนาด 4–24 pt ภาษาไทยสระ/วรรณยุกต์ เส้นบาง บาร์โค้ด QR", 1, "น้อย", Ui3Icon.TestPage, Color.FromArgb(68, 68, 65)));
            all.Add(Make(TestKind.Laser, "เลเซอร์ / โทนเนอร์", "บล็อกดำ พื้นเทา ไม้บรรทัดวัดรอยเปื้อนซ้ำ", 1, "มาก", Ui3Icon.Chip, Color.FromArgb(24, 95, 165)));
            all.Add(Make(TestKind.Label, "สติกเกอร์ / สลิป", "หน้าแคบ บาร์โค้ด QR แถบความเข้ม", 1, "น้อย", Ui3Icon.QrCode, Color.FromArgb(186, 117, 23)));
            all.Add(Make(TestKind.Queue, "คิวงาน", "ส่งงานเล็ก 3 งาน จับเวลาว่าออกครบไหม ค้างแล้วซ่อมให้", 3, "น้อยมาก", Ui3Icon.Queue, Color.FromArgb(186, 117, 23)));
            List<TestSetInfo> shown = new List<TestSetInfo>();
            foreach (TestSetInfo s in all)
            {
                bool ok;
                switch (s.Kind)
                {
                    // ColorNozzle is the only set that depends on color; it needs an inkjet that
                    // prints color.
                    case TestKind.ColorNozzle: ok = family == PrinterFamily.Inkjet && color; break;    // ใบสี/ไล่สีต้องใช้สี
                    case TestKind.Alignment: ok = family == PrinterFamily.Inkjet; break;
                    case TestKind.Laser: ok = family == PrinterFamily.Laser; break;
                    case TestKind.Label: ok = family == PrinterFamily.Label; break;
                    case TestKind.PaperFeed: ok = family != PrinterFamily.Label; break;
                    case TestKind.TextBarcode: ok = family != PrinterFamily.Label; break;
                    case TestKind.Quick: ok = family != PrinterFamily.Label; break;
                    // Queue and any kind not listed are shown for every family.
                    default: ok = true; break;
                }
                if (ok) shown.Add(s);
            }
            // Whatever survives first in catalogue order is recommended: Quick for Inkjet and
            // Laser, Label for the Label family.
            if (shown.Count > 0) shown[0].Recommended = true;
            // Reports how many sets were filtered out. Example: a monochrome Inkjet keeps Quick,
            // Alignment, PaperFeed, TextBarcode and Queue, so 8 − 5 = 3 are hidden. A Label
            // printer keeps only Label and Queue, hiding 6.
            hiddenCount = all.Count - shown.Count;
            return shown;
        }

        private static TestSetInfo Make(TestKind k, string title, string desc, int pages, string ink, Ui3Icon icon, Color tile)
        { return new TestSetInfo { Kind = k, Title = title, Description = desc, Pages = pages, Ink = ink, Icon = icon, TileColor = tile }; }

        /// <summary>คำถามที่ใช้ประเมินผลหลังพิมพ์ พร้อมสาเหตุและวิธีแก้</summary>
        public static List<TestQuestion> QuestionsFor(TestKind kind, bool color)
        {
            // Each TestQuestion carries four strings in this order: the yes/no question, where to
            // look on the page, the likely cause and the fix.
            List<TestQuestion> qs = new List<TestQuestion>();
            switch (kind)
            {
                case TestKind.Quick:
                    // Only the Quick kind reads color: a color printer is asked about four color
                    // bars, a monochrome one about five grey steps.
                    if (color) qs.Add(new TestQuestion("สีครบทั้ง 4 แถบไหม?", "ดูแถบ ฟ้า · ชมพู · เหลือง · ดำ ในหัวข้อที่ 1", "หมึกบางสีหมด หรือหัวพิมพ์ตัน", "เติมหมึกสีที่ซีด/หายไป แล้วสั่งล้างหัวพิมพ์ (Head Cleaning) จากโปรแกรมของเครื่องพิมพ์ 1–2 ครั้ง"));
                    else qs.Add(new TestQuestion("แถบเทาเห็นครบทั้ง 5 ช่องไหม?", "ดูแถบไล่จากดำไปเทาอ่อนในหัวข้อที่ 1", "หมึก/ผงหมึกใกล้หมด", "เติมหมึกหรือเปลี่ยนตลับ แล้วพิมพ์ทดสอบอีกครั้ง"));
                    qs.Add(new TestQuestion("เส้นตรวจหัวพิมพ์ต่อเนื่อง ไม่ขาดไหม?", "ดูเส้นทแยงในหัวข้อที่ 2 ถ้ามีช่องว่างหรือขาดเป็นช่วง ๆ ให้ตอบ \"ไม่\"", "หัวพิมพ์ตันบางส่วน", "ล้างหัวพิมพ์ แล้วพิมพ์ชุด \"สีและหัวพิมพ์ละเอียด\" ถ้ายังขาดหลังล้าง 3 ครั้ง ควรให้ร้านล้างแบบลึก"));
                    qs.Add(new TestQuestion("ตัวหนังสือคมชัด ไม่เป็นเงาซ้อนไหม?", "ดูตัวหนังสือขนาดเล็กสุดในหัวข้อที่ 3", "หัวพิมพ์เยื้อง หรือกระดาษไม่เหมาะ", "พิมพ์ชุด \"ตั้งแนวหัวพิมพ์\" แล้วใช้เมนู Print Head Alignment ของเครื่องพิมพ์ และตรวจว่าเลือกชนิดกระดาษถูก"));
                    break;
                case TestKind.ColorNozzle:
                    qs.Add(new TestQuestion("ลายขั้นบันไดครบทุกเส้น ทุกสีไหม?", "แต่ละสีต้องมีเส้นสั้นเรียงครบทุกขั้น ไม่มีขั้นที่หายไป", "หัวพิมพ์ตัน (สีที่เส้นหาย)", "ล้างหัวพิมพ์ 1–2 ครั้ง แล้วพิมพ์ชุดนี้ซ้ำ ถ้าเส้นยังหายหลังล้าง 3 ครั้ง ให้ร้านล้างแบบลึก"));
                    qs.Add(new TestQuestion("แถบไล่เฉดเนียน ไม่มีเส้นคาดไหม?", "ดูแถบไล่สีจากอ่อนไปเข้ม ถ้ามีเส้นขาวหรือเส้นเข้มคาดเป็นระยะให้ตอบ \"ไม่\"", "หัวพิมพ์ตันเล็กน้อย หรือการป้อนกระดาษไม่สม่ำเสมอ", "ล้างหัวพิมพ์ และตั้งค่าคุณภาพการพิมพ์เป็น \"สูง\""));
                    qs.Add(new TestQuestion("สีผสมและสีผิวดูถูกต้อง ไม่เพี้ยนไหม?", "เทียบกับสีที่ควรเป็น เช่น แดงต้องไม่ออกส้ม สีผิวต้องไม่เขียว", "หมึกบางสีผิดช่อง/ปนกัน หรือใช้หมึกไม่ตรงรุ่น", "ตรวจว่าเติมหมึกถูกช่อง ถ้าเพิ่งเติมหมึกผิดสีควรให้ร้านล้างระบบหมึก"));
                    break;
                case TestKind.Alignment:
                    qs.Add(new TestQuestion("เส้นคู่ที่ช่อง 0 ตรงกันพอดีที่สุดไหม?", "ดูกลุ่มเส้นคู่แนวตั้งและแนวนอน ช่องที่ตรงที่สุดควรเป็นช่อง 0", "หัวพิมพ์เยื้อง", "ใช้เมนู Print Head Alignment ในโปรแกรมของเครื่องพิมพ์"));
                    qs.Add(new TestQuestion("วงกลมกลมไม่รี และไม้บรรทัด 100 มม. วัดได้ 100 มม. ไหม?", "ใช้ไม้บรรทัดจริงวัดเทียบ", "ขนาดกระดาษหรือการย่อ/ขยายไม่ถูกต้อง", "ตั้งขนาดกระดาษในเครื่องพิมพ์ให้ตรงกับกระดาษจริง (A4) และปิด \"ย่อให้พอดีหน้า\""));
                    break;
                case TestKind.PaperFeed:
                    qs.Add(new TestQuestion("ออกมาครบ 3 แผ่น เรียงหน้า 1 · 2 · 3 ไหม?", "นับแผ่นและดูเลขหน้าใหญ่กลางกระดาษ", "กระดาษดึงซ้อนหรือดึงไม่เข้า", "คลี่กระดาษก่อนใส่ถาด อย่าใส่เกินขีด ถ้ายังเป็นอยู่ลูกยางดึงกระดาษอาจสึก ควรให้ร้านตรวจ"));
                    qs.Add(new TestQuestion("กระดาษไม่เบี้ยว ไม่ยับไหม?", "ดูกรอบรอบหน้าต้องขนานกับขอบกระดาษ", "ตัวกั้นกระดาษหลวม หรือกระดาษชื้น", "ปรับตัวกั้นในถาดให้ชิดกระดาษ และใช้กระดาษใหม่ที่ไม่ชื้น"));
                    qs.Add(new TestQuestion("เห็นกรอบครบทั้ง 4 ด้านไหม?", "ถ้าขอบด้านใดหายไป แปลว่าพิมพ์ตกขอบ", "พิมพ์ตกขอบ / ขนาดกระดาษไม่ตรง", "ตั้งขนาดกระดาษให้ตรงกับกระดาษจริง (A4)"));
                    break;
                case TestKind.TextBarcode:
                    qs.Add(new TestQuestion("อ่านตัวหนังสือขนาด 6 pt ได้ไหม?", "ดูบรรทัด \"6 pt\" ในหัวข้อที่ 1", "ความละเอียดต่ำหรือหมึกจาง", "ตั้งค่าคุณภาพการพิมพ์เป็น \"มาตรฐาน\" หรือ \"สูง\" และตรวจระดับหมึก"));
                    qs.Add(new TestQuestion("สระ/วรรณยุกต์ภาษาไทยอยู่ถูกที่ ไม่ลอย ไม่ทับกันไหม?", "ดูคำว่า น้ำ ปู่ ก๋วยเตี๋ยว ในหัวข้อที่ 2", "ฟอนต์ภาษาไทยในเครื่องพิมพ์หรือไดร์เวอร์มีปัญหา", "ติดตั้งไดร์เวอร์แท้จากผู้ผลิต หรือให้ร้านตรวจ"));
                    qs.Add(new TestQuestion("สแกนบาร์โค้ดหรือ QR ได้ไหม?", "ลองสแกนด้วยมือถือ", "ภาพไม่คมพอให้สแกน", "ตั้งค่าคุณภาพเป็น \"สูง\" และตรวจหัวพิมพ์ด้วยชุด \"ด่วน\""));
                    break;
                case TestKind.Laser:
                    qs.Add(new TestQuestion("บล็อกดำเข้มสม่ำเสมอไหม?", "ดูบล็อกดำในหัวข้อที่ 1 ต้องไม่มีจุดขาวหรือเส้นจาง", "ผงหมึกใกล้หมด หรือดรัมเสื่อม", "เขย่าตลับหมึกเบา ๆ ซ้าย-ขวา แล้วลองใหม่ ถ้ายังจางให้เปลี่ยนตลับหรือดรัม"));
                    qs.Add(new TestQuestion("พื้นเทาเนียน ไม่เป็นปื้นไหม?", "ดูแถบเทา 25 / 50 / 75% ในหัวข้อที่ 2", "ผงหมึกกระจายไม่สม่ำเสมอ", "เปลี่ยนตลับหมึก ถ้ายังเป็นอยู่ให้ร้านตรวจชุดลูกกลิ้ง"));
                    qs.Add(new TestQuestion("ไม่มีรอยเปื้อนซ้ำเป็นระยะ ๆ ใช่ไหม?", "ถ้ามีรอยซ้ำ ให้วัดระยะด้วยไม้บรรทัดด้านซ้าย", "ชิ้นส่วนลูกกลิ้งมีรอย (ดรัม / ชุดความร้อน)", "จดระยะรอยซ้ำที่วัดได้ แล้วส่งให้ร้าน ร้านจะบอกได้ว่าชิ้นไหนเสีย"));
                    break;
                case TestKind.Label:
                    qs.Add(new TestQuestion("พิมพ์เต็มความกว้าง ไม่ตกขอบไหม?", "ดูกรอบรอบสลิป", "ตั้งขนาดกระดาษไม่ตรง", "ตั้งขนาดกระดาษในไดร์เวอร์ให้ตรง (58 มม. / 80 มม. / ขนาดสติกเกอร์)"));
                    qs.Add(new TestQuestion("ตัวหนังสือและบาร์โค้ดคม ไม่จางไหม?", "ดูแถบความเข้มด้านล่าง", "หัวพิมพ์ความร้อนสกปรก หรือตั้งความเข้มต่ำ", "เช็ดหัวพิมพ์ด้วยแอลกอฮอล์ และเพิ่มค่า Darkness/Density ในไดร์เวอร์"));
                    qs.Add(new TestQuestion("สแกนบาร์โค้ดหรือ QR ได้ไหม?", "ลองสแกนด้วยมือถือ", "ภาพไม่คมพอให้สแกน", "เพิ่มความเข้ม และใช้กระดาษความร้อนของแท้"));
                    break;
            }
            // Queue has no case here, so it gets an empty list, and so does any other unlisted
            // kind.
            return qs;
        }
    }
}
