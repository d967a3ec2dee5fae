/*
 * The dialog that offers the installed printer drivers (NetworkPrinterDiscovery.InstalledDrivers)
 * for the user to choose from when a network printer is added.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    /// <summary>
    /// The OK button stays disabled until a driver is selected. SelectedDriver returns an empty
    /// string when nothing is selected.
    /// </summary>
    class NetworkPrinterDriverDialog : Form
    {
        readonly ComboBox _drivers;
        public string SelectedDriver { get { return Convert.ToString(_drivers.SelectedItem); } }
        public NetworkPrinterDriverDialog(LanPrinterResult device, List<string> drivers)
        {
            Text = "เลือกไดรเวอร์เครื่องพิมพ์"; StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = IosTheme.Px(560, 230); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; Font = IosTheme.F(9.5f, false);
            BackColor = IosTheme.Canvas; ForeColor = IosTheme.TextPrimary;
            NetworkPrinterDialog.ApplyAppIcon(this);
            // Mnemonics are off so that an ampersand in the model text is shown as written.
            Label detail = new Label { Text = "เครื่องพิมพ์: " + device.ModelOrDesc + " (" + device.IpAddress +
                ")\nเลือกไดรเวอร์ให้ตรงรุ่น หากไม่มีให้ติดตั้งไดรเวอร์จากผู้ผลิตก่อน",
                UseMnemonic = false, ForeColor = IosTheme.TextPrimary,
                Location = IosTheme.Pt(18, 16), Size = IosTheme.Px(524, 60) };
            _drivers = new ComboBox { Location = IosTheme.Pt(18, 88), Size = IosTheme.Px(524, 30),
                AccessibleName = "ไดรเวอร์เครื่องพิมพ์" };
            NetworkPrinterDialog.StyleCombo(_drivers);
            foreach (string driver in drivers) _drivers.Items.Add(driver);
            Button ok = NetworkPrinterDialog.ButtonFor("ยืนยันเพิ่มเครื่องพิมพ์", true);
            ok.DialogResult = DialogResult.OK;
            ok.Enabled = false; ok.Location = IosTheme.Pt(326, 166); ok.Size = IosTheme.Px(216, 36);
            Button cancel = NetworkPrinterDialog.ButtonFor("ยกเลิก", false); cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = IosTheme.Pt(206, 166); cancel.Size = IosTheme.Px(110, 36);
            _drivers.SelectedIndexChanged += (sender, e) => { ok.Enabled = _drivers.SelectedIndex >= 0; };
            Controls.AddRange(new Control[] { detail, _drivers, ok, cancel });
            AcceptButton = ok; CancelButton = cancel;
        }
        /// <summary>
        /// The title bar styling needs the window handle, which exists once the form is shown.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Ui3Theme.ApplyWin11TitleBar(this.Handle); }
    }
}
