/*
 * Reads the machine's print queues through WMI, attaching each port's host and its IPv4 addresses
 * for duplicate checks. GetPrinters shares one background read under a lock, and callers wait on
 * it by polling so that cancellation or a time limit can end the wait. Host names are resolved
 * within a shared time budget. A focusable button class adds keyboard activation and a focus
 * rectangle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrinterQueueManager
{
    public static class NetworkPrinterInventory
    {
        static Task<List<PrinterInfo>> _pending;

        public static ManagementClass CreatePrinterClass()
        {
            return new ManagementClass(new ManagementScope("\\\\.\\root\\cimv2")
            {
                Options = { EnablePrivileges = true, Timeout = TimeSpan.FromSeconds(5) }
            }, new ManagementPath("Win32_Printer"), null);
        }

        public static ManagementClass CreateTcpIpPortClass()
        {
            return new ManagementClass(new ManagementScope("\\\\.\\root\\cimv2")
            {
                Options = { EnablePrivileges = true, Timeout = TimeSpan.FromSeconds(5) }
            }, new ManagementPath("Win32_TCPIPPrinterPort"), null);
        }

        // อ่าน WMI Query เดียวกันได้สูงสุดครั้งเดียว และไม่ยิงซ้ำระหว่าง Refresh
        public static List<PrinterInfo> GetPrinters(Func<bool> canceled)
        {
            // Checked before joining, so a canceled caller never starts a new query.
            if (canceled != null && canceled()) throw new OperationCanceledException();
            Task<List<PrinterInfo>> pending;
            lock (Gate)
            {
                if (_pending == null || _pending.IsCompleted)
                {
                    _pending = Task.Factory.StartNew(ReadPrinters);
                    _pending.ContinueWith(failed => { var error = failed.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                pending = _pending;
            }
            return WaitForInventory(pending, canceled, 6000);
        }

        public static List<PrinterInfo> WaitForInventory(Task<List<PrinterInfo>> pending,
                                                         Func<bool> canceled, int timeoutMs)
        {
            // Polls every 20 ms so a cancel is noticed within one interval. The time limit counts
            // from this call, and throwing leaves the shared read running for later callers.
            Stopwatch budget = Stopwatch.StartNew();
            while (!pending.IsCompleted)
            {
                if (canceled != null && canceled()) throw new OperationCanceledException();
                if (budget.ElapsedMilliseconds >= timeoutMs)
                    throw new TimeoutException("อ่านรายการเครื่องพิมพ์เกินเวลา กรุณาลองอีกครั้ง");
                Thread.Sleep(20);
            }
            // Cancel wins even if it arrives just as the read finishes. A fault is rethrown as its
            // base exception rather than an AggregateException.
            if (canceled != null && canceled()) throw new OperationCanceledException();
            if (pending.IsFaulted) throw pending.Exception.GetBaseException();
            if (pending.IsCanceled) throw new OperationCanceledException();
            return pending.Result;
        }

        static ManagementObjectSearcher Query(string query)
        {
            ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2")
            {
                Options = { Timeout = TimeSpan.FromSeconds(2) }
            };
            return new ManagementObjectSearcher(scope, new ObjectQuery(query),
                new EnumerationOptions { Timeout = TimeSpan.FromSeconds(2), ReturnImmediately = true });
        }

        static List<PrinterInfo> ReadPrinters()
        {
            // Maps port names to hosts without regard to case.
            Dictionary<string, string> portHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher ports = Query("SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort"))
            using (ManagementObjectCollection results = ports.Get())
                foreach (ManagementObject port in results)
                    using (port)
                        portHosts[Convert.ToString(port["Name"])] =
                            Convert.ToString(port["HostAddress"]);

            List<PrinterInfo> list = new List<PrinterInfo>();
            using (ManagementObjectSearcher printers = Query("SELECT Name, PortName FROM Win32_Printer"))
            using (ManagementObjectCollection found = printers.Get())
                foreach (ManagementObject p in found)
                    using (p)
                    {
                        string portName = Convert.ToString(p["PortName"]);
                        // Ports that are not TCP/IP ports leave host null, so the host is parsed
                        // from the port name instead.
                        string host; portHosts.TryGetValue(portName, out host);
                        list.Add(new PrinterInfo
                        {
                            Name = Convert.ToString(p["Name"]),
                            PortName = portName,
                            HostAddress = string.IsNullOrWhiteSpace(host) ? HostFromPort(portName) : host
                        });
                    }
            // All lookups share 2000 ms, and each gets at most 250 ms. At 1900 ms elapsed a lookup
            // gets 100 ms, and after 2000 ms the remaining hosts get no addresses.
            Stopwatch budget = Stopwatch.StartNew();
            ResolveHosts(list, host => budget.ElapsedMilliseconds < 2000
                ? ResolveAddress(host, Math.Min(250, 2000 - (int)budget.ElapsedMilliseconds))
                : new IPAddress[0]);
            return list;
        }

        // เก็บเฉพาะ IPv4 และข้าม Host Name ที่แปลงไม่ได้ อย่าทำให้รายการพัง
        public static void ResolveHosts(IEnumerable<PrinterInfo> printers, Func<string, IPAddress[]> resolve)
        {
            // IPv4 literals are stored normalized, with no lookup. For names, only IPv4 results
            // are kept, each once. Only a SocketException is swallowed.
            foreach (PrinterInfo printer in printers)
            {
                if (string.IsNullOrWhiteSpace(printer.HostAddress)) continue;
                string normalized;
                if (NetworkPrinterDiscovery.TryParseAddress(printer.HostAddress, out normalized)) { printer.ResolvedHostAddresses.Add(normalized); continue; }
                try
                {
                    foreach (IPAddress address in resolve(printer.HostAddress))
                        if (address.AddressFamily == AddressFamily.InterNetwork && !printer.ResolvedHostAddresses.Contains(address.ToString()))
                            printer.ResolvedHostAddresses.Add(address.ToString());
                }
                catch (SocketException) { } // เลือกชื่อใน Queue ได้ แต่ Host นี้ยังไม่ถูกตรวจ
            }
        }

        public static string HostFromPort(string port)
        {
            if (string.IsNullOrWhiteSpace(port) || port.StartsWith(@"\\")) return "";
            Uri uri;
            if (Uri.TryCreate(port, UriKind.Absolute, out uri) && (
                uri.Scheme == "ipp" || uri.Scheme == "ipps" ||
                uri.Scheme == "http" || uri.Scheme == "https")) return uri.Host;
            Match match = Regex.Match(port, @"(?<![\d.])\d{1,3}(?:\.\d{1,3}){3}(?![\d.])");
            string address;
            return match.Success && NetworkPrinterDiscovery.TryParseAddress(match.Value, out address) ? address : "";
        }

        static IPAddress[] ResolveAddress(string host, int timeoutMs)
        {
            // Polls the asynchronous lookup every 10 ms. A lookup that fails, or is still running
            // at the limit, yields an empty array.
            Task<IPAddress[]> lookup = Task<IPAddress[]>.Factory.FromAsync(
                Dns.BeginGetHostAddresses, Dns.EndGetHostAddresses, host, null);
            lookup.ContinueWith(failed => { var error = failed.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            Stopwatch wait = Stopwatch.StartNew();
            while (!lookup.IsCompleted && wait.ElapsedMilliseconds < timeoutMs)
                Thread.Sleep(10);
            return lookup.Status == TaskStatus.RanToCompletion ? lookup.Result : new IPAddress[0];
        }
        static readonly object Gate = new object();
    }
    /// <summary>
    /// Space or Return raises Click, and focus changes repaint the focus rectangle.
    /// </summary>
    class NetworkSearchButton : IosButton
    {
        public NetworkSearchButton()
        {
            TabStop = true;
            SetStyle(ControlStyles.Selectable, true);
            AccessibleRole = AccessibleRole.PushButton;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return))
            {
                e.Handled = true; e.SuppressKeyPress = true; OnClick(EventArgs.Empty);
            }
            base.OnKeyDown(e);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
        }
    }
}
