/*
 * Checks the sampler and sensors against this machine, and the health score against hand-built
 * snapshots. Sampler reads lock on the Sampler type, the same lock the monitor window tests take,
 * so reads from different test classes never interleave. The consent test swaps
 * DORROLINSUITE_DATA_DIR for its own folder, which is why the class joins that collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// HistorySession's consent files live in DORROLINSUITE_DATA_DIR, which is process-wide.
[Collection("DORROLINSUITE_DATA_DIR")]
public class MonitorTests
{
    static Snapshot Read()
    {
        // Calls Read(null) under the shared lock; callers that need two reads in a row take the
        // lock themselves.
        lock (typeof(Sampler)) return Sampler.Read(null);
    }

    [Fact]
    public void SamplerReadsThisMachine()
    {
        // Probes aimed at the internet go to loopback instead.
        HardwareSensors.InternetHost = "127.0.0.1";
        // The first read is a baseline; the second read, after the spin, is the one checked.
        Read();
        // Spin a little so this process has CPU time to book between the two reads.
        var spin = Stopwatch.StartNew(); while (spin.ElapsedMilliseconds < 300) { }
        Snapshot s = Read();
        Assert.Equal(Environment.ProcessorCount, s.Cores);
        Assert.Equal(s.Cores, s.CpuPerCore.Length);
        Assert.InRange(s.Cpu, 0, 100);
        Assert.True(s.RamTotal > s.RamUsed && s.RamUsed > 0);
        Assert.NotEmpty(s.Disks);
        Assert.True(s.DiskSize.Values.First() > 0 && s.DiskSize.Keys.All(s.Disks.ContainsKey));
        Assert.True(s.UptimeSec > 0 && s.ProcessCount > 0 && s.ThreadCount > 0);
        string me = Process.GetCurrentProcess().ProcessName;
        Assert.Contains(s.Apps, a => a.Name == me && a.Ram > 0 && a.Cpu > 0);
        // Apps must come sorted by CPU, highest first.
        Assert.Equal(s.Apps.OrderByDescending(a => a.Cpu).Select(a => a.Cpu), s.Apps.Select(a => a.Cpu));
        Assert.NotNull(s.NetLink);
        Assert.NotNull(s.Health);
        // What only Windows gives is absent here.
        Assert.False(s.Gpu.Available);
        Assert.False(s.Battery.Present);
    }

    [Fact]
    public void PingBurstAndDiagnosticsOnLoopback()
    {
        // Three pings to loopback must all answer with no loss.
        string burst = HardwareSensors.RunPingBurst("127.0.0.1", 3);
        Assert.Contains("ตอบ 3/3", burst);
        Assert.Contains("Loss 0%", burst);
        HardwareSensors.InternetHost = "127.0.0.1";
        NetDiagSnapshot diag = HardwareSensors.Diagnose(null);
        // With null passed, the gateway ping comes back null, while the internet host, set to
        // loopback, shows no loss and DNS passes.
        Assert.Null(diag.GatewayPingMs);
        Assert.Equal(0, diag.InternetLossPercent);
        Assert.True(diag.DnsOk);
    }

    static Snapshot Calm()
    {
        // No threshold is crossed here: 20% CPU, 20% RAM and half the disk free, so the score is
        // 100 with no alerts.
        return new Snapshot { Cpu = 20, RamUsed = 2, RamTotal = 10,
            DiskFree = new Dictionary<string, long> { { "0 C:", 50 } }, DiskSize = new Dictionary<string, long> { { "0 C:", 100 } } };
    }

    [Fact]
    public void HealthWarnsOnHighCpuAndLowDisk()
    {
        // 95% CPU costs 25 and 4% free disk costs 20, giving 55; the disk alert is listed before
        // the CPU alert.
        Snapshot s = Calm(); s.Cpu = 95; s.DiskFree["0 C:"] = 4;
        HealthSummary h = HardwareSensors.EvaluateHealth(s);
        Assert.Equal(100 - 25 - 20, h.Score);
        Assert.Equal("เสี่ยง", h.Level);
        Assert.Equal(2, h.Alerts.Length);
        Assert.StartsWith("ไดรฟ์ 0 C: เหลือพื้นที่ 4.0%", h.Alerts[0]);
        Assert.StartsWith("CPU ใช้งานสูง 95%", h.Alerts[1]);
    }

    [Fact]
    public void HealthThresholds()
    {
        HealthSummary calm = HardwareSensors.EvaluateHealth(Calm());
        Assert.Equal(100, calm.Score); Assert.Equal("ปกติ", calm.Level); Assert.Empty(calm.Alerts);
        // At 75% CPU, 80% RAM and 9% free disk, every rule fires: 100 - 10 - 10 - 15 = 65.
        Snapshot s = Calm(); s.Cpu = 75; s.RamUsed = 8; s.DiskFree["0 C:"] = 9;
        Assert.Equal(100 - 10 - 10 - 15, HardwareSensors.EvaluateHealth(s).Score);
        // Just under every threshold, at 74.9% CPU, 70% RAM and exactly 10% free, nothing is
        // deducted.
        s.Cpu = 74.9; s.RamUsed = 7; s.DiskFree["0 C:"] = 10;
        Assert.Equal(100, HardwareSensors.EvaluateHealth(s).Score);
        // The two disk health entries alone bring the otherwise perfect score down to 30, and the
        // first alert names disk 0.
        s.DiskHealth = new Dictionary<string, DiskHealthSnapshot> {
            { "0", new DiskHealthSnapshot { Number = 0, Health = "เสี่ยงเสีย", TempC = 61 } },
            { "1", new DiskHealthSnapshot { Number = 1, Health = "ควรตรวจสอบ" } } };
        HealthSummary bad = HardwareSensors.EvaluateHealth(s);
        Assert.Equal(30, bad.Score); Assert.Equal("เสี่ยง", bad.Level);
        Assert.StartsWith("ดิสก์ #0 สุขภาพเสี่ยงเสีย", bad.Alerts[0]);
        // The hub's Pulse gives RAM in KB and no Disks at all: only the ratio counts.
        var pulse = new Snapshot { Cpu = 10, RamTotal = 16000000, RamUsed = 15000000, DiskFree = new Dictionary<string, long>(), DiskSize = new Dictionary<string, long>() };
        Assert.Equal(80, HardwareSensors.EvaluateHealth(pulse).Score);
    }

    [Fact]
    public void NetLinkFindsTheLanCardWithRates()
    {
        lock (typeof(Sampler))
        {
            // Two reads 50 ms apart, both under the Sampler lock, so the session byte totals can
            // only grow between them.
            NetLinkSnapshot before = HardwareSensors.ReadNetLink(false);
            Thread.Sleep(50);
            double recv, sent;
            NetLinkSnapshot after = HardwareSensors.ReadNetLink(false, out recv, out sent);
            Assert.True(recv >= 0 && sent >= 0);
            Assert.True(after.SessionRecvBytes >= before.SessionRecvBytes);
            // With false passed, no diagnosis is attached to the link.
            Assert.Null(after.Diag);
            // This machine's Ethernet card is up: it is the LAN card and the active link.
            Assert.True(after.Lan.Present && after.Lan.Connected && after.Lan.IpAddress != null);
            Assert.Equal("LAN", after.Kind);
        }
    }

    [Fact]
    public void HistoryConsentDecidesWhatDiagnosticsSend()
    {
        // The variable is process-wide, so the old value is saved here and restored in finally.
        string saved = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");
        // The folder is not created here, so the first steps run before it exists.
        string folder = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", folder);
        try
        {
            using (var history = new HistorySession())
            {
                // Turning off before the data folder exists changes nothing.
                history.SetNetwork(false); history.Enable(false);
                Assert.False(history.Enabled);
                Assert.Null(SuiteDiagnostics.PrepareCheck("usb-guard"));
                // The hub sets the network choice first, then sharing itself.
                history.SetNetwork(true); history.Enable(true);
                Assert.True(history.Enabled && history.NetworkEnabled);
                Assert.StartsWith(folder, HistorySession.Preference);
                // Once both network and sharing are on, the preference file lives under the new
                // folder and PrepareCheck returns data.
                Assert.NotNull(SuiteDiagnostics.PrepareCheck("usb-guard"));
                history.SetNetwork(false);
                Assert.False(history.NetworkEnabled);
                history.Enable(false);
                Assert.False(SuiteDiagnostics.NetworkEnabled);
                Assert.Null(SuiteDiagnostics.PrepareCheck("usb-guard"));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORROLINSUITE_DATA_DIR", saved);
            // Delete has no guard, so it relies on enabling history having created the folder.
            Directory.Delete(folder, true);
        }
    }
}
