/*
 * Light and dark palettes, DPI scaling, fonts and small styling helpers for the USB protection
 * window and its dialogs. The colour getters read DarkMode on every call, so a control recoloured
 * after DarkMode changes picks up the new palette. Px scales a 96-DPI length by the screen's DPI.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UsbGuard
{
    public static class UiTheme
    {
        public static bool DarkMode { get; set; }

        static Color Pick(int light, int dark) { return Color.FromArgb(255, Color.FromArgb(DarkMode ? dark : light)); }

        public static Color BgMain => Pick(0xF1F5F9, 0x0F172A);
        public static Color BgSidebar => Pick(0x0F172A, 0x020617);
        public static Color BgCard => Pick(0xFFFFFF, 0x1E293B);
        public static Color InputBg => Pick(0xF8FAFC, 0x334155);
        public static Color Border => Pick(0xE2E8F0, 0x334155);
        public static Color TextPrimary => Pick(0x0F172A, 0xE2E8F0);
        public static Color TextMuted => Pick(0x64748B, 0x94A3B8);
        public static Color AccentBlue => Pick(0x2563EB, 0x3B82F6);
        public static Color AccentEmerald => Pick(0x10B981, 0x10B981);
        public static Color AccentEmeraldDark => Pick(0x047857, 0x059669);
        public static Color AccentAmber => Pick(0xD97706, 0xF59E0B);
        public static Color AccentCrimson => Pick(0xDC2626, 0xEF4444);
        public static Color StatusCrimsonText => Pick(0xB91C1C, 0xF87171);
        public static Color StatusAmberText => Pick(0xB45309, 0xFBBF24);
        public static Color StatusEmeraldText => Pick(0x047857, 0x34D399);
        public static Color BannerWarningBg => Pick(0xFEF3C7, 0x451A03);
        public static Color BannerWarningFg => Pick(0x92400E, 0xFDE68A);
        public static Color BannerDangerBg => Pick(0xFEE2E2, 0x450A0A);
        public static Color BannerDangerFg => Pick(0x991B1B, 0xFECACA);

        static float? scale;

        /// <summary>Screen DPI over 96, read once; 1 when no screen can be asked.</summary>
        public static float Scale
        {
            get
            {
                if (scale == null)
                {
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX > 0 ? g.DpiX / 96f : 1f; }
                    catch { scale = 1f; }
                }
                return scale.Value;
            }
        }

        public static int Px(int v) { return (int)Math.Round(v * Scale); }
        public static Padding Pad(int all) { return new Padding(Px(all)); }
        public static Padding Pad(int horizontal, int vertical) { return new Padding(Px(horizontal), Px(vertical), Px(horizontal), Px(vertical)); }

        /// <summary>A new font each call: callers own and may dispose it.</summary>
        public static Font MakeFont(float size, FontStyle style) { return new Font("Leelawadee UI", size, style); }

        /// <summary>A filled accent button with the given text colour.</summary>
        public static void StyleButton(ModernButton b, Color back, Color fore)
        {
            b.AccentBg = back;
            b.ForeColor = fore;
            b.Invalidate();
        }

        /// <summary>An outlined card-coloured button that follows the palette when it paints.</summary>
        public static void StyleSecondaryButton(ModernButton b)
        {
            b.AccentBg = Color.Empty;
            b.Invalidate();
        }

        public static void DisableMnemonicsRecursive(Control parent)
        {
            if (parent is Label label) label.UseMnemonic = false;
            if (parent is ButtonBase button) button.UseMnemonic = false;
            foreach (Control child in parent.Controls) DisableMnemonicsRecursive(child);
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Asks DWM for the immersive dark title bar (attribute 20). Only a created handle is
        /// touched; without DWM the window keeps its default frame.
        /// </summary>
        public static void ApplyDarkTitleBar(Form form, bool dark)
        {
            if (form == null || !form.IsHandleCreated) return;
            int value = dark ? 1 : 0;
            try { DwmSetWindowAttribute(form.Handle, 20, ref value, 4); } catch { }
        }

        public static Icon LoadAppIcon()
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
        }

        /// <summary>The embedded resource first, then a file of the fallback name beside the exe; null when neither exists.</summary>
        public static Image LoadEmbeddedImage(string resourceName, string fallbackFile)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    if (stream != null) using (Image embedded = Image.FromStream(stream)) return new Bitmap(embedded);
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fallbackFile);
                if (File.Exists(path)) using (Image file = Image.FromFile(path)) return new Bitmap(file);
            }
            catch { }
            return null;
        }
    }
}
