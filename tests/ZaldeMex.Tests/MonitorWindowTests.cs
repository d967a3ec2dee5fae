/*
 * Exercises the monitor window without showing it, reading and calling its private members by
 * reflection. Preview windows run on fake samples. Live builds a window for real data, stops its
 * timer and calls the licence-panel step the hub takes, and tests then push snapshots through
 * UpdateDashboard. The theme test gives the window its own data folder through
 * CUSTOMERMONITOR_DATA_DIR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZaldeMex;

// The live pages are built behind the licence check, as the hub does after a successful check:
// the window's own timer is stopped and its samples are handed over directly. The window itself is
// not shown: a shown top-level monitor window left the hub's unlock-dialog test waiting in Mono.
[Collection("DORROLINSUITE_DATA_DIR")]
public class MonitorWindowTests
{
    /// <summary>
    /// Only private instance fields declared on the object's runtime type are found.
    /// </summary>
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    /// <summary>
    /// The method is looked up by name alone, so it must not be overloaded.
    /// </summary>
    static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    /// <summary>
    /// PerformClick does nothing on a button that cannot be selected, which includes every button
    /// of a window that is never shown, so OnClick is invoked directly.
    /// </summary>
    static void Click(Button b) => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
    /// <summary>
    /// Returns the first cell of each grid row in display order, which is how tests see the results
    /// of sorting and filtering.
    /// </summary>
    static string[] Names(MonitorWindow w) => Field<DataGridView>(w, "grid").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();

    static MonitorWindow Live()
    {
        var w = new MonitorWindow(false);
        // Stopping the timer leaves the test as the only source of samples.
        Field<Timer>(w, "timer").Stop();
        // SetLicensePanel is a delegate field; calling it with false is the step the hub takes
        // after a passing licence check.
        Field<Action<bool>>(w, "SetLicensePanel")(false);
        return w;
    }

    [Fact]
    public void PreviewOpensWithFakeSamples()
    {
        using (var w = new MonitorWindow(true))
        {
            // Preview keeps the timer off and the ping burst disabled, and its fake sample lists
            // two apps and two disks.
            Assert.False(Field<Timer>(w, "timer").Enabled);
            Assert.False(Field<Button>(w, "pingBurstBtn").Enabled);
            Assert.Equal(new[] { "backup.exe", "browser.exe" }, Names(w));
            Assert.Equal(2, Field<Snapshot>(w, "lastSample").Disks.Count);
        }
    }

    [Fact]
    public void LivePagesShowThisMachine()
    {
        // Keeps any internet probe in the live sample on loopback.
        HardwareSensors.InternetHost = "127.0.0.1";
        using (MonitorWindow w = Live())
        {
            Snapshot s;
            // Two reads under the Sampler lock; only the second is handed to the dashboard.
            lock (typeof(Sampler)) { Sampler.Read(null); s = Sampler.Read(null); }
            Call(w, "UpdateDashboard", s);
            Assert.Contains("(" + Environment.ProcessorCount + " คอร์)", Field<Label>(w, "cpuPageHeader").Text);
            Assert.Contains("โปรเซส " + s.ProcessCount.ToString("N0"), Field<Label>(w, "procStatusBar").Text);
            Assert.Equal(s.Apps.Length, Names(w).Length);
            string self = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            // Typing the process name into the search box must filter the grid to matching names;
            // NotEmpty stops an empty grid from passing All trivially.
            Field<TextBox>(w, "search").Text = self;
            Assert.All(Names(w), n => Assert.Contains(self, n, StringComparison.OrdinalIgnoreCase));
            Assert.NotEmpty(Names(w));
            // The network summary goes to the clipboard and must name the LAN state and IP, and
            // the copy button's text changes to confirm.
            Call(w, "CopyNetworkSummary");
            string report = Clipboard.GetText();
            Assert.Contains("LAN: เชื่อมต่อ", report);
            Assert.Contains("IP=" + s.NetLink.Lan.IpAddress, report);
            Assert.Equal("✓ คัดลอกแล้ว", Field<Button>(w, "copyNetBtn").Text);
            // The mini HUD opens as its own form, and CloseMiniHud must dispose it, not just hide
            // it.
            Click(Field<Button>(w, "miniHudBtn"));
            Form hud = Field<Form>(w, "miniHud");
            Assert.True(hud.Visible);
            Call(w, "CloseMiniHud");
            Assert.True(hud.IsDisposed);
        }
    }

    [Fact]
    public void FailingDiskShowsTheTrayWarning()
    {
        using (MonitorWindow w = Live())
        {
            // A snapshot holding nothing but one failing disk is enough to show the tray icon with
            // an icon set.
            var s = new Snapshot { DiskHealth = new Dictionary<string, DiskHealthSnapshot> { { "0", new DiskHealthSnapshot { Health = "เสี่ยงเสีย" } } } };
            Call(w, "CheckCriticalTrayAlert", s);
            NotifyIcon tray = Field<NotifyIcon>(w, "tray");
            Assert.True(tray.Visible);
            Assert.NotNull(tray.Icon);
        }
    }

    [Fact]
    public void ThemeSwitchIsSavedAndReadBack()
    {
        string folder = Path.Combine(Path.GetTempPath(), "monitor-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("CUSTOMERMONITOR_DATA_DIR", folder);
        try
        {
            // Toggling from a preview window writes "light" into theme.txt, and a second window
            // must read it back and start light.
            using (var w = new MonitorWindow(true)) Click(Field<Button>(w, "themeToggleBtn"));
            Assert.Equal("light", File.ReadAllText(Path.Combine(folder, "theme.txt")));
            using (var w = new MonitorWindow(true)) Assert.False(Field<MonitorWindow.ThemePalette>(w, "theme").IsDark);
        }
        finally
        {
            // Set back to null so later windows use their default folder again.
            Environment.SetEnvironmentVariable("CUSTOMERMONITOR_DATA_DIR", null);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void RulesSortOrderAndTrendWindow()
    {
        using (var w = new MonitorWindow(true))
        {
            Call(w, "UpdateDashboard", new Snapshot { Apps = new[] {
                new AppLoad { Name = "b", Cpu = 5, Ram = 10, Io = 3 }, new AppLoad { Name = "a", Cpu = 5, Ram = 30, Io = 1 },
                new AppLoad { Name = "c", Cpu = 9, Ram = 20, Io = 2 } } });
            Assert.Equal(new[] { "c", "a", "b" }, Names(w));   // CPU, ties by name
            Button[] sort = Field<Button[]>(w, "sortButtons");
            // Sort button 1 orders by RAM, highest first (a 30, c 20, b 10); button 2 orders by
            // I/O (b 3, c 2, a 1).
            Click(sort[1]); Assert.Equal(new[] { "a", "c", "b" }, Names(w));
            Click(sort[2]); Assert.Equal(new[] { "b", "c", "a" }, Names(w));
            // The CPU trend keeps 300 one-second points (5 minutes), the preview filled 32.
            object trend = Field<object>(w, "bigCpuTrend");
            // Appending 0 to 299 pushes out the 32 preview points, leaving exactly 300 with 0 as
            // the oldest.
            for (int i = 0; i < 300; i++) Call(trend, "Append", (double)i);
            var points = Field<Queue<double>>(trend, "points");
            Assert.Equal(300, points.Count);
            Assert.Equal(0d, points.Peek());
            // One more point drops the oldest, so 1 is now at the head.
            Call(trend, "Append", 250d);
            Assert.Equal(1d, points.Peek());
        }
    }
}
