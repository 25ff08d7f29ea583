using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The problems an apply failed on, as a short list of the different reasons and how
    /// often each was hit, for an answer that stays small when most members failed the
    /// same way. Reporting the shape still says what must be changed, with the member
    /// indexes to check it on.
    /// </summary>
    internal static class ApplyFailureReasons
    {
        public const int MinListed = 5;
        public const int MaxReasonChars = 200;
        public const int MaxReasons = 10;
        public const int MaxExamples = 3;

        /// <summary>
        /// The message worth showing for a failure: the first real problem among a
        /// report's problems, or the message given when the only problems are
        /// warnings.
        /// </summary>
        public static string Short(JsonNode result, string message)
        {
            var problems = ExistingConnectionSignal.ProblemsOf(result)
                .Where(p => !p.StartsWith("WARNING", StringComparison.Ordinal))
                .ToList();
            var head = Cut(problems.Count > 0 ? problems[0] : message);
            return problems.Count > 1 ? head + $" (+{problems.Count - 1} more problem(s))" : head;
        }

        /// <summary>
        /// What makes two of these the same kind of problem: the member's own name at
        /// its head, an Id, or a number has been changed out for another in what is
        /// otherwise the same sentence.
        /// </summary>
        public static string Key(string reason)
        {
            // "beam B12: too short 300" and "member 7: too short 450" both key as "too short #".
            var key = MemberPrefix.Replace(reason.Trim(), string.Empty);
            // Ids are swapped out before numbers; otherwise their digit groups would each turn
            // into '#'.
            key = Guid.Replace(key, "<id>");
            key = Number.Replace(key, "#");
            key = Spaces.Replace(key, " ").Trim();
            // Only the first sentence decides the kind.
            var sentenceEnd = key.IndexOf(". ", StringComparison.Ordinal);
            // The full stop is kept, so reasons that differ only after their first sentence share
            // a key.
            if (sentenceEnd > 0) key = key.Substring(0, sentenceEnd + 1);
            return key.Length <= 160 ? key : key.Substring(0, 160).TrimEnd() + "...";
        }

        /// <summary>
        /// The distinct reasons among the failures, each with how often it was hit and
        /// up to <see cref="MaxExamples"/> of its members' indexes; past
        /// <see cref="MaxReasons"/> the rest are counted together.
        /// </summary>
        public static IReadOnlyList<ApplyFailureReasonDto> Count(
            IEnumerable<(int Index, string Reason)> failures)
        {
            var shapes = new Dictionary<string, (string Reason, int Count, List<int> Indexes, int Order)>(
                StringComparer.Ordinal);
            foreach (var (index, reason) in failures)
            {
                var key = Key(reason);
                (string Reason, int Count, List<int> Indexes, int Order) shape;
                if (shapes.TryGetValue(key, out shape))
                {
                    // The count still rises past MaxExamples, but only the first few indexes are
                    // kept.
                    if (shape.Indexes.Count < MaxExamples) shape.Indexes.Add(index);
                    // The tuple is a value, so it has to be written back; the index list is shared
                    // with it.
                    shapes[key] = (shape.Reason, shape.Count + 1, shape.Indexes, shape.Order);
                }
                else
                {
                    // The order is the number of shapes already seen, so ties keep their order of
                    // first appearance.
                    shapes[key] = (reason, 1, new List<int> { index }, shapes.Count);
                }
            }

            // No failures gives null, not an empty list.
            if (shapes.Count == 0) return null;

            // Most frequent first, then in the order first seen.
            var ordered = shapes.Values
                .OrderByDescending(g => g.Count)
                .ThenBy(g => g.Order).ToList();
            var reasons = ordered
                .Take(MaxReasons)
                .Select(g => new ApplyFailureReasonDto(g.Reason, g.Count, g.Indexes))
                .ToList();
            if (ordered.Count > MaxReasons)
            {
                var rest = ordered.Skip(MaxReasons).ToList();
                reasons.Add(new ApplyFailureReasonDto(
                    $"{rest.Count} other reason(s)",
                    rest.Sum(g => g.Count),
                    rest.SelectMany(g => g.Indexes).Take(MaxExamples).ToList()));
            }
            return reasons;
        }

        /// <summary>
        /// Cuts a text longer than <see cref="MaxReasonChars"/> at the last whole
        /// sentence below the limit, or at the limit with an ellipsis when no sentence
        /// ends late enough.
        /// </summary>
        private static string Cut(string text)
        {
            text = text.Trim();
            if (text.Length <= MaxReasonChars) return text;
            var sentenceEnd = text.LastIndexOf(". ", MaxReasonChars, StringComparison.Ordinal);
            // A cut only at a sentence ending past character 60, so the kept text is not a stub.
            return sentenceEnd > 60
                ? text.Substring(0, sentenceEnd + 1)
                : text.Substring(0, MaxReasonChars).TrimEnd() + "...";
        }

        private static readonly Regex Number = new Regex(
            @"-?\d+(?:\.\d+)?", RegexOptions.Compiled);
        private static readonly Regex Guid = new Regex(
            @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b",
            RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);
        private static readonly Regex MemberPrefix = new Regex(
            @"^(?:beam|member|joint|brace|column)\s+\S+:\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
