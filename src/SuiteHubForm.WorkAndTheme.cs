/*
 * Defines the main suite window's module workspace action handler, its colour palettes and its
 * owner-drawn sidebar and pill controls. `Work` takes a command from the active module and checks
 * that the module is unlocked. It gathers a target from the list, a dialog or a printer picker,
 * confirms it, and hands command and target to an elevated child process whose exit code refreshes
 * the view. `HubTheme` supplies the day and night palettes. The button and sidebar classes paint
 * themselves from hover, pressed, focus, selection and unlock state, each repainting through
 * `Invalidate` whenever that state changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// SuiteHubForm.cs — หน้าจอหลักของชุดเครื่องมือ (Professional single-app suite frame)
internal sealed partial class SuiteHubForm : Form
{
    private sealed partial class ModuleWorkspace : Panel
    {
        /// <summary>
        /// Runs on the UI thread as `async void`, so every failure after the unlock check is caught
        /// below and shown in the status label rather than escaping. A locked module only gets a
        /// preview message and never reaches the elevated step.
        /// </summary>
        internal async void Work(string command, string label)
        {
            string productId = current.ProductId;
            if (!Authorized(productId))
            {
                state.Text = "ตัวอย่าง · " + label + " ใช้กับเครื่องจริงหลังปลดล็อก";
                return;
            }
            try
            {
                string target = "";
                if (command == "logs")
                {
                    // The orchestrator is built here only to read its stored scan records, each
                    // joined into one line of target, file count and quarantine count.
                    var orchestrator = new UsbGuard.ScanOrchestrator(null, null, null);
                    ShowText(label, string.Join(Environment.NewLine, orchestrator.LoadLogs().Select(record =>
                        record.Target + " · " + record.TotalFiles + " ไฟล์ · กักกัน " + record.QuarantinedCount)));
                    return;
                }
                // The USB module hands every command except `logs` to its own handler and skips
                // the shared confirm-and-elevate path below.
                if (productId == "usb-guard")
                {
                    await UsbTool(command);
                    return;
                }
                if (command == "report")
                {
                    // `GetPrinters` returns the printer list and fills the driver analyses through
                    // its out parameter. Both feed the report together with the print jobs and the
                    // spooler status.
                    List<PrinterQueueManager.DriverAnalysis> drivers; var list = PrinterQueueManager.PrinterService.GetPrinters(out drivers);
                    ShowText(label, PrinterQueueManager.PrinterService.BuildDiagnosticReport(
                        list, PrinterQueueManager.PrinterService.GetPrintJobs(null), drivers,
                        PrinterQueueManager.PrinterService.GetSpoolerStatus()));
                    return;
                }
                if (command == "firewall")
                {
                    // The firewall dialog does its own asking, so a null result means the user
                    // backed out; this is also why the general confirmation below skips
                    // `firewall`.
                    target = FileShareForm.ConfirmFirewallScope(this);
                    if (target == null) return;
                }
                else if (command == "copy" || command == "unshare")
                {
                    // With nothing selected the command quietly does nothing.
                    if (list.SelectedItems.Count == 0) return;
                    // Each list row's Tag is a string array whose first entry is the target name;
                    // share rows also carry a ready path in the second entry.
                    string[] chosen = (string[])list.SelectedItems[0].Tag;
                    target = chosen[0];
                    if (command == "copy")
                    {
                        // Other modules build a UNC path from the machine name, e.g. machine PC1
                        // and target Docs give \\PC1\Docs. The prefix check below keeps anything
                        // that is not a UNC path off the clipboard.
                        string copied = productId == "printer-doctor-share" ? chosen[1] : "\\\\" + Environment.MachineName + "\\" + target;
                        if (copied.StartsWith(@"\\")) { Clipboard.SetText(copied); state.Text = "คัดลอกพาธแล้ว"; }
                        return;
                    }
                }
                else if (productId == "printer-doctor" && command != "repair" && command != "restart")
                {
                    string[] printers = ShareEngine.ListPrinters().Select(x => x.Name).ToArray();
                    if (printers.Length == 0)
                    {
                        CareDialog.Ask(this, "ไม่พบเครื่องพิมพ์", "ตรวจสอบการเชื่อมต่อและเพิ่มเครื่องพิมพ์ใน Windows แล้วลองอีกครั้ง", "ปิด", null);
                        return;
                    }
                    using (var dialog = CareDialog.Printer(masterTheme, label, printers))
                    {
                        // Cancelling the picker or leaving it without a selection ends the command
                        // with no target.
                        if (dialog.Present(this) != DialogResult.OK || dialog.Printers.SelectedIndex < 0) return;
                        target = (string)dialog.Printers.SelectedItem;
                    }
                }
                // Target is empty for commands that need none, so the confirmation then shows only
                // the label.
                if (command != "firewall" && !CareDialog.Ask(this, "ยืนยันการทำรายการ", label + "\r\n" + target, "ดำเนินการ", "ยกเลิก")) return;
                // Command and target are joined by a newline and Base64-encoded. This makes the
                // pair travel as a single argument with no spaces, even when a printer name
                // contains spaces.
                string request = Convert.ToBase64String(Encoding.UTF8.GetBytes(command + "\n" + target));
                using (var child = ElevatedAction.Start(productId, "--tool " + productId + " " + request))
                {
                    // Waiting on a pool thread keeps the window responsive while the elevated
                    // process runs.
                    await Task.Run(delegate { child.WaitForExit(); });
                    // After the await the workspace may be closed or showing another module. The
                    // result is then dropped so it is never shown against the wrong tool.
                    if (IsDisposed || current.ProductId != productId) return;
                    LoadAsync(ElevatedAction.Result(child.ExitCode, command));
                }
            }
            catch (Exception exception) { if (!IsDisposed) state.Text = exception.Message; }
        }
    }
    internal sealed class HubTheme
    {
        /// <summary>
        /// Returns one of two shared cached instances. Its fields are public and mutable, so a
        /// change made through one caller shows up for every caller with that theme.
        /// </summary>
        internal static HubTheme Palette(bool dark) { return dark ? Night : Day; }
        public bool IsDark;
        public Color Canvas, Card, CardSoft, Border, Ink, Muted, Blue, Green, Amber, Red, Violet, Teal;
        private static readonly HubTheme Day = Create(false);
        private static readonly HubTheme Night = Create(true);
        /// <summary>
        /// Builds a fresh palette on each call, unlike `Palette`, so a caller can adjust the copy
        /// it gets.
        /// </summary>
        public static HubTheme Create(bool dark)
        {
            if (dark) return new HubTheme
            {
                IsDark = true,
                Canvas = Color.FromArgb(13, 22, 38), Card = Color.FromArgb(23, 36, 58),
                CardSoft = Color.FromArgb(29, 41, 62), Border = Color.FromArgb(42, 57, 84),
                Ink = Color.FromArgb(248, 250, 252), Muted = Color.FromArgb(148, 163, 184),
                Blue = Color.FromArgb(56, 189, 248), Green = Color.FromArgb(52, 211, 153),
                Amber = Color.FromArgb(251, 191, 36), Red = Color.FromArgb(248, 113, 113),
                Violet = Color.FromArgb(167, 139, 250), Teal = Color.FromArgb(45, 212, 191)
            };
            return new HubTheme
            {
                IsDark = false,
                Canvas = Color.FromArgb(243, 246, 250), Card = Color.White,
                CardSoft = Color.FromArgb(238, 242, 247), Border = Color.FromArgb(218, 226, 238),
                Ink = Color.FromArgb(15, 23, 42), Muted = Color.FromArgb(100, 116, 139),
                Blue = Color.FromArgb(0, 99, 206), Green = Color.FromArgb(4, 120, 87),
                Amber = Color.FromArgb(146, 64, 14), Red = Color.FromArgb(220, 38, 38),
                Violet = Color.FromArgb(124, 58, 237), Teal = Color.FromArgb(13, 148, 136)
            };
        }
    }

    /// <summary>
    /// `kind` picks both the fill colour and the glyph drawn. Kind 0 is the highlighted style, and
    /// any value above 2 falls through to the last glyph.
    /// </summary>
    private sealed class SidebarAction : Button
    {
        private readonly int kind;
        private bool hover, pressed;
        internal SidebarAction(int kind)
        {
            this.kind = kind; DoubleBuffered = true; Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = pressed = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); pressed = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); pressed = false; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Below 8 pixels the inset rounded rectangle would collapse, so nothing is painted.
            if (Width < 8 || Height < 8) return;
            Graphics graphics = e.Graphics;
            // Clearing to the rail colour fills the corners outside the rounded shape so they
            // blend with the sidebar.
            graphics.Clear(SuiteHubForm.RailColor);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill = kind == 0 ? Color.FromArgb(24, 81, 119) : Color.FromArgb(22, 35, 53);
            if (hover) fill = ControlPaint.Light(fill, .15f);
            if (pressed) fill = ControlPaint.Dark(fill, .12f);
            // The shape is inset one pixel and shrunk by three so the one-pixel border stays fully
            // inside the control.
            using (GraphicsPath path = SuiteHubForm.RoundedRect(new RectangleF(1, 1, Width - 3, Height - 3), 9))
            using (var brush = new SolidBrush(fill))
            using (var border = new Pen(Focused && ShowFocusCues ? Color.White :
                kind == 0 ? Color.FromArgb(54, 138, 165) : Color.FromArgb(44, 63, 83)))
            { graphics.FillPath(brush, path); graphics.DrawPath(border, path); }
            GraphicsState state = graphics.Save();
            // Glyphs are drawn in an 18 by 18 box. Under 90 pixels wide it is centred, e.g. width
            // 60 gives an x offset of 21; otherwise it sits 12 pixels in to leave room for the
            // text.
            graphics.TranslateTransform(Width < 90 ? (Width - 18) / 2f : 12, (Height - 18) / 2f);
            using (var pen = new Pen(kind == 1 ? Color.FromArgb(104, 231, 175) : Color.FromArgb(183, 228, 251), 1.7f))
            {
                pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                if (kind == 0)
                {
                    graphics.DrawEllipse(pen, 1, 2, 8, 8); graphics.DrawLines(pen, new[] { new Point(8, 9), new Point(16, 16), new Point(18, 14) });
                    graphics.DrawLine(pen, 12, 12, 14, 10);
                }
                else if (kind == 1)
                {
                    graphics.DrawEllipse(pen, 1, 1, 16, 12);
                    graphics.DrawLines(pen, new[] { new Point(6, 13), new Point(5, 17), new Point(11, 13) });
                    graphics.DrawLine(pen, 6, 7, 12, 7);
                }
                else if (kind == 2)
                {
                    graphics.DrawEllipse(pen, 3, 3, 12, 12); graphics.DrawEllipse(pen, 7, 7, 4, 4);
                    // Eight ticks at 45-degree steps run from radius 6 to 8.5 around (9, 9). For
                    // example, i = 2 points straight down, from (9, 15) to (9, 17.5).
                    for (int i = 0; i < 8; i++)
                    {
                        double angle = i * Math.PI / 4;
                        graphics.DrawLine(pen, (float)(9 + Math.Cos(angle) * 6), (float)(9 + Math.Sin(angle) * 6),
                            (float)(9 + Math.Cos(angle) * 8.5), (float)(9 + Math.Sin(angle) * 8.5));
                    }
                }
                else
                {
                    graphics.DrawPolygon(pen, new[] { new Point(9, 1), new Point(16, 4), new Point(15, 11), new Point(9, 17), new Point(3, 11), new Point(2, 4) });
                    graphics.DrawLines(pen, new[] { new Point(6, 9), new Point(8, 11), new Point(12, 7) });
                }
            }
            // Restoring undoes the translation so the text below is placed in control coordinates.
            graphics.Restore(state);
            // Narrow buttons show only the glyph; the label appears once the width reaches 90.
            if (Width >= 90)
                TextRenderer.DrawText(graphics, Text, Font, new Rectangle(38, 0, Math.Max(0, Width - 42), Height),
                    Color.White, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    internal sealed class PillButton : Control
    {
        private bool hovered, pressed;
        /// <summary>
        /// Until `SetColors` is called these are default colours with zero alpha, so no border is
        /// drawn.
        /// </summary>
        private Color fill, hoverFill, textCol, borderCol;
        private int radius = 10;
        internal PillButton(string text)
        {
            Text = text; DoubleBuffered = true; ResizeRedraw = true; Cursor = Cursors.Hand;
            Font = new Font("Leelawadee UI", 9F, FontStyle.Bold);
            MouseEnter += delegate { hovered = true; Invalidate(); };
            MouseLeave += delegate { hovered = false; pressed = false; Invalidate(); };
            MouseDown += delegate (object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } };
            MouseUp += delegate { pressed = false; Invalidate(); };
        }
        internal void SetColors(Color bg, Color hoverBg, Color fg, Color border)
        { fill = bg; hoverFill = hoverBg; textCol = fg; borderCol = border; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's back colour makes the area outside the rounded pill look
            // transparent.
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            // A disabled pill draws its fill at alpha 90 and its text at 140. Pressed and hovered
            // share the same fill.
            Color bg = !Enabled ? Color.FromArgb(90, fill) : pressed ? hoverFill : hovered ? hoverFill : fill;
            Color fg = !Enabled ? Color.FromArgb(140, textCol) : textCol;
            // While pressed, the top edge drops one pixel, so the pill and its text appear pushed
            // down.
            float shift = pressed && Enabled ? 1 : 0;
            RectangleF r = new RectangleF(0.5f, 0.5f + shift, Width - 1.5f, Height - 1.5f - shift);
            using (GraphicsPath p = SuiteHubForm.RoundedRect(r, radius))
            using (SolidBrush b = new SolidBrush(bg))
            {
                g.FillPath(b, p);
                if (borderCol.A > 0)
                    using (Pen pen = new Pen(hovered && Enabled ? fg : borderCol, 1f)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    private sealed class ModuleSidebarItem : Control
    {
        /// <summary>
        /// Indexed by the item's position, so only indices 0 to 5 can be constructed; any other
        /// value throws when the public constructor runs.
        /// </summary>
        private static readonly string[] ShortDescriptions = new string[]
        {
            "ดูประสิทธิภาพเครื่อง",
            "แก้งานพิมพ์ค้าง",
            "แชร์เครื่องพิมพ์",
            "แชร์โฟลเดอร์",
            "ป้องกันไดรฟ์ USB",
            "จัดการแอปเริ่มต้น"
        };

        private readonly int index;
        private readonly SuiteModuleInfo mod;
        private readonly string itemTitle;
        private readonly string itemSubtitle;
        private readonly Action onSelect;
        private bool selected;

        internal ModuleSidebarItem(int idx, SuiteModuleInfo module, Action select)
            : this(idx, module, module.Title, ShortDescriptions[idx], select) { }

        private ModuleSidebarItem(int idx, SuiteModuleInfo module, string title, string subtitle, Action select)
        {
            index = idx;
            mod = module;
            itemTitle = title;
            itemSubtitle = subtitle;
            onSelect = select;
            DoubleBuffered = true;
            ResizeRedraw = true;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleName = title;
            // Mouse click, Enter and Space all call the same select callback. Suppressing the key
            // press stops it from being handled further.
            Click += delegate { onSelect(); };
            KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
                {
                    e.SuppressKeyPress = true;
                    onSelect();
                }
            };
        }

        internal void SetSelected(bool value) { selected = value; Invalidate(); }

        internal void SyncState()
        {
            // Screen readers get the short description plus the unlock status, refreshed whenever
            // the caller syncs state.
            AccessibleDescription = itemSubtitle + " · " + (mod.Unlocked ? "พร้อมใช้งาน" : "ทดลองดู");
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color sidebarBg = Color.FromArgb(11, 18, 32);
            Color rowBg = Color.FromArgb(23, 45, 85);
            Color rowBorder = Color.FromArgb(42, 79, 136);
            g.Clear(Parent == null ? sidebarBg : Parent.BackColor);
            RectangleF row = new RectangleF(1, 1, Width - 3, Height - 3);
            if (selected)
            {
                using (GraphicsPath path = SuiteHubForm.RoundedRect(row, 11f))
                using (var brush = new SolidBrush(rowBg))
                using (var border = new Pen(rowBorder, 1f))
                { g.FillPath(brush, path); g.DrawPath(border, path); }
                // A thin accent bar on the left edge marks the selected row, inset 10 pixels from
                // top and bottom.
                using (var accent = new SolidBrush(Color.FromArgb(72, 200, 239)))
                    g.FillRectangle(accent, 1, 10, 3, Height - 20);
            }
            Color mark = SuiteHubForm.ModuleAccent(index);
            // The 32-pixel icon tile is centred in compact widths under 100, e.g. width 64 gives x
            // = 16; otherwise it is fixed 10 pixels from the left.
            RectangleF icon = new RectangleF(Width < 100 ? (Width - 32) / 2f : 10, (Height - 32) / 2f, 32, 32);
            using (GraphicsPath p = SuiteHubForm.RoundedRect(icon, 9f))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(45, mark))) g.FillPath(b, p);
            SuiteHubForm.DrawModuleGlyph(g, index, mark, new RectangleF(icon.X + 6, icon.Y + 6, 20, 20));
            Color title = selected ? Color.White : Color.FromArgb(195, 207, 224);
            // In compact width only the icon is painted; focus is still shown with a rectangle
            // around the row.
            if (Width < 100)
            {
                if (Focused) ControlPaint.DrawFocusRectangle(g, Rectangle.Round(row), Color.White, sidebarBg);
                return;
            }
            Color subtitleColor = Color.FromArgb(164, 183, 208);
            // Tall rows stack a 22-pixel and an 18-pixel line, e.g. height 56 gives an inset of 7.
            // Shorter rows centre a single 22-pixel line, e.g. height 40 gives 9.
            int topInset = Height >= 50 ? (Height - 41) / 2 : (Height - 22) / 2;
            using (Font titleFont = new Font("Leelawadee UI", 10f, FontStyle.Bold))
            using (Font subtitleFont = new Font("Segoe UI", 8.5f))
            {
                TextRenderer.DrawText(g, itemSubtitle, titleFont,
                    new Rectangle(49, topInset, Width - 75, 22), title,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                if (Height >= 50)
                    TextRenderer.DrawText(g, itemTitle, subtitleFont,
                        new Rectangle(49, topInset + 22, Width - 72, 18), subtitleColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            if (mod != null)
            {
                using (var pen = new Pen(mod.Unlocked ? Color.FromArgb(52, 211, 153) : Color.FromArgb(144, 166, 194), 1.5f))
                {
                    // The status mark sits 22 pixels from the right edge. Unlocked modules get a
                    // green check, and locked ones an arc drawn over a small rectangle.
                    int right = Width - 22, midY = Height / 2 - 6;
                    if (mod.Unlocked) g.DrawLines(pen, new[] { new Point(right, midY + 6), new Point(right + 4, midY + 10), new Point(right + 12, midY + 1) });
                    else { g.DrawArc(pen, right + 3, midY, 6, 8, 180, 180); g.DrawRectangle(pen, right + 1, midY + 4, 10, 7); }
                }
            }
            // The focus rectangle uses the title colour over the selected-row colour, so it stays
            // visible on either background.
            if (Focused) ControlPaint.DrawFocusRectangle(g, Rectangle.Round(row), title, rowBg);
        }
    }

    private sealed partial class KeyUnlockDialog : Form
    {
        private readonly SuiteModuleInfo mod; private readonly HubTheme pal;
        private readonly TextBox keyInput;
        private readonly Label feedbackLbl;
        private readonly PillButton activateBtn, closeBtn, copyBtn;
        private readonly Func<Task<string>> afterUnlock;
    }
}
