/*
 * Samples each running process's cumulative processor time on a thread-pool timer, turns the
 * growth since the previous sample into per-name increments, and adds them to a JSON file for the
 * current day, with a separate name-to-image-path map. Start must run before any tick happens;
 * SetActive retimes a running timer, and Stop or Dispose end it. The baseline, today's cached
 * totals and the path map are shared between the timer thread and callers, and gate guards them,
 * while sampling keeps ticks from overlapping. Totals and Since read the day files back, and
 * BuildRows merges the totals with network byte counts into sorted rows with percentage shares.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class AppCpuHistory : IDisposable {
	internal const int BackgroundMs = 30000, ActiveMs = 10000;
	internal const string Own = "PC Care Tools";
	/// <summary>
	/// sampling is held for the whole of Sample, but gate is taken only around the shared-state
	/// sections, so callers such as PathOf wait only for those sections and not for the process
	/// scan.
	/// </summary>
	private readonly object gate = new object(), sampling = new object();
	private readonly JavaScriptSerializer json = new JavaScriptSerializer();
	/// <summary>
	/// Maps a process name to one image path; Clear keeps it, so locations outlive the day files.
	/// </summary>
	private readonly Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Baseline from the last sample, keyed "pid-startticks", holding cumulative processor ticks.
	/// </summary>
	private Dictionary<string, long> previous = new Dictionary<string, long>();
	/// <summary>
	/// Cached totals for todayDate; null forces the next sample to reread the day file.
	/// </summary>
	private Dictionary<string, long> today;
	private DateTime todayDate, pruned;
	private System.Threading.Timer timer;
	private int interval = BackgroundMs;
	private string folder;
	private bool pathsLoaded, pathsDirty, disposed;
	internal string LastError = "";
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
	[DllImport("kernel32.dll")]
	private static extern bool CloseHandle(IntPtr handle);
	// Sampled fires after every tick, so a persistent failure cannot freeze the figures
	// while the panel looks healthy.
	internal event Action Sampled;
	private string Folder {
		get {
			if (folder == null) {
				string env = Environment.GetEnvironmentVariable("DORROLINSUITE_DATA_DIR");
				// A relative directory in the environment variable resolves against the current
				// directory; the result is cached for this object's lifetime.
				folder = string.IsNullOrWhiteSpace(env) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldeMex", "AppHistory") : System.IO.Path.Combine(Path.GetFullPath(env), "AppHistory");
			}
			return folder;
		}
	}
	// 0x1000: PROCESS_QUERY_LIMITED_INFORMATION, enough for the image path on Vista and later.
	private static string ImagePath(int pid) {
		IntPtr h = OpenProcess(0x1000, false, pid);
		if (h == IntPtr.Zero) {
			return null;
		}
		try {
			// size goes in as the buffer capacity in characters; if the call fails, for example
			// because the path is longer, the result is null rather than a truncated path.
			StringBuilder sb = new StringBuilder(1024);
			int size = sb.Capacity;
			return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
		} finally {
			CloseHandle(h);
		}
	}
	// The running assembly is the path that is right no matter how the EXE was renamed;
	// ImagePath serves every other process.
	internal static string OwnPath {
		get {
			string path = typeof(AppCpuHistory).Assembly.Location;
			return string.IsNullOrEmpty(path) ? Application.ExecutablePath : path;
		}
	}
	internal void Start() {
		lock (gate) {
			// Repeated Start calls keep the one timer, and once Dispose has run the timer never
			// restarts.
			if (timer != null || disposed) {
				return;
			}
			// The first tick only establishes the baseline and writes nothing to disk.
			previous = new Dictionary<string, long>();
			// A due time of zero takes the baseline at once rather than one interval later.
			timer = new System.Threading.Timer(Tick, null, 0, interval);
		}
	}
	// Stops sampling.
	internal void Stop() {
		lock (gate) {
			if (timer != null) {
				timer.Dispose();
				timer = null;
				// Dropping the baseline means CPU used while stopped is never recorded; the first
				// tick after a restart only rebuilds it.
				previous = new Dictionary<string, long>();
			}
		}
	}
	// 10s while the figures are showing; 30s otherwise. The cost being bounded is reading
	// every process and writing a file.
	internal void SetActive(bool active) {
		lock (gate) {
			int next = active ? ActiveMs : BackgroundMs;
			if (next == interval) {
				return;
			}
			interval = next;
			if (timer != null) {
				// The due time equals the period, so the next tick waits a full new interval.
				timer.Change(interval, interval);
			}
		}
	}
	private void Tick(object state) {
		// One sample at a time. A file lock or a slow drive must not let ticks pile up on
		// the thread pool and build an unbounded queue.
		if (!Monitor.TryEnter(sampling)) {
			return;
		}
		try {
			Sample();
			// A tick that completes clears the message, so LastError reports only the latest tick.
			LastError = "";
		} catch (Exception ex) {
			LastError = ex.Message;
		} finally {
			Monitor.Exit(sampling);
		}
		// The event runs on this timer thread; marshalling to the UI is the subscriber's job.
		Action handler = Sampled;
		if (handler != null && !disposed) {
			handler();
		}
	}
	public void Dispose() {
		lock (gate) {
			disposed = true;
			if (timer != null) {
				timer.Dispose();
				timer = null;
			}
		}
	}
	// Keys include the start time. PIDs are reused, so a new process on an old PID must not
	// inherit the dead one's baseline and record its CPU ever since boot as one interval.
	internal void Sample() {
		Dictionary<string, long> current = new Dictionary<string, long>();
		Dictionary<string, long> delta = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, int> sample = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		int own;
		// The own PID lets this process be booked under Own instead of its image name.
		using (Process me = Process.GetCurrentProcess()) {
			own = me.Id;
		}
		Dictionary<string, long> prior;
		lock (gate) {
			LoadPaths();
			prior = previous;
		}
		foreach (Process p in Process.GetProcesses()) {
			using (p) {
				try {
					// PID 0 is skipped.
					if (p.Id == 0) {
						continue;
					}
					// For example, PID 4120 with start ticks T gives "4120-T"; the same PID with a
					// later start gives a new key and no baseline.
					string key = p.Id + "-" + p.StartTime.ToUniversalTime().Ticks;
					long ticks = p.TotalProcessorTime.Ticks;
					current[key] = ticks;
					long before;
					// A process needs a baseline and growing ticks to count, so the first sample
					// after Start or Clear records nothing.
					if (prior.TryGetValue(key, out before) && ticks > before) {
						// Several instances with one name add into one entry, and sample keeps the
						// last PID seen for each name to look up its path.
						string name = p.Id == own ? Own : p.ProcessName;
						Add(delta, name, ticks - before);
						sample[name] = p.Id;
					}
				} catch (Win32Exception) {
				} catch (InvalidOperationException) {
				}
			}
		}
		lock (gate) {
			// Replaced outside the loop: rebuilding it inside would discard every key seen so
			// far whenever a process disappeared between GetProcesses and the next read, and
			// the next tick would then record that process's lifetime CPU as a single delta.
			previous = current;
			// When nothing grew, the disk is not touched.
			if (delta.Count == 0) {
				return;
			}
			foreach (var item in sample) {
				if (!paths.ContainsKey(item.Key)) {
					string path = item.Key == Own ? OwnPath : ImagePath(item.Value);
					if (!string.IsNullOrEmpty(path)) {
						paths[item.Key] = path;
						pathsDirty = true;
					}
				}
			}
			Directory.CreateDirectory(Folder);
			DateTime date = DateTime.Today;
			// On the first sample after midnight the new date reloads from its file, so totals
			// land in the right day.
			if (today == null || todayDate != date) {
				today = Read(date);
				todayDate = date;
			}
			foreach (var item in delta) {
				Add(today, item.Key, item.Value);
			}
			// The whole day is rewritten on each tick that recorded something.
			Write(FileName(date), json.Serialize(today));
			if (pathsDirty) {
				Write(System.IO.Path.Combine(Folder, "paths.json"), json.Serialize(paths));
				pathsDirty = false;
			}
			// Retention runs once per date. On day D, files dated before D-29 are deleted, which
			// keeps D-29 through D, thirty files.
			if (pruned != date) {
				pruned = date;
				foreach (string file in System.IO.Directory.GetFiles(Folder, "????-??-??.json")) {
					DateTime when;
					// Files whose names do not parse as dates are kept.
					if (DateTime.TryParseExact(System.IO.Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out when) && when < date.AddDays(-29)) {
						System.IO.File.Delete(file);
					}
				}
			}
		}
	}
	// Replacing must preserve the original to the end, so the day survives a crash mid-write.
	private static void Write(string path, string text) {
		string temporary = path + ".tmp";
		System.IO.File.WriteAllText(temporary, text);
		// File.Replace needs an existing destination, so a new file is moved into place instead.
		if (System.IO.File.Exists(path)) {
			System.IO.File.Replace(temporary, path, null);
		} else {
			System.IO.File.Move(temporary, path);
		}
	}
	private void LoadPaths() {
		if (pathsLoaded) {
			return;
		}
		// The flag is set before reading, so an unreadable file is not retried on every tick.
		pathsLoaded = true;
		try {
			string file = System.IO.Path.Combine(Folder, "paths.json");
			if (!System.IO.File.Exists(file)) {
				return;
			}
			Dictionary<string, string> saved = json.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(file));
			if (saved != null) {
				foreach (var item in saved) {
					// Paths already learned in memory win over saved ones.
					if (!paths.ContainsKey(item.Key)) {
						paths[item.Key] = item.Value;
					}
				}
			}
		} catch (Exception ex) {
			// Other exceptions propagate; from Sample they end up in LastError.
			if (!(ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)) {
				throw;
			}
		}
	}
	// Returns the cached path for a row, or null.
	internal string PathOf(string name) {
		// Own resolves without the lock or the map.
		if (name == Own) {
			return OwnPath;
		}
		lock (gate) {
			LoadPaths();
			string path;
			return paths.TryGetValue(name, out path) ? path : null;
		}
	}
	internal void Clear() {
		lock (gate) {
			if (System.IO.Directory.Exists(Folder)) {
				foreach (string file in System.IO.Directory.GetFiles(Folder, "????-??-??.json")) {
					// Only day files go; paths.json and the in-memory map stay.
					System.IO.File.Delete(file);
				}
			}
			previous = new Dictionary<string, long>();
			// Clearing today forces a reread, which finds no file and starts empty.
			today = null;
		}
	}
	// A day older than the retention window may already have been deleted by today's prune,
	// so a range is reported from the oldest file that still exists rather than assumed complete.
	internal DateTime? Since(int days) {
		lock (gate) {
			// The scan goes from oldest to newest: with days = 7 it checks six days back first and
			// returns the first day whose file exists. It returns null when none exists or when
			// days is zero or less.
			for (int i = days - 1; i >= 0; i--) {
				if (System.IO.File.Exists(FileName(DateTime.Today.AddDays(-i)))) {
					return DateTime.Today.AddDays(-i);
				}
			}
			return null;
		}
	}
	private string FileName(DateTime d) {
		return System.IO.Path.Combine(Folder, d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json");
	}
	private Dictionary<string, long> Read(DateTime date) {
		string path = FileName(date);
		try {
			// A missing file and a file holding a JSON null both become an empty day.
			Dictionary<string, long> data = System.IO.File.Exists(path) ? json.Deserialize<Dictionary<string, long>>(System.IO.File.ReadAllText(path)) : null;
			// The comparer must travel with the data, so "firefox" and "Firefox" share one entry.
			return data == null
				? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
				: new Dictionary<string, long>(data, StringComparer.OrdinalIgnoreCase);
		} catch (Exception ex) {
			// A corrupt day is dropped rather than carried into every future save.
			if (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) {
				return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			}
			throw;
		}
	}
	internal static void Add(Dictionary<string, long> data, string name, long ticks) {
		long total;
		// A missing name leaves total at 0, so the first add just stores ticks.
		data.TryGetValue(name, out total);
		data[name] = total + ticks;
	}
	internal Dictionary<string, long> Totals(int days) {
		Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		lock (gate) {
			// i = 0 is today, so days = 1 reads one file; missing days add nothing.
			for (int i = 0; i < days; i++) {
				foreach (var item in Read(DateTime.Today.AddDays(-i))) {
					Add(result, item.Key, item.Value);
				}
			}
		}
		return result;
	}
	internal static bool IsOwn(string name) {
		// Matching uses the file stem and ignores case, so a bare name, a name with ".exe" and a
		// full path all match.
		return new[] { Own, "ZaldeMex", "DorrolinSuite" }.Contains(System.IO.Path.GetFileNameWithoutExtension(name), StringComparer.OrdinalIgnoreCase);
	}
	internal static decimal Percent(long ticks, decimal visibleTotal) {
		// A zero total gives 0 instead of a division error; 250 ticks of 1000 gives 25.
		return visibleTotal == 0 ? 0 : 100m * ticks / visibleTotal;
	}
	// Network records may name a process by its full path or file name; they are grouped
	// under the bare file stem, as CPU rows are.
	internal static string AppKey(string name) {
		if (string.IsNullOrWhiteSpace(name)) {
			return name;
		}
		string trimmed = name.Trim();
		// For example, a full path ending in "tool.exe" and plain "tool.exe" both become "tool",
		// while "tool" passes through trimmed. A path the framework rejects stays as trimmed.
		if (trimmed.IndexOf('\\') >= 0 || trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
			try {
				return System.IO.Path.GetFileNameWithoutExtension(trimmed);
			} catch (ArgumentException) {
			}
		}
		return trimmed;
	}
	// Percentages are shares of the visible total, so hidden rows do not skew them.
	internal static List<HistoryRow> BuildRows(IDictionary<string, long> cpu, IDictionary<string, ulong> network, bool showOwn) {
		Dictionary<string, HistoryRow> rows = new Dictionary<string, HistoryRow>(StringComparer.OrdinalIgnoreCase);
		foreach (var item in cpu) {
			if (!showOwn && IsOwn(item.Key)) {
				continue;
			}
			HistoryRow row;
			if (!rows.TryGetValue(item.Key, out row)) {
				rows[item.Key] = row = new HistoryRow { Name = item.Key };
			}
			// A null CpuTicks marks a row that came only from network records.
			row.CpuTicks = (row.CpuTicks ?? 0) + item.Value;
		}
		foreach (var item in network) {
			string name = AppKey(item.Key);
			// Blank names are dropped, not grouped into one nameless row.
			if (string.IsNullOrWhiteSpace(name) || (!showOwn && IsOwn(name))) {
				continue;
			}
			HistoryRow row;
			if (!rows.TryGetValue(name, out row)) {
				rows[name] = row = new HistoryRow { Name = name };
			}
			row.NetworkBytes = (row.NetworkBytes ?? 0) + item.Value;
			// One bucket per image name, but different programs may share one, so the
			// revealed location is only ever one of them.
			if (row.Path == null && item.Key.IndexOf('\\') >= 0) {
				row.Path = item.Key;
			}
		}
		// Only the rows kept after filtering add to the denominator.
		decimal visibleTotal = rows.Values.Sum(r => (decimal)(r.CpuTicks ?? 0));
		// Percent after accumulation: dividing per-record has no denominator where CPU and
		// network are separate records.
		foreach (var row in rows.Values) {
			if (row.CpuTicks != null) {
				row.Percent = Percent(row.CpuTicks.Value, visibleTotal);
			}
		}
		// Rows without CPU sort at -1, below every CPU row including zero, then by network bytes,
		// then by name ignoring case.
		return rows.Values.OrderByDescending(r => r.CpuTicks ?? -1).ThenByDescending(r => r.NetworkBytes ?? 0).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
	}
}
/// <summary>
/// One merged row per program name. A null CpuTicks or NetworkBytes means that source had no
/// record, and BuildRows sets Percent only when CpuTicks has a value.
/// </summary>
internal sealed class HistoryRow {
	internal string Name, Path, Display;
	internal long? CpuTicks;
	internal ulong? NetworkBytes;
	internal decimal? Percent;
}
