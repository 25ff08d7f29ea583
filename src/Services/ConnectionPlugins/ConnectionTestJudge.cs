using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>The verdict on one connection test.</summary>
    /// <remarks>
    /// <c>Reason</c> is the plug-in's own words for why, <c>null</c> when it said none.
    /// </remarks>
    public sealed record ConnectionTestVerdict(
        bool Passed,
        string Outcome,
        string Reason,
        List<string> MissingText);

    /// <summary>
    /// Reads what the one-shot host came back with.
    /// </summary>
    /// <remarks>
    /// The record is read in this order:
    /// <list type="bullet">
    /// <item><description><c>killed</c> means the host died before a verdict was written.</description></item>
    /// <item><description><c>rigBuilt</c> false means the test members could not be built, so
    /// the plug-in was not run.</description></item>
    /// <item><description><c>built</c> is compared with the expected outcome and, when texts are
    /// expected, with the notes.</description></item>
    /// <item><description><c>refused</c> false means the plug-in failed with an error rather
    /// than refusing.</description></item>
    /// </list>
    /// </remarks>
    public static class ConnectionTestJudge
    {
        /// <summary>Reads one record against the outcome it was given.</summary>
        public static ConnectionTestVerdict Judge(
            string expect,
            IReadOnlyList<string> expectMessage,
            bool built,
            bool rigBuilt,
            bool killed,
            bool? refused,
            string reason,
            string message,
            IReadOnlyList<string> notes,
            string pluginName = null)
        {
            var refusedOutcome = string.Equals(expect, "refused", StringComparison.Ordinal);
            var why = ReasonOf(reason, message, pluginName);

            // A killed host outranks every other field, so built or refused are not read.
            if (killed)
                return new ConnectionTestVerdict(false,
                    $"failed: the host was killed{Paren(message)}", why, null);

            if (!rigBuilt)
            {
                // A rig the test could not build is not a statement about its plug-in.
                var act = why != null && why.StartsWith("The test rig could not be built: ", StringComparison.Ordinal)
                    ? why.Substring("The test rig could not be built: ".Length)
                    : why;
                return new ConnectionTestVerdict(false,
                    $"not run: the test members could not be built{Paren(act)}", act, null);
            }

            if (built)
            {
                if (refusedOutcome)
                    return new ConnectionTestVerdict(false, "built, expected refused", null, null);

                // Expected texts may appear in any note or in the message, joined with spaces.
                var missing = Missing(expectMessage, string.Join(" ",
                    (notes ?? Array.Empty<string>()).Append(message ?? string.Empty)));
                if (missing != null)
                    return new ConnectionTestVerdict(false,
                        $"built, but the notes do not say {Quoted(missing)}", null, missing);
                return new ConnectionTestVerdict(true, "built as expected", null, null);
            }

            // Only an explicit false counts as an error; null is read as a refusal.
            if (refused == false)
                return new ConnectionTestVerdict(false,
                    (refusedOutcome
                        ? "failed with an error, expected refused"
                        : "failed with an error, expected built") + Paren(why),
                    why, null);

            if (!refusedOutcome)
                return new ConnectionTestVerdict(false,
                    $"refused, expected built{Paren(why)}", why, null);

            // The expected texts are matched against the full cleaned reason, not the
            // 300-character cut.
            var expectedMiss = Missing(expectMessage,
                CleanReason(reason, message, pluginName) ?? message ?? string.Empty);
            if (expectedMiss != null)
                return new ConnectionTestVerdict(false,
                    $"refused, but not for the expected reason: it does not say {Quoted(expectedMiss)}{Paren(why)}",
                    why, expectedMiss);

            return new ConnectionTestVerdict(true, $"refused as expected{Paren(why)}", why, null);
        }

        /// <summary>The outcome word for a record, read over the same two things as <see cref="Judge"/>.</summary>
        public static string OutcomeOf(bool passed, bool built, string expect, string message)
        {
            var refusedOutcome = string.Equals(expect, "refused", StringComparison.Ordinal);
            if (built)
                return refusedOutcome ? "built, expected refused"
                    : passed ? "built as expected" : "built, but failed";

            // A record that did not build is worded as a refusal.
            var why = ReasonOf(null, message, null);
            // For an expected build, a missing build is a failure whatever passed says.
            if (!refusedOutcome) return "refused, expected built" + Paren(why);
            return (passed ? "refused as expected" : "not refused as expected") + Paren(why);
        }

        /// <summary>
        /// What the plug-in said when it failed, cleaned and cut to 300 characters.
        /// </summary>
        public static string ReasonOf(string reason, string message, string pluginName)
        {
            var clean = CleanReason(reason, message, pluginName);
            // A reason of 301 characters or more becomes 297 characters plus "...", exactly 300.
            return clean != null && clean.Length > 300 ? clean.Substring(0, 297) + "..." : clean;
        }

        /// <summary>The plug-in's own sentence, presented as it would read in a tool result.</summary>
        public static string CleanReason(string reason, string message, string pluginName)
        {
            var raw = !string.IsNullOrWhiteSpace(reason) ? reason : message;
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();

            // The record opens with who failed, which the bench has as the plug-in it named.
            var split = raw.IndexOf(" failed: ", StringComparison.Ordinal);
            // The prefix is cut only when it is short, under 60 characters, and names this plug-in
            // when one is given, so a " failed: " deep in the text survives.
            if (split > 0 && (pluginName == null || raw.StartsWith(pluginName, StringComparison.Ordinal))
                && split < 60)
                raw = raw.Substring(split + " failed: ".Length);

            // Runs before the line split, since the pattern is anchored to the end of the whole
            // text.
            raw = Deleted.Replace(raw, string.Empty);

            // The message may carry a stack trace; only the lines before it are kept.
            var lines = new List<string>();
            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = line.Trim();
                // Everything from the first stack-frame line on is dropped, including lines after
                // it.
                if (t.StartsWith("at ", StringComparison.Ordinal)
                    || t.StartsWith("--- End of", StringComparison.Ordinal)) break;
                lines.Add(t);
            }
            // Can return an empty string when the first line is a stack frame.
            return string.Join(" ", lines).Trim();
        }

        /// <summary>
        /// What the record does not say, naming the texts that were wanted and absent.
        /// </summary>
        public static List<string> Missing(IReadOnlyList<string> expected, string text)
        {
            // No expected texts means nothing can be missing; null, not an empty list, says so.
            if (expected == null || expected.Count <= 0) return null;
            // Blank expectations are skipped, and matching ignores case and surrounding spaces.
            var missing = expected
                .Where(e => !string.IsNullOrWhiteSpace(e) && text.IndexOf(e.Trim(), StringComparison.OrdinalIgnoreCase) < 0)
                .ToList();
            return missing.Count == 0 ? null : missing;
        }

        // The host's note of what it deleted, which is not part of the reason.
        private static readonly Regex Deleted = new Regex(
            @"\s*\(\d+ objects? made before the failure (?:was|were) deleted\.\)\s*$",
            RegexOptions.CultureInvariant);

        private static string Paren(string text) =>
            string.IsNullOrWhiteSpace(text) ? string.Empty : " (" + text + ")";

        private static string Quoted(List<string> texts) =>
            string.Join(" and ", texts.Select(t => "'" + t + "'"));
    }
}
