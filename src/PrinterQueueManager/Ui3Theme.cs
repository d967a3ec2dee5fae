/*
 * The "UI 3" palette (light and dark, switched by SetDarkMode) used by the startup manager, the stat
 * and nav controls and the printer dialogs, with the measuring helpers their painters share: layout
 * scale against a reference size, rounded paths, fitting a font to a box, and the title-bar colour
 * through dwmapi.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public static class Ui3Theme
    {
        static bool isDark;

        public static Color Canvas, Surface, SurfaceSubtle, Border, BorderStrong, GridLine, GridSelectionBg, InputBg;
        public static Color TextPrimary, TextSecondary, TextMuted;
        public static Color Primary, PrimaryHover, PrimarySoft;
        public static Color Success, SuccessSoft, SuccessBorder, Warning, WarningSoft, WarningBorder, WarningAccent, Info, InfoSoft;
        public static Color NeutralPillBg, NeutralPillFg;
        public static Color SidebarTop, SidebarBottom, SidebarText, SidebarTextMuted, SidebarHover, SidebarActiveAccent;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        static Ui3Theme() { SetDarkMode(false); }

        public static void SetDarkMode(bool dark)
        {
            isDark = dark;
            // The sidebar stays dark in both modes.
            SidebarTop = Color.FromArgb(15, 23, 42); SidebarBottom = Color.FromArgb(30, 41, 59);
            SidebarText = Color.FromArgb(226, 232, 240); SidebarTextMuted = Color.FromArgb(148, 163, 184);
            SidebarHover = Color.FromArgb(51, 65, 85); SidebarActiveAccent = Color.FromArgb(96, 165, 250);
            if (!dark)
            {
                Canvas = Color.FromArgb(243, 244, 246); Surface = Color.White; SurfaceSubtle = Color.FromArgb(249, 250, 251);
                Border = Color.FromArgb(229, 231, 235); BorderStrong = Color.FromArgb(209, 213, 219); GridLine = Color.FromArgb(238, 240, 243);
                GridSelectionBg = Color.FromArgb(219, 234, 254); InputBg = Color.FromArgb(249, 250, 251);
                TextPrimary = Color.FromArgb(17, 24, 39); TextSecondary = Color.FromArgb(55, 65, 81); TextMuted = Color.FromArgb(107, 114, 128);
                Primary = Color.FromArgb(37, 99, 235); PrimaryHover = Color.FromArgb(29, 78, 216); PrimarySoft = Color.FromArgb(219, 234, 254);
                Success = Color.FromArgb(22, 163, 74); SuccessSoft = Color.FromArgb(220, 252, 231); SuccessBorder = Color.FromArgb(134, 239, 172);
                Warning = Color.FromArgb(217, 119, 6); WarningSoft = Color.FromArgb(254, 243, 199); WarningBorder = Color.FromArgb(252, 211, 77);
                WarningAccent = Color.FromArgb(245, 158, 11); Info = Color.FromArgb(2, 132, 199); InfoSoft = Color.FromArgb(224, 242, 254);
                NeutralPillBg = Color.FromArgb(243, 244, 246); NeutralPillFg = Color.FromArgb(75, 85, 99);
            }
            else
            {
                Canvas = Color.FromArgb(15, 17, 21); Surface = Color.FromArgb(28, 31, 38); SurfaceSubtle = Color.FromArgb(34, 38, 46);
                Border = Color.FromArgb(51, 56, 66); BorderStrong = Color.FromArgb(71, 78, 92); GridLine = Color.FromArgb(44, 49, 58);
                GridSelectionBg = Color.FromArgb(30, 58, 110); InputBg = Color.FromArgb(22, 25, 31);
                TextPrimary = Color.FromArgb(243, 244, 246); TextSecondary = Color.FromArgb(203, 213, 225); TextMuted = Color.FromArgb(148, 163, 184);
                Primary = Color.FromArgb(59, 130, 246); PrimaryHover = Color.FromArgb(96, 165, 250); PrimarySoft = Color.FromArgb(30, 50, 90);
                Success = Color.FromArgb(74, 222, 128); SuccessSoft = Color.FromArgb(20, 60, 40); SuccessBorder = Color.FromArgb(34, 120, 70);
                Warning = Color.FromArgb(251, 191, 36); WarningSoft = Color.FromArgb(66, 48, 14); WarningBorder = Color.FromArgb(146, 100, 20);
                WarningAccent = Color.FromArgb(245, 158, 11); Info = Color.FromArgb(56, 189, 248); InfoSoft = Color.FromArgb(16, 50, 72);
                NeutralPillBg = Color.FromArgb(44, 49, 58); NeutralPillFg = Color.FromArgb(203, 213, 225);
            }
        }

        /// <summary>
        /// Dark or light title bar to match the palette (DWMWA_USE_IMMERSIVE_DARK_MODE) and rounded
        /// corners (DWMWA_WINDOW_CORNER_PREFERENCE). Where dwmapi is missing the window keeps its
        /// default frame.
        /// </summary>
        public static void ApplyWin11TitleBar(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return;
            try
            {
                int dark = isDark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
                int round = 2;
                DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// The control's size against the size its layout was drawn for (actual / reference), kept
        /// between 0.5 and 4. Without a size it falls back to the screen DPI.
        /// </summary>
        public static float GetLayoutScale(Graphics g, int actual, int reference)
        {
            if (actual <= 0 || reference <= 0) return g.DpiY / 96f;
            return Math.Max(0.5f, Math.Min(4f, actual / (float)reference));
        }

        /// <summary>Scales v, rounding halves away from zero.</summary>
        public static int Scale(float layoutScale, int v) { return (int)Math.Round(v * layoutScale, MidpointRounding.AwayFromZero); }

        public static GraphicsPath CreateRoundedRect(Rectangle r, int radius) { return IosTheme.Round(r, radius); }

        /// <summary>The size of the text as one line, without padding; empty text has the font's height.</summary>
        public static Size MeasureLine(Graphics g, string text, Font f)
        {
            if (string.IsNullOrEmpty(text)) return new Size(0, f.Height);
            return TextRenderer.MeasureText(g, text, f, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Returns f when the text fits maxWidth × maxHeight (0 = no limit). Otherwise a new font
        /// (the caller disposes it), shrunk in 0.25 pt steps until it fits, but no smaller than
        /// minScale of f's size.
        /// </summary>
        public static Font FitFont(Graphics g, string text, Font f, int maxWidth, int maxHeight, float minScale)
        {
            if (Fits(MeasureLine(g, text, f), maxWidth, maxHeight)) return f;
            float min = f.Size * Math.Max(0.1f, Math.Min(1f, minScale));
            for (float size = f.Size - 0.25f; ; size -= 0.25f)
            {
                if (size <= min) return new Font(f.FontFamily, min, f.Style, f.Unit);
                Font candidate = new Font(f.FontFamily, size, f.Style, f.Unit);
                if (Fits(MeasureLine(g, text, candidate), maxWidth, maxHeight)) return candidate;
                candidate.Dispose();
            }
        }

        static bool Fits(Size s, int maxWidth, int maxHeight)
        {
            return (maxWidth <= 0 || s.Width <= maxWidth) && (maxHeight <= 0 || s.Height <= maxHeight);
        }
    }
}
