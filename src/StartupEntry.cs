/*
 * One program that starts with Windows, from any of the four places Windows keeps them: the Run
 * keys of the current user and of the machine, the Startup folders, Store apps' startup tasks and
 * scheduled tasks with a logon trigger. Run keys and Startup folder files are switched on or off
 * the way Windows records it, through a value under Explorer\StartupApproved (12 bytes: the first
 * byte even = on, odd = off, then the time it was turned off). A Store task keeps its state in the
 * app's SystemAppData key, and a scheduled task in Task Scheduler (schtasks.exe). Load lists them,
 * ReadState re-reads one, SetEnabled changes one, and RunElevated does the change in the elevated
 * child for entries that need administrator rights (exit codes as the hub's RunOperation: 0 done,
 * 2 unrecognised request, 3 access denied, 4 failed).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

internal sealed class StartupEntry
{
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string ShellFoldersPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
    private const string AppModelPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\";

    internal StartupKind Kind { get; set; }
    internal string Name { get; set; }
    internal string Publisher { get; set; }
    internal string Command { get; set; }
    /// <summary>
    /// null when the state can't be read; the manager then shows "check in Windows".
    /// </summary>
    internal bool? Enabled { get; set; }
    internal bool AllUsers { get; set; }
    internal string FilePath { get; set; }
    internal string LogoPath { get; set; }

    /// <summary>
    /// Where the entry lives: the hive, the StartupApproved subkey ("Run", "Run32", "StartupFolder")
    /// or the Store app's family name, and the value, file, task id or task path.
    /// </summary>
    private RegistryHive hive = RegistryHive.CurrentUser;
    private string place, key;

    /// <summary>
    /// Entries for all users change machine-wide settings, which Windows allows only to administrators.
    /// </summary>
    internal bool MachineWide { get { return AllUsers; } }
    internal string DisplayName { get { return Kind == StartupKind.Folder && Name != null ? Path.GetFileNameWithoutExtension(Name) : Name; } }
    internal string Scope
    {
        get { return (AllUsers ? "ทุกผู้ใช้" : "ผู้ใช้นี้") + " · " + new[] { "Registry", "โฟลเดอร์ Startup", "Store", "Task" }[(int)Kind]; }
    }
    /// <summary>
    /// Unique across the four kinds, and the same on every Load, so the elevated child finds the
    /// entry again, e.g. "Registry:HKCU\Run\OneDrive" or "Task:\Vendor\Updater".
    /// </summary>
    internal string Id
    {
        get { return Kind + ":" + (Kind == StartupKind.Task ? key : (hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU") + "\\" + place + "\\" + key); }
    }

    /// <summary>
    /// Reads every kind; details adds what only the list shows (publisher from the file's version
    /// information). Sorted by kind in StartupKind order, then by name.
    /// </summary>
    internal static List<StartupEntry> Load(bool details)
    {
        var list = new List<StartupEntry>();
        ReadRun(list, RegistryHive.CurrentUser, "Run", RunPath);
        ReadRun(list, RegistryHive.LocalMachine, "Run", RunPath);
        if (Environment.Is64BitOperatingSystem) ReadRun(list, RegistryHive.LocalMachine, "Run32", Run32Path);
        ReadFolder(list, RegistryHive.CurrentUser, StartupFolder(false));
        ReadFolder(list, RegistryHive.LocalMachine, StartupFolder(true));
        ReadStore(list);
        ReadTasks(list);
        if (details)
            foreach (StartupEntry entry in list)
                if (entry.Publisher == null && entry.FilePath != null && !entry.FilePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    try { entry.Publisher = File.Exists(entry.FilePath) ? FileVersionInfo.GetVersionInfo(entry.FilePath).CompanyName : null; } catch (SystemException) { }
        return list.OrderBy(e => e.Kind).ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase).ThenBy(e => e.AllUsers).ToList();
    }

    private static RegistryKey Open(RegistryHive hive, string path, bool write)
    {
        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            return write ? root.CreateSubKey(path) : root.OpenSubKey(path);
    }

    private static void ReadRun(List<StartupEntry> list, RegistryHive hive, string place, string path)
    {
        using (RegistryKey run = Open(hive, path, false))
        {
            if (run == null) return;
            foreach (string name in run.GetValueNames())
            {
                string command = Convert.ToString(run.GetValue(name));
                if (name.Length == 0 || string.IsNullOrWhiteSpace(command)) continue;
                var entry = new StartupEntry { Kind = StartupKind.Registry, Name = name, Command = command, FilePath = ExecutablePath(command), AllUsers = hive == RegistryHive.LocalMachine, hive = hive, place = place, key = name };
                entry.ReadState();
                list.Add(entry);
            }
        }
    }

    /// <summary>
    /// The shell's Startup folder; where the shell names none (as under Mono), the folder recorded
    /// in the registry's User Shell Folders.
    /// </summary>
    internal static string StartupFolder(bool common)
    {
        string folder = Environment.GetFolderPath(common ? Environment.SpecialFolder.CommonStartup : Environment.SpecialFolder.Startup);
        if (!string.IsNullOrEmpty(folder)) return folder;
        using (RegistryKey shell = Open(common ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, ShellFoldersPath, false))
        {
            string value = shell == null ? null : shell.GetValue(common ? "Common Startup" : "Startup") as string;
            return string.IsNullOrWhiteSpace(value) ? null : Environment.ExpandEnvironmentVariables(value);
        }
    }

    private static void ReadFolder(List<StartupEntry> list, RegistryHive hive, string folder)
    {
        if (folder == null || !Directory.Exists(folder)) return;
        foreach (string file in Directory.GetFiles(folder))
        {
            string name = Path.GetFileName(file);
            // desktop.ini only describes the folder to Explorer.
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            var entry = new StartupEntry { Kind = StartupKind.Folder, Name = name, Command = file, FilePath = file, AllUsers = hive == RegistryHive.LocalMachine, hive = hive, place = "StartupFolder", key = name };
            entry.ReadState();
            list.Add(entry);
        }
    }

    /// <summary>
    /// A Store app's startup task has a State value under SystemAppData\family\taskId; its names,
    /// program and logo come from the package's AppxManifest.xml.
    /// </summary>
    private static void ReadStore(List<StartupEntry> list)
    {
        using (RegistryKey apps = Open(RegistryHive.CurrentUser, AppModelPath + "SystemAppData", false))
        {
            if (apps == null) return;
            foreach (string family in apps.GetSubKeyNames())
                using (RegistryKey app = apps.OpenSubKey(family))
                    foreach (string task in app.GetSubKeyNames())
                        using (RegistryKey state = app.OpenSubKey(task))
                        {
                            if (!(state.GetValue("State") is int) || family.IndexOf('_') < 1) continue;
                            var entry = new StartupEntry { Kind = StartupKind.Store, Name = family.Substring(0, family.LastIndexOf('_')), place = family, key = task };
                            try { entry.ReadManifest(); } catch (Exception ex) { if (!(ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException)) throw; }
                            entry.ReadState();
                            list.Add(entry);
                        }
        }
    }

    private void ReadManifest()
    {
        int cut = place.LastIndexOf('_');
        string root = null;
        using (RegistryKey packages = Open(RegistryHive.CurrentUser, AppModelPath + @"Repository\Packages", false))
            if (packages != null)
                foreach (string full in packages.GetSubKeyNames())
                    if (full.StartsWith(place.Substring(0, cut) + "_", StringComparison.OrdinalIgnoreCase) && full.EndsWith(place.Substring(cut), StringComparison.OrdinalIgnoreCase))
                        using (RegistryKey package = packages.OpenSubKey(full)) { root = package.GetValue("PackageRootFolder") as string; break; }
        if (root == null || !File.Exists(Path.Combine(root, "AppxManifest.xml"))) return;
        XDocument manifest = XDocument.Load(Path.Combine(root, "AppxManifest.xml"));
        Func<XElement, string, string> text = (parent, name) => parent == null ? null : parent.Elements().Where(x => x.Name.LocalName == name).Select(x => x.Value).FirstOrDefault();
        XElement properties = manifest.Root.Elements().FirstOrDefault(x => x.Name.LocalName == "Properties");
        XElement task = manifest.Descendants().FirstOrDefault(x => x.Name.LocalName == "StartupTask" && (string)x.Attribute("TaskId") == key);
        // Names given as ms-resource: references stay the package name.
        string display = task != null ? (string)task.Attribute("DisplayName") : null;
        if (string.IsNullOrEmpty(display) || display.StartsWith("ms-resource:")) display = text(properties, "DisplayName");
        if (!string.IsNullOrEmpty(display) && !display.StartsWith("ms-resource:")) Name = display;
        Publisher = text(properties, "PublisherDisplayName");
        string exe = task != null && task.Parent != null ? (string)task.Parent.Attribute("Executable") : null;
        if (exe != null) { FilePath = Path.Combine(root, exe); Command = FilePath; }
        string logo = text(properties, "Logo");
        if (logo != null)
        {
            // Packages ship the logo with scale qualifiers (StoreLogo.scale-100.png).
            LogoPath = Path.Combine(root, logo);
            string folder = Path.GetDirectoryName(LogoPath);
            if (!File.Exists(LogoPath) && Directory.Exists(folder))
                LogoPath = Directory.GetFiles(folder, Path.GetFileNameWithoutExtension(LogoPath) + ".*" + Path.GetExtension(LogoPath)).FirstOrDefault();
        }
    }

    /// <summary>
    /// Scheduled tasks started at logon, outside Windows' own \Microsoft\ folder. Where Task
    /// Scheduler can't be reached (no schtasks.exe), there are none.
    /// </summary>
    private static void ReadTasks(List<StartupEntry> list)
    {
        string xml;
        try { if (Schtasks("/query /xml ONE", out xml) != 0) return; }
        catch (Win32Exception) { return; }
        string path = null;
        foreach (XNode node in XDocument.Parse(xml).Root.Nodes())
        {
            // schtasks puts each task's path in a comment before its definition.
            if (node is XComment) { path = ((XComment)node).Value.Trim(); continue; }
            XElement task = node as XElement;
            if (task == null || path == null || path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
            if (!task.Descendants().Any(x => x.Name.LocalName == "LogonTrigger")) continue;
            XElement exec = task.Descendants().FirstOrDefault(x => x.Name.LocalName == "Exec");
            if (exec == null) continue;
            string command = exec.Elements().Where(x => x.Name.LocalName == "Command").Select(x => x.Value.Trim()).FirstOrDefault() ?? "";
            string arguments = exec.Elements().Where(x => x.Name.LocalName == "Arguments").Select(x => x.Value).FirstOrDefault();
            list.Add(new StartupEntry
            {
                Kind = StartupKind.Task, Name = path.Substring(path.LastIndexOf('\\') + 1), AllUsers = true, key = path,
                Command = arguments == null ? command : command + " " + arguments, FilePath = ExecutablePath(command),
                Publisher = task.Descendants().Where(x => x.Name.LocalName == "Author").Select(x => x.Value).FirstOrDefault(),
                Enabled = TaskEnabled(task)
            });
        }
    }

    private static bool TaskEnabled(XElement task)
    {
        XElement settings = task.Elements().FirstOrDefault(x => x.Name.LocalName == "Settings");
        XElement enabled = settings == null ? null : settings.Elements().FirstOrDefault(x => x.Name.LocalName == "Enabled");
        return enabled == null || !enabled.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private static int Schtasks(string arguments, out string output)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            // Read both streams at once, so neither fills up and stalls the other; a failure
            // hands back schtasks' error text.
            var error = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) output = error.Result;
            return p.ExitCode;
        }
    }

    /// <summary>
    /// The program a command line starts: the quoted part, else up to ".exe", else the first word.
    /// </summary>
    internal static string ExecutablePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        string text = Environment.ExpandEnvironmentVariables(command.Trim());
        if (text[0] == '"') { int end = text.IndexOf('"', 1); return end > 1 ? text.Substring(1, end - 1) : null; }
        int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0) return text.Substring(0, exe + 4);
        int space = text.IndexOf(' ');
        return space > 0 ? text.Substring(0, space) : text;
    }

    /// <summary>
    /// A StartupApproved value: no value, or an even first byte, is on; an odd first byte is off.
    /// </summary>
    internal static bool Approved(byte[] value)
    {
        return value == null || value.Length == 0 || (value[0] & 1) == 0;
    }

    /// <summary>
    /// What Windows writes: 02 and zeros when on; 03 and the FILETIME it was turned off when off.
    /// </summary>
    internal static byte[] ApprovedValue(bool enabled, DateTime utc)
    {
        var value = new byte[12];
        value[0] = (byte)(enabled ? 2 : 3);
        if (!enabled) BitConverter.GetBytes(utc.ToFileTimeUtc()).CopyTo(value, 4);
        return value;
    }

    internal void ReadState()
    {
        switch (Kind)
        {
            case StartupKind.Registry:
            case StartupKind.Folder:
                using (RegistryKey approved = Open(hive, ApprovedPath + place, false))
                    Enabled = Approved(approved == null ? null : approved.GetValue(key) as byte[]);
                break;
            case StartupKind.Store:
                // StartupTaskState: 2 enabled, 4 enabled by policy; 0, 1 and 3 are off.
                using (RegistryKey state = Open(RegistryHive.CurrentUser, AppModelPath + @"SystemAppData\" + place + "\\" + key, false))
                {
                    object value = state == null ? null : state.GetValue("State");
                    Enabled = value is int ? (int)value == 2 || (int)value == 4 : (bool?)null;
                }
                break;
            case StartupKind.Task:
                string xml;
                try { Enabled = Schtasks("/query /tn \"" + key + "\" /xml", out xml) == 0 ? TaskEnabled(XDocument.Parse(xml).Root) : (bool?)null; }
                catch (Win32Exception) { Enabled = null; }
                break;
        }
    }

    /// <summary>
    /// Throws when access is denied (IsAccessDenied), e.g. an all-users entry without
    /// administrator rights; the caller then asks for elevation.
    /// </summary>
    internal void SetEnabled(bool enabled)
    {
        switch (Kind)
        {
            case StartupKind.Registry:
            case StartupKind.Folder:
                using (RegistryKey approved = Open(hive, ApprovedPath + place, true))
                    approved.SetValue(key, ApprovedValue(enabled, DateTime.UtcNow), RegistryValueKind.Binary);
                break;
            case StartupKind.Store:
                using (RegistryKey state = Open(RegistryHive.CurrentUser, AppModelPath + @"SystemAppData\" + place + "\\" + key, true))
                    state.SetValue("State", enabled ? 2 : 1, RegistryValueKind.DWord);
                break;
            case StartupKind.Task:
                string output;
                if (Schtasks("/change /tn \"" + key + "\" " + (enabled ? "/enable" : "/disable"), out output) != 0)
                {
                    bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                    if (!admin) throw new UnauthorizedAccessException(output.Trim());
                    throw new InvalidOperationException(output.Trim());
                }
                break;
        }
        ReadState();
    }

    internal static bool IsAccessDenied(Exception ex)
    {
        Win32Exception win32 = ex as Win32Exception;
        return ex is UnauthorizedAccessException || ex is SecurityException || (win32 != null && win32.NativeErrorCode == 5);
    }

    /// <summary>
    /// The elevated child's side of the manager's toggle: { "--startup", "enable"|"disable",
    /// Base64(UTF-8 Id) }. 0 when the entry now has the asked state.
    /// </summary>
    internal static int RunElevated(string[] args)
    {
        if (args == null || args.Length != 3 || args[0] != "--startup" || (args[1] != "enable" && args[1] != "disable")) return 2;
        string id;
        try { id = Encoding.UTF8.GetString(Convert.FromBase64String(args[2])); }
        catch (FormatException) { return 2; }
        StartupEntry entry = Load(false).FirstOrDefault(e => e.Id == id);
        if (entry == null) return 4;
        bool enable = args[1] == "enable";
        try { entry.SetEnabled(enable); }
        catch (Exception ex) { if (IsAccessDenied(ex)) return 3; throw; }
        return entry.Enabled == enable ? 0 : 4;
    }
}
