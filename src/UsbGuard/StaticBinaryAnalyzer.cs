/*
 * Scans one file or ZIP archive without running it and returns LayerFinding records, all tagged
 * Layer2StaticBinary and marked Suspicious. AnalyzeFile reads up to 16 header bytes, compares them
 * with the extension, and routes the file to PE, script or Office macro checks. Each check appends
 * to the shared findings list and swallows its own errors, so a failure simply yields fewer
 * findings. InspectZip walks an archive, and nested archives up to MaxZipDepth, through
 * InspectZipStream, enforcing size and ratio caps while buffering each entry and handing it to a
 * caller-supplied scanner. One running byte total is passed by ref through every nesting level, so
 * the 100 MB cap covers the whole archive tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace UsbGuard
{
    public static class StaticBinaryAnalyzer
    {
        public const long MaxStaticAnalysisBytes = 100L * 1024L * 1024L; // 100 MB limit
        public const int MaxZipDepth = 2;                                 // Max depth for nested zips
        public const long MaxZipUncompressedBytes = 100L * 1024L * 1024L; // 100 MB total expanded limit
        public const double MaxZipRatio = 50.0;                           // 50:1 Compression ratio cap

        /// <summary>
        /// Extensions that should never carry an executable header. A PE or ELF header under one of
        /// these raises Static.MagicMismatch, and a PE under one of these still gets the full PE
        /// analysis. Entries keep the leading dot because Path.GetExtension returns it that way.
        /// </summary>
        private static readonly string[] NonExecutableExtensions = new string[]
        {
            ".pdf", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".txt", ".csv",
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".mp3", ".mp4"
        };

        /// <summary>
        /// A PE with one of these extensions is analyzed without a mismatch finding. An MZ file
        /// with any extension outside this list and NonExecutableExtensions, such as ".bin", gets
        /// no PE analysis at all.
        /// </summary>
        private static readonly string[] PeExtensions = new string[]
        {
            ".exe", ".dll", ".scr", ".com", ".sys"
        };

        /// <summary>
        /// Membership here alone decides whether the regex scan runs; the header bytes play no
        /// part. Files over 4 MB are still skipped.
        /// </summary>
        private static readonly string[] ScriptExtensions = new string[]
        {
            ".ps1", ".vbs", ".vbe", ".bat", ".cmd", ".js", ".jse", ".hta", ".wsf"
        };

        /// <summary>
        /// Macro-enabled and plain OOXML extensions are both listed. A file is only routed to the
        /// OOXML scan when its header is also a ZIP signature.
        /// </summary>
        private static readonly string[] OoxmlExtensions = new string[]
        {
            ".docx", ".docm", ".xlsx", ".xlsm", ".pptx", ".pptm"
        };

        /// <summary>
        /// Paired with the isOle header test; a ".doc" whose header does not match is never scanned
        /// for macros.
        /// </summary>
        private static readonly string[] OleExtensions = new string[]
        {
            ".doc", ".xls", ".ppt"
        };

        /// <summary>
        /// These names are searched as raw ASCII text anywhere in the file, not read from a parsed
        /// import table. At least two distinct names must appear before a finding is raised.
        /// </summary>
        private static readonly string[] SuspiciousPeApis = new string[]
        {
            "VirtualAllocEx", "WriteProcessMemory", "CreateRemoteThread",
            "NtUnmapViewOfSection", "SetWindowsHookEx", "URLDownloadToFile",
            "MiniDumpWriteDump", "AdjustTokenPrivileges"
        };

        /// <summary>
        /// Each pattern counts at most once per script, because only its first Match is used. The
        /// 300 ms timeout bounds backtracking on hostile text, and AnalyzeScript catches the
        /// timeout per pattern so the other patterns still run. The first pattern needs at least 12
        /// base64-style characters after -enc or -encodedcommand.
        /// </summary>
        private static readonly Regex[] SuspiciousScriptPatterns = new Regex[]
        {
            new Regex(@"(?i)-(enc|encodedcommand)\s+[A-Za-z0-9+/=]{12,}", RegexOptions.Compiled, TimeSpan.FromMilliseconds(300)),
            new Regex(@"(?i)(DownloadString|DownloadFile|Invoke-Expression|\bIEX\b|FromBase64String)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(300)),
            new Regex(@"(?i)(WScript\.Shell|ADODB\.Stream|Scripting\.FileSystemObject|Shell\.Application)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(300)),
            new Regex(@"(?i)(certutil\s+.*-urlcache|bitsadmin\s+/transfer|mshta\s+https?://|attrib\s+\+h\s+\+s)", RegexOptions.Compiled, TimeSpan.FromMilliseconds(300))
        };

        // ---------------------------------------------------------------------
        // 1. File Entry Point Router (Magic Byte & Mismatch Detection)
        // ---------------------------------------------------------------------

        public static List<LayerFinding> AnalyzeFile(string filePath)
        {
            // Every early exit returns this same empty list, so callers never receive null. A null
            // or empty path, an invalid path, a missing or zero-length file, a file over 100 MB,
            // or fewer than 2 readable header bytes all yield no findings.
            List<LayerFinding> findings = new List<LayerFinding>();
            if (string.IsNullOrEmpty(filePath)) return findings;

            FileInfo fi;
            try
            {
                // The FileInfo constructor throws on malformed paths; that case is treated the
                // same as an absent file.
                fi = new FileInfo(filePath);
            }
            catch
            {
                return findings;
            }

            if (!fi.Exists || fi.Length == 0) return findings;
            if (fi.Length > MaxStaticAnalysisBytes) return findings; // too large to analyze

            string ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();
            // ReadPrefix returns fewer than 16 bytes for short files and an empty array on a read
            // error. For that reason, every test beyond the first two bytes checks magic.Length
            // before indexing.
            byte[] magic = ReadPrefix(filePath, 16);
            if (magic.Length < 2) return findings;

            bool isPe = (magic[0] == 0x4D && magic[1] == 0x5A); // "MZ"
            bool isElf = (magic.Length >= 4 && magic[0] == 0x7F && magic[1] == 0x45 && magic[2] == 0x4C && magic[3] == 0x46); // ELF
            bool isZip = (magic.Length >= 4 && magic[0] == 0x50 && magic[1] == 0x4B && magic[2] == 0x03 && magic[3] == 0x04);
            bool isOle = (magic.Length >= 8 && magic[0] == 0xD0 && magic[1] == 0xCF && magic[2] == 0x11 && magic[3] == 0xE0);

            // Magic Byte Mismatch Check (PE / ELF)
            if (isPe || isElf)
            {
                // Example: "invoice.pdf" starting with "MZ" produces the title "Executable
                // disguised as .pdf". The blocks below are independent ifs, so the same file can
                // also collect PE-analysis findings.
                if (IsIn(ext, NonExecutableExtensions))
                {
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer2StaticBinary,
                        RuleId = "Static.MagicMismatch",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "Executable disguised as " + ext,
                        Detail = "File header is " + (isPe ? "Windows PE (MZ)" : "ELF binary") + " despite extension " + ext
                    });
                }
            }

            if (isPe)
            {
                // Disguised PEs go through the full PE analysis too, so a renamed executable is
                // checked for packing and API names as well as for the mismatch.
                if (IsIn(ext, PeExtensions) || IsIn(ext, NonExecutableExtensions))
                {
                    AnalyzePe(filePath, findings);
                }
            }

            // The 4 MB limit bounds both the text loaded into memory and the work each regex does
            // on it.
            if (IsIn(ext, ScriptExtensions) && fi.Length <= (4 * 1024 * 1024))
            {
                AnalyzeScript(filePath, findings);
            }

            // Both the header and the extension must agree. A ".docx" that is not really a ZIP is
            // skipped, and a real ZIP named ".zip" is left to InspectZip.
            if (isZip && IsIn(ext, OoxmlExtensions))
            {
                AnalyzeOoxmlMacro(filePath, findings);
            }
            else if (isOle && IsIn(ext, OleExtensions))
            {
                AnalyzeOleMacro(filePath, findings);
            }

            return findings;
        }

        /// <summary>
        /// Performs a linear ordinal case-insensitive scan. An extensionless file never matches,
        /// because no list contains an empty entry.
        /// </summary>
        private static bool IsIn(string value, string[] list)
        {
            foreach (string s in list)
            {
                if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// FileShare.ReadWrite lets a file that another process holds open still be read. The
        /// result holds at most maxBytes and is trimmed to what a single Read delivered. It is
        /// empty on any exception, and callers treat that as no data.
        /// </summary>
        private static byte[] ReadPrefix(string path, int maxBytes)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Math.Min picks its long overload here, so the cast back to int is always
                    // within range because maxBytes is an int.
                    int length = (int)Math.Min(maxBytes, fs.Length);
                    byte[] buffer = new byte[length];
                    int read = fs.Read(buffer, 0, length);
                    if (read == length) return buffer;
                    byte[] exact = new byte[read];
                    Buffer.BlockCopy(buffer, 0, exact, 0, read);
                    return exact;
                }
            }
            catch
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Computes Shannon entropy in bits per byte, from 0.0 to 8.0, over data[offset ..
        /// offset+length). An invalid range returns 0.0. Example: 256 bytes holding each value once
        /// gives p = 1/256 for every value and entropy 8.0, while a block of one repeated byte
        /// gives 0.0.
        /// </summary>
        private static double ComputeEntropy(byte[] data, int offset, int length)
        {
            if (data == null || length <= 0 || offset < 0 || offset + length > data.Length) return 0.0;

            int[] counters = new int[256];
            for (int i = offset; i < offset + length; i++)
            {
                counters[data[i]]++;
            }

            double entropy = 0.0;
            double totalDouble = (double)length;

            for (int i = 0; i < 256; i++)
            {
                if (counters[i] == 0) continue;
                double p = (double)counters[i] / totalDouble;
                // ln p / ln 2 converts the natural log to base 2, so the result is in bits.
                entropy -= p * (Math.Log(p) / Math.Log(2.0));
            }

            return entropy;
        }

        // ---------------------------------------------------------------------
        // 2. PE File Structural, Entropy & Import Triage
        // ---------------------------------------------------------------------

        private const double HighEntropyThreshold = 7.2;

        /// <summary>
        /// Loads the whole file (only if it is 25 MB or less) and follows the DOS header field at
        /// offset 60 to the PE header. It then walks the section table for the highest section
        /// entropy and finally searches the bytes for SuspiciousPeApis names. Any out-of-range
        /// header value causes an early return, and any exception is swallowed, so a malformed PE
        /// adds nothing from this method.
        /// </summary>
        private static void AnalyzePe(string filePath, List<LayerFinding> findings)
        {
            try
            {
                FileInfo fi = new FileInfo(filePath);
                if (fi.Length > 25 * 1024 * 1024) return; // Bound static byte PE analysis to 25 MB

                byte[] data = File.ReadAllBytes(filePath);
                // 68 bytes guarantee that the 4-byte read at offset 60 is in range.
                if (data.Length < 68) return;

                int peOffset = BitConverter.ToInt32(data, 60);
                // Keeping 24 bytes past peOffset covers the 4-byte signature plus the 20-byte COFF
                // header, so the reads at +6 and +20 stay in bounds.
                if (peOffset < 0 || peOffset > data.Length - 24) return;

                // An MZ file without the "PE\0\0" signature at peOffset, such as a plain DOS
                // program, stops here.
                if (data[peOffset] != 0x50 || data[peOffset + 1] != 0x45 || data[peOffset + 2] != 0x00 || data[peOffset + 3] != 0x00) return;

                ushort numSections = BitConverter.ToUInt16(data, peOffset + 6);
                ushort sizeOfOptionalHeader = BitConverter.ToUInt16(data, peOffset + 20);
                // The section table follows the 4-byte signature, the 20-byte COFF header and the
                // optional header, whose size is read at +20.
                int sectionTableOffset = peOffset + 24 + sizeOfOptionalHeader;

                // Caps a forged section count so the loop stays bounded.
                if (numSections > 96) numSections = 96;

                double maxEntropy = 0.0;
                string maxEntropySection = "";

                for (int i = 0; i < numSections; i++)
                {
                    // Each section header is 40 bytes: an 8-byte NUL-padded name, SizeOfRawData at
                    // +16 and PointerToRawData at +20. A header running past the end of the file
                    // ends the walk.
                    int sOffset = sectionTableOffset + (i * 40);
                    if (sOffset + 40 > data.Length) break;

                    string sectionName = Encoding.ASCII.GetString(data, sOffset, 8).TrimEnd('\0');
                    int rawSize = BitConverter.ToInt32(data, sOffset + 16);
                    int rawOffset = BitConverter.ToInt32(data, sOffset + 20);

                    // Sections of 256 bytes or less, and those with negative or past-the-end
                    // offsets, are skipped rather than measured.
                    if (rawOffset < 0 || rawSize <= 256 || rawOffset > data.Length) continue;

                    // Truncated sections are clamped to the bytes actually present. Example:
                    // rawOffset 1000 and rawSize 5000 in a 3000-byte file measures 2000 bytes.
                    int actualRawSize = Math.Min(rawSize, data.Length - rawOffset);
                    double secEntropy = ComputeEntropy(data, rawOffset, actualRawSize);

                    if (secEntropy > maxEntropy)
                    {
                        maxEntropy = secEntropy;
                        maxEntropySection = sectionName;
                    }
                }

                double totalFileEntropy = ComputeEntropy(data, 0, data.Length);
                // Either measure alone raises the finding. Whole-file entropy still fires when no
                // section qualified; maxEntropySection then stays "".
                if (maxEntropy > HighEntropyThreshold || totalFileEntropy > HighEntropyThreshold)
                {
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer2StaticBinary,
                        RuleId = "Static.PeHighEntropy",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "Packed/high-entropy PE executable",
                        Detail = string.Format("Max section '{0}' entropy {1:0.00} (whole file {2:0.00})", maxEntropySection, maxEntropy, totalFileEntropy)
                    });
                }

                // Encoding.ASCII turns every byte above 0x7F into '?', so only names stored as
                // single-byte text can match. Names stored as UTF-16 have zero bytes between
                // letters and are not found.
                string ascii = Encoding.ASCII.GetString(data);
                List<string> hitApis = new List<string>();
                foreach (string api in SuspiciousPeApis)
                {
                    if (ascii.IndexOf(api, StringComparison.Ordinal) >= 0) hitApis.Add(api);
                }

                // Example: a file containing both "VirtualAllocEx" and "WriteProcessMemory" yields
                // one finding listing both names. A file with one name alone yields nothing.
                if (hitApis.Count >= 2)
                {
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer2StaticBinary,
                        RuleId = "Static.PeSuspiciousApi",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "Suspicious process/injection API imports",
                        Detail = "Matched APIs: " + string.Join(", ", hitApis.ToArray())
                    });
                }
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------------
        // 3. Script Obfuscation Pattern Matching (CPU/Time Capped)
        // ---------------------------------------------------------------------

        private static void AnalyzeScript(string filePath, List<LayerFinding> findings)
        {
            // ReadAllText decodes the whole file as UTF-8, honouring a byte-order mark if present.
            // An I/O or decoding failure lands in the outer catch and adds no finding.
            try
            {
                string text = File.ReadAllText(filePath, Encoding.UTF8);
                int matches = 0;
                List<string> reasons = new List<string>();

                foreach (Regex pattern in SuspiciousScriptPatterns)
                {
                    try
                    {
                        // Only the first occurrence is taken, so matches counts patterns that hit,
                        // from 0 to 4, not total occurrences.
                        Match match = pattern.Match(text);
                        if (match.Success)
                        {
                            matches++;
                            string val = match.Value.Trim();
                            // Cuts each matched excerpt to 60 characters plus "..." so a long
                            // encoded blob does not swell Detail.
                            if (val.Length > 60) val = val.Substring(0, 60) + "...";
                            reasons.Add(val);
                        }
                    }
                    catch
                    {
                    }
                }

                // All matched patterns are reported in a single finding rather than one finding
                // each.
                if (matches > 0)
                {
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer2StaticBinary,
                        RuleId = "Static.SuspiciousScript",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "Suspicious obfuscated/downloader script",
                        Detail = "Matched patterns (" + matches + "): " + string.Join("; ", reasons.ToArray())
                    });
                }
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------------
        // 4. Embedded Office Macro Scanner
        // ---------------------------------------------------------------------

        private static void AnalyzeOoxmlMacro(string filePath, List<LayerFinding> findings)
        {
            // Opens the document as a ZIP and looks for the first entry whose lower-cased path
            // ends in vbaproject.bin or vbadata.xml. It reads at most 512 KB of that entry to look
            // for auto-exec or shell markers. An unreadable or corrupt archive is swallowed by the
            // outer catch.
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(filePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string name = (entry.FullName ?? "").ToLowerInvariant();
                        if (name.EndsWith("vbaproject.bin") || name.EndsWith("vbadata.xml"))
                        {
                            string detail = "Contains Office VBA macro stream: " + entry.FullName;
                            // A failure while reading the stream only loses the "(with
                            // auto-exec/shell indicators)" suffix; the base macro finding is still
                            // added.
                            try
                            {
                                using (Stream s = entry.Open())
                                {
                                    byte[] buffer = ReadCappedBytes(s, 512 * 1024);
                                    string text = Encoding.ASCII.GetString(buffer);
                                    if (ContainsAutoExecMacroMarker(text))
                                    {
                                        detail += " (with auto-exec/shell indicators)";
                                    }
                                }
                            }
                            catch
                            {
                            }

                            findings.Add(new LayerFinding
                            {
                                Layer = LayerId.Layer2StaticBinary,
                                RuleId = "Static.OfficeMacro",
                                Verdict = ThreatVerdict.Suspicious,
                                Title = "Office document contains VBA Macro",
                                Detail = detail
                            });
                            // Stops after the first macro entry, so a document holding both
                            // entries yields one Static.OfficeMacro finding.
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does not parse the OLE2 structure. It treats the first 8 MB as ASCII text and searches
        /// for the VBA project marker, case-insensitively.
        /// </summary>
        private static void AnalyzeOleMacro(string filePath, List<LayerFinding> findings)
        {
            try
            {
                byte[] data = ReadPrefix(filePath, 8 * 1024 * 1024); // read first 8MB
                string text = Encoding.ASCII.GetString(data);
                if (text.IndexOf("_VBA_PROJECT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    text.IndexOf("VBA_PROJECT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string detail = "Legacy OLE2 Office file contains VBA macro streams";
                    // Auto-exec markers count anywhere in the same 8 MB of text, not only inside
                    // the VBA stream.
                    if (ContainsAutoExecMacroMarker(text))
                    {
                        detail += " with auto-exec/shell indicators";
                    }

                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer2StaticBinary,
                        RuleId = "Static.OfficeMacro",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "Legacy Office document contains VBA Macro",
                        Detail = detail
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true for any of six case-insensitive substrings found anywhere in the text.
        /// Longer words that contain one, such as "AutoOpenX", also match.
        /// </summary>
        private static bool ContainsAutoExecMacroMarker(string text)
        {
            return text.IndexOf("AutoOpen", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("Auto_Open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("Document_Open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("Workbook_Open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("WScript.Shell", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("Shell(", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Copies from s until it ends or maxBytes is reached. Each Read asks for no more than the
        /// remaining allowance, so the result never exceeds maxBytes. Example: a 512 KB cap with an
        /// 8192-byte buffer needs at most 64 full reads.
        /// </summary>
        private static byte[] ReadCappedBytes(Stream s, int maxBytes)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int total = 0;
                int read;
                while (total < maxBytes && (read = s.Read(buf, 0, Math.Min(buf.Length, maxBytes - total))) > 0)
                {
                    ms.Write(buf, 0, read);
                    total += read;
                }
                return ms.ToArray();
            }
        }

        // ---------------------------------------------------------------------
        // 5. Archive Hardening: Recursive ZIP with Zip-Bomb & Traversal Caps
        // ---------------------------------------------------------------------

        public static ArchiveInspectionResult InspectZip(string zipPath, Func<string, Stream, List<LayerFinding>> innerEntryScanner)
        {
            // A missing file or empty path returns an empty result rather than a finding. Because
            // result is filled in place, findings gathered before an exception are kept alongside
            // the failure finding added in the catch blocks.
            ArchiveInspectionResult result = new ArchiveInspectionResult();
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return result;

            // The running total of bytes actually decompressed. It is shared by ref across every
            // nesting level so the 100 MB cap applies to the whole tree.
            long cumulativeUncompressed = 0;

            try
            {
                using (FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    InspectZipStream(fs, 1, "", ref cumulativeUncompressed, result, innerEntryScanner);
                }
            }
            catch (InvalidDataException)
            {
                result.Findings.Add(new LayerFinding
                {
                    Layer = LayerId.Layer2StaticBinary,
                    RuleId = "Static.CorruptArchive",
                    Verdict = ThreatVerdict.Suspicious,
                    Title = "Corrupt or unreadable ZIP archive",
                    Detail = "Archive structure could not be parsed cleanly."
                });
            }
            catch (Exception ex)
            {
                result.Findings.Add(new LayerFinding
                {
                    Layer = LayerId.Layer2StaticBinary,
                    RuleId = "Static.CorruptArchive",
                    Verdict = ThreatVerdict.Suspicious,
                    Title = "Archive inspection failed",
                    Detail = ex.Message
                });
            }

            return result;
        }

        /// <summary>
        /// Depth 1 is the outer archive. With MaxZipDepth at 2, one level of nested ZIP is
        /// inspected, and a ZIP inside that reaches depth 3 and trips the cap. leaveOpen keeps the
        /// caller's stream alive so its owner disposes it. Every cap hit returns from this level
        /// only; an enclosing level's loop carries on with its next entry.
        /// </summary>
        private static void InspectZipStream(Stream zipStream, int depth, string prefix, ref long cumulativeUncompressed, ArchiveInspectionResult result, Func<string, Stream, List<LayerFinding>> innerEntryScanner)
        {
            if (depth > MaxZipDepth)
            {
                MarkZipBombCap(result, "Archive nesting depth exceeds " + MaxZipDepth);
                return;
            }

            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries with an empty Name are folders (FullName ends in '/'), so they are
                    // neither counted nor read.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // directory
                    result.TotalEntries++;

                    // Builds a display path through the nesting. Example: "b/c.exe" inside the
                    // outer entry "a.zip" is reported as "a.zip/b/c.exe".
                    string entryName = string.IsNullOrEmpty(prefix) ? entry.FullName : (prefix + "/" + entry.FullName);

                    // Hard uncompressed size cap
                    if (entry.Length > MaxZipUncompressedBytes || (cumulativeUncompressed + entry.Length) > MaxZipUncompressedBytes)
                    {
                        // This check uses the size declared in the entry header against the bytes
                        // streamed so far, and rejects before anything is decompressed.
                        MarkZipBombCap(result, "Uncompressed archive size exceeds 100 MB limit (" + entryName + ")");
                        return;
                    }

                    // Compression ratio cap
                    if (entry.CompressedLength > 0 && entry.Length > (1024 * 64))
                    {
                        // Example: 10 MB declared from 100 KB compressed is about 102x, which is
                        // above 50, so it is capped. Entries of 64 KB or less skip the check, so
                        // small, highly compressible files are never flagged.
                        double ratio = (double)entry.Length / entry.CompressedLength;
                        if (ratio > MaxZipRatio)
                        {
                            MarkZipBombCap(result, string.Format("Compression ratio {0:0.0}x exceeds 50x Zip Bomb cap ({1})", ratio, entryName));
                            return;
                        }
                    }

                    // Stream/Read bounded uncompressed chunks to detect zip bombs even if declared length is zero
                    MemoryStream entryMs = new MemoryStream();
                    // The finally disposes the entry buffer on every path, including the early
                    // returns on a cap hit and the continue after recursion.
                    try
                    {
                        using (Stream es = entry.Open())
                        {
                            byte[] readBuf = new byte[16384];
                            long thisRead = 0;
                            int r;
                            while ((r = es.Read(readBuf, 0, readBuf.Length)) > 0)
                            {
                                thisRead += r;
                                // The count covers bytes decompressed so far. A nested archive's
                                // bytes are counted once as the outer entry's data and again as
                                // its own entries expand.
                                cumulativeUncompressed += r;

                                if (cumulativeUncompressed > MaxZipUncompressedBytes)
                                {
                                    MarkZipBombCap(result, "Streamed archive expansion exceeds 100 MB limit (" + entryName + ")");
                                    return;
                                }

                                // Same 64 KB floor as the declared-ratio check, now applied to
                                // bytes actually produced, so a header that understates the size
                                // is still caught.
                                if (entry.CompressedLength > 0 && thisRead > (1024 * 64))
                                {
                                    if ((double)thisRead / (double)entry.CompressedLength > MaxZipRatio)
                                    {
                                        MarkZipBombCap(result, "Streamed archive expansion exceeds 50x ratio cap (" + entryName + ")");
                                        return;
                                    }
                                }

                                // The whole entry is held in memory. Its size is bounded by the
                                // 100 MB cumulative cap checked above.
                                entryMs.Write(readBuf, 0, r);
                            }
                        }

                        // Rewinds so the nested ZipArchive or the scanner reads from byte 0.
                        entryMs.Position = 0;

                        // Recurse into nested ZIP
                        if (entryName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            // A nested archive is never handed to innerEntryScanner itself; only
                            // its own entries are.
                            InspectZipStream(entryMs, depth + 1, entryName, ref cumulativeUncompressed, result, innerEntryScanner);
                            continue;
                        }

                        // Inner entry scanning via callback
                        if (innerEntryScanner != null)
                        {
                            // The scanner receives the display path and the buffered stream. The
                            // stream is disposed in the finally once the callback returns, so the
                            // scanner must not keep it.
                            List<LayerFinding> innerFindings = innerEntryScanner(entryName, entryMs);
                            if (innerFindings != null && innerFindings.Count > 0)
                            {
                                // Every inner finding is copied into the result. Each entry is
                                // then listed once: under MaliciousEntries if any finding is
                                // Malicious, otherwise under SuspiciousEntries if any is
                                // Suspicious.
                                bool isMal = false, isSus = false;
                                foreach (LayerFinding f in innerFindings)
                                {
                                    result.Findings.Add(f);
                                    if (f.Verdict == ThreatVerdict.Malicious) isMal = true;
                                    else if (f.Verdict == ThreatVerdict.Suspicious) isSus = true;
                                }
                                if (isMal) result.MaliciousEntries.Add(entryName);
                                else if (isSus) result.SuspiciousEntries.Add(entryName);
                            }
                        }
                    }
                    finally
                    {
                        if (entryMs != null) entryMs.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Only the first cap is recorded. Later calls return at once, so CapReason names the first
        /// trigger and at most one Static.ZipBombCap finding exists per inspection.
        /// </summary>
        private static void MarkZipBombCap(ArchiveInspectionResult result, string reason)
        {
            if (result.ExceededZipBombCap) return;
            result.ExceededZipBombCap = true;
            result.CapReason = reason;
            result.Findings.Add(new LayerFinding
            {
                Layer = LayerId.Layer2StaticBinary,
                RuleId = "Static.ZipBombCap",
                Verdict = ThreatVerdict.Suspicious,
                Title = "Archive exceeded safe inspection cap (Partially Scanned)",
                Detail = reason
            });
        }
    }
}
