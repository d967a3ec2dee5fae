/*
 * Static helpers of NetworkPrinterDialog that the other printer dialogs share (driver picker,
 * licence, computer rename): the program's icon on a dialog, a themed combo box, and the themed
 * dialog button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public partial class NetworkPrinterDialog
    {
        /// <summary>Gives the dialog the executable's icon; without one it keeps the default.</summary>
        public static void ApplyAppIcon(Form f)
        {
            try { f.Icon = Icon.ExtractAssociatedIcon(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); } catch { }
        }

        /// <summary>A flat, theme-coloured pick list; callers that allow typing switch the style back.</summary>
        public static void StyleCombo(ComboBox c)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = IosTheme.FieldBg;
            c.ForeColor = IosTheme.TextPrimary;
            c.Font = IosTheme.F(10f, false);
        }

        /// <summary>A themed dialog button: accent fill when primary, surface otherwise.</summary>
        public static Button ButtonFor(string text, bool primary)
        {
            return new ThemedDialogButton(primary) { Text = text, UseMnemonic = false, Height = IosTheme.Px(36) };
        }
    }
}
