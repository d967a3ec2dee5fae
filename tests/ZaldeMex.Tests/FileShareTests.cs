/*
 * Tests FileShareEngine and its two embedded PowerShell scripts. Resource reads a script from the
 * assembly, and Wrapped builds the command text the engine is expected to send. AssertParses
 * passes that text through PowerShell's parser, and RunPwsh runs a temporary script file under
 * pwsh and returns its exit code and stdout. The engine tests check the codes and messages that
 * come from input rules and from failing to start tools.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Folder Sharing: FileShareEngine and its two embedded scripts. powershell.exe and WMI are not on
// this machine, so the engine's actions end in their failure codes; the scripts, taken from the
// assembly's resources and wrapped as RunEmbedded sends them, go through PowerShell's own parser
// and run under pwsh with Windows' cmdlets replaced by functions of the test.
public class FileShareTests
{
    static string Resource(string name)
    {
        // A wrong resource name gives a null stream, and the reader then throws, which fails the
        // test.
        using (Stream stream = typeof(FileShareEngine).Assembly.GetManifestResourceStream(name))
        using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
    }

    static string Pwsh
    {
        get
        {
            // Uses pwsh installed as a dotnet global tool under the user profile if it is there;
            // otherwise pwsh is looked up on PATH.
            string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");
            return File.Exists(tool) ? tool : "pwsh";
        }
    }

    /// <summary>
    /// Runs a PowerShell script file with pwsh and returns its exit code and output.
    /// </summary>
    static int RunPwsh(string script, out string output)
    {
        // Each call gets a unique .ps1 file, and the finally deletes it even when pwsh fails.
        string file = Path.Combine(Path.GetTempPath(), "zaldemex-" + Guid.NewGuid().ToString("N") + ".ps1");
        File.WriteAllText(file, script);
        try
        {
            // Stdout is read as UTF-8 so Thai share names come back intact. Reading it to the end
            // before WaitForExit keeps a full pipe from blocking the child.
            var psi = new ProcessStartInfo(Pwsh, "-NoProfile -NonInteractive -File \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process p = Process.Start(psi)) { output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode; }
        }
        finally { File.Delete(file); }
    }

    static void AssertParses(string command)
    {
        // The command goes inside a single-quoted PowerShell string, where each quote must be
        // doubled.
        string escaped = command.Replace("'", "''");
        string output;
        // ParseInput only parses the text. The script prints the error count and then each
        // message, so a failure shows the parser's own reasons.
        RunPwsh("$e = $null; $t = $null; [void][System.Management.Automation.Language.Parser]::ParseInput('" + escaped + "', [ref]$t, [ref]$e); 'errors=' + $e.Count; $e | ForEach-Object { $_.Message }", out output);
        Assert.Equal("errors=0", output.Trim());
    }

    static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

    /// <summary>
    /// The command RunEmbedded hands to PowerShell for a script and its arguments.
    /// </summary>
    static string Wrapped(string script, string arguments) { return "& { " + Resource(script) + "\n}" + arguments; }

    // ---- jobs ----

    [Fact]
    public void BothScriptsAreEmbeddedAndParseAsTheEngineSendsThem()
    {
        // Both scripts must parse with every argument form the engine appends, including a
        // Base64-encoded share name.
        AssertParses(Wrapped("SharingFirewall.ps1", " -Scope Private"));
        AssertParses(Wrapped("ShareProfiles.ps1", ""));
        AssertParses(Wrapped("ShareProfiles.ps1", " -Remove64 " + B64("เอกสาร ร้าน")));
    }

    [Fact]
    public void WithoutPowerShellOrWmiEachActionReportsItsFailure()
    {
        // 4 is the result of failing to start powershell.exe, which this machine lacks.
        Assert.Equal(4, FileShareEngine.ApplySharingFirewall("Private"));
        Assert.Equal("เปิดกฎไม่สำเร็จ หรือไม่มีกฎเฉพาะโปรไฟล์นี้", FileShareEngine.EnableFileSharingFirewall("Domain"));
        Assert.Equal("เปิดโปรไฟล์แชร์ไม่สำเร็จ", FileShareEngine.OpenProfiles());
        Assert.Equal(4, FileShareEngine.StopProfile("Docs"));
        // Without WMI the share list is empty rather than an error.
        Assert.Empty(FileShareEngine.ListShares());
        Assert.StartsWith("เรียก net.exe ไม่สำเร็จ: ", FileShareEngine.ShareFolder("Docs", Path.GetTempPath(), false));
    }

    // ---- rules ----

    [Fact]
    public void FirewallRefusesOtherScopesBeforeStartingPowerShell()
    {
        // 2, not the 4 that starting the absent powershell.exe gives.
        foreach (string scope in new[] { "Public", "private", "Private -Force", null })
            Assert.Equal(2, FileShareEngine.ApplySharingFirewall(scope));
    }

    [Fact]
    public void FirewallScriptExitsEightWhenOnlySomeRulesTurnOnAndOneWhenNoneMatch()
    {
        // Windows' firewall cmdlets replaced by functions that record what the script asks.
        const string rules = "function Get-NetFirewallRule { param($Group, $Direction, $ErrorAction) " +
            "@([pscustomobject]@{ Name = 'FPS-SMB-In-TCP'; Profile = 'Private, Public' }, [pscustomobject]@{ Name = 'FPS-SMB-In-Dom'; Profile = 'Domain' }, [pscustomobject]@{ Name = 'FPS-NB-In'; Profile = 'Private' }) }\n";
        string output;
        string script = Wrapped("SharingFirewall.ps1", "");
        // Domain scope enables only the Domain rule, so the output is that one name and the exit
        // code is 0.
        Assert.Equal(0, RunPwsh(rules + "function Enable-NetFirewallRule { param($Name, $ErrorAction) Write-Output $Name }\n" + script + " -Scope Domain", out output));
        Assert.Equal("FPS-SMB-In-Dom", output.Trim());
        // Private scope matches two rules; because one of them throws, the script exits 8.
        Assert.Equal(8, RunPwsh(rules + "function Enable-NetFirewallRule { param($Name, $ErrorAction) if ($Name -eq 'FPS-NB-In') { throw 'denied' } }\n" + script + " -Scope Private", out output));
        // When Get-NetFirewallRule returns nothing, there is no rule to enable and the script
        // exits 1.
        Assert.Equal(1, RunPwsh("function Get-NetFirewallRule { param($Group, $Direction, $ErrorAction) }\n" + script + " -Scope Private", out output));
    }

    [Fact]
    public void ProfilesScriptRemovesTheDecodedShareName()
    {
        string output;
        string script = Wrapped("ShareProfiles.ps1", " -Remove64 " + B64("เอกสาร ร้าน"));
        // The share name decoded from Base64 reaches Remove-SmbShare whole, space and Thai letters
        // included, and the script exits 0.
        Assert.Equal(0, RunPwsh("function Remove-SmbShare { param($Name, [switch]$Force, $ErrorAction) Write-Output ('removed ' + $Name) }\n" + script, out output));
        Assert.Equal("removed เอกสาร ร้าน", output.Trim());
        // When Remove-SmbShare throws, the script exits 1.
        Assert.Equal(1, RunPwsh("function Remove-SmbShare { param($Name, [switch]$Force, $ErrorAction) throw 'no such share' }\n" + script, out output));
    }

    [Fact]
    public void ShareFolderNeedsANameAndAnExistingFolderBeforeNet()
    {
        // A name that cleans down to empty is refused with the naming message.
        Assert.Equal("ตั้งชื่อแชร์ก่อน", FileShareEngine.ShareFolder(" !!? ", Path.GetTempPath(), true));
        Assert.Equal("เลือกโฟลเดอร์ที่มีอยู่ในเครื่องนี้ก่อน", FileShareEngine.ShareFolder("Docs", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), true));
        // A path containing a quote gets the same folder message, so net.exe is never called with
        // it.
        Assert.Equal("เลือกโฟลเดอร์ที่มีอยู่ในเครื่องนี้ก่อน", FileShareEngine.ShareFolder("Docs", "C:\\a\"b", true));
    }

    [Fact]
    public void CleanNameKeepsShareSafeCharactersAndCapsAt32()
    {
        // Surrounding spaces and the '!' marks are dropped, and the inner space is kept.
        Assert.Equal("My PC", FileShareEngine.CleanName("  My PC!! "));
        Assert.Equal("", FileShareEngine.CleanName("   "));
        // 40 characters are cut to the first 32.
        Assert.Equal(new string('a', 32), FileShareEngine.CleanName(new string('a', 40)));
    }
}
