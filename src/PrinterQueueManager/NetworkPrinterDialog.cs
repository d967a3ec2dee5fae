/*
 * The LAN search and add-printer window opened from the printer page. The user picks one of the
 * detected /24 networks (or types three octets, or one IPv4 address), and the scan runs on a
 * background thread through NetworkAndFixService.ScanLanForPrinters, reporting progress and
 * stopping on the cancel button or when the window closes. Each device found is listed with its
 * ports and whether a queue for it already exists. Adding a device asks for the driver in
 * NetworkPrinterDriverDialog and installs it with NetworkPrinterDiscovery.Install.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public partial class NetworkPrinterDialog : Form
    {
        readonly ComboBox _subnet;
        readonly Button _scan, _stop, _add, _close;
        readonly ProgressBar _progress;
        readonly Label _status;
        readonly ListView _list;
        volatile bool _cancel;
        bool _busy;

        public NetworkPrinterDialog()
        {
            Text = "ค้นหาเครื่องพิมพ์ในเครือข่าย"; StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = IosTheme.Px(660, 460); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; Font = IosTheme.F(9.5f, false);
            BackColor = IosTheme.Canvas; ForeColor = IosTheme.TextPrimary;
            ApplyAppIcon(this);

            Label hint = new Label { Text = "เครือข่าย (3 ชุดแรก เช่น 192.168.1) หรือ IP ของเครื่องพิมพ์", UseMnemonic = false,
                ForeColor = IosTheme.TextSecondary, Location = IosTheme.Pt(18, 14), Size = IosTheme.Px(624, 22) };
            _subnet = new ComboBox { Location = IosTheme.Pt(18, 40), Size = IosTheme.Px(300, 30), AccessibleName = "เครือข่ายที่จะค้นหา" };
            StyleCombo(_subnet);
            _subnet.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (string prefix in NetworkAndFixService.DetectLocalSubnetPrefixes()) _subnet.Items.Add(prefix);
            if (_subnet.Items.Count > 0) _subnet.SelectedIndex = 0;

            _scan = ButtonFor("ค้นหา", true); _scan.Location = IosTheme.Pt(330, 38); _scan.Size = IosTheme.Px(150, 34);
            _stop = ButtonFor("หยุดค้นหา", false); _stop.Location = IosTheme.Pt(492, 38); _stop.Size = IosTheme.Px(150, 34);
            _stop.Enabled = false;
            _progress = new ProgressBar { Location = IosTheme.Pt(18, 84), Size = IosTheme.Px(624, 8), Maximum = 254 };
            _status = new Label { Location = IosTheme.Pt(18, 98), Size = IosTheme.Px(624, 40), UseMnemonic = false, ForeColor = IosTheme.TextSecondary,
                Text = "กดค้นหาเพื่อตรวจเครื่องพิมพ์ที่เปิดพอร์ต 9100 หรือ 631 ในเครือข่ายนี้" };

            _list = new ListView { Location = IosTheme.Pt(18, 142), Size = IosTheme.Px(624, 248), View = View.Details, FullRowSelect = true,
                MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
                BackColor = IosTheme.Surface, ForeColor = IosTheme.TextPrimary, AccessibleName = "เครื่องพิมพ์ที่พบ" };
            _list.Columns.Add("IP", IosTheme.Px(110));
            _list.Columns.Add("รุ่น / รายละเอียด", IosTheme.Px(200));
            _list.Columns.Add("พอร์ต", IosTheme.Px(150));
            _list.Columns.Add("สถานะ", IosTheme.Px(160));

            _add = ButtonFor("เพิ่มเครื่องพิมพ์นี้", true); _add.Location = IosTheme.Pt(432, 404); _add.Size = IosTheme.Px(210, 38);
            _add.Enabled = false;
            _close = ButtonFor("ปิด", false); _close.Location = IosTheme.Pt(310, 404); _close.Size = IosTheme.Px(110, 38);
            _close.DialogResult = DialogResult.Cancel;

            _scan.Click += delegate { StartScan(_subnet.Text); };
            _stop.Click += delegate { _cancel = true; _stop.Enabled = false; };
            _list.SelectedIndexChanged += delegate { _add.Enabled = !_busy && _list.SelectedItems.Count > 0; };
            _list.DoubleClick += delegate { if (_add.Enabled) AddSelected(); };
            _add.Click += delegate { AddSelected(); };
            Controls.AddRange(new Control[] { hint, _subnet, _scan, _stop, _progress, _status, _list, _add, _close });
            AcceptButton = _scan; CancelButton = _close;
        }

        /// <summary>
        /// Reads the search box: an IPv4 address that is not a network address (last octet 0) is
        /// one device to probe; otherwise three octets (a fourth is dropped) name the /24 to scan.
        /// </summary>
        internal static bool ParseTarget(string input, out string prefix, out string address)
        {
            prefix = address = null;
            string ip;
            if (NetworkPrinterDiscovery.TryParseAddress(input, out ip) && !ip.EndsWith(".0")) { address = ip; return true; }
            return NetworkAndFixService.TryParseSubnetPrefix(input, out prefix);
        }

        void StartScan(string input)
        {
            string prefix, address;
            if (_busy) return;
            if (!ParseTarget(input, out prefix, out address))
            {
                _status.Text = "กรุณาระบุเครือข่ายเป็นตัวเลข 3 ชุด เช่น 192.168.1 หรือ IP ของเครื่องพิมพ์";
                return;
            }
            _busy = true; _cancel = false;
            _scan.Enabled = _add.Enabled = false; _stop.Enabled = true;
            _list.Items.Clear(); _progress.Value = 0;
            _status.Text = address != null ? "กำลังตรวจ " + address + " ..." : "กำลังค้นหาใน " + prefix + ".1 – " + prefix + ".254 ...";
            Thread worker = new Thread(delegate()
            {
                List<LanPrinterResult> found = new List<LanPrinterResult>();
                List<PrinterInfo> installed = null;
                string error = null;
                try
                {
                    if (address != null)
                    {
                        LanPrinterResult one = NetworkAndFixService.ProbePrinterAddress(address, () => _cancel);
                        if (one != null) found.Add(one);
                    }
                    else found = NetworkAndFixService.ScanLanForPrinters(prefix,
                        (done, total) => Post(delegate { _progress.Value = Math.Min(_progress.Maximum, done); _status.Text = "ตรวจแล้ว " + done + " จาก " + total + " เครื่อง"; }),
                        () => _cancel);
                    // The installed queues decide the "already added" column; when they cannot
                    // be read the column stays empty and Install still checks again.
                    try { installed = NetworkPrinterInventory.GetPrinters(() => _cancel); } catch (Exception) { }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { error = ex.Message; }
                Post(delegate { ShowResults(found, installed, error); });
            });
            worker.IsBackground = true;
            worker.Start();
        }

        void ShowResults(List<LanPrinterResult> found, List<PrinterInfo> installed, string error)
        {
            _busy = false;
            _scan.Enabled = true; _stop.Enabled = false;
            _list.Items.Clear();
            foreach (LanPrinterResult d in found)
            {
                string existing = NetworkPrinterDiscovery.FindInstalled(installed, d.IpAddress);
                string state = existing.Length > 0 ? "ติดตั้งแล้ว: " + existing
                    : NetworkPrinterDiscovery.CanInstallRaw(d) ? "เพิ่มได้" : "ต้องเพิ่มผ่าน Windows";
                ListViewItem item = new ListViewItem(new[] { d.IpAddress, d.ModelOrDesc, d.OpenPorts, state }) { Tag = d };
                _list.Items.Add(item);
            }
            _status.Text = error != null ? "ค้นหาไม่สำเร็จ: " + error
                : (_cancel ? "หยุดค้นหาแล้ว · " : "ค้นหาเสร็จ · ") + (found.Count == 0 ? "ไม่พบเครื่องพิมพ์" : "พบ " + found.Count + " เครื่อง · เลือกแล้วกดเพิ่มเครื่องพิมพ์");
        }

        void AddSelected()
        {
            if (_list.SelectedItems.Count == 0) return;
            AddPrinter((LanPrinterResult)_list.SelectedItems[0].Tag);
        }

        /// <summary>
        /// A device without RAW 9100 goes straight to Install, which refuses it with its own
        /// message; otherwise the driver is chosen first. A queue on a host that Windows cannot
        /// resolve might be this device, so the user confirms before a second queue is added.
        /// </summary>
        internal void AddPrinter(LanPrinterResult device)
        {
            if (!NetworkPrinterDiscovery.CanInstallRaw(device)) { _status.Text = NetworkPrinterDiscovery.Install(device, null).Message; return; }
            List<string> drivers;
            try { drivers = NetworkPrinterDiscovery.InstalledDrivers(); }
            catch (Exception ex) { _status.Text = "อ่านรายการไดรเวอร์ไม่ได้: " + (ex.InnerException ?? ex).Message; return; }
            string driver;
            using (NetworkPrinterDriverDialog dlg = new NetworkPrinterDriverDialog(device, drivers))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                driver = dlg.SelectedDriver;
            }
            List<PrinterInfo> printers = null;
            try { printers = NetworkPrinterInventory.GetPrinters(null); } catch (Exception) { }
            if (printers != null)
                foreach (PrinterInfo p in printers)
                    if (NetworkPrinterDiscovery.NeedsDuplicateConfirmation(p)
                        && MessageBox.Show(this, "เครื่องพิมพ์ \"" + p.Name + "\" ใช้ปลายทาง " + (String.IsNullOrEmpty(p.HostAddress) ? p.PortName : p.HostAddress)
                            + " ที่ตรวจไม่ได้ว่าเป็นเครื่องเดียวกันหรือไม่\nต้องการเพิ่มเครื่องพิมพ์ " + device.IpAddress + " ต่อหรือไม่?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _busy = true; _add.Enabled = _scan.Enabled = false;
            _status.Text = "กำลังเพิ่มเครื่องพิมพ์ " + device.IpAddress + " ...";
            ThreadPool.QueueUserWorkItem(delegate
            {
                ActionResult r = NetworkPrinterDiscovery.Install(device, driver);
                Post(delegate { _busy = false; _scan.Enabled = true; _add.Enabled = _list.SelectedItems.Count > 0; _status.Text = r.Message; });
            });
        }

        /// <summary>Runs an update on the UI thread; dropped once the window is gone.</summary>
        void Post(MethodInvoker action)
        {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new MethodInvoker(delegate { if (!IsDisposed) action(); })); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing stops a running scan; its workers see the flag at their next check.
            _cancel = true;
            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); Ui3Theme.ApplyWin11TitleBar(Handle); }
    }
}
