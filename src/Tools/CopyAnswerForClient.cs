using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The short answer for the batch copy (obdedor_copy_objects).
///
/// The copy reports one result row per source and one guid string per Tekla-new
/// object. On a large copy that is thousands of guids and megabytes of text. So a
/// listing that would be long keeps its failures and a few examples, and says how
/// to ask for everything.
///
/// Content blocks can be transformed: only the one carrying the JSON text is
/// replaced, and in place, so the block order of the answer is untouched; if the
/// text cannot be read back the result is returned unchanged.
/// </summary>
internal static class CopyAnswerForClient
{
    public const string Tool = "obdedor_copy_objects";
    public const string ListAllParameter = "listCopies";
    /// <summary>Rows kept from the front of each list, and the new guids kept as examples.</summary>
    public const int Sample = 5;
    /// <summary>Failure rows kept from the front, each with its id and message.</summary>
    public const int MaxFailureRows = 200;

    public static CallToolResult ForClient(
        string tool, IDictionary<string, JsonElement> arguments, CallToolResult result)
    {
        try
        {
            // Errors, empty content and listCopies=true pass through untouched; only a successful
            // copy answer is shortened.
            if (!string.Equals(tool, Tool, System.StringComparison.Ordinal)
                || result.IsError == true
                || result.Content == null
                || ListsAll(arguments))
            {
                return result;
            }
            var blocks = result.Content.ToList();
            var textIndex = blocks.FindIndex(block => block is TextContentBlock);
            // Only the first text block is rewritten; a null from CompactJson means the text was
            // already short or not readable, and the original result is kept.
            if (textIndex < 0 || CompactJson(((TextContentBlock)blocks[textIndex]).Text) is not { } compact)
            {
                return result;
            }
            blocks[textIndex] = new TextContentBlock { Text = compact };
            return new CallToolResult
            {
                Content = blocks,
                IsError = result.IsError,
                StructuredContent = result.StructuredContent,
                Meta = result.Meta
            };
        }
        catch (System.Exception)
        {
            // Shortening must never lose a successful copy answer, so any parse or shape failure
            // returns the full result.
            return result;
        }
    }

    public static bool ListsAll(IDictionary<string, JsonElement> arguments)
    {
        // The flag is accepted both as a JSON true and as the string "true" in any case; anything
        // else leaves shortening on.
        return arguments != null
            && arguments.TryGetValue(ListAllParameter, out var value)
            && (value.ValueKind == JsonValueKind.True
                || (value.ValueKind == JsonValueKind.String
                    && string.Equals(value.GetString(), "true", System.StringComparison.OrdinalIgnoreCase)));
    }

    public static string CompactJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject body
            || body["results"] is not JsonArray results)
        {
            return null;
        }
        var createdGuids = body["createdGuids"] as JsonArray;
        var newCount = createdGuids?.Count ?? 0;
        // With at most 5 rows and 5 new guids nothing is shortened; for example 4 rows and 5 guids
        // give null.
        if (results.Count <= Sample && newCount <= Sample)
        {
            return null;
        }
        var keptResults = new JsonArray();
        int kept = 0, keptFailures = 0, skipped = 0;
        foreach (var row in results.ToList())
        {
            // Failures take up to 200 slots and successes take 5, counted separately, so with 3
            // failures among 1000 rows 8 rows are kept and 992 are skipped.
            if (!RowSucceeded(row) ? keptFailures++ < MaxFailureRows : kept++ < Sample)
            {
                // Kept rows are removed from results, so results.Count afterwards is the number
                // skipped; the note below adds the two counts back together to get the total.
                results.Remove(row);
                keptResults.Add(row);
            }
            else
            {
                skipped++;
            }
        }
        var answer = new JsonObject();
        if (newCount > Sample)
        {
            answer["createdCount"] = newCount;
            var sample = new JsonArray();
            // The first 5 guids are deep-cloned because a node cannot belong to two parents and
            // createdGuids stays under body.
            foreach (var guid in createdGuids.Take(Sample).ToList())
            {
                sample.Add(guid?.DeepClone());
            }
            answer["createdSample"] = sample;
        }
        foreach (var property in body.ToList())
        {
            // A large new list is the few counted examples instead of thousands of
            // guids; a small one keeps them, so the answer is complete when complete.
            if (property.Key == "createdGuids" && newCount > Sample)
            {
                continue;
            }
            // The property is removed from body before it is added to answer because a JsonNode
            // cannot have two parents; this loop also keeps the original key order.
            body.Remove(property.Key);
            answer[property.Key] = property.Key == "results" ? keptResults : property.Value;
        }
        if (skipped > 0)
        {
            // An existing rowsNotListed count is added to rather than overwritten, so rows already
            // omitted upstream stay counted.
            var prior = answer["rowsNotListed"] is JsonValue value && value.TryGetValue<int>(out var n) ? n : 0;
            answer["rowsNotListed"] = prior + skipped;
        }
        answer["listNote"] = string.Format(
            CultureInfo.InvariantCulture,
            "Short answer: {0} source row(s) and {1} new object(s); the failures and {2} examples are listed. " +
            "Pass listCopies=true in the copy call to list every row and new GUID (a plan step reads every new id as $step.ids).",
            results.Count + keptResults.Count,
            newCount,
            Sample);
        return answer.ToJsonString(ToolJson.Options);
    }

    /// Success is per row and per objectType copy, in the wording the tool returns however it is written.
    private static bool RowSucceeded(JsonNode row)
    {
        if (row is JsonObject body
            && body["success"] is JsonValue flag
            && flag.TryGetValue<bool>(out var rowSucceeded)
            && rowSucceeded)
        {
            // A row without a copies array counts on its own flag; with one, every copy must also
            // report success, or the row is kept as a failure.
            return body["copies"] is not JsonArray copies || copies.All(copy =>
                copy is JsonObject part
                && part["success"] is JsonValue partFlag
                && partFlag.TryGetValue<bool>(out var partSucceeded)
                && partSucceeded);
        }
        return false;
    }
}
