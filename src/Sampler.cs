/*
 * Takes one machine snapshot for the PC Performance Monitor: total and per-core CPU from the
 * Processor counters, RAM, per-disk activity, latency and free space, network rates, every process
 * with its CPU share, working set and I/O rate, uptime and counts, then the slower sensors of
 * HardwareSensors and the health score. Rates are the growth since the previous Read, kept in
 * static state, so callers serialise Read by locking the Sampler type object; the first Read after
 * start gives rates of 0. A value Windows does not give is left null, empty or 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic.Devices;

/// <summary>
/// One sample. Rates are per second, sizes in bytes (the hub's Pulse fills RAM in KB and reads
/// only the ratio). Disks, LatencyMs, DiskFree and DiskSize share their keys (the PhysicalDisk
/// instance, e.g. "0 C:"); DiskHealth is keyed by the first word of that key, the disk number.
/// </summary>
sealed class Snapshot {
    public double Cpu {get;set;}
    public int Cores {get;set;}
    public double[] CpuPerCore {get;set;}
    public long RamUsed {get;set;} public long RamTotal {get;set;}
    public Dictionary<string, double> Disks {get;set;}
    public Dictionary<string, double> LatencyMs {get;set;}
    public Dictionary<string, long> DiskFree {get;set;}
    public Dictionary<string, long> DiskSize {get;set;}
    public Dictionary<string, DiskHealthSnapshot> DiskHealth {get;set;}
    /// <summary>Busy % of all disks together; null when Windows gives no disk counters.</summary>
    public double? Disk {get;set;}
    /// <summary>One row per process, busiest CPU first.</summary>
    public AppLoad[] Apps {get;set;}
    public HealthSummary Health {get;set;}
    public double? SystemTempC {get;set;}
    public GpuSnapshot Gpu {get;set;}
    public NetLinkSnapshot NetLink {get;set;}
    public double NetRecvBytes {get;set;} public double NetSentBytes {get;set;}
    public BatterySnapshot Battery {get;set;}
    public long UptimeSec {get;set;}
    public int ProcessCount {get;set;} public int ThreadCount {get;set;} public int HandleCount {get;set;}
}

/// <summary>
/// One process: CPU as a share of the whole machine, working set in bytes, I/O in bytes per second.
/// </summary>
sealed class AppLoad {
    public string Name {get;set;}
    public double Cpu {get;set;}
    public long Ram {get;set;}
    public long Io {get;set;}
}

static class Sampler
{
    static PerformanceCounter cpuTotal;
    static PerformanceCounter[] cpuCores;
    static Dictionary<string, long> cpuTicks = new Dictionary<string, long>();
    static Dictionary<int, long> ioBytes = new Dictionary<int, long>();
    static Dictionary<string, CounterSample> diskSamples = new Dictionary<string, CounterSample>();
    static DateTime readUtc;
    static DateTime slowDueUtc;
    static Dictionary<string, DiskHealthSnapshot> diskHealth = new Dictionary<string, DiskHealthSnapshot>();
    static BatterySnapshot battery = new BatterySnapshot();
    static Task<NetDiagSnapshot> diagnosis;
    static NetDiagSnapshot diag;
    static DateTime diagDueUtc;

    /// <summary>
    /// previous, when given, lends its disk health and battery instead of asking Windows again;
    /// with null the Sampler asks at most once a minute. Network diagnostics run in the background
    /// every 10 s and appear in the snapshot once the first round ends.
    /// </summary>
    internal static Snapshot Read(Snapshot previous)
    {
        DateTime now = DateTime.UtcNow;
        double seconds = readUtc == DateTime.MinValue ? 0 : (now - readUtc).TotalSeconds;
        readUtc = now;
        var s = new Snapshot { Cores = Environment.ProcessorCount, UptimeSec = (uint)Environment.TickCount / 1000L };
        ReadCpu(s);
        try
        {
            var info = new ComputerInfo();
            s.RamTotal = (long)info.TotalPhysicalMemory;
            s.RamUsed = s.RamTotal - (long)info.AvailablePhysicalMemory;
        }
        catch (Exception ex) when (ex is Win32Exception || ex is NotSupportedException) { }
        ReadDisks(s);
        ReadProcesses(s, seconds);
        double recv, sent;
        s.NetLink = HardwareSensors.ReadNetLink(false, out recv, out sent);
        s.NetRecvBytes = recv; s.NetSentBytes = sent;
        if (diagnosis != null && diagnosis.IsCompleted) { if (diagnosis.Status == TaskStatus.RanToCompletion) diag = diagnosis.Result; diagnosis = null; }
        if (diagnosis == null && now >= diagDueUtc)
        {
            string gateway = s.NetLink.Lan != null && s.NetLink.Lan.Connected ? s.NetLink.Lan.Gateway : s.NetLink.Wifi != null ? s.NetLink.Wifi.Gateway : null;
            diagnosis = Task.Run(() => HardwareSensors.Diagnose(gateway));
            diagDueUtc = now.AddSeconds(10);
        }
        s.NetLink.Diag = diag;
        if (previous != null) { s.DiskHealth = previous.DiskHealth; s.Battery = previous.Battery; }
        else
        {
            if (now >= slowDueUtc) { diskHealth = HardwareSensors.GetDiskHealth(); battery = HardwareSensors.ReadBattery(); slowDueUtc = now.AddMinutes(1); }
            s.DiskHealth = diskHealth; s.Battery = battery;
        }
        s.SystemTempC = HardwareSensors.ReadSystemTempC();
        s.Gpu = HardwareSensors.ReadGpu();
        s.Health = HardwareSensors.EvaluateHealth(s);
        return s;
    }

    /// <summary>
    /// "Processor" counters: _Total and one instance per logical processor. A counter's first
    /// value is 0, so the first Read shows an idle CPU.
    /// </summary>
    static void ReadCpu(Snapshot s)
    {
        s.CpuPerCore = new double[s.Cores];
        try
        {
            if (cpuTotal == null)
            {
                cpuCores = Enumerable.Range(0, s.Cores).Select(i => new PerformanceCounter("Processor", "% Processor Time", i.ToString(), true)).ToArray();
                cpuTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
            }
            s.Cpu = Math.Min(100, cpuTotal.NextValue());
            for (int i = 0; i < s.Cores; i++) s.CpuPerCore[i] = Math.Min(100, cpuCores[i].NextValue());
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is UnauthorizedAccessException) { cpuTotal = null; }
    }

    /// <summary>
    /// PhysicalDisk counters per instance ("0 C: D:"), with the space of the drive letters the
    /// instance names. Where Windows gives no disk counters, each ready fixed drive is listed
    /// with its space and 0 % busy.
    /// </summary>
    static void ReadDisks(Snapshot s)
    {
        s.Disks = new Dictionary<string, double>(); s.LatencyMs = new Dictionary<string, double>();
        s.DiskFree = new Dictionary<string, long>(); s.DiskSize = new Dictionary<string, long>();
        var drives = new Dictionary<string, DriveInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (DriveInfo d in DriveInfo.GetDrives())
            try { if (d.DriveType == DriveType.Fixed && d.IsReady) drives[d.Name.Length > 1 ? d.Name.TrimEnd('\\') : d.Name] = d; } catch (IOException) { }
        InstanceDataCollectionCollection data = null;
        try { if (PerformanceCounterCategory.Exists("PhysicalDisk")) data = new PerformanceCounterCategory("PhysicalDisk").ReadCategory(); }
        catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is UnauthorizedAccessException) { }
        if (data == null || !data.Contains("% Disk Time"))
        {
            foreach (var d in drives) { s.Disks[d.Key] = 0; Space(s, d.Key, d.Value); }
            return;
        }
        var now = new Dictionary<string, CounterSample>();
        foreach (InstanceData busy in data["% Disk Time"].Values)
        {
            string name = busy.InstanceName;
            now["t" + name] = busy.Sample;
            double pct = 0, ms = 0;
            CounterSample before;
            if (diskSamples.TryGetValue("t" + name, out before)) pct = Math.Min(100, CounterSample.Calculate(before, busy.Sample));
            InstanceData latency = data.Contains("Avg. Disk sec/Transfer") ? data["Avg. Disk sec/Transfer"][name] : null;
            if (latency != null)
            {
                now["l" + name] = latency.Sample;
                if (diskSamples.TryGetValue("l" + name, out before)) ms = CounterSample.Calculate(before, latency.Sample) * 1000;
            }
            if (name == "_Total") { s.Disk = pct; continue; }
            s.Disks[name] = pct; s.LatencyMs[name] = ms;
            foreach (string letter in name.Split(' ').Skip(1))
            {
                DriveInfo drive;
                if (drives.TryGetValue(letter, out drive)) Space(s, name, drive);
            }
        }
        diskSamples = now;
    }

    static void Space(Snapshot s, string key, DriveInfo drive)
    {
        try
        {
            long free, size;
            s.DiskFree.TryGetValue(key, out free); s.DiskSize.TryGetValue(key, out size);
            s.DiskFree[key] = free + drive.AvailableFreeSpace; s.DiskSize[key] = size + drive.TotalSize;
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Every process but PID 0. CPU is the growth of its processor time since the last Read,
    /// keyed by PID and start time as AppCpuHistory does, over the elapsed time of all cores. I/O
    /// is the growth of the "Process" counter "IO Data Bytes/sec" per PID; 0 where Windows does not
    /// give it.
    /// </summary>
    static void ReadProcesses(Snapshot s, double seconds)
    {
        var io = new Dictionary<int, long>();
        try
        {
            var data = new PerformanceCounterCategory("Process").ReadCategory();
            if (data.Contains("IO Data Bytes/sec") && data.Contains("ID Process"))
                foreach (InstanceData pid in data["ID Process"].Values)
                {
                    InstanceData bytes = data["IO Data Bytes/sec"][pid.InstanceName];
                    if (bytes != null) io[(int)pid.RawValue] = bytes.RawValue;
                }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is UnauthorizedAccessException || ex is NotImplementedException) { }
        var ticks = new Dictionary<string, long>();
        var apps = new List<AppLoad>();
        double budget = seconds * TimeSpan.TicksPerSecond * s.Cores;
        Process[] processes = Process.GetProcesses();
        s.ProcessCount = processes.Length;
        foreach (Process p in processes)
            using (p)
            {
                try
                {
                    if (p.Id == 0) continue;
                    var app = new AppLoad { Name = p.ProcessName, Ram = p.WorkingSet64 };
                    s.ThreadCount += p.Threads.Count;
                    s.HandleCount += p.HandleCount;
                    long now, before;
                    if (io.TryGetValue(p.Id, out now))
                    {
                        if (ioBytes.TryGetValue(p.Id, out before) && now >= before && seconds > 0) app.Io = (long)((now - before) / seconds);
                    }
                    apps.Add(app);
                    string key = p.Id + "-" + p.StartTime.ToUniversalTime().Ticks;
                    ticks[key] = now = p.TotalProcessorTime.Ticks;
                    if (budget > 0 && cpuTicks.TryGetValue(key, out before) && now > before) app.Cpu = Math.Min(100, 100d * (now - before) / budget);
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        cpuTicks = ticks; ioBytes = io;
        s.Apps = apps.OrderByDescending(a => a.Cpu).ThenByDescending(a => a.Ram).ToArray();
    }
}
