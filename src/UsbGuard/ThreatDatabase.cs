/*
 * Holds two detection sources behind one lock: a sorted table of 32-byte SHA-256 digests loaded
 * from a binary file, and a list of text or regex pattern rules compiled from bundled JSON plus an
 * optional custom JSON file. The constructor calls Load, which rebuilds both under the lock.
 * WriteSortedHashStore and SaveCustomRulesJson replace their file and then reload the matching
 * part under the same lock. Lookups binary-search the digest table, while pattern matching copies
 * the applicable rules under the lock and then reads and tests content outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace UsbGuard
{
    public class ThreatDatabase
    {
        /// <summary>
        /// Guards _sortedHashes, _hashCount, _lastHashUpdateUtc and _rules; every public reader and
        /// every reload takes it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Flat array of _hashCount digests, 32 bytes each, sorted ascending byte by byte so
        /// ContainsMaliciousHash can binary-search it; digest i starts at offset i * 32.
        /// </summary>
        private byte[] _sortedHashes = new byte[0];
        private int _hashCount;
        /// <summary>
        /// Null when no hash file exists; otherwise the file's last write time, set even if the
        /// file content is then rejected.
        /// </summary>
        private DateTime? _lastHashUpdateUtc;
        private List<CompiledRule> _rules = new List<CompiledRule>();
        /// <summary>
        /// Four ASCII bytes written at the start of the hash file; LoadHashesLocked compares the
        /// same bytes one by one rather than through this constant.
        /// </summary>
        private const string BinaryMagic = "UGDB";
        /// <summary>
        /// Files larger than this are skipped by MatchPatternRules, which reads the whole file into
        /// memory.
        /// </summary>
        private const long MaxPatternFileBytes = 20 * 1024 * 1024; // 20 MiB
        /// <summary>
        /// Upper bound on bytes read from a stream by MatchPatternRulesOnStream; content past it is
        /// not scanned.
        /// </summary>
        private const int MaxStreamPatternBytes = 4 * 1024 * 1024;

        public string HashBinPath
        {
            get { return Path.Combine(AppPaths.DbDir, "hashes.bin"); }
        }

        public string CustomRulesPath
        {
            get { return Path.Combine(AppPaths.DbDir, "custom_rules.json"); }
        }

        public int HashCount { get { lock (_gate) { return _hashCount; } } }
        public int RuleCount { get { lock (_gate) { return _rules.Count; } } }
        public DateTime? LastHashUpdateUtc { get { lock (_gate) { return _lastHashUpdateUtc; } } }

        /// <summary>
        /// Loads hashes and rules immediately, so a new instance reflects the files on disk when it
        /// is created.
        /// </summary>
        public ThreatDatabase()
        {
            Load();
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so a file another process holds open for writing can
        /// still be hashed, and uses a 1 MiB buffer for sequential reads; returns 64 lowercase hex
        /// characters.
        /// </summary>
        public static string ComputeSha256Streaming(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and leaves the stream open for the
        /// caller to dispose.
        /// </summary>
        public static string ComputeSha256Stream(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(64);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Both parts are rebuilt inside one lock, so readers never see new hashes paired with old
        /// rules partway through a reload.
        /// </summary>
        public void Load()
        {
            lock (_gate)
            {
                AppPaths.EnsureDirectories();
                LoadHashesLocked();
                LoadRulesLocked();
            }
        }

        private void LoadHashesLocked()
        {
            // Reset first so any early return below leaves an empty table rather than stale data.
            _sortedHashes = new byte[0];
            _hashCount = 0;
            _lastHashUpdateUtc = null;
            try
            {
                if (!File.Exists(HashBinPath)) { return; }
                var fi = new FileInfo(HashBinPath);
                _lastHashUpdateUtc = fi.LastWriteTimeUtc;

                var all = File.ReadAllBytes(HashBinPath);
                // Header is 12 bytes: magic at 0, a 4-byte field at 4 (written as 1 by
                // WriteSortedHashStore and not read here), and the little-endian digest count at
                // 8.
                if (all.Length < 4 + 4 + 4) { return; }
                if (all[0] != (byte)'U' || all[1] != (byte)'G' || all[2] != (byte)'D' || all[3] != (byte)'B') { return; }
                int count = BitConverter.ToInt32(all, 8);
                // Rejects a negative count or a file shorter than the header plus count digests;
                // extra trailing bytes are ignored. For example, count 3 needs at least 12 + 96 =
                // 108 bytes.
                if (count < 0 || all.Length < 12 + count * 32) { return; }
                var data = new byte[count * 32];
                Buffer.BlockCopy(all, 12, data, 0, count * 32);
                _sortedHashes = data;
                _hashCount = count;
            }
            catch
            {
                // Any read failure leaves an empty table, though _lastHashUpdateUtc may still hold
                // the file time.
                _sortedHashes = new byte[0];
                _hashCount = 0;
            }
        }

        /// <summary>
        /// Builds a new hash file from hex strings: invalid entries are dropped, and the rest are
        /// sorted, deduplicated, written to a uniquely named temp file, then swapped into place
        /// under the lock and reloaded. Null input produces a file with zero digests.
        /// </summary>
        public void WriteSortedHashStore(IEnumerable<string> hexHashes)
        {
            var distinctBytes = new List<byte[]>();
            if (hexHashes != null)
            {
                foreach (var h in hexHashes)
                {
                    byte[] b;
                    if (TryParseSha256Hex(h, out b))
                    {
                        distinctBytes.Add(b);
                    }
                }
            }
            // Sorting puts equal digests next to each other, so the loop below removes duplicates
            // by comparing each digest only with the previous kept one.
            distinctBytes.Sort(CompareBytes32);
            var deduped = new List<byte[]>(distinctBytes.Count);
            byte[] prev = null;
            foreach (var b in distinctBytes)
            {
                if (prev != null && CompareBytes32(prev, b) == 0) { continue; }
                deduped.Add(b);
                prev = b;
            }

            AppPaths.EnsureDirectories();
            // The unique suffix keeps concurrent writers from sharing a temp file, and writing
            // outside the lock lets lookups continue during the slow part.
            var tmp = HashBinPath + ".tmp." + Guid.NewGuid().ToString("N");
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(Encoding.ASCII.GetBytes(BinaryMagic));
                // Header layout read back by LoadHashesLocked: magic, a 4-byte value 1, then the
                // 4-byte count, followed by count raw 32-byte digests.
                bw.Write(1);
                bw.Write(deduped.Count);
                foreach (var b in deduped)
                {
                    bw.Write(b, 0, 32);
                }
            }

            lock (_gate)
            {
                try
                {
                    if (File.Exists(HashBinPath))
                    {
                        // File.Replace swaps the temp file over the existing one; File.Move is
                        // used when no target exists yet, since Replace needs one.
                        File.Replace(tmp, HashBinPath, null);
                    }
                    else
                    {
                        File.Move(tmp, HashBinPath);
                    }
                }
                catch
                {
                    // If the swap throws, the temp file is copied over the target and then
                    // deleted, ignoring a delete failure.
                    File.Copy(tmp, HashBinPath, true);
                    try { File.Delete(tmp); } catch { }
                }
                // Reloads from disk rather than from the in-memory list, so the table matches what
                // a later Load would read.
                LoadHashesLocked();
            }
        }

        /// <summary>
        /// Reads settings on every call to build a case-insensitive set of the user's blocklist
        /// hashes, skipping null or empty entries; a caller checking many files can build the set
        /// once and use the overload instead.
        /// </summary>
        public bool ContainsMaliciousHash(string sha256Hex)
        {
            var s = SettingsStore.Load();
            var custom = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (s.CustomBlocklistHashes != null)
            {
                foreach (var h in s.CustomBlocklistHashes)
                {
                    if (!string.IsNullOrEmpty(h)) { custom.Add(h); }
                }
            }
            return ContainsMaliciousHash(sha256Hex, custom);
        }

        public bool ContainsMaliciousHash(string sha256Hex, HashSet<string> customBlocklistSnapshot)
        {
            if (string.IsNullOrEmpty(sha256Hex)) { return false; }
            // The custom set is checked with the raw string before parsing, so its match depends
            // on the set's comparer and on the input's exact spacing; the table lookup below uses
            // the parsed bytes.
            if (customBlocklistSnapshot != null && customBlocklistSnapshot.Contains(sha256Hex)) { return true; }

            byte[] target;
            if (!TryParseSha256Hex(sha256Hex, out target)) { return false; }

            lock (_gate)
            {
                // Binary search over digest indices; an empty table gives hi = -1, so the loop
                // never runs.
                int lo = 0;
                int hi = _hashCount - 1;
                while (lo <= hi)
                {
                    // Midpoint computed as lo + (hi - lo) / 2 so it cannot overflow when lo and hi
                    // are large.
                    int mid = lo + ((hi - lo) >> 1);
                    int offset = mid * 32;
                    int cmp = CompareBytes32At(_sortedHashes, offset, target);
                    if (cmp == 0) { return true; }
                    // A negative cmp means the stored digest sorts before the target, so the
                    // search continues in the upper half.
                    if (cmp < 0) { lo = mid + 1; }
                    else { hi = mid - 1; }
                }
            }
            return false;
        }

        /// <summary>
        /// Unsigned lexicographic order over exactly 32 bytes; both arrays need at least 32
        /// elements. Used for sorting and deduplication.
        /// </summary>
        private static int CompareBytes32(byte[] a, byte[] b)
        {
            for (int i = 0; i < 32; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i] < b[i] ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same ordering as CompareBytes32, but reads the left operand in place from the flat table
        /// at offset, which avoids a copy per probe.
        /// </summary>
        private static int CompareBytes32At(byte[] table, int offset, byte[] target)
        {
            for (int i = 0; i < 32; i++)
            {
                byte x = table[offset + i];
                byte y = target[i];
                if (x != y)
                {
                    return x < y ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Accepts only 64 hex digits after trimming surrounding whitespace, in either case. For
        /// example, a string starting "AB" gives first byte (10 &lt;&lt; 4) | 11 = 171. On any
        /// failure bytes stays null.
        /// </summary>
        public static bool TryParseSha256Hex(string hex, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(hex)) { return false; }
            var t = hex.Trim();
            if (t.Length != 64) { return false; }
            var b = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                int h = HexVal(t[i * 2]);
                int l = HexVal(t[i * 2 + 1]);
                if (h < 0 || l < 0) { return false; }
                b[i] = (byte)((h << 4) | l);
            }
            bytes = b;
            return true;
        }

        /// <summary>
        /// Returns the digit value 0 to 15, or -1 for any non-hex character, which the caller
        /// treats as a parse failure.
        /// </summary>
        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') { return c - '0'; }
            if (c >= 'a' && c <= 'f') { return c - 'a' + 10; }
            if (c >= 'A' && c <= 'F') { return c - 'A' + 10; }
            return -1;
        }

        /// <summary>
        /// Bundled rules come first, then custom ones, in a new list assigned at the end, so a
        /// reader holding the old list is unaffected. If one source fails to compile, that whole
        /// source is dropped and the other still loads; errors are discarded.
        /// </summary>
        private void LoadRulesLocked()
        {
            var merged = new List<CompiledRule>();

            var embedded = ReadEmbeddedRulesJson();
            if (!string.IsNullOrEmpty(embedded))
            {
                List<CompiledRule> rulesFromEmbedded;
                string err;
                if (TryCompileRulesJson(embedded, out rulesFromEmbedded, out err))
                {
                    merged.AddRange(rulesFromEmbedded);
                }
            }

            // Read or compile failures of the custom file are swallowed, leaving only the bundled
            // rules.
            if (File.Exists(CustomRulesPath))
            {
                try
                {
                    var json = File.ReadAllText(CustomRulesPath, Encoding.UTF8);
                    List<CompiledRule> rulesFromCustom;
                    string err;
                    if (TryCompileRulesJson(json, out rulesFromCustom, out err))
                    {
                        merged.AddRange(rulesFromCustom);
                    }
                }
                catch
                {
                }
            }
            _rules = merged;
        }

        /// <summary>
        /// Tries a manifest resource named BundledRules.json first, then a file of that name in the
        /// application base directory; returns null when neither exists. An error reading the
        /// fallback file propagates to the caller.
        /// </summary>
        private static string ReadEmbeddedRulesJson()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("BundledRules.json"))
                {
                    if (stream != null)
                    {
                        using (var sr = new StreamReader(stream, Encoding.UTF8))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
            }

            // Fallback for non-embedded builds
            var fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BundledRules.json");
            if (File.Exists(fallback))
            {
                return File.ReadAllText(fallback, Encoding.UTF8);
            }

            return null;
        }

        /// <summary>
        /// Compiles the JSON and discards the result, so it accepts exactly what
        /// SaveCustomRulesJson would accept.
        /// </summary>
        public bool ValidateCustomRulesJson(string json, out string error)
        {
            List<CompiledRule> _;
            return TryCompileRulesJson(json, out _, out error);
        }

        /// <summary>Save validated custom rules and reload the rule engine.</summary>
        public bool SaveCustomRulesJson(string json, out string error)
        {
            List<CompiledRule> compiled;
            if (!TryCompileRulesJson(json, out compiled, out error))
            {
                return false;
            }

            // The file is written only after the JSON compiles, and rules are reloaded from disk
            // so the bundled rules are merged back in.
            AppPaths.WriteAllTextAtomic(CustomRulesPath, json);
            lock (_gate)
            {
                LoadRulesLocked();
            }
            return true;
        }

        /// <summary>
        /// Expects a JSON array of rule objects; a rule without Id or Pattern, or an invalid regex,
        /// fails the whole set with the first error. Extensions are split on commas, semicolons or
        /// spaces, then trimmed and lowercased, so ".JS; .vbs" gives [".js", ".vbs"], compared
        /// later with Path.GetExtension output.
        /// </summary>
        private static bool TryCompileRulesJson(string json, out List<CompiledRule> compiled, out string error)
        {
            compiled = new List<CompiledRule>();
            error = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Empty rules JSON";
                return false;
            }
            try
            {
                var ser = new JavaScriptSerializer();
                var defs = ser.Deserialize<List<PatternRule>>(json);
                if (defs == null)
                {
                    error = "Rules JSON must be an array";
                    return false;
                }
                foreach (var d in defs)
                {
                    if (d == null || string.IsNullOrWhiteSpace(d.Id) || string.IsNullOrWhiteSpace(d.Pattern))
                    {
                        error = "Rule missing Id or Pattern";
                        return false;
                    }
                    var c = new CompiledRule();
                    c.Def = d;
                    if (!string.IsNullOrWhiteSpace(d.Extensions))
                    {
                        var parts = d.Extensions.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < parts.Length; i++)
                        {
                            parts[i] = parts[i].Trim().ToLowerInvariant();
                        }
                        c.Exts = parts;
                    }
                    if (d.IsRegex)
                    {
                        // Regex rules get a 500 ms match timeout; a timeout during matching throws
                        // and is counted as no match.
                        c.CompiledRegex = new Regex(d.Pattern,
                            RegexOptions.Compiled,
                            TimeSpan.FromMilliseconds(500));
                    }
                    compiled.Add(c);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Skips missing, empty and oversized files before reading, and reads nothing when no rule
        /// applies to the extension. The whole file is decoded as UTF-8, so binary content is
        /// matched as text, with invalid sequences turned into replacement characters.
        /// </summary>
        public List<LayerFinding> MatchPatternRules(string filePath)
        {
            var results = new List<LayerFinding>();
            if (string.IsNullOrEmpty(filePath)) { return results; }

            FileInfo fi;
            try
            {
                fi = new FileInfo(filePath);
            }
            catch
            {
                return results;
            }
            if (!fi.Exists || fi.Length == 0 || fi.Length > MaxPatternFileBytes) { return results; }

            var ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();
            var applicable = new List<CompiledRule>();
            // Rules are filtered into a local list under the lock so reading and matching run
            // without holding it; a rule with no extension list applies to every file.
            lock (_gate)
            {
                foreach (var r in _rules)
                {
                    if (r.Exts != null && r.Exts.Length > 0 && !MatchesExt(ext, r.Exts)) { continue; }
                    applicable.Add(r);
                }
            }
            if (applicable.Count == 0) { return results; }

            byte[] bytes;
            string text;
            try
            {
                bytes = File.ReadAllBytes(filePath);
                text = Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return results;
            }

            return MatchPatternRulesOnText(text, ext, applicable);
        }

        /// <summary>Match patterns against the content of a stream (e.g. ZIP entry).</summary>
        public List<LayerFinding> MatchPatternRulesOnStream(string virtualName, Stream stream)
        {
            var results = new List<LayerFinding>();
            if (stream == null || !stream.CanRead) { return results; }

            // The extension comes from virtualName, such as an archive entry's name, because a
            // stream has no path; a null name gives an empty extension.
            var ext = (Path.GetExtension(virtualName ?? "") ?? "").ToLowerInvariant();
            var applicable = new List<CompiledRule>();
            lock (_gate)
            {
                foreach (var r in _rules)
                {
                    if (r.Exts != null && r.Exts.Length > 0 && !MatchesExt(ext, r.Exts)) { continue; }
                    applicable.Add(r);
                }
            }
            if (applicable.Count == 0) { return results; }

            using (var ms = new MemoryStream())
            {
                var buf = new byte[16384];
                int total = 0;
                // Reads in 16 KiB chunks, clipping each request to the remaining allowance so the
                // total never exceeds MaxStreamPatternBytes.
                while (total < MaxStreamPatternBytes)
                {
                    int read = stream.Read(buf, 0, Math.Min(buf.Length, MaxStreamPatternBytes - total));
                    if (read <= 0) { break; }
                    ms.Write(buf, 0, read);
                    total += read;
                }
                // Decoding runs once over all collected bytes, so chunk boundaries cannot split a
                // character; only the final cut at the limit can.
                string text = Encoding.UTF8.GetString(ms.ToArray());
                return MatchPatternRulesOnText(text, ext, applicable);
            }
        }

        /// <summary>
        /// Each applicable rule yields at most one finding. Plain patterns match as
        /// case-insensitive substrings, and regex rules use their compiled regex. Severity High or
        /// Critical, in any case, gives Malicious; any other value, including null, gives
        /// Suspicious.
        /// </summary>
        private static List<LayerFinding> MatchPatternRulesOnText(string text, string ext, List<CompiledRule> applicable)
        {
            var results = new List<LayerFinding>();
            foreach (var r in applicable)
            {
                bool matched = false;
                try
                {
                    if (r.CompiledRegex != null)
                    {
                        matched = r.CompiledRegex.IsMatch(text);
                    }
                    else
                    {
                        matched = text.IndexOf(r.Def.Pattern, StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                }
                catch
                {
                }

                if (matched)
                {
                    var v = string.Equals(r.Def.Severity, "High", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(r.Def.Severity, "Critical", StringComparison.OrdinalIgnoreCase)
                        ? ThreatVerdict.Malicious
                        : ThreatVerdict.Suspicious;
                    // Title falls back to the rule Id, and Detail falls back to an empty string.
                    results.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer3HashAndPattern,
                        RuleId = r.Def.Id,
                        Verdict = v,
                        Title = r.Def.Title ?? r.Def.Id,
                        Detail = r.Def.Description ?? ""
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// Case-insensitive exact comparison with each listed extension; a file with no extension
        /// has an empty one, which matches no entry, because splitting never produces empty
        /// entries.
        /// </summary>
        private static bool MatchesExt(string ext, string[] exts)
        {
            foreach (var e in exts)
            {
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Pairs a rule definition with its compiled regex (null for plain substring rules) and its
        /// normalized extension list (null when the rule lists none).
        /// </summary>
        private class CompiledRule
        {
            public PatternRule Def;
            public Regex CompiledRegex;
            public string[] Exts;
        }
    }
}
