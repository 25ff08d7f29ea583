using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Folds a model audit's repeats into listed patterns as they are found rather than after the
/// fact: a model whose checks found tens of thousands of findings otherwise spent minutes copying
/// them into the response. Every group's key, counts and first few ids are kept; only the final
/// rows a group does not show are decided here.
/// </summary>
internal sealed class FindingPatterns
{
    /// <summary>
    /// The listed rows a group keeps of itself, the rest counted and noted. Goes out on the wire with
    /// the patterns, hence public.
    /// </summary>
    public const int Examples = 3;

    /// <summary>The ids a pattern keeps for a starting point, capped so a runaway group stays small.</summary>
    public const int ExampleIdsKept = 10;

    /// <summary>
    /// Ordinal keys: two wordings that differ only in case stay separate patterns.
    /// </summary>
    private readonly Dictionary<string, Pattern> _patterns = new(StringComparer.Ordinal);
    /// <summary>
    /// The keys in first-seen order, so Count and TakeRows walk patterns in a stable order; the
    /// dictionary gives no such order.
    /// </summary>
    private readonly List<string> _order = [];

    /// <summary>How many findings went to a pattern instead of becoming a row here.</summary>
    public int Folded { get; private set; }

    /// <summary>Whether <see cref="TakeRows"/> has been called yet.</summary>
    public bool RowsGiven { get; private set; }

    /// <summary>
    /// Counts a finding into its pattern (creating it from the first of its wording).
    /// </summary>
    /// <param name="key">The wording's key.</param>
    /// <param name="text">The wording, kept once.</param>
    /// <param name="problem">The finding's problem text, shared by the pattern.</param>
    /// <param name="exampleId">The finding's numbered reference, if it has one.</param>
    /// <returns>Whether the finding should also become its own row (the first <see cref="Examples"/> of its pattern).</returns>
    public bool Add(string key, string text, string problem, int? exampleId)
    {
        // The first finding of a key fixes the pattern's text and problem; later findings with the
        // same key never replace them.
        if (!_patterns.TryGetValue(key, out var pattern))
        {
            _patterns[key] = pattern = new Pattern(text, problem);
            _order.Add(key);
        }
        pattern.Count++;
        // Ids stop being kept at ExampleIdsKept, but Count keeps growing, so a pattern's id list
        // can hold far fewer ids than its count.
        if (exampleId is { } id && pattern.Ids.Count < ExampleIdsKept)
        {
            pattern.Ids.Add(id);
        }

        // The first Examples findings of each key (3 by default) become rows of their own; from
        // the fourth on they are only counted in Folded.
        if (pattern.Count <= Examples)
        {
            return true;
        }
        Folded++;
        return false;
    }

    /// <summary>The number of patterns so far that have more findings than are listed.</summary>
    public int Count => _order.Count(k => _patterns[k].Count > Examples);

    /// <summary>
    /// The note a check's detail carries while its findings are still arriving (only once any have
    /// been folded: a model's small checks never hit a pattern and carry no note).
    /// </summary>
    public string? RunningNote() => Folded == 0
        ? null
        : string.Format(CultureInfo.InvariantCulture,
            "So far {0:N0} finding(s) of {1} repeated pattern(s) are only counted (the first {2} of each are listed); one row per pattern follows when the check completes.",
            Folded, Count, Examples);

    /// <summary>
    /// Hands over the pattern rows (one per pattern with more than <see cref="Examples"/> findings),
    /// once, after the check's last finding; later calls are empty.
    /// </summary>
    public List<ModelAuditFindingDto> TakeRows()
    {
        // A second call returns an empty list, so pattern rows can never be emitted twice for the
        // same check.
        if (RowsGiven)
        {
            return [];
        }
        RowsGiven = true;
        // Only groups that overflowed get a row, the largest first; for example, a pattern of 50
        // findings says 3 were listed and 47 only counted.
        return _order.Select(k => _patterns[k]).Where(p => p.Count > Examples)
            .OrderByDescending(p => p.Count)
            .Select(p => new ModelAuditFindingDto(string.Format(CultureInfo.InvariantCulture,
                    "PATTERN, {0:N0} findings: {1} (the first {2} are listed as rows; the other {3:N0} only counted here).",
                    p.Count, p.Text, Examples, p.Count - Examples), [], p.Problem)
            {
                PatternCount = p.Count,
                ExampleIds = [.. p.Ids]
            })
            .ToList();
    }

    /// <summary>
    /// Count and Ids are mutated in place by Add, which is why Pattern is a class held in the
    /// dictionary rather than a value copied out.
    /// </summary>
    private sealed class Pattern(string text, string problem)
    {
        public string Text { get; } = text;
        public string Problem { get; } = problem;
        public int Count { get; set; }
        public List<int> Ids { get; } = [];
    }
}
