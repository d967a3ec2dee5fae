/*
 * Adds a local print queue for a network printer reached over raw TCP port 9100. Install first
 * validates the address, the device's 9100 flag and the chosen driver. It then stops if the
 * printer inventory already has a queue for that address. Otherwise ReserveRawPort reuses or
 * creates a matching TCP/IP port through WMI, and a queue is created under the first free name.
 * The driver list comes from one background read at a time, shared between callers under a lock,
 * and the dialog offers those drivers for the user to choose from.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: System.Reflection.AssemblyVersion("1.4.9.0")]
namespace PrinterQueueManager
{
    public static class NetworkPrinterDiscovery
    {
        /// <summary>
        /// Holds the driver read that is running or last finished. It is replaced under DriverGate
        /// only after it completes, so overlapping callers share one WMI read.
        /// </summary>
        static Task<List<string>> _pendingDrivers;

        public static bool TryParseAddress(string input, out string address)
        {
            address = null;
            if (input == null) return false;
            string[] p = input.Trim().Split('.');
            if (p.Length != 4) return false;
            byte[] b = new byte[4];
            for (int i = 0; i < 4; i++)
                if (p[i].Length == 0 || p[i].Length > 3 ||
                    (p[i].Length > 1 && p[i][0] == '0') ||
                    !byte.TryParse(p[i], System.Globalization.NumberStyles.None,
                                   System.Globalization.CultureInfo.InvariantCulture, out b[i]))
                    return false;
            if (b[0] == 0 || b[0] == 127 || b[0] >= 224) return false;
            address = new System.Net.IPAddress(b).ToString();
            return true;
        }
        /// <summary>
        /// Compares both sides in normalized form. It returns the first queue whose port host or
        /// resolved addresses include the address, or an empty string, never null, when nothing
        /// matches or the input is invalid.
        /// </summary>
        public static string FindInstalled(IEnumerable<PrinterInfo> printers, string address)
        {
            string normalized;
            if (printers == null || !TryParseAddress(address, out normalized)) return "";
            foreach (PrinterInfo printer in printers)
            {
                if (printer == null) continue;
                string printerAddress;
                if ((TryParseAddress(printer.HostAddress, out printerAddress) && printerAddress == normalized) ||
                    printer.ResolvedHostAddresses.Contains(normalized))
                    return printer.Name;
            }
            return "";
        }

        // พรินเตอร์บางรุ่นต้องใช้ Port LPR/Queue/Custom ซึ่งสร้าง Raw Port จากหน้าต่างนี้ไม่ได้
        public static bool CanInstallRaw(LanPrinterResult result)
        {
            return result != null && result.HasPort9100;
        }

        // True เมื่อ Windows ยังไม่รู้จัก Host Name ปลายทาง
        public static bool NeedsDuplicateConfirmation(PrinterInfo printer)
        {
            // Virtual printers, hosts that already resolved and IPv4 literals never need
            // confirmation. A host name that did not resolve always does.
            if (printer == null || printer.IsVirtualPrinter) return false;
            if (printer.ResolvedHostAddresses.Count > 0) return false;

            string address;
            if (TryParseAddress(printer.HostAddress, out address)) return false;
            if (!string.IsNullOrWhiteSpace(printer.HostAddress)) return true;

            // With no host at all, the answer depends on the port. Local ports such as "USB001",
            // "LPT1:" or "FILE:" give false, and any other port name gives true.
            string port = (printer.PortName ?? "").ToUpperInvariant();
            return !port.StartsWith("USB") && !port.StartsWith("LPT") &&
                !port.StartsWith("COM") && port != "FILE:" && port != "PORTPROMPT:" &&
                port != "NUL:";
        }

        // ใช้ Cache ของงานตรวจ Driver เป็นฐานเดียว
        public static List<string> InstalledDrivers()
        {
            Task<List<string>> pending;
            // A new read starts only when none exists or the last one has completed. A failed or
            // timed-out read is therefore retried by the next call after it finishes, not while it
            // is still running.
            lock (DriverGate)
            {
                if (_pendingDrivers == null || _pendingDrivers.IsCompleted)
                {
                    _pendingDrivers = Task.Factory.StartNew(ReadInstalledDrivers);
                    // The flags limit this continuation to faulted tasks, and reading Exception
                    // marks the fault as observed.
                    _pendingDrivers.ContinueWith(failed => { var e = failed.Exception; },
                        TaskContinuationOptions.NotOnRanToCompletion |
                        TaskContinuationOptions.NotOnCanceled |
                        TaskContinuationOptions.ExecuteSynchronously);
                }
                pending = _pendingDrivers;
            }
            return WaitForDrivers(pending, 8000);
        }

        public static List<string> WaitForDrivers(Task<List<string>> pending, int timeoutMs)
        {
            // Wait rethrows a faulted read wrapped in an AggregateException. The copy keeps
            // callers from changing the list held by the shared task.
            if (!pending.Wait(timeoutMs)) throw new TimeoutException("อ่านไดรเวอร์นานเกินไป ปิดหน้าต่างแล้วลองใหม่ได้");
            return new List<string>(pending.Result);
        }

        static List<string> ReadInstalledDrivers()
        {
            // PROCESSOR_ARCHITEW6432 gives the real processor when a 32-bit process runs on 64-bit
            // Windows, so the environment matches the system's own drivers.
            string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ??
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
            // ARM64 is tested first because an ARM64 system also reports a 64-bit OS.
            string env = architecture.IndexOf("ARM64", StringComparison.OrdinalIgnoreCase) >= 0 ? "Windows ARM64" :
                Environment.Is64BitOperatingSystem ? "Windows x64" : "Windows NT x86";
            return FilterDrivers(DriverAnalyzer.CollectAllDrivers(), env);
        }

        /// <summary>
        /// Keeps only drivers for the given environment that are not virtual and not flagged by
        /// IsProtectedSystemDriver. Each name is kept once, and the list is sorted
        /// case-insensitively.
        /// </summary>
        public static List<string> FilterDrivers(IEnumerable<DriverAnalysis> drivers, string environment)
        {
            List<string> result = new List<string>();
            foreach (DriverAnalysis driver in drivers)
            {
                if (!string.Equals(driver.Environment, environment, StringComparison.OrdinalIgnoreCase)
                    || driver.Category == DriverCategory.MicrosoftVirtual
                    || driver.Category == DriverCategory.ThirdPartyVirtual
                    || NetworkAndFixService.IsProtectedSystemDriver(driver.DriverName)) continue;
                if (!result.Contains(driver.DriverName)) result.Add(driver.DriverName);
            }
            result.Sort(StringComparer.CurrentCultureIgnoreCase);
            return result;
        }
        public static string PickQueueName(string driverName, string address, IEnumerable<PrinterInfo> existingPrinters)
        {
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existingPrinters != null)
                foreach (PrinterInfo printer in existingPrinters)
                    if (printer != null && !string.IsNullOrWhiteSpace(printer.Name))
                        existing.Add(printer.Name.Trim());
            string preferred = driverName + " (" + address + ")";
            if (!existing.Contains(preferred)) return preferred;
            for (int number = 2; number <= 20; number++)
            {
                string name = preferred + " #" + number;
                if (!existing.Contains(name)) return name;
            }
            return null;
        }
        public static ActionResult Install(LanPrinterResult device, string driverName)
        {
            return InstallWithDrivers(device, driverName, null);
        }

        /// <summary>
        /// Checks that need no system access run first, then the driver, duplicate-address, port
        /// and queue steps. A null knownDrivers reads the shared list. Any exception inside the
        /// try, timeouts included, becomes a failed result.
        /// </summary>
        internal static ActionResult InstallWithDrivers(LanPrinterResult device, string driverName,
                                                        ICollection<string> knownDrivers)
        {
            string address;
            if (device == null || !TryParseAddress(device.IpAddress, out address))
                return ActionResult.Fail("กรุณาระบุ IPv4 ให้ถูกต้อง", false);
            if (!CanInstallRaw(device))
                return ActionResult.Fail("เครื่องนี้ไม่เปิดพอร์ต RAW 9100 กรุณาเพิ่มผ่าน Windows", false);
            if (string.IsNullOrWhiteSpace(driverName))
                return ActionResult.Fail("กรุณาเลือกไดรเวอร์ให้ตรงกับรุ่นเครื่องพิมพ์", false);
            try
            {
                if (!(knownDrivers ?? InstalledDrivers()).Contains(driverName))
                    return ActionResult.Fail("ไม่พบไดรเวอร์ที่เลือกใน Windows กรุณาติดตั้งไดรเวอร์ของรุ่นนี้ก่อน", false);

                List<PrinterInfo> printers = NetworkPrinterInventory.GetPrinters(null);
                string existing = FindInstalled(printers, address);
                // An existing queue for this address counts as success, so repeating the install
                // adds no second queue.
                if (existing.Length > 0) return ActionResult.Ok("เพิ่มไว้แล้ว: " + existing);

                // Returns true when the named port already targets this address over RAW 9100 with
                // SNMP off. It returns false when the name exists with other settings, and null
                // when there is no such port.
                string port = ReserveRawPort(address, name => {
                    ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2")
                    {
                        Options = new ConnectionOptions { Timeout = TimeSpan.FromSeconds(5) }
                    };
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(scope,
                        new ObjectQuery("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name='" + name + "'")))
                    using (ManagementObjectCollection found = search.Get())
                    using (ManagementObjectCollection.ManagementObjectEnumerator item = found.GetEnumerator())
                        if (item.MoveNext())
                            using (ManagementObject found2 = (ManagementObject)item.Current)
                                return Convert.ToString(found2["HostAddress"]) == address &&
                                    Convert.ToInt32(found2["PortNumber"]) == 9100 &&
                                    Convert.ToInt32(found2["Protocol"]) == 1 &&
                                    !Convert.ToBoolean(found2["SNMPEnabled"]);
                    return null;
                }, name => {
                    try
                    {
                        using (ManagementClass portClass = NetworkPrinterInventory.CreateTcpIpPortClass())
                        using (ManagementObject newPort = portClass.CreateInstance())
                        {
                            newPort["Name"] = name;
                            newPort["HostAddress"] = address;
                            newPort["Protocol"] = 1U;          // RAW
                            newPort["PortNumber"] = 9100U;
                            newPort["SNMPEnabled"] = false;
                            newPort["ByteCount"] = false;
                            newPort.Put(new PutOptions { Type = PutType.CreateOnly });
                        }
                        return true;
                    }
                    catch (ManagementException raceError)
                    {
                        if (raceError.ErrorCode != ManagementStatus.AlreadyExists) throw;
                        return false; // มีคนสร้างเองพร้อมกัน ให้ลองตัวถัดไป
                    }
                });
                if (port == null)
                    return ActionResult.Fail("ชื่อพอร์ตซ้ำ กรุณาเพิ่มเครื่องพิมพ์ผ่าน Windows", false);

                // Starts as a copy of the inventory. Names refused during creation are added to it
                // so they are not picked again.
                List<PrinterInfo> planned = new List<PrinterInfo>(printers);
                string restorableName = null;
                using (ManagementClass printerClass = NetworkPrinterInventory.CreatePrinterClass())
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // After AlreadyExists the refused name joins planned, so the next pick moves
                    // to the following suffix, for up to ten attempts.
                    string name = PickQueueName(driverName, address, planned);
                    if (string.IsNullOrEmpty(name)) break;
                    try
                    {
                        using (ManagementObject printer = printerClass.CreateInstance())
                        {
                            printer["Name"] = name;
                            printer["DriverName"] = driverName;
                            printer["PortName"] = port;
                            printer["DeviceID"] = name;
                            printer["Network"] = false; // ใต้ Print Server ให้เป็น Printer แบบ Local
                            printer["Local"] = true;
                            printer.Put(new PutOptions { Type = PutType.CreateOnly });
                        }
                        restorableName = name;
                        break;
                    }
                    catch (ManagementException createError)
                    {
                        if (createError.ErrorCode != ManagementStatus.AlreadyExists) throw;
                        planned.Add(new PrinterInfo { Name = name }); // กันการลองชื่อเดิมซ้ำรัว ๆ
                    }
                }
                if (string.IsNullOrEmpty(restorableName))
                    return ActionResult.Fail("ชื่อเครื่องพิมพ์ซ้ำหลายรายการ กรุณาเพิ่มเครื่องพิมพ์ผ่าน Windows", false);
                return ActionResult.Ok("เพิ่มเครื่องพิมพ์แล้ว: " + restorableName);
            }
            catch (Exception error)
            {
                return ActionResult.Fail("เพิ่มเครื่องพิมพ์ไม่สำเร็จ: " + error.Message, false);
            }
        }
        public static string ReserveRawPort(string address, Func<string, bool?> matches, Func<string, bool> createOnly)
        {
            string normalized;
            if (!TryParseAddress(address, out normalized)) throw new ArgumentException("Invalid IPv4", "address");
            for (int i = 0; i < 10; i++)
            {
                string name = "IP_" + normalized + (i == 0 ? "" : "_9100" + (i == 1 ? "" : "_" + i));
                bool? sameDevice = matches(name);
                if (sameDevice == true) return name;
                if (sameDevice == null && createOnly(name)) return name;
            }
            return null;
        }
        static readonly object DriverGate = new object();
    }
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
