using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Shortens the text answer of the delete and component removal tools when it holds long lists.
    /// Lists are cut to a sample or to their first rows, counts and ids are added beside them, and a
    /// listNote tells the client what was left out. Other tools, failed results and answers without a
    /// long list are returned as they came; the structured content is passed on untouched.
    /// </summary>
    internal static class LongAnswerForClient
    {
        /// <summary>The delete tool whose answer is shortened.</summary>
        public const string DeleteTool = "obdedor_delete_objects";

        /// <summary>The component removal tool whose answer is shortened.</summary>
        public const string RemoveComponentsTool = "obdedor_remove_components";

        /// <summary>Up to this many also-deleted or attached objects are left in the answer as they are.</summary>
        public const int AttachedListedInFull = 40;

        /// <summary>Also-deleted objects kept when that list is too long.</summary>
        public const int Sample = 10;

        /// <summary>Remaining joined parts kept as rows before the rest are given by id.</summary>
        public const int MaxRemaining = 100;

        /// <summary>Most ids gathered into an id list; counts always cover them all.</summary>
        public const int MaxIds = 20000;

        /// <summary>Unmatched entries kept; the count covers them all.</summary>
        public const int MaxUnmatched = 1000;

        /// <summary>Result rows a removal keeps in full.</summary>
        public const int RemoveRowsInFull = 50;

        /// <summary>Successful rows kept as examples once the result list is too long.</summary>
        public const int RemoveExamples = 5;

        /// <summary>Failed rows kept as rows; the guids of further failures go to failedGuids.</summary>
        public const int MaxFailureRows = 200;

        /// <summary>
        /// Returns the result with its first text block shortened, or the result as it came when the
        /// tool is not one of the two, the call failed, there is nothing to shorten or shaping fails.
        /// </summary>
        public static CallToolResult ForClient(string tool, CallToolResult result)
        {
            try
            {
                // A failed call or one without content is never reshaped, so error text reaches
                // the client word for word.
                if (result.IsError == true || result.Content == null) return result;
                if (tool != LongAnswerForClient.DeleteTool && tool != LongAnswerForClient.RemoveComponentsTool) return result;

                // The content is copied to a list so the original result stays unchanged if
                // shaping fails later and the catch returns it.
                List<ContentBlock> blocks = result.Content.ToList();
                // Only the first text block is shaped; any later text blocks and non-text blocks
                // keep their place in the list.
                int textIndex = blocks.FindIndex(block => block is TextContentBlock);
                if (textIndex < 0) return result;

                string shaped = CompactJson(tool, ((TextContentBlock)blocks[textIndex]).Text);
                // Null means nothing was shortened, so the original result object is returned
                // rather than a copy.
                if (shaped == null) return result;

                // A new block replaces the old one instead of editing its text, which leaves the
                // incoming result intact.
                blocks[textIndex] = new TextContentBlock { Text = shaped };
                var answer = new CallToolResult
                {
                    Content = blocks,
                    IsError = result.IsError,
                    StructuredContent = result.StructuredContent,
                    Meta = result.Meta
                };

                return answer;
            }
            catch (Exception)
            {
                // Any failure while parsing or reshaping falls back to the unshortened answer, so
                // the tool result is never lost.
                return result;
            }
        }

        /// <summary>
        /// The trimmed JSON for the two write shapes, counts and examples that keep the shape, or null
        /// when the answer is no JSON object or holds no list to shorten (the caller returns it as it came).
        /// </summary>
        public static string CompactJson(string tool, string json)
        {
            // Only a top-level JSON object can be shaped; arrays, plain text and empty answers go
            // back unchanged.
            if (string.IsNullOrWhiteSpace(json) || json[0] != '{') return null;
            var answer = JsonNode.Parse(json) as JsonObject;
            if (answer == null) return null;

            bool shortened = false;
            switch (tool)
            {
                case LongAnswerForClient.DeleteTool:
                    shortened = CompactDelete(answer);
                    break;
                case LongAnswerForClient.RemoveComponentsTool:
                    shortened = CompactRemoveComponents(answer);
                    break;
            }

            // Null tells the caller to keep the original text, which avoids re-serialising an
            // answer that was not cut.
            if (!shortened) return null;
            return answer.ToJsonString(ToolJson.Options);
        }

        private static bool CompactDelete(JsonObject answer)
        {
            var notes = new List<string>();

            JsonArray report = answer["alsoDeleted"] as JsonArray;
            if (report != null && report.Count > LongAnswerForClient.AttachedListedInFull)
            {
                int total = report.Count;
                JsonObject byType = Counts(report, "type");
                KeepFirst(report, LongAnswerForClient.Sample);

                InsertAfter(answer, "alsoDeleted",
                    ("alsoDeletedCount", (JsonNode)total),
                    ("alsoDeletedByType", byType));
                // With 41 or more entries only the first 10 stay, for example 10 of 250, while
                // alsoDeletedByType still counts all 250.
                notes.Add(Invariant($"alsoDeleted holds {LongAnswerForClient.Sample} of {total} objects (alsoDeletedByType counts them all)"));
            }

            JsonArray results = answer["results"] as JsonArray;
            if (results != null)
            {
                // The limit is checked against the attached total across all rows, so 30 rows of 2
                // attached objects (60 in all) trigger counting even though no single row passes
                // 40.
                int attached = results
                    .OfType<JsonObject>()
                    .Sum(r => r["attached"] is JsonArray a ? a.Count : 0);

                if (attached > LongAnswerForClient.AttachedListedInFull)
                {
                    foreach (JsonObject row in results.OfType<JsonObject>())
                    {
                        if (!(row["attached"] is JsonArray attachedList) || attachedList.Count == 0) continue;

                        // Objects still in the model stay listed; the others are only counted.
                        var deleted = attachedList
                            .OfType<JsonObject>()
                            .Where(StillInModel)
                            .ToList();

                        var removed = new JsonArray();
                        // The list is copied before the loop because items are removed from
                        // attachedList while it is walked.
                        foreach (JsonNode part in attachedList.ToList())
                        {
                            // Contains compares references, so only the objects picked out by
                            // StillInModel are kept; non-object entries are always moved to the
                            // counts.
                            if (part is JsonObject o && deleted.Contains(o)) continue;

                            attachedList.Remove(part);
                            removed.Add(part);
                        }

                        if (removed.Count == 0) continue;

                        row["attachedCounts"] = Counts(removed, "relation");

                        // A row left with no attached objects loses the key, so attachedCounts
                        // alone describes it.
                        if (attachedList.Count == 0) row.Remove("attached");
                    }

                    notes.Add(Invariant($"the {attached} attached objects are counted by relation per row (attachedCounts)"));
                }
            }

            JsonArray remaining = answer["remainingJoined"] as JsonArray;
            if (remaining != null && remaining.Count > LongAnswerForClient.MaxRemaining)
            {
                int total = remaining.Count;
                // Ids start after the 100 kept rows, so no part appears both as a row and as an
                // id.
                JsonArray ids = Identifiers(remaining, LongAnswerForClient.MaxRemaining,
                    "id", "guid");
                // KeepFirst runs after Identifiers because it drops the rows the ids are read
                // from.
                KeepFirst(remaining, LongAnswerForClient.MaxRemaining);

                InsertAfter(answer, "remainingJoined",
                    ("remainingJoinedCount", (JsonNode)total),
                    ("remainingJoinedIds", ids));
                notes.Add(Invariant($"remainingJoined holds {LongAnswerForClient.MaxRemaining} of {total} parts as rows and the others by id in remainingJoinedIds")
                    + (total - LongAnswerForClient.MaxRemaining > ids.Count ? Invariant($" (the first {ids.Count}; repeat on fewer objects for the rest)") : string.Empty));
            }

            return AddNote(answer, notes,
                "Nothing that stays in the model is left out; a dry run of fewer objects lists every detail.");
        }

        private static bool CompactRemoveComponents(JsonObject answer)
        {
            var notes = new List<string>();

            JsonArray results = answer["results"] as JsonArray;
            if (results != null && results.Count > LongAnswerForClient.RemoveRowsInFull)
            {
                int total = results.Count;
                int kept = 0, dropped = 0, notListed = 0, uncounted = 0;
                var failures = new JsonArray();

                foreach (JsonNode entry in results.ToList())
                {
                    var row = entry as JsonObject;
                    // A row counts as failed unless success is the boolean true; a missing, null
                    // or non-boolean value counts as failure.
                    bool failed = !(row?["success"] is JsonValue success && success.TryGetValue<bool>(out bool ok) && ok);

                    // The post-increments keep the first 200 failures and the first 5 successes in
                    // place; every later row falls through to be removed.
                    if (failed ? kept++ < LongAnswerForClient.MaxFailureRows : dropped++ < LongAnswerForClient.RemoveExamples)
                        continue;

                    if (failed)
                    {
                        // A failure beyond the first 200 goes to failedGuids while fewer than
                        // 20000 are listed; one past that limit or without a usable guid is only
                        // counted in uncounted.
                        if (failures.Count < LongAnswerForClient.MaxIds
                            && Identifier(entry, "guid") is JsonNode guid) failures.Add(guid);
                        else uncounted++;
                    }

                    results.Remove(entry);
                    notListed++;
                }

                if (notListed > 0)
                {
                    // rowsNotListed is set only when rows were actually removed, for example 60
                    // rows with 3 failures gives 3 + 5 kept and 52 not listed.
                    InsertAfter(answer, "results", ("rowsNotListed", (JsonNode)notListed));
                    notes.Add(Invariant($"results holds the failures and {LongAnswerForClient.RemoveExamples} examples of {total} rows (summary counts them all)"));

                    if (failures.Count > 0 || uncounted > 0)
                    {
                        int listed = failures.Count;
                        InsertAfter(answer, "rowsNotListed", ("failedGuids", failures));
                        notes.Add(Invariant($"the failures past the first {LongAnswerForClient.MaxFailureRows} rows are in failedGuids")
                            + (uncounted > 0 ? Invariant($" (the first {listed}; {uncounted} more failed)") : string.Empty));
                    }
                }
            }

            JsonArray unmatched = answer["unmatched"] as JsonArray;
            if (unmatched != null && unmatched.Count > LongAnswerForClient.MaxUnmatched)
            {
                int total = unmatched.Count;
                KeepFirst(unmatched, LongAnswerForClient.MaxUnmatched);

                InsertAfter(answer, "unmatched", ("unmatchedCount", (JsonNode)total));
                notes.Add(Invariant($"unmatched holds the first {LongAnswerForClient.MaxUnmatched} of {total} parts"));
            }

            return AddNote(answer, notes,
                "Every component that failed is named; a call for fewer components lists every row.");
        }

        /// <summary>Whether an attached object's fate says it is still in the model.</summary>
        private static bool StillInModel(JsonObject attached)
        {
            // The match ignores case and may fall anywhere in the fate text; a missing or
            // non-string fate counts as no longer in the model.
            return attached["fate"] is JsonValue v
                && v.TryGetValue<string>(out string fate)
                && fate != null
                && fate.IndexOf("still", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static JsonObject Counts(JsonArray list, string key)
        {
            // Ordinal sorting gives the same key order on every run, whatever the culture.
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (JsonNode entry in list)
            {
                // An entry with no usable string value for the key is counted under "other", so
                // the counts still add up to the list length.
                string value = (entry as JsonObject)?[key] is JsonValue v && v.TryGetValue<string>(out string text) && !string.IsNullOrEmpty(text)
                    ? text
                    : "other";
                counts[value] = counts.TryGetValue(value, out int seen) ? seen + 1 : 1;
            }

            var tally = new JsonObject();
            foreach (KeyValuePair<string, int> item in counts) tally[item.Key] = item.Value;
            return tally;
        }

        private static JsonArray Identifiers(JsonArray rows, int skip, params string[] keys)
        {
            var ids = new JsonArray();
            for (int i = skip; i < rows.Count && ids.Count < LongAnswerForClient.MaxIds; i++)
            {
                if (Identifier(rows[i], keys) is JsonNode id) ids.Add(id);
            }
            return ids;
        }

        private static JsonNode Identifier(JsonNode row, params string[] keys)
        {
            if (!(row is JsonObject o)) return null;
            foreach (string key in keys)
            {
                if (!(o[key] is JsonValue v)) continue;
                // A value that is neither a whole number nor a non-empty string is skipped in
                // favour of the next key; the clone lets the id live in a second array without its
                // old parent.
                if (v.TryGetValue<long>(out _) || (v.TryGetValue<string>(out string text) && !string.IsNullOrEmpty(text)))
                    return v.DeepClone();
            }
            return null;
        }

        private static void KeepFirst(JsonArray list, int keep)
        {
            while (list.Count > keep) list.RemoveAt(list.Count - 1);
        }

        private static void InsertAfter(JsonObject answer, string after, params (string Key, JsonNode Value)[] added)
        {
            var existing = answer.ToList();
            // JsonObject keeps insertion order, so every property is taken out and put back in
            // order to place the new keys right after the given one.
            foreach (var pair in existing) answer.Remove(pair.Key);

            foreach (var property in existing)
            {
                // Keys being added are skipped where they stood before, so repeated inserts move
                // them instead of duplicating them.
                if (added.Any(a => a.Key == property.Key)) continue;

                answer[property.Key] = property.Value;
                if (property.Key != after) continue;

                // If the anchor key is absent the added keys are never written.
                foreach (var (key, value) in added) answer[key] = value;
            }
        }

        private static bool AddNote(JsonObject answer, List<string> notes, string tail)
        {
            // With no notes the answer was not shortened and the caller keeps the original text.
            if (notes.Count == 0) return false;

            answer["listNote"] = "Short answer: " + string.Join("; ", notes) + ". " + tail;
            return true;
        }

        /// <summary>
        /// Invariant culture keeps the numbers in the notes free of locale group separators.
        /// </summary>
        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    }
}
