/*
 * Inspects one file path by its name, its neighbouring folder and its content for tricks common on
 * removable drives, and returns a list of findings that is empty when nothing matches. Analyze
 * runs five independent checks in a row: bidirectional control characters, an executable extension
 * behind a document one, an executable or shortcut next to a hidden folder of the same name,
 * commands in autorun.inf, and commands inside .lnk shortcuts. Because the checks are independent,
 * one file can collect several findings. The shortcut check parses the binary link header and
 * string sections into a command summary and matches it against interpreter names and script
 * markers. Read and parse errors are swallowed per check, so an unreadable file yields fewer
 * findings, not an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace UsbGuard
{
    /// <summary>
    /// Layer 1: USB Heuristics, filename checks, Autorun, and native .lnk command checks.
    /// </summary>
    public static class UsbHeuristicsAnalyzer
    {
        /// <summary>
        /// Outer extensions that make a file runnable, used by the double-extension check.
        /// </summary>
        private static readonly string[] ExecutableExtensions = new string[] 
        { 
            ".exe", ".scr", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", 
            ".hta", ".pif", ".com", ".ps1", ".msi" 
        };

        /// <summary>
        /// Inner extensions that make a runnable file look like a document or media file.
        /// </summary>
        private static readonly string[] DocumentExtensions = new string[]
        {
            ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".jpg", 
            ".jpeg", ".png", ".gif", ".txt", ".mp3", ".mp4", ".zip", ".rar"
        };

        /// <summary>
        /// Includes .lnk, so a shortcut named like a hidden folder is flagged as well.
        /// </summary>
        private static readonly string[] TwinExtensions = new string[]
        {
            ".exe", ".scr", ".bat", ".cmd", ".vbs", ".lnk", ".pif", ".com"
        };

        /// <summary>
        /// Matched as substrings of the lowercased shortcut summary; the bare "powershell" entry
        /// also catches targets written without .exe.
        /// </summary>
        private static readonly string[] SuspiciousLnkExecutables = new string[]
        {
            "cmd.exe", "powershell.exe", "powershell", "wscript.exe", "cscript.exe", 
            "mshta.exe", "rundll32.exe", "regsvr32.exe", "certutil.exe", "bitsadmin.exe"
        };

        public static List<LayerFinding> Analyze(string filePath)
        {
            var findings = new List<LayerFinding>();
            // A null or empty path returns an empty list.
            if (string.IsNullOrEmpty(filePath)) return findings;

            string filename = Path.GetFileName(filePath);
            // The extension is lowercased and is empty when the name has none, so later
            // comparisons never see null.
            string ext = (Path.GetExtension(filename) ?? "").ToLowerInvariant();

            // 1. Unicode RLO / bidirectional filename spoofing
            if (filename.IndexOf('\u202E') >= 0 || filename.IndexOf('\u202D') >= 0 || filename.IndexOf('\u202C') >= 0)
            {
                // U+202E and U+202D override the display direction of the text after them and
                // U+202C ends the override, so a name ending in an executable extension can
                // display as something else; any of them anywhere in the name triggers this
                // finding.
                findings.Add(new LayerFinding
                {
                    Layer = LayerId.Layer1UsbHeuristics,
                    RuleId = "USB.UnicodeRlo",
                    Verdict = ThreatVerdict.Suspicious,
                    Title = "Unicode RLO filename spoofing",
                    Detail = "Filename contains bidirectional override character used to disguise file extensions."
                });
            }

            // 2. Double Extension check (e.g., invoice.pdf.exe)
            if (IsInList(ext, ExecutableExtensions))
            {
                // For "invoice.pdf.exe" the outer ext is ".exe", the name without it is
                // "invoice.pdf" and innerExt is ".pdf", so it is flagged; "setup.exe" has an empty
                // innerExt and is not.
                string innerNameNoExt = Path.GetFileNameWithoutExtension(filename);
                string innerExt = (Path.GetExtension(innerNameNoExt) ?? "").ToLowerInvariant();
                if (innerExt.Length > 0 && IsInList(innerExt, DocumentExtensions))
                {
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer1UsbHeuristics,
                        RuleId = "USB.DoubleExtension",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "Double extension disguise (" + innerExt + ext + ")",
                        Detail = "Executable file disguised with document/media inner extension: " + filename
                    });
                }
            }

            // 3. Hidden Folder Twin check
            if (IsInList(ext, TwinExtensions))
            {
                // For example, "Photos.exe" in E:\ next to a hidden folder E:\Photos is reported
                // as Malicious; a visible folder of that name is not flagged, and access errors
                // are ignored.
                try
                {
                    string dir = Path.GetDirectoryName(filePath);
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(filename);
                    if (!string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(nameWithoutExt))
                    {
                        string twinPath = Path.Combine(dir, nameWithoutExt);
                        if (Directory.Exists(twinPath))
                        {
                            var dirInfo = new DirectoryInfo(twinPath);
                            if ((dirInfo.Attributes & FileAttributes.Hidden) != 0)
                            {
                                findings.Add(new LayerFinding
                                {
                                    Layer = LayerId.Layer1UsbHeuristics,
                                    RuleId = "USB.HiddenFolderTwin",
                                    Verdict = ThreatVerdict.Malicious,
                                    Title = "Hidden folder twin malware (" + filename + ")",
                                    Detail = "Executable/shortcut mimics a hidden folder of the same name: " + twinPath
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // 4. Autorun.inf configuration checks
            if (string.Equals(filename, "autorun.inf", StringComparison.OrdinalIgnoreCase))
            {
                // Matches only the exact name autorun.inf, ignoring case.
                AnalyzeAutorun(filePath, findings);
            }

            // 5. Native .lnk shortcut parsing
            if (ext == ".lnk")
            {
                // ext is already lowercase, so "SHORTCUT.LNK" is parsed too.
                AnalyzeLnk(filePath, findings);
            }

            return findings;
        }

        /// <summary>
        /// Case-insensitive linear search through the list.
        /// </summary>
        private static bool IsInList(string value, string[] list)
        {
            foreach (string item in list)
            {
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void AnalyzeAutorun(string filePath, List<LayerFinding> findings)
        {
            try
            {
                var fi = new FileInfo(filePath);
                // Missing files and files over 256 KiB are skipped without any finding, not even
                // the plain autorun.inf one.
                if (!fi.Exists || fi.Length > 262144) return;

                string content = File.ReadAllText(filePath, Encoding.UTF8);
                // Multiline and case-insensitive; matches open=, shellexecute= or
                // shell\...\command= at the start of a line, and only the first match is reported.
                var shellMatch = Regex.Match(content, @"(?im)^\s*(open|shellexecute|shell\\[^=\r\n]*command)\s*=\s*(.+)$");
                
                if (shellMatch.Success)
                {
                    // Group 1 is the key and group 2 the command text after the equals sign.
                    string key = shellMatch.Groups[1].Value.Trim();
                    string val = shellMatch.Groups[2].Value.Trim();
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer1UsbHeuristics,
                        RuleId = "USB.Autorun",
                        Verdict = ThreatVerdict.Malicious,
                        Title = "Malicious USB autorun.inf command",
                        Detail = key + "=" + val
                    });
                }
                else
                {
                    // An autorun.inf without a recognised command is still reported, as Suspicious
                    // rather than Malicious.
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer1UsbHeuristics,
                        RuleId = "USB.AutorunFile",
                        Verdict = ThreatVerdict.Suspicious,
                        Title = "autorun.inf file detected",
                        Detail = "USB drive contains an autorun.inf file."
                    });
                }
            }
            catch { }
        }

        /// <summary>Extracts the command-line string from .lnk bytes, parsed per the MS-SHLLINK format.</summary>
        public static string ExtractLnkCommandSummary(byte[] bytes)
        {
            // The fixed header is 76 bytes, and its first four bytes must hold 0x4C, which is the
            // same 76; anything else is treated as not a shortcut and yields "".
            if (bytes == null || bytes.Length < 76) return "";
            uint headerSize = BitConverter.ToUInt32(bytes, 0);
            if (headerSize != 0x0000004C) return "";

            // The flags word at byte 20 decides which optional sections follow the header and
            // whether strings are UTF-16 or ASCII.
            uint flags = BitConverter.ToUInt32(bytes, 20);
            bool hasLinkTargetIDList = (flags & 0x0001) != 0;
            bool hasLinkInfo = (flags & 0x0002) != 0;
            bool hasName = (flags & 0x0004) != 0;
            bool hasRelativePath = (flags & 0x0008) != 0;
            bool hasWorkingDir = (flags & 0x0010) != 0;
            bool hasArguments = (flags & 0x0020) != 0;
            bool isUnicode = (flags & 0x0080) != 0;

            // Each optional section is read in order from the end of the header, and pos must land
            // exactly on the next section.
            int pos = 76;
            var sb = new StringBuilder();

            if (hasLinkTargetIDList)
            {
                if (pos + 2 > bytes.Length) return "";
                // The ID list starts with a 2-byte size that excludes the size field itself, so
                // pos moves by 2 plus that size.
                ushort idListSize = BitConverter.ToUInt16(bytes, pos);
                pos += 2 + idListSize;
                if (pos > bytes.Length) return "";
            }

            if (hasLinkInfo)
            {
                if (pos > bytes.Length - 4) return "";
                int linkInfoSize = BitConverter.ToInt32(bytes, pos);
                // The LinkInfo size includes its own 4-byte field and must fit in the remaining
                // bytes, otherwise parsing stops with "".
                if (linkInfoSize < 4 || linkInfoSize > bytes.Length - pos) return "";

                // The local base path offset at +16 is only read when the block is large enough to
                // hold it, and the string read stops at the end of the block.
                if (linkInfoSize >= 28)
                {
                    int localBasePathOffset = BitConverter.ToInt32(bytes, pos + 16);
                    if (localBasePathOffset > 0 && localBasePathOffset < linkInfoSize)
                    {
                        string basePath = ReadNullTerminatedAscii(bytes, pos + localBasePathOffset, pos + linkInfoSize);
                        if (basePath.Length > 0) sb.Append(basePath).Append(" ");
                    }
                }
                // pos moves over the whole block whether or not a base path was read.
                pos += linkInfoSize;
            }

            // The name is read only to move pos forward; it is left out of the summary, and these
            // four strings have to be read in this order.
            if (hasName) ReadLnkStringData(bytes, ref pos, isUnicode);
            if (hasRelativePath)
            {
                string rel = ReadLnkStringData(bytes, ref pos, isUnicode);
                if (rel.Length > 0) sb.Append(rel).Append(" ");
            }
            if (hasWorkingDir) ReadLnkStringData(bytes, ref pos, isUnicode);

            if (hasArguments)
            {
                string args = ReadLnkStringData(bytes, ref pos, isUnicode);
                if (args.Length > 0) sb.Append(args).Append(" ");
            }

            // For example, base path C:\Windows\System32\cmd.exe with arguments "/c start x.vbs"
            // gives "C:\Windows\System32\cmd.exe /c start x.vbs".
            return sb.ToString().Trim();
        }

        private static string ReadNullTerminatedAscii(byte[] bytes, int start, int limit)
        {
            int end = start;
            while (end < limit && end < bytes.Length && bytes[end] != 0) end++;
            if (end <= start) return "";
            return Encoding.ASCII.GetString(bytes, start, end - start);
        }

        private static string ReadLnkStringData(byte[] bytes, ref int pos, bool isUnicode)
        {
            if (pos + 2 > bytes.Length) return "";
            // The count is in characters, so in Unicode mode 10 characters mean 20 bytes.
            ushort charCount = BitConverter.ToUInt16(bytes, pos);
            pos += 2;
            int byteLen = (int)(isUnicode ? charCount * 2 : charCount);
            // A zero count or a string that would run past the array returns "", with pos already
            // moved past the count field.
            if (byteLen <= 0 || pos + byteLen > bytes.Length) return "";

            string s = isUnicode ? Encoding.Unicode.GetString(bytes, pos, byteLen) : Encoding.ASCII.GetString(bytes, pos, byteLen);
            pos += byteLen;
            return s;
        }

        private static void AnalyzeLnk(string filePath, List<LayerFinding> findings)
        {
            try
            {
                var fi = new FileInfo(filePath);
                // Only files from 76 bytes up to 512 KiB are read; anything else gets no shortcut
                // finding.
                if (!fi.Exists || fi.Length < 76 || fi.Length > 524288) return;

                byte[] bytes = File.ReadAllBytes(filePath);
                string rawSummary = ExtractLnkCommandSummary(bytes);
                // A shortcut with no extractable target or arguments produces no finding.
                if (string.IsNullOrEmpty(rawSummary)) return;

                string lower = rawSummary.ToLowerInvariant();
                bool hasSuspiciousExe = false;
                foreach (string exeMatch in SuspiciousLnkExecutables)
                {
                    // Substring match, so an interpreter name anywhere in the base path, relative
                    // path or arguments counts.
                    if (lower.Contains(exeMatch))
                    {
                        hasSuspiciousExe = true;
                        break;
                    }
                }

                // Script extensions and common PowerShell fragments in the command also mark the
                // shortcut, even without a listed interpreter.
                bool hasDropperSignature = lower.Contains(".vbs") || lower.Contains(".js") || lower.Contains(".bat") ||
                                          lower.Contains(".ps1") || lower.Contains(".hta") || lower.Contains("-enc") ||
                                          lower.Contains("frombase64") || lower.Contains("downloadstring");

                if (hasSuspiciousExe || hasDropperSignature)
                {
                    findings.Add(new LayerFinding
                    {
                        Layer = LayerId.Layer1UsbHeuristics,
                        RuleId = "USB.SuspiciousLnk",
                        Verdict = ThreatVerdict.Malicious,
                        Title = "Malicious Shortcut (.lnk) command target",
                        Detail = "Target/args: " + (rawSummary.Length > 240 ? rawSummary.Substring(0, 240) + "..." : rawSummary)
                    });
                }
            }
            catch { }
        }
    }
}
