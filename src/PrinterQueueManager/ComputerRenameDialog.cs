/*
 * Dialog that renames the computer and then restarts it, running the work on a thread-pool thread
 * and posting the outcome back to the UI thread. When ComputerRenameService.PendingName returns a
 * non-empty name on open, the name box shows it read-only and the button only triggers the
 * restart. Three flags drive the flow: _busy while background work runs, which also blocks
 * closing; _pending once a new name awaits restart; and _ownedPending once this dialog has
 * performed a rename. The apply button stays disabled until the confirmation box is ticked.
 */
using System;
using System.Drawing;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace PrinterQueueManager
{
public class ComputerRenameDialog : Form
{
    private readonly TextBox _name;
    private readonly CheckBox _ready;
    private readonly Button _apply;
    private readonly WrapLabel _note;
    private readonly VStack _root;
    private bool _busy;
    private bool _pending;
    private bool _ownedPending;

    public ComputerRenameDialog()
    {
        Text = "เปลี่ยนชื่อคอมพิวเตอร์";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = IosTheme.Px(550, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = IosTheme.Canvas;
        ForeColor = IosTheme.TextPrimary;
        Font = IosTheme.F(9.5f, false);
        NetworkPrinterDialog.ApplyAppIcon(this);
        _root = new VStack { Width = ClientSize.Width, Padding = IosTheme.Pad(16,12,16,12),
            Gap = IosTheme.Px(10f), BackColor = IosTheme.Canvas };
        Controls.Add(_root);

        _root.Controls.Add(DialogKit.Label(
            "เปลี่ยนชื่อคอมพิวเตอร์ (ไม่บังคับ)",
            13f, true, IosTheme.TextPrimary, IosTheme.Canvas));
        _root.Controls.Add(DialogKit.Label(
            "ใช้ชื่อเดิมแชร์ได้ · ชื่อปัจจุบัน: "
                + System.Environment.MachineName,
            9.5f, false, IosTheme.TextSecondary, IosTheme.Canvas));

        TintCard inputCard = new TintCard(IosTheme.Surface);
        inputCard.Controls.Add(DialogKit.Label(
            "ชื่อใหม่ · A-Z ตัวเลข หรือขีดกลาง 1–15 ตัว",
            9f, false, IosTheme.TextSecondary, IosTheme.Surface));
        IosTextField nameBox = new IosTextField("เช่น SHOP-PC", IosTheme.F(11f, false));
        _name = nameBox.Box;
        // Typing is capped at 15 characters. A new name is still checked by
        // ComputerRenameService.ValidateName before any rename.
        _name.MaxLength = 15;
        _name.AccessibleName = "ชื่อคอมพิวเตอร์ใหม่";
        inputCard.Controls.Add(nameBox);
        _root.Controls.Add(inputCard);

        TintCard warning = new TintCard(IosTheme.ToneSoft(IosTone.Warning));
        _note = DialogKit.Label(
            "ต้องรีสตาร์ตคอมพิวเตอร์ 1 ครั้งหลังเปลี่ยนชื่อ\nกรุณาบันทึกงานและปิดโปรแกรมอื่นก่อนดำเนินการ\nเครื่องลูกที่ใช้ชื่อเดิมอาจต้องเชื่อมต่อใหม่",
            9.5f, false, IosTheme.ToneText(IosTone.Warning), warning.Fill);
        warning.Controls.Add(_note);
        _root.Controls.Add(warning);

        _ready = new CheckBox { Text = "ฉันบันทึกงานและพร้อมรีสตาร์ตแล้ว",
            Height = IosTheme.Px(28f), ForeColor = IosTheme.TextPrimary };
        _apply = NetworkPrinterDialog.ButtonFor("เปลี่ยนชื่อและรีสตาร์ต", true);
        _apply.Height = IosTheme.Px(38f);
        _apply.Enabled = false;
        // The button also requires that no work is running, so ticking the box during a rename
        // cannot re-enable it.
        _ready.CheckedChanged += delegate { _apply.Enabled = _ready.Checked && !_busy; };
        _apply.Click += delegate { Apply(); };
        _root.Controls.Add(_ready);
        _root.Controls.Add(_apply);
        DialogKit.FitHeight(this, _root);

        string pending = ComputerRenameService.PendingName();
        if (pending.Length > 0)
        {
            _pending = true;
            _name.Text = pending;
            _name.ReadOnly = true;
            _apply.Text = "รีสตาร์ตเพื่อใช้ชื่อใหม่";
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The title-bar call takes the window handle, which exists only from this point.
        Ui3Theme.ApplyWin11TitleBar(Handle);
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing is refused while background work runs, except at Windows shutdown. With a rename
        // pending, the note explains why the window stays open.
        if (e.CloseReason != CloseReason.WindowsShutDown && _busy)
        {
            e.Cancel = true;
            if (_pending)
                _note.Text = "ชื่อใหม่ยังรอรีสตาร์ต กรุณาบันทึกงานแล้วกดรีสตาร์ตเพื่อให้ชื่อมีผล";
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Runs on the UI thread. renamed means the new name is in place and awaits restart; if the
    /// restart that followed failed, a hint is appended. _ownedPending stays true once set. Inputs
    /// are re-enabled, the name stays read-only while pending, and the button is enabled only if
    /// the box is still ticked.
    /// </summary>
    private void CompleteApply(bool renamed, bool newRename, ActionResult result)
    {
        _pending = renamed;
        _ownedPending = _ownedPending || (renamed && newRename);
        _busy = false;
        _note.Text = result.Message + (renamed && !result.Success
            ? "\nชื่อใหม่ยังรอรีสตาร์ต บันทึกงานแล้วลองอีกครั้ง หรือปิดหน้าต่างและรีสตาร์ตผ่าน Windows"
            : "");
        _name.ReadOnly = _pending;
        _name.Enabled = _ready.Enabled = true;
        _apply.Enabled = _ready.Checked;
        if (_pending) _apply.Text = "รีสตาร์ตเพื่อใช้ชื่อใหม่";
        DialogKit.FitHeight(this, _root);
    }

    private void Apply()
    {
        // Ignored while busy or unconfirmed. The license check and name validation apply only to a
        // new rename, so a rename already pending can always proceed to restart.
        if (_busy || !_ready.Checked) return;
        if (!_pending && !LicenseManager.ShareAllowed)
        {
            _note.Text = "ต้องเปิดใช้งานคีย์แชร์ก่อน";
            return;
        }
        string name = _name.Text;
        string sane, error;
        if (!_pending && !ComputerRenameService.ValidateName(name, out sane, out error))
        {
            _note.Text = error;
            return;
        }
        // newRename tells CompleteApply whether this call performs the rename or only restarts for
        // an earlier one.
        bool newRename = !_pending;
        _busy = true;
        // All inputs are locked before queuing, so the name read above cannot be changed while the
        // background rename runs.
        _apply.Enabled = _name.Enabled = _ready.Enabled = false;
        ThreadPool.QueueUserWorkItem(delegate
        {
            // With a rename already pending, the rename step is skipped and a synthetic success
            // leads straight to the restart. Otherwise Rename runs with the license flag as it
            // stands at that moment.
            ActionResult result = _pending
                ? ActionResult.Ok("รอรีสตาร์ต")
                : ComputerRenameService.Rename(name, LicenseManager.ShareAllowed);
            bool renamed = result.Success;
            // Only a successful rename triggers Restart. Its result replaces the rename result, so
            // the note shows the restart outcome.
            if (renamed) result = ComputerRenameService.Restart();
            try
            {
                // BeginInvoke moves the update to the UI thread. It throws
                // InvalidOperationException once the form's handle is gone, and that exception is
                // ignored because there is nothing left to update.
                BeginInvoke((MethodInvoker)delegate
                {
                    CompleteApply(renamed, newRename, result);
                });
            }
            catch (InvalidOperationException) { }
        });
    }
}
}
