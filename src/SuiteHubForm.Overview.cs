/*
 * Runs the suite's home dashboard and two helper controls. OverviewPanel builds its action
 * buttons, each wired to a hub navigation call. A timer and the visibility handler drive Sample,
 * which reads a Pulse off the UI thread and keeps a rolling history of at most 16 samples spanning
 * no more than 60 seconds. Arrange computes the shared rectangles that OnPaint uses to draw the
 * score ring, metric cards with trend lines, and advice from the newest sample. RailButton paints
 * its own icon and highlight, and TechnicianTrend ties a four-second timer to its visibility.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class SuiteHubForm : Form {
    private sealed partial class OverviewPanel : Panel {
        internal OverviewPanel(SuiteHubForm hub) {
            this.hub = hub;
            // ResizeRedraw is needed because every rectangle depends on the panel size, so a
            // partial repaint after a resize would leave stale drawing.
            DoubleBuffered = ResizeRedraw = true;
            AccessibleName = "ภาพรวมคอมพิวเตอร์";
            scan = Add("ตรวจสุขภาพเครื่อง", delegate { hub.OpenCare(); });
            license = Add("สิทธิ์การใช้งาน", delegate { hub.ShowPreferences(true); });
            details = Add("ดูรายละเอียด", delegate { hub.ShowCarePage("PC Doctor"); });
            // The order here must match the icons array below, because the loop pairs them by
            // index; Arrange also places the buttons by index, two per row.
            quick = new Button[] {
                Add("ทำความสะอาด", delegate { hub.ShowCarePage("Smart Cleaner"); }),
                Add("ตรวจเครือข่าย", delegate { hub.ShowCarePage("Network Doctor"); }),
                Add("จัดการคิวพิมพ์", delegate { hub.SelectModule(1); }),
                Add("ป้องกัน USB", delegate { hub.SelectModule(4); }),
                Add("ซ่อม Windows", delegate { hub.ShowCarePage("Windows Repair"); }),
                Add("โหมดช่าง", delegate { hub.OpenTechnician(); })
            };
            var icons = new[] {
                PrinterQueueManager.Ui3Icon.Broom,
                PrinterQueueManager.Ui3Icon.Network,
                PrinterQueueManager.Ui3Icon.Printer,
                PrinterQueueManager.Ui3Icon.ShieldCheck,
                PrinterQueueManager.Ui3Icon.Wrench,
                PrinterQueueManager.Ui3Icon.Gear
            };
            // Both arrays hold six entries; adding a quick button without adding an icon would
            // make icons[i] throw.
            for (int i = 0; i < quick.Length; i++) {
                SuiteButtons.Glyph(quick[i], icons[i]);
            }
            SuiteButtons.Glyph(scan, PrinterQueueManager.Ui3Icon.ShieldCheck);
            Controls.Add(loading);
            clock.Tick += delegate { Sample(); };
            // Bumping generation makes any read already in flight discard its result when it
            // finishes. The timer runs only while visible, and each show starts from an empty
            // history with an immediate sample.
            VisibleChanged += delegate {
                generation++;
                clock.Enabled = Visible;
                if (Visible) {
                    history.Clear();
                    failed = false;
                    Sample();
                }
            };
            Resize += delegate { Arrange(); };
            Arrange();
        }

        /// <summary>
        /// Every button is added to Controls here and shares the same Name, so callers tell them
        /// apart only by the returned reference.
        /// </summary>
        private Button Add(string caption, Action run) {
            var control = new Button {
                Text = caption,
                Cursor = Cursors.Hand,
                AccessibleName = caption,
                Name = "OverviewAction"
            };
            control.Click += delegate { run(); };
            Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Colours are assigned before SuiteButtons.Attach and Selected run; Invalidate(true)
        /// repaints the child buttons as well as the panel.
        /// </summary>
        internal void Recolor() {
            BackColor = T.Canvas;
            foreach (var item in quick) {
                item.BackColor = T.Card;
            }
            details.BackColor = scan.BackColor = T.Card;
            license.BackColor = T.Canvas;
            SuiteButtons.Attach(this, T, false);
            SuiteButtons.Selected(scan, true);
            Invalidate(true);
        }

        internal void SyncLicense() {
            // The denominator is fixed at 6; for example, an UnlockedCount of 3 shows "3 / 6".
            license.Text = "สิทธิ์ใช้งาน  " + hub.UnlockedCount() + " / 6";
        }

        /// <summary>
        /// The sampling flag stops a timer tick from starting a second read while one is still
        /// pending, and nothing is read while the panel is hidden or the hub is minimised.
        /// </summary>
        private async void Sample() {
            if (sampling || !Visible || hub.WindowState == FormWindowState.Minimized) {
                return;
            }
            // This snapshot is compared after the await, so a result that arrives after a hide or
            // show is dropped instead of polluting the fresh history.
            int id = generation;
            sampling = true;
            // The loading strip appears only for the first read after a clear, not on every
            // refresh.
            loading.Visible = history.Count == 0;
            try {
                // Pulse.Read runs on the thread pool; the continuation comes back on the UI
                // thread, so history is only touched there.
                var value = await Task.Run(delegate { return Pulse.Read(); });
                if (IsDisposed || id != generation) {
                    return;
                }
                failed = false;
                history.Add(value);
                // Age is measured from the newest sample and the test is strictly greater than 60.
                // With the new value at t=100 s, a sample at t=35 is removed (65) and one at t=40
                // stays (exactly 60).
                history.RemoveAll(delegate(Pulse x) { return (value.At - x.At).TotalSeconds > 60; });
                // Only one sample is added per call, so removing a single oldest entry keeps the
                // count at 16 or fewer.
                if (history.Count > 16) {
                    history.RemoveAt(0);
                }
                AccessibleDescription = Summary(value.Health);
            } catch (Exception ex) {
                failed = true;
                CareLog.Record("overview", ex);
            } finally {
                sampling = false;
                if (!IsDisposed) {
                    loading.Visible = false;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// A null health summary yields the "not enough data" text; otherwise the text reports
        /// whether any alerts were found and how many.
        /// </summary>
        private static string Summary(HealthSummary h) {
            if (h == null) {
                return "ข้อมูลยังไม่เพียงพอ";
            }
            return h.Alerts.Length == 0 ? "ไม่พบปัญหาจากค่าที่อ่านได้" :
                "พบ " + h.Alerts.Length + " รายการที่ควรตรวจสอบ";
        }

        private void Arrange() {
            int width = Width, height = Height;
            // Below 300 by 280 the previous rectangles are kept. Before the first valid layout
            // hero is empty, which makes OnPaint return at once.
            if (width < 300 || height < 280) {
                return;
            }
            int margin = height < 635 ? 12 : 18;
            int top = height < 635 ? 62 : 78;
            // At height 700 the hero is 700/4-16 = 159 and the metrics are 116. At height 500 the
            // values 109 and 83 are clamped up to 115 and 90.
            int heroHeight = Math.Min(180, Math.Max(115, height / 4 - 16));
            int metricsHeight = Math.Max(90, Math.Min(145, height / 6));
            hero = new Rectangle(0, top, width, heroHeight);
            // The extra 35 pixels above the metric cards leave room for the heading that OnPaint
            // draws at metrics.Top - 38.
            metrics = new Rectangle(0, hero.Bottom + margin + 35, width, metricsHeight);
            int bodyTop = metrics.Bottom + margin;
            // For example, width 800 with margin 18 gives half = 391, so the tools box starts at
            // 409 and is 391 wide.
            int half = (width - margin) / 2;
            advice = new Rectangle(0, bodyTop, half, height - bodyTop);
            tools = new Rectangle(half + margin, bodyTop, width - half - margin, height - bodyTop);
            license.SetBounds(width - 161, 9, 161, 42);
            scan.SetBounds(width - 204, hero.Top + (hero.Height - 45) / 2, 180, 45);
            details.SetBounds(18, height - 55, Math.Min(178, advice.Width - 36), 40);
            // The quick buttons fill three rows, with the row height clamped to 30–55. Column is i
            // % 2 and row is i / 2, so i = 3 lands in column 1, row 1.
            int rowh = Math.Max(30, Math.Min(55, (tools.Height - 58) / 3));
            int w = (tools.Width - 42) / 2;
            for (int i = 0; i < quick.Length; i++) {
                quick[i].SetBounds(tools.Left + 16 + i % 2 * (w + 10), tools.Top + 45 + i / 2 * rowh, w, rowh - 3);
            }
            loading.SetBounds(16, hero.Bottom - 10, width - 32, 4);
            SyncLicense();
        }

        /// <summary>
        /// Rectangles under 5 pixels are skipped. The path is inset and shrunk by 3 so the pen
        /// stroke stays inside r. A tinted box fades horizontally into the card colour, and an
        /// untinted one is solid.
        /// </summary>
        private void Box(Graphics g, Rectangle r, bool tint) {
            if (r.Width < 5 || r.Height < 5) {
                return;
            }
            using (var path = RoundedRect(new RectangleF(r.X + 1, r.Y + 1, r.Width - 3,
                        r.Height - 3), 14))
            using (var brush = new LinearGradientBrush(r,
                        tint ? (T.IsDark ? Color.FromArgb(18, 61, 62) : Color.FromArgb(222, 248, 240)) : T.Card,
                        T.Card, 0f))
            using (var pen = new Pen(T.Border)) {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
        }

        private static void TextAt(
            Graphics g,
            string text,
            Font font,
            Color color,
            int x,
            int y,
            int w,
            int h,
            bool center = false) {
            // NoPrefix makes an ampersand in text draw literally, and EndEllipsis keeps long text
            // on one clipped line.
            if (w <= 0 || h <= 0) {
                return;
            }
            TextRenderer.DrawText(g, text, font, new Rectangle(x, y, w, h), color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | (center ? TextFormatFlags.HorizontalCenter : 0));
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // hero spans the full panel width, so this matches Arrange's 300-pixel minimum and
            // skips painting until a valid layout exists.
            if (hero.Width < 300) {
                return;
            }
            var last = history.LastOrDefault();
            var h = last == null ? null : last.Health;
            TextAt(g, "ภาพรวมคอมพิวเตอร์", title, T.Ink, 0, 0, Width - 180, 37);
            TextAt(g, Environment.MachineName + (last == null ? "" : "    /    " + last.SystemName), small,
                T.Muted, 1, 36, Width - 170, 24);
            Box(g, hero, true);
            // The ring is capped at 124 pixels and kept 32 below the hero height; a 159 hero gives
            // 124, and a 115 hero gives 83.
            int ringSize = Math.Min(124, hero.Height - 32), middle = hero.Top + hero.Height / 2;
            var circle = new Rectangle(28, middle - ringSize / 2, ringSize, ringSize);
            // Muted when there is no data, green when there are no alerts, amber when there are
            // alerts but the score is at least 65, red otherwise. The advice bullets reuse this
            // colour.
            var score = h == null ? T.Muted : h.Alerts.Length == 0 ? T.Green : h.Score >= 65 ? T.Amber : T.Red;
            using (var trackPen = new Pen(T.Border, 10))
                g.DrawEllipse(trackPen, circle);
            // The arc starts at the top (-90°) and sweeps Score * 3.6 degrees, so a score of 75
            // draws 270°.
            if (h != null && h.Score > 0) {
                using (var activePen = new Pen(score, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(activePen, circle, -90, h.Score * 3.6f);
            }
            TextAt(g, h == null ? "—" : h.Score.ToString(), numeric, T.Ink, circle.X,
                middle - 29, ringSize, 40, true);
            TextAt(g, "จาก 100", small, T.Muted, circle.X, middle + 9, ringSize, 21, true);
            // Text width stops 10 pixels short of the scan button so the status lines never run
            // under it.
            int textLeft = circle.Right + 25, textWidth = scan.Left - textLeft - 10;
            TextAt(g, failed ? "อ่านข้อมูลไม่ได้ • กำลังลองใหม่" : last == null ? "กำลังตรวจเครื่อง…" : Summary(h),
                heading, T.Ink, textLeft, middle - 43, textWidth, 33);
            TextAt(g, last == null ? "วัดจากเครื่องนี้" : last.Drive ?? "ไม่พบข้อมูลพื้นที่ระบบ", body, T.Muted,
                textLeft, middle - 7, textWidth, 24);
            TextAt(g, last == null ? "" : "อัปเดต " + last.At.ToString("HH:mm:ss") + "  •  คะแนนจากข้อมูลที่มี", small, T.Muted,
                textLeft, middle + 20, textWidth, 23);
            TextAt(g, "การใช้ทรัพยากร", heading, T.Ink, 0, metrics.Top - 38, Width - 195, 33);
            // The span is the seconds between the oldest and newest samples, at least 1, and 0
            // with fewer than two samples; when it is used, last is non-null.
            double span = history.Count < 2 ? 0 : Math.Max(1, (last.At - history[0].At).TotalSeconds);
            TextAt(g, span > 0 ? "ย้อนหลัง " + span.ToString("0") + " วินาที" : "กำลังเก็บตัวอย่าง",
                small, T.Muted, Width - 150, metrics.Top - 34, 150, 25);
            string[] labels = { "CPU", "RAM", "ดิสก์", "อุณหภูมิระบบ" };
            Color[] colors = { T.Blue, T.Green, T.Violet, T.Amber };
            for (int i = 0; i < 4; i++) {
                // Splitting Width + 12 into quarters leaves 12-pixel gaps and makes the last card
                // end at Width. At width 800, card 1 starts at 203 and is 191 wide.
                int left = (Width + 12) * i / 4;
                var r = new Rectangle(left, metrics.Y, (Width + 12) * (i + 1) / 4 - left - 12, metrics.Height);
                Box(g, r, false);
                // The Value index follows the labels order, and each entry may be null when that
                // reading is unavailable.
                double? value = last == null ? null : last.Value[i];
                TextAt(g, labels[i], body, T.Muted, left + 14, r.Y + 9, r.Width - 22, 24);
                TextAt(g, value != null ? value.Value.ToString("0") + (i == 3 ? " °C" : "%") :
                    last == null ? "…" : "ไม่มีข้อมูล", value != null ? numeric : body, T.Ink, left + 13, r.Y + 31,
                    r.Width - 23, 39);
                if (value != null) {
                    PointF? previous = null;
                    using (var pen = new Pen(colors[i], 2.2f))
                        foreach (var sample in history) {
                            double? v = sample.Value[i];
                            if (v == null) {
                                // Resetting previous leaves a gap in the line wherever a sample
                                // lacks this value, instead of bridging across it.
                                previous = null;
                                continue;
                            }
                            // The newest sample sits 17 pixels from the right edge, and older ones
                            // move left in proportion to age/span. With span 60, a 30-second-old
                            // sample on a 191-wide card lands 95.5 pixels from the right. Values
                            // above 100, temperature included, are clamped to the top.
                            var point = new PointF(r.Right - 17 - (float)((last.At - sample.At)
                                .TotalSeconds / Math.Max(1, span)) * (r.Width - 34),
                                r.Bottom - 13 - (float)Math.Min(100, v.Value) / 100 * (r.Height - 82));
                            if (previous != null) {
                                g.DrawLine(pen, previous.Value, point);
                            }
                            previous = point;
                        }
                    // The dot marks the last point drawn, which is the newest sample that has this
                    // value.
                    if (previous != null)
                        using (var dot = new SolidBrush(colors[i]))
                            g.FillEllipse(dot, previous.Value.X - 3, previous.Value.Y - 3, 6, 6);
                }
            }
            Box(g, advice, false);
            Box(g, tools, false);
            TextAt(g, "คำแนะนำสำหรับคุณ", heading, T.Ink, 17, advice.Y + 10, advice.Width - 30, 32);
            TextAt(g, "เครื่องมือด่วน", heading, T.Ink, tools.X + 16, tools.Y + 10, tools.Width - 28, 32);
            // Without data a single hint is shown; with alerts the alerts are listed; with none,
            // two standing tips are shown.
            var alerts = h == null ? new[] { "เปิดผลตรวจเพื่อดูข้อมูลที่ Windows รายงาน" } :
                h.Alerts.Length > 0 ? h.Alerts :
                new[] { "สำรองไฟล์สำคัญไว้ในไดรฟ์อีกชุดเป็นประจำ", "ตรวจสอบการอัปเดต Windows และแอปที่ใช้งาน" };
            for (int i = 0; i < Math.Min(3, alerts.Length); i++) {
                int y = advice.Top + 49 + i * 37;
                // At most three lines are drawn, stopping early if the next one would overlap the
                // details button.
                if (y + 30 > details.Top) {
                    break;
                }
                using (var dot = new SolidBrush(score))
                    g.FillEllipse(dot, 21, y + 10, 7, 7);
                TextAt(g, alerts[i], body, T.Ink, 35, y, advice.Width - 48, 28);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // The timer and fonts are disposed here; the child buttons go with the Controls
                // collection in the base Dispose.
                clock.Dispose();
                title.Dispose();
                heading.Dispose();
                body.Dispose();
                small.Dispose();
                numeric.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    private sealed class RailButton : Button {
        private readonly bool home;

        /// <summary>
        /// Active selects the highlight and the brighter accent in OnPaint.
        /// </summary>
        internal bool Active;

        public RailButton(bool home) {
            this.home = home;
            Dock = home ? DockStyle.Fill : DockStyle.None;
            Margin = Padding.Empty;
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            Font = new Font("Leelawadee UI", 10f, FontStyle.Bold);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(RailColor);
            if (Width < 10 || Height < 10) {
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new Rectangle(1, 1, Width - 3, Height - 3);
            // Hover is tested against the live cursor position at paint time.
            if (Active || Focused || ClientRectangle.Contains(PointToClient(Cursor.Position))) {
                using (var path = RoundedRect(rect, 10))
                using (var brush = new SolidBrush(Color.FromArgb(32, 71, 101)))
                    g.FillPath(brush, path);
            }
            var accent = Active ? Color.FromArgb(125, 248, 216) : Color.FromArgb(220, 232, 247);
            // Under 100 pixels wide, the 20-pixel icon is centred and no text is drawn; wider
            // buttons put the icon at 16 and the text from 49.
            int left = Width < 100 ? (Width - 20) / 2 : 16;
            int y = Height / 2 - 10;
            using (var pen = new Pen(accent, 2)) {
                if (home) {
                    // The home button draws a house outline; every other button draws a pulse-line
                    // polyline.
                    g.DrawPolygon(pen, new[] {
                        new Point(left, y + 8), new Point(left + 10, y), new Point(left + 20, y + 8),
                        new Point(left + 20, y + 19), new Point(left + 13, y + 19), new Point(left + 13, y + 12),
                        new Point(left + 7, y + 12), new Point(left + 7, y + 19), new Point(left, y + 19)
                    });
                } else {
                    g.DrawLines(pen, new[] {
                        new Point(left, y + 10), new Point(left + 5, y + 10),
                        new Point(left + 8, y + 2), new Point(left + 13, y + 18),
                        new Point(left + 16, y + 10), new Point(left + 21, y + 10)
                    });
                }
            }
            if (Width >= 100) {
                TextRenderer.DrawText(g, Text, Font, new Rectangle(49, 0, Width - 50, Height),
                    accent, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter);
            }
            // The focus rectangle appears only when Windows is showing keyboard cues.
            if (Focused && ShowFocusCues) {
                ControlPaint.DrawFocusRectangle(g, rect, accent, RailColor);
            }
        }
    }

    private sealed partial class TechnicianTrend : Panel {
        private readonly SuiteHubForm hub;
        /// <summary>
        /// This Windows Forms timer ticks on the UI thread every 4 seconds while enabled.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 4000 };
        private readonly List<Pulse> samples = new List<Pulse>();
        private bool busy;
        /// <summary>
        /// revision plays the same role as generation in OverviewPanel, marking which visibility
        /// period a read belongs to.
        /// </summary>
        private int revision;

        internal TechnicianTrend(SuiteHubForm hub) {
            this.hub = hub;
            AccessibleName = "แนวโน้ม CPU, RAM และดิสก์";
            DoubleBuffered = ResizeRedraw = true;
            Dock = DockStyle.Top;
            Height = 132;
            // Starting hidden keeps the timer off until the panel is first shown.
            Visible = false;
            timer.Tick += delegate { ReadSample(); };
            // Unlike the overview, samples are cleared on hide as well as on show, so each showing
            // starts empty.
            VisibleChanged += delegate {
                revision++;
                timer.Enabled = Visible;
                samples.Clear();
                if (Visible) {
                    ReadSample();
                }
            };
        }
    }
}
