/*
 * Turns signed licence checks from SuiteLicenseChecker into view objects for the printer queue and
 * USB tools, and allows elevated helper actions only when those checks pass. Each action encodes a
 * command and target as UTF-8 Base64 and launches the product's helper through
 * ElevatedAction.Start. It then waits for the helper to exit and turns the exit code, or any
 * exception, into a message for the user. HostedModuleLicense subclasses bind a fixed product id.
 * Nothing is cached, so every call rereads the licence. ShareEngine is what the elevated helper runs
 * for printer sharing, and PrinterService.RunElevatedSelfAction hands a printer command to it.
 */
using System;

internal static class HostedLicense {
    /// <summary>
    /// Returns a Licensed view filled from the signed payload when SignedPayload is non-null,
    /// otherwise a Locked view with all other fields left at their defaults. DaysLeft rounds up, so
    /// an expiry 129600 seconds away (1.5 days) gives 2, and an expiry already passed gives zero or
    /// less.
    /// </summary>
    internal static PrinterQueueManager.LicenseView Printer(string product) {
        var v = SuiteLicenseChecker.SignedPayload(product);
        if (v != null) return new PrinterQueueManager.LicenseView { State=PrinterQueueManager.LicState.Licensed, Customer=v.c, Key=v.k, Note=v.n, Expires=PrinterQueueManager.LicenseFormat.FromUnix(v.e), Checked=PrinterQueueManager.LicenseFormat.FromUnix(v.ck), DaysLeft=(int)Math.Ceiling((v.e-PrinterQueueManager.LicenseFormat.NowUnix())/86400.0)};
        return new PrinterQueueManager.LicenseView{State=PrinterQueueManager.LicState.Locked};
    }
    internal static UsbGuard.LicenseView Usb() {
        // Reuses the printer lookup under the usb-guard id, mapping Allowed to Licensed or Locked
        // and copying the other fields unchanged.
        var v = Printer("usb-guard");
        return new UsbGuard.LicenseView { State=v.Allowed ? UsbGuard.LicState.Licensed : UsbGuard.LicState.Locked, Customer=v.Customer, Key=v.Key, Note=v.Note, Checked=v.Checked, Expires=v.Expires, DaysLeft=v.DaysLeft};
    }
    internal static void ShowInfo(System.Windows.Forms.IWin32Window owner, string product) {
        var v = Printer(product);
        CareDialog.Ask(owner,"สิทธิ์การใช้งาน",v.Allowed?"สิทธิ์ใช้งานถึง "+v.Expires.ToShortDateString():"เปิดใช้คีย์จากหน้าสรุปของโปรแกรมนี้","ปิด",null);
    }
    internal static PrinterQueueManager.ActionResult ForceClear() {
        try {
            // Uses the same command-newline-target shape that Run builds, with an empty target.
            var token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("force-clear\n"));
            using (var p=ElevatedAction.Start("printer-doctor","--tool printer-doctor "+token)) {
                // Blocks the calling thread until the helper exits; only exit code 0 counts as
                // success, and any exception becomes a failure carrying its message.
                p.WaitForExit();
                return p.ExitCode==0 ? PrinterQueueManager.ActionResult.Ok("ล้างคิวแล้ว") : PrinterQueueManager.ActionResult.Fail("ล้างคิวไม่สำเร็จ",false);
            }
        } catch (Exception e) { return PrinterQueueManager.ActionResult.Fail(e.Message,false);}    }
}
abstract class HostedModuleLicense {
    readonly string product;
    protected HostedModuleLicense(string id) { product=id; }
    /// <summary>
    /// Rechecked on every read, so a licence refreshed elsewhere shows at once.
    /// </summary>
    public bool Allowed { get { return SuiteLicenseChecker.HasSignedLicense(product); } }
    public string Refresh(string key) {
        // A blank key only reports the current state and refreshes nothing.
        if (string.IsNullOrWhiteSpace(key)) return Allowed ? "ปลดล็อกแล้ว" : "กรุณาปลดล็อกจากหน้าสรุป";
        // Builds a fresh module list and refreshes only the first module whose ProductId matches;
        // if none matches, the not-found text is returned.
        foreach (var m in SuiteLicenseChecker.CreateDefaultModules()) if (m.ProductId==product) { SuiteLicenseChecker.RefreshModule(m,key); return m.StatusText; }
        return "ไม่พบโปรแกรม";
    }
}
sealed class ShareLicense : HostedModuleLicense {
    public ShareLicense() : base("printer-doctor-share") {}
    internal static string DataFolder { get { return System.IO.Path.Combine(SuiteLicenseChecker.DataFolder,"printer-sharing"); } }
}
sealed class FileShareLicense : HostedModuleLicense {
    public FileShareLicense() : base("network-file-share") {}
    internal static string DataFolder { get { return System.IO.Path.Combine(SuiteLicenseChecker.DataFolder,"folder-sharing"); } }
}
static class FileShareMachineIdentity { internal static string Code { get { return SuiteLicenseChecker.GetMachineCode(); } } }
static class ShareMachineIdentity { internal static string Code { get { return SuiteLicenseChecker.GetMachineCode(); } } }
static class HostedSharingActions {
    /// <summary>
    /// The target joins printer name and alias with a NUL character.
    /// </summary>
    internal static string SetPrinterShare(string name,bool share,string alias){return Run("printer-doctor-share",share?"share":"stop",name+"\0"+alias);}
    internal static string OpenProfiles(){return Run("network-file-share","profiles","");}
    /// <summary>
    /// Confirms first; cancelling returns before the licence is checked or any helper starts.
    /// </summary>
    internal static string RemoveShare(string name){if(!CareDialog.Ask(System.Windows.Forms.Form.ActiveForm,"หยุดแชร์โฟลเดอร์นี้หรือไม่?",name,"หยุดแชร์","ยกเลิก"))return "ยกเลิกแล้ว";return Run("network-file-share","unshare",name);}
    internal static string EnableFileSharingFirewall(string scope){return Run("network-file-share","firewall",scope);}    
    static string Run(string product,string command,string target){
        // The licence is checked before any process starts, so an unlicensed product gets a
        // message instead of an exception.
        if(!SuiteLicenseChecker.HasSignedLicense(product))return "กรุณาตรวจสิทธิ์ก่อน";
        // For example, firewall with scope X is sent as Base64 of "firewall", a newline, then "X".
        var token=Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(command+"\n"+target));
        // Failures from starting or waiting come back as the exception message, never thrown to
        // the caller.
        try{using(var p=ElevatedAction.Start(product,"--tool "+product+" "+token)){p.WaitForExit();return ElevatedAction.Result(p.ExitCode,command);}}catch(Exception e){return e.Message;}
    }
}
static class MachineIdentity {
    internal static string Code { get { return SuiteLicenseChecker.GetMachineCode(); } }
}
/// <summary>
/// Printer sharing as the elevated helper (RunTool) runs it and the hub's sharing page lists it,
/// through PrinterSharingService; success texts start the way RunTool checks.
/// </summary>
internal static class ShareEngine
{
    /// <summary>
    /// Local print queues that can be shared; a shared one carries the UNC path built from this
    /// machine's first IPv4 address (or its name when it has none).
    /// </summary>
    public static System.Collections.Generic.List<PrinterQueueManager.ShareablePrinterInfo> ListPrinters()
    {
        System.Collections.Generic.List<PrinterQueueManager.ShareablePrinterInfo> list = PrinterQueueManager.PrinterSharingService.GetLocalShareablePrinters();
        System.Collections.Generic.List<string> hosts = PrinterQueueManager.PrinterSharingService.GetHostAddresses();
        string host = hosts.Count > 0 ? hosts[0] : Environment.MachineName;
        foreach (PrinterQueueManager.ShareablePrinterInfo p in list)
            if (p.Shared && !string.IsNullOrEmpty(p.ShareName)) p.UncPath = PrinterQueueManager.PrinterSharingService.BuildUncPath(host, p.ShareName);
        return list;
    }

    /// <summary>
    /// Shares the printer under alias (a suggested name when blank) or stops sharing it. Success
    /// texts start "แชร์เครื่องพิมพ์แล้ว" or "ยกเลิกการแชร์เครื่องพิมพ์แล้ว"; anything else is the
    /// failure text.
    /// </summary>
    public static string SetPrinterShare(string name, bool share, string alias)
    {
        PrinterQueueManager.ActionResult r = PrinterQueueManager.PrinterSharingService.SetPrinterShared(name, share, alias, SuiteLicenseChecker.HasSignedLicense("printer-doctor-share"));
        if (!r.Success) return r.Message;
        return (share ? "แชร์เครื่องพิมพ์แล้ว · " : "ยกเลิกการแชร์เครื่องพิมพ์แล้ว · ") + r.Message;
    }
}
namespace PrinterQueueManager {
    public static partial class PrinterService {
        /// <summary>
        /// Runs one printer-doctor command (repair, force-clear, restart, purge…) with its printer
        /// name in the elevated copy of this program, as the hub's tools do, and waits up to waitMs
        /// (0: until it exits). Exit code 0 is success.
        /// </summary>
        public static ActionResult RunElevatedSelfAction(string action, string arg, int waitMs) {
            try {
                var request = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(action + "\n" + arg));
                using (var p = ElevatedAction.Start("printer-doctor", "--tool printer-doctor " + request)) {
                    if (p == null) return ActionResult.Fail("เปิดตัวช่วยสิทธิ์ผู้ดูแลระบบไม่สำเร็จ", true);
                    if (waitMs > 0 && !p.WaitForExit(waitMs)) return ActionResult.Fail("ตัวช่วยสิทธิ์ผู้ดูแลระบบยังทำงานไม่เสร็จ", false);
                    p.WaitForExit();
                    return p.ExitCode == 0 ? ActionResult.Ok(ElevatedAction.Result(0, action)) : ActionResult.Fail(ElevatedAction.Result(p.ExitCode, action), p.ExitCode == 3);
                }
            } catch (Exception e) { return ActionResult.Fail(e.Message, false); }
        }
    }
}
