using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What deleting a phase must do, or the reason it must do nothing. The rule is plain arithmetic
    /// over the phases and the counts of what a phase holds, so it can be driven without a running host.
    /// </summary>
    public sealed record PhaseDeletePlan(string? Refusal, int PartsToMove, string Summary);

    /// <summary>
    /// Refusals carry a message and no summary; a plan that may proceed has a null Refusal and a
    /// summary of the steps.
    /// </summary>
    public static class PhaseDeleteDecision
    {
        /// <summary>
        /// Decides a delete when the only objects to account for are the phase's parts.
        /// </summary>
        public static PhaseDeletePlan Decide(IReadOnlyList<PhaseDto> phases, int number, int? moveTo,
                                             int partsInPhase) =>
            Plan(phases, number, moveTo, partsInPhase, new Dictionary<string, int>());

        /// <summary>
        /// others maps a kind name to how many of that kind the phase holds; counts of zero or less
        /// add nothing to the description.
        /// </summary>
        public static PhaseDeletePlan Plan(IReadOnlyList<PhaseDto> phases, int number, int? moveTo,
                                           int partsInPhase, IReadOnlyDictionary<string, int> others)
        {
            // Other kinds count toward the total the same as parts, so a phase with no parts but
            // other objects still needs a destination.
            var held = others.Values.Sum();
            var holds = partsInPhase + held;
            var description = Holds(partsInPhase, others);
            var phase = phases.FirstOrDefault(p => p.Number == number);
            if (phase is null)
            {
                // Refuse rather than delete a number that names nothing.
                return new PhaseDeletePlan(
                    $"Phase {number} does not exist (existing: {string.Join(", ", phases.Select(p => $"{p.Number} {p.Name}"))}). Nothing was deleted.",
                    0, string.Empty);
            }
            var label = $"phase {phase.Number} '{phase.Name}'";
            if (phase.IsCurrent)
            {
                // With no other phase, Min over the default 0 yields 0, and the setCurrent hint is
                // then left out of the message.
                var other = phases.Where(p => p.Number != number).Select(p => p.Number).DefaultIfEmpty(0).Min();
                // The count of parts is returned even on refusal so the caller can report what the
                // phase holds.
                return new PhaseDeletePlan(
                    $"Tekla does not delete the current phase, and {label} is the current one. Make another phase current first (action=setCurrent{(other > 0 ? $", for example number={other}" : string.Empty)}), then delete this one. Nothing was deleted.",
                    partsInPhase, string.Empty);
            }
            PhaseDto? target = null;
            if (moveTo is int destination)
            {
                target = phases.FirstOrDefault(p => p.Number == destination);
                if (target is null)
                {
                    return new PhaseDeletePlan(
                        $"moveTo phase {destination} does not exist (existing: {string.Join(", ", phases.Select(p => $"{p.Number} {p.Name}"))}). Nothing was deleted.",
                        partsInPhase, string.Empty);
                }
            }
            // Something to move with nowhere to move it to is refused.
            if (holds > 0 && target is null)
                return new PhaseDeletePlan(Capital(label) + " holds " + description + ", and Tekla refuses to delete a phase with objects attached. Give moveTo (a phase number) to move them to another phase first (obdedor_list_phases lists the phases), or move them with obdedor_set_phase. Nothing was deleted.",
                                           holds, string.Empty);
            // Reaching here with holds > 0 means a destination was found above, so target is not
            // null.
            var summary = holds > 0
                ? $"move its {description} to phase {target!.Number} '{target.Name}', then delete {label}"
                : $"delete {label} (it holds no parts{(target is null ? string.Empty : "; moveTo has nothing to move")})";
            return new PhaseDeletePlan(null, holds, summary);
        }

        /// <summary>
        /// The phase's population spelled out: the parts, then each other kind of object it holds.
        /// </summary>
        public static string Holds(int parts, IReadOnlyDictionary<string, int> others)
        {
            var phrases = new List<string>();
            // Nothing found at all still says "part(s)".
            if (parts > 0 || others.Values.All(v => v <= 0)) phrases.Add($"{parts} part(s)");
            phrases.AddRange(others.Where(kv => kv.Value > 0).Select(kv => $"{kv.Value} {kv.Key}"));
            // A single phrase stands alone; two or more are joined with commas and a final "and",
            // e.g. "3 part(s), 2 bolts and 1 welds".
            return phrases.Count == 1
                ? phrases[0]
                : string.Join(", ", phrases.Take(phrases.Count - 1)) + " and " + phrases[phrases.Count - 1];
        }

        /// <summary>
        /// What one move attempt reached, as names keyed by their kind, in the order given.
        /// Only the targets from <paramref name="from"/> up to <paramref name="next"/> are reported,
        /// at most <paramref name="cap"/> of them.
        /// </summary>
        public static Dictionary<string, List<string>> MovedByKind(IReadOnlyList<KeyValuePair<string, string>> targets,
                                                                   int from, int next, int cap) =>
            MovedByKind(targets, from, next, cap, null);

        /// <summary>
        /// <paramref name="failed"/> are the references that could not be moved; they are left out.
        /// </summary>
        public static Dictionary<string, List<string>> MovedByKind(IReadOnlyList<KeyValuePair<string, string>> targets,
                                                                   int from, int next, int cap,
                                                                   ICollection<string>? failed)
        {
            var byKind = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var reported = 0;
            // The range is clamped to the list, and reported counts only names added, so skipped
            // failures do not use up the cap.
            for (var i = Math.Max(0, from); i < Math.Min(next, targets.Count) && reported < cap; i++)
            {
                // A failed reference is skipped, so a kind whose every target failed gets no entry
                // at all.
                if (failed is not null && failed.Contains(targets[i].Value)) continue;
                if (!byKind.TryGetValue(targets[i].Key, out var names)) byKind[targets[i].Key] = names = new List<string>();
                names.Add(targets[i].Value);
                reported++;
            }
            return byKind;
        }

        /// <summary>
        /// Only the first cap failures are spelled out; with 7 failures and cap 5 the text ends ";
        /// and 2 more".
        /// </summary>
        public static string NotMovedText(int number, int moveTo, int total, IReadOnlyList<string> failures, int cap) =>
            $"{failures.Count} of {total} object(s) could not be moved to phase {moveTo}: " +
            string.Join("; ", failures.Take(cap)) +
            (failures.Count > cap ? $"; and {failures.Count - cap} more" : string.Empty) +
            $". Phase {number} was NOT deleted.";

        /// <summary>
        /// An empty string is returned as it is, since there is no first character to raise.
        /// </summary>
        private static string Capital(string text) =>
            text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
