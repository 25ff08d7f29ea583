/*
 * Decides which Tekla macro files under the XS_MACRO_DIRECTORY folders an agent may list and run,
 * and refuses any run whose file cannot be pinned down to one physical file. The allow-list comes
 * from an environment variable or config.json (LoadAllowList, ParseAllowList) and is never taken
 * from a request. A run passes through ValidateRunRequest, then PrepareRun, which splits and scans
 * the folders into a MacroRunPlan with its RunMacro argument, then VerifyBeforeRun just before
 * RunMacro. For pinned macros, VerifyBeforeRun returns an open read-only handle that the caller
 * must dispose only after the macro finishes. BuildListing reuses the same split, scan and match
 * steps to report which files could run and why others cannot.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using TeklaMcpServer.Config;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Discovery and execution rules for dynamic Tekla macros.
    ///
    /// Macros are found under the folders listed in the advanced option XS_MACRO_DIRECTORY (semicolon separated). Only macros under
    /// the first existing folder can be run, and a name that also exists in another folder is refused. An allow-list entry can only
    /// ever allow one specific physical file, so an ambiguous duplicate name can never "leak" onto another root.
    /// </summary>
    public static class MacroCatalog
    {
        /// <summary>Environment variable listing the macros allowed to run (";" separated, like XS_MACRO_DIRECTORY). Overrides config.json.</summary>
        public const string AllowListEnvironmentVariable = "TEKLA_MCP_ALLOWED_MACROS";
        /// <summary>An allow-list entry that allows every macro. Must stand alone, not combined with a hash pin.</summary>
        public const string AllowAnyEntry = "*";
        /// <summary>Appended to a macro name (e.g. "Run.cs#sha256=3B8E...") to pin the exact file contents that may run.</summary>
        public const string HashPinMarker = "#sha256=";
        /// <summary>Upper bound on candidate .cs files enumerated in one scan across all macro directories.</summary>
        public const int MaxScannedMacros = 5000;
        /// <summary>Maximum number of macros returned to the agent in a single listing to protect the context window.</summary>
        public const int MaxListedMacros = 2000;
        /// <summary>Maximum directory depth below a macro root that is still scanned for macros.</summary>
        public const int MaxScanDepth = 12;

        /// <summary>SHA-256 pinning reads the file on every listing and run, so very large files are refused pins outright.</summary>
        public const long MaxHashedFileBytes = 16777216L;

        /// <summary>
        /// Used as the cannot-run reason in BuildListing for files outside root 0; PrepareRun and
        /// ThrowIfUnsafeToRun repeat the same sentence inline in their messages.
        /// </summary>
        private const string FirstFolderRule = "Only macros under the FIRST XS_MACRO_DIRECTORY folder (rootIndex 0) can be run, because that is the only unambiguous base for the relative name Tekla resolves.";

        /// <summary>
        /// Loads the allow-list from the environment override when present, otherwise from <c>macros.allowed</c> in the server config file.
        /// </summary>
        public static MacroAllowList LoadAllowList()
        {
            // Any non-null value takes precedence over config.json, even a blank one. Only null
            // falls through to the config file.
            string? environmentValue = EnvVars.Get(AllowListEnvironmentVariable);
            if (environmentValue != null)
            {
                // Passing null for the configured entries keeps config.json entries out of the
                // result once the environment value is used.
                return ParseAllowList(environmentValue, null);
            }

            // The load error is passed on so ParseAllowList can warn that the list is empty. A
            // missing Macros section yields a null list, which ParseAllowList treats as no
            // entries.
            TeklaMcpServerConfig config = TeklaMcpServerConfig.Load(TeklaMcpServerConfig.ResolveConfigFilePath(), out string? configErrorDescription);
            return ParseAllowList(null, config.Macros?.Allowed, configErrorDescription);
        }

        /// <summary>
        /// Parses allow-list entries (config values or TEKLA_MCP_ALLOWED_MACROS, ";" separated). The environment variable wins when it is present,
        /// even if empty (empty disables running). Entries are "name.cs", "name.cs#sha256=&lt;64 hex&gt;" or the single "*" wildcard. Entries that cannot name a
        /// concrete file (bare names, parent references, malformed pin markers) are ignored with a warning.
        /// </summary>
        public static MacroAllowList ParseAllowList(string? environmentValue, System.Collections.Generic.IEnumerable<string>? configured, string? configError = null)
        {
            bool fromEnvironment = environmentValue != null;
            string source = fromEnvironment ? $"{AllowListEnvironmentVariable} environment variable" : "macros.allowed in config.json";
            // The environment value is split on ';' like XS_MACRO_DIRECTORY. Config entries are
            // copied as given, and a null list becomes an empty array.
            string[] raw = fromEnvironment ? environmentValue.Split(';') : System.Linq.Enumerable.ToArray(configured ?? System.Array.Empty<string>());

            var entries = new System.Collections.Generic.List<MacroAllowEntry>();
            var ignored = new System.Collections.Generic.List<MacroIgnoredAllowEntry>();
            var warnings = new System.Collections.Generic.List<string>();
            // Records the entry twice: as a structured MacroIgnoredAllowEntry, which
            // RelevantWarnings later searches by file name, and as a warning string that names the
            // source.
            void Ignore(string entry, string reason)
            {
                ignored.Add(new MacroIgnoredAllowEntry(entry, reason));
                warnings.Add($"Ignored allow-list entry '{entry}' ({source}): {reason}.");
            }
            // Keys are "*" or "name|pin", compared case-insensitively. "modeling/A.cs" and
            // "MODELING/a.cs" therefore collapse to the first spelling. The same name with two
            // different pins stays as two entries.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (!fromEnvironment && configError != null)
            {
                warnings.Add($"config.json could not be read ({configError}); the macro allow-list is empty, so running macros is disabled.");
            }

            // A blank value splits into one empty entry, which the loop skips. This warning is the
            // only sign that running was switched off on purpose.
            if (fromEnvironment && environmentValue.Trim().Length == 0)
            {
                warnings.Add($"{AllowListEnvironmentVariable} is set to a blank value, so the allow-list is empty and running macros is disabled.");
            }
            foreach (string rawEntry in raw)
            {
                // Config arrays can hold null items, so null is treated as an empty entry and
                // skipped.
                string? entry = (rawEntry ?? string.Empty).Trim();
                if (entry!.Length == 0)
                {
                    continue;
                }
                // Only the trimmed entry exactly equal to "*" is the wildcard. "*#sha256=..." goes
                // through the pin path and is then rejected by the '*' check below.
                if (entry == AllowAnyEntry)
                {
                    // An exact "*" entry allows every macro reachable through XS_MACRO_DIRECTORY.
                    if (seen.Add(AllowAnyEntry))
                    {
                        entries.Add(new MacroAllowEntry(string.Empty, null, true));
                    }
                    continue;
                }
                string? pin = null;
                // LastIndexOf, compared case-insensitively, so "#SHA256=" is also recognised. The
                // pin is whatever follows the last marker.
                int markerIndex = entry.LastIndexOf(HashPinMarker, System.StringComparison.OrdinalIgnoreCase);
                if (markerIndex >= 0)
                {
                    string pinText = entry.Substring(markerIndex + HashPinMarker.Length).Trim();
                    // A pin of 63 or 65 hex digits, or one with trailing text, drops the whole
                    // entry rather than allowing the file unpinned.
                    if (!IsSha256Hex(pinText))
                    {
                        Ignore(rawEntry, "the SHA-256 pin must be exactly 64 hexadecimal digits after \"#sha256=\"");
                        continue;
                    }
                    // Lower-cased so it compares equal to ComputeSha256 output, which is always
                    // lower-case hex.
                    pin = pinText.ToLowerInvariant();
                    entry = entry.Substring(0, markerIndex).Trim();
                }

                if (entry!.IndexOf('*') >= 0)
                {
                    Ignore(rawEntry, "only an exact \"*\" entry is a wildcard; other entries containing '*' are not patterns");
                    continue;
                }
                // Rejects empty or doubled separators, '.' and '..' segments, drives, invalid
                // characters and names not ending in .cs, with the reason kept for the warning.
                if (!TryParseMacroPath(entry, out var segments, out string problem))
                {
                    Ignore(rawEntry, problem);
                    continue;
                }
                if (segments.Count < 2)
                {
                    // A bare file name could exist in several macro folders with only one of them primary; require the qualified name.
                    Ignore(rawEntry, $"bare file names are not accepted; use the subfolder-relative macroName from obdedor_list_macros, e.g. \"modeling/{entry}\"");
                    continue;
                }

                // Joined with '/', so "modeling\A.cs" and "modeling/A.cs" become the same key and
                // match MacroFile.MacroName, which Scan also builds with '/'.
                string macroName = string.Join("/", segments);
                if (seen.Add(macroName + "|" + pin))
                {
                    entries.Add(new MacroAllowEntry(macroName, pin, false));
                }
            }

            // Match collects every pin for a name and VerifyBeforeRun requires one of them to
            // match. An extra unpinned entry for the same name therefore never relaxes a pin, and
            // this warning says so.
            foreach (var dup in entries.Where(e => !e.IsWildcard).GroupBy(e => e.MacroName, System.StringComparer.OrdinalIgnoreCase))
            {
                if (dup.Any(e => e.Sha256 == null) && dup.Any(e => e.Sha256 != null))
                {
                    warnings.Add($"Allow-list has both pinned and unpinned entries for '{dup.Key}'; the SHA-256 pin is enforced.");
                }
            }

            return new MacroAllowList(entries, ignored, warnings, source);
        }

        /// <summary>True for a string that is exactly 64 hexadecimal characters (case-insensitive).</summary>
        public static bool IsSha256Hex(string value)
        {
            // Explicit ASCII ranges accept only 0-9, a-f and A-F. Exactly 64 characters is the
            // length of a hex-encoded 32-byte SHA-256 digest.
            return value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }

        /// <summary>
        /// Parses a relative macro name ("sub\folder/Name.cs"). Path separators may be forward or backslashes; every segment must be a
        /// literal file name (no wildcards, no absolute paths, no drives, no . or .. segments) and the name must end in .cs.
        /// </summary>
        public static bool TryParseMacroPath(string? value, out System.Collections.Generic.List<string> segments, out string problem)
        {
            // On every failure path segments is reset to an empty list, so callers never see a
            // partly parsed name.
            segments = new System.Collections.Generic.List<string>();
            problem = string.Empty;
            if (string.IsNullOrEmpty(value))
            {
                problem = "the name is empty";
                return false;
            }
            // Backslashes become '/' before splitting. A leading separator gives an empty first
            // segment and is refused. A drive such as "C:" fails on the colon, which Windows lists
            // as invalid in file names.
            foreach (string segment in value.Replace('\\', '/').Split('/'))
            {
                if (!IsValidSegment(segment, out problem))
                {
                    segments = new System.Collections.Generic.List<string>();
                    return false;
                }
                segments.Add(segment);
            }
            // Only the last segment must end in .cs (any case). "tools.cs/A.cs" passes, because
            // folder segments are not checked for an extension.
            if (!segments[segments.Count - 1].EndsWith(".cs", System.StringComparison.OrdinalIgnoreCase))
            {
                problem = "it must name a .cs macro file";
                segments = new System.Collections.Generic.List<string>();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Computed once per process. The set depends on the platform's file-name rules.
        /// </summary>
        private static readonly char[] InvalidSegmentChars = System.IO.Path.GetInvalidFileNameChars();

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the reason, so each segment gets
        /// exactly one reason. PrepareRun also runs this on the on-disk relative path of the found
        /// file, not only on request names.
        /// </summary>
        private static bool IsValidSegment(string segment, out string problem)
        {
            problem = string.Empty;
            if (segment.Length == 0)
            {
                problem = "it has an empty path segment (leading, trailing or doubled separator)";
            }
            else if (segment.Trim().Length != segment.Length)
            {
                problem = $"path segment '{segment}' has leading or trailing whitespace";
            }
            else if (segment == "." || segment == "..")
            {
                problem = "'.' and '..' path segments are not allowed";
            }
            else if (segment.EndsWith(".", System.StringComparison.Ordinal))
            {
                // Windows silently strips trailing dots; a listed "name.cs." would resolve to a different physical file.
                problem = $"path segment '{segment}' ends with a dot";
            }
            else if (segment.IndexOfAny(InvalidSegmentChars) >= 0)
            {
                problem = $"path segment '{segment}' contains a character that is not valid in a file name";
            }
            return problem.Length == 0;
        }

        /// <summary>Which allow-list entries match this macro name (case-insensitive, same rule the run path enforces).</summary>
        public static MacroAllowMatch Match(MacroAllowList allowList, string macroName)
        {
            // Any wildcard entry makes the name allowed but adds no pin. Pins come only from named
            // entries equal to macroName ignoring case, without duplicates. With "*" and
            // "modeling/A.cs#sha256=ab…", "modeling/B.cs" is allowed without pins, while
            // "modeling/A.cs" is allowed but must match the pin.
            bool allowed = false;
            var pins = new System.Collections.Generic.List<string>();
            foreach (MacroAllowEntry entry in allowList.Entries)
            {
                if (entry.IsWildcard)
                {
                    allowed = true;
                    continue;
                }
                if (!string.Equals(entry.MacroName, macroName, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                allowed = true;
                if (entry.Sha256 != null && !pins.Contains(entry.Sha256))
                {
                    pins.Add(entry.Sha256);
                }
            }
            return new MacroAllowMatch(allowed, pins);
        }

        /// <summary>
        /// Validates a RunMacro request: the name must be a valid qualified macro name, present in the allow-list and accompanied by
        /// confirm=true. The allow-list is only ever loaded from the environment or server config file, never from the request.
        /// </summary>
        /// <param name="deferConfirm">When true, a missing confirmation is not rejected here, leaving that check to the caller.</param>
        public static MacroRequest ValidateRunRequest(string? macroName, bool confirm, MacroAllowList allowList, bool deferConfirm = false)
        {
            // The checks run in a fixed order: syntax, subfolder, list enabled, allow-list match,
            // confirmation. A request therefore reports its first problem in that order.
            if (!TryParseMacroPath(macroName, out var segments, out string problem))
            {
                throw new ModelEditValidationException($"macroName '{macroName}' is not valid: {problem}. Use a macroName exactly as returned by obdedor_list_macros, e.g. \"modeling/MyMacro.cs\".");
            }
            // The name is normalised to '/' separators before it is matched and echoed, so
            // backslashes in the request are accepted.
            string name = string.Join("/", segments);
            if (segments.Count < 2)
            {
                throw new ModelEditValidationException($"macroName '{name}' must include its subfolder as returned by obdedor_list_macros, e.g. \"modeling/{name}\". Bare file names are not accepted.");
            }
            if (!allowList.Enabled)
            {
                throw new ModelEditValidationException($"Macro '{name}' is not allowed: running macros is disabled because the allow-list ({allowList.Source}) has no valid entries. Add \"subfolder/name.cs\" entries to \"macros\": {{ \"allowed\": [...] }} in config.json or to the {AllowListEnvironmentVariable} environment variable.{WarningsSuffix(allowList.Warnings)}");
            }
            if (!Match(allowList, name).Allowed)
            {
                // Only ignored entries whose text contains the requested file name are appended.
                // For example, a request for "modeling/A.cs" surfaces an ignored bare "A.cs" entry
                // and its reason.
                throw new ModelEditValidationException($"Macro '{name}' is not allowed: it does not match any entry of the macro allow-list ({allowList.Source}).{WarningsSuffix(RelevantWarnings(allowList, segments[segments.Count - 1]))}");
            }
            // With deferConfirm every other check still runs. Only the confirm rule is left to the
            // caller.
            if (!confirm && !deferConfirm)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{name}' without confirm=true. Macros are arbitrary code that can change the model; call again with confirm=true.");
            }
            // The segments travel with the name so PrepareRun can probe other roots with the same
            // relative path.
            return new MacroRequest(name, segments);
        }

        private static System.Collections.Generic.IReadOnlyList<string> RelevantWarnings(MacroAllowList allowList, string fileName)
        {
            // Substring search, ignoring case, over the raw text of each ignored entry.
            return allowList.Ignored.Where(i => i.Entry.IndexOf(fileName, System.StringComparison.OrdinalIgnoreCase) >= 0).Select(i => $"Ignored allow-list entry '{i.Entry}': {i.Reason}.").ToList();
        }

        private static string WarningsSuffix(System.Collections.Generic.IReadOnlyList<string> warnings)
        {
            // Either empty or a leading space followed by the joined warnings, so it can be
            // appended directly to a sentence.
            return warnings.Count == 0 ? string.Empty : " " + string.Join(" ", warnings);
        }

        /// <summary>Splits an XS_MACRO_DIRECTORY value into ";"-separated root descriptions, expanding environment variables and trimming.</summary>
        public static System.Collections.Generic.List<MacroRoot> SplitDirectories(string? option)
        {
            // Each part has surrounding quotes and spaces stripped, is expanded with
            // ExpandEnvironmentVariables, and is trimmed again. Roots with a problem are kept and
            // marked, not dropped, so indices still count them.
            var roots = new System.Collections.Generic.List<MacroRoot>();
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string part in (option ?? string.Empty).Split(';'))
            {
                string candidate = System.Environment.ExpandEnvironmentVariables(part.Trim().Trim('"')).Trim();
                if (candidate.Length == 0)
                {
                    continue;
                }
                string? pathProblem = null;
                // ExpandEnvironmentVariables leaves unknown %NAME% references unchanged, so a
                // remaining '%' means some variable was not set.
                if (candidate.IndexOf('%') >= 0)
                {
                    pathProblem = "it contains an unexpanded environment variable";
                }
                else if (!IsFullyQualified(candidate))
                {
                    pathProblem = "it is not an absolute path, so this process may resolve it differently from Tekla";
                }

                string normalized;
                try
                {
                    // Normalised and stripped of trailing separators, so "C:\M\" and "c:\m"
                    // deduplicate to one root. If normalising throws, the raw text is kept and
                    // "not a valid path" is set only when no earlier problem was recorded.
                    normalized = TrimRoot(System.IO.Path.GetFullPath(candidate));
                }
                catch (System.Exception)
                {
                    normalized = TrimRoot(candidate);
                    pathProblem ??= "it is not a valid path";
                }
                if (seen.Add(normalized))
                {
                    // The index is the position among unique roots. In "C:\M;c:\m\;D:\N", D:\N
                    // becomes #1, not #2.
                    roots.Add(new MacroRoot(roots.Count, normalized, pathProblem));
                }
            }
            return roots;
        }

        /// <summary>
        /// Leading XS_MACRO_DIRECTORY entries without a problem that exist neither as a folder nor as a file are dropped up front
        /// (and reported), letting the first folder that actually exists act as the primary base.
        /// </summary>
        public static System.Collections.Generic.List<MacroRoot> WithoutLeadingMissing(System.Collections.Generic.List<MacroRoot> roots, out System.Collections.Generic.List<string> skipped)
        {
            // Stops at the first root that has a problem or exists as a folder or as a file.
            // Example: [#0 C:\gone, #1 D:\m] becomes [#0 D:\m], with skipped = ["C:\gone"]. A root
            // that exists only as a file is kept, and Scan then reports it as blocking.
            skipped = new System.Collections.Generic.List<string>();
            int index = 0;
            while (index < roots.Count && roots[index].Problem == null && !SafeDirectoryExists(roots[index].Path) && !SafeFileExists(roots[index].Path))
            {
                skipped.Add(roots[index].Path);
                index++;
            }
            if (index == 0)
            {
                return roots;
            }
            // Surviving roots are renumbered from 0, so index 0 always means the first root still
            // in the list.
            return roots.Skip(index).Select((r, i) => r with { Index = i }).ToList();
        }

        private static bool SafeDirectoryExists(string path)
        {
            try
            {
                return System.IO.Directory.Exists(path);
            }
            catch (System.Exception)
            {
                // Errors count as existing, so an unreadable leading root is not silently skipped.
                // It stays as root #0 and Scan reports why it cannot be read.
                return true;
            }
        }

        /// <summary>
        /// Accepts only UNC paths and drive-letter paths with a separator. "C:macros"
        /// (drive-relative) and "\macros" (rooted without a drive) both fail and get a pathProblem.
        /// </summary>
        private static bool IsFullyQualified(string path)
        {
            if (path.StartsWith(@"\\", System.StringComparison.Ordinal))
            {
                return true; // UNC
            }
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }

        private static string TrimRoot(string path)
        {
            // "C:\M\\" becomes "C:\M". A bare drive root "C:\" trims to "C:" and is given its
            // backslash back, because "C:" alone would mean that drive's current directory.
            string trimmed = path.TrimEnd('\\', '/');
            return trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + "\\" : trimmed; // keep drive roots as "C:\"
        }

        private static string WithSeparator(string root)
        {
            // The trailing separator makes prefix tests exact: root "C:\M" becomes "C:\M\", which
            // does not match "C:\Macro\x.cs".
            return root.EndsWith("\\", System.StringComparison.Ordinal) ? root : root + "\\";
        }

        /// <summary>
        /// Enumerates candidate .cs files under the given roots. Directory symlinks/junctions are reported but not followed, recursion depth is bounded and
        /// traversal stops at the total file cap.
        /// </summary>
        public static MacroScan Scan(System.Collections.Generic.IReadOnlyList<MacroRoot> roots)
        {
            // Depth-first walk with an explicit stack. The root has depth 0, and a child is pushed
            // only while its parent's depth is below MaxScanDepth, so folders down to depth 12 are
            // read. An exception in one folder becomes a blocking issue and the walk continues
            // with the rest.
            var files = new System.Collections.Generic.List<MacroFile>();
            var issues = new System.Collections.Generic.List<MacroScanIssue>();
            bool truncated = false;

            foreach (MacroRoot root in roots)
            {
                // Once the cap is hit, every later root gets a blocking issue instead of being
                // scanned.
                if (truncated)
                {
                    issues.Add(new MacroScanIssue(root.Index, true, $"not scanned: the cap of {MaxScannedMacros} macro files was reached"));
                    continue;
                }
                // A root with a problem is still scanned if it exists, but the blocking issue
                // alone makes it count as incomplete for running.
                if (root.Problem != null)
                {
                    issues.Add(new MacroScanIssue(root.Index, true, $"cannot be used reliably: {root.Problem}"));
                }
                if (!System.IO.Directory.Exists(root.Path))
                {
                    issues.Add(new MacroScanIssue(root.Index, true, "does not exist or cannot be accessed"));
                    continue;
                }

                string rootPrefix = WithSeparator(root.Path);
                var stack = new System.Collections.Generic.Stack<(string Dir, int Depth)>();
                stack.Push((root.Path, 0));
                while (stack.Count > 0 && !truncated)
                {
                    (string dir, int depth) = stack.Pop();
                    // The root itself shows as "." in messages, and deeper folders show relative
                    // to the root, keeping full paths out of issue text.
                    string relativeDir = dir.Length > rootPrefix.Length ? dir.Substring(rootPrefix.Length) : ".";
                    try
                    {
                        foreach (string candidate in System.IO.Directory.EnumerateFiles(dir, "*.cs"))
                        {
                            // Only files whose extension is exactly .cs (any case) are taken,
                            // whatever the search pattern happened to match.
                            if (!string.Equals(System.IO.Path.GetExtension(candidate), ".cs", System.StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Everything later slices the full path at rootPrefix.Length, so a
                            // path outside the prefix is reported as blocking and skipped.
                            if (!candidate.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase))
                            {
                                issues.Add(new MacroScanIssue(root.Index, true, $"unexpected path returned while scanning '{relativeDir}'"));
                                continue;
                            }
                            // Checked before adding, so at most 5000 files are kept. Truncation is
                            // flagged only when a 5001st candidate appears, so exactly 5000 files
                            // do not count as truncated.
                            if (files.Count >= MaxScannedMacros)
                            {
                                truncated = true;
                                issues.Add(new MacroScanIssue(root.Index, true, $"stopped scanning after {MaxScannedMacros} macro files"));
                                break;
                            }
                            files.Add(ToMacroFile(root, candidate.Substring(rootPrefix.Length), candidate));
                        }
                        // Ends the folder loop for this root. The outer loop then marks the
                        // remaining roots as not scanned.
                        if (truncated)
                        {
                            break;
                        }
                        foreach (string subDir in System.IO.Directory.EnumerateDirectories(dir))
                        {
                            string relativeSubDir = subDir.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase) ? subDir.Substring(rootPrefix.Length) : System.IO.Path.GetFileName(subDir);
                            // Link and depth skips are non-blocking, so they alone do not stop
                            // root 0 from counting as completely scanned.
                            if ((System.IO.File.GetAttributes(subDir) & System.IO.FileAttributes.ReparsePoint) != 0)
                            {
                                // Never follow directory symlinks/junctions: macro resolution is anchored to the canonical folder and
                                // a link could otherwise point elsewhere on the machine.
                                issues.Add(new MacroScanIssue(root.Index, false, $"skipped reparse-point folder '{relativeSubDir}' (junctions and symbolic links are not followed)"));
                                continue;
                            }
                            if (depth >= MaxScanDepth)
                            {
                                issues.Add(new MacroScanIssue(root.Index, false, $"did not scan '{relativeSubDir}': deeper than {MaxScanDepth} levels"));
                                continue;
                            }
                            stack.Push((subDir, depth + 1));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // The root path in the exception text is replaced by "<folder #n>".
                        // FormatIssue puts it back only when full paths were requested.
                        issues.Add(new MacroScanIssue(root.Index, true, $"could not read '{relativeDir}': {ex.Message.Replace(root.Path, $"<folder #{root.Index}>")}"));
                    }
                }
            }

            // Sorting by root, then subfolder, then name (ignoring case) makes the result
            // independent of stack order. It also means the listing's 2000-item cut keeps root 0
            // files first.
            files.Sort((a, b) =>
            {
                int result = a.RootIndex.CompareTo(b.RootIndex);
                if (result == 0)
                {
                    result = string.Compare(a.Subfolder, b.Subfolder, System.StringComparison.OrdinalIgnoreCase);
                }
                if (result == 0)
                {
                    result = string.Compare(a.MacroName, b.MacroName, System.StringComparison.OrdinalIgnoreCase);
                }
                return result;
            });
            return new MacroScan(files, issues, truncated);
        }

        /// <summary>Builds the list-facing description of a macro file that was found under root.</summary>
        public static MacroFile ToMacroFile(MacroRoot root, string relativePath, string fullPath)
        {
            // Example: "modeling\tools\A.cs" gives MacroName "modeling/tools/A.cs", Subfolder
            // "modeling" (first segment only) and Name "A.cs". A file directly in the root gets an
            // empty Subfolder.
            string macroName = relativePath.Replace('\\', '/');
            int separator = macroName.IndexOf('/');
            string subfolder = separator < 0 ? string.Empty : macroName.Substring(0, separator);
            return new MacroFile(root.Index, root.Path, relativePath, macroName, System.IO.Path.GetFileName(fullPath), subfolder, fullPath);
        }

        /// <summary>Formats a scan issue for display. Full paths are only included when the caller opted in.</summary>
        public static string FormatIssue(MacroScanIssue issue, System.Collections.Generic.IReadOnlyList<MacroRoot> roots, bool includeFullPaths)
        {
            MacroRoot? root = roots.FirstOrDefault(r => r.Index == issue.RootIndex);
            // Without full paths, or when the index matches no current root, the label names only
            // the index and what index 0 means.
            string label = includeFullPaths && root != null ? $"Macro directory #{issue.RootIndex} ('{root.Path}')" : $"Macro directory #{issue.RootIndex} (0 = the first XS_MACRO_DIRECTORY entry, the one macros run from)";
            string message = includeFullPaths && root != null ? issue.Message.Replace($"<folder #{issue.RootIndex}>", root.Path) : issue.Message;
            return $"{label}: {message}.";
        }

        /// <summary>Builds the obdedor_list_macros result for the given XS_MACRO_DIRECTORY value and allow-list.</summary>
        public static TeklaMcpServer.Models.ListMacrosResultDto BuildListing(string? option, MacroAllowList allowList, bool includeFullPaths)
        {
            // Unlike PrepareRun, this scans all roots, because duplicates in later folders affect
            // whether a root-0 file can run.
            System.Collections.Generic.List<MacroRoot> roots = WithoutLeadingMissing(SplitDirectories(option), out System.Collections.Generic.List<string> skipped);
            MacroScan scan = Scan(roots);

            var warnings = new System.Collections.Generic.List<string>();
            if (skipped.Count > 0)
            {
                // Skipped folder paths are shown only with includeFullPaths; otherwise each one
                // appears as "<folder>".
                warnings.Add($"{skipped.Count} leading XS_MACRO_DIRECTORY folder(s) do not exist ({string.Join("; ", includeFullPaths ? skipped : skipped.Select(_ => "<folder>"))}); the first folder that exists is folder #0, the base macros run from.");
            }
            // A null option means the option could not be read, which is different from an option
            // that was read but yields no roots.
            if (option == null)
            {
                warnings.Add("Could not read the advanced option XS_MACRO_DIRECTORY.");
            }
            else if (roots.Count == 0)
            {
                warnings.Add("XS_MACRO_DIRECTORY is empty.");
            }
            warnings.AddRange(allowList.Warnings);
            warnings.AddRange(scan.Issues.Select(i => FormatIssue(i, roots, includeFullPaths)));
            // Any blocking issue on root 0 makes every file unrunnable in the listing, matching
            // PrepareRun, which refuses whenever root 0 is incomplete.
            bool firstRootComplete = roots.Count > 0 && !scan.Issues.Any(i => i.RootIndex == 0 && i.Blocking);
            // Built from every scanned file, not only the listed ones, so a duplicate past the
            // 2000-item cut still blocks its root-0 twin.
            var namesInOtherRoots = new System.Collections.Generic.HashSet<string>(scan.Files.Where(f => f.RootIndex > 0).Select(f => f.MacroName), System.StringComparer.OrdinalIgnoreCase);

            var macros = scan.Files.Take(MaxListedMacros).Select(file =>
            {
                MacroAllowMatch match = Match(allowList, file.MacroName);
                string? cannotRun = null;
                // Reasons are checked in this order and only the first one is reported for each
                // file.
                if (file.RootIndex != 0)
                {
                    cannotRun = FirstFolderRule;
                }
                else if (file.Subfolder.Length == 0)
                {
                    cannotRun = "Macros directly in the folder root cannot be run; move it into a subfolder such as modeling.";
                }
                else if (!firstRootComplete)
                {
                    cannotRun = "The first macro directory could not be scanned completely (see warnings); running is refused until it can.";
                }
                else if (namesInOtherRoots.Contains(file.MacroName))
                {
                    cannotRun = "A file with the same macroName exists in another XS_MACRO_DIRECTORY folder; running is refused because Tekla could resolve either.";
                }

                // The pinned flag is reported only with full paths (otherwise null). CanRun needs
                // an allow-list match and no cannot-run reason.
                return new MacroInfoDto(
                    file.Name,
                    file.Subfolder,
                    file.MacroName,
                    file.RootIndex,
                    includeFullPaths ? file.FullPath : null,
                    match.Allowed,
                    includeFullPaths ? match.Sha256Pins.Count > 0 : (bool?)null,
                    match.Allowed && cannotRun == null,
                    cannotRun);
            }).ToList();

            // Truncated is also true when the listing cap cut the list. For example, 2300 scanned
            // files give 2000 macros and Truncated = true.
            return new ListMacrosResultDto(
                includeFullPaths ? option : null,
                roots.Count,
                includeFullPaths ? roots.Select(r => r.Path).ToList() : null,
                allowList.Enabled,
                allowList.Source,
                includeFullPaths ? allowList.Entries.Select(e => e.ToString()).ToList() : null,
                allowList.Entries.Count,
                allowList.Entries.Count(e => e.Sha256 != null),
                scan.Files.Count,
                scan.Truncated || scan.Files.Count > macros.Count,
                warnings,
                macros);
        }

        /// <summary>Resolves a validated request against the live XS_MACRO_DIRECTORY value, using the Tekla runtime only to read the option.</summary>
        public static MacroRunPlan PrepareRun(string? option, MacroRequest request, MacroAllowList allowList)
        {
            // A null option throws here instead of giving an empty root list, so the message says
            // the option could not be read.
            if (option == null)
            {
                throw new ModelEditValidationException("Could not read the advanced option XS_MACRO_DIRECTORY; no macros can be resolved.");
            }
            System.Collections.Generic.List<MacroRoot> roots = WithoutLeadingMissing(SplitDirectories(option), out _);
            if (roots.Count == 0)
            {
                throw new ModelEditValidationException("XS_MACRO_DIRECTORY is empty (or none of its folders exists); no macros can be resolved.");
            }

            // Only root 0 is scanned. Any blocking issue, including a root problem such as a
            // non-absolute path, or truncation refuses the run, because a missing match could be
            // an unread file.
            MacroScan scan = Scan(new[] { roots[0] });
            var blocking = scan.Issues.Where(i => i.Blocking).ToList();
            if (scan.Truncated || blocking.Count > 0)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{request.MacroName}': the first XS_MACRO_DIRECTORY folder could not be scanned completely, so the name cannot be resolved unambiguously. {string.Join(" ", blocking.Select(i => FormatIssue(i, roots, false)))}");
            }

            // The scan supplies the on-disk spelling of the file. Everything below uses
            // file.MacroName and file.RelativePath, not the request text.
            MacroFile? file = scan.Files.FirstOrDefault(f => string.Equals(f.MacroName, request.MacroName, System.StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                // Backslash-joined so Path.Combine forms a Windows path. Other roots are probed
                // only to explain the refusal; a match there never allows the run.
                string relative = string.Join("\\", request.Segments);
                var elsewhere = roots.Skip(1)
                    .Where(r => SafeFileExists(System.IO.Path.Combine(r.Path, relative)))
                    .Select(r => $"#{r.Index}")
                    .ToList();
                // Non-blocking issues such as skipped links or too-deep folders may explain why
                // the name was not found, so they are appended.
                var others = scan.Issues.Where(i => !i.Blocking).Select(i => FormatIssue(i, roots, false)).ToList();
                throw new ModelEditValidationException(
                    elsewhere.Count > 0
                        ? $"Refusing to run macro '{request.MacroName}': it is not in the first XS_MACRO_DIRECTORY folder but in folder(s) {string.Join(", ", elsewhere)}. Only macros under the FIRST XS_MACRO_DIRECTORY folder (rootIndex 0) can be run, because that is the only unambiguous base for the relative name Tekla resolves."
                        : $"Macro '{request.MacroName}' was not found in the first XS_MACRO_DIRECTORY folder. Use a macroName exactly as returned by obdedor_list_macros. Only macros under the FIRST XS_MACRO_DIRECTORY folder (rootIndex 0) can be run, because that is the only unambiguous base for the relative name Tekla resolves.{WarningsSuffix(others)}");
            }

            // Matched again against the on-disk name. The pins returned here are the ones
            // VerifyBeforeRun enforces.
            MacroAllowMatch match = Match(allowList, file.MacroName);
            if (!match.Allowed)
            {
                throw new ModelEditValidationException($"Macro '{file.MacroName}' is not allowed: it does not match any entry of the macro allow-list ({allowList.Source}).");
            }
            // RelativePath is a slice of a Windows full path, so its separator is '\'. Fewer than
            // two segments means the file sits directly in the root.
            string[] relativeSegments = file.RelativePath.Split('\\');
            if (relativeSegments.Length < 2)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': macros directly in the folder root cannot be run.");
            }
            // The on-disk spelling must pass the same segment rules as a request name, so a file
            // whose real name breaks them is refused even though the request name was valid.
            foreach (string segment in relativeSegments)
            {
                if (!IsValidSegment(segment, out string segmentProblem))
                {
                    throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': {segmentProblem}.");
                }
            }

            string argument = BuildRunMacroArgument(file.RelativePath);
            var plan = new MacroRunPlan(option, roots, file, argument, match.Sha256Pins);
            // Checked now so planning fails early. VerifyBeforeRun repeats the same checks right
            // before RunMacro.
            ThrowIfUnsafeToRun(plan);
            return plan;
        }

        /// <summary>
        /// Builds the RunMacro argument for a folder-relative path: a file under "modeling" is passed relative to that subfolder,
        /// any other file relative to it with a leading "..\".
        /// </summary>
        public static string BuildRunMacroArgument(string relativePath)
        {
            // Examples: "modeling\A.cs" gives "A.cs", "modeling\tools\A.cs" gives "tools\A.cs",
            // and "drawings\B.cs" gives "..\drawings\B.cs". separator > 0 means the first segment
            // is non-empty.
            int separator = relativePath.IndexOf('\\');
            return separator > 0 && string.Equals(relativePath.Substring(0, separator), "modeling", System.StringComparison.OrdinalIgnoreCase)
                ? relativePath.Substring(separator + 1)
                : "..\\" + relativePath;
        }

        /// <summary>
        /// Other existing .cs files that Tekla could resolve instead of the allow-listed one: the same relative path or the argument under "modeling" in any other root,
        /// and the argument relative to each root itself.
        /// </summary>
        public static System.Collections.Generic.List<string> FindShadowingFiles(System.Collections.Generic.IReadOnlyList<MacroRoot> roots, MacroFile file, string argument)
        {
            // Every candidate and the chosen file are normalised with GetFullPath and compared
            // ignoring case, so the chosen file itself never counts. For "..\drawings\B.cs"
            // against a root R, the candidate resolves to the drawings folder beside R.
            var issues = new System.Collections.Generic.List<string>();
            string chosen = SafeFullPath(file.FullPath) ?? file.FullPath;
            foreach (MacroRoot root in roots)
            {
                var candidates = new System.Collections.Generic.List<(string Label, string Path)>();
                if (root.Index != 0)
                {
                    // A non-primary root with a problem cannot be probed reliably. Listing it as
                    // an issue makes ThrowIfUnsafeToRun refuse the run.
                    if (root.Problem != null)
                    {
                        issues.Add($"folder #{root.Index} cannot be checked because {root.Problem}");
                        continue;
                    }
                    candidates.Add(($"same relative path '{file.RelativePath}'", System.IO.Path.Combine(root.Path, file.RelativePath)));
                    candidates.Add(($"'modeling\\{argument}'", System.IO.Path.Combine(System.IO.Path.Combine(root.Path, "modeling"), argument)));
                }
                // Checked for every root including root 0, because the argument may also be
                // resolved relative to a folder itself rather than its modeling subfolder.
                candidates.Add(($"'{argument}' relative to the folder itself", System.IO.Path.Combine(root.Path, argument)));

                foreach ((string label, string candidate) in candidates)
                {
                    string? candidateFull = SafeFullPath(candidate);
                    if (candidateFull != null && !string.Equals(candidateFull, chosen, System.StringComparison.OrdinalIgnoreCase) && SafeFileExists(candidateFull))
                    {
                        issues.Add($"folder #{root.Index}: {label}");
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout; it is marshalled field by field, so
        /// the order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation info);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

        /// <summary>Reads the NTFS hard-link count of the file, or null when it cannot be determined.</summary>
        private static uint? TryGetHardLinkCount(string path)
        {
            try
            {
                // Sharing read, write and delete keeps this attribute-only open from being refused
                // because of other open handles. Access 128 requests attributes only, and 3 opens
                // an existing file only.
                const uint fileShareReadWriteDelete = 1u | 2u | 4u;
                const uint openExisting = 3u;
                using SafeFileHandle handle = CreateFileW(path, desiredAccess: 128u /* FILE_READ_ATTRIBUTES */, shareMode: fileShareReadWriteDelete, System.IntPtr.Zero, openExisting, flagsAndAttributes: 0u, System.IntPtr.Zero);
                // An invalid handle or a failed query yields null, which ThrowIfUnsafeToRun treats
                // as a refusal for unpinned macros.
                if (handle.IsInvalid || !GetFileInformationByHandle(handle, out ByHandleFileInformation info))
                {
                    return null;
                }
                return info.NumberOfLinks;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Everything that must hold before a macro may run - re-checked right before RunMacro, because the plan was built earlier and the files can change between the two.
        /// </summary>
        private static void ThrowIfUnsafeToRun(MacroRunPlan plan)
        {
            // Reads the current state of the file, not what Scan saw, because the file may have
            // changed since the plan was made.
            MacroFile file = plan.File;
            System.IO.FileAttributes attributes;
            try
            {
                attributes = System.IO.File.GetAttributes(file.FullPath);
            }
            catch (System.Exception ex)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': it can no longer be read ({ex.GetType().Name}).");
            }
            // Refuses directories and reparse points alike, so a path that now resolves through a
            // link is never run.
            if ((attributes & (System.IO.FileAttributes.Directory | System.IO.FileAttributes.ReparsePoint)) != 0)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': the file is a symbolic link or reparse point.");
            }
            // Hard links are checked only for unpinned macros. A pinned file is verified by its
            // hash instead, so a linked but pinned file can still run.
            if (plan.Sha256Pins.Count == 0)
            {
                uint? linkCount = TryGetHardLinkCount(file.FullPath);
                if (!linkCount.HasValue)
                {
                    throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': its hard-link count could not be read. Pin its SHA-256 in the allow-list to run it anyway.");
                }
                // A count above 1 means the same data has another name. An unknown count (null) is
                // refused above in the same way.
                if (linkCount.Value > 1)
                {
                    throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': the file has {linkCount.Value} NTFS hard links, so it may be the same data as a file outside the macro folder. Pin its SHA-256 in the allow-list (\"name.cs#sha256=<hash>\"), or copy the file into the macro folder instead of linking it.");
                }
            }
            // Runs on every check, so a conflicting file created after planning still blocks the
            // run.
            System.Collections.Generic.List<string> shadowed = FindShadowingFiles(plan.Roots, file, plan.Argument);
            if (shadowed.Count > 0)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}' (RunMacro argument '{plan.Argument}'): another file could be resolved by Tekla instead of or as well as the allow-listed one: {string.Join("; ", shadowed)}. Rename or remove the other file(s). Only macros under the FIRST XS_MACRO_DIRECTORY folder (rootIndex 0) can be run, because that is the only unambiguous base for the relative name Tekla resolves.");
            }
        }

        /// <summary>
        /// Re-validates a prepared run immediately before RunMacro. For pinned macros the file is hashed through a read-only handle that stays open in
        /// <see cref="MacroRunCheck.HandleLock"/>, so other processes cannot write to it; dispose the lock only after the macro finished.
        /// </summary>
        public static MacroRunCheck VerifyBeforeRun(MacroRunPlan plan)
        {
            // Repeats every plan-time check first. Unpinned macros get no handle and nothing for
            // the caller to dispose.
            ThrowIfUnsafeToRun(plan);
            if (plan.Sha256Pins.Count == 0)
            {
                return new MacroRunCheck(null, false, null);
            }
            // This handle is both hashed and returned as the lock, so the bytes checked are the
            // bytes protected while the macro runs.
            System.IO.FileStream handleLock = OpenForPinCheck(plan.File);
            try
            {
                string actual = ComputeSha256(plan.File, handleLock);
                // Any one of the pins for this name is enough; the comparison is exact because
                // both sides are lower-case hex.
                if (!plan.Sha256Pins.Contains(actual))
                {
                    throw new ModelEditValidationException($"Refusing to run macro '{plan.File.MacroName}': its SHA-256 is {actual}, which does not match the pinned value(s) {string.Join(", ", plan.Sha256Pins)} in the allow-list. The file has changed; review it and update the pin.");
                }
                return new MacroRunCheck(actual, true, handleLock);
            }
            catch (System.Exception)
            {
                // On any failure, including a pin mismatch, the handle is released before
                // rethrowing. Only a successful check hands ownership to the caller.
                handleLock.Dispose();
                throw;
            }
        }

        private static System.IO.FileStream OpenForPinCheck(MacroFile file)
        {
            try
            {
                // FileShare.Read lets others read while this stream is open but denies new
                // writers. Opening also fails if another process already holds the file open for
                // writing.
                return new System.IO.FileStream(file.FullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            }
            catch (System.Exception ex)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': it could not be opened to verify its SHA-256 pin ({ex.GetType().Name}).");
            }
        }

        /// <summary>Lower-case hex SHA-256 of the file contents.</summary>
        public static string ComputeSha256(MacroFile file)
        {
            using System.IO.FileStream stream = OpenForPinCheck(file);
            return ComputeSha256(file, stream);
        }

        public static string ComputeSha256(MacroFile file, System.IO.FileStream stream)
        {
            try
            {
                // 16777216 bytes is 16 * 1024 * 1024, so the message reports 16 MB. Larger files
                // are refused rather than run without a pin check.
                if (stream.Length > MaxHashedFileBytes)
                {
                    throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': it is larger than {MaxHashedFileBytes / (1024 * 1024)} MB, so its SHA-256 pin is not checked.");
                }
                // Rewinds first, because the stream passed in may already have been read.
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                using var sha = System.Security.Cryptography.SHA256.Create();
                // BitConverter gives "3B-8E-…"; removing the dashes and lower-casing gives the
                // same form ParseAllowList stores for pins.
                return System.BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
            catch (ModelEditValidationException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new ModelEditValidationException($"Refusing to run macro '{file.MacroName}': it could not be read to verify its SHA-256 pin ({ex.GetType().Name}).");
            }
        }

        /// <summary>
        /// Null signals an unusable path. FindShadowingFiles then skips that candidate, and for the
        /// chosen file it falls back to the raw path.
        /// </summary>
        private static string? SafeFullPath(string path)
        {
            try
            {
                return System.IO.Path.GetFullPath(path);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Errors count as "no file". SafeDirectoryExists does the opposite and counts errors as
        /// existing.
        /// </summary>
        private static bool SafeFileExists(string path)
        {
            try
            {
                return System.IO.File.Exists(path);
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
