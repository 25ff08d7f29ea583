using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>What a tool call's result says happened: the outcome word and message for the activity journal, and the problems listed in the result.</summary>
    public static class ActivityOutcome
    {
        private const string ErrorPrefix = "An error occurred invoking '";

        public const int MaxProblems = 5;
        public const int MaxProblemChars = 300;

        /// <summary>The outcome (ok, refused, failed or error), the message, and the dryRun and committed flags the result reports, at the top level or in its summary.</summary>
        public static (string Outcome, string Message, bool? DryRun, bool? Committed) Classify(bool isError, string text, Exception exception)
        {
            // An exception outranks both the error flag and the text.
            if (exception != null) return ("error", exception.Message, null, null);
            if (isError)
            {
                string message = StripPrefix(text ?? string.Empty);
                int colon = message.IndexOf(": ", StringComparison.Ordinal);
                // For example, "Move failed: x" is classed as error, while an error text without "
                // failed" before its first ": " is classed as refused.
                string outcome = colon > 0 && message.Substring(0, colon).EndsWith(" failed", StringComparison.Ordinal) ? "error" : "refused";
                return (outcome, message, null, null);
            }
            string trimmed = text?.TrimStart();
            if (trimmed != null && trimmed.Length > 0 && trimmed[0] == '{')
            {
                try
                {
                    using (var doc = JsonDocument.Parse(trimmed))
                    {
                        var root = doc.RootElement;
                        bool? success = Bool(root, "success");
                        // Only an explicit success=false fails; a summary where nothing succeeded and something failed fails too.
                        string message = root.TryGetProperty("message", out var prop) && prop.ValueKind == JsonValueKind.String ? prop.GetString() : null;
                        // A missing or non-boolean success counts as ok. A false success whose
                        // message starts with "Refused" is refused, and any other is failed.
                        string outcome = success != false ? "ok" : message != null && message.StartsWith("Refused", StringComparison.Ordinal) ? "refused" : "failed";
                        var summary = root.TryGetProperty("summary", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : (JsonElement?)null;
                        if (outcome == "ok" && summary.HasValue)
                        {
                            var s = summary.Value;
                            // For example, a summary with succeeded 0 and failed 2 turns ok into
                            // failed. With succeeded absent, Int returns null, and the outcome
                            // stays ok.
                            if (Int(s, "succeeded") == 0 && Int(s, "failed") is int failed && failed > 0) outcome = "failed";
                        }
                        // Top-level dryRun and committed take precedence over the summary's
                        // values.
                        return (outcome, message ?? FirstLine(trimmed), Bool(root, "dryRun") ?? (summary.HasValue ? Bool(summary.Value, "dryRun") : null), Bool(root, "committed") ?? (summary.HasValue ? Bool(summary.Value, "committed") : null));
                    }
                }
                catch (JsonException)
                {
                    // not the tools' own result shape: pass it as text
                }
            }
            // Text that is not JSON, or that fails to parse, counts as ok, with its first line as
            // the message.
            return ("ok", FirstLine(text), null, null);
        }

        /// <summary>The problems a JSON result lists: its top-level <c>problems</c>, else those of each failed item in <c>results</c> (or the item's message when it lists none). At most <see cref="MaxProblems"/>, each cut to <see cref="MaxProblemChars"/>; null when there are none or the result is not JSON.</summary>
        public static List<string> Problems(string text)
        {
            string trimmed = text?.TrimStart();
            if (trimmed == null || trimmed.Length <= 0 || trimmed[0] != '{') return null;
            try
            {
                using (var doc = JsonDocument.Parse(trimmed))
                {
                    var root = doc.RootElement;
                    var all = new List<string>();
                    AddStrings(root, "problems", all);
                    // Failed items are consulted only when there are no top-level problems.
                    if (all.Count == 0 && root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
                        foreach (var result in results.EnumerateArray())
                            if (result.ValueKind == JsonValueKind.Object && Bool(result, "success") == false)
                            {
                                int before = all.Count;
                                AddStrings(result, "problems", all);
                                if (all.Count == before && result.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(message.GetString()))
                                    all.Add(message.GetString()); // a failed item's message when it lists no problems
                            }
                    if (all.Count == 0) return null;
                    var kept = all.Take(MaxProblems).Select(p => p.Length <= MaxProblemChars ? p : p.Substring(0, MaxProblemChars) + "...").ToList();
                    // For example, 8 problems keep the first 5 plus "... (+3 more)".
                    if (all.Count > MaxProblems) kept.Add($"... (+{all.Count - MaxProblems} more)");
                    return kept;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static void AddStrings(JsonElement owner, string name, List<string> into)
        {
            if (!owner.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array) return;
            foreach (var item in element.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString())) into.Add(item.GetString());
        }

        private static bool? Bool(JsonElement root, string name) => root.TryGetProperty(name, out var prop) && (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False) ? prop.GetBoolean() : (bool?)null;
        /// <summary>
        /// Numbers that do not fit in an Int32 count as absent.
        /// </summary>
        private static int? Int(JsonElement root, string name) => root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out int value) ? value : (int?)null;

        private static string StripPrefix(string text)
        {
            if (!text.StartsWith(ErrorPrefix, StringComparison.Ordinal)) return text;
            // The tool name ends the prefix; the message itself may contain quotes, so the first closing quote after the prefix is the cut.
            int cut = text.IndexOf("': ", ErrorPrefix.Length, StringComparison.Ordinal);
            // Adding 3 skips the "': " separator.
            return cut < 0 ? text : text.Substring(cut + 3);
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string trimmed = text.Trim();
            int newline = trimmed.IndexOf('\n');
            return newline < 0 ? trimmed : trimmed.Substring(0, newline).TrimEnd();
        }
    }
}
