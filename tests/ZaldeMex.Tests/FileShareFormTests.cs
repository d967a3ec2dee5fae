using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Folder Sharing screen: FileShareForm as the hub hosts it (preview, or live behind the licence
// check) and the hub's elevated folder-sharing tool. In the non-parallel Theme collection, so no
// other test pumps window messages meanwhile.
[Collection("Theme")]
public class FileShareFormTests
{
    static T Field<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    /// <summary>
    /// Pumps messages until the status line leaves the given text (pool-thread results arrive
    /// through BeginInvoke).
    /// </summary>
    static string NextState(FileShareForm form, string before)
    {
        Label state = Field<Label>(form, "state");
        for (DateTime end = DateTime.UtcNow.AddSeconds(20); state.Text == before && DateTime.UtcNow < end; System.Threading.Thread.Sleep(20)) Application.DoEvents();
        return state.Text;
    }

    [Fact]
    public void PreviewOpensWithTheHubSamplesAndLockedActions()
    {
        using (var form = new FileShareForm(preview: true))
        {
            ListView shares = Field<ListView>(form, "shares");
            Assert.Equal(new[] { "เอกสารร้าน", "แบบฟอร์ม" }, shares.Items.Cast<ListViewItem>().Select(i => i.Text));
            foreach (string button in new[] { "refresh", "copy", "stop", "pick", "shareRead", "shareWrite", "profiles", "firewall" })
                Assert.False(Field<Button>(form, button).Enabled, button);
        }
    }

    [Fact]
    public void LiveListsSharesAndEachActionEndsInTheFailureOrLicenceAnswerHere()
    {
        using (var form = new FileShareForm(preview: false))
        {
            form.Show();
            // WMI is not on this machine, so the list is empty.
            string state = NextState(form, "กำลังอ่านรายการโฟลเดอร์ที่แชร์...");
            Assert.Equal("ยังไม่พบโฟลเดอร์ที่แชร์ในเครื่องนี้", state);
            Field<TextBox>(form, "folder").Text = System.IO.Path.GetTempPath();
            Field<TextBox>(form, "shareName").Text = "Docs";
            // No licence on this machine: sharing and the elevated helper stop at the check.
            Field<Button>(form, "shareRead").PerformClick();
            Assert.Equal("กรุณาตรวจสิทธิ์ก่อน", Field<Label>(form, "state").Text);
            Field<Button>(form, "profiles").PerformClick();
            Assert.Equal("กรุณาตรวจสิทธิ์ก่อน", NextState(form, "กำลังเปิดหน้าจัดการบัญชีและสิทธิ์แชร์..."));
        }
    }

    [Fact]
    public void HubFirewallToolRefusesThePublicScopeWithTwo()
    {
        MethodInfo tool = typeof(SuiteHubForm).GetMethod("RunTool", BindingFlags.Static | BindingFlags.NonPublic);
        string request = Convert.ToBase64String(Encoding.UTF8.GetBytes("firewall\nPublic"));
        int code = (int)tool.Invoke(null, new object[] { "network-file-share", request });
        // 2 before any process starts; 3 where the test does not run as administrator.
        bool admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        Assert.Equal(admin ? 2 : 3, code);
    }
}
