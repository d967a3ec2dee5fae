/*
 * Samples three load readings off the UI thread and plots the last minute of them as trend lines.
 * ReadSample appends each reading to the shared samples list and invalidates, and OnPaint redraws
 * the whole list, so that list is the only state passed between them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed partial class SuiteHubForm : Form {
  private sealed partial class TechnicianTrend : Panel {
    private async void ReadSample() {
      // The busy flag stops reads from overlapping, and a hidden panel takes no samples.
      if (busy || !Visible) return;
      busy = true;
      // If revision changes while the read is running, the reading is stale and is dropped.
      int generation = revision;
      try {
        Pulse pulse = await System.Threading.Tasks.Task.Run(delegate {
          return CareChecks.Technician() ? Pulse.Read() : null;
        });
        if (IsDisposed || revision != generation) return;
        if (pulse == null) {
          // A null reading hides the panel.
          Visible = false;
          return;
        }
        samples.Add(pulse);
        // Keeps only samples within 60 seconds of the newest one, then trims the list to at most
        // 16.
        samples.RemoveAll(p => (pulse.At - p.At).TotalSeconds > 60);
        if (samples.Count > 16) samples.RemoveAt(0);
        Invalidate();
      } catch (Exception e) { CareLog.Record("tech-chart", e); } finally { busy = false; }
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      HubTheme theme = hub.theme;
      g.Clear(theme.Card);
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      Color[] colors = new Color[] { theme.Blue, theme.Green, theme.Violet };
      string[] names = new string[] { "CPU", "RAM", "ดิสก์" };
      TextRenderer.DrawText(g, "แนวโน้ม 60 วินาทีล่าสุด", Font, new Point(12, 7), theme.Ink);
      for (int index = 0; index <= 2; index++) {
        // The grid rows fall at y 36, 75 and 114 and are labelled 100%, 50% and 0%.
        int y = 36 + 39 * index;
        TextRenderer.DrawText(g, (100 - 50 * index) + "%", Font, new Point(9, y - 9), theme.Muted);
        using (Pen grid = new Pen(theme.Border)) g.DrawLine(grid, 57, y, Width - 16, y);
      }
      if (samples.Count == 0) return;
      Pulse latest = samples[samples.Count - 1];
      for (int metric = 0; metric < 3; metric++) {
        double? value = latest.Value[metric];
        TextRenderer.DrawText(g, names[metric] + "  " + (value.HasValue ? value.Value.ToString("0") + "%" : "—"), Font, new Point(Width - 356 + metric * 114, 7), colors[metric]);
        PointF? previous = null;
        using (Pen line = new Pen(colors[metric], 2.3f))
        foreach (Pulse sample in samples) {
          double? v = sample.Value[metric];
          // A missing value resets previous, so the line breaks at the gap instead of bridging it.
          if (!v.HasValue) { previous = null; continue; }
          // An age of 0 maps to x = Width-16 and an age of 60 seconds to x = 57. A value of 100
          // gives y = 36 and 50 gives y = 75, which matches the grid.
          PointF point = new PointF(Width - 16 - (float)(latest.At - sample.At).TotalSeconds * (Width - 73) / 60, 114 - (float)v.Value * .78f);
          if (previous.HasValue) g.DrawLine(line, previous.Value, point);
          previous = point;
        }
      }
    }
    /// <summary>
    /// After a PC Doctor check the chart is shown in technician mode only; ReadSample hides it
    /// again when the technician check stops passing.
    /// </summary>
    internal void Load(System.Collections.IEnumerable entries) { Visible = hub.technician; }
    protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
  }
}
