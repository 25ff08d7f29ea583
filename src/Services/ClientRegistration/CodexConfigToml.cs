using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// Line-preserving edit of config.toml for the Codex
    /// CLI client.
    ///
    /// Only the lines between the BEGIN/END markers are ours. Writing replaces the first of our
    /// blocks in place; everything outside the blocks survives with its own line endings.
    /// The block of scripts/install-chatgpt.ps1 and the older tekla-structures block are recognised
    /// as ours; a foreign area at the end of a block is kept right after the block.
    /// Unclosed markers, entries of our server outside a block and lines in a block that cannot be
    /// kept apart are reported for the caller to decide.
    /// </summary>
    static class CodexConfigToml
    {
        /// <summary>
        /// Table name our server is registered under in mcp_servers; Check, Classify and BuildBlock
        /// all compare against it, so renaming it orphans existing blocks.
        /// </summary>
        public const string ServerKey = "mibetia";

        // The block MibeTia wrote those versions with; product text, does not change with language.
        public const string BeginMarker = "# BEGIN mibetia (managed by MibeTia; edits between these lines are overwritten)";
        public const string EndMarker = "# END mibetia";
        /// <summary>
        /// Same text as the start of BeginMarker, so both the current and the script begin lines
        /// match; TryBegin tells them apart by the script name.
        /// </summary>
        private const string ScriptBeginPrefix = "# BEGIN mibetia";
        private const string LegacyBeginPrefix = "# BEGIN tekla-structures";
        private const string LegacyEndPrefix = "# END tekla-structures";
        /// <summary>
        /// Server name looked for under mcp_servers inside a legacy block instead of ServerKey.
        /// </summary>
        public const string LegacyServerKey = "tekla";

        public const int StartupTimeoutSeconds = 60;
        public const int ToolTimeoutSeconds = 600;

        /// <summary>
        /// The only keys allowed in our table inside a block; any other key there makes the block
        /// unsafe in Classify.
        /// </summary>
        static readonly string[] OwnKeys =
        {
            "command", "args", "startup_timeout_sec", "tool_timeout_sec"
        };

        /// <summary>One file, line by line, each line with the end it had. A missing last end is
        /// remembered as "" - such a file may not have been this tool's.</summary>
        public sealed class Line
        {
            public string Text { get; init; } = "";
            public string Eol { get; init; } = "";
        }

        public enum BlockKind
        {
            Current,
            Script,
            Legacy,
        }

        public sealed class Block
        {
            public int Start { get; init; }
            public int End { get; init; }
            public BlockKind Kind { get; init; }

            /// <summary>How the body of the block looks, filled in by <see cref="Classify"/>.</summary>
            public BlockLayout Layout { get; set; } = new BlockLayout();
        }

        public sealed class BlockLayout
        {
            public bool HasForeign => ForeignStart >= 0;

            /// <summary>First foreign line (including the comment lines above it), or -1.</summary>
            public int ForeignStart { get; set; } = -1;
            public List<string> ForeignTables { get; } = new List<string>();   // numbered lines, for the message only
            public List<string> Unsafe { get; } = new List<string>();          // numbered lines, one per problem
            public int OurHeader { get; set; } = -1;                           // index of our own table header or -1
        }

        public sealed class BlockEntry
        {
            public string? Command { get; set; }
            public bool ArgsEmpty { get; set; } = true;
            public bool HeaderOk { get; set; }                                 // our own table header was found
        }

        public sealed class Analysis
        {
            public List<Line> Lines { get; } = new List<Line>();
            public List<Block> Blocks { get; } = new List<Block>();
            public List<int> UnclosedBegins { get; } = new List<int>();        // line numbers
            public List<string> OutsideEntries { get; } = new List<string>();   // line, key prefix and first text
            public List<string> PluginSigns { get; } = new List<string>();      // D6: marketplaces/plugins an installer may have added

            /// <summary>The lines in the block bodies that stop the change.</summary>
            public IEnumerable<string> UnsafeLines => Blocks.SelectMany(b => b.Layout.Unsafe);
            public IEnumerable<string> ForeignTables => Blocks.SelectMany(b => b.Layout.ForeignTables);
            public string Eol { get; set; } = "\n";
        }

        /// <summary>
        /// Splits on '\n' only and keeps "\r\n" or "\n" per line, so Join gives back the exact
        /// input; an empty string gives no lines, and a text ending in a newline gives no trailing
        /// empty line.
        /// </summary>
        public static List<Line> Split(string text)
        {
            var lines = new List<Line>();
            var pos = 0;
            while (pos < text.Length)
            {
                var nl = text.IndexOf('\n', pos);
                // Last line without an end: Eol stays "" so WithBlock can add one before
                // appending.
                if (nl < 0) { lines.Add(new Line { Text = text.Substring(pos), Eol = "" }); break; }
                // nl > pos keeps a lone '\n' at the start of a line from looking back into the
                // previous line.
                var crlf = nl > pos && text[nl - 1] == '\r';
                lines.Add(new Line { Text = text.Substring(pos, (crlf ? nl - 1 : nl) - pos), Eol = crlf ? "\r\n" : "\n" });
                pos = nl + 1;
            }
            return lines;
        }

        public static string Join(IEnumerable<Line> lines)
        {
            var sb = new StringBuilder();
            foreach (var l in lines) sb.Append(l.Text).Append(l.Eol);
            return sb.ToString();
        }

        public static Analysis Analyze(string text)
        {
            var a = new Analysis();
            a.Lines.AddRange(Split(text));
            // The majority ending is used for lines this class writes; on a tie, including a file
            // with no endings, "\n" wins.
            var crlf = a.Lines.Count(l => l.Eol == "\r\n");
            var lf = a.Lines.Count(l => l.Eol == "\n");
            a.Eol = crlf > lf ? "\r\n" : "\n";

            FindBlocks(a);
            // Classify must run before ScanOutside, which reads Layout to know which block lines
            // stay in the file.
            foreach (var b in a.Blocks) b.Layout = Classify(a, b);
            ScanOutside(a);
            return a;
        }

        static void FindBlocks(Analysis a)
        {
            var i = 0;
            while (i < a.Lines.Count)
            {
                // A line opening a block begins the search for its end.
                if (!TryBegin(a.Lines[i].Text, out var kind)) { i++; continue; }
                // The end that closes this begin is the first end before the next begin of either kind.
                var end = -1;
                for (var k = i + 1; k < a.Lines.Count; k++)
                {
                    // A begin before any end leaves this begin unclosed, so one missing end cannot
                    // swallow the next block.
                    if (TryBegin(a.Lines[k].Text, out _)) break;
                    if (IsEnd(a.Lines[k].Text, kind)) { end = k; break; }
                }
                // Reported 1-based; the loop goes on at the next line, so the later begin can
                // still form a block.
                if (end < 0) { a.UnclosedBegins.Add(i + 1); i++; continue; }
                a.Blocks.Add(new Block { Start = i, End = end, Kind = kind });
                // Continues after the end, so blocks never overlap.
                i = end + 1;
            }
        }

        static bool TryBegin(string line, out BlockKind kind)
        {
            kind = BlockKind.Current;
            // Legacy is tested first; its prefix does not overlap ScriptBeginPrefix, so either
            // order gives the same answer.
            if (HasMarker(line, LegacyBeginPrefix)) { kind = BlockKind.Legacy; return true; }
            // Example: "# BEGIN mibetia (scripts/install-chatgpt.ps1)" is Script, "# BEGIN
            // mibetia (managed by ...)" is Current.
            if (HasMarker(line, ScriptBeginPrefix)) { kind = line.IndexOf("install-chatgpt.ps1", StringComparison.OrdinalIgnoreCase) >= 0 ? BlockKind.Script : BlockKind.Current; return true; }
            return false;
        }

        static bool IsEnd(string line, BlockKind kind) => HasMarker(line, kind == BlockKind.Legacy ? LegacyEndPrefix : EndMarker);

        // Only the prefix - the text after the marker may change without creating a new block.
        static bool HasMarker(string line, string marker) =>
            line.StartsWith(marker, StringComparison.Ordinal) &&
            (line.Length == marker.Length || char.IsWhiteSpace(line[marker.Length]) || line[marker.Length] == '(');

        /// <summary>
        /// An entry of our server outside the blocks, as a table or as a key, is recorded in
        /// <see cref="Analysis.OutsideEntries"/>. Plugin signs (D6) are collected for
        /// <see cref="CodexPlugin"/>. The bodies of the blocks are skipped, except a foreign area
        /// that stays in the file.
        /// </summary>
        static void ScanOutside(Analysis a)
        {
            var skip = new bool[a.Lines.Count];
            foreach (var b in a.Blocks)
            {
                // Block lines are skipped except the foreign area that stays in the file, which is
                // scanned like any other line.
                for (var k = b.Start; k <= b.End; k++) skip[k] = !IsMoved(b, k);
            }

            // Path of the most recent table header; a key line is judged under it, as TOML does.
            var table = new List<string>();
            for (var i = 0; i < a.Lines.Count; i++)
            {
                if (skip[i]) continue;
                var t = a.Lines[i].Text.TrimStart();
                if (t.Length == 0 || t[0] == '#') continue;
                var pos = 0;
                if (t[0] == '[')
                {
                    var aot = t.Length > 1 && t[1] == '[';
                    pos = aot ? 2 : 1;
                    // A header the parser cannot read is ignored and does not change the current
                    // table.
                    if (!TryReadPath(t, ref pos, out var name)) continue;
                    SkipBlanks(t, ref pos);
                    var close = aot ? "]]" : "]";
                    if (string.CompareOrdinal(t, pos, close, 0, close.Length) != 0) continue;
                    pos += close.Length;
                    SkipBlanks(t, ref pos);
                    // Anything after the closing bracket except a comment means this is not a
                    // plain header, and it is ignored.
                    if (pos < t.Length && t[pos] != '#') continue;
                    table = name;
                    Check(a, name, i, t, "");
                    continue;
                }
                if (!TryReadPath(t, ref pos, out var path)) continue;
                SkipBlanks(t, ref pos);
                if (pos >= t.Length || t[pos] != '=') continue;
                // Copy, so a key path never grows the table path shared by later lines.
                var full = new List<string>(table);
                full.AddRange(path);
                Check(a, full, i, t, t.Substring(pos + 1));
            }
        }

        static void Check(Analysis a, List<string> path, int index, string text, string rest)
        {
            // any other table of ours, or a key of ours outside the block
            if (path.Count >= 1 && path[0] == "mcp_servers")
            {
                var other = path.Count >= 2 && path[1] == ServerKey;
                // Catches an inline or dotted entry under [mcp_servers], e.g. mibetia = {...} or
                // mibetia.command = '...', with the key bare or quoted.
                var dotted = path.Count == 1 && Regex.IsMatch(rest, @"(^|[\s{,])[""']?" + Regex.Escape(ServerKey) + @"[""']?\s*[=.]");
                if (other || dotted) a.OutsideEntries.Add("line " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + text.Trim());
                return;
            }
            // D6 - what a plugin installer may have left: its own marketplace, its own plugin record
            if (path.Count >= 2 && path[0] == "marketplaces" && path[1].IndexOf("belvevio", StringComparison.OrdinalIgnoreCase) >= 0 ||
                path.Count >= 2 && path[0] == "plugins" && (path[1].StartsWith("mibetia@", StringComparison.OrdinalIgnoreCase) || path[1].EndsWith("@belvevio", StringComparison.OrdinalIgnoreCase)))
            {
                // Cut to 100 characters; the same line text is recorded once.
                var sign = "line " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + (text.Length > 100 ? text.Substring(0, 100) : text).Trim();
                if (!a.PluginSigns.Contains(sign)) a.PluginSigns.Add(sign);
            }
        }

        /// <summary>
        /// The foreign area runs from ForeignStart up to, not including, the END line.
        /// </summary>
        static bool IsMoved(Block b, int index) => b.Layout.HasForeign && index >= b.Layout.ForeignStart && index < b.End;

        static string LineRef(Analysis a, int index)
        {
            var t = a.Lines[index].Text.Trim();
            return "line " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": " + (t.Length > 100 ? t.Substring(0, 100) : t);
        }

        /// <summary>Sorts the body of a block: our own table with our own keys, then an area of
        /// foreign tables (with the comment lines right above the first of them) that runs to the end
        /// of the block. Anything else is unsafe, every defect in order; then no foreign area is
        /// reported.</summary>
        public static BlockLayout Classify(Analysis a, Block block)
        {
            var layout = new BlockLayout();
            var name = block.Kind == BlockKind.Legacy ? LegacyServerKey : ServerKey;
            var seen = 0;       // 0 before our table, 1 inside it, 2 after it
            // Only the body; the marker lines themselves are skipped.
            for (var i = block.Start + 1; i < block.End; i++)
            {
                var t = a.Lines[i].Text.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                if (t[0] == '[')
                {
                    var aot = t.Length > 1 && t[1] == '[';
                    var pos = aot ? 2 : 1;
                    var ok = TryReadPath(t, ref pos, out var path);
                    // Our table is only [mcp_servers.<name>] as a plain table; the legacy name is
                    // used for legacy blocks.
                    var own = ok && !aot && path.Count == 2 && path[0] == "mcp_servers" && path[1] == name;
                    // A subtable of our server inside the block cannot be kept apart from our
                    // entry, so it is unsafe.
                    var foreign = ok && path.Count > 2 && path[0] == "mcp_servers" && (path[1] == name || path[1] == ServerKey);
                    // Only the first own header counts; a second one is unsafe on the next line.
                    if (own && seen == 0) { seen = 1; layout.OurHeader = i; continue; }
                    // A header that could not be parsed is unsafe too.
                    if (own || foreign || !ok) { layout.Unsafe.Add(LineRef(a, i)); continue; }
                    if (seen != 2)
                    {
                        seen = 2;
                        var start = i;
                        while (start - 1 > block.Start && a.Lines[start - 1].Text.TrimStart().StartsWith("#", StringComparison.Ordinal)) start--;
                        layout.ForeignStart = start;
                        layout.ForeignTables.Add(LineRef(a, i));
                        continue;
                    }
                    layout.ForeignTables.Add(LineRef(a, i));
                    continue;
                }
                // Key lines after a foreign header belong to that table and are kept with it.
                if (seen == 2) continue;            // everything belongs to the foreign region
                var pos2 = 0;
                var keyok = TryReadPath(t, ref pos2, out var keypath) && SkipTo(t, ref pos2, '=');
                // Key lines before our header, unparsed ones or keys outside OwnKeys are all
                // unsafe.
                if (seen == 0 || !keyok || !OwnKeys.Contains(string.Join(".", keypath), StringComparer.Ordinal))
                    layout.Unsafe.Add(LineRef(a, i));
            }
            // An area that cannot be moved clean is stopped, not committed half or skipped silently.
            if (layout.Unsafe.Count > 0) { layout.ForeignStart = -1; layout.ForeignTables.Clear(); }
            return layout;
        }

        static bool SkipTo(string s, ref int pos, char c)
        {
            SkipBlanks(s, ref pos);
            return pos < s.Length && s[pos] == c;
        }

        /// <summary>What our keys in a block say, no matter which markers - the legacy block keeps
        /// the same keys under another name.
        /// The foreign area of a half-done change does not count.</summary>
        public static BlockEntry ReadBlock(Analysis a, Block block)
        {
            var entry = new BlockEntry { HeaderOk = block.Layout.OurHeader >= 0 };
            // Stops at the foreign area so keys of a foreign table are not read as ours.
            var limit = block.Layout.HasForeign ? block.Layout.ForeignStart : block.End;
            // Starts after our header; with no header (-1) it starts right after BEGIN.
            for (var i = Math.Max(block.Layout.OurHeader + 1, block.Start + 1); i < limit; i++)
            {
                var t = a.Lines[i].Text.Trim();
                if (t.Length == 0 || t[0] == '#' || t[0] == '[') continue;
                var pos = 0;
                if (!TryReadPath(t, ref pos, out var path) || !SkipTo(t, ref pos, '=')) continue;
                var value = t.Substring(pos + 1).Trim();
                var key = string.Join(".", path);
                // A value that is not a single-line quoted string leaves Command null.
                if (key == "command") { var start = 0; entry.Command = TryReadString(value, ref start, out var s) ? s : null; }
                else if (key == "args") entry.ArgsEmpty = Regex.IsMatch(value, @"^\[\s*\]\s*(#.*)?$");
            }
            return entry;
        }

        public static List<string> BuildBlock(string exePath) => new List<string>
        {
            BeginMarker,
            "[mcp_servers." + ServerKey + "]",
            "command = " + TomlString(exePath),
            "args = []",
            "startup_timeout_sec = " + StartupTimeoutSeconds.ToString(CultureInfo.InvariantCulture),
            "tool_timeout_sec = " + ToolTimeoutSeconds.ToString(CultureInfo.InvariantCulture),
            EndMarker,
        };

        // A quoted value is either a literal string or it is not - the path contains backslashes,
        // and a control character has to be written out whatever the quoting is.
        public static string TomlString(string value)
        {
            // A literal string is used when no quote or control character is present, so
            // backslashes in a Windows path stay as written.
            if (value.IndexOf('\'') < 0 && !value.Any(c => c < ' ' || c == 0x7F))
                return "'" + value + "'";
            var sb = new StringBuilder("\"");
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        if (c < ' ' || c == 0x7F) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>The file with our block written - in place of the first of our blocks, or after
        /// a blank line at the end of the file when there is none. Every other line outside the blocks
        /// is kept line for line; further blocks of ours are dropped. The foreign area of a block
        /// stays, right after the block written in its place.</summary>
        public static string WithBlock(Analysis a, string exePath)
        {
            var block = BuildBlock(exePath);
            var sb = new StringBuilder();
            if (a.Blocks.Count == 0)
            {
                // the missing final end is remembered rather than guessed from the other lines,
                // so a newly written block never joins the file's last entry
                sb.Append(Join(a.Lines));
                if (a.Lines.Count > 0)
                {
                    // When the last line has no end, one is added first so the blank separator
                    // line is real.
                    if (a.Lines[a.Lines.Count - 1].Eol.Length == 0) sb.Append(a.Eol);
                    sb.Append(a.Eol);
                }
                foreach (var m in block) sb.Append(m).Append(a.Eol);
                return sb.ToString();
            }
            // Each line maps to its block, or null outside blocks.
            var map = BlockMap(a);
            var wrote = false;
            for (var i = 0; i < a.Lines.Count; i++)
            {
                var b = map[i];
                if (b != null)
                {
                    // Lines of a block are handled once, at its start; the rest are skipped by the
                    // continue below.
                    if (i == b.Start)
                    {
                        if (!wrote)
                        {
                            wrote = true;
                            // With a foreign area following, END needs a line end; otherwise it
                            // takes the old END's own ending, "" at end of file.
                            var end = b.Layout.HasForeign ? a.Eol : a.Lines[b.End].Eol;
                            for (var k = 0; k < block.Count; k++) sb.Append(block[k]).Append(k == block.Count - 1 ? end : a.Eol);
                        }
                        // Runs for every block, including dropped later ones, so no foreign area
                        // is lost.
                        AppendMoved(sb, a, b);
                    }
                    continue;
                }
                sb.Append(a.Lines[i].Text).Append(a.Lines[i].Eol);
            }
            return sb.ToString();
        }

        // A half-done change leaves the foreign area of a block in the file; it is written where the
        // block stood, in the same order.
        static void AppendMoved(StringBuilder sb, Analysis a, Block b)
        {
            if (!b.Layout.HasForeign) return;
            // Stops before END, which is never copied.
            for (var k = b.Layout.ForeignStart; k < b.End; k++) sb.Append(a.Lines[k].Text).Append(a.Lines[k].Eol);
        }

        /// <summary>Everything but our blocks - the foreign area of a half-done change stays; a
        /// blank line the block left at the end of the file goes with it.</summary>
        public static string WithoutBlocks(Analysis a)
        {
            var map = BlockMap(a);
            var skip = new bool[a.Lines.Count];
            // Computed first so the check below can see whether any kept line follows the block.
            for (var i = 0; i < a.Lines.Count; i++) skip[i] = map[i] != null && !IsMoved(map[i]!, i);
            var lines = new List<Line>();
            for (var i = 0; i < a.Lines.Count; i++)
            {
                var b = map[i];
                if (b != null && !IsMoved(b, i))
                {
                    // A block with a foreign area keeps lines after it, so no blank line is
                    // removed.
                    if (i == b.Start && !b.Layout.HasForeign)
                    {
                        var after = true;
                        for (var k = b.End + 1; k < a.Lines.Count; k++) { if (!skip[k]) { after = false; break; } }
                        // Only when nothing kept follows the block does the one blank line before
                        // it go, undoing the separator WithBlock adds.
                        if (after && lines.Count > 0 && lines[lines.Count - 1].Text.Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
                    }
                    continue;
                }
                lines.Add(a.Lines[i]);
            }
            return Join(lines);
        }

        static Block?[] BlockMap(Analysis a)
        {
            var map = new Block?[a.Lines.Count];
            foreach (var b in a.Blocks)
                for (var k = b.Start; k <= b.End; k++) map[k] = b;
            return map;
        }

        static void SkipBlanks(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t')) pos++;
        }

        /// <summary>A possibly dotted key, each part bare or quoted; false on anything else.</summary>
        static bool TryReadPath(string s, ref int pos, out List<string> parts)
        {
            parts = new List<string>();
            while (true)
            {
                SkipBlanks(s, ref pos);
                if (pos >= s.Length) return false;
                string part;
                if (s[pos] == '"' || s[pos] == '\'')
                {
                    if (!TryReadString(s, ref pos, out part)) return false;
                }
                else
                {
                    var begin = pos;
                    while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) && s[pos] < 128 || s[pos] == '_' || s[pos] == '-')) pos++;
                    if (pos == begin) return false;
                    part = s.Substring(begin, pos - begin);
                }
                parts.Add(part);
                SkipBlanks(s, ref pos);
                if (pos >= s.Length || s[pos] != '.') break;
                pos++;
            }
            return true;
        }

        public static bool TryReadString(string s, ref int pos, out string value)
        {
            value = "";
            if (pos >= s.Length) return false;
            var q = s[pos];
            // Triple quotes are refused, so a multi-line string is never parsed as an empty one.
            if ((q != '"' && q != '\'') || string.CompareOrdinal(s, pos, new string(q, 3), 0, 3) == 0) return false; // no multi-line strings
            var i = pos + 1;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                var c = s[i];
                if (c == q) { value = sb.ToString(); pos = i + 1; return true; }
                // Escapes are only read in basic strings; a literal string takes backslashes as
                // they are.
                if (q == '"' && c == '\\')
                {
                    if (i + 1 >= s.Length) return false;
                    var e = s[i + 1];
                    switch (e)
                    {
                        case 'b': sb.Append('\b'); i += 2; continue;
                        case 't': sb.Append('\t'); i += 2; continue;
                        case 'n': sb.Append('\n'); i += 2; continue;
                        case 'f': sb.Append('\f'); i += 2; continue;
                        case 'r': sb.Append('\r'); i += 2; continue;
                        case '"': sb.Append('"'); i += 2; continue;
                        case '\\': sb.Append('\\'); i += 2; continue;
                        case 'u': case 'U':
                        {
                            var n = e == 'u' ? 4 : 8;
                            if (i + 2 + n > s.Length || !int.TryParse(s.Substring(i + 2, n), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var cp) || cp < 0 || cp > 0x10FFFF) return false;
                            try { sb.Append(char.ConvertFromUtf32(cp)); }
                            catch (ArgumentOutOfRangeException) { return false; }   // a lone surrogate
                            i += 2 + n;
                            continue;
                        }
                        default: return false;
                    }
                }
                sb.Append(c);
                i++;
            }
            // No closing quote on the line means failure.
            return false;
        }
    }
}
