/*
 * Builds the suite hub's unlock dialog and its health sampling. KeyUnlockDialog takes a shop key,
 * checks it for the given module on a worker thread through SuiteLicenseChecker, shows the
 * module's resulting status, runs an optional follow-up callback and then closes itself.
 * Pulse.Read takes one blocking snapshot of CPU, memory, disk activity, temperature and
 * fixed-drive space from WMI and DriveInfo. When enough data is present it also computes a health
 * score and alerts. OverviewPanel keeps a history of these snapshots and reads its colours from
 * the hub's current theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed partial class SuiteHubForm : Form
{
    sealed partial class KeyUnlockDialog : Form
    {
        /// <summary>
        /// Builds every control in code against the given theme palette; afterUnlock runs only
        /// after a successful unlock, and its text, if not null, replaces the status line.
        /// </summary>
        internal KeyUnlockDialog(SuiteModuleInfo module,HubTheme theme,string machineCode,Func<Task<string>> afterUnlock)
        {
            mod=module; this.afterUnlock=afterUnlock; pal=theme; Text="ปลดล็อก "+mod.Title;
            Font=new Font("Leelawadee UI",9.5F); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false;
            StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(470,275); BackColor=pal.Canvas; ForeColor=pal.Ink; DoubleBuffered=true;
            // Passes the dark-theme flag to DWM once a window handle exists; any failure is
            // ignored and the default frame is kept.
            HandleCreated+=delegate{ try{ int dark=pal.IsDark?1:0;DwmSetWindowAttribute(Handle,20,ref dark,4);}catch{} };
            Panel card=new Panel{Location=new Point(16,16),Size=new Size(438,243),BackColor=pal.Card};
            // Clears the panel to the canvas colour before filling the rounded path, so the
            // corners outside the 16-pixel radius match the dialog background.
            card.Paint+=delegate(object s,PaintEventArgs e){ e.Graphics.SmoothingMode=SmoothingMode.AntiAlias; e.Graphics.Clear(pal.Canvas); using(GraphicsPath p=RoundedRect(new RectangleF(0.5F,0.5F,card.Width-1.5F,card.Height-1.5F),16))using(SolidBrush cd=new SolidBrush(pal.Card))using(Pen pen=new Pen(pal.Border,1F)){e.Graphics.FillPath(cd,p);e.Graphics.DrawPath(pen,p);} };
            Controls.Add(card);
            Label t=new Label{Text="ปลดล็อก "+mod.Title,Font=new Font("Leelawadee UI",13.5F,FontStyle.Bold),ForeColor=pal.Ink,BackColor=Color.Transparent,Location=new Point(22,18),AutoSize=true};
            Label d=new Label{Text=(mod.ProductId=="pc-care-tools"?mod.Subtitle:"ผลิตภัณฑ์: "+mod.ProductId)+"  ·  กรอกคีย์ที่ได้รับจากร้าน",Font=new Font("Leelawadee UI",8.5F),ForeColor=pal.Muted,BackColor=Color.Transparent,Location=new Point(22,46),AutoSize=true};
            Label code=new Label{Text="รหัสเครื่อง: "+machineCode,Font=new Font("Leelawadee UI",9F,FontStyle.Bold),ForeColor=pal.Blue,BackColor=Color.Transparent,Location=new Point(22,74),AutoSize=true};
            copyBtn=new PillButton("คัดลอกรหัสเครื่อง"){Location=new Point(282,68),Size=new Size(134,28)};copyBtn.SetColors(pal.CardSoft,pal.Border,pal.Ink,pal.Border);
            // Clipboard errors are swallowed, and then the label keeps its original text.
            copyBtn.Click+=delegate{ try{Clipboard.SetText(machineCode);copyBtn.Text="✓ คัดลอกแล้ว";}catch{} };
            Panel inputPanel=new Panel{Location=new Point(22,108),Size=new Size(394,38),BackColor=pal.CardSoft,Padding=new Padding(12,8,12,6)};
            keyInput=new TextBox{Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,BackColor=pal.CardSoft,ForeColor=pal.Ink,Font=new Font("Leelawadee UI",11F,FontStyle.Bold),CharacterCasing=CharacterCasing.Upper};
            // The cue banner is sent from HandleCreated because the message needs a live edit
            // handle.
            keyInput.HandleCreated+=delegate{ SendMessage(keyInput.Handle,EmSetCueBanner,(IntPtr)1,"กรอกคีย์ปลดล็อก เช่น XXXX-XXXX-XXXX-XXXX"); };
            inputPanel.Controls.Add(keyInput);
            feedbackLbl=new Label{Text=mod.StatusText,Font=new Font("Leelawadee UI",8.5F),ForeColor=pal.Muted,BackColor=Color.Transparent,Location=new Point(22,152),Size=new Size(394,24)};
            activateBtn=new PillButton("ปลดล็อกเลย"){Location=new Point(22,186),Size=new Size(260,38)};activateBtn.SetColors(pal.Blue,ControlPaint.Light(pal.Blue,0.14F),pal.IsDark?Color.FromArgb(9,14,26):Color.White,Color.Transparent);
            activateBtn.Click+=async delegate{ await DoActivateAsync(); };
            closeBtn=new PillButton("ปิดหน้าต่าง"){Location=new Point(292,186),Size=new Size(124,38)};closeBtn.SetColors(pal.CardSoft,pal.Border,pal.Ink,pal.Border);closeBtn.Click+=delegate{Close();};
            card.Controls.AddRange(new Control[]{t,d,code,copyBtn,inputPanel,feedbackLbl,activateBtn,closeBtn});
            // Enter starts the same activation as the button, and SuppressKeyPress stops the key
            // reaching the text box.
            keyInput.KeyDown+=async delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return){e.SuppressKeyPress=true;await DoActivateAsync();} };
        }
        /// <summary>
        /// Validates the key, refreshes the module off the UI thread, then updates the UI from
        /// mod's new Unlocked and StatusText values.
        /// </summary>
        async Task DoActivateAsync()
        {
            // A blank or whitespace-only key is rejected locally with an amber message and never
            // reaches the checker.
            string key=(keyInput.Text??"").Trim(); if(key.Length==0){feedbackLbl.ForeColor=pal.Amber;feedbackLbl.Text="กรุณากรอกคีย์ปลดล็อกก่อนครับ";return;}
            activateBtn.Enabled=false;activateBtn.Text="กำลังตรวจสอบกับเซิร์ฟเวอร์…";feedbackLbl.ForeColor=pal.Muted;feedbackLbl.Text="กำลังตรวจสอบลายเซ็นคีย์…";
            try
            {
                await Task.Run(()=>SuiteLicenseChecker.RefreshModule(mod,key));
                // The dialog can be closed while the check runs, so every resume after an await
                // tests IsDisposed before touching controls.
                if(IsDisposed)return;
                feedbackLbl.Text=mod.StatusText;feedbackLbl.ForeColor=mod.Unlocked?pal.Green:pal.Red;
                if(mod.Unlocked)
                {
                    activateBtn.Text="✓ ปลดล็อกสำเร็จแล้ว";
                    if(afterUnlock!=null){string resultText=await afterUnlock();if(IsDisposed)return;if(resultText!=null)feedbackLbl.Text=resultText;}
                    // The 700 ms pause keeps the success message visible before the dialog closes.
                    await Task.Delay(700);if(!IsDisposed)Close();
                }
            }
            finally{ if(!IsDisposed&&!mod.Unlocked){activateBtn.Enabled=true;activateBtn.Text="ปลดล็อกเลย";} }
        }
    }

    /// <summary>
    /// One timestamped health sample; fields stay null when their source could not be read.
    /// </summary>
    sealed class Pulse
    {
        internal string SystemName, Drive; internal HealthSummary Health; internal DateTime At;
        /// <summary>
        /// Slots 0–3 hold processor %, memory %, disk-time % and temperature, in that order.
        /// </summary>
        internal readonly double?[] Value=new double?[4];
        internal static Pulse Read()
        {
            Pulse p=new Pulse(); Snapshot s=new Snapshot{DiskFree=new Dictionary<string,long>(),DiskSize=new Dictionary<string,long>()};
            using(ManagementObjectSearcher memory=new ManagementObjectSearcher("SELECT Caption,TotalVisibleMemorySize,FreePhysicalMemory FROM Win32_OperatingSystem"))
            using(ManagementObjectCollection memoryResults=memory.Get())
                foreach(ManagementBaseObject m in memoryResults)using(m)
                {
                    // Both WMI memory figures use the same unit, so the ratio is unit-free: total
                    // 16,000,000 and free 4,000,000 give 75.0.
                    p.SystemName=Convert.ToString(m["Caption"]).Replace("Microsoft ","");s.RamTotal=Convert.ToInt64(m["TotalVisibleMemorySize"]);s.RamUsed=s.RamTotal-Convert.ToInt64(m["FreePhysicalMemory"]);if(s.RamTotal>0)p.Value[1]=100.0*s.RamUsed/s.RamTotal;
                }
            p.Value[0]=Counter("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'","PercentProcessorTime");
            p.Value[2]=Counter("SELECT PercentDiskTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'","PercentDiskTime");
            p.Value[3]=HardwareSensors.ReadSystemTempC();
            // A missing CPU reading counts as 0 for scoring; the lock serializes GetDiskHealth
            // with any other code that locks the same type object.
            s.Cpu=p.Value[0]??0; lock(typeof(Sampler))s.DiskHealth=HardwareSensors.GetDiskHealth();
            // Only ready fixed drives are measured, and a drive that throws IOException mid-read
            // is skipped.
            foreach(DriveInfo d in DriveInfo.GetDrives().Where(d=>d.DriveType==DriveType.Fixed && d.IsReady))
            {
                try
                {
                    s.DiskSize[d.Name]=d.TotalSize; s.DiskFree[d.Name]=d.AvailableFreeSpace;
                    // Only the system drive is described, and 1073741824 bytes count as one GB:
                    // 256,060,514,304 bytes shows as 238.5.
                    if(d.Name.Equals(Path.GetPathRoot(Environment.SystemDirectory),StringComparison.OrdinalIgnoreCase))
                        p.Drive=string.Format("ไดรฟ์ {0} ว่าง {1:N1} จาก {2:N1} GB",d.Name,s.DiskFree[d.Name]/1073741824D,s.DiskSize[d.Name]/1073741824D);
                }catch(IOException){}
            }
            // Health is evaluated only with CPU, memory and at least one drive present; otherwise
            // it stays null.
            if(p.Value[0].HasValue && p.Value[1].HasValue && s.DiskSize.Count>0)
            {
                p.Health=HardwareSensors.EvaluateHealth(s);
                // A temperature of 85 or above costs 15 points, floored at 0 (a score of 10
                // becomes 0), and puts the heat alert first.
                if(p.Value[3].GetValueOrDefault()>=85 && p.Value[3].HasValue){p.Health.Score=Math.Max(0,p.Health.Score-15);p.Health.Alerts=new[]{"อุณหภูมิระบบสูง • ตรวจการระบายความร้อน"}.Concat(p.Health.Alerts).ToArray();}
            }
            p.At=DateTime.Now; return p;
        }
        /// <summary>
        /// Returns the first non-null value, clamped to 0–100 (104 becomes 100), or null when there
        /// is no row or WMI throws ManagementException.
        /// </summary>
        static double? Counter(string query,string field)
        {
            try{ using(ManagementObjectSearcher searcher=new ManagementObjectSearcher(query))using(ManagementObjectCollection counters=searcher.Get())foreach(ManagementBaseObject counter in counters)using(counter)if(counter[field]!=null)return Math.Max(0,Math.Min(100,Convert.ToDouble(counter[field])));}catch(ManagementException){}
            return null;
        }
    }

    sealed partial class OverviewPanel : Panel
    {
        readonly SuiteHubForm hub; readonly System.Windows.Forms.Timer clock=new System.Windows.Forms.Timer{Interval=4000}; readonly List<Pulse> history=new List<Pulse>(); readonly Button scan,license,details; readonly Button[] quick; readonly ProgressBar loading=new ProgressBar{Style=ProgressBarStyle.Marquee,Visible=false};
        readonly Font title=new Font("Leelawadee UI",18F,FontStyle.Bold),heading=new Font("Leelawadee UI",12F,FontStyle.Bold),body=new Font("Leelawadee UI",10F),numeric=new Font("Segoe UI",20F,FontStyle.Bold),small=new Font("Leelawadee UI",9F); bool sampling,failed; int generation; Rectangle hero,advice,tools,metrics;
        /// <summary>
        /// Reads the hub's theme on each access, so a theme change on the hub is seen on the next
        /// use.
        /// </summary>
        private HubTheme T { get { return hub.theme; } }
    }
}
