/*
 * Exercises the printer-sharing page in preview and live modes, plus the static helpers behind it:
 * share-name cleaning, UNC path building and parsing of net view output. The form's private fields
 * are read by reflection through Field, so these tests break if those field names change. Live
 * work comes back on the UI thread, so NextState pumps messages until the status label changes.
 * The live test turns one fix on before building the form and turns it off again in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrinterQueueManager;
using Xunit;

/// <summary>
/// The Printer Sharing page (ShareMainForm) the hub hosts, and the sharing rules it rests on.
/// It runs with the hub's tests: Mono posts every form's awaited work to the thread that made the
/// first control, so forms built on a parallel thread can stall the hub's dialogs.
/// </summary>
[Collection("DORROLINSUITE_DATA_DIR")]
public class ShareMainFormTests
{
    /// <summary>
    /// GetField returns null for an unknown or renamed field, so a wrong name ends in a
    /// NullReferenceException rather than an assertion message.
    /// </summary>
    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void PreviewShowsSampleRowsWithEveryActionLocked()
    {
        using (ShareMainForm f = new ShareMainForm(preview: true))
        {
            ListView local = Field<ListView>(f, "local");
            // The preview's sample rows carry their share status in the second column: one
            // unshared row, then one shared row.
            Assert.Equal(new[] { "ยังไม่แชร์", "แชร์แล้ว" }, local.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            foreach (string name in new[] { "share", "refresh", "browse", "connect", "restore", "rename" })
                Assert.False(Field<Button>(f, name).Enabled, name);
            Assert.All(Field<Button[]>(f, "fixApply"), b => Assert.False(b.Enabled));
            // The same flag goes to ApplyMasterTheme and to Palette, so the list must take the hub
            // palette's CardSoft colour for that theme.
            f.ApplyMasterTheme(true);
            Assert.Equal(SuiteHubForm.HubTheme.Palette(true).CardSoft, local.BackColor);
        }
    }

    [Fact]
    public void RemoteListComesFromNetViewOutput()
    {
        string output = "Shared resources at \\\\SHOP-PC\r\n\r\nShop server\r\n\r\n" +
            "Share name       Type  Used as  Comment\r\n\r\n" +
            "-------------------------------------------------------------------------------\r\n" +
            "HP1020           Print          Front desk\r\n" +
            "Receipt Printer  Print\r\n" +
            "hp1020           Print\r\n" +
            "Users            Disk\r\n" +
            "The command completed successfully.\r\n";
        List<RemoteSharedPrinter> list = PrinterSharingService.ParseNetViewOutput("SHOP-PC", output);
        Assert.Equal(new[] { "HP1020", "Receipt Printer" }, list.Select(p => p.ShareName));
        Assert.Equal(@"\\SHOP-PC\HP1020", list[0].UncPath);
        Assert.Equal("Front desk", list[0].Comment);
    }

    [Fact]
    public void ShareNamesAreCleanedAndPathsBuiltForTheClients()
    {
        // Runs of spaces collapse and '/' is dropped; input with nothing usable falls back to
        // "SharedPrinter".
        Assert.Equal("HP LaserJet 1020 Office", PrinterSharingService.SuggestShareName("HP LaserJet   1020 / Office"));
        Assert.Equal("SharedPrinter", PrinterSharingService.SuggestShareName("*?|"));
        string cleaned, error;
        // Surrounding spaces are trimmed, while a leading dot or a '|' makes the name invalid.
        Assert.True(PrinterSharingService.ValidateShareName("  Laser1 ", out cleaned, out error));
        Assert.Equal("Laser1", cleaned);
        Assert.False(PrinterSharingService.ValidateShareName(".Laser", out cleaned, out error));
        Assert.False(PrinterSharingService.ValidateShareName("A|B", out cleaned, out error));

        ShareablePrinterInfo shared = new ShareablePrinterInfo { Name = "Laser", Shared = true, ShareName = "Laser1" };
        // The first address in the list wins; with an empty list the machine name is used, and an
        // unshared printer gives an empty path.
        Assert.Equal(@"\\192.168.1.5\Laser1", ShareMainForm.UncFor(shared, new List<string> { "192.168.1.5", "10.0.0.2" }));
        Assert.Equal(@"\\" + Environment.MachineName + @"\Laser1", ShareMainForm.UncFor(shared, new List<string>()));
        Assert.Equal("", ShareMainForm.UncFor(new ShareablePrinterInfo { Name = "USB", ShareName = "USB" }, new List<string> { "192.168.1.5" }));

        string host, share;
        Assert.True(PrinterSharingService.TryParseUncInput(@"\\SHOP-PC\Laser1", out host, out share));
        Assert.Equal("SHOP-PC", host); Assert.Equal("Laser1", share);
        // A host without a share part is not a usable printer path.
        Assert.False(PrinterSharingService.TryParseUncInput(@"\\SHOP-PC", out host, out share));
    }

    /// <summary>Pumps messages until the status line leaves the given text.</summary>
    static string NextState(ShareMainForm f, string before)
    {
        Label state = Field<Label>(f, "state");
        // On timeout the loop stops and the unchanged text is returned, so the caller's
        // Assert.Equal shows where the form stalled.
        for (DateTime end = DateTime.UtcNow.AddSeconds(20); state.Text == before && DateTime.UtcNow < end; System.Threading.Thread.Sleep(20)) Application.DoEvents();
        return state.Text;
    }

    [Fact]
    public void LiveScreenReadsItsPrintersAndTheFixStatusAndKeepsAShareAnswer()
    {
        try
        {
            // The fix labels are asserted before Show, so the form reads the fix status while it
            // is being constructed.
            Assert.True(NetworkAndFixService.ApplyFix0bcb(true).Success);
            NetworkAndFixService.ApplyFix011b(false);
            using (ShareMainForm f = new ShareMainForm(preview: false))
            {
                Label[] state = Field<Label[]>(f, "fixState");
                Assert.Equal("ยังไม่ได้แก้", state[0].Text);
                Assert.Equal("แก้แล้ว", state[2].Text);
                Assert.False(Field<Button[]>(f, "fixApply")[2].Enabled);
                // Shown as the hub shows it; WMI is not on this machine, so the list is empty.
                f.Show();
                Assert.Equal("ไม่พบเครื่องพิมพ์ที่แชร์ได้ในเครื่องนี้", NextState(f, "กำลังอ่านรายการเครื่องพิมพ์..."));
                Button refresh = Field<Button>(f, "refresh");
                Assert.True(refresh.Enabled);
                // The share answer (no licence here) stays on screen after the reload it starts.
                ListView local = Field<ListView>(f, "local");
                // The list is empty on this machine, so a row is added by hand. Its Tag carries
                // the ShareablePrinterInfo that the share action reads.
                local.Items.Add(new ListViewItem(new[] { "Laser", "ยังไม่แชร์", "" }) { Tag = new ShareablePrinterInfo { Name = "Laser" } }).Selected = true;
                Field<Button>(f, "share").PerformClick();
                Assert.Equal("กรุณาตรวจสิทธิ์ก่อน", NextState(f, "กำลังแชร์ Laser ..."));
                // The refused share still starts a reload; refresh is enabled again once that
                // reload finishes, and the refusal text must outlast it.
                for (DateTime end = DateTime.UtcNow.AddSeconds(20); !refresh.Enabled && DateTime.UtcNow < end; System.Threading.Thread.Sleep(20)) Application.DoEvents();
                Assert.True(refresh.Enabled);
                Assert.Equal("กรุณาตรวจสิทธิ์ก่อน", Field<Label>(f, "state").Text);
            }
        }
        finally { NetworkAndFixService.ApplyFix0bcb(false); }
    }
}
