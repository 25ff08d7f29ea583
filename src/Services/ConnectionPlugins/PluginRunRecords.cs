using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The per-run records of one plugin kept in <see cref="ServerPaths.ConnectionPluginRuns"/>, and
    /// the queries made of them. Every query tolerates a missing folder and half-written files.
    /// Nothing here builds a connection or changes the model.
    /// </summary>
    public static class PluginRunRecords
    {
        /// <summary>The folder records for one plugin name live in.</summary>
        public static string Folder(string name) => Path.Combine(ServerPaths.ConnectionPluginRuns, Safe(name));

        /// <summary>
        /// The identity a run is recorded under. A connection run records its first part key and the
        /// rest sorted ("connection|100_girder|pilar"); a component run records its inputs
        /// ("component|...").
        /// </summary>
        public static string Identity(bool component, IReadOnlyList<string> parts, IReadOnlyList<string> inputs)
        {
            if (!component)
            {
                // Only the parts after the first are sorted; the first keeps its place, so
                // swapping the first part gives another identity.
                List<string> rest = parts.Skip(1).OrderBy(s => s, StringComparer.Ordinal).ToList();
                // An empty part list still yields "connection|" and one key for every such run.
                return "connection|" + (parts.Count > 0 ? parts[0] : string.Empty) + (rest.Count > 0 ? "|" + string.Join("|", rest) : string.Empty);
            }

            // Component inputs keep their given order, so the same inputs in another order form
            // another identity.
            return "component|" + string.Join("|", inputs);
        }

        /// <summary>FNV-1a 64 of <see cref="Identity"/>: a deterministic, path-safe file name.</summary>
        public static string Key(string identity)
        {
            // The FNV-1a 64 offset basis and prime; changing either renames every key, so existing
            // records would only be found through the newest-first scan.
            ulong h = 14695981039346656037UL;
            string s = identity ?? string.Empty;
            // Each UTF-16 char is hashed as one unit, not as UTF-8 bytes.
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 1099511628211UL; }
            // Sixteen lowercase hex digits, so every key has the same length and is a valid file
            // name.
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>A point as three whole millimetre numbers, for a component record's position clauses.</summary>
        public static string PointText(double x, double y, double z) => Mm(x) + "," + Mm(y) + "," + Mm(z);

        /// <summary>
        /// The record for the same plugin and the same identity - the exact file first, then the
        /// newest record that matches. A connection run accepts the same first part and the same
        /// set of other parts in any order.
        /// </summary>
        public static (string Path, JsonElement Record)? Find(string name, bool component, IReadOnlyList<string> parts, IReadOnlyList<string> inputs)
        {
            try
            {
                string dir = Folder(name);
                if (!Directory.Exists(dir)) return null;

                string identity = Identity(component, parts, inputs);
                string exact = Path.Combine(dir, Key(identity) + ".json");
                JsonElement? direct = Read(exact);
                // The keyed file is taken as is, without checking its stored parts or identity.
                if (direct != null) return (exact, direct.Value);

                // The scan falls back to matching on content, newest write first, so the most
                // recent matching run wins.
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    JsonElement? rec = Read(f.FullName);
                    if (rec == null) continue;

                    List<string> recorded = Strings(rec.Value, "parts");
                    bool same = component
                        // A component run with parts needs the same parts in order; one without needs the same identity.
                        ? parts.Count > 0 ? recorded.SequenceEqual(parts, StringComparer.OrdinalIgnoreCase) : rec.Value.TryGetProperty("identity", out JsonElement id) && id.GetString() == identity
                        : recorded.Count == parts.Count && recorded.Count > 0 && string.Equals(recorded[0], parts[0], StringComparison.OrdinalIgnoreCase)
                            && recorded.Skip(1).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).SequenceEqual(parts.Skip(1).OrderBy(s => s, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
                    if (same) return (f.FullName, rec.Value);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The stored records for one plugin name, newest first, whose status is not "ok".
        /// It never throws past its caller - a damaged folder is an empty list, not a refusal.
        /// </summary>
        public static List<(string Path, JsonElement Record)> Failed(string name, int max)
        {
            var result = new List<(string Path, JsonElement Record)>();
            try
            {
                string dir = Folder(name);
                if (!Directory.Exists(dir)) return result;

                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc))
                {
                    JsonElement? r = Read(f.FullName);
                    // A record without a status string counts as not failed and is skipped; any
                    // other status value counts as failed.
                    if (r == null || !r.Value.TryGetProperty("status", out JsonElement status) || status.GetString() == "ok") continue;

                    result.Add((f.FullName, r.Value));
                    // A max of zero or less still returns the first failed record, since the check
                    // follows the add.
                    if (result.Count >= max) break;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// The structured issues a record carries. A record without an "issues" array has none.
        /// </summary>
        public static List<ConnectionPluginIssueDto> Issues(JsonElement record)
        {
            var result = new List<ConnectionPluginIssueDto>();
            if (!record.TryGetProperty("issues", out JsonElement items) || items.ValueKind != JsonValueKind.Array) return result;

            foreach (JsonElement e in items.EnumerateArray())
            {
                result.Add(new ConnectionPluginIssueDto
                {
                    Parameter = Text(e, "parameter") ?? string.Empty,
                    Tag = Text(e, "tag"),
                    Label = Text(e, "label"),
                    Value = Number(e, "value"),
                    ValueNote = Text(e, "valueNote"),
                    Min = Number(e, "min"),
                    Max = Number(e, "max"),
                    Allowed = Text(e, "allowed"),
                    Why = Text(e, "why"),
                    Source = Text(e, "source"),
                    Text = Text(e, "text") ?? string.Empty,
                });
            }

            return result;
        }

        public static string Text(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        }

        private static double? Number(JsonElement e, string name)
        {
            // No object check here, unlike Text: a non-object element makes TryGetProperty throw,
            // which Issues does not catch.
            return e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : (double?)null;
        }

        private static List<string> Strings(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out JsonElement a) || a.ValueKind != JsonValueKind.Array) return new List<string>();
            return a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToList();
        }

        private static JsonElement? Read(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Clone detaches the element from the document, which is disposed when the using
                // block ends.
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8)))
                    return doc.RootElement.Clone();
            }
            catch (Exception)
            {
                // A file that is missing, locked or half-written reads as no record, so one bad
                // file never stops a scan.
                return null;
            }
        }

        private static string Mm(double value)
        {
            double r = Math.Round(value, MidpointRounding.AwayFromZero);
            // Rounding can give -0, which would print as "-0"; it is folded to 0 so equal points
            // give equal text.
            return (r == 0 ? 0 : r).ToString("0", CultureInfo.InvariantCulture);
        }

        private static string Safe(string name)
        {
            var sb = new StringBuilder();
            // Every other character becomes '_', so names such as "a b" and "a/b" share one
            // folder.
            foreach (char ch in name ?? "joint")
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            // An empty name also falls back to "joint".
            return sb.Length > 0 ? sb.ToString() : "joint";
        }
    }
}
