/*
 * Registers or deletes a Windows logon task that starts the application with a --tray argument, by
 * running schtasks.exe without a window. Exit code 0 means success. A start failure or a 15-second
 * timeout both return -1, which counts as failure like any other non-zero code.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace PrinterQueueManager
{
    public static class StartupTask
    {
        private static int RunSchtasks(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("schtasks.exe", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psi))
                {
                    // Redirected output and error text are read to the end and discarded; only the
                    // exit code is used.
                    proc.StandardOutput.ReadToEnd();
                    proc.StandardError.ReadToEnd();
                    if (!proc.WaitForExit(15000)) return -1;
                    return proc.ExitCode;
                }
            }
            catch { return -1; }
        }

        public static bool Install(string exePath)
        {
            string err;
            return Install(exePath, out err);
        }

        public static bool Install(string exePath, out string error)
        {
            // Task creation runs through WindowsUserContext, with the interactive-account check
            // passed as the first delegate. Only the returned ActionResult's Success and Message
            // are used afterwards.
            var result = WindowsUserContext.RunForInteractiveAccount(
                () => WindowsUserContext.EnsureInteractiveAccount(),
                () =>
                {
                    var accountName = Environment.UserDomainName + "\\" + Environment.UserName;
                    // /F overwrites an existing task of the same name. /DELAY 0000:20 starts it 20
                    // s after logon. /RL HIGHEST and /IT run it with highest privileges, in the
                    // interactive session of the account built from the current domain and user
                    // name. The executable path is wrapped in escaped quotes so a path with spaces
                    // stays a single command.
                    var args = string.Format(
                        @"/Create /F /TN ""{0}"" /SC ONLOGON /DELAY 0000:20 /RL HIGHEST /IT /RU ""{1}"" /TR ""\""{2}\"" --tray""",
                        "DorrolinPrinterDoctor", accountName, exePath);
                    if (RunSchtasks(args) == 0)
                        return ActionResult.Ok("ตั้งค่าเปิดพร้อม Windows แล้ว");
                    return ActionResult.Fail(
                        "ตั้งค่าให้เปิดพร้อม Windows ไม่สำเร็จ กรุณาให้ผู้ดูแลตรวจ Task Scheduler",
                        false);
                });
            // error is empty on success and carries the failure message otherwise.
            error = result.Success ? "" : result.Message;
            return result.Success;
        }

        /// <summary>
        /// Removal calls schtasks directly, without the interactive-account wrapper that Install
        /// uses.
        /// </summary>
        public static bool Remove()
        {
            var rc = RunSchtasks(string.Format(@"/Delete /F /TN ""{0}""", "DorrolinPrinterDoctor"));
            return rc == 0;
        }
    }
}
