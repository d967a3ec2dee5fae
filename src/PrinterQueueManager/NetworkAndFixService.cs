/*
 * Reads and writes registry values that change how the print spooler treats shared printers and
 * the default printer. It also moves installed printers onto standard TCP/IP ports through WMI,
 * removes drivers and printers, and sweeps a /24 IPv4 range for devices that answer on printer
 * ports. Every public operation reports through ActionResult instead of throwing, so callers can
 * show the message text directly. Port conversion picks a port name that doesn't clash, creates or
 * reuses that port, and only then moves the printer onto it. Scanning spreads host probes over
 * pool threads; each probe tries TCP connects, then SNMP, then an HTTP page title to label the
 * device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace PrinterQueueManager
{
    /// <summary>
    /// All members are static and no mutable state is kept between calls; the scan's shared
    /// counters are locals of ScanLanForPrinters that its worker delegates capture.
    /// </summary>
    public static class NetworkAndFixService
    {
        /// <summary>
        /// Machine-wide HKLM key holding the RpcAuthnLevelPrivacyEnabled value that ApplyFix011b
        /// sets or deletes.
        /// </summary>
        private const string KeyPrint = @"SYSTEM\CurrentControlSet\Control\Print";
        /// <summary>
        /// HKLM policy key; ApplyFix0709 writes three values here, and CreateSubKey creates the key
        /// when it is missing.
        /// </summary>
        private const string KeyRpcPolicy = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\RPC";
        private const string KeyPointAndPrint = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";
        /// <summary>
        /// Relative path that OpenInteractiveUserWindowsKey resolves under HKEY_USERS\&lt;sid&gt;
        /// or HKCU, never under HKLM.
        /// </summary>
        private const string KeyWinCurrent = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";

        public static SharedPrinterFixStatus GetSharedPrinterFixStatus()
        {
            // Every flag starts false. Each of the four checks runs in its own try, so a missing
            // key or an unreadable value only leaves that one flag false.
            SharedPrinterFixStatus status = new SharedPrinterFixStatus();

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPrint))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("RpcAuthnLevelPrivacyEnabled");
                        // Only an explicit 0 counts as applied; an absent value means the Windows
                        // default and is reported as not applied.
                        if (val != null && Convert.ToInt32(val) == 0)
                            status.Fix011bApplied = true;
                    }
                }
            }
            catch { }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyRpcPolicy))
                {
                    if (key != null)
                    {
                        object val1 = key.GetValue("RpcUseNamedPipeProtocol");
                        object val2 = key.GetValue("RpcProtocols");
                        // Either value on its own marks 0709 as applied, so a key holding only
                        // RpcProtocols = 7 still reads as fixed, even though ApplyFix0709 writes
                        // both of these plus RpcAuthentication.
                        if ((val1 != null && Convert.ToInt32(val1) == 1) ||
                            (val2 != null && Convert.ToInt32(val2) == 7))
                            status.Fix0709Applied = true;
                    }
                }
            }
            catch { }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPointAndPrint))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("RestrictDriverInstallationToAdministrators");
                        if (val != null && Convert.ToInt32(val) == 0)
                            status.Fix0bcbApplied = true;
                    }
                }
            }
            catch { }

            try
            {
                // Reads the hive of the logged-on desktop user rather than the hive of this
                // process, which differs when the tool runs elevated under another account.
                using (RegistryKey key = OpenInteractiveUserWindowsKey(false))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("LegacyDefaultPrinterMode");
                        if (val != null && Convert.ToInt32(val) == 1)
                            status.WindowsManageDefaultDisabled = true;
                    }
                }
            }
            catch { }

            return status;
        }

        /// <summary>
        /// Finds the SID of the user who owns an explorer.exe process in this process's session by
        /// calling WMI Win32_Process.GetOwnerSid. Returns null when no explorer process exists or
        /// every lookup fails.
        /// </summary>
        private static string GetInteractiveUserSid()
        {
            int sessionId = -1;
            try
            {
                // If the session id can't be read it stays -1 and the session filter below is
                // skipped, so an explorer process from any session may be used.
                sessionId = Process.GetCurrentProcess().SessionId;
            }
            catch { }

            Process[] procs = null;
            try
            {
                procs = Process.GetProcessesByName("explorer");
            }
            catch { }
            if (procs == null)
                return null;

            string interactiveSid = null;
            try
            {
                foreach (Process proc in procs)
                {
                    // Stops at the first explorer process whose owner SID resolves; the remaining
                    // processes in the array are only disposed.
                    if (interactiveSid != null)
                        break;
                    try
                    {
                        if (sessionId >= 0 && proc.SessionId != sessionId)
                            continue;

                        // WMI identifies a Win32_Process instance by its Handle key, which holds
                        // the process id as a string.
                        using (ManagementObject p = new ManagementObject(string.Format("Win32_Process.Handle='{0}'", proc.Id)))
                        {
                            using (ManagementBaseObject inv = p.InvokeMethod("GetOwnerSid", null, null))
                            {
                                if (inv == null)
                                    continue;
                                object rv = inv["ReturnValue"];
                                object sid = inv["Sid"];
                                // A ReturnValue of 0 is the WMI success code. A missing or empty
                                // Sid counts as a failure and the loop moves on to the next
                                // process.
                                if (rv != null && Convert.ToInt32(rv) == 0 && sid != null && !string.IsNullOrEmpty(sid.ToString()))
                                    interactiveSid = sid.ToString();
                            }
                        }
                    }
                    catch { }
                }
            }
            finally
            {
                // Every Process returned by GetProcessesByName is disposed here, including those
                // skipped by the session filter or left unvisited after the break.
                foreach (Process proc in procs)
                {
                    try { 
                        proc.Dispose(); 
                    }
                    catch { }
                }
            }
            return interactiveSid;
        }

        /// <summary>
        /// Returns an open key that the caller must dispose. It first tries
        /// HKEY_USERS\&lt;interactive sid&gt;\...\Windows. If the SID is unknown, the hive isn't
        /// loaded, access is denied or the subkey is missing, it falls back to this process's
        /// HKEY_CURRENT_USER. When writable is true the subkey is created if absent.
        /// </summary>
        private static RegistryKey OpenInteractiveUserWindowsKey(bool writable)
        {
            string sid = GetInteractiveUserSid();
            if (!string.IsNullOrEmpty(sid))
            {
                try
                {
                    // Only the hive root is disposed by this using; the subkey returned from
                    // inside it outlives the block.
                    using (RegistryKey userBase = Registry.Users.OpenSubKey(sid, writable))
                    {
                        if (userBase != null)
                        {
                            RegistryKey sub = writable
                                ? userBase.CreateSubKey(KeyWinCurrent)
                                : userBase.OpenSubKey(KeyWinCurrent);
                            if (sub != null)
                                return sub;
                        }
                    }
                }
                catch { }
            }

            // In read mode a missing key yields null, which GetSharedPrinterFixStatus treats as
            // "not applied".
            if (!writable)
                return Registry.CurrentUser.OpenSubKey(KeyWinCurrent);

            return Registry.CurrentUser.CreateSubKey(KeyWinCurrent);
        }

        /// <summary>
        /// enableFix true writes DWORD 0. False deletes the value rather than storing a nonzero
        /// one, so Windows falls back to its built-in behaviour.
        /// </summary>
        public static ActionResult ApplyFix011b(bool enableFix)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it if absent. Writing under
                // HKLM needs administrative rights, and lacking them surfaces as the
                // UnauthorizedAccessException handled below.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPrint))
                {
                    if (key == null)
                        return ActionResult.Fail("ไม่สามารถเปิด Registry Key ของ Print ได้", true);

                    // DeleteValue with throwOnMissing false makes a repeated restore a no-op
                    // instead of an error.
                    if (enableFix)
                        key.SetValue("RpcAuthnLevelPrivacyEnabled", 0, RegistryValueKind.DWord);
                    else
                        key.DeleteValue("RpcAuthnLevelPrivacyEnabled", false);
                }

                return ActionResult.Ok(enableFix
                    ? "ตั้งค่าแก้ Error 0x0000011b (RpcAuthnLevelPrivacyEnabled = 0) เรียบร้อยแล้ว"
                    : "คืนค่าเริ่มต้น 0x0000011b เรียบร้อยแล้ว");
            }
            catch (UnauthorizedAccessException)
            {
                return ActionResult.Fail("ไม่มีสิทธิ์แก้ไข Registry — กรุณารันโปรแกรมด้วยสิทธิ์ Administrator", true);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ตั้งค่าไม่สำเร็จ: " + ex.Message, false);
            }
        }


        /// <summary>
        /// Writes or deletes all three RPC policy values together. If one SetValue throws, the
        /// values written before it stay in place and the outer catch reports the failure.
        /// </summary>
        public static ActionResult ApplyFix0709(bool enableFix)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyRpcPolicy))
                {
                    if (key == null)
                        return ActionResult.Fail("ไม่สามารถเปิด Registry Policy RPC ได้", true);

                    if (enableFix)
                    {
                        key.SetValue("RpcUseNamedPipeProtocol", 1, RegistryValueKind.DWord);
                        key.SetValue("RpcProtocols", 7, RegistryValueKind.DWord);
                        key.SetValue("RpcAuthentication", 0, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // Each delete tolerates a value that was never written, so restoring a
                        // partially applied state still succeeds.
                        key.DeleteValue("RpcUseNamedPipeProtocol", false);
                        key.DeleteValue("RpcProtocols", false);
                        key.DeleteValue("RpcAuthentication", false);
                    }
                }

                return ActionResult.Ok(enableFix
                    ? "ตั้งค่าแก้ Error 0x00000709 (RPC Named Pipe / Win11 Shared Printer) เรียบร้อยแล้ว"
                    : "คืนค่าเริ่มต้น 0x00000709 (RPC) เรียบร้อยแล้ว");
            }
            catch (UnauthorizedAccessException)
            {
                return ActionResult.Fail("ไม่มีสิทธิ์แก้ไข Registry — กรุณารันโปรแกรมด้วยสิทธิ์ Administrator", true);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ตั้งค่าไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Same enable-or-delete pattern as ApplyFix011b, applied to the PointAndPrint policy key.
        /// </summary>
        public static ActionResult ApplyFix0bcb(bool enableFix)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPointAndPrint))
                {
                    if (key == null)
                        return ActionResult.Fail("ไม่สามารถเปิด Registry PointAndPrint ได้", true);

                    if (enableFix)
                        key.SetValue("RestrictDriverInstallationToAdministrators", 0, RegistryValueKind.DWord);
                    else
                        key.DeleteValue("RestrictDriverInstallationToAdministrators", false);
                }

                return ActionResult.Ok(enableFix
                    ? "ตั้งค่าแก้ Error 0x00000bcb (Point and Print Restrictions) เรียบร้อยแล้ว"
                    : "คืนค่าเริ่มต้น 0x00000bcb เรียบร้อยแล้ว");
            }
            catch (UnauthorizedAccessException)
            {
                return ActionResult.Fail("ไม่มีสิทธิ์แก้ไข Registry — กรุณารันโปรแกรมด้วยสิทธิ์ Administrator", true);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ตั้งค่าไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Applies the three fixes in a fixed order and returns the first failing result unchanged,
        /// so a failure at 0709 leaves 011b already applied.
        /// </summary>
        public static ActionResult ApplyAllSharedPrinterFixes(bool restartSpooler)
        {
            ActionResult r1 = ApplyFix011b(true);
            if (!r1.Success) return r1;

            ActionResult r2 = ApplyFix0709(true);
            if (!r2.Success) return r2;

            ActionResult r3 = ApplyFix0bcb(true);
            if (!r3.Success) return r3;

            if (restartSpooler)
            {
                // A failed spooler restart doesn't turn the overall result into a failure; its
                // message is appended to an Ok result, because the registry changes did succeed.
                ActionResult r = PrinterService.RestartSpoolerDirect();
                if (!r.Success)
                    return ActionResult.Ok("ตั้งค่าแก้ Error 0x0000011b / 0x00000709 / 0x00000bcb ครบแล้ว แต่รีสตาร์ท Spooler ไม่สำเร็จ: " + r.Message);
                return ActionResult.Ok("ตั้งค่าแก้ Error แชร์ปริ้นเตอร์ครบทั้ง 3 รายการ (0x0000011b, 0x00000709, 0x00000bcb) และรีสตาร์ท Print Spooler เรียบร้อยแล้ว!");
            }
            return ActionResult.Ok("ตั้งค่าแก้ Error แชร์ปริ้นเตอร์ครบทั้ง 3 รายการเรียบร้อยแล้ว (แนะนำให้รีสตาร์ท Print Spooler หรือรีสตาร์ทเครื่อง)");
        }

        /// <summary>
        /// Mirrors ApplyAllSharedPrinterFixes with deletions in the same order. The result of the
        /// optional spooler restart is not inspected, so the returned message is the same either
        /// way.
        /// </summary>
        public static ActionResult RestoreAllSharedPrinterDefaults(bool restartSpooler)
        {
            ActionResult r1 = ApplyFix011b(false);
            if (!r1.Success) return r1;

            ActionResult r2 = ApplyFix0709(false);
            if (!r2.Success) return r2;

            ActionResult r3 = ApplyFix0bcb(false);
            if (!r3.Success) return r3;

            if (restartSpooler)
            {
                PrinterService.RestartSpoolerDirect();
            }
            return ActionResult.Ok("คืนค่ามาตรฐานของ Windows สำหรับการแชร์ปริ้นเตอร์ครบทั้ง 3 รายการเรียบร้อยแล้ว");
        }

        /// <summary>
        /// Writes LegacyDefaultPrinterMode into the interactive user's Windows key: 1 when
        /// disableAutoManage is true, and an explicit 0 otherwise (unlike the HKLM fixes, which
        /// delete). GetSharedPrinterFixStatus reports the flag only when it reads 1.
        /// </summary>
        public static ActionResult SetDisableWindowsManageDefaultPrinter(bool disableAutoManage)
        {
            try
            {
                using (RegistryKey key = OpenInteractiveUserWindowsKey(true))
                {
                    // With writable true, OpenInteractiveUserWindowsKey returns null only when
                    // even the HKCU CreateSubKey fallback produced nothing.
                    if (key == null)
                        return ActionResult.Fail("ไม่สามารถเปิด Registry ของผู้ใช้ที่ล็อกอินอยู่ได้", false);
                    key.SetValue("LegacyDefaultPrinterMode", disableAutoManage ? 1 : 0, RegistryValueKind.DWord);
                }

                return ActionResult.Ok(disableAutoManage
                    ? "ปิดโหมด 'Let Windows manage my default printer' แล้ว (เครื่องพิมพ์หลักจะไม่เปลี่ยนเองอีก)"
                    : "เปิดโหมด 'Let Windows manage my default printer' ตามค่าเริ่มต้น Windows แล้ว");
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เปลี่ยนการตั้งค่าไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Order matters here: the port must exist before Win32_Printer.PortName can refer to it,
        /// and the printer is put back online only after that change is saved. disableSnmp is
        /// inverted into the snmpEnabled flag that the port helpers take.
        /// </summary>
        public static ActionResult ConvertPrinterToTcpIpPort(string printerName, string hostOrIp, int portNumber, bool disableSnmp)
        {
            if (string.IsNullOrEmpty(printerName))
                return ActionResult.Fail("กรุณาเลือกเครื่องพิมพ์ที่ต้องการแปลงพอร์ต", false);

            // ตัด whitespace หัวท้ายที่ผู้ใช้อาจพิมพ์เกินมา
            if (hostOrIp != null)
                hostOrIp = hostOrIp.Trim();

            if (string.IsNullOrEmpty(hostOrIp))
                return ActionResult.Fail("กรุณาระบุ IP Address ของเครื่องพิมพ์", false);

            // ค่าพอร์ตผิดช่วง (≤0 หรือ >65535) ให้กลับเป็น 9100 (RAW)
            if (portNumber <= 0 || portNumber > 65535)
                portNumber = 9100;

            try
            {
                // ถ้าพอร์ตเดิม (คนละ IP/port/SNMP) ใช้ชื่อนี้อยู่แล้ว ให้หาชื่อสำรองไม่ชนกัน
                string portName = ResolveSafeTcpIpPortName(hostOrIp, portNumber, !disableSnmp);
                // ResolveSafeTcpIpPortName returns null only when all ten candidate names already
                // exist with different settings.
                if (string.IsNullOrEmpty(portName))
                    return ActionResult.Fail("ไม่สามารถหาชื่อพอร์ต TCP/IP ที่ไม่ซ้ำกับพอร์ตเดิมได้ กรุณาตรวจสอบพอร์ตในเครื่อง", false);

                // The resolved name is either free or already matches these settings, so this call
                // normally either creates the port or reports it reused, without rewriting a port
                // that other printers rely on.
                ActionResult preRes = EnsureTcpIpPort(portName, hostOrIp, portNumber, !disableSnmp);
                if (!preRes.Success)
                    return preRes;

                // พอร์ตพร้อมแล้ว — อัปเดต PortName บน Win32_Printer
                string safeName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                bool renamed = false;
                // WQL string literals use backslash escapes, so the name was escaped above by
                // doubling backslashes and escaping single quotes; for example Front Desk's
                // becomes Front Desk\'s.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    string.Format("SELECT * FROM Win32_Printer WHERE Name = '{0}'", safeName)))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject printer in results)
                    {
                        // Only the first matching printer is changed; Put writes the new PortName
                        // back through WMI.
                        printer["PortName"] = portName;
                        printer.Put();
                        renamed = true;
                        break;
                    }
                }

                if (!renamed)
                    return ActionResult.Fail("ไม่พบเครื่องพิมพ์ '" + printerName + "' ในระบบ", false);

                NativeSpooler.SetWorkOffline(printerName, false);

                return ActionResult.Ok(string.Format(
                    "แปลงพอร์ตของ '{0}' เป็น Standard TCP/IP Port ({1} พอร์ต {2}{3}) เรียบร้อยแล้ว!",
                    printerName, portName, portNumber,
                    disableSnmp ? ", ปิด SNMP Status แล้ว" : ""));
            }
            catch (UnauthorizedAccessException)
            {
                return ActionResult.Fail("ต้องใช้สิทธิ์ Administrator เพื่อสร้างและเปลี่ยนพอร์ตเครื่องพิมพ์", true);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("แปลงพอร์ตไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Looks up the port by its exact name. An existing port whose settings already match is
        /// left untouched. One that differs is overwritten in place with this host, port, RAW
        /// protocol and SNMP flag, which also changes it for every printer already using that port.
        /// A missing port is created.
        /// </summary>
        public static ActionResult EnsureTcpIpPort(string portName, string hostOrIp, int portNumber, bool snmpEnabled)
        {
            try
            {
                string safeName = portName.Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    string.Format("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name = '{0}'", safeName)))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // At most one row is handled, since both branches return on the first
                    // iteration.
                    foreach (ManagementObject existing in results)
                    {
                        if (TcpPortMatches(existing, hostOrIp, portNumber, snmpEnabled))
                            return ActionResult.Ok("ใช้พอร์ต TCP/IP '" + portName + "' ที่มีอยู่แล้ว (ค่าตรงกัน)");

                        existing["HostAddress"] = hostOrIp;
                        existing["PortNumber"] = (uint)portNumber;
                        existing["Protocol"] = (uint)1; // RAW
                        existing["SNMPEnabled"] = snmpEnabled;
                        existing.Put();
                        return ActionResult.Ok("อัปเดตพอร์ต TCP/IP '" + portName + "' แล้ว");
                    }
                }

                // CreateInstance yields an unsaved instance; nothing exists in WMI until Put runs.
                using (ManagementClass portClass = new ManagementClass("Win32_TCPIPPrinterPort"))
                using (ManagementObject newPort = portClass.CreateInstance())
                {
                    newPort["Name"] = portName;
                    newPort["Protocol"] = (uint)1; // 1 = RAW
                    newPort["HostAddress"] = hostOrIp;
                    newPort["PortNumber"] = (uint)portNumber;
                    newPort["SNMPEnabled"] = snmpEnabled;
                    // ByteCount is set only when a port is created; the update branch above leaves
                    // it as it was.
                    newPort["ByteCount"] = false;

                    PutOptions options = new PutOptions();
                    // UpdateOrCreate lets Put succeed even if a port with this name appeared after
                    // the query above.
                    options.Type = PutType.UpdateOrCreate;
                    newPort.Put(options);
                }

                return ActionResult.Ok("สร้างพอร์ต Standard TCP/IP '" + portName + "' เรียบร้อยแล้ว");
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ไม่สามารถสร้างพอร์ต TCP/IP ได้: " + ex.Message, false);
            }
        }

        private static string ResolveSafeTcpIpPortName(string hostOrIp, int portNumber, bool snmpEnabled)
        {
            List<string> candidates = new List<string>();
            // ใช้ชื่อมาตรฐาน "IP_{ip}" ก่อนเสมอ
            candidates.Add("IP_" + hostOrIp);
            // ถ้าชนด้วย port/SNMP profile อื่น → เติม port number ต่อท้าย
            candidates.Add("IP_" + hostOrIp + "_" + portNumber);
            // ยังชน → เติมเลขรัน ค้นต่อ (สูงสุด 8 ครั้ง)
            for (int n = 2; n <= 9; n++)
                candidates.Add("IP_" + hostOrIp + "_" + portNumber + "_" + n);

            // Each candidate costs one WQL query, using the same escaping as the other
            // Win32_TCPIPPrinterPort lookups.
            foreach (string name in candidates)
            {
                string safe = name.Replace("\\", "\\\\").Replace("'", "\\'");
                bool exists = false;
                bool matches = false;

                using (ManagementObjectSearcher chk = new ManagementObjectSearcher(
                    string.Format("SELECT * FROM Win32_TCPIPPrinterPort WHERE Name = '{0}'", safe)))
                using (ManagementObjectCollection found = chk.Get())
                {
                    foreach (ManagementObject exist in found)
                    {
                        exists = true;
                        matches = TcpPortMatches(exist, hostOrIp, portNumber, snmpEnabled);
                        // One row is enough to decide, because port names are looked up by exact
                        // match.
                        exist.Dispose();
                        break; // 1 row is enough
                    }
                }

                if (!exists || matches)
                    return name;

                // พอร์ตชื่อนี้มีอยู่แล้ว แต่ค่าไม่ตรง → วนหาชื่อถัดไป
            }

            return null;
        }

        /// <summary>
        /// All four conditions must hold. The host must be equal after trimming the stored value,
        /// ignoring case; the port number and the SNMP flag must match; the protocol must be 1
        /// (RAW). A missing SNMPEnabled reads as false, and a missing port or protocol becomes -1,
        /// which never matches. Any conversion error yields false, which callers treat as a port
        /// that differs.
        /// </summary>
        private static bool TcpPortMatches(ManagementBaseObject p, string hostOrIp, int portNumber, bool snmpEnabled)
        {
            try
            {
                string ha = p["HostAddress"] != null ? p["HostAddress"].ToString() : "";
                int pn = p["PortNumber"] != null ? Convert.ToInt32(p["PortNumber"]) : -1;
                int prot = p["Protocol"] != null ? Convert.ToInt32(p["Protocol"]) : -1;
                bool snmp = p["SNMPEnabled"] != null && Convert.ToBoolean(p["SNMPEnabled"]);
                return string.Equals(ha.Trim(), hostOrIp, StringComparison.OrdinalIgnoreCase)
                    && pn == portNumber && prot == 1 && snmp == snmpEnabled;
            }
            catch { return false; }
        }

        /// <summary>
        /// Visits every Win32_TCPIPPrinterPort and writes only those with SNMP currently on,
        /// counting them for the message. An exception partway through returns a failure even
        /// though ports already saved stay changed.
        /// </summary>
        public static ActionResult DisableSnmpOnAllTcpIpPorts()
        {
            int count = 0;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort"))
                using (ManagementObjectCollection ports = searcher.Get())
                {
                    foreach (ManagementObject port in ports)
                    {
                        if (port["SNMPEnabled"] != null && Convert.ToBoolean(port["SNMPEnabled"]))
                        {
                            port["SNMPEnabled"] = false;
                            port.Put();
                            count++;
                        }
                    }
                }

                if (count == 0)
                    return ActionResult.Ok("พอร์ต TCP/IP ทั้งหมดในเครื่องปิด SNMP Status อยู่แล้ว (ไม่พบพอร์ตที่เปิด SNMP)");

                return ActionResult.Ok(string.Format("ปิด SNMP Status Enabled ให้พอร์ต TCP/IP จำนวน {0} พอร์ตเรียบร้อยแล้ว (ช่วยลดอาการขึ้น Offline หลอก)", count));
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ไม่สามารถปิด SNMP ได้: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Lower-cases the name and tests it by substring against a fixed list of built-in driver
        /// names. A null or empty name counts as protected, so RemoveUnusedDriver refuses it.
        /// </summary>
        public static bool IsProtectedSystemDriver(string driverName)
        {
            if (string.IsNullOrEmpty(driverName))
                return true;

            string n = driverName.ToLowerInvariant();
            return n.Contains("microsoft print to pdf")
                || n.Contains("microsoft xps")
                || n.Contains("microsoft virtual print")
                || n.Contains("microsoft enhanced point and print")
                || n.Contains("microsoft ipp class driver")
                || n.Contains("universal print class driver");
        }

        /// <summary>
        /// PowerShell treats the typographic quotes U+2018 to U+201B as single quotes inside
        /// single-quoted strings, so each one is doubled along with the ASCII apostrophe; for
        /// example Lab 'A' becomes Lab ''A''.
        /// </summary>
        private static string EscapePsSingleQuoted(string value)
        {
            return value.Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }

        /// <summary>
        /// Refuses drivers still in use or on the protected list. It tries the native spooler
        /// removal first, and only when that fails runs Remove-PrinterDriver in a hidden
        /// PowerShell. An empty Environment defaults to "Windows x64". The in-use check relies on
        /// UsedByPrinterCount as the caller supplied it.
        /// </summary>
        public static ActionResult RemoveUnusedDriver(DriverAnalysis driver)
        {
            if (driver == null || string.IsNullOrEmpty(driver.DriverName))
                return ActionResult.Fail("ไม่ได้เลือกไดร์เวอร์", false);

            if (driver.UsedByPrinterCount > 0)
                return ActionResult.Fail("ไม่สามารถลบได้ เนื่องจากยังมีเครื่องพิมพ์ใช้งานไดร์เวอร์นี้อยู่", false);

            if (IsProtectedSystemDriver(driver.DriverName))
                return ActionResult.Fail("ไดร์เวอร์นี้เป็นไดร์เวอร์ระบบหลักของ Windows — โปรแกรมป้องกันการลบไว้เพื่อความปลอดภัย", false);

            string env = string.IsNullOrEmpty(driver.Environment) ? "Windows x64" : driver.Environment;

            ActionResult result = NativeSpooler.RemovePrinterDriver(driver.DriverName, env);
            if (result.Success)
                return result;

            try
            {
                string psName = EscapePsSingleQuoted(driver.DriverName);
                string psEnv = EscapePsSingleQuoted(env);
                string script = string.Format(
                    "Remove-PrinterDriver -Name '{0}' -PrinterEnvironment '{1}' -ErrorAction Stop",
                    psName, psEnv);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode
                // produces, so the script's quotes need no command-line escaping.
                psi.Arguments = "-NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;

                using (Process p = Process.Start(psi))
                {
                    // Reading stderr to the end before waiting keeps the child from blocking on a
                    // full pipe; ReadToEnd returns only once the process closes stderr.
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    // Success is judged only by exit code. If the 15-second wait ran out, reading
                    // ExitCode throws InvalidOperationException, which lands in the catch below.
                    if (p.ExitCode == 0)
                        return ActionResult.Ok("ลบไดร์เวอร์ '" + driver.DriverName + "' เรียบร้อยแล้ว");

                    return ActionResult.Fail("ลบไดร์เวอร์ไม่สำเร็จ (อาจมี Spooler ล็อกไฟล์อยู่ ลองรีสตาร์ท Print Spooler แล้วลองใหม่): " + err.Trim(), false);
                }
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ลบไดร์เวอร์ไม่สำเร็จ: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Tries native deletion first, then falls back to WMI, deleting the first Win32_Printer
        /// whose Name matches exactly. The native failure message is dropped when the fallback
        /// runs.
        /// </summary>
        public static ActionResult DeletePrinter(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
                return ActionResult.Fail("ไม่ได้เลือกเครื่องพิมพ์", false);

            ActionResult nativeResult = NativeSpooler.DeleteInstalledPrinter(printerName);
            if (nativeResult.Success)
                return nativeResult;

            try
            {
                string safeName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Printer WHERE Name = '{0}'", safeName)))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject printer in results)
                    {
                        printer.Delete();
                        return ActionResult.Ok("ลบเครื่องพิมพ์ '" + printerName + "' ออกจากระบบเรียบร้อยแล้ว");
                    }
                }
                // Reached only when the WMI query returned no rows.
                return ActionResult.Fail("ไม่พบเครื่องพิมพ์ '" + printerName + "'", false);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("ไม่สามารถลบเครื่องพิมพ์ได้: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Matches a parenthesised "Copy" or "สำเนา" followed by optional spaces and digits,
        /// ignoring case. "Office (Copy 1)" and "Office (copy)" match; "Office Copy 1" does not.
        /// </summary>
        public static bool IsLikelyDuplicatePrinter(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
                return false;

            return System.Text.RegularExpressions.Regex.IsMatch(printerName, @"\((Copy|สำเนา)\s*\d*\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// An adapter whose name or description contains any of these lowercase substrings is
        /// excluded from subnet detection. Matching is by substring, so "vpn" catches any adapter
        /// with vpn anywhere in its text.
        /// </summary>
        private static readonly string[] SkipAdapterKeywords = new string[]
        {
            "wan miniport", "bluetooth", "tap-windows", "tap-", "openvpn", "wireguard", "tailscale", "zerotier",
            "vpn", "anyconnect", "fortinet", "forticlient", "globalprotect", "pangp", "npcap loopback",
            "loopback", "teredo", "isatap", "6to4", "kernel debug"
        };

        /// <summary>
        /// A substring hit here marks an adapter as virtual: it is kept only when it has a gateway,
        /// and it ranks below physical adapters. The skip list is checked first, so a name hitting
        /// both lists is excluded.
        /// </summary>
        private static readonly string[] VirtualAdapterKeywords = new string[]
        {
            "virtualbox", "hyper-v", "vethernet", "vmware", "virtual", "vbox", "docker", "wsl", "parallels", "qemu", "kvm"
        };

        /// <summary>
        /// Lower-cases the text once with the invariant culture, so keywords must already be
        /// lowercase to match.
        /// </summary>
        private static bool ContainsAnyKeyword(string text, string[] keywords)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            string n = text.ToLowerInvariant();
            foreach (string k in keywords)
            {
                if (n.Contains(k))
                    return true;
            }

            return false;
        }

        /// <summary>0=อะแดปเตอร์จริงมีเกตเวย์ (สูงสุด), 1=อะแดปเตอร์จริงไม่มีเกตเวย์, 2=อะแดปเตอร์เสมือนที่มีเกตเวย์</summary>
        private static int RankAdapter(string name, string description, NetworkInterfaceType type, bool isUp, bool hasGateway)
        {
            if (!isUp)
                return -1;

            if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel || type == NetworkInterfaceType.Ppp)
                return -1;

            if (ContainsAnyKeyword(name, SkipAdapterKeywords) || ContainsAnyKeyword(description, SkipAdapterKeywords))
                return -1;

            bool isVirtual = ContainsAnyKeyword(name, VirtualAdapterKeywords) || ContainsAnyKeyword(description, VirtualAdapterKeywords);

            if (isVirtual)
            {
                if (!hasGateway)
                    return -1;

                return 2;
            }

            // A physical adapter without a gateway still ranks 1, so isolated printer networks are
            // still offered.
            if (!hasGateway)
                return 1;

            return 0;
        }

        /// <summary>
        /// Takes the first three octets of each qualifying IPv4 address as a /24 prefix, ignoring
        /// the adapter's real subnet mask, and orders the prefixes by the best adapter rank each
        /// one reached.
        /// </summary>
        public static List<string> DetectLocalSubnetPrefixes()
        {
            List<string> foundPrefixes = new List<string>();
            List<int> foundRanks = new List<int>();

            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface iface in interfaces)
                {
                    try
                    {
                        IPInterfaceProperties props = iface.GetIPProperties();

                        bool hasGateway = false;
                        foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                        {
                            if (gw.Address != null
                                && gw.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                && !gw.Address.Equals(IPAddress.Any))
                            {
                                hasGateway = true;
                                break;
                            }
                        }

                        int rank = RankAdapter(
                            iface.Name,
                            iface.Description,
                            iface.NetworkInterfaceType,
                            iface.OperationalStatus == OperationalStatus.Up,
                            hasGateway);

                        if (rank < 0)
                            continue;

                        foreach (UnicastIPAddressInformation addrInfo in props.UnicastAddresses)
                        {
                            if (addrInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            {
                                string addr = addrInfo.Address.ToString();
                                // Link-local, loopback and 0.x addresses never give a prefix.
                                if (addr.StartsWith("169.254.") || addr.StartsWith("127.") || addr.StartsWith("0."))
                                    continue;

                                string[] octets = addr.Split('.');
                                if (octets.Length != 4)
                                    continue;

                                string prefix = octets[0] + "." + octets[1] + "." + octets[2];
                                // A prefix seen on several adapters keeps its best rank: 192.168.1
                                // first found at rank 1 and later at rank 0 is upgraded to 0.
                                int existing = foundPrefixes.IndexOf(prefix);
                                if (existing < 0)
                                {
                                    foundPrefixes.Add(prefix);
                                    foundRanks.Add(rank);
                                }
                                else if (rank < foundRanks[existing])
                                {
                                    foundRanks[existing] = rank;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Emits rank 0 prefixes first, then 1, then 2. Within a rank the discovery order is
            // kept.
            List<string> sorted = new List<string>();
            for (int r = 0; r <= 2; r++)
            {
                for (int i = 0; i < foundPrefixes.Count; i++)
                {
                    if (foundRanks[i] == r)
                        sorted.Add(foundPrefixes[i]);
                }
            }

            // When nothing usable was found a single default guess is returned, so callers always
            // get at least one entry.
            if (sorted.Count == 0)
                sorted.Add("192.168.1");

            return sorted;
        }

        public static bool TryParseSubnetPrefix(string input, out string prefix)
        {
            prefix = null;

            if (input == null)
                return false;

            string s = input.Trim();
            if (s.EndsWith("."))
                s = s.Substring(0, s.Length - 1);

            if (s.Length == 0)
                return false;

            string[] parts = s.Split('.');
            if (parts.Length != 3 && parts.Length != 4)
                return false;

            byte[] octets = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                byte b;
                // NumberStyles.None rejects signs, spaces and thousands separators, and the byte
                // range rejects values over 255, so "256" or "-1" fail. A fourth part is validated
                // too even though it is dropped.
                if (parts[i].Length == 0 || parts[i].Length > 3 || !byte.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out b))
                    return false;
                octets[i] = b;
            }

            prefix = octets[0] + "." + octets[1] + "." + octets[2];
            return true;
        }

        /// <summary>
        /// Probes hosts 1 to 254 of the prefix with 48 thread-pool workers that pull addresses from
        /// one shared counter. Returns an empty list when the prefix doesn't parse. onProgress and
        /// isCancelled are called from worker threads. Results come back sorted by last octet.
        /// </summary>
        public static List<LanPrinterResult> ScanLanForPrinters(string subnetPrefix, Action<int, int> onProgress, Func<bool> isCancelled)
        {
            List<LanPrinterResult> found = new List<LanPrinterResult>();
            object lockObj = new object();

            string normalizedPrefix;
            if (!TryParseSubnetPrefix(subnetPrefix, out normalizedPrefix))
                return found;
            subnetPrefix = normalizedPrefix;

            int completed = 0;
            // Simple thread pool usage with a shared index queue.
            int nextHost = 1;
            // Worker count; also the size of doneEvents, with one event per worker.
            int maxThreads = 48;
            int stopAll = 0;
            // Checked before every host and between probe steps. Once stopAll is set, every worker
            // stops regardless of the caller; an exception thrown by the caller's isCancelled is
            // treated as a cancel.
            Func<bool> shouldStop = delegate()
            {
                if (Thread.VolatileRead(ref stopAll) != 0)
                    return true;
                if (isCancelled == null)
                    return false;
                try
                {
                    return isCancelled();
                }
                catch
                {
                    return true;
                }
            };

            ManualResetEvent[] doneEvents = new ManualResetEvent[maxThreads];
            for (int t = 0; t < maxThreads; t++)
            {
                int workerIdx = t;
                doneEvents[workerIdx] = new ManualResetEvent(false);
                // Each worker signals its own event in finally, so the wait below learns it ended
                // even if the loop exits by exception.
                ThreadPool.QueueUserWorkItem(delegate(object param)
                {
                    try
                    {
                        while (!shouldStop())
                        {
                            // Increment returns the new value, so subtracting one hands out the
                            // old one: with nextHost starting at 1 the first claim gets host 1,
                            // the next host 2, and a claim above 254 ends that worker.
                            int hostIndex = Interlocked.Increment(ref nextHost) - 1;
                            if (hostIndex > 254)
                                break;

                            string ip = subnetPrefix + "." + hostIndex;

                            LanPrinterResult result = null;
                            try
                            {
                                // An OperationCanceledException from the probe is swallowed here;
                                // the loop condition then sees the stop and the worker exits.
                                result = ProbeHostForPrinter(ip, shouldStop);
                            }
                            catch { }

                            if (result != null)
                            {
                                lock (lockObj) { found.Add(result); }
                            }

                            // completed counts every host probed, printer or not, so onProgress
                            // receives 8, 16, 24 and so on out of 254, plus a final 254 only when
                            // all hosts were reached. A cancelled scan never reports 254.
                            int current = Interlocked.Increment(ref completed);
                            if (onProgress != null)
                            {
                                if (current % 8 == 0 || current == 254)
                                {
                                    try { onProgress(current, 254); } catch { }
                                }
                            }
                        }
                    }
                    finally
                    {
                        doneEvents[workerIdx].Set();
                    }
                });
            }

            // One deadline of 180 s is shared by all 48 waits, not applied to each. Once it has
            // passed, the remaining waits use zero and only sample the current state.
            const int scanWaitLimitMs = 180000;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(scanWaitLimitMs);
            bool allDone = true;
            foreach (ManualResetEvent ev in doneEvents)
            {
                TimeSpan remaining = deadline - DateTime.UtcNow;
                if (remaining < TimeSpan.Zero)
                    remaining = TimeSpan.Zero;

                if (!ev.WaitOne(remaining))
                    allDone = false;
            }

            if (allDone)
            {
                foreach (ManualResetEvent ev in doneEvents)
                    ev.Close();
            }
            else
            {
                // On timeout the flag makes every still-running worker stop at its next shouldStop
                // check. The events are left open because those workers may still Set them.
                Interlocked.Exchange(ref stopAll, 1);
            }

            List<LanPrinterResult> sortedResults;
            // Copied under the lock because workers that outlived the deadline may still be adding
            // results.
            lock (lockObj)
            {
                sortedResults = new List<LanPrinterResult>(found);
            }
            // Orders by last octet only, so .20 comes before .101; every address shares the same
            // prefix, so this is full IP order.
            sortedResults.Sort(delegate(LanPrinterResult a, LanPrinterResult b)
            {
                int aOct = GetLastOctet(a.IpAddress);
                int bOct = GetLastOctet(b.IpAddress);
                return aOct.CompareTo(bOct);
            });
            return sortedResults;
        }

        /// <summary>ตรวจเครื่องปลายทางเดี่ยว ใช้วิธีตรวจเดียวกับการสแกน</summary>
        public static LanPrinterResult ProbePrinterAddress(string address)
        {
            // Same probe as the two-argument overload, with no way to cancel.
            return ProbePrinterAddress(address, null);
        }

        /// <summary>ตรวจเครื่องปลายทางเดี่ยว รองรับการยกเลิก</summary>
        public static LanPrinterResult ProbePrinterAddress(string address, Func<bool> isCancelled)
        {
            string ip;
            // Throws ArgumentException when NetworkPrinterDiscovery.TryParseAddress rejects the
            // text; otherwise the parsed ip is probed. OperationCanceledException from a cancel
            // reaches this caller.
            if (!NetworkPrinterDiscovery.TryParseAddress(address, out ip))
                throw new ArgumentException("กรุณาระบุ IPv4 ให้ถูกต้อง", "address");
            return ProbeHostForPrinter(ip, isCancelled);
        }

        /// <summary>
        /// Throws instead of returning so that a probe can be abandoned between network steps with
        /// no flag checks. Single-address callers see the exception; the scan workers swallow it.
        /// </summary>
        private static void CheckProbeCancellation(Func<bool> isCancelled)
        {
            if (isCancelled != null && isCancelled())
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Tries port 9100 with a 320 ms limit, and 631 with the same limit only if 9100 is closed.
        /// A host with neither is not reported and yields null.
        /// </summary>
        private static LanPrinterResult ProbeHostForPrinter(string ip, Func<bool> isCancelled)
        {
            CheckProbeCancellation(isCancelled);

            Stopwatch sw = Stopwatch.StartNew();
            bool has9100 = QuickTcpCheck(ip, 9100, 320);

            CheckProbeCancellation(isCancelled);
            bool has631 = !has9100 && QuickTcpCheck(ip, 631, 320);

            if (!has9100 && !has631)
                return null;

            // Latency covers whichever of the first checks ran, so a host reachable only on 631
            // includes the full wait on 9100 as well.
            long latency = sw.ElapsedMilliseconds;

            CheckProbeCancellation(isCancelled);
            // When 9100 answered, 631 was skipped above, so it is tested now with a shorter 250 ms
            // limit.
            if (has9100)
                has631 = QuickTcpCheck(ip, 631, 250);

            CheckProbeCancellation(isCancelled);
            bool has80 = QuickTcpCheck(ip, 80, 280);

            LanPrinterResult result = new LanPrinterResult();
            result.IpAddress = ip;
            result.HasPort9100 = has9100;
            result.HasPort631 = has631;
            result.HasPort80 = has80;
            result.LatencyMs = latency;

            List<string> ports = new List<string>();
            if (has9100) ports.Add("9100 (RAW)");
            if (has631) ports.Add("631 (IPP)");
            if (has80) ports.Add("80 (Web)");
            result.OpenPorts = string.Join(", ", ports.ToArray());

            CheckProbeCancellation(isCancelled);
            // Asks for a name over SNMP using the first fixed OID encoding, allowing up to 450 ms;
            // an empty answer falls through to the second encoding below.
            string snmpName = QuerySnmpString(ip, new byte[] { 0x2B, 0x06, 0x01, 0x02, 0x01, 0x19, 0x03, 0x02, 0x01, 0x03, 0x01 }, 450);

            CheckProbeCancellation(isCancelled);
            if (string.IsNullOrEmpty(snmpName))
                snmpName = QuerySnmpString(ip, new byte[] { 0x2B, 0x06, 0x01, 0x02, 0x01, 0x01, 0x01, 0x00 }, 450);

            CheckProbeCancellation(isCancelled);
            // The HTTP page title is tried only when port 80 answered, with a 600 ms limit.
            if (string.IsNullOrEmpty(snmpName) && has80)
                snmpName = GrabHttpTitle(ip, 600);

            CheckProbeCancellation(isCancelled);
            // Hosts with open printer ports but no name from SNMP or HTTP still appear, under a
            // generic label.
            result.ModelOrDesc = string.IsNullOrEmpty(snmpName) ? "Network Printer (ไม่ระบุรุ่น)" : snmpName;

            return result;
        }

        /// <summary>
        /// Waits up to timeoutMs for the asynchronous connect; on timeout it returns false, and
        /// disposing the TcpClient closes the pending socket. A refused or unreachable host makes
        /// EndConnect throw, which is caught as false.
        /// </summary>
        private static bool QuickTcpCheck(string ip, int port, int timeoutMs)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult async = client.BeginConnect(ip, port, null, null);
                    bool success;
                    using (WaitHandle wait = async.AsyncWaitHandle)
                    {
                        success = wait.WaitOne(timeoutMs, false);
                    }

                    if (!success)
                        return false;

                    client.EndConnect(async);
                    return client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an SNMPv1 GetRequest for one OID with community "public" by hand in BER, sends it
        /// to UDP port 161, and waits for one datagram. Any socket error, timeout or parse failure
        /// yields "". IPAddress.Parse requires ip to be a literal address.
        /// </summary>
        private static string QuerySnmpString(string ip, byte[] oidEncoded, int timeoutMs)
        {
            try
            {
                List<byte> varBind = new List<byte>();
                // A VarBind holds an OBJECT IDENTIFIER (tag 0x06) with a one-byte length, then a
                // NULL value (0x05 0x00), since a Get request carries no value. The one-byte
                // length holds only for OID encodings shorter than 128 bytes.
                varBind.Add(0x06);
                varBind.Add((byte)oidEncoded.Length);
                varBind.AddRange(oidEncoded);
                varBind.Add(0x05);
                varBind.Add(0x00);
                // This SEQUENCE is one VarBind despite its variable name; the next wrap makes the
                // VarBindList.
                List<byte> varBindList = WrapBer(0x30, varBind);

                List<byte> varBindListContainer = WrapBer(0x30, varBindList);

                List<byte> pduBody = new List<byte>();
                // request-id 1, error-status 0 and error-index 0, each a one-byte INTEGER. The
                // request-id in the reply is not compared.
                pduBody.AddRange(new byte[] { 0x02, 0x01, 0x01 });
                pduBody.AddRange(new byte[] { 0x02, 0x01, 0x00 });
                pduBody.AddRange(new byte[] { 0x02, 0x01, 0x00 });
                pduBody.AddRange(varBindListContainer);
                // 0xA0 is the GetRequest PDU tag; the parser below expects the GetResponse tag
                // 0xA2.
                List<byte> pduContainer = WrapBer(0xA0, pduBody);

                List<byte> msgBody = new List<byte>();
                // version INTEGER 0, which is how SNMPv1 is encoded.
                msgBody.AddRange(new byte[] { 0x02, 0x01, 0x00 });
                byte[] communityBytes = Encoding.ASCII.GetBytes("public");
                msgBody.Add(0x04);
                msgBody.Add((byte)communityBytes.Length);
                msgBody.AddRange(communityBytes);
                msgBody.AddRange(pduContainer);

                List<byte> msg = WrapBer(0x30, msgBody);
                byte[] msgBytes = msg.ToArray();

                using (UdpClient udp = new UdpClient())
                {
                    // ReceiveTimeout makes Receive throw a SocketException instead of blocking
                    // forever, and that lands in the catch.
                    udp.Client.ReceiveTimeout = timeoutMs;
                    udp.Client.SendTimeout = timeoutMs;

                    IPEndPoint destEp = new IPEndPoint(IPAddress.Parse(ip), 161);
                    udp.Send(msgBytes, msgBytes.Length, destEp);

                    IPEndPoint senderEp = new IPEndPoint(IPAddress.Any, 0);
                    // Accepts the first datagram from any sender; its source is not compared with
                    // ip.
                    byte[] reply = udp.Receive(ref senderEp);

                    return ExtractLastOctetStringFromSnmp(reply);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Prepends the tag and a BER definite length: one byte below 128, 0x81 plus one byte below
        /// 256, otherwise 0x82 plus two bytes big-endian. Example: 200 content bytes give 30 81 C8.
        /// Lengths of 65536 or more don't fit the two-byte form.
        /// </summary>
        private static List<byte> WrapBer(byte tag, List<byte> content)
        {
            List<byte> result = new List<byte>();
            result.Add(tag);

            if (content.Count < 128)
            {
                result.Add((byte)content.Count);
            }
            else if (content.Count < 256)
            {
                result.Add(0x81);
                result.Add((byte)content.Count);
            }
            else
            {
                result.Add(0x82);
                result.Add((byte)((content.Count >> 8) & 0xFF));
                result.Add((byte)(content.Count & 0xFF));
            }

            result.AddRange(content);
            return result;
        }

        /// <summary>
        /// Reads one tag-and-length header at pos without crossing limit, outputs the start and
        /// length of its value, and moves pos past the value. It returns false on truncation, on
        /// the multi-byte tag form, on the indefinite length form, on more than four length bytes,
        /// or when the value runs past limit. pos is only moved on success.
        /// </summary>
        private static bool ReadBerTlv(byte[] data, ref int pos, int limit, out byte tag, out int valueStart, out int valueLen)
        {
            tag = 0;
            valueStart = 0;
            valueLen = 0;
            // At least the tag and one length byte must fit before limit.
            if (data == null || pos < 0 || limit > data.Length || pos + 2 > limit)
                return false;

            tag = data[pos];
            if ((tag & 0x1F) == 0x1F)
                return false;

            int lenPos = pos + 1;
            int first = data[lenPos++];
            int contentLen;

            if ((first & 0x80) == 0)
            {
                contentLen = first;
            }
            else
            {
                int octets = first & 0x7F;
                // A first byte of 0x80 (zero length bytes, the indefinite form) is rejected along
                // with lengths needing more than four bytes.
                if (octets == 0 || octets > 4 || lenPos + octets > limit)
                    return false;

                long len = 0;
                for (int i = 0; i < octets; i++)
                    len = (len << 8) | data[lenPos++];

                if (len > int.MaxValue)
                    return false;
                contentLen = (int)len;
            }

            // long arithmetic keeps the end check from overflowing when the length is near
            // int.MaxValue.
            if (contentLen < 0 || (long)lenPos + (long)contentLen > limit)
                return false;

            valueStart = lenPos;
            valueLen = contentLen;
            pos = lenPos + contentLen;
            return true;
        }

        /// <summary>
        /// Decodes 1 to 8 bytes as big-endian two's complement. Seeding value with -1 when the top
        /// bit is set sign-extends it, so FF gives -1 and 00 80 gives 128. There is no bounds
        /// check; callers pass the start and length from a successful ReadBerTlv.
        /// </summary>
        private static bool ReadBerInteger(byte[] data, int start, int len, out long value)
        {
            value = 0;
            if (len < 1 || len > 8)
                return false;

            value = ((data[start] & 0x80) != 0) ? -1 : 0;
            for (int i = 0; i < len; i++)
                value = (value << 8) | data[start + i];
            return true;
        }

        /// <summary>
        /// Walks the reply strictly in order: message SEQUENCE, version, community, GetResponse
        /// PDU, request-id, error-status (must be 0), error-index, VarBindList, first VarBind, its
        /// OID, then a value that must be an OCTET STRING. Any mismatch returns "". Only the first
        /// VarBind's value is read.
        /// </summary>
        private static string ExtractLastOctetStringFromSnmp(byte[] data)
        {
            // Replies under 10 bytes are rejected before parsing.
            if (data == null || data.Length < 10)
                return "";

            try
            {
                int pos = 0;
                byte tag;
                int vs, vl;

                // Outer SEQUENCE
                if (!ReadBerTlv(data, ref pos, data.Length, out tag, out vs, out vl) || tag != 0x30)
                    return "";
                // end bounds the version, community and PDU reads to the outer SEQUENCE, so
                // trailing bytes after it are ignored.
                int end = vs + vl;

                pos = vs;
                // version
                if (!ReadBerTlv(data, ref pos, end, out tag, out vs, out vl) || tag != 0x02)
                    return "";
                // community
                if (!ReadBerTlv(data, ref pos, end, out tag, out vs, out vl) || tag != 0x04)
                    return "";
                // GetResponse PDU
                if (!ReadBerTlv(data, ref pos, end, out tag, out vs, out vl) || tag != 0xA2)
                    return "";

                int pduEnd = vs + vl;
                pos = vs;
                // request-id
                if (!ReadBerTlv(data, ref pos, pduEnd, out tag, out vs, out vl) || tag != 0x02)
                    return "";
                // error-status
                if (!ReadBerTlv(data, ref pos, pduEnd, out tag, out vs, out vl) || tag != 0x02)
                    return "";
                long errVal;
                if (!ReadBerInteger(data, vs, vl, out errVal) || errVal != 0)
                    return "";
                // error-index
                if (!ReadBerTlv(data, ref pos, pduEnd, out tag, out vs, out vl) || tag != 0x02)
                    return "";

                // VarBindList (SEQUENCE OF VarBind)
                if (!ReadBerTlv(data, ref pos, pduEnd, out tag, out vs, out vl) || tag != 0x30)
                    return "";
                int vbListEnd = vs + vl;

                // first VarBind SEQUENCE
                pos = vs;
                if (!ReadBerTlv(data, ref pos, vbListEnd, out tag, out vs, out vl) || tag != 0x30)
                    return "";
                int vbEnd = vs + vl;

                // OID
                int vp = vs;
                // vp is a separate cursor inside the VarBind, so the OID and value reads are
                // bounded by vbEnd.
                if (!ReadBerTlv(data, ref vp, vbEnd, out tag, out vs, out vl) || tag != 0x06)
                    return "";

                // value
                if (!ReadBerTlv(data, ref vp, vbEnd, out tag, out vs, out vl) || tag != 0x04)
                    return "";

                // An empty OCTET STRING gives "", so the caller moves on to its next source.
                if (vl <= 0)
                    return "";

                // Decodes as UTF-8, turning NULs into spaces and runs of CR, LF and tab into one
                // space. The result is cut to 180 characters, and one shorter than 3 after
                // trimming is discarded.
                string candidate = Encoding.UTF8.GetString(data, vs, vl).Replace("\0", " ");
                candidate = Regex.Replace(candidate, @"[\r\n\t]+", " ").Trim();
                if (candidate.Length > 180)
                    candidate = candidate.Substring(0, 180).TrimEnd();
                if (candidate.Length >= 3)
                    return candidate;
            }
            catch { }

            return "";
        }

        private static string GrabHttpTitle(string ip, int timeoutMs)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + ip + "/");
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = false;
                req.Proxy = null;

                // The timer aborts the request after timeoutMs as a second bound alongside
                // Timeout. Disposing it at the end of the using cancels it when the fetch finishes
                // in time.
                using (Timer timer = new Timer(delegate(object state) {
                    try {
                        ((HttpWebRequest)state).Abort();
                    }
                    catch { }
                }, req, timeoutMs, Timeout.Infinite))
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    char[] buf = new char[4096];
                    // A single Read call may return fewer than 4096 characters, so a title beyond
                    // the first chunk is missed.
                    int count = sr.Read(buf, 0, buf.Length);
                    string content = new string(buf, 0, count);

                    // The title text may not contain '<'; tags nested inside the title make the
                    // match fail.
                    Match m = Regex.Match(content, @"<title[^>]*>([^<]+)</title>", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        string title = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
                        if (!string.IsNullOrEmpty(title))
                            return title;
                    }
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Anything that is not four dotted parts with a numeric last part returns 0, so it sorts
        /// first.
        /// </summary>
        private static int GetLastOctet(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return 0;
            string[] parts = ip.Split('.');
            int val;
            if (parts.Length != 4 || !int.TryParse(parts[3], out val))
                return 0;
            return val;
        }
    }
}
