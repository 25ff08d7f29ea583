using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Tools
{
    // Refuses a call the moment its arguments cannot be mapped onto the tool's real
    // parameters - an argument name outside its schema, or a required one left out.
    //
    // The tool's schema is the authority, and the message carries the correct answer -
    // unknown or missing, the caller never has to open the schema to act.
    internal static class ToolArgumentCheck
    {
        // Left-behind parameters. A caller still following an old example passes these;
        // the refusal says what happened.
        private static readonly Dictionary<(string Tool, string Argument), string> RemovedParameters =
            new Dictionary<(string, string), string>
            {
                // Keyed by the exact tool name and argument name, so the same argument on another
                // tool still gets the generic refusal. This text replaces the one for an unknown
                // name, not the list of valid names.
                [("obdedor_office_catalog", "replace")] =
                    "ensure replace was retired 2026-11-10: bolt standards come from the Tekla "
                    + "environment and MibeTia does not create, import or replace them.",
            };

        // At most this many valid names are suggested for one unknown name.
        public const int MaxSuggestions = 3;

        // The vocabulary callers coin instead of the schema's name. A pair is offered through
        // this table only when both words appear in the same group.
        private static readonly string[][] SynonymGroups =
        {
            new[] { "query", "search", "text", "term", "terms", "keyword", "keywords", "q", "pattern", "filter", "name", "names", "contains" },
            new[] { "guid", "guids", "id", "ids", "identifier", "identifiers", "objectid", "objectids", "objects", "object", "part", "parts", "partguid", "partguids", "targetguids", "members", "selection" },
            new[] { "limit", "maxresults", "max", "count", "top", "pagesize", "rows", "take" },
            new[] { "type", "kind", "objecttype", "typename", "category" },
            new[] { "action", "mode", "operation", "op", "command" },
            new[] { "dryrun", "preview", "simulate", "trial", "whatif" },
            new[] { "confirm", "force", "yes" },
            new[] { "arguments", "args", "params", "parameters", "input", "inputs" },
            new[] { "outputfolder", "outputpath", "outputfile", "outputdir", "outputdirectory", "folder", "directory", "dir", "path", "file", "filename", "destination" },
            new[] { "profile", "section", "shape" },
            new[] { "material", "grade" },
            new[] { "offset", "skip", "page" },
            new[] { "startpoint", "start", "from", "p1", "point1", "firstpoint" },
            new[] { "endpoint", "end", "to", "p2", "point2", "secondpoint" },
        };

        /// <summary>
        /// Same check against the tool's own advertised name and input schema.
        /// </summary>
        public static string FindUnknown(McpServerTool tool, IEnumerable<string> argumentNames)
            => FindUnknown(tool.ProtocolTool.Name, tool.ProtocolTool.InputSchema, argumentNames);

        // Null argumentNames or a schema without properties mean "nothing to check against".
        public static string FindUnknown(string toolName, JsonElement schema, IEnumerable<string> argumentNames)
        {
            // Null means nothing was passed to check, which is not the same as an empty list.
            if (argumentNames == null)
            {
                return null;
            }

            // A schema without an object "properties" accepts any argument name, because there is
            // nothing to compare against.
            if (schema.ValueKind != JsonValueKind.Object
                || !schema.TryGetProperty("properties", out var properties)
                || properties.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var valid = properties.EnumerateObject().Select(p => p.Name).ToList();
            // Ordinal and case-sensitive: "GUIDS" is unknown even when "guids" is valid. The
            // case-only match is offered later as a suggestion.
            var unknown = argumentNames.Where(n => !valid.Contains(n, StringComparer.Ordinal)).ToList();
            if (unknown.Count == 0)
            {
                return null;
            }

            // Every name sent, valid or not. It only keeps suggestions from pointing at names
            // already typed correctly.
            var given = new HashSet<string>(argumentNames, StringComparer.Ordinal);
            var names = unknown.Select(
                n =>
                {
                    // An empty candidate list leaves just the quoted name, with no "did you mean".
                    var candidates = Suggestions(n, valid, given);
                    var quoted = candidates != null && candidates.Count > 0
                        ? "'" + n + "' (did you mean " + string.Join(", ", candidates.Select(c => "'" + c + "'")) + "?)"
                        : "'" + n + "'";

                    return quoted;
                });

            // A parameter that was removed gets told it was removed, not that its name is
            // invalid. A commit or dryRun the schema lacks gets told how this tool persists.
            var schemaNames = new HashSet<string>(valid, StringComparer.Ordinal);
            // One note per unknown name. A removed-parameter entry wins over the commit/dryRun
            // note, and other names add nothing.
            var notes = unknown.Select(
                n => RemovedParameters.TryGetValue((toolName, n), out var removed)
                    ? removed + " "
                    : n == "commit" || n == "dryRun"
                        ? NoSuchSwitch(toolName, schemaNames, n) + " "
                        : string.Empty);

            // Valid names are listed in schema order. Every unknown name is reported in one
            // message, not only the first.
            return toolName + ": unknown argument " + string.Join(", ", names) + ". "
                + string.Concat(notes) + "Nothing was done. Valid arguments: "
                + string.Join(", ", valid) + ". "
                + "Names are exact and case-sensitive; an unrecognised name is refused rather than "
                + "ignored because an ignored guids would make a write tool act on the current "
                + "selection instead.";
        }

        // Explains a commit/dryRun switch the tool does not have. Drawing tools (by name or
        // by a drawing handle parameter) commit and save on their own.
        internal static string NoSuchSwitch(string toolName, ICollection<string> schemaNames, string parameter)
        {
            // "drawing" in the tool name is matched ordinally, so a capitalised "Drawing" alone
            // does not count. The handle parameters also mark a drawing tool.
            var drawing = toolName.IndexOf("drawing", StringComparison.Ordinal) >= 0
                || schemaNames.Contains("drawingHandle") || schemaNames.Contains("drawingHandles");
            // dryRun gets the same answer on every tool, so it is checked before the drawing test
            // matters.
            if (parameter == "dryRun")
            {
                return toolName + " has no dry run: every call runs for real.";
            }

            if (!drawing)
            {
                return toolName + " has no commit parameter.";
            }

            // The sentence names the save parameter only when the schema has one.
            return toolName + " has no commit parameter: a drawing tool commits its own changes and "
                + "saves the drawing" + (schemaNames.Contains("save") ? " (its save parameter decides the saving)." : ".");
        }

        public static string FindMissingRequired(McpServerTool tool, IEnumerable<string> argumentNames)
            => FindMissingRequired(tool.ProtocolTool.Name, tool.ProtocolTool.InputSchema, argumentNames);

        // For tools whose schema declares "required": every required name must be among the
        // argument names given.
        public static string FindMissingRequired(string toolName, JsonElement schema, IEnumerable<string> argumentNames)
        {
            // Without a "required" array there is nothing to demand; "properties" is not consulted
            // here.
            if (schema.ValueKind != JsonValueKind.Object
                || !schema.TryGetProperty("required", out var required)
                || required.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // Entries that are not strings are skipped rather than reported.
            var all = required.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString())
                .ToList();
            // Null argument names count as none given, so every required name is missing.
            var given = new HashSet<string>(argumentNames ?? Array.Empty<string>(), StringComparer.Ordinal);
            var missing = all.Where(n => !given.Contains(n)).ToList();
            if (missing.Count == 0)
            {
                return null;
            }

            // Example: missing a and b gives "missing required arguments 'a', 'b' ... Call it
            // again with them".
            return toolName + ": missing required argument" + (missing.Count > 1 ? "s" : string.Empty)
                + " " + string.Join(", ", missing.Select(n => "'" + n + "'")) + ". Nothing was done. "
                + "Call it again with " + (missing.Count > 1 ? "them" : "it") + " "
                + "(required: " + string.Join(", ", all) + ").";
        }

        public static string FindProblem(McpServerTool tool, IEnumerable<string> argumentNames)
            => FindProblem(tool.ProtocolTool.Name, tool.ProtocolTool.InputSchema, argumentNames);

        // Unknown names first: guids that never arrived should never be reported as a
        // missing argument instead.
        public static string FindProblem(string toolName, JsonElement schema, IEnumerable<string> argumentNames)
        {
            // Materialised once because FindUnknown enumerates the names more than once. A lazy
            // sequence would otherwise be re-run.
            var given = argumentNames != null ? argumentNames.ToList() : null;
            return FindUnknown(toolName, schema, given) ?? FindMissingRequired(toolName, schema, given);
        }

        // Valid names close to an invalid one, most likely reading first: case-only
        // variants ("GUIDS" for "guids"), synonym pairs, names within a few edits (closest
        // first, then by name), then substring relatives. At most MaxSuggestions are kept.
        //
        // given (the argument names actually sent) only filters the candidates: the refusal
        // must not point back at an argument the caller already typed properly.
        internal static IReadOnlyList<string> Suggestions(string name, IReadOnlyList<string> valid, ICollection<string> given = null)
        {
            // Lower-case form for synonym and distance matching; the suggestions keep the schema's
            // original case.
            var lower = name.ToLowerInvariant();
            var candidates = valid.Where(v => given == null || !given.Contains(v)).ToList();
            var result = new List<string>();
            void Add(string candidate)
            {
                // Pass order is priority. Once MaxSuggestions are kept, later passes add nothing,
                // and a name found by two passes is kept once.
                if (result.Count < MaxSuggestions && !result.Contains(candidate, StringComparer.Ordinal))
                {
                    result.Add(candidate);
                }
            }

            foreach (var v in candidates.Where(v => string.Equals(v, name, StringComparison.OrdinalIgnoreCase)))
            {
                Add(v);
            }

            // The lower-cased name must itself be a group member. Example: "id" offers a valid
            // "guids", because both are in the same group.
            foreach (var group in SynonymGroups.Where(g => g.Contains(lower, StringComparer.Ordinal)))
            {
                foreach (var v in candidates.Where(v => group.Contains(v.ToLowerInvariant(), StringComparer.Ordinal)))
                {
                    Add(v);
                }
            }

            // Allowed edits grow with length: "gids" (4) allows 2 and "maxresultz" (10) allows 3.
            // Short names never drop below 2.
            var limit = Math.Max(2, name.Length / 3);
            foreach (var c in candidates
                .Select(v => (Name: v, D: Distance(lower, v.ToLowerInvariant())))
                .Where(c => c.D <= limit)
                .OrderBy(c => c.D)
                .ThenBy(c => c.Name, StringComparer.Ordinal))
            {
                Add(c.Name);
            }

            // Only for names of 3 or more letters, so "q" or "p1" do not match every name
            // containing that letter.
            if (lower.Length >= 3)
            {
                foreach (var v in candidates.Where(
                    v => v.Length >= 3 && (v.ToLowerInvariant().Contains(lower) || lower.Contains(v.ToLowerInvariant()))))
                {
                    Add(v);
                }
            }

            return result;
        }

        /// <summary>
        /// Levenshtein distance kept in two rows, with O(a*b) time. An empty a returns b.Length.
        /// </summary>
        private static int Distance(string a, string b)
        {
            var previous = new int[b.Length + 1];
            var current = new int[b.Length + 1];
            for (var j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }

            for (var i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (var j = 1; j <= b.Length; j++)
                {
                    var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }

                // Swap rows instead of allocating. After the last pass, previous holds the final
                // row.
                var swap = previous;
                previous = current;
                current = swap;
            }

            return previous[b.Length];
        }
    }
}
