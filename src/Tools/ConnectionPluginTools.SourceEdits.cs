/*
 * Checks a caller's list of files to attach as plugin sources, and applies exact find/replace
 * edits to a file's text. Parse turns each addSources entry into a PluginStore.SourceFile after
 * checking its path, extension, existence, size, kind, note and name, and throws an
 * ArgumentException naming the entry's position at the first problem. Apply runs the edits in
 * array order, each against the text left by the ones before it. It returns the new text only when
 * every edit matched exactly once, and Occurrences supplies each match position and a capped
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
#pragma warning disable MCP002

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionPluginTools
    {
        internal static class SourceInput {
            /// <summary>
            /// Returns an empty list when nothing is given. Otherwise every entry either passes or
            /// the first bad one throws, so the caller never gets a partial list.
            /// </summary>
            public static List<PluginStore.SourceFile> Parse(JsonElement? addSources, IReadOnlyList<string> removing) {
                var files = new List<PluginStore.SourceFile>();
                if (!Given(addSources)) return files;
                NestedKeys.Objects(addSources.Value, "addSources", ["path", "kind", "note"]);
                int index = 0;
                foreach (var each in addSources.Value.EnumerateArray()) {
                    // The post-increment labels the first entry addSources[0].
                    string where = "addSources[" + index++ + "]";
                    // A missing or non-string path reaches RequireAbsolute as null.
                    string raw = each.TryGetProperty("path", out var pathP) && pathP.ValueKind == JsonValueKind.String ? pathP.GetString() : null;
                    string path = OutputPathValidation.RequireAbsolute(raw, where + ".path");
                    // The extension is lowercased, so both the extension check and KindOf match
                    // regardless of case; "Plan.PDF" gives ".pdf".
                    string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (!SourceExtensions.Contains(extension))
                        throw new ArgumentException(where + ": " + System.IO.Path.GetFileName(path) + " is not a kind of file kept as a source (" + string.Join(" ", SourceExtensions) + ").");
                    var info = new System.IO.FileInfo(path);
                    if (!info.Exists) throw new ArgumentException(where + ": " + path + " does not exist.");
                    if (info.Length > MaxSourceBytes)
                        throw new ArgumentException(where + ": " + path + " is " + (info.Length / 1048576) + " MB; at most " + 25 + " MB.");
                    // A kind the caller gives is trimmed and lowercased before the check. Without
                    // one, the kind comes from the extension through KindOf.
                    string kind = each.TryGetProperty("kind", out var kindP) && kindP.ValueKind == JsonValueKind.String ? kindP.GetString().Trim().ToLowerInvariant() : KindOf(extension);
                    if (!PluginDefinitionRules.SourceKinds.Contains(kind)) throw new ArgumentException(where + ".kind must be " + string.Join(", ", PluginDefinitionRules.SourceKinds) + ".");
                    string note = each.TryGetProperty("note", out var noteP) && noteP.ValueKind == JsonValueKind.String ? noteP.GetString() : null;
                    if (note != null && note.Length > 500) throw new ArgumentException(where + ".note is " + note.Length + " characters; at most " + 500 + ".");
                    // The stored name is the sanitized last segment of the path, not the full
                    // path.
                    string fileName = OutputPathValidation.SanitizeFileName(System.IO.Path.GetFileName(path)) ?? throw new ArgumentException(where + ": " + path + " has no usable file name.");
                    // Names are compared ignoring case, so "a.png" and "A.PNG" from different
                    // folders clash.
                    if (files.Any(s => string.Equals(s.FileName, fileName, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException(where + ": two files are named " + fileName + ".");
                    files.Add(new PluginStore.SourceFile(path, fileName, kind, note));
                }
                return files;
            }

            /// <summary>What kind of source a file with this extension is, when the caller did not say.</summary>
            public static string KindOf(string extension) {
                switch (extension) {
                    case ".png": case ".jpg": case ".bmp": case ".gif": case ".tif": case ".svg": case ".jpeg": case ".tiff": case ".webp":
                        return "image";
                    case ".pdf": return "pdf";
                    case ".dxf": case ".dwg": return "dxf";
                    case ".xls": case ".csv": case ".xlsx": return "calculation";
                    default: return "other";
                }
            }
        }

        /// <summary>Exact-string replacements on the file's text.</summary>
        internal static class Edits {
            public const int MaxEdits = 100;

            /// <summary>
            /// Edits go into the local text only, so a throw at any step leaves the caller's string
            /// as it was, as the messages promise. Any failure throws, so applied always equals the
            /// array position of the current edit.
            /// </summary>
            public static string Apply(string text, JsonElement edits, string what, string file) {
                if (edits.ValueKind != JsonValueKind.Array || edits.GetArrayLength() == 0)
                    throw new ArgumentException(what + " must be a non-empty array of {find, replace}.");
                if (edits.GetArrayLength() > MaxEdits)
                    throw new ArgumentException(what + " has " + edits.GetArrayLength() + " edits; at most " + MaxEdits + ".");
                int applied = 0;
                foreach (var each in edits.EnumerateArray()) {
                    // Rejects any edit with a key other than find and replace, or without both as
                    // strings.
                    if (each.ValueKind != JsonValueKind.Object
                        || each.EnumerateObject().Any(p => p.Name != "find" && p.Name != "replace")
                        || !each.TryGetProperty("find", out var findP) || findP.ValueKind != JsonValueKind.String
                        || !each.TryGetProperty("replace", out var replaceP) || replaceP.ValueKind != JsonValueKind.String)
                        throw new ArgumentException(what + "[" + applied + "] must be {find, replace}, both text. Nothing was changed.");
                    string find = findP.GetString();
                    if (find.Length == 0) throw new ArgumentException(what + "[" + applied + "].find is empty. Nothing was changed.");
                    var (at, occurs) = Occurrences(text, find);
                    if (occurs == 0) {
                        // A find text with LF endings is tried again with CRLF endings, as the file on disk may have them.
                        string converted = find.Replace("\r\n", "\n").Replace("\n", "\r\n");
                        if (converted != find) (at, occurs) = Occurrences(text, converted);
                        // The converted text is adopted only on a single match. With several
                        // matches, occurs stays above 1 and the check below reports it.
                        if (occurs == 1) find = converted;
                    }
                    if (occurs == 0) throw new ArgumentException(what + "[" + applied + "].find does not occur in " + file + " (after the edits before it). Read it with action=get. Nothing was changed.");
                    if (occurs > 1) throw new ArgumentException(what + "[" + applied + "].find occurs " + occurs + " times in " + file + "; make it longer so it occurs once. Nothing was changed.");
                    // Splices the replacement in at the only match, and the next edit searches
                    // this result.
                    text = text.Substring(0, at) + replaceP.GetString() + text.Substring(at + find.Length);
                    applied++;
                }
                return text;
            }

            /// <summary>
            /// Counts ordinal matches, overlapping ones included, and returns the first position;
            /// "aaa" with find "aa" gives (0, 2), and no match gives (-1, 0).
            /// </summary>
            private static (int At, int Count) Occurrences(string text, string find) {
                int first = text.IndexOf(find, StringComparison.Ordinal);
                if (first < 0) return (-1, 0);
                int n = 1;
                // The loop body is empty and n does the counting, stopping at 10, so a reported
                // count of 10 means 10 or more.
                for (int at = text.IndexOf(find, first + 1, StringComparison.Ordinal); at >= 0 && n < 10; n++, at = text.IndexOf(find, at + 1, StringComparison.Ordinal)) { }
                return (first, n);
            }
        }
    }
}
