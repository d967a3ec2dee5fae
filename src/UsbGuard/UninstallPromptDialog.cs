/*
 * Asks the user, before uninstalling, whether to cancel, keep the quarantined files or delete
 * everything, and returns that choice as an UninstallMode. With no quarantined files it falls back
 * to a yes/no message box. Otherwise it builds a themed form in code with three stacked full-width
 * buttons. Each button's click handler records its choice in a captured local and closes the form.
 * That local is read only after the modal ShowDialog call returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UsbGuard
{
    /// <summary>
    /// Modern 3-button dialog asking what to do with quarantined files when
    /// uninstalling. Built in code (no Designer updates
    /// needed) so it stays self-contained in the uninstaller module.
    /// </summary>
    public static class UninstallPromptDialog
    {
        public static UninstallMode Show(IWin32Window owner, int quarantinedCount)
        {
            // Zero or negative counts take the short path: Yes maps to WipeAll because nothing is
            // left to keep, and No maps to Cancel.
            if (quarantinedCount <= 0)
            {
                // No vault content — fall back to a plain confirmation.
                var r = MessageBox.Show(owner,
                    I18n.T("uninst.title") + "?",
                    I18n.T("uninst.title"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                return r == DialogResult.Yes ? UninstallMode.WipeAll : UninstallMode.Cancel;
            }

            using (var dlg = new Form())
            {
                dlg.Text = I18n.T("uninst.title");
                dlg.Icon = UiTheme.LoadAppIcon();
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(UiTheme.Px(472), UiTheme.Px(236));
                dlg.BackColor = UiTheme.BgMain;
                dlg.ForeColor = UiTheme.TextPrimary;
                dlg.Font = UiTheme.MakeFont(9.5f, FontStyle.Regular);

                // Defaults to Cancel, so closing the window any way other than one of the three
                // buttons returns Cancel.
                UninstallMode chosen = UninstallMode.Cancel;

                var lblMsg = new Label();
                lblMsg.Text = I18n.Tf("uninst.warn_vault", quarantinedCount);
                lblMsg.Font = UiTheme.MakeFont(10f, FontStyle.Bold);
                lblMsg.ForeColor = UiTheme.StatusAmberText;
                lblMsg.Location = new Point(UiTheme.Px(20), UiTheme.Px(18));
                lblMsg.Size = new Size(UiTheme.Px(432), UiTheme.Px(64));
                dlg.Controls.Add(lblMsg);

                // All three buttons share x 20 and width 432, stacked at y 92, 138 and 184 before
                // UiTheme.Px scaling; Cancel comes first in emerald and wipe comes last in
                // crimson.
                var btnCancel = new ModernButton();
                btnCancel.Text = I18n.T("uninst.cancel");
                btnCancel.Location = new Point(UiTheme.Px(20), UiTheme.Px(92));
                btnCancel.Size = new Size(UiTheme.Px(432), UiTheme.Px(38));
                UiTheme.StyleButton(btnCancel, UiTheme.AccentEmerald, Color.White);
                btnCancel.Click += (s, e) => { chosen = UninstallMode.Cancel; dlg.Close(); };
                dlg.Controls.Add(btnCancel);

                var btnKeep = new ModernButton();
                btnKeep.Text = I18n.T("uninst.keep");
                btnKeep.Location = new Point(UiTheme.Px(20), UiTheme.Px(138));
                btnKeep.Size = new Size(UiTheme.Px(432), UiTheme.Px(38));
                UiTheme.StyleSecondaryButton(btnKeep);
                btnKeep.Click += (s, e) => { chosen = UninstallMode.KeepQuarantine; dlg.Close(); };
                dlg.Controls.Add(btnKeep);

                var btnWipe = new ModernButton();
                btnWipe.Text = I18n.T("uninst.wipe");
                btnWipe.Location = new Point(UiTheme.Px(20), UiTheme.Px(184));
                btnWipe.Size = new Size(UiTheme.Px(432), UiTheme.Px(38));
                UiTheme.StyleButton(btnWipe, UiTheme.AccentCrimson, Color.White);
                btnWipe.Click += (s, e) => { chosen = UninstallMode.WipeAll; dlg.Close(); };
                dlg.Controls.Add(btnWipe);
                // Mnemonics are switched off after every button has been added, so the recursive
                // pass reaches all of them.
                UiTheme.DisableMnemonicsRecursive(dlg);
                dlg.Load += (s, e) => UiTheme.ApplyDarkTitleBar(dlg, UiTheme.DarkMode);

                // ShowDialog blocks until a handler calls Close or the user closes the window; the
                // using block disposes the form after chosen is read.
                dlg.ShowDialog(owner);
                return chosen;
            }
        }
    }
}
