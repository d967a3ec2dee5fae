/*
 * Decides which printer maker a queue belongs to and paints a square badge for it. ResolveBrand
 * turns a printer's name, driver and manufacturer text into a brand key, checking several sources
 * in a fixed order. DrawBrandTile takes that key and draws a shadowed, rounded white tile, or a
 * theme icon tile for the generic and virtual keys. DrawEmblem then draws the maker's mark through
 * a few shared helpers, and DrawCornerBadge adds a port-kind or alert disc last so it sits on top.
 * Fonts are cached in one locked dictionary shared by every draw call.
 */
using System;
using System.IO.Compression;
using System.Drawing;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Management;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Web.Script.Serialization;
using System.Web;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsComboBox = System.Windows.Forms.ComboBox;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsLabel = System.Windows.Forms.Label;

namespace PrinterQueueManager
{
    // ═════════════════ Printer brand badge — gradient rounded-square
    // emblem coloured after the detected manufacturer, port-kind overlay.

    public static class PrinterBrandBadge
    {
        /// <summary>
        /// Rounds the requested size to the nearest half pixel, so only a few distinct fonts are
        /// ever created. For example, px 10.3 gives em 21, key "Arial|21|1" for bold, and a 10.5 px
        /// font. The cache owns each Font, so callers must not dispose what this returns.
        /// </summary>
        static Font CachedPixelFont(string family, float px, FontStyle style)
        {
            // The floor of 6 half-pixels means no font is ever smaller than 3 px, however tiny the
            // tile.
            int em = Math.Max(6, (int)Math.Round(px * 2));
            string key = family + "|" + em + "|" + (int)style;
            Font f;
            // The lookup and the insert happen under one lock, so two threads asking for the same
            // key cannot both create and store a font.
            lock (PixelFonts)
                if (!PixelFonts.TryGetValue(key, out f))
                {
                    f = new Font(family, em / 2f, style, GraphicsUnit.Pixel);
                    PixelFonts[key] = f;
                }
            return f;
        }
        /// <summary>
        /// A null printer resolves straight to "Generic". Null fields become empty strings before
        /// they are passed to the text-based overload.
        /// </summary>
        public static string ResolveBrand(PrinterInfo p)
        {
            if (p == null) return "Generic";
            string name = p.Name ?? "";
            string driverBrand = (p.Driver != null) ? (p.Driver.DetectedBrand ?? "") : "";
            string driverName = p.DriverName ?? "";
            string manufacturer = (p.Driver != null) ? (p.Driver.Manufacturer ?? "") : "";
            return ResolveBrand(name, driverBrand, driverName, manufacturer, p.IsVirtualPrinter);
        }

        // Explicit name/driver text wins, then the detected driver brand, then
        // the driver/manufacturer text, then the leading native model token
        // (Xprinter xp-, Epson L-/M-, Canon, Brother, HP).
        public static string ResolveBrand(string printerName, string driverBrand,
            string driverName, string manufacturer, bool isVirtual)
        {
            // Lower-cased once, so the virtual-printer keyword tests below are case-insensitive
            // plain substring checks.
            string joined = ((printerName ?? "") + " " + (driverName ?? "")).ToLowerInvariant();
            if (isVirtual)
            {
                // The order decides ties: a name holding both "pdf" and "fax" resolves to "PDF".
                // Virtual queues never reach the brand or model tests.
                if (joined.Contains("pdf"))    return "PDF";
                if (joined.Contains("xps"))    return "XPS";
                if (joined.Contains("onenote")) return "OneNote";
                if (joined.Contains("fax"))    return "Fax";
                return "Virtual";
            }
            // The printer name is tested alone first, so a brand named in the queue name wins over
            // whatever the driver reports.
            string br = DriverAnalyzer.BrandFromText(printerName);
            if (!string.IsNullOrEmpty(br)) return NormalizeBrandKey(br);
            if (!string.IsNullOrEmpty(driverBrand)) return NormalizeBrandKey(driverBrand);
            br = DriverAnalyzer.BrandFromText((driverName ?? "") + " " + (manufacturer ?? ""));
            if (!string.IsNullOrEmpty(br)) return NormalizeBrandKey(br);
            // Keeps the original case, because every model regex is built with IgnoreCase.
            string both = (printerName ?? "") + " " + (driverName ?? "");
            if (XprinterModelRx.IsMatch(both)) return "Xprinter";
            // Epson is tested before HP, so a four-digit M-model such as "M2020" resolves to
            // Epson. HpModelRx only takes M plus three digits and up to three letters, such as
            // "M404dn".
            if (EpsonModelRx.IsMatch(both))    return "Epson";
            if (CanonModelRx.IsMatch(both))    return "Canon";
            if (BrotherModelRx.IsMatch(both))  return "Brother";
            if (HpModelRx.IsMatch(both))       return "HP";
            return "Generic";
        }

        // BrandFromText returns display names ("Fuji Xerox"); every Fuji
        // spelling maps to one canonical "FUJIFILM" key so the badge always
        // draws the same emblem.
        private static string NormalizeBrandKey(string raw)
        {
            // Callers only pass non-empty text, but an empty value still maps to "Generic" rather
            // than an empty key.
            if (string.IsNullOrEmpty(raw)) return "Generic";
            // Any text containing "Fuji" also catches "Fuji Xerox", so such printers never reach
            // the "Xerox" emblem case.
            if (raw.IndexOf("FUJIFILM", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("Fuji", StringComparison.OrdinalIgnoreCase) >= 0)
                return "FUJIFILM";
            // The trimmed result must match a DrawEmblem case label exactly, because that switch
            // is case-sensitive. Keys with no matching label fall to the monogram default.
            return raw.Trim();
        }

        public static void DrawBrandTile(Graphics g, Rectangle rect, string brandKey,
            PortKind portKind, IosTone statusTone, bool isVirtual)
        {
            // Both rendering settings are restored in the finally block, including on the early
            // return for generic and virtual keys, so the caller's Graphics comes back unchanged.
            var smA = g.SmoothingMode; var txA = g.TextRenderingHint;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            try
            {
            // An empty key falls back to "Virtual" or "Generic", so DrawEmblem's default never
            // sees an empty string.
            string key = !string.IsNullOrEmpty(brandKey) ? brandKey : (isVirtual ? "Virtual" : "Generic");
            // Only Danger and Warning count as problems, and virtual queues never show one. The
            // alert colour is red for Danger and orange otherwise, and it is used only when
            // problem is true.
            bool problem = !isVirtual && (statusTone == IosTone.Danger || statusTone == IosTone.Warning);
            Color alert = statusTone == IosTone.Danger ? IosTheme.Red : IosTheme.Orange;
            // The corner radius comes from the width alone. A 40 px tile gets an 11.2 px radius.
            float rad = rect.Width * 0.28f;
            // Generic and virtual keys skip the white tile and emblem. They use a theme icon tile
            // instead, coloured gray for virtual, alert for a problem queue and blue otherwise.
            if (key == "Generic" || key == "Virtual")
            {
                Color c = isVirtual ? IosTheme.Gray : (problem ? alert : IosTheme.Blue);
                IosTheme.DrawIconTile(g, rect, c, isVirtual ? Ui3Icon.Undo : Ui3Icon.Printer);
                if (!isVirtual) DrawCornerBadge(g, rect, portKind, problem, alert);
                return;
            }
            // Insetting by half a pixel puts the 1 px border on pixel centres, so it stays inside
            // rect.
            var r = new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1f, rect.Height - 1f);
            // The shadow is the same shape moved 1.4 px down and filled first, so only a thin
            // lower edge shows beneath the tile. It is stronger in dark mode (alpha 65) than in
            // light mode (alpha 22).
            var shadowR = new RectangleF(r.X, r.Y + 1.4f, r.Width, r.Height);
            using (var sp = IosTheme.Round(shadowR, rad))
            using (var sb = new SolidBrush(Color.FromArgb(IosTheme.Dark ? 65 : 22, 15, 23, 42)))
                g.FillPath(sb, sp);
            if (problem)
            {
                // The halo grows 1.5 px on every side, and its radius grows by the same amount so
                // the corners stay concentric with the tile.
                var haloR = new RectangleF(r.X - 1.5f, r.Y - 1.5f, r.Width + 3f, r.Height + 3f);
                using (var hp = IosTheme.Round(haloR, rad + 1.5f))
                using (var hb = new SolidBrush(Color.FromArgb(44, alert)))
                    g.FillPath(hb, hp);
            }
            Color top = Color.White;
            // A 90 degree gradient runs top to bottom, from white to a faint blue-gray that
            // differs slightly between dark and light mode.
            Color bot = IosTheme.Dark ? Color.FromArgb(236, 241, 248) : Color.FromArgb(245, 248, 252);
            using (var path = IosTheme.Round(r, rad))
            {
                using (var lb = new LinearGradientBrush(r, top, bot, 90f))
                    g.FillPath(lb, path);
                // On a problem queue the border takes the alert colour and a heavier 1.4 px
                // stroke, alongside the halo drawn above.
                Color border = problem ? alert : (IosTheme.Dark ? Color.FromArgb(62, 75, 98) : Color.FromArgb(216, 224, 236));
                using (var pen = new Pen(border, problem ? 1.4f : 1f)) g.DrawPath(pen, path);
            }
            // The emblem is drawn after the fill and border so it sits on the tile. It uses the
            // inset rectangle, while the corner badge below uses the original rect.
            DrawEmblem(g, r, key);
            if (!isVirtual) DrawCornerBadge(g, rect, portKind, problem, alert);
            }
            finally { g.SmoothingMode = smA; g.TextRenderingHint = txA; }
        }

        /// <summary>
        /// GenericTypographic drops GDI+'s extra side padding, so centring follows the glyphs
        /// themselves. With NoWrap, text too wide for r stays on one line.
        /// </summary>
        static void DrawCenteredText(Graphics g, RectangleF r, string text, string fontFamily, float px, FontStyle style, Color color)
        {
            // The cached font is shared and is not disposed here.
            Font f = CachedPixelFont(fontFamily, px, style);
            using (var br = new SolidBrush(color))
            using (var sf = new StringFormat(StringFormat.GenericTypographic))
            {
                sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                sf.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(text, f, br, r, sf);
            }
        }

        /// <summary>
        /// Every size and offset is a fraction of s, the tile width, so each emblem scales with the
        /// badge.
        /// </summary>
        static void DrawEmblem(Graphics g, RectangleF r, string key)
        {
            float s = r.Width;
            float cx = r.X + s / 2f, cy = r.Y + r.Height / 2f;
            // Wordmarks are centred in a box raised by 2% of s, which lifts plain text slightly
            // above the true centre.
            var cr = new RectangleF(r.X, r.Y - s * 0.02f, s, r.Height);
            switch (key)
            {
                case "Canon":
                    DrawCenteredText(g, cr, "Canon", "Georgia", s * 0.255f, FontStyle.Bold, Color.FromArgb(204, 0, 0));
                    break;
                case "Epson":
                    DrawCenteredText(g, cr, "EPSON", "Segoe UI", s * 0.23f, FontStyle.Bold, Color.FromArgb(0, 51, 153));
                    break;
                case "HP":
                {
                    // The disc fills 72% of the width. At s = 39 it is about 28 px across, centred
                    // on the tile.
                    float d = s * 0.72f;
                    var ell = new RectangleF(cx - d / 2, cy - d / 2, d, d);
                    using (var b = new SolidBrush(Color.FromArgb(0, 150, 214))) g.FillEllipse(b, ell);
                    // The text box is moved left by 2% of s, which shifts the italic lettering
                    // within the disc.
                    var hr = new RectangleF(ell.X - s * 0.02f, ell.Y, ell.Width, ell.Height);
                    DrawCenteredText(g, hr, "hp", "Arial", s * 0.40f, FontStyle.Bold | FontStyle.Italic, Color.White);
                    break;
                }
                case "Brother":
                    DrawCenteredText(g, cr, "brother", "Segoe UI", s * 0.22f, FontStyle.Bold, Color.FromArgb(13, 46, 160));
                    break;
                case "Ricoh":
                    DrawCenteredText(g, cr, "RICOH", "Segoe UI", s * 0.225f, FontStyle.Bold, Color.FromArgb(207, 20, 43));
                    break;
                case "FUJIFILM":
                {
                    // Red swoosh over the green wordmark.
                    float w = s * 0.54f, h = Math.Max(2.2f, s * 0.085f);
                    // The swoosh sits 22% of s below the top. The wordmark box starts at 32%, so
                    // the swoosh stays above the text.
                    var sw = new RectangleF(cx - w / 2, r.Y + s * 0.22f, w, h);
                    using (var path = IosTheme.Round(sw, h / 2f))
                    using (var b = new SolidBrush(Color.FromArgb(225, 29, 72)))
                        g.FillPath(b, path);
                    DrawCenteredText(g, new RectangleF(r.X, r.Y + s * 0.32f, s, s * 0.56f),
                        "FUJI", "Arial", s * 0.27f, FontStyle.Bold, Color.FromArgb(0, 145, 110));
                    break;
                }
                case "Xerox":
                {
                    // Xerox sphere: red disc crossed by two white curved strokes.
                    float d = s * 0.68f;
                    var ell = new RectangleF(cx - d / 2, cy - d / 2, d, d);
                    using (var b = new SolidBrush(Color.FromArgb(217, 34, 49))) g.FillEllipse(b, ell);
                    using (var pen = new Pen(Color.White, Math.Max(1.6f, s * 0.06f)))
                    {
                        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                        // Each Bezier runs from one upper corner area (27% or 73% across, 30%
                        // down) to the opposite lower one, with control points near the centre.
                        // The two strokes therefore cross in the middle of the disc.
                        g.DrawBezier(pen, r.X + s * 0.27f, r.Y + s * 0.30f, cx, cy + s * 0.04f, cx + s * 0.04f, cy + s * 0.04f, r.X + s * 0.73f, r.Y + s * 0.70f);
                        g.DrawBezier(pen, r.X + s * 0.73f, r.Y + s * 0.30f, cx, cy, cx - s * 0.02f, cy + s * 0.02f, r.X + s * 0.27f, r.Y + s * 0.70f);
                    }
                    break;
                }
                case "Kyocera":
                {
                    // Kyocera K monogram, thick round strokes.
                    using (var pen = new Pen(Color.FromArgb(213, 0, 28), Math.Max(2.4f, s * 0.095f)))
                    {
                        pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                        // The stem spans 24% to 76% of the height. The arms meet near the stem at
                        // 35% across, at the vertical centre.
                        g.DrawLine(pen, r.X + s * 0.30f, r.Y + s * 0.24f, r.X + s * 0.30f, r.Y + s * 0.76f);
                        g.DrawLines(pen, new[] {
                            new PointF(r.X + s * 0.68f, r.Y + s * 0.24f),
                            new PointF(r.X + s * 0.35f, cy),
                            new PointF(r.X + s * 0.70f, r.Y + s * 0.76f)
                        });
                    }
                    break;
                }
                case "Konica Minolta":
                {
                    // Konica Minolta: blue globe crossed by three white bands.
                    float d = s * 0.66f;
                    var ell = new RectangleF(cx - d / 2, cy - d / 2, d, d);
                    using (var b = new SolidBrush(Color.FromArgb(0, 102, 179))) g.FillEllipse(b, ell);
                    using (var pen = new Pen(Color.White, Math.Max(1.4f, s * 0.052f)))
                    {
                        // Each band's inset from the disc edge is larger than the gap between its
                        // chord and the diameter. For example, the top band at 0.14d above centre
                        // has a chord half-width of about 0.48d, but the line reaches only 0.42d,
                        // so every band ends inside the disc.
                        g.DrawLine(pen, ell.X + d * 0.08f, cy - d * 0.14f, ell.Right - d * 0.08f, cy - d * 0.14f);
                        g.DrawLine(pen, ell.X + d * 0.02f, cy + d * 0.04f, ell.Right - d * 0.02f, cy + d * 0.04f);
                        g.DrawLine(pen, ell.X + d * 0.14f, cy + d * 0.22f, ell.Right - d * 0.14f, cy + d * 0.22f);
                    }
                    break;
                }
                case "Samsung":
                {
                    // Samsung wordmark inside the brand's blue oval.
                    var oval = new RectangleF(r.X + s * 0.11f, r.Y + s * 0.24f, s * 0.78f, s * 0.52f);
                    // The oval is wider (78%) than tall (52%) and centred on the tile. The short
                    // tag is centred inside the oval.
                    using (var b = new SolidBrush(Color.FromArgb(20, 40, 160))) g.FillEllipse(b, oval);
                    DrawCenteredText(g, oval, "SAM", "Arial", s * 0.23f, FontStyle.Bold, Color.White);
                    break;
                }
                case "Pantum":
                    DrawCenteredText(g, r, "PTM", "Arial", s * 0.27f, FontStyle.Bold, Color.FromArgb(225, 29, 72));
                    break;
                case "Lexmark":
                {
                    // Lexmark green bar above the wordmark.
                    float w = s * 0.36f, h = Math.Max(2.2f, s * 0.085f);
                    var tri = new RectangleF(cx - w / 2, r.Y + s * 0.22f, w, h);
                    using (var b = new SolidBrush(Color.FromArgb(0, 168, 89))) g.FillRectangle(b, tri);
                    DrawCenteredText(g, new RectangleF(r.X, r.Y + s * 0.3f, s, s * 0.58f),
                        "LEX", "Arial", s * 0.27f, FontStyle.Bold, Color.FromArgb(30, 41, 59));
                    break;
                }
                case "Sharp":
                    DrawCenteredText(g, r, "SHARP", "Arial", s * 0.21f, FontStyle.Bold, Color.FromArgb(230, 0, 18));
                    break;
                case "Toshiba":
                    DrawCenteredText(g, r, "TOSH", "Arial", s * 0.235f, FontStyle.Bold, Color.FromArgb(230, 0, 18));
                    break;
                case "OKI":
                    DrawCenteredText(g, r, "OKI", "Arial", s * 0.31f, FontStyle.Bold, Color.FromArgb(225, 0, 122));
                    break;
                case "Panasonic":
                    DrawCenteredText(g, r, "PANA", "Arial", s * 0.235f, FontStyle.Bold, Color.FromArgb(0, 65, 194));
                    break;
                case "Deli":
                    DrawCenteredText(g, r, "deli", "Arial", s * 0.30f, FontStyle.Bold, Color.FromArgb(220, 38, 38));
                    break;
                case "Xprinter":
                    DrawPosReceiptMark(g, r, "XP", Color.FromArgb(234, 88, 12));
                    break;
                case "Bixolon":
                    DrawPosReceiptMark(g, r, "BIX", Color.FromArgb(14, 116, 144));
                    break;
                case "Star Micronics":
                    DrawPosReceiptMark(g, r, "STAR", Color.FromArgb(2, 132, 199));
                    break;
                case "Gprinter":
                    DrawPosReceiptMark(g, r, "GP", Color.FromArgb(234, 88, 12));
                    break;
                case "Rongta":
                    DrawPosReceiptMark(g, r, "RT", Color.FromArgb(37, 99, 235));
                    break;
                case "Zebra":
                    DrawBarcodeMark(g, r, "ZEBRA", Color.FromArgb(24, 24, 27));
                    break;
                case "TSC":
                    DrawBarcodeMark(g, r, "TSC", Color.FromArgb(220, 38, 38));
                    break;
                case "Honeywell":
                    DrawBarcodeMark(g, r, "HNY", Color.FromArgb(220, 38, 38));
                    break;
                case "SATO":
                    DrawBarcodeMark(g, r, "SATO", Color.FromArgb(0, 75, 155));
                    break;
                case "Citizen":
                    DrawBarcodeMark(g, r, "CTZ", Color.FromArgb(30, 41, 59));
                    break;
                case "Godex":
                    DrawBarcodeMark(g, r, "GDX", Color.FromArgb(15, 118, 110));
                    break;
                case "Dymo":
                    DrawBarcodeMark(g, r, "DYMO", Color.FromArgb(37, 99, 235));
                    break;
                case "PDF":
                    DrawVirtualDocMark(g, r, "PDF", Color.FromArgb(220, 38, 38), Color.FromArgb(254, 226, 226));
                    break;
                case "XPS":
                    DrawVirtualDocMark(g, r, "XPS", Color.FromArgb(37, 99, 235), Color.FromArgb(219, 234, 254));
                    break;
                case "OneNote":
                    DrawVirtualDocMark(g, r, "ONE", Color.FromArgb(126, 34, 206), Color.FromArgb(243, 232, 255));
                    break;
                case "Fax":
                    DrawVirtualDocMark(g, r, "FAX", Color.FromArgb(71, 85, 105), Color.FromArgb(226, 232, 240));
                    break;
                default:
                {
                    // Keys longer than four characters are cut to their first three, upper-cased.
                    // For example, "Abcdefg" becomes "ABC", while a four-letter key is shown
                    // whole.
                    string mono = key.Length > 4 ? key.Substring(0, 3).ToUpperInvariant() : key.ToUpperInvariant();
                    DrawCenteredText(g, r, mono, "Arial", s * 0.27f, FontStyle.Bold, IosTheme.Accent);
                    break;
                }
            }
        }

        // POS/ESC-POS receipt printers: receipt ticket + vendor tag.
        static void DrawPosReceiptMark(Graphics g, RectangleF r, string tag, Color color)
        {
            float s = r.Width;
            // The ticket fills the upper half of the tile: 48% wide, 37% tall, starting 12% down.
            var ticket = new RectangleF(r.X + s * 0.26f, r.Y + s * 0.12f, s * 0.48f, s * 0.37f);
            using (var path = IosTheme.Round(ticket, 2f))
            using (var pen = new Pen(color, Math.Max(1.3f, s * 0.045f)))
            {
                g.DrawPath(pen, path);
                // Two text lines at 36% and 68% of the ticket height. The second stops 0.15 s
                // short of the right edge, so it is shorter than the first.
                g.DrawLine(pen, ticket.X + s * 0.09f, ticket.Y + ticket.Height * 0.36f,
                    ticket.Right - s * 0.09f, ticket.Y + ticket.Height * 0.36f);
                g.DrawLine(pen, ticket.X + s * 0.09f, ticket.Y + ticket.Height * 0.68f,
                    ticket.Right - s * 0.15f, ticket.Y + ticket.Height * 0.68f);
            }
            // The tag box spans 88% of the width from the left edge, so the tag is centred 6% of s
            // left of the tile centre.
            var tr = new RectangleF(r.X, r.Y + s * 0.51f, s * 0.88f, s * 0.32f);
            // Tags longer than three characters use a smaller size: "STAR" gets 0.20 s, while "XP"
            // gets 0.24 s.
            DrawCenteredText(g, tr, tag, "Segoe UI", s * (tag.Length > 3 ? 0.20f : 0.24f), FontStyle.Bold, color);
        }

        // Barcode-label printers (Zebra/TSC/Honeywell/SATO/Citizen/Godex/
        // Dymo): vertical-bar label strip + vendor tag.
        static void DrawBarcodeMark(Graphics g, RectangleF r, string tag, Color color)
        {
            float s = r.Width;
            float barTop = r.Y + s * 0.15f;
            float barH = s * 0.31f;
            // pos and wid are parallel arrays and must stay the same length, because the loop
            // reads both using pos.Length. The last bar ends at 0.785 s, inside the tile.
            float[] pos = { 0.18f, 0.27f, 0.34f, 0.46f, 0.53f, 0.64f, 0.72f };
            float[] wid = { 0.06f, 0.035f, 0.08f, 0.04f, 0.07f, 0.04f, 0.065f };
            using (var b = new SolidBrush(color))
                for (int i = 0; i < pos.Length; i++)
                    g.FillRectangle(b, r.X + s * pos[i], barTop, Math.Max(1f, s * wid[i]), barH);
            var tr = new RectangleF(r.X, r.Y + s * 0.48f, s * 0.86f, s * 0.30f);
            // Only tags longer than four characters shrink: "ZEBRA" gets 0.18 s and "TSC" gets
            // 0.21 s.
            DrawCenteredText(g, tr, tag, "Segoe UI", s * (tag.Length > 4 ? 0.18f : 0.21f), FontStyle.Bold, color);
        }

        // Virtual/service printers (Microsoft Print to PDF, XPS, OneNote, Fax):
        // rounded document sheet + format tag.
        static void DrawVirtualDocMark(Graphics g, RectangleF r, string tag, Color fg, Color bg)
        {
            float s = r.Width;
            // The sheet is 60% wide and 70% tall, centred on the tile. Its corner radius never
            // drops below 2.5 px.
            var doc = new RectangleF(r.X + s * 0.20f, r.Y + s * 0.15f, s * 0.60f, s * 0.70f);
            using (var path = IosTheme.Round(doc, Math.Max(2.5f, s * 0.09f)))
            {
                using (var b = new SolidBrush(bg)) g.FillPath(b, path);
                using (var pen = new Pen(fg, Math.Max(1.2f, s * 0.04f))) g.DrawPath(pen, path);
            }
            // The format tag is centred on the sheet rather than on the whole tile.
            DrawCenteredText(g, doc, tag, "Arial", s * 0.24f, FontStyle.Bold, fg);
        }

        // Small disc at the bottom-right corner showing how this queue reaches
        // the printer: USB arrow / network arcs / shared-queue nodes. Problem
        // queues turn this into the alert bubble.
        static void DrawCornerBadge(Graphics g, Rectangle rect, PortKind portKind, bool isProblem, Color alertColor)
        {
            // The disc is never smaller than 12 px across. It is anchored to the original rect's
            // bottom-right corner, not to the inset tile.
            float d = Math.Max(12f, (float)IosTheme.Px(13f));
            float x = rect.Right - d + IosTheme.Px(2f);
            float y = rect.Bottom - d + IosTheme.Px(2f);
            var ell = new RectangleF(x, y, d, d);
            Color fill;
            // A problem overrides the port colour. TcpIp and Wsd share one blue, shared queues get
            // violet, and every other port kind gets slate.
            if (isProblem) fill = alertColor;
            else switch (portKind)
            {
                case PortKind.TcpIp: case PortKind.Wsd: fill = Color.FromArgb(14, 165, 233); break;
                case PortKind.SharedNetwork: fill = Color.FromArgb(124, 58, 237); break;
                default: fill = Color.FromArgb(100, 116, 139); break;
            }
            using (var sb = new SolidBrush(fill)) g.FillEllipse(sb, ell);
            // The ring in the theme's surface colour separates the disc from the tile beneath it.
            using (var hp = new Pen(IosTheme.Surface, Math.Max(1.4f, 1.6f * IosTheme.S))) g.DrawEllipse(hp, ell);
            float cx = ell.X + d / 2f, cy = ell.Y + d / 2f;
            // The alert glyph is an exclamation mark: a stroke from 25% to 56% of d, plus a dot
            // centred at 69%. The early return stops any port glyph being drawn over it.
            if (isProblem)
            {
                using (var w = new Pen(Color.White, Math.Max(1.4f, d * 0.14f)))
                { w.StartCap = LineCap.Round; w.EndCap = LineCap.Round; g.DrawLine(w, cx, ell.Y + d * 0.25f, cx, ell.Y + d * 0.56f); }
                float dot = Math.Max(1.6f, d * 0.15f);
                using (var wb = new SolidBrush(Color.White)) g.FillEllipse(wb, cx - dot / 2f, ell.Y + d * 0.69f - dot / 2f, dot, dot);
                return;
            }
            switch (portKind)
            {
                case PortKind.TcpIp: case PortKind.Wsd:
                {
                    using (var w = new Pen(Color.White, Math.Max(1.1f, d * 0.1f)))
                    {
                        w.StartCap = LineCap.Round; w.EndCap = LineCap.Round;
                        // GDI+ measures angles clockwise from the x-axis, so a sweep from 220° to
                        // 320° is the upper part of each ellipse. The two nested arcs above a dot
                        // form a signal mark.
                        g.DrawArc(w, cx - d * 0.26f, cy - d * 0.16f, d * 0.52f, d * 0.44f, 220f, 100f);
                        g.DrawArc(w, cx - d * 0.15f, cy - d * 0.02f, d * 0.30f, d * 0.28f, 220f, 100f);
                    }
                    float dot = Math.Max(1.6f, d * 0.14f);
                    using (var wb = new SolidBrush(Color.White)) g.FillEllipse(wb, cx - dot / 2f, ell.Y + d * 0.66f - dot / 2f, dot, dot);
                    break;
                }
                case PortKind.SharedNetwork:
                {
                    // Three nodes are joined by two lines: one on the left at mid-height and two
                    // on the right at 33% and 67% of d, drawing a fork.
                    float dot = Math.Max(1.8f, d * 0.16f);
                    var a = new PointF(ell.X + d * 0.32f, cy);
                    var b1 = new PointF(ell.X + d * 0.67f, ell.Y + d * 0.33f);
                    var b2 = new PointF(ell.X + d * 0.67f, ell.Y + d * 0.67f);
                    using (var w = new Pen(Color.White, Math.Max(1.0f, d * 0.09f)))
                    { g.DrawLine(w, a, b1); g.DrawLine(w, a, b2); }
                    using (var wb = new SolidBrush(Color.White)) { g.FillEllipse(wb, a.X - dot / 2, a.Y - dot / 2, dot, dot); g.FillEllipse(wb, b1.X - dot / 2, b1.Y - dot / 2, dot, dot); g.FillEllipse(wb, b2.X - dot / 2, b2.Y - dot / 2, dot, dot); }
                    break;
                }
                default:
                {
                    // Every port kind not listed above, including local ports, gets an upward
                    // arrow: a stem from 25% to 74% of d with two head strokes meeting at its top.
                    using (var w = new Pen(Color.White, Math.Max(1.1f, d * 0.1f)))
                    { w.StartCap = LineCap.Round; w.EndCap = LineCap.Round; g.DrawLine(w, cx, ell.Y + d * 0.25f, cx, ell.Y + d * 0.74f); g.DrawLine(w, cx - d * 0.16f, ell.Y + d * 0.42f, cx, ell.Y + d * 0.25f); g.DrawLine(w, cx + d * 0.16f, ell.Y + d * 0.42f, cx, ell.Y + d * 0.25f); }
                    break;
                }
            }
        }
        /// <summary>
        /// Shared by all threads and guarded by locking on itself. Entries are never removed, so
        /// each distinct family, size and style stays alive for the process lifetime.
        /// </summary>
        static readonly Dictionary<string, Font> PixelFonts = new Dictionary<string, Font>();
        /// <summary>
        /// Each alternative is bounded by \b, so a model must stand as its own token. "L3150"
        /// matches l[1-9]\d{2,3}, but "XL3150" does not.
        /// </summary>
        static readonly Regex EpsonModelRx = new Regex(@"\b(l[1-9]\d{2,3}|m[1-3]\d{3}|lq-\d+|lx-\d+|fx-\d+|tm-t\d+|wf-[a-z]?\d+|et-\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// g[1-7]0\d{2} accepts four-digit G-models whose second digit is 0, such as "G3010", but
        /// not "G3110".
        /// </summary>
        static readonly Regex CanonModelRx = new Regex(@"\b(g[1-7]0\d{2}|lbp\d+|mf\d{3,4}|ip\d{4}|ix\d{4}|ts\d{4}|tr\d{4}|mg\d{4})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// An optional letter may follow the dash, so "HL-L2350" matches through hl-[a-z]?\d+.
        /// </summary>
        static readonly Regex BrotherModelRx = new Regex(@"\b(hl-[a-z]?\d+|dcp-[a-z]?\d+|mfc-[a-z]?\d+|pt-[a-z]?\d+|ql-\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The trailing \b means one optional suffix letter is allowed. "XP-80C" matches, but a
        /// longer letter run after the digits defeats the boundary.
        /// </summary>
        static readonly Regex XprinterModelRx = new Regex(@"\b(xp-[a-z]?\d{2,3}[a-z]?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Tested last among the model patterns, after EpsonModelRx and CanonModelRx have had the
        /// same text.
        /// </summary>
        static readonly Regex HpModelRx = new Regex(@"\b(m[1-9]\d{2}[a-z]{0,3}|cp\d{4}|p1\d{3}|dj\d{4})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
