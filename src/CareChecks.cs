/*
 * Collects shop diagnostics as display rows and finds old temporary, large and duplicate files,
 * moving only re-checked old temp files to the Recycle Bin. CareChecks runs each probe inside Try,
 * so one failing WMI, registry, event-log or network call adds a single unreadable row instead of
 * stopping the rest. Every probe appends to Rows, and any row flagged as a warning is also copied
 * into Alerts. CareFiles.Scan fills Items, and Recycle checks every entry again against the disk
 * before deleting it. CareRepair lets a technician start an elevated PowerShell that runs sfc, or
 * creates a verified restore point before running DISM and sfc.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;
sealed class CareChecks
{
  /// <summary>
  /// Each row holds three cells: name, value and advice; rows stay in the order the probes ran.
  /// </summary>
  internal readonly List<string[]> Rows = new List<string[]>();
  internal readonly List<string> Alerts = new List<string>();
  /// <summary>
  /// The same rows as list entries for the care page; a warning row is "Attention" with its advice
  /// as the remedy.
  /// </summary>
  internal readonly List<CareFiles.Entry> Entries = new List<CareFiles.Entry>();
  internal void Add(string name, string value, string advice = "", bool warn = false)
  {
    Rows.Add(new[] { name, value, advice });
    Entries.Add(new CareFiles.Entry(name, value, advice, warn ? "Attention" : "OK"));
    // The alert text joins the same three cells, so an empty advice leaves a trailing space.
    if (warn) Alerts.Add(name + ": " + value + " " + advice);
  }
  /// <summary>
  /// Any exception is logged under "diagnostic" and turned into one row under the given name, so
  /// callers never see it. Nested Try calls contain their own failures without ending the outer
  /// probe.
  /// </summary>
  void Try(string name, Action action)
  {
    try { action(); }
    catch (Exception ex) { CareLog.Record("diagnostic", ex); Add(name, "อ่านไม่ได้", "ตรวจสิทธิ์หรือบริการ Windows"); }
  }
  /// <summary>
  /// Returns null when the current identity or role lookup throws, and callers must not treat that
  /// as membership. The group checked is the local machine group WelroVelTechnicians.
  /// </summary>
  internal static bool? TechnicianMembership()
  {
    try
    {
      using (var user = WindowsIdentity.GetCurrent())
        return new WindowsPrincipal(user).IsInRole(Environment.MachineName + "\\WelroVelTechnicians");
    }
    catch (Exception ex) { CareLog.Record("role", ex); return null; }
  }
  internal static bool Technician()
  {
    var role = TechnicianMembership();
    // Needs both confirmed membership and a signed license for "pc-care-tools"; a null membership
    // result counts as false.
    return role == true && SuiteLicenseChecker.HasSignedLicense("pc-care-tools");
  }
  internal static string Warranty => Path.Combine(SuiteLicenseChecker.DataFolder, "warranty.date");
  /// <summary>
  /// Tag of the row that reports a failed check; an entry, so the file-selection summary can
  /// count it like any row.
  /// </summary>
  internal static readonly CareFiles.Entry Blocked = new CareFiles.Entry { Status = "Risk", Remedy = "ตรวจซ้ำ หรือส่ง PermissionDenied52 ให้ช่าง" };
  /// <summary>
  /// One line of the three cells, joined as the saved report joins them.
  /// </summary>
  internal static string Row(string name, string value, string advice) => name + " | " + value + " | " + advice;
  internal static List<CareFiles.Entry> PcDoctor() { var c = new CareChecks(); c.Health(Technician()); return c.Entries; }
  internal static List<CareFiles.Entry> NetworkDoctor() { var c = new CareChecks(); c.Network(); return c.Entries; }
  /// <summary>
  /// What a repair leaves behind: the verdict of the last SFC run in CBS.log and whether Windows
  /// waits for a restart to finish servicing.
  /// </summary>
  internal static List<CareFiles.Entry> WindowsRepair()
  {
    var c = new CareChecks();
    c.Try("SFC", delegate {
      string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Logs\CBS\CBS.log");
      if (!File.Exists(log)) { c.Add("SFC", "ไม่พบ CBS.log", "กด “ตรวจ SFC” เพื่อเริ่มตรวจ"); return; }
      string text;
      // Only the last 4 MB are read; CBS.log is shared with the servicing stack while it writes.
      using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
      using (var reader = new StreamReader(stream)) { stream.Seek(Math.Max(0, stream.Length - 4194304), SeekOrigin.Begin); text = reader.ReadToEnd(); }
      int start = text.LastIndexOf("[SR] Beginning", StringComparison.Ordinal);
      string when = File.GetLastWriteTime(log).ToString("g");
      if (start < 0) { c.Add("SFC", "ยังไม่มีผลตรวจ", "CBS.log " + when); return; }
      string run = text.Substring(start);
      int failed = Regex.Matches(run, @"\[SR\] Cannot repair member file").Count, repaired = Regex.Matches(run, @"\[SR\] Repair(ed|ing corrupted) file").Count;
      c.Add("SFC", failed > 0 ? "ซ่อมไม่ได้ " + failed + " ไฟล์" : repaired > 0 ? "ซ่อมแล้ว " + repaired + " ไฟล์" : "ไม่พบไฟล์เสียหาย",
        failed > 0 ? "ซ่อม DISM + SFC หรือส่ง CBS.log ให้ช่าง" : repaired > 0 ? "เริ่มเครื่องใหม่ให้การซ่อมมีผล" : "CBS.log " + when, failed + repaired > 0);
    });
    c.Try("รอเริ่มใหม่", delegate {
      using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
        c.Add("รอเริ่มใหม่", key != null ? "มีงานซ่อมรอเริ่มเครื่องใหม่" : "ไม่มีงานค้าง", key != null ? "เริ่มเครื่องใหม่ก่อนตรวจซ้ำ" : "Component Based Servicing", key != null);
    });
    return c.Entries;
  }
  /// <summary>
  /// The warranty days left (negative once expired) as plain digits while daily alerts are on and
  /// a date is saved; otherwise null. The tray reminder speaks up at 1 day or less.
  /// </summary>
  internal static string WarrantyNotice()
  {
    DateTime expiry;
    if (!File.Exists(Path.Combine(SuiteLicenseChecker.DataFolder, "care-alerts.enabled")) || !File.Exists(Warranty) ||
      !DateTime.TryParseExact(File.ReadAllText(Warranty), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)) return null;
    return (expiry.Date - DateTime.Today).Days.ToString(CultureInfo.InvariantCulture);
  }
  internal void Reminders()
  {
    Try("อุณหภูมิระบบ", delegate {
      var temp = HardwareSensors.ReadSystemTempC();
      Add("อุณหภูมิระบบ", temp.HasValue ? temp + " °C" : "ไม่มีข้อมูล",
        temp >= 85 ? "ตรวจการระบายความร้อน" : "เซนเซอร์ Thermal Zone ของ Windows",
        temp >= 85);
    });
    Try("ประกัน", delegate {
      if (!File.Exists(Warranty)) return;
      DateTime expiry;
      // The file must hold exactly the yyyy-MM-dd text; a trailing newline or any other format
      // silently adds no row.
      if (!DateTime.TryParseExact(File.ReadAllText(Warranty), "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)) return;
      int days = (expiry.Date - DateTime.Today).Days;
      // Only the last 30 days warn: 30 days left warns, 31 does not, and a past date shows as
      // expired without raising an alert.
      Add("ประกัน", expiry.ToString("d"), days < 0 ? "หมดประกันแล้ว" : "เหลือ " + days + " วัน", days >= 0 && days <= 30);
    });
    Try("พื้นที่", delegate {
      foreach (var drive in DriveInfo.GetDrives().Where(x => x.DriveType==DriveType.Fixed && x.IsReady)) {
        // A drive is low when free space is under a tenth of its size, e.g. under 50 GB on a 500
        // GB drive; 1073741824 converts bytes to GiB.
        var free = drive.AvailableFreeSpace; bool low=free<drive.TotalSize/10;
        Add("ไดรฟ์ " + drive.Name, string.Format("ว่าง {0:N1} / {1:N1} GB",free/1073741824.0,drive.TotalSize/1073741824.0),low?"เหลือน้อยกว่า 10% • ตรวจไฟล์ขนาดใหญ่":"พื้นที่ว่างเพียงพอ",low);
      }
    });
    Try("SSD / HDD", delegate {
      Dictionary<string, DiskHealthSnapshot> health;
      // The lock on the Sampler type object serialises this read with any other code that locks
      // the same object.
      lock (typeof(Sampler)) health = HardwareSensors.GetDiskHealth();
      if (health.Count == 0) Add("SSD / HDD", "ไม่มีข้อมูล", "Windows ไม่รายงานสถานะ");
      foreach (var h in health.Values) {
        bool bad = h.Health == "เสี่ยงเสีย" || h.Health == "ควรตรวจสอบ";
        // A disk warns on either of the two health labels tested just above or at 60 °C and over;
        // a missing temperature never warns.
        bool hot = h.TempC.HasValue && h.TempC.Value >= 60;
        Add(h.MediaType + " #" + h.Number,
          h.Health + (h.TempC.HasValue ? " • " + h.TempC + " °C" : " • ไม่มีอุณหภูมิ"),
          bad ? "สำรองข้อมูลและติดต่อช่าง" : hot ? "ตรวจการระบายความร้อน" : "สถานะจาก Windows Storage",
          bad || hot);
      }
    });
  }
  /// <summary>
  /// Disposes each returned WMI object after its callback runs, so the callback must not keep the
  /// row.
  /// </summary>
  static void Query(string sql, Action<ManagementBaseObject> read)
  {
    using (var search = new ManagementObjectSearcher(sql))
    using (var items = search.Get())
      foreach (ManagementBaseObject row in items) using (row) read(row);
  }
  internal void Health(bool detailed)
  {
    Try("Windows", delegate {
      Query("SELECT Caption,Version,TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem", r => {
        Add("Windows", r["Caption"].ToString(), "Build " + r["Version"]);
        // WMI reports these sizes in kilobytes, so dividing by 1048576 gives GB. For example,
        // 16777216 total and 1677721 free give 90% used and 16.0 GB, which warns.
        double total = Convert.ToDouble(r["TotalVisibleMemorySize"]);
        // A zero total would divide by zero, so the RAM row is skipped.
        if (total <= 0) return;
        double used = 100 * (1 - Convert.ToDouble(r["FreePhysicalMemory"]) / total);
        Add("RAM", string.Format("ใช้ {0:N0}% จาก {1:N1} GB", used, total / 1048576), used >= 90 ? "ปิดโปรแกรมที่ไม่ใช้แล้วตรวจซ้ำ" : "หน่วยความจำขณะตรวจ", used >= 90);
      });
    });
    Try("CPU", delegate {
      Query("SELECT Name,LoadPercentage FROM Win32_Processor", r => {
        // A null LoadPercentage becomes -1, which shows no data and stays under the 90% warning
        // line.
        int load = r["LoadPercentage"] == null ? -1 : Convert.ToInt32(r["LoadPercentage"]);
        Add("CPU", load < 0 ? "ไม่มีข้อมูล" : load + "%", load >= 90 ? "ใช้งานสูง • ตรวจซ้ำเมื่อเครื่องว่าง" : Convert.ToString(r["Name"]), load >= 90);
      });
    });
    Reminders();
    Try("แบตเตอรี่", delegate {
      var b = HardwareSensors.ReadBattery();
      if (b.Present) Add("แบตเตอรี่", b.Percent + "%", b.HealthPercent.HasValue ? "ความจุเทียบเมื่อใหม่ " + b.HealthPercent + "%" : "ไม่มีข้อมูลความจุ");
    });
    Try("System log", delegate {
      using (var log = new EventLog("System"))
      {
        int errors=0, count = log.Entries.Count, scanned=0; var cutoff = DateTime.Now.AddDays(-1);
        // Walks from the newest entry backwards, reading at most 500 entries and stopping at the
        // first one older than 24 hours.
        for (int i = count - 1; i >= 0 && scanned < 500; i--, scanned++)
        {
          var e = log.Entries[i];
          if (e.TimeGenerated < cutoff) break;
          // The error count rises for every error in range because it is evaluated before the
          // detailed test, but rows are added only for the first five. The low 16 bits give the
          // event ID, e.g. 0x80001B77 gives 7031.
          if (e.EntryType == EventLogEntryType.Error && ++errors <= 5 && detailed)
            Add(e.TimeGenerated.ToString("HH:mm"), e.Source, "Event ID " + (e.InstanceId & 0xffff));
        }
        Add("System Error", errors + " รายการ", "24 ชม. จาก " + scanned + " เหตุการณ์ล่าสุด");
      }
    });
    if (detailed)
    {
      string name = "ข้อมูลเครื่อง";
      Action action = delegate {
        Query("SELECT Manufacturer,Model FROM Win32_ComputerSystem", r => Add("รุ่นเครื่อง", Convert.ToString(r["Manufacturer"]), Convert.ToString(r["Model"])));
        Query("SELECT Name,DriverVersion FROM Win32_VideoController", r => Add("GPU", Convert.ToString(r["Name"]), "Driver " + r["DriverVersion"]));
      };
      Try(name, action);
      Services();
    }
  }
  /// <summary>
  /// Each service is read separately, so a missing service gives its own unreadable row and the
  /// others still run.
  /// </summary>
  internal void Services()
  {
    string[] names = { "wuauserv", "BITS", "Dnscache", "Dhcp", "LanmanServer", "LanmanWorkstation", "Spooler" };
    foreach (string name in names)
      Try(name, delegate {
        using (var svc = new ServiceController(name))
          Add(name, svc.Status.ToString(), svc.Status == ServiceControllerStatus.Stopped ? "หยุดอยู่ • บางบริการเริ่มเมื่อจำเป็น" : svc.DisplayName);
      });
    Try("Windows Update", delegate {
      // The presence of the RebootRequired key alone decides the row; its values are not read.
      using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")) Add("Windows Update", key != null ? "รอเริ่มใหม่" : "ไม่พบสถานะรอเริ่มใหม่", "ตรวจแพตช์ใน Windows Update");
    });
  }
  internal void Network()
  {
    // Shared across all adapters, so an IPv4 address already seen on an earlier adapter is flagged
    // as a duplicate too.
    var addresses = new HashSet<string>();
    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n =>
      n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
      n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
      Try(nic.Name, delegate {
        IPInterfaceProperties ip = nic.GetIPProperties();
        foreach (var a in ip.UnicastAddresses.Where(i => i.Address.AddressFamily == AddressFamily.InterNetwork))
        {
          string value = a.Address.ToString();
          bool duplicate = !addresses.Add(value) || a.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Duplicate;
          // A 169.254.x.x link-local address gets the DHCP/cable advice but no warning flag.
          Add(nic.Name, value, duplicate ? "Windows พบ IP ซ้ำ" : value.StartsWith("169.254.") ? "ตรวจ DHCP และสาย LAN" : "ไม่พบรายงาน IP ซ้ำ", duplicate);
        }
        var gateway = ip.GatewayAddresses.FirstOrDefault();
        // Only the first gateway is pinged, with a 1300 ms timeout; a failed ping still adds a
        // row, and only exceptions reach the nested Try.
        if (gateway == null) Add("Gateway", "ไม่พบ", nic.Name); else Try("Gateway", delegate {
          using (var pinger = new Ping()) {
            var reply = pinger.Send(gateway.Address, 1300);
            Add("Gateway", gateway.Address.ToString(), reply.Status == IPStatus.Success ? reply.RoundtripTime + " ms" : "ไม่ตอบ Ping หรือปิด ICMP");
          }
        });
        Add("DNS", string.Join(", ", ip.DnsAddresses.Select(a => a.ToString())), nic.Name);
      });
    NetAdapterSnapshot wifi;
    lock (typeof(Sampler)) wifi = HardwareSensors.ReadNetLink(false).Wifi;
    // A null signal makes the less-than-40 comparison false, so it neither warns nor gets the
    // closer-to-router advice.
    if (wifi != null && wifi.Connected) Add("Wi-Fi", wifi.SignalPercent.HasValue ? wifi.SignalPercent + "%" : "ไม่มีข้อมูล", wifi.SignalPercent < 40 ? "ลองขยับเข้าใกล้เราเตอร์" : "ความแรงสัญญาณ", wifi.SignalPercent < 40);
    Try("DNS ร้าน", delegate {
      string host = new Uri("https://care-tools.example/api/").Host;
      var lookup = Dns.GetHostAddressesAsync(host);
      // A lookup that times out or returns no address throws, so the outer Try records the failure
      // and the HTTPS check never runs.
      if (!lookup.Wait(4000) || lookup.Result.Length == 0) throw new System.TimeoutException();
      Add("DNS ร้าน", "แปลงชื่อได้", host);
      Try("การเชื่อมต่อ", delegate {
        var request = (HttpWebRequest)WebRequest.Create("https://care-tools.example/api/");
        request.Method = "GET";
        // Redirects are not followed, so the status code reported is the server's first reply.
        request.AllowAutoRedirect = false;
        request.Timeout = 4500;
        request.ReadWriteTimeout = 4500;
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException error) {
          // A WebException that still carries an HTTP response counts as reachable; only errors
          // without any response add a warning.
          response = error.Response as HttpWebResponse;
          if (response == null) { Add("HTTPS", SuiteLicenseChecker.ConnectionError(error), "ตรวจเครือข่ายและเวลาเครื่อง • " + error.Status, true); return; }
        }
        // Only 5xx codes warn; 4xx replies still show that TLS worked.
        using (response) { int code = (int)response.StatusCode; Add("HTTPS", "HTTP " + code, "เชื่อมต่อ TLS ได้ • ยังไม่ได้ทดสอบการเปิดคีย์", code >= 500); }
      });
    });
    Services();
  }
}
sealed class CareFiles
{
  /// <summary>
  /// A result row of the care page: the list item itself, tagged with itself, with the status and
  /// remedy the page reads. A file entry gets its cells from Inspect.
  /// </summary>
  internal sealed class Entry : System.Windows.Forms.ListViewItem {
    internal string Path; internal long Size; internal DateTime Written; internal string Kind;
    internal string Status, Remedy;
    internal Entry() { Tag = this; }
    internal Entry(string name, string value, string advice, string status) : base(new[] { name, value, advice }) {
      Tag = this; Status = status; Remedy = advice;
      // The raw value tags the status cell, so "Running" and "Stopped" services get their colours.
      SubItems[1].Tag = value;
    }
  }
  /// <summary>
  /// Runs the instance scan on a new CareFiles; progress hears where it searches and what it found.
  /// </summary>
  internal static CareFiles Scan(CancellationToken stop, string folder, IProgress<string> progress)
  {
    var files = new CareFiles();
    if (progress != null) progress.Report("กำลังค้นหาไฟล์ใน " + (folder ?? Temp) + " • อ่านอย่างเดียว");
    files.Scan(folder, stop);
    if (progress != null) progress.Report("พบ " + files.Items.Count + " ไฟล์ • กำลังจัดรายการ");
    return files;
  }
  /// <summary>
  /// Gives each found file its cells, status and remedy from its kind, and adds one note row when
  /// the scan was cut short or skipped folders.
  /// </summary>
  internal static List<Entry> Inspect(CareFiles files, CancellationToken stop)
  {
    var rows = new List<Entry>();
    foreach (Entry e in files.Items) {
      stop.ThrowIfCancellationRequested();
      bool temp = e.Kind == "ไฟล์ชั่วคราว";
      e.Text = System.IO.Path.GetFileName(e.Path);
      e.SubItems.Add(string.Format("{0:N1} MB • {1}", e.Size / 1048576.0, e.Kind));
      e.SubItems.Add(e.Path + " • " + e.Written.ToLocalTime().ToString("g"));
      e.Status = temp ? "Action" : "Attention";
      e.Remedy = temp ? "ย้ายไปถังรีไซเคิลได้ • .tmp เกิน 7 วัน" : e.Kind == "ไฟล์ใหญ่" ? "ไฟล์ขนาดใหญ่ • ตรวจว่ายังใช้อยู่ก่อนลบเอง" : "ไฟล์ซ้ำ • เก็บไว้ชุดเดียว ตรวจก่อนลบเอง";
      rows.Add(e);
    }
    if (files.Limited || files.Skipped > 0)
      rows.Add(new Entry("ค้นหาไม่ครบ", "ข้าม " + files.Skipped + " โฟลเดอร์", files.Limited ? "รายการเกินขีดจำกัด • เลือกโฟลเดอร์ที่เล็กลง" : "ไม่มีสิทธิ์อ่านบางโฟลเดอร์", "Attention"));
    return rows;
  }
  internal readonly List<Entry> Items = new List<Entry>();
  internal int Skipped;
  internal bool Limited;
  /// <summary>
  /// Recycle works only on files sitting directly in this local-app-data Temp folder.
  /// </summary>
  internal static string Temp=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Temp");
  /// <summary>
  /// Read-only, hidden, system, reparse-point and offline entries are left out of every scan and
  /// deletion.
  /// </summary>
  static bool Plain(FileSystemInfo f)=>(f.Attributes&(FileAttributes.ReadOnly|FileAttributes.Hidden|FileAttributes.System|FileAttributes.ReparsePoint|FileAttributes.Offline))==0;
  static bool Local(string path)
  {
    string root=Path.GetPathRoot(path);
    // UNC paths and non-fixed drives are rejected, and every ancestor folder is checked so that no
    // linked folder lies on the path.
    if(root.StartsWith(@"\\")||new DriveInfo(root).DriveType!=DriveType.Fixed)return false;
    for(DirectoryInfo d=new DirectoryInfo(path);d!=null;d=d.Parent)if((d.Attributes&FileAttributes.ReparsePoint)!=0)return false;
    return true;
  }
  /// <summary>
  /// Both the write and creation times must be over seven days old, the extension must be .tmp, and
  /// the file must sit directly in Temp, not in a subfolder.
  /// </summary>
  static bool Eligible(FileInfo f)=>f.Exists&&Plain(f)&&f.Extension.Equals(".tmp",StringComparison.OrdinalIgnoreCase)&&
    f.LastWriteTimeUtc<DateTime.UtcNow.AddDays(-7)&&f.CreationTimeUtc<DateTime.UtcNow.AddDays(-7)&&
    string.Equals(f.DirectoryName,Temp,StringComparison.OrdinalIgnoreCase);
  internal static bool Recycle(Entry item)
  {
    FileInfo f=new FileInfo(item.Path);
    // Size and write time must still match the scan, so a file changed or replaced since then is
    // refused. Only entries carrying the temporary-file kind label are accepted.
    if(item.Kind!="ไฟล์ชั่วคราว"||!Local(Temp)||!Eligible(f)||f.Length!=item.Size||f.LastWriteTimeUtc!=item.Written)return false;
    // UICancelOption.ThrowException makes a cancelled or failed delete throw to the caller instead
    // of returning true.
    FileSystem.DeleteFile(f.FullName,UIOption.OnlyErrorDialogs,RecycleOption.SendToRecycleBin,UICancelOption.ThrowException);
    return true;
  }
  internal void Scan(string folder,CancellationToken stop)
  {
    // A null folder means temp mode: only Temp itself is scanned, without subfolders, and only
    // eligible files are kept.
    bool temp=folder==null; string root=folder??Temp;
    if(!Local(root))throw new IOException("เลือกโฟลเดอร์บนดิสก์ภายในที่ไม่ใช่ลิงก์");
    var pending=new Stack<string>();var all=new List<Entry>();pending.Push(root);int visited=0;
    while(pending.Count>0&&!Limited) {
      stop.ThrowIfCancellationRequested();
      try{var folderInfo=new DirectoryInfo(pending.Pop());if(!Local(folderInfo.FullName))continue;
        // Scanning stops with Limited set after 20000 entries. Outside temp mode, files of 1 MiB
        // or more are kept, and only those of 100 MiB or more get a kind. Folders are pushed for a
        // depth-first walk.
        foreach(FileSystemInfo info in folderInfo.EnumerateFileSystemInfos()){stop.ThrowIfCancellationRequested();if(++visited>20000){Limited=true;break;}if(!Plain(info))continue;FileInfo file=info as FileInfo;if(file==null){if(!temp)pending.Push(info.FullName);continue;}if(temp?Eligible(file):file.Length>=1048576)all.Add(new Entry{Path=file.FullName,Size=file.Length,Written=file.LastWriteTimeUtc,Kind=temp?"ไฟล์ชั่วคราว":(file.Length>=104857600?"ไฟล์ใหญ่":null)});}
      }catch(IOException){Skipped++;}catch(UnauthorizedAccessException){Skipped++;}
    }
    // Hash at most 2 GiB in total.
    long budget=2147483648L;
    // Only files sharing a size with another file are hashed, since files of different sizes
    // cannot match.
    if(!temp)foreach(var group in all.GroupBy(f=>f.Size).Where(g=>g.Count()>1)){
      var seen=new Dictionary<string,Entry>();
      foreach(Entry item in group) {
        stop.ThrowIfCancellationRequested();
        // A file larger than the remaining budget is skipped and marks the result limited, while
        // later smaller files may still fit. The budget is charged before the recheck, so skipped
        // files use it up as well.
        if(item.Size>budget){Limited=true;continue;}
        budget-=item.Size;
        try {
          FileInfo current=new FileInfo(item.Path);
          if(!Plain(current)||current.Length!=item.Size||!Local(current.DirectoryName))continue;
          using(FileStream stream=File.OpenRead(item.Path))
          using(SHA256 sha=SHA256.Create()) {
            byte[] buffer=new byte[65536];int read;
            while((read=stream.Read(buffer,0,buffer.Length))>0){stop.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,read,buffer,0);}
            sha.TransformFinalBlock(buffer,0,0);
            string digest=Convert.ToBase64String(sha.Hash);
            Entry first;
            // The first file with a digest and each later match get the same label, which holds
            // the first eight Base64 characters of the digest.
            if(seen.TryGetValue(digest,out first))first.Kind=item.Kind="ซ้ำ • "+digest.Substring(0,8);
            else seen[digest]=item;
          }
        }catch(IOException){Skipped++;}catch(UnauthorizedAccessException){Skipped++;}
      }
    }
    // Files of 1 to 100 MiB that match no other file keep a null kind and are dropped; the rest
    // are sorted by size, largest first, and capped at 500.
    Items.AddRange(all.Where(f=>f.Kind!=null).OrderByDescending(f=>f.Size).Take(500));
    if(all.Count(f=>f.Kind!=null)>500)Limited=true;
  }
}
static class CareRepair {
  internal static int Run(bool repair) {
    // Throws before any process starts unless the technician check passes.
    if(!CareChecks.Technician())throw new UnauthorizedAccessException();
    // In repair mode, exit code 81 means no new restore point with this description was found, and
    // DISM and sfc then do not run. A DISM failure returns DISM's own code without running sfc.
    string script=repair?@"
$ErrorActionPreference='Stop'
try {
  $before=(Get-ComputerRestorePoint | Measure-Object SequenceNumber -Maximum).Maximum
  Checkpoint-Computer -Description 'PC Care Tools before repair' -RestorePointType MODIFY_SETTINGS
  $after=Get-ComputerRestorePoint | Sort-Object SequenceNumber -Descending | Select-Object -First 1
  if(!$after -or $after.SequenceNumber -le $before -or $after.Description -ne 'PC Care Tools before repair'){exit 81}
} catch {exit 81}
& ""$env:SystemRoot\System32\DISM.exe"" /Online /Cleanup-Image /RestoreHealth
if($LASTEXITCODE -ne 0){exit $LASTEXITCODE}
& ""$env:SystemRoot\System32\sfc.exe"" /scannow
exit $LASTEXITCODE":@"& ""$env:SystemRoot\System32\sfc.exe"" /verifyonly; exit $LASTEXITCODE";
    return Elevated(script);
  }
  /// <summary>
  /// Runs the script in a visible elevated PowerShell and waits for its exit code.
  /// </summary>
  internal static int Elevated(string script) {
    string powershell=Path.Combine(Environment.SystemDirectory,@"WindowsPowerShell\v1.0\powershell.exe");
    // EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
    // quotes in the script need no escaping.
    var info=new ProcessStartInfo(powershell,"-NoProfile -NonInteractive -EncodedCommand "+
      Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) {
        WorkingDirectory=Environment.SystemDirectory,
        UseShellExecute=true,Verb="runas"};
    // Blocks until PowerShell ends, which for DISM and sfc can take a long time.
    using(Process process=Process.Start(info)){process.WaitForExit();return process.ExitCode;}
  }
}
/// <summary>
/// Only the GPU name, load, memory figures and optional temperature live here.
/// </summary>
sealed class GpuSnapshot {
    public bool Available {get;set;} public string Name {get;set;} public double Usage {get;set;}
    public long VramUsed {get;set;} public long VramTotal {get;set;} public long SharedUsed {get;set;}
    public double? TempC {get;set;}
}
/// <summary>
/// The health text set on this type is compared against fixed labels in CareChecks to decide
/// whether a disk warns.
/// </summary>
sealed class DiskHealthSnapshot {
    public int Number {get;set;}
    public string MediaType {get;set;}
    public string Health {get;set;}
    public double? TempC {get;set;}
}
sealed class BatterySnapshot {
    public bool Present {get;set;}
    public int Percent {get;set;}
    public bool Charging {get;set;}
    /// <summary>
    /// Null when no capacity figure is available, which the battery row reports as no data.
    /// </summary>
    public int? HealthPercent {get;set;}
}
sealed class NetAdapterSnapshot {
    public bool Present {get;set;}
    public bool Connected {get;set;}
    public string Name {get;set;}
    public string Description {get;set;}
    public long SpeedMbps {get;set;}
    public string IpAddress {get;set;}
    public string Gateway {get;set;}
    public string Dns {get;set;}
    public string Ssid {get;set;}
    /// <summary>
    /// Null means the signal is unknown; the Wi-Fi row then shows no data and raises no warning.
    /// </summary>
    public int? SignalPercent {get;set;}
    public double RecvBytesPerSec {get;set;}
    public double SentBytesPerSec {get;set;}
}
sealed class NetDiagSnapshot {
    public long? GatewayPingMs {get;set;}
    public long? InternetPingMs {get;set;}
    public int InternetLossPercent {get;set;}
    public bool DnsOk {get;set;}
    public long? DnsMs {get;set;}
}
sealed class NetLinkSnapshot {
    public string Kind {get;set;}
    public string Name {get;set;}
    public long SpeedMbps {get;set;}
    public int? SignalPercent {get;set;}
    /// <summary>
    /// CareChecks reads only Wifi, and only its connected flag and signal.
    /// </summary>
    public NetAdapterSnapshot Lan {get;set;}
    public NetAdapterSnapshot Wifi {get;set;}
    public long SessionRecvBytes {get;set;}
    public long SessionSentBytes {get;set;}
    public NetDiagSnapshot Diag {get;set;}
}
sealed class HealthSummary {
    /// <summary>
    /// Score, level and alert list are held together as one summary result.
    /// </summary>
    public int Score {get;set;}
    public string Level {get;set;}
    public string[] Alerts {get;set;}
}
/// <summary>
/// Starts the Windows repair for the care page. Machines the normal run does not suit (a virtual
/// machine, BitLocker on the system drive, or a legacy BIOS start on UEFI firmware) get Safe Mode
/// prepared instead: the repair runs at the next start and the normal start comes back after it.
/// </summary>
static class WindowsRepairRunner {
  internal static bool WillPrepareSafeMode() {
    try {
      using (var search = new ManagementObjectSearcher("SELECT Manufacturer,Model FROM Win32_ComputerSystem"))
      using (var rows = search.Get())
        foreach (ManagementBaseObject row in rows) using (row) {
          string machine = (row["Manufacturer"] + " " + row["Model"]).ToLowerInvariant();
          if (new[] { "virtual", "vmware", "qemu", "kvm", "xen", "innotek" }.Any(machine.Contains)) return true;
        }
      var scope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
      string system = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
      using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DriveLetter,ProtectionStatus FROM Win32_EncryptableVolume")))
      using (var rows = search.Get())
        foreach (ManagementBaseObject row in rows) using (row)
          if (string.Equals(Convert.ToString(row["DriveLetter"]), system, StringComparison.OrdinalIgnoreCase) && Convert.ToInt32(row["ProtectionStatus"]) == 1) return true;
    } catch (Exception ex) { CareLog.Record("repair-mode", ex); }
    try {
      using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
      using (var secure = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
        // PEFirmwareType 1 is a BIOS start; a SecureBoot state key exists only on UEFI firmware.
        return key != null && Convert.ToInt32(key.GetValue("PEFirmwareType", 0)) == 1 && secure != null;
    } catch (Exception ex) { CareLog.Record("repair-mode", ex); return false; }
  }
  /// <summary>
  /// true once the repair has run in the elevated window (a missing restore point, exit code 81,
  /// means it did not). With safe, Safe Mode is prepared and false is returned: nothing has been
  /// repaired yet. UAC refusal and a failed technician check throw.
  /// </summary>
  internal static bool Prepare(System.Windows.Forms.Form owner, bool repair, bool safe) {
    if (!safe) return CareRepair.Run(repair) != 81;
    if (!CareChecks.Technician()) throw new UnauthorizedAccessException();
    string sfc = repair ? "DISM.exe /Online /Cleanup-Image /RestoreHealth & sfc.exe /scannow" : "sfc.exe /verifyonly";
    int code = CareRepair.Elevated(@"
$ErrorActionPreference='Stop'
& bcdedit.exe /set '{current}' safeboot " + (repair ? "network" : "minimal") + @"
if($LASTEXITCODE -ne 0){exit $LASTEXITCODE}
Set-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce' '*PCCareRepair' ('cmd.exe /k ""cd /d %SystemRoot%\System32 & " + sfc + @" & bcdedit.exe /deletevalue {current} safeboot""')
exit 0");
    if (code != 0) throw new InvalidOperationException("Safe Mode: exit " + code);
    // Nothing is repaired before the restart, so the page reports that the repair has not started.
    return false;
  }
}
