/*
 * Shows one status card per licence key, a button that checks both keys, a collapsible section
 * holding the data-sharing switch, and a footer. Rebuild throws away every control and recreates
 * it from LicenseManager's current state. Typed key text is held in two string fields so that it
 * survives a rebuild. Activation and the combined check run on a thread-pool worker and come back
 * to the UI thread through BeginInvoke, while _busy blocks Escape, other actions and change-driven
 * rebuilds. The form subscribes to LicenseManager.Changed in the constructor and unsubscribes when
 * it closes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// ใบเปิดใช้งานของ Print Queue Fix แบบคีย์คู่
    /// ฟังก์ชันดูแลเครื่องพิมพ์ → คีย์หลัก / แชร์เครื่องพิมพ์ → คีย์แชร์ (แยกอิสระ)
    /// </summary>
    public class LicenseDialog : Form
    {
        /// <summary>
        /// Run by the contact button. It may be null, in which case the button does nothing.
        /// </summary>
        readonly Action _showQr;
        /// <summary>
        /// Decides which card gets a coloured border and which key box gets focus. The share value
        /// selects the share card; the main value highlights the main card; any other value
        /// highlights neither and focuses the main box.
        /// </summary>
        readonly string _focusApp;
        readonly VStack _root;
        /// <summary>
        /// These references are replaced on every Rebuild and are null when a card has no key row,
        /// for example once that key is licensed, so every user must null-check them.
        /// </summary>
        IosTextField _mainKeyField;
        IosTextField _shareKeyField;
        IosButton _btnActivateMain;
        IosButton _btnActivateShare;
        IosButton _btnCheck;
        WrapLabel _mainFeedback;
        WrapLabel _shareFeedback;
        WrapLabel _codeNote;
        /// <summary>
        /// True while an activation or check is running. It suppresses Escape, a second activation
        /// or check, and rebuilds triggered by LicenseManager.Changed.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Kept in a field so the same delegate instance can be removed in OnFormClosed.
        /// </summary>
        readonly EventHandler _onChanged;

        public LicenseDialog(Action showQr) : this(showQr, "printer-doctor") { }

        /// <summary>
        /// Rebuild captures the text of each key box here and writes it into the new boxes, so a
        /// rebuild does not wipe input the user has not yet submitted.
        /// </summary>
        string _keepMainKey = "";
        string _keepShareKey = "";

        public LicenseDialog(Action showQr, string focusApp)
        {
            _showQr = showQr;
            // A null or empty value falls back to the main key.
            _focusApp = string.IsNullOrEmpty(focusApp) ? "printer-doctor" : focusApp;
            Text = "ลงทะเบียนและจัดการคีย์ — Print Queue Fix " + CustomerBranding.VersionText;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = IosTheme.Canvas;
            Font = IosTheme.F(9.5f, false);
            // KeyPreview lets OnKeyDown see Escape even while a text box has focus.
            KeyPreview = true;
            // Only the width is fixed here; DialogKit.FitHeight is called after each rebuild.
            ClientSize = new Size(IosTheme.Px(540), IosTheme.Px(460));
            NetworkPrinterDialog.ApplyAppIcon(this);

            _root = new VStack();
            _root.BackColor = IosTheme.Canvas;
            _root.Padding = IosTheme.Pad(16, 14, 16, 14);
            _root.Gap = IosTheme.Px(10);
            _root.Width = ClientSize.Width;
            Controls.Add(_root);

            // The event can arrive on any thread, so the handler marshals to the UI thread. The
            // handle check avoids calling BeginInvoke before the window exists, and the empty
            // catch covers the form being disposed between that check and the call.
            _onChanged = delegate {
                try
                {
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new MethodInvoker(delegate { if (!_busy) Rebuild(); }));
                }
                catch { }
            };
            LicenseManager.Changed += _onChanged;

            // The first build happens before the handle exists; OnShown sets focus afterwards.
            Rebuild();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ui3Theme.ApplyWin11TitleBar(Handle);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape is ignored while busy so the form cannot close while a worker is still due to
            // call back into it.
            if (e.KeyCode == Keys.Escape && !_busy)
            {
                Close();
            }
            base.OnKeyDown(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FocusPreferredKeyField();
        }

        /// <summary>
        /// Focus goes to the share box when _focusApp asks for it and that box exists, otherwise to
        /// the main box, otherwise to the share box. When both keys are licensed there is no box
        /// and nothing receives focus.
        /// </summary>
        void FocusPreferredKeyField()
        {
            if (string.Equals(_focusApp, "printer-doctor-share", StringComparison.OrdinalIgnoreCase) && _shareKeyField != null)
            {
                _shareKeyField.Box.Focus();
            }
            else if (_mainKeyField != null)
            {
                _mainKeyField.Box.Focus();
            }
            else if (_shareKeyField != null)
            {
                _shareKeyField.Box.Focus();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // LicenseManager.Changed is accessed through the type, so without this the event would
            // keep the closed form referenced and keep queuing rebuilds on it.
            LicenseManager.Changed -= _onChanged;
            base.OnFormClosed(e);
        }

        /// <summary>สร้าง/สร้างใบเปิดใช้งานใหม่ทั้งหมด ตามสถานะการอนุญาตปัจจุบันของเครื่อง</summary>
        void Rebuild()
        {
            // This must run before the old controls are disposed below.
            if (_mainKeyField != null) _keepMainKey = _mainKeyField.Box.Text;
            if (_shareKeyField != null) _keepShareKey = _shareKeyField.Box.Text;
            SuspendLayout();
            _root.SuspendLayout();
            var old = new System.Collections.Generic.List<Control>();
            // The children are copied to a list first because disposing a control removes it from
            // its parent, which would change _root.Controls during enumeration.
            foreach (Control c in _root.Controls) old.Add(c);
            _root.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            // Cleared so nothing points at disposed controls when a card is built without them.
            _mainKeyField = null;
            _shareKeyField = null;
            _btnActivateMain = null;
            _btnActivateShare = null;
            _btnCheck = null;
            _mainFeedback = null;
            _shareFeedback = null;
            _codeNote = null;

            // Both states are read once, and both cards reflect this snapshot.
            var vMain = LicenseManager.Current;
            var vShare = LicenseManager.ShareCurrent;

            Color surface = IosTheme.Surface;

            // === Check Button for both keys ===
            var topCard = new TintCard(surface);
            topCard.Border = IosTheme.Separator;
            var topRow = new HRow();
            topRow.BackColor = surface;
            topRow.Controls.Add(DialogKit.Label("เลือกฟังก์ชันที่ต้องการ แล้วคัดลอกข้อมูลส่งให้ผู้ขาย", 9f, false, IosTheme.TextSecondary, surface));

            _btnCheck = DialogKit.Button("ตรวจสอบทั้ง 2 คีย์", false, Color.Empty);
            _btnCheck.Height = IosTheme.Px(30);
            _btnCheck.Click += delegate { RunCheck(); };
            topRow.Controls.Add(_btnCheck);
            topCard.Controls.Add(topRow);

            // Stays empty until RunCheck writes its progress or result into it.
            _codeNote = DialogKit.Label("", 8.75f, false, IosTheme.TextSecondary, surface);
            topCard.Controls.Add(_codeNote);
            _root.Controls.Add(topCard);

            // === ใบ "สถานะ + คีย์" ของคีย์หลัก ===
            _root.Controls.Add(BuildLicenseCard(false, vMain,
                "คีย์หลัก · ดูแลและซ่อมเครื่องพิมพ์",
                "ใช้ปลดล็อกซ่อมอัตโนมัติ ล้างคิว และพิมพ์หน้าทดสอบ",
                "เปิดใช้งานคีย์หลัก", Color.Empty, _keepMainKey,
                string.Equals(_focusApp, "printer-doctor", StringComparison.OrdinalIgnoreCase),
                out _mainKeyField, out _btnActivateMain, out _mainFeedback));

            // === ใบ "สถานะ + คีย์" ของคีย์แชร์ ===
            _root.Controls.Add(BuildLicenseCard(true, vShare,
                "คีย์เสริม · แชร์เครื่องพิมพ์",
                "ใช้คีย์แชร์แยกจากคีย์หลัก · แชร์เครื่องแม่/เครื่องลูก ค้นหาและเพิ่มเครื่องพิมพ์ในเครือข่าย",
                "เปิดใช้งานคีย์แชร์", IosTheme.Purple, _keepShareKey,
                string.Equals(_focusApp, "printer-doctor-share", StringComparison.OrdinalIgnoreCase),
                out _shareKeyField, out _btnActivateShare, out _shareFeedback));

            // === ช่องแชร์ข้อมูลให้ร้าน ===
            var shareCard = new TintCard(surface);
            shareCard.Border = IosTheme.Separator;
            var sr = new SwitchRow("แชร์ข้อมูลช่วยซ่อมกับร้าน", "ชื่อคอม, Windows, สเปก, รายการเครื่องพิมพ์ และสถิติการใช้งาน", surface);
            // Seeds the switch from the stored setting; after that, every change writes straight
            // back to LicenseManager.ShareStats.
            sr.Switch.SetCheckedSilently(LicenseManager.ShareStats);
            sr.Switch.AccessibleName = "ส่งสถิติการใช้งานให้ร้าน";
            sr.Switch.CheckedChanged += delegate { LicenseManager.ShareStats = sr.Switch.Checked; };
            shareCard.Controls.Add(sr);

            // === ส่วนการตั้งค่าและข้อมูลเพิ่มเติม (ซ่อนไว้ก่อน) ===
            var extra = new VStack();
            extra.Name = "license-extra";
            // A Tag of "hidden" marks the section as collapsed; the toggle below flips it between
            // that value and null.
            extra.Tag = "hidden";
            extra.BackColor = IosTheme.Canvas;
            extra.Controls.Add(shareCard);

            var extraToggle = DialogKit.Button("การตั้งค่าและข้อมูลเพิ่มเติม", false, Color.Empty);
            extraToggle.Height = IosTheme.Px(28);
            extraToggle.Click += delegate {
                // closing is true when Tag is null, meaning the section is currently open.
                // Example: the first click sees "hidden", so closing is false, Tag becomes null
                // and the caption changes to the hide text.
                bool closing = extra.Tag == null;
                extra.Tag = closing ? "hidden" : null;
                extraToggle.Text = closing ? "การตั้งค่าและข้อมูลเพิ่มเติม" : "ซ่อนข้อมูลเพิ่มเติม";
                // The dialog height is refit because the section's size changed.
                DialogKit.FitHeight(this, _root);
            };
            _root.Controls.Add(extraToggle);
            _root.Controls.Add(extra);

            // === Footer ===
            var footerRow = new HRow();
            footerRow.BackColor = IosTheme.Canvas;
            footerRow.Controls.Add(DialogKit.Label("ร้านตัวอย่าง · พัฒนาโดย SampleDev", 8.5f, false, IosTheme.TextMuted, IosTheme.Canvas));
            var contactBtn = DialogKit.Button("ติดต่อร้าน", false, Color.Empty);
            contactBtn.Height = IosTheme.Px(28);
            // A null callback leaves the contact button inert.
            contactBtn.Click += delegate { if (_showQr != null) _showQr(); };
            footerRow.Controls.Add(contactBtn);
            _root.Controls.Add(footerRow);

            var cred = DialogKit.Label("Print Queue Fix " + CustomerBranding.VersionText + " · sampleshop · พัฒนาโดย SampleDev", 8.5f, false, IosTheme.TextMuted, IosTheme.Canvas);
            cred.Center = true;
            // The credit label is added to the extra section after the share card, not to the
            // footer.
            extra.Controls.Add(cred);

            _root.ResumeLayout(false);
            // false defers the layout pass; FitHeight is called right after.
            ResumeLayout(false);
            DialogKit.FitHeight(this, _root);
            // OnShown handles focus after the first build. Later rebuilds restore focus here
            // because the previously focused box has been disposed.
            if (Visible)
            {
                FocusPreferredKeyField();
            }
        }

        /// <summary>บัตรสถานะ + คีย์ ของคีย์แต่ละตัว (หลัก/แชร์)</summary>
        TintCard BuildLicenseCard(bool isShare, LicenseView v, string title, string unlockedHint, string activateText, Color btnFill, string keepKey, bool highlighted, out IosTextField keyField, out IosButton activateBtn, out WrapLabel feedback)
        {
            // The out parameters stay null for licensed and need-check cards, which have no key
            // row.
            keyField = null;
            activateBtn = null;
            feedback = null;

            Color surface = IosTheme.Surface;

            var card = new TintCard(surface);
            card.Gap = IosTheme.Px(5);
            card.Padding = IosTheme.Pad(12, 10, 12, 10);
            // Only the card that matches _focusApp gets a coloured border: purple for share,
            // accent for main.
            card.Border = !highlighted ? IosTheme.Separator : (isShare ? IosTheme.Purple : IosTheme.Accent);

            var header = new StatusHeader();
            header.BackColor = surface;
            // needCheck switches the card to a layout with no input: no machine-code row and no
            // key row, and the copy button moves into the details section.
            bool needCheck = v.State == LicState.NeedCheck;
            switch (v.State)
            {
                case LicState.Pending:
                    header.Tone = IosTone.Accent;
                    header.IconKind = Ui3Icon.Refresh;
                    header.Title = title + " · กำลังตรวจสอบ...";
                    header.Subtitle = "";
                    break;
                case LicState.Licensed:
                    header.Tone = IosTone.Success;
                    header.IconKind = Ui3Icon.Check;
                    header.Title = title;
                    header.Subtitle = "ใช้งานได้ถึง " + LicenseFormat.ThaiDate(v.Expires);
                    break;
                case LicState.NeedCheck:
                    header.Tone = IosTone.Warning;
                    header.IconKind = Ui3Icon.Online;
                    header.Title = title + " · ต้องต่อเน็ตยืนยันคีย์";
                    header.Subtitle = "ไม่ได้ติดต่อร้านเกิน 30 วัน ต่ออินเทอร์เน็ตแล้วกด \"ตรวจสอบทั้ง 2 คีย์\" ด้านบน";
                    break;
                case LicState.Expired:
                    header.Tone = IosTone.Danger;
                    header.IconKind = Ui3Icon.Alert;
                    header.Title = title + " · คีย์หมดอายุแล้ว";
                    header.Subtitle = string.Format("หมดอายุ {0} · ต่ออายุที่ร้านแล้วกดตรวจสอบ หรือใส่คีย์ใหม่ด้านล่าง", LicenseFormat.ThaiDate(v.Expires));
                    break;
                default:
                    // Covers unregistered and any other state: the share card uses an accent tone
                    // and the main card a danger tone.
                    header.Tone = isShare ? IosTone.Accent : IosTone.Danger;
                    header.IconKind = isShare ? Ui3Icon.Share : Ui3Icon.Printer;
                    header.Title = title + " · ยังไม่ลงทะเบียน";
                    header.Subtitle = "";
                    break;
            }
            card.Controls.Add(header);

            // A licensed key shows only its header, and none of the remaining controls are built.
            if (v.State == LicState.Licensed)
            {
                return card;
            }

            var details = new VStack();
            details.Name = isShare ? "license-details-share" : "license-details-main";
            details.Tag = "hidden";
            details.BackColor = surface;
            details.Controls.Add(DialogKit.Label(unlockedHint, 8.75f, false, IosTheme.TextSecondary, surface));
            var note = DialogKit.Label(isShare
                ? "คีย์แชร์ใช้ค้นหา/เพิ่มเครื่องพิมพ์ในเครือข่าย และตั้งค่าแชร์ ไม่สามารถใช้คีย์หลักเปิดสิทธิ์นี้"
                : "คีย์นี้สำหรับดูแลและซ่อมเครื่องพิมพ์ ไม่รวมสิทธิ์แชร์เครื่องพิมพ์",
                8.75f, false, isShare ? IosTheme.Purple : IosTheme.TextSecondary, surface);
            details.Controls.Add(note);

            var copyReq = DialogKit.Button(isShare ? "คัดลอกข้อมูลขอคีย์แชร์" : "คัดลอกข้อมูลขอคีย์หลัก", false, Color.Empty);
            copyReq.AccessibleName = copyReq.Text;
            var requestNote = DialogKit.Label("", 8.75f, false, IosTheme.TextSecondary, surface);
            copyReq.Click += delegate {
                // The request text is built at click time from the current machine code and
                // computer name. The last argument is true when the key is expired or needs a
                // check.
                bool ok = DialogKit.CopyText(KeyRequestText.Create(isShare, LicenseManager.MachineCode, Environment.MachineName, v.State == LicState.Expired || v.State == LicState.NeedCheck));
                SetNote(requestNote,
                    ok ? "คัดลอกข้อมูลขอคีย์แล้ว ส่งให้ร้านผ่านช่องทางที่คุณสะดวกได้เลย"
                       : "คัดลอกไม่สำเร็จ กรุณาแจ้งร้านว่าขอ" + (isShare ? "คีย์แชร์" : "คีย์หลัก") + " พร้อมรหัสเครื่องด้านบน",
                    ok ? IosTone.Success : IosTone.Danger);
            };

            if (!needCheck)
            {
                card.Controls.Add(DialogKit.Label(isShare ? "รหัสเครื่องสำหรับขอเปิดฟังก์ชันแชร์" : "รหัสเครื่องสำหรับขอเปิดฟังก์ชันดูแลเครื่องพิมพ์", 9f, false, IosTheme.TextSecondary, surface));
                // The font size is scaled by FontFactor to match the rest of the theme.
                var codeField = new IosTextField("", new Font("Consolas", 12f * IosTheme.FontFactor, FontStyle.Bold));
                codeField.Box.Text = LicenseManager.MachineCode;
                codeField.Box.ReadOnly = true;
                codeField.Box.AccessibleName = isShare ? "รหัสเครื่องขอคีย์แชร์" : "รหัสเครื่องขอคีย์หลัก";
                var codeRow = new HRow();
                codeRow.BackColor = surface;
                codeRow.Controls.Add(codeField);
                // Inside the code row, the copy button is shortened and sized to the field's
                // height.
                copyReq.Text = "คัดลอก";
                copyReq.Width = IosTheme.Px(84);
                copyReq.Height = codeField.Height;
                codeRow.Controls.Add(copyReq);
                card.Controls.Add(codeRow);
            }
            else
            {
                details.Controls.Add(copyReq);
            }

            if (needCheck || v.State == LicState.Expired)
            {
                // The registered customer, the note and the last-check time appear only for
                // expired or need-check keys.
                var kv = new KvGrid();
                kv.BackColor = surface;
                kv.Add("ลงทะเบียนให้", v.Customer + (string.IsNullOrEmpty(v.Note) ? "" : " · " + v.Note));
                kv.Add("ตรวจล่าสุด", FriendlyTime(v.Checked));
                details.Controls.Add(kv);
            }

            if (!needCheck)
            {
                var keyRow = new HRow();
                keyRow.BackColor = surface;
                // Input is forced to upper case and capped at 24 characters; the placeholder shows
                // the expected grouping.
                var keyF = new IosTextField("DRARILIO-XXXX-XXXX-XXXX", new Font("Consolas", 11.5f * IosTheme.FontFactor, FontStyle.Regular));
                keyF.Box.CharacterCasing = CharacterCasing.Upper;
                keyF.Box.MaxLength = 24;
                keyF.Box.Text = keepKey;
                keyF.Box.AccessibleName = isShare ? "คีย์แชร์ปริ้นเตอร์" : "คีย์หลัก";
                var actBtn = DialogKit.Button(activateText, true, btnFill);
                actBtn.Height = keyF.Height;
                var fb = DialogKit.Label("", 8.75f, false, IosTheme.TextSecondary, surface);

                keyF.Box.KeyDown += delegate (object s, KeyEventArgs e)
                {
                    // Enter activates the key, and SuppressKeyPress stops the keystroke from also
                    // reaching the text box.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoActivate(isShare); }
                };
                actBtn.Click += delegate { DoActivate(isShare); };

                keyRow.Controls.Add(keyF);
                keyRow.Controls.Add(actBtn);
                card.Controls.Add(keyRow);
                card.Controls.Add(fb);

                // These are handed back through the out parameters so DoActivate can find this
                // card's controls.
                keyField = keyF;
                activateBtn = actBtn;
                feedback = fb;
            }

            if (needCheck || v.State == LicState.Expired)
            {
                // Example: a DaysLeft of 3 appends a note that three days remain; 0 or a negative
                // value appends nothing.
                card.Controls.Add(DialogKit.Label("หมดอายุ " + LicenseFormat.ThaiDate(v.Expires) + (v.DaysLeft > 0 ? " · เหลือ " + v.DaysLeft + " วัน" : ""), 9f, false, IosTheme.TextSecondary, surface));
            }

            var detailsToggle = DialogKit.Button("รายละเอียดเพิ่มเติม", false, Color.Empty);
            detailsToggle.Height = IosTheme.Px(26);
            detailsToggle.Click += delegate {
                bool closing = details.Tag == null;
                details.Tag = closing ? "hidden" : null;
                detailsToggle.Text = closing ? "รายละเอียดเพิ่มเติม" : "ซ่อนรายละเอียด";
                // The card lays out first so its new height is known when the dialog is refit.
                card.PerformLayout();
                DialogKit.FitHeight(this, _root);
            };
            card.Controls.Add(detailsToggle);
            card.Controls.Add(details);
            // requestNote is added to the card itself, so copy feedback has a place to appear even
            // when the copy button sits inside the details section.
            card.Controls.Add(requestNote);

            return card;
        }

        static string FriendlyTime(DateTime t)
        {
            // A year before 2000, including default(DateTime), shows a dash.
            if (t.Year < 2000) return "-";
            // Example: a check made today at 09:05 shows the today label plus 09:05. A check made
            // yesterday shows the yesterday label. Anything older shows the Thai date plus the
            // time.
            if (t.Date == DateTime.Today) return "วันนี้ " + t.ToString("HH:mm");
            if (t.Date == DateTime.Today.AddDays(-1)) return "เมื่อวาน " + t.ToString("HH:mm");
            return LicenseFormat.ThaiDate(t) + " " + t.ToString("HH:mm");
        }

        void SetNote(WrapLabel l, string text, IosTone tone)
        {
            // Callers may pass a feedback label that is null because its card has no key row.
            if (l == null) return;
            l.Text = text;
            // Neutral maps to secondary text; every other tone takes its theme colour.
            l.TextColor = tone == IosTone.Neutral ? IosTheme.TextSecondary : IosTheme.ToneText(tone);
            // The dialog height is refit first, then each child is laid out again so the wrapped
            // label's new height takes effect.
            DialogKit.FitHeight(this, _root);
            foreach (Control c in _root.Controls) c.PerformLayout();
            l.Invalidate();
        }

        void DoActivate(bool isShare)
        {
            var field = isShare ? _shareKeyField : _mainKeyField;
            var btn = isShare ? _btnActivateShare : _btnActivateMain;
            var fb = isShare ? _shareFeedback : _mainFeedback;
            // This text is restored on failure, so it must match the activateText passed to
            // BuildLicenseCard.
            string origText = isShare ? "เปิดใช้งานคีย์แชร์" : "เปิดใช้งานคีย์หลัก";

            // Returns when this card has no key row or when another operation is already running.
            if (_busy || field == null || btn == null) return;
            // The key is read on the UI thread; the worker never touches controls.
            string key = field.Box.Text;

            // The format is checked locally so a malformed key never reaches LicenseManager.
            if (LicenseFormat.Canonical(key) == null)
            {
                SetNote(fb, "รูปแบบคีย์ไม่ถูกต้อง ตรวจตัวอักษรอีกครั้ง (DRARILIO-XXXX-XXXX-XXXX)", IosTone.Danger);
                field.Box.Focus();
                return;
            }
            // From here until the callback, _busy blocks Escape, the other activate button and the
            // check button.
            _busy = true;
            btn.Enabled = false;
            btn.Text = "กำลังเปิดใช้งาน...";
            if (_btnCheck != null) _btnCheck.Enabled = false;
            SetNote(fb, "กำลังติดต่อร้าน...", IosTone.Accent);

            ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs off the UI thread. null means success; any other value is shown to the user
                // as the error text.
                string err = isShare ? LicenseManager.ActivateShare(key) : LicenseManager.Activate(key);
                try
                {
                    // BeginInvoke throws InvalidOperationException once the handle is gone, for
                    // example after the dialog has closed, and the result is then dropped.
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // Cleared before Rebuild so that the rebuild and later Changed events are
                        // not skipped.
                        _busy = false;
                        if (err == null)
                        {
                            // Clears the stored text for the key that was just activated before
                            // the rebuild.
                            if (isShare) _keepShareKey = ""; else _keepMainKey = "";
                            UsageStats.Add(isShare ? "activated_share" : "activated");
                            // Rebuild reads LicenseManager's new state and recreates both cards.
                            Rebuild();
                        }
                        else
                        {
                            // A failure keeps the same controls, so they are re-enabled and the
                            // key is selected for correction.
                            btn.Enabled = true;
                            btn.Text = origText;
                            if (_btnCheck != null) _btnCheck.Enabled = true;
                            SetNote(fb, err, IosTone.Danger);
                            field.Box.Focus();
                            field.Box.SelectAll();
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        void RunCheck()
        {
            // Also returns while an activation is in progress.
            if (_busy || _btnCheck == null) return;
            _busy = true;
            _btnCheck.Enabled = false;
            SetNote(_codeNote, "กำลังติดต่อร้านเพื่อตรวจสอบทั้ง 2 คีย์...", IosTone.Accent);

            ThreadPool.QueueUserWorkItem(delegate
            {
                // Refreshes both keys in one call; false is reported as a failure or incomplete
                // data.
                bool ok = LicenseManager.CheckAllNow();
                try
                {
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        _busy = false;
                        // Rebuild must run first because it replaces _codeNote; a note written
                        // before it would land on a disposed label.
                        Rebuild();
                        SetNote(_codeNote, ok ? "อัปเดตข้อมูลทั้ง 2 คีย์จากร้านแล้ว" : "ตรวจคีย์ไม่สำเร็จหรือได้ข้อมูลไม่ครบ กรุณารอสักครู่แล้วลองใหม่", ok ? IosTone.Success : IosTone.Danger);
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }
    }
}
