/*
 * Builds small, borderless, rounded modal dialogs by stacking rows top-down on one panel, with a
 * running vertical cursor that each added row moves down. The private constructor draws the header
 * (an icon tile, the title and an optional intro) and creates the primary and cancel buttons. Each
 * static factory adds its own controls at the cursor and then calls Finish, which places the
 * buttons under the last row, sizes the window and clips it to a rounded shape. The nested
 * controls paint themselves from the owning dialog's palette and accent. Callers show the dialog
 * with Present and then read Scope, FirstSetting, SecondSetting, Expiry or Printers.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class CareDialog : Form {
    /// <summary>
    /// Inner is the width of the content column: 552 - 2 * 28 = 496 pixels. Every row spans from
    /// Side to Side + Inner.
    /// </summary>
    const int Wide = 552, Side = 28, Inner = Wide - Side * 2;
    /// <summary>
    /// The fonts are sized in pixels and shared by all instances. AutoScaleMode is None, so every
    /// layout number below is a raw pixel value.
    /// </summary>
    static readonly Font TitleFont = new Font("Leelawadee UI", 23, FontStyle.Bold, GraphicsUnit.Pixel);
    static readonly Font BodyFont = new Font("Leelawadee UI", 16, FontStyle.Regular, GraphicsUnit.Pixel);
    static readonly Font Strong = new Font("Leelawadee UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
    static readonly Font DetailFont = new Font("Leelawadee UI", 15, FontStyle.Regular, GraphicsUnit.Pixel);
    readonly SuiteHubForm.HubTheme palette;
    readonly Panel surface;
    readonly ActionButton primary, secondary;
    readonly Color accent;
    Option first, second;
    PrinterQueueManager.Ui3Icon glyph;
    /// <summary>
    /// cursor is the y position for the next row. The constructor sets it below the header, each
    /// row adds its height plus a gap, and Finish reads it to place the buttons.
    /// </summary>
    int cursor;

    /// <summary>
    /// Returns "Domain" only when a second option exists and is checked. Dialogs without options,
    /// where second is null, report "Private".
    /// </summary>
    internal string Scope {
        get { return second != null && second.Checked ? "Domain" : "Private"; }
    }

    /// <summary>
    /// Linear blend where percent is the weight of b, e.g. Mix(White, Black, 12) gives 255 * 88 /
    /// 100 = 224 per channel. The three-argument FromArgb makes the result fully opaque.
    /// </summary>
    static Color Mix(Color a, Color b, int percent) {
        int q = 100 - percent;
        return Color.FromArgb((a.R * q + b.R * percent) / 100, (a.G * q + b.G * percent) / 100, (a.B * q + b.B * percent) / 100);
    }
    /// <summary>
    /// Fills and then outlines the same rounded path, so the border is drawn over the edge of the
    /// fill.
    /// </summary>
    static void Shape(Graphics g, Rectangle r, int radius, Color fill, Color edge, float stroke = 1) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = SuiteHubForm.RoundedRect(r, radius))
        using (Brush brush = new SolidBrush(fill))
        using (Pen pen = new Pen(edge, stroke)) {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
    }
    /// <summary>
    /// Draws one line of text, vertically centred, with an ellipsis when it is too long and with
    /// &amp; shown literally.
    /// </summary>
    static void Line(Graphics g, string text, Font font, Rectangle rect, Color ink, bool center = false) {
        TextRenderer.DrawText(g, text, font, rect, ink,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | (center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left));
    }

    /// <summary>
    /// Owner-painted button. A main button closes the modal dialog with OK and any other with
    /// Cancel. A close button shows only an X glyph.
    /// </summary>
    sealed class ActionButton : Button {
        readonly CareDialog dialog;
        readonly bool main, close;
        internal ActionButton(CareDialog d, string text, bool main, bool close = false) {
            dialog = d; this.main = main; this.close = close;
            Text = text; AccessibleName = text; Cursor = Cursors.Hand; FlatStyle = FlatStyle.Flat;
            // The X button is left out of the tab order. It is still reached through Escape when
            // it is the CancelButton.
            Font = Strong; UseMnemonic = false; DoubleBuffered = true; TabStop = !close;
            DialogResult = main ? DialogResult.OK : DialogResult.Cancel;
        }
        protected override void OnPaint(PaintEventArgs e) {
            SuiteHubForm.HubTheme t = dialog.palette; Graphics g = e.Graphics;
            g.Clear(t.Card);
            // Hover is decided at paint time from the current mouse position rather than from
            // stored state.
            bool hot = ClientRectangle.Contains(PointToClient(Cursor.Position));
            Color fill = main ? Color.FromArgb(19, 92, 201) : (close ? t.Card : t.CardSoft);
            if (hot) fill = Mix(fill, main ? Color.Black : t.Blue, 12);
            // A blue focus ring appears only when focused and Windows is showing focus cues.
            // Otherwise the main and close buttons use their fill as the edge, so no border shows.
            Color edge = Focused && ShowFocusCues ? t.Blue : (close || main ? fill : t.Border);
            CareDialog.Shape(g, new Rectangle(2, 2, Width - 5, Height - 5), 10, fill, edge, Focused && ShowFocusCues ? 2 : 1);
            if (close) {
                using (Pen pen = new Pen(t.Muted, 1.8F)) {
                    // The X is two 12-pixel diagonals crossing at the button centre.
                    int x = Width / 2, y = Height / 2;
                    g.DrawLine(pen, x - 6, y - 6, x + 6, y + 6);
                    g.DrawLine(pen, x + 6, y - 6, x - 6, y + 6);
                }
            } else {
                CareDialog.Line(g, Text, Font, ClientRectangle, main ? Color.White : t.Ink, true);
            }
        }
    }

    /// <summary>
    /// Radio card painted as a tile. Two options in the same surface are mutually exclusive because
    /// they are RadioButtons sharing one parent.
    /// </summary>
    sealed class Option : RadioButton {
        readonly CareDialog dialog;
        readonly bool domain;
        internal Option(CareDialog d, bool domain) {
            dialog = d; this.domain = domain; Appearance = Appearance.Button; FlatStyle = FlatStyle.Flat;
            Text = domain ? "เครือข่ายองค์กร (Domain)" : "เครือข่ายส่วนตัว (Private)";
            AccessibleName = Text;
            AccessibleDescription = domain ? "สำหรับเครื่องที่เข้าร่วมโดเมนขององค์กร" : "สำหรับบ้านหรือสำนักงานที่ตั้งเครือข่ายเป็นส่วนตัว";
            Cursor = Cursors.Hand; DoubleBuffered = true;
            // CheckedChanged fires for both the option gaining and the option losing the check.
            // Only the newly checked one renames the primary button after its scope, but both
            // repaint.
            CheckedChanged += (_, __) => { if (Checked) d.primary.AccessibleName = d.primary.Text = "เปิดกฎ " + (domain ? "Domain" : "Private"); Invalidate(); };
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            SuiteHubForm.HubTheme t = dialog.palette;
            bool focus = Focused && ShowFocusCues;
            Color accentColor = Checked ? dialog.accent : t.Muted;
            // A checked tile is tinted toward the accent, 12% in dark themes and 7% in light ones.
            // An unchecked tile uses the soft card colour while hovered.
            Color fill = Checked ? Mix(t.Card, dialog.accent, t.IsDark ? 12 : 7) : (ClientRectangle.Contains(PointToClient(Cursor.Position)) ? t.CardSoft : t.Card);
            g.Clear(t.Card);
            Shape(g, new Rectangle(2, 2, Width - 5, Height - 5), 12, fill, focus ? t.Blue : (Checked ? accentColor : t.Border), focus || Checked ? 2 : 1);
            using (Pen pen = new Pen(accentColor, 1.9F) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                // The glyphs use fixed coordinates that assume the 74-pixel tile height: a
                // building outline for Domain, a house for Private.
                if (domain) {
                    g.DrawRectangle(pen, 20, 24, 15, 23);
                    g.DrawLines(pen, new[] { new Point(35, 31), new Point(43, 31), new Point(43, 47), new Point(35, 47) });
                    // y takes the values 29, 34 and 39, giving three rows of paired window marks.
                    for (int y = 29; y <= 39; y += 5) { g.DrawLine(pen, 24, y, 25, y); g.DrawLine(pen, 30, y, 31, y); }
                } else {
                    g.DrawLines(pen, new[] { new Point(18, 35), new Point(31, 24), new Point(44, 35) });
                    g.DrawLines(pen, new[] { new Point(21, 33), new Point(21, 46), new Point(28, 46), new Point(28, 38), new Point(34, 38), new Point(34, 46), new Point(41, 46), new Point(41, 33) });
                }
                // Radio indicator: a 19-pixel ring. When checked, a 9-pixel dot is drawn inside
                // it, offset 5 pixels (Width - 41 + 5 = Width - 36).
                g.DrawEllipse(pen, Width - 41, 27, 19, 19);
                if (Checked) using (Brush brush = new SolidBrush(accentColor)) g.FillEllipse(brush, Width - 36, 32, 9, 9);
            }
            CareDialog.Line(g, Text, CareDialog.Strong, new Rectangle(61, 11, Width - 114, 26), t.Ink);
            CareDialog.Line(g, AccessibleDescription, CareDialog.DetailFont, new Rectangle(61, 37, Width - 112, 25), t.Muted);
        }
    }

    /// <summary>
    /// Checkbox drawn as a labelled card with a toggle switch. The constructor places itself at the
    /// owner's cursor and moves it 86 pixels (78 for the row plus an 8-pixel gap), so rows appear
    /// in the order they are built.
    /// </summary>
    sealed class SwitchRow : CheckBox {
        readonly CareDialog dialog;
        internal SwitchRow(CareDialog owner, string name, string label, string detail, bool value, int index) {
            dialog = owner; Name = name; Text = AccessibleName = label; AccessibleDescription = detail; Checked = value; TabIndex = index;
            Cursor = Cursors.Hand; DoubleBuffered = true; Appearance = Appearance.Button; FlatStyle = FlatStyle.Flat;
            Bounds = new Rectangle(Side, owner.cursor, Inner, 78);
            owner.surface.Controls.Add(this); owner.cursor += 86;
        }
        protected override void OnPaint(PaintEventArgs e) {
            SuiteHubForm.HubTheme t = dialog.palette; Graphics g = e.Graphics;
            bool focus = Focused && ShowFocusCues;
            bool hot = Enabled && ClientRectangle.Contains(PointToClient(Cursor.Position));
            g.Clear(t.Card);
            CareDialog.Shape(g, new Rectangle(2, 2, Width - 5, Height - 5), 12, hot ? CareDialog.Mix(t.CardSoft, t.Blue, 7) : t.CardSoft, focus ? t.Blue : t.Border, focus ? 2 : 1);
            CareDialog.Line(g, Text, CareDialog.Strong, new Rectangle(19, 12, Width - 104, 26), Enabled ? t.Ink : t.Muted);
            CareDialog.Line(g, AccessibleDescription, CareDialog.DetailFont, new Rectangle(19, 38, Width - 98, 26), t.Muted);
            Color track = Checked ? dialog.accent : t.Muted;
            // A disabled switch fades its track 44% toward the card colour.
            if (!Enabled) track = CareDialog.Mix(t.CardSoft, track, 44);
            CareDialog.Shape(g, new Rectangle(Width - 67, 26, 46, 25), 12, track, track);
            // The 19-pixel knob sits inside the 46-pixel track, which runs from Width - 67 to
            // Width - 21. The knob is at Width - 64 when off and Width - 43 when on, 3 pixels in
            // from each end.
            using (Brush brush = new SolidBrush(t.Card)) g.FillEllipse(brush, Width - (Checked ? 43 : 64), 29, 19, 19);
        }
    }

    /// <summary>
    /// Button that shows a date in Thai and opens a single-date MonthCalendar in a drop-down below
    /// itself.
    /// </summary>
    internal sealed class WarrantyDate : Button {
        public DateTime Value { get; private set; }
        readonly MonthCalendar calendar = new MonthCalendar { MaxSelectionCount = 1, ShowToday = true };
        readonly ToolStripDropDown popup = new ToolStripDropDown { Name = "WarrantyCalendar", Padding = Padding.Empty };
        internal WarrantyDate(SuiteHubForm.HubTheme t, DateTime value) {
            Font = BodyFont; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderColor = t.Border;
            BackColor = t.CardSoft; ForeColor = t.Ink; Cursor = Cursors.Hand; SetDate(value);
            popup.Items.Add(new ToolStripControlHost(calendar) { Margin = Padding.Empty });
            // Only the start of the range is used, because MaxSelectionCount is 1. Choosing a date
            // closes the popup.
            calendar.DateSelected += (_, range) => { SetDate(range.Start); popup.Close(); };
            // Returns focus to the button after the popup closes, unless the button is being
            // disposed or cannot take focus.
            popup.Closed += (_, __) => { if (!Disposing && !IsDisposed && CanFocus) Focus(); };
        }
        protected override void Dispose(bool disposing) {
            // The popup is not a child control of the button, so it is disposed here.
            if (disposing) popup.Dispose();
            base.Dispose(disposing);
        }
        void SetDate(DateTime date) {
            // The time of day is dropped, so Value is always a midnight date.
            Value = date.Date;
            // The th-TH culture uses the Thai Buddhist calendar, so the year shown is 543 greater
            // than the Gregorian year.
            string text = Value.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("th-TH"));
            Text = text + "   ·   เลือกวันที่"; AccessibleName = "วันหมดประกัน " + text;
        }
        /// <summary>
        /// The calendar is set to Value before opening so it starts on the stored date. The popup
        /// is anchored at the button's bottom-left corner.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); calendar.SetDate(Value); popup.Show(this, new Point(0, Height)); calendar.Focus(); }
    }

    /// <summary>
    /// Both the X button and a secondary button always exist. When cancel is null, the secondary
    /// button is hidden and Escape maps to the X button.
    /// </summary>
    CareDialog(SuiteHubForm.HubTheme t, PrinterQueueManager.Ui3Icon glyph, string title, string intro, string action, string cancel) {
        palette = t; this.glyph = glyph;
        accent = t.IsDark ? Color.FromArgb(81, 226, 199) : Color.FromArgb(0, 113, 100);
        Text = AccessibleName = title; AutoScaleMode = AutoScaleMode.None; Font = BodyFont; FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; MaximizeBox = MinimizeBox = false; BackColor = t.Card; ForeColor = t.Ink; DoubleBuffered = true;
        surface = new Panel { Dock = DockStyle.Fill, Name = "Surface", BackColor = t.Card };
        Controls.Add(surface);
        int headingWidth = 383;
        // The title wraps at 383 pixels, and its height is never less than 34.
        int titleHeight = Math.Max(34, Measure(title, TitleFont, headingWidth));
        // X = 552 - 19 - 42 = 491, placing the close button 19 pixels from the top-right corner.
        ActionButton close = new ActionButton(this, "ปิด", false, true) { Bounds = new Rectangle(Wide - 19 - 42, 19, 42, 42), Name = "CloseDialog" };
        surface.Controls.Add(close);
        surface.Paint += (_, e) => {
            Graphics g = e.Graphics;
            Shape(g, new Rectangle(1, 1, surface.Width - 3, surface.Height - 3), 18, t.Card, t.Border);
            Color icon = CareDialog.Mix(t.Card, accent, t.IsDark ? 15 : 10);
            Shape(g, new Rectangle(Side, 26, 48, 48), 15, icon, icon);
            PrinterQueueManager.Ui3IconPainter.DrawIcon(g, this.glyph, new RectangleF(38, 36, 28, 28), accent);
            // Divider 88 pixels above the bottom. Finish sets the height to cursor + 108, so the
            // divider lands at cursor + 20 and the buttons start at cursor + 39.
            using (Pen pen = new Pen(t.Border)) g.DrawLine(pen, Side, surface.Height - 88, Wide - Side, surface.Height - 88);
        };
        // Title x = 91, which is Side (28) + icon tile (48) + gap (15).
        AddText(title, TitleFont, t.Ink, 28 + 48 + 15, 21, headingWidth, titleHeight);
        cursor = 24 + titleHeight;
        if (!string.IsNullOrWhiteSpace(intro)) {
            int h = Measure(intro, DetailFont, 431);
            AddText(intro, DetailFont, t.Muted, 91, cursor, 431, h);
            cursor += h;
        }
        // The floor of 78 keeps content below the icon tile, which ends at y 74. Example: a
        // one-line title with no intro gives max(78, 24 + 34) + 18 = 96.
        cursor = Math.Max(78, cursor) + 18;
        primary = new ActionButton(this, action, true) { Name = "Primary", TabIndex = 101 };
        // Tab indices 100 and 101 put the buttons after every content control, with cancel before
        // primary.
        secondary = new ActionButton(this, cancel ?? "ปิด", false) { Name = "Cancel", Visible = cancel != null, TabIndex = 100 };
        surface.Controls.AddRange(new Control[] { primary, secondary });
        // Escape presses the secondary button, or the X button when there is no cancel. Both give
        // DialogResult.Cancel.
        CancelButton = cancel == null ? (IButtonControl)close : secondary;
    }
    /// <summary>
    /// Measures the wrapped height at the given width and adds 5 pixels of slack.
    /// </summary>
    static int Measure(string text, Font font, int width) {
        return TextRenderer.MeasureText(text, font, new Size(width, 0), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 5;
    }
    void AddText(string text, Font font, Color color, int x, int y, int width, int height) {
        surface.Controls.Add(new Label { Text = text, UseMnemonic = false, Font = font, ForeColor = color, Bounds = new Rectangle(x, y, width, height) });
    }
    /// <summary>
    /// Must run after all rows are added, since it reads the final cursor. The primary button is at
    /// least 160 wide, otherwise text width + 43: a 150-pixel label gives 193. The secondary button
    /// is 114 wide, 10 pixels to its left.
    /// </summary>
    void Finish(Control focus) {
        int action = Math.Max(160, TextRenderer.MeasureText(primary.Text, Strong).Width + 43);
        primary.SetBounds(Wide - Side - action, cursor + 39, action, 48);
        secondary.SetBounds(primary.Left - 10 - 114, primary.Top, 114, 48);
        ClientSize = new Size(Wide, cursor + 108);
        // With no border, Width equals the client width, and the Region clips the window to
        // corners of radius 19.
        using (GraphicsPath path = SuiteHubForm.RoundedRect(new Rectangle(0, 0, Width, Height), 19)) Region = new Region(path);
        ActiveControl = focus;
    }

    /// <summary>
    /// Two option cards stacked 82 pixels apart (74 + 8). The cursor then moves 170, which is 82 +
    /// 74 plus a 14-pixel gap before the note.
    /// </summary>
    internal static CareDialog Firewall(SuiteHubForm.HubTheme t) {
        CareDialog d = new CareDialog(t, PrinterQueueManager.Ui3Icon.Network, "ไฟร์วอลล์สำหรับแชร์ไฟล์", "เลือกเครือข่ายที่จะอนุญาตให้เชื่อมต่อเข้ามา", "เปิดกฎ Private", "ยกเลิก");
        d.first = new Option(d, false) { Name = "Private", TabIndex = 0, Bounds = new Rectangle(Side, d.cursor, Inner, 74) };
        d.second = new Option(d, true) { Name = "Domain", TabIndex = 1, Bounds = new Rectangle(Side, d.cursor + 82, Inner, 74) };
        d.surface.Controls.AddRange(new Control[] { d.first, d.second });
        // The first option is checked after both are built, so its handler sets the primary text
        // and Scope starts as Private.
        d.first.Checked = true; d.cursor += 170;
        d.AddText("ไม่มีการเปลี่ยนแปลงกฎของเครือข่ายสาธารณะ (Public)", DetailFont, t.Muted, Side, d.cursor, Inner, 26);
        d.cursor += 26;
        d.Finish(d.first);
        return d;
    }

    /// <summary>
    /// Adds a status row. true shows an accent tick and "ready". false and null both show an amber
    /// exclamation mark and differ only in their status text.
    /// </summary>
    void Requirement(string label, string description, bool? passed) {
        SuiteHubForm.HubTheme t = palette;
        Panel row = new Panel { Bounds = new Rectangle(Side, cursor, Inner, 75), AccessibleName = label };
        Color color = passed == true ? accent : t.Amber;
        string status = passed == null ? "ตรวจไม่ได้" : (passed.Value ? "พร้อม" : "ยังไม่พร้อม");
        row.AccessibleDescription = status + " • " + description;
        row.Paint += (_, e) => {
            Graphics g = e.Graphics;
            Shape(g, new Rectangle(1, 1, Inner - 3, 72), 12, t.CardSoft, t.Border);
            using (Pen pen = new Pen(color, 2)) {
                pen.LineJoin = LineJoin.Round; pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                g.DrawEllipse(pen, 17, 26, 22, 22);
                if (passed == true) g.DrawLines(pen, new[] { new Point(23, 37), new Point(27, 41), new Point(34, 33) });
                else { g.DrawLine(pen, Side, 31, Side, 38); g.DrawLine(pen, Side, 42, Side, 43); }
            }
            Line(g, label, Strong, new Rectangle(54, 11, 326, 26), t.Ink);
            Line(g, status, Strong, new Rectangle(381, 11, 104, 26), color, true);
            Line(g, description, DetailFont, new Rectangle(54, 37, 431, 27), t.Muted);
        };
        surface.Controls.Add(row);
        cursor += 75 + 8;
    }
    /// <summary>
    /// The primary action depends on licensed: contacting the shop when licensed, otherwise
    /// managing the licence.
    /// </summary>
    internal static CareDialog Technician(SuiteHubForm.HubTheme t, bool licensed, bool? member) {
        CareDialog d = new CareDialog(t, PrinterQueueManager.Ui3Icon.Wrench, "ยังเข้าโหมดช่างไม่ได้", "ต้องผ่านทั้งสองเงื่อนไขจึงจะใช้เครื่องมือสำหรับช่างได้", licensed ? "ติดต่อร้าน" : "จัดการสิทธิ์", "ปิด");
        d.Requirement("สิทธิ์ PC Care Tools ทั้งชุด", licensed ? "เครื่องนี้มีคีย์ทั้งชุดที่ใช้งานได้" : "เปิดหน้าจัดการสิทธิ์เพื่อตรวจสอบหรือใส่คีย์ทั้งชุด", licensed);
        d.Requirement("บัญชี Windows", member == true ? "เป็นสมาชิกกลุ่ม WelroVelTechnicians" : member == false ? "ให้ผู้ดูแลเพิ่มบัญชีนี้ในกลุ่ม WelroVelTechnicians" : "ให้ผู้ดูแลตรวจสอบกลุ่ม WelroVelTechnicians", member);
        // Removes the trailing 8-pixel gap after the last row before Finish spaces the buttons.
        // Settings and Warranty do the same.
        d.cursor -= 8;
        d.Finish(d.primary);
        return d;
    }
    /// <summary>
    /// Returns true only when the dialog closes with OK, i.e. through the primary button. With no
    /// cancel, it uses an info icon and focuses the primary button. Otherwise it uses a shield icon
    /// and focuses cancel, so Enter acts on cancel.
    /// </summary>
    internal static bool Ask(IWin32Window owner, string title, string message, string action, string cancel = "ยกเลิก") {
        SuiteHubForm.HubTheme t = SuiteHubForm.DialogTheme(owner);
        using (CareDialog d = new CareDialog(t, cancel == null ? PrinterQueueManager.Ui3Icon.Info : PrinterQueueManager.Ui3Icon.ShieldAlert, title, null, action, cancel)) {
            d.Paragraph(message);
            d.Finish(cancel == null ? d.primary : d.secondary);
            return d.Present(owner) == DialogResult.OK;
        }
    }
    void Paragraph(string message) {
        int paragraphHeight = Measure(message, BodyFont, Inner - 24);
        // The message area is at most 225 pixels tall and scrolls beyond that. It starts 6
        // pixels above the cursor, and the cursor then moves to its bottom edge.
        Panel body = new Panel { AutoScroll = true, Bounds = new Rectangle(Side, cursor - 6, Inner, Math.Min(225, paragraphHeight + 4)) };
        // The label wraps 24 pixels short of the panel width, leaving room for a vertical
        // scrollbar.
        Label paragraph = new Label { Text = message, UseMnemonic = false, AutoSize = true, MaximumSize = new Size(Inner - 24, 0), ForeColor = palette.Ink };
        body.Controls.Add(paragraph);
        surface.Controls.Add(body);
        cursor += body.Height - 6;
    }
    /// <summary>
    /// A question whose body comes later: Display sets the window caption, the message and the
    /// header icon, and focuses the cancel button like Ask, so Enter does not confirm.
    /// </summary>
    internal CareDialog(SuiteHubForm.HubTheme t, string title, string action, string cancel)
        : this(t, PrinterQueueManager.Ui3Icon.ShieldAlert, title, null, action, cancel) { }
    internal void Display(string caption, string message, PrinterQueueManager.Ui3Icon icon) {
        Text = caption; glyph = icon;
        Paragraph(message);
        Finish(CancelButton == secondary ? (Control)secondary : primary);
    }
    /// <summary>
    /// When the source form is hidden, minimized or not found, the dialog is shown plainly.
    /// Otherwise a dark, 51% opaque overlay covering the source's client area is shown first and
    /// owns the dialog, so CenterParent centres it there. Afterwards the overlay is closed and the
    /// source is reactivated.
    /// </summary>
    internal DialogResult Present(IWin32Window owner) {
        Control ownerControl = owner as Control;
        // An owner that is not a Control falls back to the application's active form.
        Form source = ownerControl == null ? Form.ActiveForm : ownerControl.TopLevelControl as Form;
        if (source == null || !source.Visible || source.WindowState == FormWindowState.Minimized) return ShowDialog(owner);
        using (Form wallpaper = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = source.RectangleToScreen(source.ClientRectangle), ShowInTaskbar = false, BackColor = Color.FromArgb(5, 12, 25), Opacity = 0.51 }) {
            wallpaper.Show(source);
            try { return ShowDialog(wallpaper); }
            finally { wallpaper.Close(); if (!source.IsDisposed) source.Activate(); }
        }
    }

    internal CheckBox FirstSetting { get; private set; }
    internal CheckBox SecondSetting { get; private set; }
    internal WarrantyDate Expiry { get; private set; }

    /// <summary>
    /// monitor selects the shop reporting switches; otherwise the USB protection switches are
    /// shown. In monitor mode the second switch starts as firstValue &amp;&amp; secondValue, and
    /// sync clears and disables it whenever the first switch is off.
    /// </summary>
    internal static CareDialog Settings(SuiteHubForm.HubTheme t, bool monitor, bool firstValue, bool secondValue) {
        CareDialog d = new CareDialog(t, monitor ? PrinterQueueManager.Ui3Icon.Database : PrinterQueueManager.Ui3Icon.Shield, monitor ? "ข้อมูลที่ส่งให้ร้าน" : "การป้องกัน USB", monitor ? "ส่งชื่อคอมพิวเตอร์ สเปก สุขภาพ เครื่องพิมพ์ และประสิทธิภาพให้ร้านเมื่อเปิดใช้งาน" : "เลือกวิธีตรวจไดรฟ์และจัดการไฟล์ที่พบภัยคุกคาม", "บันทึก", "ยกเลิก");
        if (monitor) {
            d.FirstSetting = new SwitchRow(d, "Resources", "ส่งข้อมูลให้ร้าน", "ชื่อคอมพิวเตอร์ สเปก สุขภาพ เครื่องพิมพ์ CPU/RAM/ดิสก์ และโปรเซส", firstValue, 0);
            d.SecondSetting = new SwitchRow(d, "Network", "ส่งข้อมูลเครือข่ายเพิ่มเติม", "IP, Gateway, DNS และชื่อ Wi-Fi", firstValue && secondValue, 1);
            Action sync = delegate {
                bool network = d.FirstSetting.Checked;
                if (!network) d.SecondSetting.Checked = false;
                d.SecondSetting.Enabled = network;
                d.SecondSetting.AccessibleDescription = network ? "IP, Gateway, DNS และชื่อ Wi-Fi" : "เปิดการส่งข้อมูลให้ร้านก่อน";
                d.SecondSetting.Invalidate();
            };
            d.FirstSetting.CheckedChanged += (_, __) => sync();
            // Runs once at build time so the second switch's initial enabled state matches the
            // first.
            sync();
        } else {
            d.FirstSetting = new SwitchRow(d, "AutoScan", "สแกนอัตโนมัติ", "เริ่มตรวจไฟล์เมื่อเสียบไดรฟ์ USB", firstValue, 0);
            d.SecondSetting = new SwitchRow(d, "Quarantine", "กักกันไฟล์อัตโนมัติ", "ย้ายไฟล์ที่ตรวจพบว่าเป็นภัยไปยังคลังกักกัน", secondValue, 1);
        }
        d.cursor -= 8; d.Finish(d.FirstSetting); return d;
    }
    /// <summary>
    /// The date switch enables the picker. With no saved date, the picker shows today but starts
    /// disabled. It sits directly under the first row, and the cursor then moves 44 + 14 pixels.
    /// </summary>
    internal static CareDialog Warranty(SuiteHubForm.HubTheme t, DateTime? saved, bool notify) {
        CareDialog d = new CareDialog(t, PrinterQueueManager.Ui3Icon.Bell, "ประกันและการแจ้งเตือน", "ตั้งวันหมดประกันและการเตือนบนเครื่องนี้", "บันทึก", "ยกเลิก");
        d.FirstSetting = new SwitchRow(d, "KeepDate", "บันทึกวันหมดประกัน", "ปิดแล้วกดบันทึกเพื่อล้างวันที่เดิม", saved.HasValue, 0);
        d.Expiry = new WarrantyDate(t, saved ?? DateTime.Today) { Name = "Expiry", TabIndex = 1, Enabled = saved.HasValue, Bounds = new Rectangle(46, d.cursor, 460, 44) };
        d.surface.Controls.Add(d.Expiry);
        d.FirstSetting.CheckedChanged += delegate { d.Expiry.Enabled = d.FirstSetting.Checked; };
        d.cursor += d.Expiry.Height + 14;
        d.SecondSetting = new SwitchRow(d, "Notify", "แจ้งเตือนทุกวัน", "เตือนเรื่องดิสก์และประกันบนเครื่องนี้", notify, 2);
        d.cursor -= 8; d.Finish(d.FirstSetting); return d;
    }
    /// <summary>
    /// The 272-pixel QR image is centred at x = (552 - 272) / 2 = 140. cancel is null, so a single
    /// close button returns OK.
    /// </summary>
    internal static CareDialog Contact(SuiteHubForm.HubTheme t, Image qr) {
        CareDialog d = new CareDialog(t, PrinterQueueManager.Ui3Icon.QrCode, "ติดต่อร้านผ่าน LINE", "เปิด LINE แล้วสแกน QR Code เพื่อติดต่อร้าน", "ปิด", null);
        d.surface.Controls.Add(new PictureBox {
            Image = qr, AccessibleName = "QR Code ร้านบน LINE",
            Bounds = new Rectangle((Wide - 272) / 2, d.cursor, 272, 272), BackColor = Color.White,
            Padding = new Padding(12), SizeMode = PictureBoxSizeMode.Zoom
        });
        d.cursor += 272; d.Finish(d.primary); return d;
    }
    internal ListBox Printers { get; private set; }
    /// <summary>
    /// The list shows up to five 48-pixel rows plus room for a horizontal scrollbar, and longer
    /// lists scroll. Items are drawn by indexing names, so they must stay equal to that array.
    /// </summary>
    internal static CareDialog Printer(SuiteHubForm.HubTheme t, string action, string[] names) {
        CareDialog d = new CareDialog(t, PrinterQueueManager.Ui3Icon.Printer, "เลือกเครื่องพิมพ์", action, "เลือกเครื่องนี้", "ยกเลิก");
        ListBox list = new ListBox {
            Name = "Printers", AccessibleName = "เครื่องพิมพ์", TabIndex = 0, BorderStyle = BorderStyle.None,
            BackColor = t.CardSoft, ForeColor = t.Ink, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 48, HorizontalScrollbar = true,
            Bounds = new Rectangle(Side, d.cursor, Inner, Math.Min(5, names.Length) * 48 + SystemInformation.HorizontalScrollBarHeight)
        };
        list.DrawItem += (_, e) => {
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush brush = new SolidBrush(selected ? Mix(t.Card, d.accent, 15) : t.CardSoft))
                e.Graphics.FillRectangle(brush, e.Bounds);
            Rectangle b = e.Bounds;
            if (selected) {
                PrinterQueueManager.Ui3IconPainter.DrawIcon(e.Graphics, PrinterQueueManager.Ui3Icon.Check,
                    new RectangleF(b.Left + 12, b.Top + 13, 22, 22), d.accent);
            }
            Line(e.Graphics, names[e.Index], Strong, new Rectangle(b.Left + 44, b.Top, b.Width - 52, b.Height), t.Ink);
            e.DrawFocusRectangle();
        };
        // HorizontalExtent is set from the widest name plus 64 pixels for the check icon and
        // margins.
        foreach (string name in names) list.HorizontalExtent = Math.Max(list.HorizontalExtent, TextRenderer.MeasureText(name, Strong).Width + 64);
        // The first printer is preselected, so a selection exists when the dialog opens.
        list.Items.AddRange(names); list.SelectedIndex = 0; d.Printers = list;
        d.surface.Controls.Add(list); d.cursor += list.Height; d.Finish(list); return d;
    }
}
