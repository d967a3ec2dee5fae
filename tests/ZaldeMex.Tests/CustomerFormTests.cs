/*
 * Tests the Print Queue Fix screen and its LAN printer dialog by reaching private fields and
 * methods through reflection. Apply builds the form's private Snapshot and passes it to
 * ApplySnapshot, so list order, pill texts, chips and the hero title can be checked without a
 * spooler. The ini tests write customer.ini directly or through CustomerSettings.Save, and then
 * read it back through Load or a live form. The dialog tests call the static ParseTarget and feed
 * results straight to AddPrinter, without any network scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrinterQueueManager;
using Xunit;

/// <summary>
/// The Print Queue Fix screen (CustomerForm) and its LAN search dialog, run as the hub and the
/// stand-alone start build them. The user's customer.ini is put back after each test.
/// </summary>
[Collection("Theme")]
public class CustomerFormTests : IDisposable
{
    /// <summary>
    /// Static, so the path is fixed once per class from CustomerSettings.Folder.
    /// </summary>
    static readonly string Ini = Path.Combine(CustomerSettings.Folder, "customer.ini");
    /// <summary>
    /// Taken per test before anything writes. Null means no file existed, and Dispose then deletes
    /// whatever the test created.
    /// </summary>
    readonly byte[] savedIni = File.Exists(Ini) ? File.ReadAllBytes(Ini) : null;

    public void Dispose()
    {
        if (savedIni != null) File.WriteAllBytes(Ini, savedIni); else File.Delete(Ini);
    }

    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static List<string> RowNames(CustomerForm f)
    {
        // _rows holds the rows currently shown, after search filtering and sorting.
        return Field<List<PrinterRow>>(Field<IosPrinterList>(f, "_list"), "_rows").Select(r => r.Name).ToList();
    }

    static void Click(Control c)
    {
        // Control has no public way to raise Click, so the protected OnClick is invoked. This
        // fires Click even on a form that was never shown.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
    }

    /// <summary>Hands one snapshot to the form as the 3-second poll does.</summary>
    static void Apply(CustomerForm f, List<PrinterInfo> printers, List<PrintJobInfo> jobs)
    {
        Type snapType = typeof(CustomerForm).GetNestedType("Snapshot", BindingFlags.NonPublic);
        // Snapshot is a private nested type, so it is created through its non-public constructor.
        object snap = Activator.CreateInstance(snapType, true);
        snapType.GetField("Printers").SetValue(snap, printers);
        snapType.GetField("Jobs").SetValue(snap, jobs);
        // The spooler is always reported as running, so only printer and job state change the
        // result.
        snapType.GetField("Spooler").SetValue(snap, new SpoolerStatusInfo { IsRunning = true, ServiceState = "Running" });
        typeof(CustomerForm).GetMethod("ApplySnapshot", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new[] { snap });
    }

    [Fact]
    public void PreviewScreenShowsSampleRowsWithTabsAndShareCardWorkingAndActionsLocked()
    {
        bool sharing = false;
        // The sharing callback only sets a flag, which proves the share card invokes it.
        using (CustomerForm f = new CustomerForm(preview: true) { OpenSharingModule = () => sharing = true })
        {
            Assert.Equal(new[] { "Office Laser", "Receipt Printer" }, RowNames(f));
            Assert.Equal("เครื่องพิมพ์ใบเสร็จมีงานค้าง", Field<IosHeroCard>(f, "_hero").Title);
            // Preview shows sample rows but locks the left panel, the purge tile and the care
            // card.
            Assert.False(Field<TableLayoutPanel>(f, "_left").Enabled);
            Assert.False(Field<IosQuickToolTile>(f, "_tilePurge").Enabled);
            Assert.False(Field<IosCard>(f, "_careCard").Enabled);

            Click(Field<Button[]>(f, "sectionButtons")[1]);
            // Clicking the second section button must move sectionIndex to 1.
            Assert.Equal(1, Field<int>(f, "sectionIndex"));
            Click(Field<IosShareActionCard>(f, "_shareCard"));
            Assert.True(sharing);
        }
    }

    [Fact]
    public void CareSettingsAreSavedToCustomerIniAndReadBackIntoTheLiveScreen()
    {
        CustomerSettings s = CustomerSettings.Load();
        s.AutoFix = false; s.Notify = true; s.StuckMinutes = 10;
        s.Save();
        // The file stores key=value lines, as the StuckMinutes entry shows.
        Assert.Contains("StuckMinutes=10", File.ReadAllText(Ini));
        // A live form, not a preview, reads the saved values into its setting rows.
        using (CustomerForm f = new CustomerForm(startHidden: false, updatedFrom: null, preview: false))
        {
            Assert.False(Field<IosSettingRow>(f, "_rowAuto").Switch.Checked);
            Assert.True(Field<IosSettingRow>(f, "_rowNotify").Switch.Checked);
            // The threshold row shows the minutes followed by a unit text.
            Assert.Equal("10 นาที", Field<IosSettingRow>(f, "_rowThreshold").ValueText);
        }
    }

    [Fact]
    public void CustomerIniReadingRules()
    {
        // Load must get through an empty key, a line without '=', a non-numeric KnownExpiry and a
        // value that contains a second '='.
        File.WriteAllText(Ini,
            "AutoFix=true\nNotify=0\n=1\nStuckMinutes=61\nKnownExpiry=abc\nLicNotice=a=b\nbroken line\n");
        CustomerSettings s = CustomerSettings.Load();
        Assert.False(s.AutoFix);          // only "1" is true
        Assert.False(s.Notify);
        Assert.Equal(5, s.StuckMinutes);  // outside 1-60 keeps the default
        // The non-numeric KnownExpiry reads as 0.
        Assert.Equal(0, s.KnownExpiry);
        // Only the first '=' splits the key from the value, so the rest of the line stays in the
        // value.
        Assert.Equal("a=b", s.LicNotice);
        Assert.True(s.LockDefault);       // missing keys keep their defaults
    }

    [Fact]
    public void SearchKeepsPrintersWhoseNameOrPlaceMatches()
    {
        List<PrinterInfo> printers = new List<PrinterInfo>();
        // Seven USB counter printers plus one network printer with a location give eight rows
        // before any search.
        for (int i = 1; i <= 7; i++) printers.Add(new PrinterInfo { Name = "Counter " + i, PortKind = PortKind.Usb });
        printers.Add(new PrinterInfo { Name = "Office Laser", Location = "ห้องบัญชี", PortKind = PortKind.TcpIp });
        using (CustomerForm f = new CustomerForm(preview: false))
        {
            Apply(f, printers, new List<PrintJobInfo>());
            Assert.Equal(8, RowNames(f).Count);
            IosSearchField search = Field<IosSearchField>(f, "_search");
            // Matching ignores case, so LASER finds Office Laser.
            search.Box.Text = "LASER";
            Assert.Equal(new[] { "Office Laser" }, RowNames(f));
            // The location is searched too, so the place text finds the same printer.
            search.Box.Text = "บัญชี";
            Assert.Equal(new[] { "Office Laser" }, RowNames(f));
            search.Box.Text = "nothing";
            Assert.Empty(RowNames(f));
            // When nothing matches, the list's empty text changes to the no-match message.
            Assert.Equal("ไม่พบเครื่องพิมพ์ที่ค้นหา", Field<IosPrinterList>(f, "_list").EmptyText);
        }
    }

    [Fact]
    public void PrinterStatesDecideTheListOrderAndTheProblemCount()
    {
        List<PrinterInfo> printers = new List<PrinterInfo>
        {
            new PrinterInfo { Name = "Ready", IsDefault = true },
            new PrinterInfo { Name = "Paused", IsPaused = true },
            new PrinterInfo { Name = "NoPaper", DetectedErrorState = 4 },
            new PrinterInfo { Name = "Stuck" },
            new PrinterInfo { Name = "PDF", IsVirtualPrinter = true, IsWorkOffline = true },
        };
        // The job names "stuck" in lower case, so jobs are matched to printers ignoring case. Its
        // error status gives Stuck one stuck job.
        List<PrintJobInfo> jobs = new List<PrintJobInfo> { new PrintJobInfo { PrinterName = "stuck", StatusMask = NativeSpooler.JOB_STATUS_ERROR } };
        using (CustomerForm f = new CustomerForm(preview: false))
        {
            Apply(f, printers, jobs);
            List<PrinterRow> rows = Field<List<PrinterRow>>(Field<IosPrinterList>(f, "_list"), "_rows");
            // The three problem printers come before the two ready ones. The offline virtual PDF
            // printer is not counted as a problem and shows as ready.
            Assert.Equal(new[] { "NoPaper", "Paused", "Stuck", "Ready", "PDF" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { "กระดาษหมด", "หยุดชั่วคราว", "งานค้าง 1 งาน", "พร้อม", "พร้อม" }, rows.Select(r => r.PillText));
            // NoPaper, Paused and Stuck make three problems, and the same count heads the hero
            // title.
            Assert.Equal("มีปัญหา (3)", Field<IosChip>(f, "_chipBad").Text);
            Assert.Equal("3 เครื่องต้องตรวจสอบ", Field<IosHeroCard>(f, "_hero").Title);
        }
    }

    [Fact]
    public void LanDialogReadsANetworkOrOneAddressFromTheSearchBox()
    {
        string prefix, address;
        // Surrounding spaces are trimmed, and three octets are read as a network prefix.
        Assert.True(NetworkPrinterDialog.ParseTarget(" 192.168.10 ", out prefix, out address));
        Assert.Equal("192.168.10", prefix); Assert.Null(address);
        // A fourth octet of 0 gives the same network prefix rather than a single host.
        Assert.True(NetworkPrinterDialog.ParseTarget("192.168.10.0", out prefix, out address));
        Assert.Equal("192.168.10", prefix); Assert.Null(address);
        // Any other full address is taken as one host, with no prefix.
        Assert.True(NetworkPrinterDialog.ParseTarget("10.0.0.25", out prefix, out address));
        Assert.Null(prefix); Assert.Equal("10.0.0.25", address);
        // An octet above 255 or plain text is refused.
        Assert.False(NetworkPrinterDialog.ParseTarget("192.168.300", out prefix, out address));
        Assert.False(NetworkPrinterDialog.ParseTarget("printer", out prefix, out address));
        using (NetworkPrinterDialog d = new NetworkPrinterDialog())
        {
            // The subnet combo already has at least one entry once the dialog is built.
            Assert.NotEmpty(Field<ComboBox>(d, "_subnet").Items);
            typeof(NetworkPrinterDialog).GetMethod("StartScan", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { "printer" });
            Assert.False(Field<bool>(d, "_busy"));
            // A target that ParseTarget rejects leaves the dialog not busy and asks for a network
            // in the status line.
            Assert.StartsWith("กรุณาระบุเครือข่าย", Field<Label>(d, "_status").Text);
        }
    }

    [Fact]
    public void LanDialogRefusesADeviceWithoutRawPort9100()
    {
        using (NetworkPrinterDialog d = new NetworkPrinterDialog())
        {
            // The result has port 631 open but not RAW 9100, so AddPrinter refuses it and the
            // status text points to adding it through Windows.
            d.AddPrinter(new LanPrinterResult { IpAddress = "192.0.2.10", HasPort631 = true, OpenPorts = "631 (IPP)", ModelOrDesc = "IPP only" });
            Assert.Equal("เครื่องนี้ไม่เปิดพอร์ต RAW 9100 กรุณาเพิ่มผ่าน Windows", Field<Label>(d, "_status").Text);
        }
    }
}
