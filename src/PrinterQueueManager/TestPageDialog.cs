/*
 * Runs a two-panel printer test: a pick panel where the customer chooses a printer and a test set,
 * and a wizard panel that ShowStep rebuilds from scratch for every step. StartPrint sends the set
 * on a background STA thread and hands the result back to the UI thread through BeginInvoke to
 * AfterPrint. AfterPrint then either starts a timed queue watch for queue sets, or walks
 * AskQuestion through the set's yes/no questions into ShowResult. Answers build up in _answers in
 * question order, and ShowResult and SendToShop read them by index against _questions. Outcomes go
 * to CustomerSettings history and UsageStats, and failures offer the repair callback or a
 * clipboard report for the shop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// Modal test dialog; its state stays per printer (SelectPrinter) and per run (StartPrint)
    /// until the dialog closes.
    /// </summary>
    public class TestPageDialog : Form
    {
        /// <summary>
        /// Never null, because the constructor substitutes an empty list, so the selection loops
        /// and the printer menu iterate it without checks.
        /// </summary>
        private readonly List<PrinterInfo> _printers;
        /// <summary>
        /// Run by Repair after the dialog has closed; may be null, in which case Repair only
        /// closes.
        /// </summary>
        private readonly Action _onRepair;
        private readonly Action _onShowQr;

        /// <summary>
        /// Current printer; null only when the list is empty, which leaves printing disabled.
        /// </summary>
        private PrinterInfo _printer;
        /// <summary>
        /// Set by SelectPrinter from the current printer; both drive the card subtitle and which
        /// sets and questions are offered.
        /// </summary>
        private PrinterFamily _family;
        private bool _color;
        /// <summary>
        /// Sets offered for the current printer, indexed the same way as _options.Selected.
        /// </summary>
        private List<TestSetInfo> _sets;
        /// <summary>
        /// Taken by StartPrint when printing begins, so the rest of the run reads these rather than
        /// the pick panel.
        /// </summary>
        private TestSetInfo _set;
        private List<TestQuestion> _questions;
        /// <summary>
        /// One entry per answered question, in order; cleared at each print so _answers[i] always
        /// belongs to _questions[i].
        /// </summary>
        private readonly List<bool> _answers = new List<bool>();

        /// <summary>
        /// Only one of these is visible at a time: ShowStep shows _wiz, and BackToPick shows _pick
        /// again.
        /// </summary>
        private Panel _pick, _wiz;
        private Panel _printerCard;
        private TestOptionList _options;
        private IosCard _optionsCard;
        private Label _note;
        private IosButton _btnPrint;
        private IosButton _btnChange;
        /// <summary>
        /// Non-null only while a queue watch runs; the tick's UI callback treats null as the signal
        /// that the watch has stopped.
        /// </summary>
        private System.Windows.Forms.Timer _queueTimer;

        public TestPageDialog(List<PrinterInfo> printers, string initialPrinter, Action onRepair, Action onShowQr)
        {
            _printers = printers ?? new List<PrinterInfo>();
            _onRepair = onRepair;
            _onShowQr = onShowQr;

            Text = "พิมพ์หน้าทดสอบ — Print Queue Fix " + CustomerBranding.VersionText;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = IosTheme.Px(560, 592);
            BackColor = IosTheme.Canvas;
            Font = IosTheme.F(9.5f, false);
            // Applied once the native window exists, because the title-bar call needs a real
            // Handle.
            HandleCreated += delegate { Ui3Theme.ApplyWin11TitleBar(Handle); };

            BuildPick();
            _wiz = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = IosTheme.Pad(26, 22, 26, 22), BackColor = IosTheme.Canvas, Visible = false };
            Controls.Add(_wiz);
            // Both panels fill the client area, so only their Visible flags decide which one the
            // customer sees.
            Controls.Add(_pick);

            // Choice order: a case-insensitive name match with initialPrinter, else the default
            // printer, else the first one, else null. Example: initialPrinter "hp" with printers
            // "HP" and "Canon" (default) picks "HP". In each loop the last match wins.
            PrinterInfo chosen = null;
            foreach (var p in _printers)
                if (string.Equals(p.Name, initialPrinter, StringComparison.OrdinalIgnoreCase)) chosen = p;
            if (chosen == null) foreach (var p in _printers) if (p.IsDefault) chosen = p;
            if (chosen == null && _printers.Count > 0) chosen = _printers[0];
            // Runs even with null so the pick panel is still laid out, with the print button
            // disabled.
            SelectPrinter(chosen);
        }

        // ===================================================================
        //  หน้าเลือกเครื่อง + ชุดทดสอบ
        // ===================================================================
        private void BuildPick()
        {
            // Creates the pick controls once; everything below the printer card is placed later by
            // LayoutPick, because the options height depends on how many sets the chosen printer
            // gets.
            _pick = new Panel { Dock = DockStyle.Fill, Padding = IosTheme.Pad(18, 16, 18, 16), BackColor = IosTheme.Canvas };

            _printerCard = new IosCard();
            _printerCard.SetBounds(IosTheme.Px(18), IosTheme.Px(16), IosTheme.Px(524), IosTheme.Px(64));
            // The card is painted from _printer, _family and _color, so SelectPrinter must
            // invalidate it after changing them.
            _printerCard.Paint += delegate(object s, PaintEventArgs e)
            {
                if (_printer == null) return;
                Graphics g = e.Graphics;
                IosTheme.DrawIconTile(g, new Rectangle(IosTheme.Px(14), IosTheme.Px(15), IosTheme.Px(34), IosTheme.Px(34)),
                    Color.FromArgb(24, 95, 165), Ui3Icon.Printer);
                // Derived from the change button's position so that the name and subtitle end with
                // an ellipsis before reaching the button.
                int textRight = _btnChange.Left - IosTheme.Px(62) - IosTheme.Px(8);
                TextRenderer.DrawText(g, _printer.Name, IosTheme.F(10.5f, true),
                    new Rectangle(IosTheme.Px(60), IosTheme.Px(11), textRight, IosTheme.Px(22)), IosTheme.TextPrimary,
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                string tail = TestPageCatalog.FamilyText(_family, _color) + (_printer.IsDefault ? " · เครื่องหลัก" : "");
                TextRenderer.DrawText(g, tail, IosTheme.F(8.5f, false), new Rectangle(IosTheme.Px(60), IosTheme.Px(33), textRight, IosTheme.Px(20)),
                    IosTheme.TextSecondary, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            _btnChange = new IosButton { Text = "เปลี่ยนเครื่อง" };
            // Right-aligned inside the 524-wide card: 524 − 14 margin − 110 width gives a left
            // edge of 400, in Px units.
            _btnChange.SetBounds(IosTheme.Px(524) - IosTheme.Px(14) - IosTheme.Px(110), IosTheme.Px(15), IosTheme.Px(110), IosTheme.Px(34));
            _btnChange.Radius = IosTheme.Px(10);
            _btnChange.Click += delegate { ShowPrinterMenu(); };
            _printerCard.Controls.Add(_btnChange);

            _optionsCard = new IosCard { Padding = IosTheme.Pad(0, 6, 0, 6) };
            _options = new TestOptionList { Dock = DockStyle.Fill };
            // Keeps the print button label in step with the highlighted set.
            _options.SelectionChanged += delegate { UpdatePrintButton(); };
            _optionsCard.Controls.Add(_options);

            // UseMnemonic is off so an ampersand in the note shows as text instead of marking a
            // shortcut key.
            _note = new Label { AutoSize = false, UseMnemonic = false, Font = IosTheme.F(8.5f, false), ForeColor = IosTheme.TextSecondary, BackColor = IosTheme.Canvas };

            _btnPrint = new IosButton { Primary = true, Icon = Ui3Icon.Printer, Height = IosTheme.Px(48) };
            _btnPrint.Click += delegate { StartPrint(); };

            _pick.Controls.AddRange(new Control[] { _printerCard, _optionsCard, _note, _btnPrint });
        }

        /// <summary>
        /// Reads _sets, so it is only called from SelectPrinter after _sets is assigned. The
        /// options card grows with the set count, and the print button is pinned to the bottom edge
        /// at the client height minus Px(16) and Px(48).
        /// </summary>
        private void LayoutPick()
        {
            int top = _printerCard.Bottom + IosTheme.Px(12);
            int optH = _options.PreferredHeightFor(_sets.Count) + IosTheme.Px(12);
            _optionsCard.SetBounds(IosTheme.Px(18), top, IosTheme.Px(524), optH);
            _note.SetBounds(IosTheme.Px(22), _optionsCard.Bottom + IosTheme.Px(6), IosTheme.Px(520), IosTheme.Px(34));
            _btnPrint.SetBounds(IosTheme.Px(18), ClientSize.Height - IosTheme.Px(16) - IosTheme.Px(48), IosTheme.Px(524), IosTheme.Px(48));
        }

        /// <summary>เลือก/เปลี่ยนเครื่องผ่านเมนู</summary>
        private void ShowPrinterMenu()
        {
            // A new menu is built on each click, so it always reflects the current printer list
            // and selection.
            ContextMenuStrip menu = new ContextMenuStrip();
            foreach (var p in _printers)
            {
                // Local copy captured by this item's click handler, so each item selects its own
                // printer.
                PrinterInfo target = p;
                ToolStripMenuItem item = new ToolStripMenuItem(p.Name + (p.IsDefault ? "  (เครื่องหลัก)" : ""));
                // Compared by exact name here, unlike the case-insensitive lookup in the
                // constructor.
                item.Checked = _printer != null && p.Name == _printer.Name;
                item.Click += delegate { SelectPrinter(target); };
                menu.Items.Add(item);
            }
            // Disposal is posted through BeginInvoke so the menu is not disposed while its own
            // Closed event is still being raised.
            menu.Closed += delegate { BeginInvoke((MethodInvoker)delegate { menu.Dispose(); }); };
            SuiteButtons.StyleMenu(menu, this);
            menu.ShowCheckMargin = true;
            menu.Show(_btnChange, new Point(0, _btnChange.Height));
        }

        /// <summary>
        /// Rebuilds everything that depends on the printer: color probe, family, offered sets, note
        /// text, button label and card drawing.
        /// </summary>
        private void SelectPrinter(PrinterInfo p)
        {
            _printer = p;
            if (p == null)
            {
                _sets = new List<TestSetInfo>();
                _options.SetSets(_sets);
                _btnPrint.Enabled = false;
                _btnPrint.Text = "ไม่พบเครื่องพิมพ์";
                LayoutPick();
                return;
            }
            float ink;
            // The ink value from the probe is used only as an input to family detection.
            _color = TestPagePrinter.ProbeColor(p.Name, out ink);
            _family = TestPageCatalog.DetectFamily(p.Name, p.DriverName, ink);
            int hidden;
            // hidden receives the number of sets left out for this family and color; it only
            // affects the note text.
            _sets = TestPageCatalog.SetsFor(_family, _color, out hidden);
            _options.SetSets(_sets);
            _note.Text = hidden > 0
                ? "ⓘ ซ่อนชุดที่ไม่เกี่ยวกับเครื่องนี้ไว้ " + hidden + " ชุด · ชุดที่ใช้หมึกมาก ควรใช้เฉพาะตอนมีปัญหา"
                : "ⓘ ชุดที่ใช้หมึกมาก ควรใช้เฉพาะตอนมีปัญหา";
            // Re-enabled here because an earlier call with null may have disabled it.
            _btnPrint.Enabled = true;
            UpdatePrintButton();
            LayoutPick();
            _printerCard.Invalidate();
        }

        private void UpdatePrintButton()
        {
            // With no sets there is nothing to index by Selected, so the label is left as it is.
            if (_sets == null || _sets.Count == 0) return;
            _btnPrint.Text = "พิมพ์ชุด \"" + _sets[_options.Selected].Title + "\"";
        }

        // ===================================================================
        //  พิมพ์ + ขั้นตอน
        // ===================================================================
        private void StartPrint()
        {
            // Does nothing without a printer or sets, matching the disabled button.
            if (_printer == null || _sets.Count == 0) return;
            _set = _sets[_options.Selected];
            // Questions depend on the set kind and color; _answers is cleared so its indexes line
            // up with this new list.
            _questions = TestPageCatalog.QuestionsFor(_set.Kind, _color);
            _answers.Clear();
            UsageStats.Add("test");
            UsageStats.Add("test|" + _set.Kind);

            // A busy step with no buttons appears before the thread starts, so the customer sees
            // progress while the job is sent.
            ShowStep(IosTone.Accent, Ui3Icon.Printer, "กำลังส่งงานพิมพ์...",
                "ส่งชุด \"" + _set.Title + "\" ไปที่ " + _printer.Name, true, -1, null);

            // Copied into locals so the worker thread reads no form fields.
            string printerName = _printer.Name;
            TestSetInfo set = _set;
            bool color = _color;
            Thread t = new Thread(delegate()
            {
                // The blocking print call runs off the UI thread.
                ActionResult r = TestPagePrinter.Print(printerName, set, color, null);
                try
                {
                    // If the form's handle is gone, BeginInvoke throws InvalidOperationException;
                    // it is caught so a closed dialog simply drops the result.
                    BeginInvoke((MethodInvoker)delegate { AfterPrint(r); });
                }
                catch (InvalidOperationException) { }
            });
            // STA apartment for the printing call; a background thread does not keep the process
            // alive after the last foreground thread ends.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        private void AfterPrint(ActionResult r)
        {
            // Covers the dialog being closed between the result being posted and it running.
            if (IsDisposed) return;
            if (!r.Success)
            {
                ShowStep(IosTone.Danger, Ui3Icon.Alert, "พิมพ์ไม่สำเร็จ", r.Message, true, -1, null,
                    Btn("ซ่อมคิวอัตโนมัติ", true, Color.Empty, delegate { Repair(); }),
                    Btn("แจ้งร้านทาง Line", true, IosTheme.LineGreen, delegate { SendToShop("พิมพ์ไม่สำเร็จ: " + r.Message); }));
                return;
            }
            if (_set.Kind == TestKind.Queue)
            {
                // ชุดคิว: ไม่ต้องดูด้วยตา — เฝ้าคิว ถ้าชุดนี้ไหลหมดแทบทันที = ปกติ
                StartQueueWatch();
                return;
            }

            // For every other kind, the customer either starts at question 0 or reports that no
            // paper came out.
            ShowStep(IosTone.Success, Ui3Icon.Printer, "ส่งหน้าทดสอบแล้ว",
                "หยิบกระดาษที่พิมพ์ออกมา (" + _set.Pages + " หน้า) แล้วตอบคำถามสั้น ๆ " + _questions.Count + " ข้อ", true, -1, null,
                Btn("เริ่มดูผล", true, Color.Empty, delegate { AskQuestion(0); }),
                Btn("กระดาษไม่ออกมาเลย", false, Color.Empty, delegate { ShowNoPaper(); }));
        }

        /// <summary>
        /// Describes one wizard button; ShowStep turns each into an IosButton. Callers pass
        /// Color.Empty for Fill when they want no custom fill.
        /// </summary>
        private class StepButton
        {
            public string Text; public bool Primary; public Color Fill; public MethodInvoker Click;
        }

        private static StepButton Btn(string text, bool primary, Color fill, MethodInvoker click)
        {
            return new StepButton { Text = text, Primary = primary, Fill = fill, Click = click };
        }

        // ---------- ชุดคิว: เฝ้างานทดสอบในคิวจริง ----------
        private void StartQueueWatch()
        {
            // The start time and printer name are captured once, so every tick measures from the
            // same moment and polls the same printer even if _printer changes later.
            DateTime started = DateTime.Now;
            string printer = _printer.Name;
            ShowStep(IosTone.Accent, Ui3Icon.Queue, "กำลังตรวจคิวงาน...",
                "ส่งงานทดสอบ 3 งานแล้ว กำลังดูว่าออกจากคิวครบหรือไม่ (ไม่เกิน 1 นาที)", true, -1, null);

            _queueTimer = new System.Windows.Forms.Timer();
            // Polls every 1.5 seconds; the busy flag makes a tick return early while the previous
            // poll is still running, so polls never overlap.
            _queueTimer.Interval = 1500;
            bool busy = false;
            _queueTimer.Tick += delegate
            {
                if (busy) return;
                busy = true;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    int left = 0; bool error = false;
                    try
                    {
                        // Counts this tool's queue-test jobs still in the queue, matched by
                        // document-name prefix, and records whether any is in error; if the lookup
                        // throws, the poll is treated as an error.
                        foreach (PrintJobInfo j in PrinterService.GetPrintJobsStrict(printer))
                            if (j.DocumentName != null && j.DocumentName.StartsWith(TestPagePrinter.QueueDocPrefix))
                            {
                                left++;
                                if (j.IsError) error = true;
                            }
                    }
                    catch { error = true; }
                    try
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            // Cleared first on the UI thread, so the next tick can poll again even
                            // when the checks below return early.
                            busy = false;
                            // A null timer means the watch was stopped while this poll was
                            // running, so its late result is ignored.
                            if (IsDisposed || _queueTimer == null) return;
                            double sec = (DateTime.Now - started).TotalSeconds;
                            // Decision per poll: an empty queue with no error is a pass; an error
                            // job, or jobs still left after 60 seconds, is a failure; anything
                            // else keeps polling. Example: 2 jobs left at 12 s keeps waiting,
                            // while 1 left at 61 s fails.
                            if (left == 0 && !error)
                            {
                                StopQueueTimer();
                                // The "0" format rounds the seconds, e.g. 4.6 s shows as 5.
                                string take = "ส่ง 3 งาน ออกจากคิวครบใน " + sec.ToString("0") + " วินาที";
                                CustomerSettings.AddHistory("ทดสอบคิวงาน " + printer + ": ปกติ (" + take + ")");
                                UsageStats.Add("test_ok");
                                ShowStep(IosTone.Success, Ui3Icon.Printer, "คิวงานไหลปกติ", take, true, -1, null,
                                    Btn("ทดสอบชุดอื่น", false, Color.Empty, delegate { BackToPick(); }),
                                    Btn("ปิด", true, Color.Empty, delegate { Close(); }));
                            }
                            else if (error || sec > 60)
                            {
                                StopQueueTimer();
                                // When an error is present, the message reports it instead of the
                                // leftover count.
                                string res = error ? "มีงานทดสอบเกิด Error ในคิว" : "ยังเหลืองานทดสอบค้างในคิว " + left + " งานหลังผ่านไป 1 นาที";
                                CustomerSettings.AddHistory("ทดสอบคิวงาน " + printer + ": " + res);
                                UsageStats.Add("tp|งานค้างในคิว");
                                ShowStep(IosTone.Danger, Ui3Icon.Alert, "งานค้างในคิว", res + " — กดซ่อมคิวอัตโนมัติได้เลย ถ้ายังไม่หายให้แจ้งร้าน", true, -1, null,
                                    Btn("ซ่อมคิวอัตโนมัติ", true, Color.Empty, delegate { Repair(); }),
                                    Btn("แจ้งร้านทาง Line", true, IosTheme.LineGreen, delegate { SendToShop("ทดสอบคิวงาน: " + res); }));
                            }
                        });
                    }
                    catch (InvalidOperationException) { }
                });
            };
            _queueTimer.Start();
        }

        /// <summary>
        /// Stops, disposes and clears the timer; a second call finds null and does nothing.
        /// </summary>
        private void StopQueueTimer()
        {
            if (_queueTimer != null)
            {
                _queueTimer.Stop();
                _queueTimer.Dispose();
                _queueTimer = null;
            }
        }

        /// <summary>
        /// Each answer appends to _answers and then asks i + 1, so answers are added strictly in
        /// order; once i reaches the question count, ShowResult runs.
        /// </summary>
        private void AskQuestion(int i)
        {
            if (i >= _questions.Count) { ShowResult(); return; }
            TestQuestion q = _questions[i];
            // Passing i as qIndex makes ShowStep show the question counter and use the taller
            // header.
            ShowStep(IosTone.Accent, _set.Icon, q.Question, q.Hint, false, i, null,
                Btn("ใช่", false, Color.Empty, delegate { _answers.Add(true); AskQuestion(i + 1); }),
                Btn("ไม่", false, Color.Empty, delegate { _answers.Add(false); AskQuestion(i + 1); }));
        }

        /// <summary>
        /// A "no" answer marks that question as a problem. Example: answers yes, no, yes produce
        /// one finding, _questions[1].
        /// </summary>
        private void ShowResult()
        {
            List<TestQuestion> bad = new List<TestQuestion>();
            for (int i = 0; i < _questions.Count; i++)
                if (!_answers[i]) bad.Add(_questions[i]);

            if (bad.Count == 0)
            {
                CustomerSettings.AddHistory("ทดสอบชุด" + _set.Title + " " + _printer.Name + ": ปกติดี");
                UsageStats.Add("test_ok");
                ShowStep(IosTone.Success, Ui3Icon.Printer, "เครื่องพิมพ์ปกติดี", "ผ่านการตรวจทุกข้อของชุด \"" + _set.Title + "\"", true, -1, null,
                    Btn("ทดสอบชุดอื่น", false, Color.Empty, delegate { BackToPick(); }),
                    Btn("ปิด", true, Color.Empty, delegate { Close(); }));
                return;
            }

            List<string> titles = new List<string>();
            // Each problem title is counted in UsageStats on its own and also joined with commas
            // into a single history line.
            foreach (var q in bad) { titles.Add(q.ProblemTitle); UsageStats.Add("tp|" + q.ProblemTitle); }
            CustomerSettings.AddHistory("ทดสอบชุด" + _set.Title + " " + _printer.Name + ": " + string.Join(", ", titles.ToArray()));

            // Findings go to ShowStep as a list, which renders each one's ProblemTitle and
            // ProblemFix inside a card.
            ShowStep(IosTone.Warning, Ui3Icon.Alert, "พบปัญหา " + bad.Count + " อย่าง", "นี่คือสาเหตุที่น่าจะเป็น และวิธีแก้เบื้องต้น", false, -1, bad,
                Btn("ส่งผลให้ร้านทาง Line", true, IosTheme.LineGreen, delegate { SendToShop(null); }),
                Btn("ทดสอบใหม่", false, Color.Empty, delegate { BackToPick(); }));
        }

        /// <summary>เครื่องไม่พิมพ์ออกมาเลย</summary>
        private void ShowNoPaper()
        {
            // Builds the checklist as TestQuestion objects so the same findings layout in ShowStep
            // can list them.
            List<TestQuestion> bad = new List<TestQuestion>();
            bad.Add(new TestQuestion("", "", "1. เครื่องพิมพ์เปิดอยู่ และไม่มีไฟกะพริบสีส้ม/แดง", ""));
            bad.Add(new TestQuestion("", "", "2. มีกระดาษในถาด และไม่มีกระดาษติด", ""));
            bad.Add(new TestQuestion("", "", "3. สาย USB / Wi-Fi เชื่อมต่ออยู่", ""));
            bad.Add(new TestQuestion("", "", "4. ลองกด \"ซ่อมคิวอัตโนมัติ\" แล้วพิมพ์ทดสอบอีกครั้ง", ""));
            // _set is always assigned by StartPrint before this step can be reached.
            CustomerSettings.AddHistory("ทดสอบชุด" + _set.Title + " " + _printer.Name + ": กระดาษไม่ออก");
            UsageStats.Add("tp|กระดาษไม่ออก");
            ShowStep(IosTone.Danger, Ui3Icon.Alert, "กระดาษไม่ออกมา", "ลองตรวจตามนี้ก่อน", false, -1, bad,
                Btn("ซ่อมคิวอัตโนมัติ", true, Color.Empty, delegate { Repair(); }),
                Btn("แจ้งร้านทาง Line", true, IosTheme.LineGreen, delegate { SendToShop("กระดาษไม่ออกมาหลังสั่งพิมพ์หน้าทดสอบ"); }));
        }

        private void Repair()
        {
            // Closes first, then runs the callback, so repair runs with this dialog already
            // closed.
            Close();
            if (_onRepair != null) _onRepair();
        }

        // ---------- ส่งร้านทาง Line ----------
        private void SendToShop(string extra)
        {
            // Builds a plain-text report with the header, printer, machine name, set, each
            // answered question with its yes/no, and the symptom if one is given. The loop stops
            // at the shorter of _answers and _questions, so a report sent after a print failure,
            // with nothing yet answered, lists no answers.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Print Queue Fix " + CustomerBranding.VersionText + "] ผลทดสอบเครื่องพิมพ์");
            if (_printer != null) sb.AppendLine("เครื่องพิมพ์: " + _printer.Name);
            sb.AppendLine("คอมพิวเตอร์: " + Environment.MachineName);
            if (_set != null) sb.AppendLine("ชุดทดสอบ: " + _set.Title);
            if (_questions != null)
                for (int i = 0; i < _answers.Count && i < _questions.Count; i++)
                    sb.AppendLine("- " + _questions[i].Question + " " + (_answers[i] ? "ใช่" : "ไม่"));
            if (!string.IsNullOrEmpty(extra)) sb.AppendLine("อาการ: " + extra);

            bool copied = false;
            // Retries the clipboard up to 5 times, 100 ms apart, and true keeps the text after the
            // program exits; any failure leaves copied false, so the message omits the copied
            // line.
            try { Clipboard.SetDataObject(sb.ToString(), true, 5, 100); copied = true; } catch { }
            CareDialog.Ask(this, "ติดต่อร้านผ่าน LINE",
                (copied ? "คัดลอกผลทดสอบแล้ว\n" : "") + "ติดต่อร้านได้ที่เมนูซ้าย",
                "ปิด", null);
        }

        private void BackToPick()
        {
            // The queue watch is stopped first so a late poll result cannot put a wizard step back
            // over the pick panel. The pick panel keeps its last printer and set choice.
            StopQueueTimer();
            ClearWiz();
            _wiz.Visible = false;
            _pick.Visible = true;
        }

        // ---------- ขั้นตอน ----------
        private void ClearWiz()
        {
            // Children are copied out before Clear so the collection is not iterated while
            // changing; they are then disposed because Clear only removes them.
            List<Control> old = new List<Control>();
            foreach (Control c in _wiz.Controls) old.Add(c);
            _wiz.Controls.Clear();
            foreach (Control c in old) c.Dispose();
        }

        /// <summary>แสดงขั้นตอนหนึ่ง: หัวเรื่อง + (คำถาม+ปุ่ม ใหญ่ ๆ) หรือ (รายการ finding)</summary>
        private void ShowStep(IosTone tone, Ui3Icon icon, string title, string subtitle, bool centered, int qIndex,
                              List<TestQuestion> findings, params StepButton[] buttons)
        {
            // Every step replaces the whole wizard content; layout runs top-down, with y advancing
            // past each block.
            _pick.Visible = false;
            _wiz.Visible = true;
            ClearWiz();
            // Leaves 26 on each side, matching left.
            int width = ClientSize.Width - IosTheme.Px(52);
            int y = IosTheme.Px(26);
            int left = IosTheme.Px(26);

            TestStepHeader header = new TestStepHeader();
            header.Tone = tone;
            header.StepIcon = icon;
            header.Title = title;
            header.Subtitle = subtitle;
            header.Centered = centered;
            if (qIndex >= 0)
            {
                header.QIndex = qIndex;
                header.QCount = _questions.Count;
            }
            // Header height is 190 for centered steps, 150 for question steps and 96 otherwise; a
            // centered step with buttons and no findings starts lower, at 70 instead of 26.
            int headerH = centered ? IosTheme.Px(190) : (qIndex >= 0 ? IosTheme.Px(150) : IosTheme.Px(96));
            if (centered && findings == null && buttons.Length > 0) y = IosTheme.Px(70);
            header.SetBounds(left, y, width, headerH);
            _wiz.Controls.Add(header);
            y += headerH + IosTheme.Px(10);

            if (findings != null && findings.Count > 0)
            {
                IosCard card = new IosCard();
                card.Padding = IosTheme.Pad(16, 10, 16, 10);
                int ty = IosTheme.Px(10);
                foreach (TestQuestion f in findings)
                {
                    Label t = new Label { UseMnemonic = false, AutoSize = false, Font = IosTheme.F(10f, true), ForeColor = IosTheme.TextPrimary, BackColor = IosTheme.Surface, Text = f.ProblemTitle };
                    t.SetBounds(IosTheme.Px(16), ty, width - IosTheme.Px(32), IosTheme.Px(22));
                    card.Controls.Add(t);
                    ty += IosTheme.Px(22);
                    if (!string.IsNullOrEmpty(f.ProblemFix))
                    {
                        Label fixL = new Label { UseMnemonic = false, AutoSize = false, Font = IosTheme.F(9f, false), ForeColor = IosTheme.TextSecondary, BackColor = IosTheme.Surface, Text = f.ProblemFix };
                        // Fix text is measured with word wrap at the label width, within a box 400
                        // high, so the label and the next finding's position fit the wrapped
                        // height.
                        Size m = TextRenderer.MeasureText(f.ProblemFix, fixL.Font, new Size(width - IosTheme.Px(32), IosTheme.Px(400)), TextFormatFlags.WordBreak);
                        fixL.SetBounds(IosTheme.Px(16), ty, width - IosTheme.Px(32), m.Height + IosTheme.Px(4));
                        card.Controls.Add(fixL);
                        ty += m.Height + IosTheme.Px(10);
                    }
                    else ty += 4;
                }
                // Card height is the accumulated ty plus a small bottom margin.
                card.SetBounds(left, y, width, ty + 6);
                _wiz.Controls.Add(card);
                y += ty + IosTheme.Px(16);
            }

            if (buttons.Length > 0)
            {
                int gap = IosTheme.Px(10);
                // Buttons share the width evenly with 10 between them. Example: a width of 508
                // with two buttons gives (508 − 10) / 2 = 249 each.
                int bw = (width - gap * (buttons.Length - 1)) / buttons.Length;
                // Evaluates to y + 8 in both cases, so buttons always sit 8 below the last block.
                int by = Math.Max(y + 8, centered ? y + 8 : y);
                for (int i = 0; i < buttons.Length; i++)
                {
                    StepButton b = buttons[i];
                    IosButton btn = new IosButton();
                    btn.Text = b.Text;
                    btn.Primary = b.Primary;
                    btn.CustomFill = b.Fill;
                    btn.Height = IosTheme.Px(46);
                    btn.SetBounds(left + i * (bw + gap), by, bw, IosTheme.Px(46));
                    // The callback is copied to a local so each button's handler runs its own
                    // action.
                    MethodInvoker cb = b.Click;
                    btn.Click += delegate { cb(); };
                    _wiz.Controls.Add(btn);
                }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the queue timer on close so no further tick starts another poll after the form
            // is gone.
            StopQueueTimer();
            base.OnFormClosed(e);
        }
    }
}
