/*
 * Stores usage counters waiting to be sent, plus a timestamped list of printer problems, in memory
 * under one lock. Both are loaded from the data folder on first use. Every change rewrites the
 * whole matching file. A sender takes a copy with Snapshot and, once the server confirms it,
 * passes that copy to Commit, which subtracts it so increments made during the send survive.
 * WindowsInfo reads OS details from the registry once and caches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PrinterQueueManager
{
    // ---------------------------------------------------------------------------------------------
    // Usage counters that wait in stats_pending.txt until the server confirms them, so a failed
    // submit is carried by the next send. Also a local log of printer problems with their time.
    // ---------------------------------------------------------------------------------------------
    public static class UsageStats
    {
        static readonly object Gate = new object();
        /// <summary>
        /// Null until EnsureLoaded first runs; _problems is created at the same time.
        /// </summary>
        static Dictionary<string, long> _pending;
        // printers the app noticed going wrong, with time
        static List<KeyValuePair<string, DateTime>> _problems;

        static string PendingPath { get { return Path.Combine(LicenseManager.DataFolder, "stats_pending.txt"); } }
        static string ProblemPath { get { return Path.Combine(LicenseManager.DataFolder, "problem_log.txt"); } }

        // caller holds Gate
        static void EnsureLoaded()
        {
            // Loads only once. A read error leaves whatever was parsed so far and is not retried.
            if (_pending != null) return;
            _pending = new Dictionary<string, long>();
            _problems = new List<KeyValuePair<string, DateTime>>();
            try
            {
                if (File.Exists(PendingPath))
                {
                    string[] lines = File.ReadAllLines(PendingPath, Encoding.UTF8);
                    foreach (string ln in lines)
                    {
                        // The last '=' splits the line, so keys may contain '=', e.g. "a=b=5"
                        // gives key "a=b" and 5. Lines with an empty key or a bad number are
                        // skipped.
                        int i = ln.LastIndexOf('=');
                        long n;
                        if (i > 0 && long.TryParse(ln.Substring(i + 1), out n)) _pending[ln.Substring(0, i)] = n;
                    }
                }
                if (File.Exists(ProblemPath))
                {
                    string[] lines = File.ReadAllLines(ProblemPath, Encoding.UTF8);
                    foreach (string ln in lines)
                    {
                        // The first '|' splits the line, so printer names may contain '|'. The
                        // left part is DateTime ticks.
                        int i = ln.IndexOf('|');
                        long t;
                        if (i > 0 && long.TryParse(ln.Substring(0, i), out t))
                            _problems.Add(new KeyValuePair<string, DateTime>(ln.Substring(i + 1), new DateTime(t)));
                    }
                }
            }
            catch { }
        }

        // caller holds Gate
        static void SavePending()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, long> kv in _pending)
                    sb.Append(kv.Key.Replace("\n", " ").Replace("\r", " ")).Append('=').Append(kv.Value).Append("\n");
                File.WriteAllText(PendingPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public static void Add(string key) { Add(key, 1); }
        public static void Add(string key, long n)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (Gate)
            {
                EnsureLoaded();
                long v;
                _pending.TryGetValue(key, out v);
                // A missing key starts at 0.
                _pending[key] = v + n;
                SavePending();
            }
        }

        // a copy of the pending counters
        public static System.Collections.Generic.Dictionary<string, long> Snapshot()
        {
            lock (Gate)
            {
                EnsureLoaded();
                // Callers get a copy, so later Adds don't change it.
                return new System.Collections.Generic.Dictionary<string, long>(_pending);
            }
        }

        // the server confirmed these - forget exactly what was confirmed and nothing added since
        public static void Commit(Dictionary<string, long> sent)
        {
            lock (Gate)
            {
                EnsureLoaded();
                foreach (KeyValuePair<string, long> kv in sent)
                {
                    long cur;
                    if (_pending.TryGetValue(kv.Key, out cur))
                    {
                        // E.g. pending 8 and sent 5 leaves 3, pending 5 and sent 5 removes the
                        // key. Keys that are no longer pending are ignored.
                        if (cur <= kv.Value) _pending.Remove(kv.Key);
                        else _pending[kv.Key] = cur - kv.Value;
                    }
                }
                SavePending();
            }
        }

        // forget every pending counter
        public static void Clear()
        {
            lock (Gate)
            {
                EnsureLoaded();
                // Only the counters are cleared; the problem log is kept.
                _pending.Clear();
                SavePending();
            }
        }

        // keep this bounded: drop anything older than 8 days the moment something new is recorded
        public static void RecordPrinterProblem(string printer)
        {
            lock (Gate)
            {
                EnsureLoaded();
                _problems.Add(new KeyValuePair<string, DateTime>(printer, DateTime.Now));
                // Pruning happens only when a new problem is recorded, using local time.
                _problems.RemoveAll(delegate(KeyValuePair<string, DateTime> p) { return (DateTime.Now - p.Value).TotalDays > 8; });
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, DateTime> p in _problems)
                        sb.Append(p.Value.Ticks).Append('|').Append(p.Key.Replace("\n", " ")).Append("\n");
                    File.WriteAllText(ProblemPath, sb.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }

        // how many problem reports this printer had inside the last <days>
        public static int RecentProblems(string printer, int days)
        {
            lock (Gate)
            {
                EnsureLoaded();
                int n = 0;
                foreach (KeyValuePair<string, DateTime> p in _problems)
                    if ((DateTime.Now - p.Value).TotalDays <= days && string.Equals(p.Key, printer, StringComparison.OrdinalIgnoreCase)) n++;
                return n;
            }
        }
    }

    // ---------------------------------------------------------------------------------------------
    // Windows version details read from the registry, cached after the first call.
    // ---------------------------------------------------------------------------------------------
    public static class WindowsInfo
    {
        public class Info
        {
            public string name;     // "Windows 11 Pro"
            public string edition;  // "Professional"
            public string display;  // "23H2"
            public string arch;     // "64-bit"
            public int build;
            public int ubr;         // sub-build; 0 when unavailable
        }

        static Info _cached;

        public static Info Get()
        {
            if (_cached != null) return _cached;
            Info i = new Info();
            try
            {
                // The 64-bit view means a 32-bit process still reads the real OS key.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey nt = k.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (nt != null)
                    {
                        i.name = nt.GetValue("ProductName") as string;
                        i.edition = nt.GetValue("EditionID") as string;
                        // DisplayVersion is preferred, with ReleaseId as the fallback.
                        i.display = nt.GetValue("DisplayVersion") as string ?? nt.GetValue("ReleaseId") as string;
                        int b;
                        // CurrentBuildNumber is preferred, with CurrentBuild as the fallback; the
                        // build stays 0 if neither parses.
                        if (int.TryParse(Convert.ToString(nt.GetValue("CurrentBuildNumber") ?? nt.GetValue("CurrentBuild")), out b)) i.build = b;
                        object ubr = nt.GetValue("UBR");
                        // Only an int value (a registry DWORD) is used; anything else leaves 0.
                        if (ubr is int) i.ubr = (int)ubr;
                    }
                }
            }
            catch { }
            // build 22000+ is the first Windows 11 build, so a 10-based ProductName means the registry
            // fell back to the OS identity it was installed under. Trust the build number over it.
            if (i.build >= 22000 && i.name != null && i.name.StartsWith("Windows 10")) i.name = "Windows 11" + i.name.Substring(10);
            // Without a registry name, the runtime's OS version string is used instead.
            if (i.name == null) i.name = Environment.OSVersion.VersionString;
            i.arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            _cached = i;
            return i;
        }
    }
}
