using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Turns a tool's JSON result into the lines written to the session log.
///
/// A refusal or a partial change is read back to learn <em>what to do instead</em>. So this logs
/// every per-object outcome the tool reported as refused, failed or unconfirmed — other outcomes
/// read as success and stay out of the file — plus collected <c>problems</c> entries, each with
/// the object it refused for and the reason.
///
/// Field names are read case-insensitively.
/// </summary>
internal static class ToolRefusalLog
{
    /// <summary>Outcomes that are logged — any other outcome reads as "the tool did what was asked".</summary>
    private static readonly string[] BadOutcomes = ["refused", "failed", "unconfirmed"];

    /// <summary>How many lines one call may write. A delete-by-filter over a few hundred objects
    /// is one screen of log, not ninety.</summary>
    public const int MaxLines = 20;

    /// <summary>
    /// Lines for one call's result, in the order they appear in the file. Empty for a success
    /// that reads as expected and for a result that is not a JSON object.
    /// </summary>
    public static IReadOnlyList<string> Lines(string toolName, string? resultText)
    {
        var found = new List<string>();
        // Only a result whose first character is '{' is parsed; leading whitespace or an array
        // result is skipped without parsing.
        if (string.IsNullOrWhiteSpace(resultText) || resultText[0] != '{')
        {
            return found;
        }

        try
        {
            using var doc = JsonDocument.Parse(resultText);
            foreach (JsonProperty section in doc.RootElement.EnumerateObject())
            {
                if (section.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                // A "problems" array is logged whole, with no outcome filter; empty strings are
                // dropped and non-string entries keep their raw JSON.
                if (string.Equals(section.Name, "problems", StringComparison.OrdinalIgnoreCase))
                {
                    // Collected from objects that did not take the change at all. Every one of
                    // these left the model as it found it.
                    found.AddRange(section.Value.EnumerateArray().Select(Text).Where(t => t.Length > 0));
                    continue;
                }

                // Every other array-valued top-level property is treated as per-object rows,
                // whatever its name.
                foreach (JsonElement row in section.Value.EnumerateArray())
                {
                    if (row.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // A row without an outcome is the tool's finding, not a statement about the
                    // model, and stays out.
                    string? outcome = Field(row, "outcome");
                    if (outcome is null || !BadOutcomes.Contains(outcome, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The subject falls back from guid to id to the section name, so a row with
                    // neither still says which list it came from.
                    string subject = Field(row, "guid") ?? Field(row, "id") ?? section.Name;
                    found.Add(subject + " " + outcome + ": " + (Field(row, "message") ?? "(no message)"));
                }
            }
        }
        catch (JsonException)
        {
            // Not JSON after all — nothing to record.
            return [];
        }

        // Every line is prefixed with the tool name; at most MaxLines are kept, e.g. 27 found
        // gives 20 lines plus "... and 7 more."
        var lines = found.Take(MaxLines).Select(l => toolName + ": " + l).ToList();
        if (found.Count > MaxLines)
        {
            lines.Add(toolName + ": ... and " + (found.Count - MaxLines).ToString(CultureInfo.InvariantCulture) + " more.");
        }

        return lines;
    }

    /// <summary>Strings as they are; any other entry keeps its raw JSON text.</summary>
    private static string Text(JsonElement item) =>
        item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.GetRawText();

    private static string? Field(JsonElement row, string name)
    {
        // The first property matching the name, ignoring case, wins even if its value is not a
        // string or number.
        foreach (JsonProperty prop in row.EnumerateObject())
        {
            if (!string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Numbers keep their raw JSON text, so an id of 42 logs as "42"; objects, arrays,
            // booleans and null count as absent.
            return prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.GetRawText(),
                _ => null,
            };
        }

        return null;
    }
}
