/*
 * Reads the slower machine sensors that Windows reports: thermal zones, GPU engines and memory,
 * disk health from Windows Storage, the battery, and the LAN and Wi-Fi adapters with their traffic
 * and a few pings. Each reader catches its own failures and answers "no data" (null, Present or
 * Available false, an empty map), so a machine without the sensor still gives a full snapshot.
 * Callers serialise the readers that keep state (GetDiskHealth, ReadNetLink) by locking the
 * Sampler type object. EvaluateHealth turns a snapshot into the 0-100 score and alerts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

static class HardwareSensors
{
    /// <summary>
    /// Host of the internet ping and reverse DNS check in ReadNetLink(true); the same public
    /// address the ping burst button names. ZALDEMEX_PING_HOST points it elsewhere.
    /// </summary>
    internal static string InternetHost = Environment.GetEnvironmentVariable("ZALDEMEX_PING_HOST") ?? "1.1.1.1";
    static readonly Dictionary<string, long[]> nicBytes = new Dictionary<string, long[]>();
    static DateTime nicReadUtc;
    static long sessionRecv, sessionSent;
    static Dictionary<string, CounterSample> gpuEngines = new Dictionary<string, CounterSample>();
    static string gpuName;

    /// <summary>
    /// Hottest "Thermal Zone Information" counter in °C (Windows reports Kelvin), or null.
    /// </summary>
    internal static double? ReadSystemTempC()
    {
        try
        {
            var zones = new PerformanceCounterCategory("Thermal Zone Information");
            double? hottest = null;
            foreach (string zone in zones.GetInstanceNames())
                using (var counter = new PerformanceCounter("Thermal Zone Information", "Temperature", zone, true))
                {
                    double c = counter.NextValue() - 273.15;
                    if (c > 0 && c < 150 && (!hottest.HasValue || c > hottest)) hottest = Math.Round(c, 1);
                }
            return hottest;
        }
        catch { return null; }
    }

    /// <summary>
    /// Windows Storage disks keyed by disk number, with the health labels the care checks compare.
    /// </summary>
    internal static Dictionary<string, DiskHealthSnapshot> GetDiskHealth()
    {
        var disks = new Dictionary<string, DiskHealthSnapshot>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId,MediaType,HealthStatus FROM MSFT_PhysicalDisk")))
            using (var rows = search.Get())
                foreach (ManagementBaseObject row in rows) using (row)
                {
                    string id = Convert.ToString(row["DeviceId"]); int number; int.TryParse(id, out number);
                    int media = Convert.ToInt32(row["MediaType"] ?? 0), health = Convert.ToInt32(row["HealthStatus"] ?? 0);
                    disks[id] = new DiskHealthSnapshot { Number = number, MediaType = media == 4 ? "SSD" : media == 3 ? "HDD" : media == 5 ? "SCM" : "Disk",
                        Health = health == 2 ? "เสี่ยงเสีย" : health == 1 ? "ควรตรวจสอบ" : "ปกติ" };
                }
            // The reliability counters need admin rights; without them the disks keep no temperature.
            using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId,Temperature FROM MSFT_StorageReliabilityCounter")))
            using (var rows = search.Get())
                foreach (ManagementBaseObject row in rows) using (row)
                {
                    DiskHealthSnapshot disk;
                    if (row["Temperature"] != null && disks.TryGetValue(Convert.ToString(row["DeviceId"]), out disk) && Convert.ToDouble(row["Temperature"]) > 0)
                        disk.TempC = Convert.ToDouble(row["Temperature"]);
                }
        }
        catch { }
        return disks;
    }

    /// <summary>
    /// Scores a snapshot from 100 down. Only CPU, the memory ratio, free space per drive and disk
    /// health count, so a partial snapshot (the hub's Pulse) scores the same way; temperature is
    /// left to the caller. The worst alerts come first.
    /// </summary>
    internal static HealthSummary EvaluateHealth(Snapshot s)
    {
        var alerts = new List<KeyValuePair<int, string>>();
        if (s.Cpu >= 90) alerts.Add(new KeyValuePair<int, string>(20, string.Format("CPU ใช้งานสูง {0:0}% • ปิดโปรแกรมที่ไม่ใช้", s.Cpu)));
        else if (s.Cpu >= 75) alerts.Add(new KeyValuePair<int, string>(10, string.Format("CPU ค่อนข้างสูง {0:0}%", s.Cpu)));
        double ram = s.RamTotal > 0 ? 100d * s.RamUsed / s.RamTotal : 0;
        if (ram >= 90) alerts.Add(new KeyValuePair<int, string>(20, string.Format("RAM ใช้ไป {0:0}% • ปิดโปรแกรมที่ไม่ใช้", ram)));
        else if (ram >= 80) alerts.Add(new KeyValuePair<int, string>(10, string.Format("RAM ค่อนข้างเต็ม {0:0}%", ram)));
        if (s.DiskSize != null && s.DiskFree != null)
            foreach (var size in s.DiskSize)
            {
                long free;
                if (size.Value <= 0 || !s.DiskFree.TryGetValue(size.Key, out free)) continue;
                double pct = 100d * free / size.Value;
                if (pct < 5) alerts.Add(new KeyValuePair<int, string>(25, string.Format("ไดรฟ์ {0} เหลือพื้นที่ {1:0.0}% • เครื่องอาจช้าหรือค้าง", size.Key, pct)));
                else if (pct < 10) alerts.Add(new KeyValuePair<int, string>(15, string.Format("ไดรฟ์ {0} เหลือพื้นที่น้อยกว่า 10% • ตรวจไฟล์ขนาดใหญ่", size.Key)));
            }
        if (s.DiskHealth != null)
            foreach (var disk in s.DiskHealth.Values)
            {
                if (disk.Health == "เสี่ยงเสีย") alerts.Add(new KeyValuePair<int, string>(40, "ดิสก์ #" + disk.Number + " สุขภาพเสี่ยงเสีย • สำรองข้อมูลและติดต่อร้าน"));
                else if (disk.Health == "ควรตรวจสอบ") alerts.Add(new KeyValuePair<int, string>(20, "ดิสก์ #" + disk.Number + " ควรตรวจสอบ"));
                if (disk.TempC >= 60) alerts.Add(new KeyValuePair<int, string>(10, "ดิสก์ #" + disk.Number + " ร้อน " + disk.TempC + " °C"));
            }
        int score = Math.Max(0, 100 - alerts.Sum(a => a.Key));
        return new HealthSummary {
            Score = score,
            Level = score >= 85 ? "ปกติ" : score >= 65 ? "ควรตรวจสอบ" : "เสี่ยง",
            Alerts = alerts.OrderByDescending(a => a.Key).Select(a => a.Value).ToArray()
        };
    }

    /// <summary>
    /// First battery from Win32_Battery; its wear from the root\WMI capacity classes when given.
    /// </summary>
    internal static BatterySnapshot ReadBattery()
    {
        var battery = new BatterySnapshot();
        try
        {
            using (var search = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining,BatteryStatus FROM Win32_Battery"))
            using (var rows = search.Get())
                foreach (ManagementBaseObject row in rows) using (row)
                {
                    int status = Convert.ToInt32(row["BatteryStatus"] ?? 0);
                    battery.Present = true; battery.Percent = Convert.ToInt32(row["EstimatedChargeRemaining"] ?? 0);
                    // 2 is "on AC power", 6-9 the charging states.
                    battery.Charging = status == 2 || (status >= 6 && status <= 9);
                    break;
                }
            if (!battery.Present) return battery;
            long full = 0, design = 0;
            var scope = new ManagementScope(@"\\.\root\WMI");
            using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")))
            using (var rows = search.Get()) foreach (ManagementBaseObject row in rows) using (row) full += Convert.ToInt64(row["FullChargedCapacity"]);
            using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DesignedCapacity FROM BatteryStaticData")))
            using (var rows = search.Get()) foreach (ManagementBaseObject row in rows) using (row) design += Convert.ToInt64(row["DesignedCapacity"]);
            if (full > 0 && design > 0) battery.HealthPercent = (int)Math.Min(100, Math.Round(100d * full / design));
        }
        catch { }
        return battery;
    }

    /// <summary>
    /// GPU load (busiest engine type over all processes, as Task Manager adds them up) and video
    /// memory from the "GPU Engine" and "GPU Adapter Memory" counters. Load needs two reads, so the
    /// first call after start shows 0.
    /// </summary>
    internal static GpuSnapshot ReadGpu()
    {
        var gpu = new GpuSnapshot();
        try
        {
            if (gpuName == null)
            {
                gpuName = "";
                using (var search = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                using (var rows = search.Get()) foreach (ManagementBaseObject row in rows) using (row) { gpuName = Convert.ToString(row["Name"]); break; }
            }
            var engines = new PerformanceCounterCategory("GPU Engine").ReadCategory()["Utilization Percentage"];
            var now = new Dictionary<string, CounterSample>();
            var byType = new Dictionary<string, double>();
            foreach (InstanceData engine in engines.Values)
            {
                now[engine.InstanceName] = engine.Sample;
                CounterSample before;
                if (!gpuEngines.TryGetValue(engine.InstanceName, out before)) continue;
                int at = engine.InstanceName.IndexOf("engtype_", StringComparison.Ordinal);
                string type = at < 0 ? "" : engine.InstanceName.Substring(at);
                double sum; byType.TryGetValue(type, out sum);
                byType[type] = sum + CounterSample.Calculate(before, engine.Sample);
            }
            gpuEngines = now;
            var memory = new PerformanceCounterCategory("GPU Adapter Memory").ReadCategory();
            foreach (InstanceData d in memory["Dedicated Usage"].Values) gpu.VramUsed += d.RawValue;
            foreach (InstanceData d in memory["Shared Usage"].Values) gpu.SharedUsed += d.RawValue;
            if (memory.Contains("Dedicated Limit")) foreach (InstanceData d in memory["Dedicated Limit"].Values) gpu.VramTotal += d.RawValue;
            gpu.Available = now.Count > 0;
            gpu.Name = gpuName;
            gpu.Usage = Math.Min(100, byType.Count > 0 ? byType.Values.Max() : 0);
        }
        catch { gpu.Available = false; }
        return gpu;
    }

    internal static NetLinkSnapshot ReadNetLink(bool diagnose)
    {
        double recv, sent;
        return ReadNetLink(diagnose, out recv, out sent);
    }

    /// <summary>
    /// LAN and Wi-Fi adapters (an adapter that is up is preferred), per-adapter rates since the
    /// previous call, and session totals since the first call. recv and sent are the rates over
    /// every adapter but loopback and tunnels. With diagnose, the gateway and InternetHost are
    /// pinged and InternetHost is looked up in reverse through the machine's DNS.
    /// </summary>
    internal static NetLinkSnapshot ReadNetLink(bool diagnose, out double recv, out double sent)
    {
        recv = sent = 0;
        var link = new NetLinkSnapshot();
        DateTime now = DateTime.UtcNow;
        double seconds = (now - nicReadUtc).TotalSeconds;
        nicReadUtc = now;
        var seen = new HashSet<string>();
        NetworkInterface[] nics;
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); } catch (NetworkInformationException) { nics = new NetworkInterface[0]; }
        foreach (NetworkInterface nic in nics.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
        {
            try
            {
                bool up = nic.OperationalStatus == OperationalStatus.Up;
                IPv4InterfaceStatistics stats = nic.GetIPv4Statistics();
                long[] bytes = { stats.BytesReceived, stats.BytesSent }, before;
                seen.Add(nic.Id);
                double r = 0, s = 0;
                if (nicBytes.TryGetValue(nic.Id, out before) && bytes[0] >= before[0] && bytes[1] >= before[1])
                {
                    sessionRecv += bytes[0] - before[0]; sessionSent += bytes[1] - before[1];
                    if (seconds > 0) { r = (bytes[0] - before[0]) / seconds; s = (bytes[1] - before[1]) / seconds; }
                }
                nicBytes[nic.Id] = bytes;
                recv += r; sent += s;
                bool wifi = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                if (!wifi && nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet && nic.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet) continue;
                NetAdapterSnapshot held = wifi ? link.Wifi : link.Lan;
                if (held != null && (held.Connected || !up)) continue;
                IPInterfaceProperties ip = nic.GetIPProperties();
                var adapter = new NetAdapterSnapshot {
                    Present = true, Connected = up, Name = nic.Name, Description = nic.Description,
                    SpeedMbps = nic.Speed > 0 ? nic.Speed / 1000000 : 0,
                    IpAddress = ip.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).FirstOrDefault(),
                    Gateway = ip.GatewayAddresses.Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Select(g => g.Address.ToString()).FirstOrDefault(),
                    Dns = string.Join(", ", ip.DnsAddresses.Select(a => a.ToString())),
                    RecvBytesPerSec = r, SentBytesPerSec = s };
                if (wifi && up) ReadWlan(adapter);
                if (wifi) link.Wifi = adapter; else link.Lan = adapter;
            }
            catch (NetworkInformationException) { }
            catch (PlatformNotSupportedException) { }
        }
        foreach (string gone in nicBytes.Keys.Where(k => !seen.Contains(k)).ToList()) nicBytes.Remove(gone);
        NetAdapterSnapshot active = link.Lan != null && link.Lan.Connected ? link.Lan : link.Wifi != null && link.Wifi.Connected ? link.Wifi : null;
        if (active != null)
        {
            link.Kind = active == link.Lan ? "LAN" : "Wi-Fi";
            link.Name = active.Name; link.SpeedMbps = active.SpeedMbps; link.SignalPercent = active.SignalPercent;
        }
        link.SessionRecvBytes = sessionRecv; link.SessionSentBytes = sessionSent;
        if (diagnose) link.Diag = Diagnose(active != null ? active.Gateway : null);
        return link;
    }

    /// <summary>
    /// SSID and signal of the connected Wi-Fi from "netsh wlan show interfaces"; left null when
    /// netsh is absent or reports nothing.
    /// </summary>
    static void ReadWlan(NetAdapterSnapshot wifi)
    {
        try
        {
            var info = new ProcessStartInfo("netsh", "wlan show interfaces") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process netsh = Process.Start(info))
            {
                string output = netsh.StandardOutput.ReadToEnd(); netsh.WaitForExit(3000);
                foreach (string line in output.Split('\n'))
                {
                    int colon = line.IndexOf(':'); if (colon < 0) continue;
                    string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                    int pct;
                    if (name == "SSID") wifi.Ssid = value;
                    else if (value.EndsWith("%") && wifi.SignalPercent == null && int.TryParse(value.TrimEnd('%'), out pct)) wifi.SignalPercent = pct;
                }
            }
        }
        catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// One gateway ping, three pings to InternetHost and a reverse lookup of it, each with its own
    /// timeout, so an offline machine answers within a few seconds.
    /// </summary>
    internal static NetDiagSnapshot Diagnose(string gateway)
    {
        var diag = new NetDiagSnapshot();
        using (var ping = new Ping())
        {
            if (gateway != null) try { var reply = ping.Send(gateway, 1000); if (reply.Status == IPStatus.Success) diag.GatewayPingMs = reply.RoundtripTime; } catch (PingException) { }
            var times = new List<long>(); const int tries = 3;
            for (int i = 0; i < tries; i++)
                try { var reply = ping.Send(InternetHost, 1000); if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime); } catch (PingException) { }
            if (times.Count > 0) diag.InternetPingMs = (long)Math.Round(times.Average());
            diag.InternetLossPercent = 100 * (tries - times.Count) / tries;
        }
        try
        {
            var watch = Stopwatch.StartNew();
            var lookup = Dns.GetHostEntryAsync(InternetHost);
            diag.DnsOk = lookup.Wait(3000) && !string.IsNullOrEmpty(lookup.Result.HostName);
            if (diag.DnsOk) diag.DnsMs = watch.ElapsedMilliseconds;
        }
        catch (AggregateException) { }
        return diag;
    }

    /// <summary>
    /// Pings host count times (1 s timeout each, 200 ms apart) and describes the replies, loss and
    /// times in one line for the diagnostics card.
    /// </summary>
    internal static string RunPingBurst(string host, int count)
    {
        var times = new List<long>();
        try
        {
            using (var ping = new Ping())
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) System.Threading.Thread.Sleep(200);
                    PingReply reply = ping.Send(host, 1000);
                    if (reply.Status == IPStatus.Success) times.Add(reply.RoundtripTime);
                }
        }
        catch (PingException ex) { return "Ping " + host + " ไม่สำเร็จ: " + (ex.InnerException ?? ex).Message; }
        int loss = count > 0 ? 100 * (count - times.Count) / count : 0;
        if (times.Count == 0) return string.Format("Ping {0} × {1}: ไม่ตอบเลย (Loss {2}%)", host, count, loss);
        return string.Format("Ping {0} × {1}: ตอบ {2}/{1} · Loss {3}% · เฉลี่ย {4:0} ms (ต่ำสุด {5} / สูงสุด {6} ms)",
            host, count, times.Count, loss, times.Average(), times.Min(), times.Max());
    }
}
