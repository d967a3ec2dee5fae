/*
 * Classifies where a printer's driver came from and turns that into display text, a tone and a
 * suspect flag, then uses the result to build a modal dialog. The dialog shows the driver details
 * and a plain explanation, and for suspect or unknown drivers it adds a button that copies a help
 * request to the clipboard. DriverOriginInfo.For reads a PrinterInfo and its DriverAnalysis, and
 * the dialog reads that result together with the analysis fields. The remaining types are
 * owner-drawn controls (button, caption, card, chip) that paint with IosTheme colors over their
 * parent's background. HRow lays children out in one line and skips any child whose Tag is
 * "hidden".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Classification of one printer's driver; Kind drives every derived property, and For is the
    /// only place here that fills Kind, Vendor and PrinterBrand.
    /// </summary>
    public class DriverOriginInfo
    {
        public DriverOriginKind Kind;
        public string Vendor;
        public string PrinterBrand;

        /// <summary>
        /// Short key per kind; Unknown and any value not listed both map to "unknown".
        /// </summary>
        public string Code
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer: return "mfr";
                    case DriverOriginKind.Microsoft: return "ms";
                    case DriverOriginKind.Mismatch: return "mismatch";
                    case DriverOriginKind.Virtual: return "virtual";
                    default: return "unknown";
                }
            }
        }

        /// <summary>
        /// Returns an empty string for Virtual and Unknown, so list entries show nothing for them;
        /// the vendor suffix appears only when Vendor is non-empty.
        /// </summary>
        public string ListText
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer: return "Driver จากผู้ผลิต" + (string.IsNullOrEmpty(Vendor) ? "" : " (" + Vendor + ")");
                    case DriverOriginKind.Microsoft: return "Driver พื้นฐานของ Microsoft";
                    case DriverOriginKind.Mismatch: return "Driver ไม่ตรงยี่ห้อ" + (string.IsNullOrEmpty(Vendor) ? "" : " (ใช้ของ " + Vendor + ")");
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Unlike ListText this is never empty, and the three driver kinds reuse ListText so the
        /// title and list wording stay identical.
        /// </summary>
        public string TitleText
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer:
                    case DriverOriginKind.Microsoft:
                    case DriverOriginKind.Mismatch:
                        return ListText;
                    case DriverOriginKind.Virtual: return "เครื่องพิมพ์เสมือนของ Windows";
                    case DriverOriginKind.Unknown:
                    default:
                        return "Driver ไม่ทราบที่มา";
                }
            }
        }

        /// <summary>
        /// Virtual and Unknown share the Neutral tone, so tone alone cannot tell them apart.
        /// </summary>
        public IosTone Tone
        {
            get
            {
                switch (Kind)
                {
                    case DriverOriginKind.Manufacturer: return IosTone.Success;
                    case DriverOriginKind.Microsoft: return IosTone.Warning;
                    case DriverOriginKind.Mismatch: return IosTone.Danger;
                    default: return IosTone.Neutral;
                }
            }
        }

        /// <summary>
        /// Only a generic Microsoft driver or a wrong-brand driver counts as suspect; Unknown and
        /// Virtual are not, which is why the dialog checks Unknown separately.
        /// </summary>
        public bool IsSuspect
        {
            get { return Kind == DriverOriginKind.Microsoft || Kind == DriverOriginKind.Mismatch; }
        }

        // สายเดียวกัน (เช่น Xerox กับ Fuji Xerox) ต้องไม่นับเป็น "ไม่ตรง"
        private static bool SameFamily(string a, string b)
        {
            // Identical names are the same family whatever their case.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            // Both names are joined with "|" and tested by substring, so either side may hold
            // either word; e.g. "Fuji Xerox" and "Xerox" give "fuji xerox|xerox", which contains
            // "xerox" and "fuji", so the result is true.
            string x = (a + "|" + b).ToLowerInvariant();
            if (x.Contains("xerox") && (x.Contains("fuji") || x.Contains("xerox|") || x.Contains("|xerox"))) return true;
            if (x.Contains("samsung") && x.Contains("hp")) return true;
            if (x.Contains("honeywell") && x.Contains("datamax")) return true;
            return false;
        }

        /// <summary>
        /// A null printer returns the default object, whose Kind is Unknown because that is the
        /// enum's first value.
        /// </summary>
        public static DriverOriginInfo For(PrinterInfo p)
        {
            DriverOriginInfo r = new DriverOriginInfo();
            if (p == null) return r;
            // The virtual flag is checked before the driver, so a virtual printer is classified as
            // Virtual even when it has no driver analysis.
            if (p.IsVirtualPrinter) { r.Kind = DriverOriginKind.Virtual; return r; }
            DriverAnalysis d = p.Driver;
            if (d == null) return r;
            // Brand guessed from the printer's own name; a null result means no brand was
            // recognised, and the checks below treat it that way.
            r.PrinterBrand = DriverAnalyzer.BrandFromText(p.Name);
            // All driver text fields are joined with spaces, so a brand found in any one of them
            // becomes the driver's vendor.
            string vendor = DriverAnalyzer.BrandFromText(string.Join(" ", new string[] {
                d.Manufacturer, d.Provider, d.InfProvider, d.DriverName, d.FileCompanyName }));
            switch (d.Category)
            {
                case DriverCategory.OfficialManufacturer:
                    // Mismatch requires both brands to be known and not of one family; if either
                    // is null the driver counts as the maker's. E.g. printer "Canon" with vendor
                    // "Epson" gives Mismatch with Vendor "Epson".
                    if (r.PrinterBrand != null && vendor != null && !SameFamily(r.PrinterBrand, vendor))
                    {
                        r.Kind = DriverOriginKind.Mismatch;
                        r.Vendor = vendor;
                    }
                    else
                    {
                        r.Kind = DriverOriginKind.Manufacturer;
                        // Vendor falls back from the driver's brand to the printer's brand to the
                        // raw Manufacturer text, and stays null if all are missing, so ListText
                        // drops its suffix.
                        r.Vendor = vendor ?? r.PrinterBrand ?? (string.IsNullOrEmpty(d.Manufacturer) ? null : d.Manufacturer);
                    }
                    break;
                // The Microsoft kind leaves Vendor unset; the dialog names Microsoft itself.
                case DriverCategory.MicrosoftClassGeneric:
                    r.Kind = DriverOriginKind.Microsoft;
                    break;
                case DriverCategory.MicrosoftVirtual:
                case DriverCategory.ThirdPartyVirtual:
                    r.Kind = DriverOriginKind.Virtual;
                    break;
                // Every other category becomes Unknown, but PrinterBrand stays filled from the
                // name.
                default:
                    r.Kind = DriverOriginKind.Unknown;
                    break;
            }
            return r;
        }
    }

    /// <summary>
    /// Unknown is listed first, so it is the value of an unset field.
    /// </summary>
    public enum DriverOriginKind { Unknown, Manufacturer, Microsoft, Mismatch, Virtual }

    public class HandoverDecision
    {
        public HandoverAction Action;
        public Version HighestRunningVersion;
        /// <summary>
        /// Starts as an empty list, so readers get no null unless the field is reassigned.
        /// </summary>
        public List<RunningInstanceInfo> OlderInstances = new List<RunningInstanceInfo>();
    }

    public class HeartbeatPrinter
    {
        public string n;
        public string m;
        public string p;
        public string o;
        public string ov;
        public string d;
        public string s;
        public bool bad;
        public bool v;
    }

    public static class DriverInfoDialog
    {
        /// <summary>
        /// Blocks until the dialog closes. p is dereferenced right away, so unlike For this method
        /// does not accept a null printer.
        /// </summary>
        public static void Show(IWin32Window owner, PrinterInfo p, Action showQr)
        {
            DriverOriginInfo origin = DriverOriginInfo.For(p);
            DriverAnalysis d = p.Driver;
            // The using block disposes the form once ShowDialog returns.
            using (Form f = DialogKit.NewDialog("ข้อมูล Driver — " + p.Name,
                IosTheme.Px(480)))
            {
                VStack stack = new VStack();
                stack.BackColor = IosTheme.Canvas;
                stack.Padding = IosTheme.Pad(16, 16, 16, 16);
                stack.Gap = IosTheme.Px(12);
                // The stack's width is fixed to the dialog's client width here, and its height is
                // set later by FitHeight.
                stack.Width = f.ClientSize.Width;
                f.Controls.Add(stack);

                Color surface = IosTheme.Surface;
                TintCard head = new TintCard(surface);
                StatusHeader sh = new StatusHeader();
                sh.BackColor = surface;
                sh.Tone = origin.Kind == DriverOriginKind.Unknown || origin.Kind == DriverOriginKind.Virtual
                    ? IosTone.Neutral : origin.Tone;
                // Check icon for the maker's driver, shield for suspect drivers, and paper icon
                // for Unknown and Virtual.
                sh.IconKind = origin.Kind == DriverOriginKind.Manufacturer ? Ui3Icon.Check
                    : origin.IsSuspect ? Ui3Icon.Shield : Ui3Icon.PaperOutput;
                sh.Title = origin.TitleText;
                sh.Subtitle = p.Name;
                head.Controls.Add(sh);
                stack.Controls.Add(head);

                TintCard rows = new TintCard(surface);
                KvGrid g = new KvGrid();
                g.BackColor = surface;
                g.Add("เครื่องพิมพ์", p.Name);
                // Falls back to the printer's own driver name when there is no analysis.
                g.Add("Driver", d != null ? d.DriverName : p.DriverName);
                // Prefers Manufacturer over Provider, and shows the "not specified" text when both
                // are empty or there is no analysis.
                string maker = d == null ? "" : (!string.IsNullOrEmpty(d.Manufacturer) ? d.Manufacturer : d.Provider);
                if (string.IsNullOrEmpty(maker)) maker = "ไม่ระบุ";
                // ต้องสอดคล้องกับหัวข้อ: สายย่อยอย่าง Fuji Xerox ไม่นับว่า "ไม่ตรง"
                if (origin.Kind == DriverOriginKind.Microsoft)
                    maker = "Microsoft" + (origin.PrinterBrand != null ? " (ไม่ใช่ " + origin.PrinterBrand + ")" : "");
                // For Mismatch PrinterBrand is never null, because For sets Mismatch only when it
                // is known, so this row always reads like "Epson (printer is Canon)".
                if (origin.Kind == DriverOriginKind.Mismatch)
                    maker = origin.Vendor + (origin.PrinterBrand != null ? " (เครื่องเป็น " + origin.PrinterBrand + ")" : "");
                g.Add("ผู้ผลิต Driver", maker);
                // A WHQL signature wins over a named signer; with neither, the row shows the
                // "none" text.
                string sig = "ไม่มี";
                if (d != null)
                {
                    if (d.IsWhqlSigned) sig = "ผ่านการรับรอง Microsoft (WHQL)";
                    else if (!string.IsNullOrEmpty(d.DigitalSigner)) sig = d.DigitalSigner;
                }
                g.Add("ลายเซ็นดิจิทัล", sig);
                // The version row appears only with an analysis. "-" stands in for an empty
                // version, and the date is appended after " · " unless it is empty or "-".
                if (d != null)
                {
                    string ver = (string.IsNullOrEmpty(d.VersionString) ? "-" : d.VersionString)
                        + (string.IsNullOrEmpty(d.DriverDate) || d.DriverDate == "-" ? "" : " · " + d.DriverDate);
                    g.Add("เวอร์ชัน", ver);
                }
                rows.Controls.Add(g);
                stack.Controls.Add(rows);

                // Chooses the plain-language explanation for the kind; Unknown lands in the
                // default branch.
                string why;
                switch (origin.Kind)
                {
                    case DriverOriginKind.Manufacturer:
                        why = "Driver ถูกต้อง ไม่ต้องทำอะไรเพิ่ม";
                        break;
                    case DriverOriginKind.Microsoft:
                        why = "Windows ใส่ Driver กลางให้อัตโนมัติ ใช้พิมพ์ได้ แต่มักเป็นสาเหตุของงานค้าง"
                            + " ตั้งกระดาษไม่ตรง หรือดูระดับหมึกไม่ได้ แนะนำให้ร้านติดตั้ง Driver จากผู้ผลิต"
                            + (origin.PrinterBrand != null ? " (" + origin.PrinterBrand + ")" : "");
                        break;
                    case DriverOriginKind.Mismatch:
                        why = "เครื่องพิมพ์เป็น " + (origin.PrinterBrand ?? "อีกยี่ห้อ") + " แต่ใช้ Driver ของ "
                            + origin.Vendor + " อาจพิมพ์ออกมาเป็นอักขระแปลก ๆ หรือไม่ออกเลย ควรให้ร้านเปลี่ยน Driver";
                        break;
                    case DriverOriginKind.Virtual:
                        why = "เป็นเครื่องพิมพ์เสมือน (เช่น PDF) ไม่ต้องติดตั้ง Driver เพิ่ม";
                        break;
                    default:
                        why = "ไม่พบข้อมูลผู้ผลิตหรือลายเซ็นดิจิทัล พบได้กับเครื่องพิมพ์สลิปทั่วไป ใช้งานได้ แต่ถ้ามีปัญหาบ่อยให้ร้านช่วยตรวจ";
                        break;
                }
                // Card and label share FieldBg so the explanation sits in a tinted box that is
                // distinct from the Surface cards above.
                TintCard env = new TintCard(IosTheme.FieldBg);
                env.Controls.Add(DialogKit.Label(why, 9.25f, false, IosTheme.TextPrimary, IosTheme.FieldBg));
                stack.Controls.Add(env);

                HRow actions = new HRow(); actions.RightAlign = true; actions.BackColor = IosTheme.Canvas;
                // Help is offered for exactly the kinds that need attention, meaning suspect
                // drivers plus Unknown; maker and virtual drivers only get Close.
                if (origin.IsSuspect || origin.Kind == DriverOriginKind.Unknown)
                {
                    IosButton line = DialogKit.Button("ให้ร้านช่วยเปลี่ยน Driver (Line)", true, IosTheme.LineGreen);
                    // The handler captures p, d, origin and the form, and builds the message at
                    // click time from those captured values.
                    line.Click += delegate
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("[Print Queue Fix " + CustomerBranding.VersionText + "] ขอให้ร้านช่วยตรวจ Driver");
                        sb.AppendLine("คอมพิวเตอร์: " + Environment.MachineName);
                        sb.AppendLine("เครื่องพิมพ์: " + p.Name);
                        // Uses the same driver-name fallback as the grid row, so the copied text
                        // matches what the dialog showed.
                        sb.AppendLine("Driver: " + (d != null ? d.DriverName : p.DriverName) + " (" + origin.TitleText + ")");
                        // The "copied" line is prefixed only when copying succeeded; the prompt
                        // pointing to the side menu is shown either way.
                        bool copied = DialogKit.CopyText(sb.ToString());
                        CareDialog.Ask(f, "ติดต่อร้านผ่าน LINE",
                            (copied ? "คัดลอกข้อมูลแล้ว\n" : "") + "ติดต่อร้านได้ที่เมนูซ้าย",
                            "ปิด", null);
                    };
                    actions.Controls.Add(line);
                }
                IosButton close = DialogKit.Button("ปิด", false, Color.Empty);
                close.Click += delegate { f.Close(); };
                actions.Controls.Add(close);
                stack.Controls.Add(actions);

                // Height is fitted only after every row has been added, so it covers the whole
                // content.
                DialogKit.FitHeight(f, stack);
                // The owner is attached only when it is actually a Control; other window handles
                // are shown without it.
                if (owner is Control) SuiteButtons.AttachChild((Control)owner, f);
                f.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Owner-drawn rounded button with hover, pressed and locked states; a primary button is filled
    /// with the accent color or a custom color, and a secondary one is outlined.
    /// </summary>
    public class IosButton : Control
    {
        private bool _hover, _down, _locked;
        public bool Primary { get; set; }
        public Color CustomFill { get; set; }
        public Ui3Icon Icon { get; set; }
        public int Radius { get; set; }

        /// <summary>
        /// Repaints only when the value really changes.
        /// </summary>
        public bool Locked
        {
            get { return _locked; }
            set { if (_locked != value) { _locked = value; Invalidate(); } }
        }

        public IosButton()
        {
            Radius = IosTheme.Px(12);
            Cursor = Cursors.Hand;
            Height = IosTheme.Px(40);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed state, so dragging out while holding the mouse does not
        /// leave the button drawn pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        /// <summary>
        /// The hand cursor is shown only while the button is enabled.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Inside an IosCard the corners are cleared to Surface, the color the card paints
            // inside its rounded shape, rather than the card's BackColor; this keeps the corners
            // from showing a mismatched color.
            Color back = Parent is IosCard ? IosTheme.Surface : Parent != null ? Parent.BackColor : IosTheme.Surface;
            e.Graphics.Clear(back);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // SuiteButtons.Paint can take over the drawing entirely; when it returns true nothing
            // below runs.
            if (SuiteButtons.Paint(this, e.Graphics)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the one-pixel outline sharp; buttons under 4 pixels in
            // either direction are left blank.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            if (r.Width < 4 || r.Height < 4) return;

            Color border = Color.Empty, fill, fore;
            // Three fill cases: a primary with a custom fill blends toward black on hover; a
            // default primary uses the accent and is washed toward Surface when disabled; a
            // secondary uses Surface with a separator border and muted or secondary text.
            if (Primary && !CustomFill.IsEmpty) { fill = _hover || _down ? IosTheme.Blend(CustomFill, Color.Black, 0.88f) : CustomFill; fore = Color.White; }
            else if (Primary) { fill = _hover || _down ? IosTheme.AccentHover : IosTheme.Accent; fore = Color.White; if (!Enabled) fill = IosTheme.Blend(IosTheme.Accent, IosTheme.Surface, 0.45f); }
            else { fill = _hover || _down ? IosTheme.SurfaceHover : IosTheme.Surface; fore = !Enabled ? IosTheme.TextMuted : _locked ? IosTheme.TextSecondary : IosTheme.TextPrimary; border = IosTheme.Separator; }
            // Pressing darkens whatever fill was chosen, on top of the hover color.
            if (_down) fill = IosTheme.Blend(fill, Color.Black, 0.92f);

            using (GraphicsPath gp = IosTheme.Round(r, Radius))
            {
                // Only an enabled default primary gets the angled accent gradient; custom,
                // disabled and secondary buttons use the solid fill computed above.
                if (Primary && CustomFill.IsEmpty && Enabled)
                {
                    Color s = _down ? IosTheme.Blend(IosTheme.AccentDark, Color.Black, 0.9f) : _hover ? IosTheme.Accent : IosTheme.AccentDark;
                    Color e2 = _down ? IosTheme.Blend(IosTheme.Accent, Color.Black, 0.9f) : _hover ? IosTheme.AccentHover : IosTheme.Accent;
                    using (LinearGradientBrush b = new LinearGradientBrush(r, s, e2, 18f)) g.FillPath(b, gp);
                }
                else using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, gp);
                if (!border.IsEmpty) using (Pen p = new Pen(border)) g.DrawPath(p, gp);
            }

            // Primary text is bold, and larger once the button is at least Px(44) tall.
            Font f = Primary ? IosTheme.F(Height >= IosTheme.Px(44) ? 11.5f : 10f, true) : IosTheme.F(9.25f, false);
            bool hasText = !string.IsNullOrEmpty(Text);
            Size ts = hasText ? TextRenderer.MeasureText(g, Text, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine) : Size.Empty;
            // Icon, gap, text, gap and lock are centered as one group, with x never below Px(4);
            // e.g. width 200 and a group width of 120 give x = 40.
            int iconSize = (int)Icon != 0 ? IosTheme.Px(Primary ? 18 : 15) : 0;
            int gap = iconSize > 0 && hasText ? IosTheme.Px(7) : 0;
            // The lock glyph is drawn only on secondary buttons, even if a primary button is set
            // Locked.
            int lockSize = !Primary && _locked ? IosTheme.Px(12) : 0;
            int lockGap = lockSize > 0 && (hasText || iconSize > 0) ? IosTheme.Px(6) : 0;
            int total = iconSize + gap + ts.Width + lockGap + lockSize;
            int x = Math.Max(IosTheme.Px(4), (Width - total) / 2);
            if (iconSize > 0) { Ui3IconPainter.DrawIcon(g, Icon, new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize), fore); x += iconSize + gap; }
            if (hasText)
            {
                // Text width is clamped to the room before the lock or right padding, with a
                // minimum of 10, and overflow ends in an ellipsis.
                int textLimit = lockSize > 0 ? Width - lockSize - IosTheme.Px(10) : Width - IosTheme.Px(6);
                int textWidth = Math.Max(10, Math.Min(ts.Width + IosTheme.Px(2), textLimit - x));
                TextRenderer.DrawText(g, Text, f, new Rectangle(x, 0, textWidth, Height), fore, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                x += textWidth;
            }
            if (lockSize > 0)
            {
                // The lock follows the text but is pulled back so it never passes the right edge
                // minus padding.
                int lockX = Math.Min(Width - lockSize - IosTheme.Px(6), x + lockGap);
                IosTheme.DrawLock(g, new Rectangle(lockX, (Height - lockSize) / 2, lockSize, lockSize), IosTheme.TextMuted);
            }
        }
    }

    /// <summary>
    /// Section caption with a bold title, an optional grey note after it and an optional
    /// accent-colored note at the right, all aligned to the bottom.
    /// </summary>
    public class IosCaption : Control
    {
        public string Secondary { get; set; }
        public string RightText { get; set; }
        public IosCaption()
        {
            Height = IosTheme.Px(28);
            Secondary = "";
            RightText = "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : IosTheme.Canvas);
            TextFormatFlags flags = TextFormatFlags.Bottom | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            Font titleFont = IosTheme.F(9.5f, true);
            Size titleSize = TextRenderer.MeasureText(Text, titleFont);
            int pad = IosTheme.Px(4);
            TextRenderer.DrawText(g, Text, titleFont, new Rectangle(pad, 0, titleSize.Width + pad, Height - pad), IosTheme.TextPrimary, flags);
            // The secondary text starts right after the measured title width, in a box with a
            // fixed width of Px(260).
            if (!string.IsNullOrEmpty(Secondary)) TextRenderer.DrawText(g, Secondary, IosTheme.F(8.75f, false), new Rectangle(titleSize.Width + IosTheme.Px(2), 0, IosTheme.Px(260), Height - IosTheme.Px(5)), IosTheme.TextSecondary, flags);
            if (!string.IsNullOrEmpty(RightText))
            {
                Size rightSize = TextRenderer.MeasureText(RightText, IosTheme.F(8.75f, false));
                // The right text is measured so that its box ends Px(4) from the right edge.
                TextRenderer.DrawText(g, RightText, IosTheme.F(8.75f, false), new Rectangle(Width - rightSize.Width - pad, 0, rightSize.Width + pad, Height - IosTheme.Px(5)), IosTheme.Accent, flags);
            }
        }
    }

    /// <summary>
    /// Rounded panel filled with Surface, with a soft shadow in the light theme and an optional
    /// thicker colored border when Highlight is set.
    /// </summary>
    public class IosCard : Panel
    {
        public int Radius { get; set; }
        public Color HighlightColor { get; set; }
        public bool Highlight { get; set; }
        public IosCard()
        {
            Radius = IosTheme.Px(14);
            HighlightColor = Color.Empty;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Color back = Parent != null ? Parent.BackColor : IosTheme.Canvas;
            e.Graphics.Clear(back);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Only the light theme has a shadow; the card shape is one pixel shorter to leave room
            // for it below.
            int shadow = IosTheme.Dark ? 0 : 1;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f - shadow);
            if (r.Width < 2 || r.Height < 2) return;

            if (!IosTheme.Dark)
            {
                // The shadow is the same rounded shape shifted down 1.2 pixels and drawn first in
                // a faint translucent color, so only its lower edge shows.
                RectangleF sh = new RectangleF(r.X, r.Y + 1.2f, r.Width, r.Height);
                using (GraphicsPath gp = IosTheme.Round(sh, Radius))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(14, 15, 23, 42))) g.FillPath(b, gp);
            }

            using (GraphicsPath gp = IosTheme.Round(r, Radius))
            {
                using (SolidBrush b = new SolidBrush(IosTheme.Surface)) g.FillPath(b, gp);
                // The highlight border is used only when Highlight is true and a color is set;
                // otherwise a one-pixel separator outline is drawn.
                if (Highlight && !HighlightColor.IsEmpty)
                    using (Pen p = new Pen(HighlightColor, 2f * IosTheme.S)) g.DrawPath(p, gp);
                else using (Pen p = new Pen(IosTheme.Separator, 1f)) g.DrawPath(p, gp);
            }
            // The base call runs last, so Paint handlers draw on top of the card.
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Pill-shaped chip with selected, hover and danger looks; it resizes to fit its text whenever
    /// the text changes.
    /// </summary>
    public class IosChip : Control
    {
        private bool _hover;
        public bool Selected { get; set; }
        public bool DangerStyle { get; set; }

        public IosChip()
        {
            Height = IosTheme.Px(28);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public void FitWidth()
        {
            // Width is the text width plus Px(24) of padding.
            Width = TextRenderer.MeasureText(Text, IosTheme.F(9f, false)).Width + IosTheme.Px(24);
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnTextChanged(EventArgs e) { FitWidth(); Invalidate(); base.OnTextChanged(e); }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : IosTheme.Canvas);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            if (SuiteButtons.Paint(this, e.Graphics)) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Color fill, fore, border;
            // Selected chips are filled red or accent with white text; unselected ones are Surface
            // with danger or secondary text and a matching border.
            if (Selected) { fill = DangerStyle ? IosTheme.Red : IosTheme.Accent; fore = Color.White; border = fill; }
            else { fill = _hover ? IosTheme.SurfaceHover : IosTheme.Surface; fore = DangerStyle ? IosTheme.ToneText(IosTone.Danger) : IosTheme.TextSecondary; border = DangerStyle ? IosTheme.Blend(IosTheme.Red, IosTheme.Surface, 0.5f) : IosTheme.Separator; }
            // A corner radius of half the height gives fully round ends.
            using (GraphicsPath gp = IosTheme.Round(r, r.Height / 2f))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, gp);
                using (Pen p = new Pen(border)) g.DrawPath(p, gp);
            }
            TextRenderer.DrawText(g, Text, IosTheme.F(9f, false), new Rectangle(0, 0, Width, Height), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Lays children out in one row, centered vertically. Without RightAlign the first child takes
    /// the width left over; with it, all children keep their widths and are pushed to the right.
    /// </summary>
    public class HRow : Panel, IMeasure
    {
        public int Gap;
        public bool RightAlign;

        public HRow() { Gap = IosTheme.Px(8); SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Sums the widths of the fixed-width children: every child except the first unless
        /// RightAlign, skipping hidden ones. count receives how many were summed.
        /// </summary>
        private int FixedWidth(out int count)
        {
            int w = 0; count = 0;
            for (int i = RightAlign ? 0 : 1; i < Controls.Count; i++) { Control q = Controls[i]; if ((q.Tag as string) == "hidden") continue; w += q.Width; count++; }
            return w;
        }
        public int MeasureHeight(int width)
        {
            int count; int used = FixedWidth(out count);
            int h = 0;
            for (int i = 0; i < Controls.Count; i++)
            {
                Control c = Controls[i]; if ((c.Tag as string) == "hidden") continue;
                // The stretching first child gets width - used - Gap*count, at least 10; e.g.
                // width 300 with fixed children of 80 and 60 and Gap 8 gives 300 - 140 - 16 = 144.
                int cw = (i == 0 && !RightAlign) ? Math.Max(10, width - used - Gap * count) : c.Width;
                // The row is as tall as its tallest visible child at the width that child will
                // actually get.
                h = Math.Max(h, VStack.HeightOf(c, cw));
            }
            return h;
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            int count; int used = FixedWidth(out count);
            // With midY equal to Height, (midY - ch) / 2 centers each child vertically.
            int midY = Height;
            // Right-aligned rows start at Width - used - Gap*(count-1); e.g. width 400 with
            // buttons of 100 and 80 and Gap 8 gives 212.
            int startX = RightAlign ? Width - used - Gap * Math.Max(0, count - 1) : 0;
            int x = startX;
            for (int i = 0; i < Controls.Count; i++)
            {
                // Layout is where the "hidden" tag takes effect: tagged children are made
                // invisible and all others are made visible again.
                Control c = Controls[i]; if ((c.Tag as string) == "hidden") { c.Visible = false; continue; }
                c.Visible = true;
                int cw = (i == 0 && !RightAlign) ? Math.Max(10, Width - used - Gap * count) : c.Width;
                int ch = VStack.HeightOf(c, cw);
                c.SetBounds(x, (midY - ch) / 2, cw, ch);
                x += cw + Gap;
            }
        }
    }
}
