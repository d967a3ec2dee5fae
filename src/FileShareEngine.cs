/*
 * Inspects and changes Windows file sharing from the host process. Share listing reads disk shares
 * through WMI and builds UNC paths from the machine name. The firewall and share-profile actions
 * all go through RunEmbedded, which loads a script embedded in the assembly and runs it in a
 * hidden PowerShell process. RunEmbedded reduces every outcome to 0, 8 or 4, and the
 * string-returning wrappers turn any non-zero code into a failure message for the UI. No state is
 * kept between calls; each method starts its own query or process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

// ====================== File sharing ======================
internal static class FileShareEngine
{
    /// <summary>
    /// Returns the first IPv4 unicast address of the first interface that is up and not loopback,
    /// in enumeration order, so IPv6-only interfaces are passed over. If no interface qualifies or
    /// enumeration throws, it returns the em dash placeholder, so the caller always gets
    /// displayable text.
    /// </summary>
    public static string LocalIpAddress()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                var ip = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (ip != null) return ip.Address.ToString();
            }
        }
        catch { }
        return "—";
    }

    /// <summary>
    /// Type = 0 in the WMI query limits results to disk-drive shares, so printer and IPC shares
    /// never appear. Names ending in '$' are the hidden administrative shares and are skipped.
    /// UncPath joins the machine name and share name, e.g. share Docs on PC01 gives \\PC01\Docs. A
    /// WMI failure is swallowed, and whatever was collected so far is returned, possibly an empty
    /// list.
    /// </summary>
    public static List<LanFolderItem> ListShares()
    {
        var list = new List<LanFolderItem>();
        string computer = Environment.MachineName;
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT Name,Path,Description,Type FROM Win32_Share WHERE Type = 0"))
            using (var coll = s.Get())
            {
                foreach (ManagementObject m in coll)
                {
                    string name = Convert.ToString(m["Name"] ?? "");
                    if (name.Length == 0 || name.EndsWith("$", StringComparison.Ordinal)) continue;
                    list.Add(new LanFolderItem
                    {
                        ShareName = name,
                        LocalPath = Convert.ToString(m["Path"] ?? ""),
                        Description = Convert.ToString(m["Description"] ?? ""),
                        UncPath = "\\\\" + computer + "\\" + name,
                    });
                }
            }
        }
        catch { }
        // Sorting is case-insensitive in the current culture, so 'docs' and 'Docs' sit together in
        // the displayed list.
        return list.OrderBy(f => f.ShareName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    /// <summary>
    /// The share name is passed after -Remove64 as UTF-8 Base64, so the argument holds only Base64
    /// characters and spaces, quotes or non-ASCII text cannot break the PowerShell command line.
    /// </summary>
    internal static int StopProfile(string name)
    {
        return RunEmbedded("ShareProfiles.ps1",
            " -Remove64 " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name)));
    }

    internal static int ApplySharingFirewall(string scope)
    {
        // Only the literal scopes Private and Domain reach the command line. Anything else returns
        // 2 without starting a process.
        if (scope != "Private" && scope != "Domain") return 2;
        return RunEmbedded("SharingFirewall.ps1", " -Scope " + scope);
    }

    internal static string OpenProfiles()
    {
        // Any non-zero code from the profiles script, including 8, gives the failure message.
        if (RunProfiles() != 0) return "เปิดโปรไฟล์แชร์ไม่สำเร็จ";
        return "ปิดหน้าจัดการโปรไฟล์แล้ว";
    }
    internal static int RunProfiles()
    { return RunEmbedded("ShareProfiles.ps1", ""); }

    private static int RunEmbedded(string resource, string arguments)
    {
        try
        {
            using (var src = typeof(FileShareEngine).Assembly.GetManifestResourceStream(resource))
            using (var reader = new StreamReader(src))
            {
                // The script text is wrapped in a script block and invoked with &. The arguments
                // are appended after the closing brace so they bind to the script's own
                // parameters. The newline before '}' keeps a comment on the script's last line
                // from swallowing the brace.
                string body = "& { " + reader.ReadToEnd() + "\n}" + arguments;
                // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode. Encoding
                // also spares the script body from any command-line quoting.
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(body));
                // Use Sysnative so a 32-bit host reaches the 64-bit PowerShell;
                // System32 is redirected (WOW64) for a 32-bit process.

                string powershell = System.IO.Path.Combine(
                    System.Environment.Is64BitOperatingSystem
                        && !System.Environment.Is64BitProcess
                            ? System.IO.Path.Combine(
                                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
                                "Sysnative")
                            : System.Environment.SystemDirectory,
                    "WindowsPowerShell\\v1.0\\powershell.exe");
                // -NoProfile keeps user profile scripts out of the run, -NonInteractive prevents
                // prompts, and CreateNoWindow hides the console.
                var psi = new ProcessStartInfo(powershell,
                    "-STA -NoProfile -NonInteractive -EncodedCommand " + encoded)
                { UseShellExecute = false, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    // Waits without a timeout, so the calling thread blocks for as long as the
                    // script runs.
                    p.WaitForExit();
                    // Exit codes collapse to three values: 0 stays 0, 8 passes through, and
                    // anything else becomes 4. For example, a script exiting with 1 reports 4. A
                    // Win32Exception while starting powershell.exe also maps to 4.
                    return p.ExitCode == 0 ? 0 : (p.ExitCode == 8 ? 8 : 4);
                }
            }
        }
        catch (System.ComponentModel.Win32Exception) { return 4; }
    }

    public static string EnableFileSharingFirewall(string scope)
    {
        // Any non-zero code, including 2 for an unsupported scope, yields the failure message.
        if (ApplySharingFirewall(scope) != 0) return "เปิดกฎไม่สำเร็จ หรือไม่มีกฎเฉพาะโปรไฟล์นี้";
        return "เปิดกฎแชร์ไฟล์สำหรับ " + scope + " แล้ว";
    }

    /// <summary>
    /// Trims the input, keeps only letters, digits, underscore, hyphen and space, caps the result
    /// at 32 characters and trims again. For example, '  My PC!! ' becomes 'My PC'. Null or
    /// whitespace input returns an empty string.
    /// </summary>
    public static string CleanName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        char[] chars = raw.Trim()
            .Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ' ')
            .Take(32).ToArray();
        return new string(chars).Trim();
    }

    /// <summary>
    /// Shares a folder for everyone on the LAN, read-only or read/write, through net.exe (admin).
    /// The name is cleaned first; the account is Everyone under its name in this Windows language.
    /// </summary>
    internal static string ShareFolder(string name, string path, bool write)
    {
        name = CleanName(name);
        if (name.Length == 0) return "ตั้งชื่อแชร์ก่อน";
        if (string.IsNullOrWhiteSpace(path) || path.Contains("\"") || !Directory.Exists(path)) return "เลือกโฟลเดอร์ที่มีอยู่ในเครื่องนี้ก่อน";
        string everyone = "Everyone";
        try { everyone = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null).Translate(typeof(System.Security.Principal.NTAccount)).Value; }
        catch (Exception) { }
        // A closing backslash is doubled so it does not escape the quote after it (C:\ stays C:\).
        return RunNet("share \"" + name + "=" + (path.EndsWith("\\") ? path + "\\" : path) + "\" /GRANT:\"" + everyone + "\"," + (write ? "CHANGE" : "READ"),
            "แชร์โฟลเดอร์ " + name + (write ? " แบบอ่าน/เขียนแล้ว" : " แบบอ่านอย่างเดียวแล้ว"));
    }

    private static string RunNet(string args, string okMsg)
    {
        try
        {
            var psi = new ProcessStartInfo("net.exe", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
            };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit(8000);
                return p.ExitCode == 0 ? okMsg : "ดำเนินการไม่สำเร็จ: " + err.Trim();
            }
        }
        catch (Exception ex) { return "เรียก net.exe ไม่สำเร็จ: " + ex.Message; }
    }
}
