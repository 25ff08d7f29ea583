using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using TeklaMcpServer.Services;


namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Asks the person once when a bolt needs a standard and none is known (no bolt argument, no bolt
    /// standard in the project standards), then runs the tool again with the chosen standard.
    /// </summary>
    internal static class BoltStandardQuestion
    {
        // The answer given in a tool call, so a further attempt in the same call need not ask again.
        private sealed class Remembered
        {
            public Remembered(string standard, string refusal)
            {
                Standard = standard;
                Refusal = refusal;
            }

            public string Standard { get; }

            public string Refusal { get; }
        }

        // One entry per tool call, dropped with the call.
        private static readonly ConditionalWeakTable<ToolCallContext, Remembered> PerCall = new ConditionalWeakTable<ToolCallContext, Remembered>();

        // Up to this many standards are offered; with more, or none, the question is not asked.
        public const int MaxOptions = 50;

        public static T Run<T>(UserQuestions questions, ILogger logger, string toolName, double? size, Func<T> attempt)
        {
            try
            {
                return attempt();
            }
            catch (McpException ex) when (ex.InnerException is BoltStandardMissingException missing && AskedBoltStandard.Value == null)
            {
                // An answer already given in this tool call is reused instead of asking again.
                string chosen;
                string refusal;
                // A null call context means nothing can be remembered, and the question may be
                // asked again on a later failure.
                ToolCallContext call = ToolCallContext.Current;
                if (call != null && PerCall.TryGetValue(call, out Remembered asked))
                {
                    chosen = asked.Standard;
                    refusal = asked.Refusal;
                }
                else
                {
                    (chosen, refusal) = Ask(questions, logger, toolName, missing, missing.Size ?? size);
                    // A (null, null) result is not remembered, so a question that could not be
                    // asked may still be tried by a later attempt.
                    if (call != null && (chosen != null || refusal != null))
                    {
                        // GetValue keeps an entry already stored for this call rather than
                        // replacing it.
                        PerCall.GetValue(call, _ => new Remembered(chosen, refusal));
                    }
                }

                if (chosen == null)
                {
                    // Not asked at all: the original exception is rethrown unchanged, keeping its
                    // stack.
                    if (refusal == null)
                    {
                        throw;
                    }

                    // The refusal sentence is appended to the original message so the client sees
                    // both why a standard was needed and what the user did.
                    throw new McpException(ex.Message + " " + refusal, missing);
                }

                logger.LogInformation("{Tool}: running again with the bolt standard '{Standard}' the user chose for {What}.",
                    toolName, chosen, missing.What);
                // The chosen standard is only in effect during this retry and is undone when it
                // ends, also when the retry throws.
                using (AskedBoltStandard.Use(chosen))
                {
                    return attempt();
                }
            }
        }

        /// <summary>
        /// Returns (standard, null) when the tool should run again with it, or (null, refusal) when it must not
        /// (not asked, user declined): the refusal text is the sentence for the McpException, null when nothing.
        /// </summary>
        private static (string Standard, string Refusal) Ask(UserQuestions questions, ILogger logger, string toolName,
            BoltStandardMissingException missing, double? size)
        {
            // A size from the exception wins over the tool's size. Standards without that size
            // (within 0.01 mm) are dropped, and duplicate names differing only in case keep the
            // first.
            List<BoltStandardOption> options = missing.Options
                .Where(o => !size.HasValue || o.Sizes.Any(x => Math.Abs(x - size.Value) < 0.01))
                .GroupBy(o => o.Standard, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // With no candidates or more than MaxOptions, no question is asked and the caller
            // rethrows the original failure.
            if (options.Count == 0 || options.Count > MaxOptions)
            {
                logger.LogInformation("{Tool}: the bolt standard was not asked for: the catalog offers {Count} standard(s){Size} (1 to {Max} can be asked).",
                    toolName, options.Count, size.HasValue ? Invariant($" with size {size.Value:0.#}") : string.Empty, MaxOptions);
                return (null, null);
            }

            string noun = size.HasValue ? Invariant($"M{size.Value:0.#} bolts") : "bolts";
            string reason = toolName + ": no bolt standard was given (" + missing.What + ") and the project standards set none. Which standard from this model's bolt catalog " +
                "should the " + noun + " use? (Set it once with obdedor_project_standards to skip this question.)";
            try
            {
                // A single candidate becomes a yes/no question; a refusal names that standard so
                // the client knows no other was possible.
                if (options.Count == 1)
                {
                    string only = options[0].Standard;
                    QuestionAnswer<bool> yes = questions.AskYesNoAsync(reason +
                        " The catalog has one standard" + (size.HasValue ? " in that size" : string.Empty) + ": use '" + only + "'?", "Bolt standard").GetAwaiter().GetResult();
                    return yes.IsAccepted
                        ? (yes.Value ? (only, null) : (null, "The user was asked and did not want '" + only + "', the only standard in the catalog" + (size.HasValue ? " in that size" : string.Empty) + "."))
                        : (null, Refusal(yes.Outcome, yes.Note));
                }

                // Labels show the size range, e.g. "4014-8.8 (M12 to M30)", while the values
                // offered stay the bare standard names that the retry uses.
                List<string> labels = options.Select(o => o.Sizes.Count == 0
                    ? o.Standard
                    : Invariant($"{o.Standard} (M{o.Sizes.Min():0.#} to M{o.Sizes.Max():0.#})")).ToList();
                QuestionAnswer<string> chosen = questions.AskChoiceAsync(reason, options.Select(o => o.Standard).ToList(), labels, "Bolt standard").GetAwaiter().GetResult();
                // A blank choice counts as no answer, so the retry never runs with an empty
                // standard.
                return chosen.IsAccepted && !string.IsNullOrWhiteSpace(chosen.Value) ? (chosen.Value, null) : (null, Refusal(chosen.Outcome, chosen.Note));
            }
            catch (InvalidOperationException ex)
            {
                logger.LogInformation("{Tool}: the bolt standard was not asked for: {Reason}", toolName, ex.Message);
                return (null, null);
            }
        }

        private static string Refusal(QuestionOutcome outcome, string note)
        {
            // Unavailable gives null, so the caller rethrows the original error rather than
            // claiming the user was asked.
            return outcome == QuestionOutcome.Declined
                ? "The user was asked for the bolt standard and declined to answer."
                : outcome == QuestionOutcome.Unavailable
                    ? null
                    : "The user was asked for the bolt standard and gave no answer" + (string.IsNullOrEmpty(note) ? "." : " (" + note + ").");
        }

        private static string Invariant(FormattableString text)
        {
            // Invariant culture keeps sizes like 20.5 written with a point whatever the server
            // locale.
            return text.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
