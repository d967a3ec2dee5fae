/*
 * The printer screens' theme: a light and a dark palette switched by SetDark, the layout scale
 * (S, from the screen DPI; Px/Pt/Pad multiply by it), the compact layout for short screens, cached
 * fonts, tone colours for IosTone, and small painters shared by the controls (icon tile, pill,
 * lock, rounded path, colour blend).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public static class IosTheme
    {
        public static bool Dark { get; private set; }
        /// <summary>Layout scale: screen DPI / 96. Px, Pt and Pad multiply by it.</summary>
        public static float S { get; private set; }
        /// <summary>True on screens too short for the full layout (under 760 px at scale 1).</summary>
        public static bool Compact { get; private set; }
        /// <summary>Font sizes are multiplied by it; compact layouts use slightly smaller text.</summary>
        public static float FontFactor { get; private set; }
        /// <summary>Height of one settings row, unscaled.</summary>
        public static int RowH { get; private set; }

        public static Color Canvas, Surface, SurfaceHover, FieldBg, Separator;
        public static Color TextPrimary, TextSecondary, TextMuted;
        public static Color Accent, AccentHover, AccentDark, Purple, LineGreen;
        public static Color Red, Orange, Green, Gray, Blue, SwitchOff;

        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        static IosTheme()
        {
            float scale = 1f;
            int height = 900;
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiY / 96f;
                height = Screen.PrimaryScreen.WorkingArea.Height;
            }
            catch { }
            SetScale(scale, height);
            SetDark(false);
        }

        /// <summary>
        /// Sets the layout scale and, from the screen's working height, the compact layout. Fonts
        /// made earlier at another factor are dropped from the cache.
        /// </summary>
        internal static void SetScale(float scale, int workingHeight)
        {
            S = scale > 0 ? scale : 1f;
            Compact = workingHeight < 760 * S;
            FontFactor = Compact ? 0.94f : 1f;
            RowH = Compact ? 40 : 46;
            lock (fonts) fonts.Clear();
        }

        public static void SetDark(bool dark)
        {
            Dark = dark;
            if (!dark)
            {
                Canvas = Color.FromArgb(242, 242, 247); Surface = Color.White; SurfaceHover = Color.FromArgb(246, 246, 250);
                FieldBg = Color.FromArgb(238, 238, 243); Separator = Color.FromArgb(222, 222, 228);
                TextPrimary = Color.FromArgb(28, 28, 30); TextSecondary = Color.FromArgb(88, 88, 94); TextMuted = Color.FromArgb(138, 138, 144);
                Accent = Color.FromArgb(0, 113, 227); AccentHover = Color.FromArgb(0, 98, 204); AccentDark = Color.FromArgb(0, 84, 180);
                Purple = Color.FromArgb(124, 58, 237); LineGreen = Color.FromArgb(6, 179, 76);
                Red = Color.FromArgb(220, 38, 38); Orange = Color.FromArgb(230, 126, 0); Green = Color.FromArgb(40, 180, 80);
                Gray = Color.FromArgb(132, 132, 140); Blue = Color.FromArgb(0, 113, 227); SwitchOff = Color.FromArgb(224, 224, 230);
            }
            else
            {
                Canvas = Color.FromArgb(16, 16, 20); Surface = Color.FromArgb(30, 30, 34); SurfaceHover = Color.FromArgb(40, 40, 46);
                FieldBg = Color.FromArgb(44, 44, 50); Separator = Color.FromArgb(56, 56, 62);
                TextPrimary = Color.FromArgb(242, 242, 247); TextSecondary = Color.FromArgb(174, 174, 182); TextMuted = Color.FromArgb(128, 128, 136);
                Accent = Color.FromArgb(10, 132, 255); AccentHover = Color.FromArgb(64, 156, 255); AccentDark = Color.FromArgb(0, 100, 210);
                Purple = Color.FromArgb(167, 139, 250); LineGreen = Color.FromArgb(6, 199, 85);
                Red = Color.FromArgb(255, 92, 82); Orange = Color.FromArgb(255, 159, 10); Green = Color.FromArgb(48, 209, 88);
                Gray = Color.FromArgb(142, 142, 150); Blue = Color.FromArgb(10, 132, 255); SwitchOff = Color.FromArgb(64, 64, 70);
            }
        }

        /// <summary>Scales a length by S, rounding halves away from zero.</summary>
        public static int Px(float v) { return (int)Math.Round(v * S, MidpointRounding.AwayFromZero); }
        public static Size Px(int w, int h) { return new Size(Px(w), Px(h)); }
        public static Point Pt(int x, int y) { return new Point(Px(x), Px(y)); }
        public static Padding Pad(int l, int t, int r, int b) { return new Padding(Px(l), Px(t), Px(r), Px(b)); }

        /// <summary>
        /// Shared fonts: callers never dispose them, so one instance per size and weight is kept.
        /// </summary>
        public static Font F(float size, bool bold = false)
        {
            string key = size.ToString("R") + (bold ? "b" : "r");
            lock (fonts)
            {
                Font f;
                if (!fonts.TryGetValue(key, out f))
                    fonts[key] = f = new Font("Segoe UI", size * FontFactor, bold ? FontStyle.Bold : FontStyle.Regular);
                return f;
            }
        }

        /// <summary>
        /// Rounded rectangle path: the monitor's MonitorWindow.RoundedRect, whose diameter is capped
        /// by the shorter side, so a radius of half the height gives a capsule. A zero radius or an
        /// empty box gives the plain rectangle.
        /// </summary>
        public static GraphicsPath Round(RectangleF r, float radius)
        {
            if (radius > 0 && r.Width > 0 && r.Height > 0) return ZaldeMex.MonitorWindow.RoundedRect(r, radius);
            GraphicsPath path = new GraphicsPath();
            path.AddRectangle(r);
            return path;
        }

        /// <summary>
        /// t·a + (1−t)·b per channel (t is the weight of a, clamped to 0..1), opaque, as
        /// CareDialog.Mix mixes.
        /// </summary>
        public static Color Blend(Color a, Color b, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb((int)Math.Round(a.R * t + b.R * (1 - t)), (int)Math.Round(a.G * t + b.G * (1 - t)), (int)Math.Round(a.B * t + b.B * (1 - t)));
        }

        /// <summary>The solid colour of a tone (dots, icons).</summary>
        public static Color ToneColor(IosTone tone)
        {
            switch (tone)
            {
                case IosTone.Accent: return Accent;
                case IosTone.Success: return Green;
                case IosTone.Warning: return Orange;
                case IosTone.Danger: return Red;
                default: return Gray;
            }
        }

        /// <summary>A tinted fill: the tone washed into the surface.</summary>
        public static Color ToneSoft(IosTone tone) { return Blend(ToneColor(tone), Surface, Dark ? .22f : .12f); }
        public static Color ToneBorder(IosTone tone) { return Blend(ToneColor(tone), Surface, Dark ? .45f : .32f); }

        /// <summary>
        /// Text on a ToneSoft fill: the tone darkened in the light theme and lightened in the dark
        /// one, so it stays readable on the tint.
        /// </summary>
        public static Color ToneText(IosTone tone)
        {
            if (tone == IosTone.Neutral) return TextSecondary;
            Color c = ToneColor(tone);
            return Dark ? Blend(c, Color.White, .8f) : Blend(c, Color.Black, .72f);
        }

        /// <summary>A rounded tile filled with the colour, its glyph drawn in white.</summary>
        public static void DrawIconTile(Graphics g, Rectangle r, Color fill, Ui3Icon icon)
        {
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Round(r, r.Width * 0.28f))
            using (var b = new SolidBrush(fill)) g.FillPath(b, p);
            float inset = r.Width * 0.22f;
            Ui3IconPainter.DrawIcon(g, icon, new RectangleF(r.X + inset, r.Y + inset, r.Width - 2 * inset, r.Height - 2 * inset), Color.White);
            g.SmoothingMode = old;
        }

        /// <summary>A capsule in the tone's soft fill with the text centred in its text colour.</summary>
        public static void DrawPill(Graphics g, Rectangle r, string text, IosTone tone, Font font)
        {
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Round(r, r.Height / 2f))
            using (var b = new SolidBrush(ToneSoft(tone))) g.FillPath(b, p);
            g.SmoothingMode = old;
            TextRenderer.DrawText(g, text, font, r, ToneText(tone),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// The lock mark as SuiteButtons draws it: a half-arc shackle above a rectangular body.
        /// </summary>
        public static void DrawLock(Graphics g, Rectangle r, Color color)
        {
            int size = Math.Min(r.Width, r.Height);
            int x = r.X + (r.Width - size) / 2, top = r.Y + (r.Height - size) / 2;
            using (var pen = new Pen(color, Math.Max(1f, S)))
            {
                g.DrawArc(pen, x + 2, top, Math.Max(1, size - 5), Math.Max(1, size - 4), 180, 180);
                g.DrawRectangle(pen, x + 1, top + size / 3, Math.Max(1, size - 3), size * 2 / 3);
            }
        }

        /// <summary>Turns on the protected DoubleBuffered flag of a container.</summary>
        public static void EnableDoubleBuffer(Control c)
        {
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true, null);
        }
    }
}
