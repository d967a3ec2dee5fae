/*
 * Handles the computer-rename and restart steps and supplies branding values. Rename checks, in
 * order, the sharing licence, the name format, whether the name matches the current one, whether a
 * rename is already waiting for a restart, and domain membership, and only then calls the WMI
 * Rename method. PendingName reads the registry, and Rename calls it so a second rename is refused
 * until the first takes effect. Restart runs shutdown.exe. CustomerBranding builds the version
 * text and title once and loads logo images, falling back to a file on disk.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace PrinterQueueManager
{
    public static class ComputerRenameService
    {
        /// <summary>
        /// The input is trimmed and uppercased first, so name is set even when the check fails.
        /// Names must be 1–15 characters of A-Z, digits or hyphens, must not start or end with a
        /// hyphen, and must not be all digits. For example, " pc-01 " becomes "PC-01" and passes,
        /// while "123" and "-AB" fail.
        /// </summary>
        public static bool ValidateName(string input, out string name, out string error) { name=(input??"").Trim().ToUpperInvariant(); error=null; if(!Regex.IsMatch(name,"^[A-Z0-9](?:[A-Z0-9-]{0,13}[A-Z0-9])?$") || Regex.IsMatch(name,"^\\d+$")){error="ใช้ A-Z ตัวเลข หรือขีดกลาง 1–15 ตัว ห้ามเป็นตัวเลขทั้งหมดหรือขึ้นต้น/ลงท้ายด้วยขีด";return false;} return true; }
        /// <summary>
        /// Compares the running name with the configured name. A missing key counts as empty. The
        /// configured name is returned only when it is non-empty and differs ignoring case, so an
        /// empty result means no rename is pending.
        /// </summary>
        public static string PendingName() { using(var active=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName")) using(var target=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName")){string current=active==null?"":Convert.ToString(active.GetValue("ComputerName")),next=target==null?"":Convert.ToString(target.GetValue("ComputerName"));return next.Length>0 && !string.Equals(current,next,StringComparison.OrdinalIgnoreCase)?next:"";} }
        /// <summary>
        /// Only the first Win32_ComputerSystem instance is used, and every path inside the loop
        /// returns. A failed Rename passes true as the second Fail argument only when ReturnValue
        /// is 5.
        /// </summary>
        public static ActionResult Rename(string input, bool licensed) { if(!licensed) return ActionResult.Fail("ต้องเปิดใช้งานคีย์แชร์ก่อน",false); string name,error; if(!ValidateName(input,out name,out error)) return ActionResult.Fail(error,false); if(name==Environment.MachineName.ToUpperInvariant()) return ActionResult.Fail("ชื่อใหม่ตรงกับชื่อเดิม ไม่ต้องเปลี่ยนหรือรีสตาร์ต",false); try{ if(PendingName().Length>0) return ActionResult.Fail("มีชื่อใหม่รอรีสตาร์ตอยู่แล้ว กรุณารีสตาร์ตก่อน",false); using(var system=new ManagementObjectSearcher(PrinterSharingService.CreatePrivilegedScope(),new ObjectQuery("SELECT * FROM Win32_ComputerSystem"))) using(var items=system.Get()) foreach(ManagementObject computer in items)using(computer){ if(Convert.ToBoolean(computer["PartOfDomain"])) return ActionResult.Fail("เครื่องนี้อยู่ในโดเมน กรุณาให้ผู้ดูแลระบบเปลี่ยนชื่อ",false); using(var args=computer.GetMethodParameters("Rename")){args["Name"]=name; using(var result=computer.InvokeMethod("Rename",args,null)){uint code=Convert.ToUInt32(result["ReturnValue"]); return code==0?ActionResult.Ok("ตั้งชื่อ "+name+" แล้ว ต้องรีสตาร์ต 1 ครั้งก่อนเปิดแชร์"):ActionResult.Fail("Windows เปลี่ยนชื่อไม่สำเร็จ รหัส "+code+" (ตรวจสิทธิ์และชื่อซ้ำในเครือข่าย)",code==5);}} } return ActionResult.Fail("ไม่พบข้อมูลคอมพิวเตอร์",false);}catch(Exception ex){return ActionResult.Fail("เปลี่ยนชื่อไม่สำเร็จ: "+ex.Message,false);}}
        /// <summary>
        /// /r restarts the machine and /t 0 sets no delay.
        /// </summary>
        public static string RestartArguments() { return "/r /t 0"; }
        /// <summary>
        /// Waits at most 5000 ms for shutdown.exe to exit. A timeout or a non-zero exit code is
        /// reported as failure.
        /// </summary>
        public static ActionResult Restart() { try{var startInfo=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"shutdown.exe"),RestartArguments());startInfo.UseShellExecute=false;startInfo.CreateNoWindow=true;using(var process=Process.Start(startInfo)){if(!process.WaitForExit(5000))return ActionResult.Fail("คำสั่งรีสตาร์ตยังไม่ตอบกลับ กรุณาตรวจ Windows",false);return process.ExitCode==0?ActionResult.Ok("ส่งคำสั่งรีสตาร์ตแล้ว Windows อาจรอให้คุณบันทึกงาน"):ActionResult.Fail("Windows ปฏิเสธการรีสตาร์ต กรุณาบันทึกงานแล้วลองอีกครั้ง",false);}}catch(Exception ex){return ActionResult.Fail("รีสตาร์ตไม่สำเร็จ: "+ex.Message,false);}}
    }
    public static class CustomerBranding
    {
        public const string ShopNameThai = "ร้านตัวอย่างไอที เซอร์วิส";
        public const string ShopNameShort = "ร้านตัวอย่างไอที";
        public const string TaskName = "ExampleShopPrinterDoctor";
        private static string BuildVersionText() { var version=Assembly.GetExecutingAssembly().GetName().Version;string text="v"+version.Major+"."+version.Minor;if(version.Build>0)text+="."+version.Build;return text; }
        public static readonly string VersionText = BuildVersionText();
        /// <summary>
        /// Relies on VersionText being declared above. Static fields initialise in textual order,
        /// so moving this line above it would put null into the title.
        /// </summary>
        public static readonly string AppTitle = "Print Queue Fix " + VersionText + " — " + ShopNameShort;
        public static Bitmap LoadEmbedded(string resourceName, string fallbackBaseName)
        {
            // The image is copied into a new Bitmap so the stream can be disposed. A missing
            // resource or a read error falls through to the file fallback.
            try { using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) if(stream!=null) using(Image embedded=Image.FromStream(stream)) return new Bitmap(embedded); } catch { }
            // Returns null if the fallback lookup or load throws.
            try { return AppSettings.LoadBitmapUnlocked(AppSettings.FindShopAssetPath(fallbackBaseName)); } catch { return null; }
        }
    }
}
