/*
 * Wraps the Windows print spooler API in winspool.drv so callers can pause, resume or purge a
 * queue, control a single job, switch a printer's work-offline attribute, delete a printer or
 * driver, and read the default printer. Each handle-based operation opens its own handle with
 * OpenPrinter, makes one spooler call and closes the handle in a finally block. No handle or state
 * is shared between calls, so they can run in any order. Failures come back as ActionResult values
 * built from the Win32 last-error code instead of as exceptions, and error 5 is the only case
 * where the boolean passed to ActionResult.Fail is true. DPI awareness and an administrator-role
 * check are separate helpers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace PrinterQueueManager
{
    public static class NativeSpooler
    {
        public const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        public const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
        public const int PRINTER_ACCESS_USE = 0x00000008;
        /// <summary>
        /// Full access combines the standard rights with administer and use, and every handle-based
        /// method below asks for it first.
        /// </summary>
        public const int PRINTER_ALL_ACCESS = STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE;

        /// <summary>
        /// Passed as the command argument of SetPrinter at level 0 by SendPrinterControl.
        /// </summary>
        public const uint PRINTER_CONTROL_PAUSE = 1;
        public const uint PRINTER_CONTROL_RESUME = 2;
        public const uint PRINTER_CONTROL_PURGE = 3;

        /// <summary>
        /// Bits of PRINTER_INFO_2.Attributes; SetWorkOffline reads and changes only WORK_OFFLINE
        /// and keeps the other bits as read.
        /// </summary>
        public const uint PRINTER_ATTRIBUTE_QUEUED = 0x00000001;
        public const uint PRINTER_ATTRIBUTE_DIRECT = 0x00000002;
        public const uint PRINTER_ATTRIBUTE_DEFAULT = 0x00000004;
        public const uint PRINTER_ATTRIBUTE_SHARED = 0x00000008;
        public const uint PRINTER_ATTRIBUTE_NETWORK = 0x00000010;
        public const uint PRINTER_ATTRIBUTE_LOCAL = 0x00000040;
        public const uint PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;

        /// <summary>
        /// Values for the Command argument of SetJob, passed through SendJobControl.
        /// </summary>
        public const int JOB_CONTROL_PAUSE = 1;
        public const int JOB_CONTROL_RESUME = 2;
        public const int JOB_CONTROL_CANCEL = 3;
        public const int JOB_CONTROL_RESTART = 4;
        public const int JOB_CONTROL_DELETE = 5;

        // Job Status bits (PRINT_JOB_STATUS)
        public const uint JOB_STATUS_PAUSED = 0x00000001;
        public const uint JOB_STATUS_ERROR = 0x00000002;
        public const uint JOB_STATUS_DELETING = 0x00000004;
        public const uint JOB_STATUS_SPOOLING = 0x00000008;
        public const uint JOB_STATUS_PRINTING = 0x00000010;
        public const uint JOB_STATUS_OFFLINE = 0x00000020;
        public const uint JOB_STATUS_PAPEROUT = 0x00000040;
        public const uint JOB_STATUS_PRINTED = 0x00000080;
        public const uint JOB_STATUS_DELETED = 0x00000100;
        public const uint JOB_STATUS_BLOCKED_DEVQ = 0x00000200;
        public const uint JOB_STATUS_USER_INTERVENTION = 0x00000400;
        public const uint JOB_STATUS_RESTART = 0x00000800;

        /// <summary>
        /// Flag for DeletePrinterDriverEx in RemovePrinterDriver.
        /// </summary>
        public const uint DPD_DELETE_UNUSED_FILES = 1;

        /// <summary>
        /// Every method here leaves pDatatype and pDevMode zero, so only DesiredAccess affects the
        /// open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// Field order and types must match the native layout exactly, because SetWorkOffline
        /// copies this struct to and from a raw buffer. The string pointers refer to memory inside
        /// the buffer that GetPrinter filled, so they stay valid only while that buffer exists.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2
        {
            public IntPtr pServerName;
            public IntPtr pPrinterName;
            public IntPtr pShareName;
            public IntPtr pPortName;
            public IntPtr pDriverName;
            public IntPtr pComment;
            public IntPtr pLocation;
            public IntPtr pDevMode;
            public IntPtr pSepFile;
            public IntPtr pPrintProcessor;
            public IntPtr pDatatype;
            public IntPtr pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "SetPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint command);

        [DllImport("winspool.drv", EntryPoint = "GetPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetPrinter(IntPtr hPrinter, uint level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        [DllImport("winspool.drv", EntryPoint = "SetJob", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetJob(IntPtr hPrinter, int JobId, int Level, IntPtr pJob, int Command);

        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetDefaultPrinter(string pszPrinter);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);

        [DllImport("winspool.drv", EntryPoint = "DeletePrinter", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DeletePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "DeletePrinterDriverEx", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DeletePrinterDriverEx(string pName, string pEnvironment, string pDriverName, uint dwDeleteFlag, uint dwVersionFlag);

        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// This export is missing on older Windows, so the call can throw
        /// EntryPointNotFoundException, which EnableDpiAwareness catches.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>
        /// Tries per-monitor awareness first and falls back to the system-wide SetProcessDPIAware,
        /// either when the call returns false or when it throws.
        /// </summary>
        public static void EnableDpiAwareness()
        {
            try
            {
                // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4
                if (!SetProcessDpiAwarenessContext(new IntPtr(-4)))
                {
                    SetProcessDPIAware();
                }
            }
            catch
            {
                // The inner catch swallows everything, so a DPI failure never stops the caller.
                try { SetProcessDPIAware(); } catch { }
            }
        }

        /// <summary>
        /// Returns false both when the role check fails and when reading the identity throws.
        /// Callers therefore cannot tell "not an administrator" from "could not check".
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public static string GetCurrentDefaultPrinter()
        {
            try
            {
                // Size is a character count in and out. If the name does not fit in 512
                // characters, GetDefaultPrinter returns false and the method returns an empty
                // string, the same as when there is no default or an exception occurs.
                int size = 512;
                StringBuilder sb = new StringBuilder(size);
                if (GetDefaultPrinter(sb, ref size))
                {
                    return sb.ToString();
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Level 0 with a null buffer makes SetPrinter a pure command call, so the command is one
        /// of the PRINTER_CONTROL values and no printer settings are touched.
        /// </summary>
        public static ActionResult SendPrinterControl(string printerName, uint command, string successMsg)
        {
            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                defaults.DesiredAccess = PRINTER_ALL_ACCESS;

                if (!OpenPrinter(printerName, out hPrinter, ref defaults))
                {
                    // The last error must be read right after the failing call, before any other
                    // P/Invoke can overwrite it.
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5)
                    {
                        return ActionResult.Fail("ไม่มีสิทธิ์ควบคุมเครื่องพิมพ์นี้ (Access Denied) — ต้องใช้สิทธิ์ผู้ดูแลระบบ", true);
                    }
                    // Win32Exception turns the error code into the system's message text for
                    // display.
                    return ActionResult.Fail("ไม่สามารถเปิดเครื่องพิมพ์ได้ (Error " + error + ": " + new Win32Exception(error).Message + ")", false);
                }

                if (!SetPrinter(hPrinter, 0, IntPtr.Zero, command))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5)
                    {
                        return ActionResult.Fail("ไม่มีสิทธิ์ดำเนินการกับเครื่องพิมพ์นี้ (Access Denied) — ต้องใช้สิทธิ์ผู้ดูแลระบบ", true);
                    }
                    return ActionResult.Fail("คำสั่งไม่สำเร็จ (Error " + error + ": " + new Win32Exception(error).Message + ")", false);
                }

                return ActionResult.Ok(successMsg);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เกิดข้อผิดพลาด: " + ex.Message, false);
            }
            finally
            {
                // ClosePrinter runs only when a handle was obtained. It runs on every exit path,
                // including the early failure returns and the catch.
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }
            }
        }

        /// <summary>
        /// Performs a read-modify-write of the level 2 printer settings: open, query size, read
        /// into unmanaged memory, flip one attribute bit, write the same buffer back.
        /// </summary>
        public static ActionResult SetWorkOffline(string printerName, bool offline)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr pBuf = IntPtr.Zero;
            try
            {
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                defaults.DesiredAccess = PRINTER_ALL_ACCESS;

                if (!OpenPrinter(printerName, out hPrinter, ref defaults))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5)
                    {
                        return ActionResult.Fail("ไม่มีสิทธิ์เปลี่ยนสถานะออนไลน์/ออฟไลน์ — ต้องใช้สิทธิ์ผู้ดูแลระบบ", true);
                    }
                    return ActionResult.Fail("ไม่สามารถเปิดเครื่องพิมพ์ได้ (Error " + error + ")", false);
                }

                uint needed = 0;
                // The first call passes no buffer and serves only to learn the required byte count
                // in needed. A zero count means the query failed for some other reason.
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out needed);
                if (needed == 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    return ActionResult.Fail("ไม่สามารถอ่านค่าเครื่องพิมพ์ได้ (Error " + error + ")", false);
                }

                // The buffer must hold the struct and the strings packed after it, which is why
                // the size comes from the spooler rather than from Marshal.SizeOf.
                pBuf = Marshal.AllocHGlobal((int)needed);
                uint returned = 0;
                if (!GetPrinter(hPrinter, 2, pBuf, needed, out returned))
                {
                    int error = Marshal.GetLastWin32Error();
                    return ActionResult.Fail("ไม่สามารถอ่านข้อมูล PRINTER_INFO_2 ได้ (Error " + error + ")", false);
                }

                // Copies only the fixed part into a managed struct; the string pointers still
                // point into pBuf.
                PRINTER_INFO_2 info = (PRINTER_INFO_2)Marshal.PtrToStructure(pBuf, typeof(PRINTER_INFO_2));
                
                if (offline)
                {
                    // Example: Attributes 0x48 (LOCAL | SHARED) becomes 0x448 when setting
                    // offline, and clearing 0x448 returns it to 0x48. All other bits are kept.
                    info.Attributes = info.Attributes | PRINTER_ATTRIBUTE_WORK_OFFLINE;
                }
                else
                {
                    info.Attributes = info.Attributes & ~PRINTER_ATTRIBUTE_WORK_OFFLINE;
                }

                // A zero security descriptor pointer makes the level 2 SetPrinter leave the
                // printer's existing security unchanged instead of rewriting it.
                info.pSecurityDescriptor = IntPtr.Zero;
                // fDeleteOld is false because the struct holds only IntPtr and uint fields, so
                // nothing in the old contents needs freeing.
                Marshal.StructureToPtr(info, pBuf, false);

                // Command 0 means the settings in the buffer are applied rather than a control
                // command being sent.
                if (!SetPrinter(hPrinter, 2, pBuf, 0))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5)
                    {
                        return ActionResult.Fail("ไม่มีสิทธิ์ปลดโหมดออฟไลน์ — ต้องใช้สิทธิ์ผู้ดูแลระบบ", true);
                    }
                    return ActionResult.Fail("ไม่สามารถอัปเดตสถานะเครื่องพิมพ์ได้ (Error " + error + ": " + new Win32Exception(error).Message + ")", false);
                }

                return ActionResult.Ok(offline ? "ตั้งเครื่องพิมพ์เป็นโหมดออฟไลน์แล้ว" : "ปลดโหมดออฟไลน์ (Use Printer Offline) เรียบร้อยแล้ว");
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เกิดข้อผิดพลาด: " + ex.Message, false);
            }
            finally
            {
                // The buffer and handle are released independently, each guarded, so a failure at
                // any step after either was obtained still frees it.
                if (pBuf != IntPtr.Zero) Marshal.FreeHGlobal(pBuf);
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Level 0 with a null pJob sends only the JOB_CONTROL command to the job identified by
        /// jobId on this printer.
        /// </summary>
        public static ActionResult SendJobControl(string printerName, int jobId, int command, string successMsg)
        {
            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                defaults.DesiredAccess = PRINTER_ALL_ACCESS;

                // If full access is refused, the open is retried with use access only. This can
                // still be enough for jobs the current user owns.
                bool opened = OpenPrinter(printerName, out hPrinter, ref defaults);
                if (!opened)
                {
                    // fallback to USE access only for personal jobs
                    defaults.DesiredAccess = PRINTER_ACCESS_USE;
                    opened = OpenPrinter(printerName, out hPrinter, ref defaults);
                }

                if (!opened)
                {
                    // The error reported is the one from the second, use-only attempt.
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5)
                    {
                        return ActionResult.Fail("ไม่มีสิทธิ์จัดการงานพิมพ์นี้ — ต้องใช้สิทธิ์ผู้ดูแลระบบ", true);
                    }
                    return ActionResult.Fail("ไม่สามารถเปิดเครื่องพิมพ์ได้ (Error " + error + ")", false);
                }

                // A failure here after a use-only open is reported the same way as after a
                // full-access open, with error 5 flagged.
                if (!SetJob(hPrinter, jobId, 0, IntPtr.Zero, command))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error == 5)
                    {
                        return ActionResult.Fail("ไม่มีสิทธิ์ควบคุมงานพิมพ์นี้ (อาจเป็นงานของผู้อื่น) — ต้องใช้สิทธิ์ผู้ดูแลระบบ", true);
                    }
                    return ActionResult.Fail("คำสั่งงานพิมพ์ไม่สำเร็จ (Error " + error + ": " + new Win32Exception(error).Message + ")", false);
                }

                return ActionResult.Ok(successMsg);
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เกิดข้อผิดพลาด: " + ex.Message, false);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    ClosePrinter(hPrinter);
                }
            }
        }

        /// <summary>
        /// Needs a full-access handle; the boolean passed to ActionResult.Fail is true only when
        /// the error is 5.
        /// </summary>
        public static ActionResult DeleteInstalledPrinter(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            try
            {
                PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
                defaults.DesiredAccess = PRINTER_ALL_ACCESS;
                if (!OpenPrinter(printerName, out hPrinter, ref defaults))
                {
                    int err = Marshal.GetLastWin32Error();
                    return ActionResult.Fail("ไม่สามารถเปิดเครื่องพิมพ์เพื่อลบได้ (Error " + err + ")", err == 5);
                }

                // The handle is still closed in the finally block after a successful
                // DeletePrinter.
                if (!DeletePrinter(hPrinter))
                {
                    int err = Marshal.GetLastWin32Error();
                    return ActionResult.Fail("ไม่สามารถลบเครื่องพิมพ์ได้ (Error " + err + ": " + new Win32Exception(err).Message + ")", err == 5);
                }

                return ActionResult.Ok("ลบเครื่องพิมพ์ '" + printerName + "' เรียบร้อยแล้ว");
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เกิดข้อผิดพลาดในการลบเครื่องพิมพ์: " + ex.Message, false);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Uses no printer handle: a null server name targets the local machine, and environment is
        /// passed through unchanged. DPD_DELETE_UNUSED_FILES also asks the spooler to remove driver
        /// files no other driver uses, and the version flag 0 leaves version selection unspecified.
        /// </summary>
        public static ActionResult RemovePrinterDriver(string driverName, string environment)
        {
            try
            {
                bool success = DeletePrinterDriverEx(null, environment, driverName, DPD_DELETE_UNUSED_FILES, 0);
                if (success)
                {
                    return ActionResult.Ok("ลบไดร์เวอร์ '" + driverName + "' เรียบร้อยแล้ว");
                }
                else
                {
                    int err = Marshal.GetLastWin32Error();
                    // The message contains the driver name. Error 5 sets the boolean passed to
                    // ActionResult.Fail, as in the other methods.
                    return ActionResult.Fail("ไม่สามารถลบไดร์เวอร์ผ่าน Win32 API ได้ (Error " + err + ": " + new Win32Exception(err).Message + ")", err == 5);
                }
            }
            catch (Exception ex)
            {
                return ActionResult.Fail("เกิดข้อผิดพลาด: " + ex.Message, false);
            }
        }
    }
}
