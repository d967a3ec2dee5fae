/*
 * Keeps a per-user installed copy of the program current by staging a verified replacement in the
 * background and swapping it in when the program exits. An offer is accepted only if its version,
 * size range, hash format and signature pass, and the downloaded file must then match that offer's
 * size, hash and file version. Observe queues a Stage on the thread pool, Stage runs Download, and
 * OnExit calls ReplaceChecked. These share ready, staged and status under Gate, and the generation
 * counter makes stale background work give up. CareLog records failures without ever stopping the
 * caller on file errors.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Each line holds a UTC round-trip timestamp, the area, and the exception type and HResult. When
/// the log passes 256*1024 bytes it is copied to .previous and emptied first. IO and access errors
/// are swallowed so logging never breaks the caller.
/// </summary>
internal static class CareLog {
 static readonly object Gate=new object();
 internal static void Record(string area,Exception error) {
  try{
lock(Gate){string folder=SuiteLicenseChecker.DataFolder;Directory.CreateDirectory(folder);string file=Path.Combine(folder,"care.log");if(File.Exists(file)&&new FileInfo(file).Length>256*1024){File.Copy(file,file+".previous",true);File.WriteAllText(file,"");}File.AppendAllText(file,DateTime.UtcNow.ToString("o")+" "+area+" "+(error==null?"":error.GetType().Name+" "+error.HResult.ToString("X8"))+Environment.NewLine);}
  }catch(IOException){}catch(UnauthorizedAccessException){}
 }
}

internal static class SuiteUpdate {
 internal sealed class Offer { public string v{get;set;} public string sha{get;set;} public long size{get;set;} public bool rb{get;set;} public string sig{get;set;} }
 static readonly object Gate=new object();
 static volatile Offer ready;
 static volatile string status="รอตรวจสอบ";
 /// <summary>
 /// busy is 1 while a staging run is in flight. generation is a ticket: each bump makes older Stage
 /// and Download runs discard their work.
 /// </summary>
 static int busy,generation;
 internal static event Action<string> Prepared;
 static string Flag{get{return Path.Combine(SuiteLicenseChecker.DataFolder,"updates.enabled");}}
 /// <summary>
 /// Updates need the opt-in flag file, the fixed installed file name, and a non-elevated process,
 /// so a portable or administrator run never self-replaces.
 /// </summary>
 internal static bool Enabled{get{return File.Exists(Flag)&&Installed(Application.ExecutablePath)&&!Elevated();}}
 internal static string Status{get{
  if(!Installed(Application.ExecutablePath))return "แบบพกพา • ติดตั้งเพื่อรับอัปเดต";
  if(Elevated())return "เปิดด้วยสิทธิ์ปกติเพื่อรับอัปเดต";
  if(!File.Exists(Flag))return "ปิดอัปเดตอัตโนมัติ";
  // A staged offer is shown in preference to the last progress or error text.
  var o=ready;return o!=null?(o.rb?"ย้อนรุ่น ":"รุ่น ")+o.v+" พร้อมติดตั้งเมื่อออก":status;
 }}
 static bool Elevated(){using(var i=WindowsIdentity.GetCurrent())return new WindowsPrincipal(i).IsInRole(WindowsBuiltInRole.Administrator);}
 static bool Installed(string file){return String.Equals(Path.GetFileName(file),"ZaldeMex.exe",StringComparison.OrdinalIgnoreCase);}
 static string Digest(string file){using(var stream=File.OpenRead(file))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream));}
 internal static string Install(string source,string directory) {
  Directory.CreateDirectory(directory);var destination=Path.Combine(directory,"ZaldeMex.exe");
  // An existing install is reused only if its SHA-256 equals the source's. A different build there
  // is refused rather than overwritten.
  if(File.Exists(destination)){if(Digest(source)!=Digest(destination))throw new IOException("มีรุ่นอื่นติดตั้งอยู่แล้ว เปิดสำเนาที่ติดตั้งเพื่อจัดการอัปเดต");return destination;}
  var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
  try {
   // The copy goes to a unique temp name and is hashed before Move. The finally deletes the temp
   // only when Move did not happen, because after a Move the temp path no longer exists.
   File.Copy(source,temporary,false);if(Digest(source)!=Digest(temporary))throw new InvalidDataException("สำเนาไม่ตรงกับต้นฉบับ");File.Move(temporary,destination);return destination;
  } finally {if(File.Exists(temporary))File.Delete(temporary);}
 }
 internal static void ReplaceChecked(string exe,string file,Offer offer) {
  // File.Replace keeps the running program's old file as .previous next to it.
  if(!Installed(exe))throw new InvalidDataException();VerifyFile(offer,file);File.Replace(file,exe,exe+".previous");
 }
 static void VerifyFile(Offer offer,string file){
  if(!Matches(offer,file))throw new InvalidDataException();
  // Only major.minor.build is compared, so the offer text must be exactly three parts.
  var version=FileVersionInfo.GetVersionInfo(file);if(new Version(version.FileMajorPart,version.FileMinorPart,version.FileBuildPart).ToString()!=offer.v)throw new InvalidDataException("รุ่นในไฟล์ไม่ตรงกับประกาศ");
 }
 /// <summary>
 /// TryParse plus ToString()==o.v accepts "1.5.0" but rejects "1.5" (Build is -1) and "1.05.0" (it
 /// prints as "1.5.0"). Version 1.4.9 itself is never accepted, and lower versions pass only with
 /// rb set. The signature covers the app id, v, sha, size and rb together.
 /// </summary>
 internal static bool Valid(Offer o){Version version;return o!=null&&Version.TryParse(o.v,out version)&&version.Build>=0&&version.ToString()==o.v&&o.size>=51200&&o.size<=52428800&&o.sha!=null&&Regex.IsMatch(o.sha,@"\A[0-9a-fA-F]{64}\z")&&version.CompareTo(new Version("1.4.9"))!=0&&(version.CompareTo(new Version("1.4.9"))>0||o.rb)&&PrinterQueueManager.UpdateSigning.Verify(PrinterQueueManager.UpdateSigning.Payload("pc-care-tools",o.v,o.sha,o.size,o.rb),o.sig,SuiteLicenseChecker.PublicKey());}
 internal static bool Matches(Offer o,string path){
  if(!Valid(o))return false;
  // BitConverter yields "AB-CD-…", so the dashes are stripped before a case-insensitive compare
  // with the 64-hex sha.
  using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return stream.Length==o.size&&String.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""),o.sha,StringComparison.OrdinalIgnoreCase);
 }
 internal static void Observe(Offer o) {
  if(!Enabled)return;var exe=Application.ExecutablePath;
  // The same signed offer with its file still staged is left alone. Anything else drops ready and
  // takes a new ticket, which outdates any running Stage.
  lock(Gate){ if(exiting||!File.Exists(Flag))return;if(ready!=null&&o!=null&&ready.sig==o.sig&&File.Exists(staged)&&Valid(o))return;ready=null;var ticket=++generation;Interlocked.Exchange(ref busy,1);ThreadPool.QueueUserWorkItem(delegate {Stage(o,exe,ticket);});}
 }
 static void Stage(Offer o,string exe,int ticket) {
  string temporary=null;try {
   // Clear deletes the previously staged file before the new download starts.
   lock(Gate){if(ticket!=generation||exiting||!File.Exists(Flag))return;Clear();if(o==null){status="ไม่มีรุ่นใหม่ • ตรวจ "+DateTime.Now.ToString("HH:mm");return;}if(!Valid(o))throw new InvalidDataException();status="กำลังดาวน์โหลด "+o.v;}
   temporary=exe+"."+Guid.NewGuid().ToString("N")+".pending";Download(o,temporary,ticket);
   // Setting temporary to null hands the file over to staged, so the finally no longer deletes it.
   lock(Gate){if(ticket!=generation||exiting||!File.Exists(Flag))return;staged=temporary;ready=o;temporary=null;}
   var handler=Prepared;if(handler!=null)handler(o.v);
  } catch(Exception error){lock(Gate){if(ticket==generation)status=error is InvalidDataException?"ไฟล์หรือประกาศไม่ผ่านการตรวจ":"ดาวน์โหลดไม่ได้ • จะลองใหม่";}CareLog.Record("update-download",error);}
  finally {lock(Gate){if(ticket==generation)Interlocked.Exchange(ref busy,0);}if(temporary!=null){try{File.Delete(temporary);}catch(Exception error){CareLog.Record("update-cleanup",error);}}}
 }
 static void Download(Offer o,string file,int ticket){
  if(!Valid(o))throw new InvalidDataException();
  var request=(HttpWebRequest)WebRequest.Create("https://pc-care-updates.example/api/update/download?v="+o.v+"&app=pc-care-tools");
  // Redirects are refused, so only this endpoint can serve the file. Both timeouts are 15000 ms.
  request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;
  using(var response=(HttpWebResponse)request.GetResponse())using(var input=response.GetResponseStream())using(var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
   // ContentLength is -1 when the server sends none, and that is allowed. The read loop below
   // still caps the size.
   if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=o.size))throw new InvalidDataException();
   var buffer=new byte[65536];int read;
   // Example: 30000 of 60000 bytes written shows 50%. A new generation aborts the download, and
   // bytes beyond o.size fail it.
   while((read=input.Read(buffer,0,buffer.Length))>0) {if(ticket!=Volatile.Read(ref generation))throw new OperationCanceledException();if(output.Length+read>o.size)throw new InvalidDataException();output.Write(buffer,0,read);status="ดาวน์โหลด "+o.v+" • "+(output.Length*100/o.size)+"%";}
  }
  VerifyFile(o,file);
 }
 static string staged;
 /// <summary>
 /// Callers hold Gate. Deleting the staged file is what keeps stale offers from being installed.
 /// </summary>
 static void Clear(){ready=null;if(staged!=null)File.Delete(staged);staged=null;}
 internal static void OnExit(){
  // Setting exiting and bumping generation stop any in-flight Stage from publishing while the swap
  // runs.
  try{lock(Gate){exiting=true;generation++;if(ready==null||!Enabled)return;var exe=Application.ExecutablePath;ReplaceChecked(exe,staged,ready);CareLog.Record("updated-"+ready.v,null);}}
  catch(Exception error){CareLog.Record("update-replace",error);}
 }
 internal static void Settings(Form owner) {
  // An elevated run only shows advice. A portable run can install per user, enable the flag and
  // reveal the copy in Explorer. An installed run toggles the flag.
  try{var enabled=File.Exists(Flag);if(Elevated()){CareDialog.Ask(owner,"เปิดโปรแกรมด้วยสิทธิ์ปกติ","ปิดโปรแกรมแล้วเปิดอีกครั้งโดยไม่เลือก Run as administrator เพื่อติดตั้งหรือรับอัปเดต","ปิด",null);return;}if(!Installed(Application.ExecutablePath)){var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","ZaldeMex");if(!CareDialog.Ask(owner,"ติดตั้งสำหรับบัญชีนี้และเปิดอัปเดต?","ไฟล์แบบพกพาไม่อัปเดตตัวเอง\nติดตั้งที่ "+folder+"\nรับอัปเดตและย้อนรุ่นที่ร้านลงนามเมื่อเปิดสำเนาที่ติดตั้ง","ติดตั้ง","ยกเลิก"))return;var target=Install(Application.ExecutablePath,folder);Directory.CreateDirectory(SuiteLicenseChecker.DataFolder);File.WriteAllText(Flag,"1");CareDialog.Ask(owner,"ติดตั้งแล้ว","ออกจากโปรแกรมนี้ แล้วเปิด ZaldeMex.exe ในโฟลเดอร์ที่เลือกไว้ หากเปิดอัตโนมัติตอนเข้า Windows ให้ตั้งค่าใหม่จากสำเนานั้น","เปิดโฟลเดอร์",null);Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),"/select,\""+target+"\"");return;}var offer=ready;var text=offer==null?"ไม่มีไฟล์ที่รอติดตั้ง":(offer.rb?"รอย้อนรุ่น ":"รออัปเดต ")+offer.v;if(!CareDialog.Ask(owner,enabled?"ปิดการอัปเดตอัตโนมัติหรือไม่?":"เปิดการอัปเดตอัตโนมัติหรือไม่?",text+"\nรับเฉพาะรุ่นที่ร้านลงนาม รวมการย้อนรุ่น ติดตั้งเมื่อออกจากโปรแกรม เก็บไฟล์เดิม .previous",enabled?"ปิดการอัปเดต":"เปิดการอัปเดต","ยกเลิก"))return;
  // Disabling bumps generation, resets busy and deletes any staged file. Enabling starts an
  // immediate check.
  lock(Gate){if(enabled){File.Delete(Flag);generation++;Interlocked.Exchange(ref busy,0);Clear();}else{Directory.CreateDirectory(SuiteLicenseChecker.DataFolder);File.WriteAllText(Flag,"1");}}if(!enabled)CheckNow();
  }catch(Exception error){CareLog.Record("update-settings",error);CareDialog.Ask(owner,"ตั้งค่าการอัปเดตไม่ได้",error.Message,"ปิด",null);} }
 static int checking;
 static bool exiting;
 internal static void CheckNow() {
  // The checking exchange allows one check at a time, and no check starts while a staging run
  // holds busy.
  if(!Enabled||Volatile.Read(ref busy)!=0||Interlocked.Exchange(ref checking,1)!=0)return;status="กำลังตรวจสอบ…";
  ThreadPool.QueueUserWorkItem(delegate {try{SuiteLicenseChecker.RefreshModule(SuiteLicenseChecker.CreateSuite(),null);}catch(Exception error){CheckFailed();CareLog.Record("update-check",error);}finally{Interlocked.Exchange(ref checking,0);}});
 }
 /// <summary>
 /// The failure text is shown only when no staging run is reporting its own progress.
 /// </summary>
 internal static void CheckFailed(){if(busy==0)status="ตรวจไม่ได้ • ลองใหม่อัตโนมัติ";}
 const string RunKey=@"Software\Microsoft\Windows\CurrentVersion\Run",RunValue="PC Care Tools";
 static string StartCommand{get{return "\""+Application.ExecutablePath+"\" --background";}}
 // Starting with Windows counts as confirmed only when the sign-in entry starts this very copy.
 internal static bool ConfirmedStarting(){using(var key=Registry.CurrentUser.OpenSubKey(RunKey))return key!=null&&String.Equals(key.GetValue(RunValue) as string,StartCommand,StringComparison.OrdinalIgnoreCase);}
 internal static void SetConfirmedStarting(bool on){using(var key=Registry.CurrentUser.CreateSubKey(RunKey)){if(on)key.SetValue(RunValue,StartCommand);else key.DeleteValue(RunValue,false);}}
}
