using System;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// The arithmetic behind the learn window's gates, kept free of interface code so
/// a test can read it back. Counts come from the read-only count the child process
/// makes; the estimate is rough and the model's own speed decides the real number.
/// </summary>
internal static class LearnScopeMath
{
    /// <summary>The parts the chosen scope holds, when the counts are known.</summary>
    public static int? PartsInScope(LearnCounts counts, LearnScopeChoice scope) => scope.Kind switch
    {
        LearnScopeKind.Whole => counts.Parts,
        LearnScopeKind.Selection => counts.SelectionParts,
        LearnScopeKind.Phases => counts.Phases.Where(p => scope.PhaseNumbers.Contains(p.Number)).Sum(p => p.Parts),
        _ => null,
    };

    /// <summary>
    /// A rough figure, in seconds, for reading this many parts, scaled from
    /// the whole-model estimate the count made.
    /// </summary>
    public static double? EstimateSeconds(LearnCounts counts, int? scopeParts)
    {
        if (counts.EstimateSeconds is not { } whole || scopeParts is not { } parts)
        {
            return null;
        }

        // The estimate is scaled by the share of parts, e.g. 600 s for 10,000 parts gives 150 s
        // for 2,500; with no parts counted the whole figure is used.
        return counts.Parts <= 0 ? whole : whole * parts / counts.Parts;
    }

    /// <summary>What the window says when the scope is over the part limit.</summary>
    public static string? OverLimitWarning(int? scopeParts, int maxParts)
        => scopeParts is { } parts && parts > maxParts
            ? "This scope holds " + parts.ToString("N0", CultureInfo.InvariantCulture) + " parts, more than the limit of " + maxParts.ToString("N0", CultureInfo.InvariantCulture)
                + ", so the scan would be refused. A very large model (a stadium) is learned in parts: one phase, a saved selection filter, a grid range, or the current selection, and each part saved under the same library name. Or raise the limit above, knowing that a larger scan holds Tekla longer."
            : null;

    /// <summary>What the window says when the estimate is longer than the time budget.</summary>
    public static string? OverBudgetWarning(double? estimateSeconds, int timeBudgetSeconds)
        => estimateSeconds is { } estimate && estimate > timeBudgetSeconds
            ? "The estimate (about " + Duration(estimate) + ") is longer than the time budget (" + timeBudgetSeconds.ToString(CultureInfo.InvariantCulture)
                + " s). The scan stops at the budget and keeps what it read, marked as cut short. Raise the budget or learn in parts."
            : null;

    /// <summary>Minutes and seconds, for the estimate line and the review summary.</summary>
    public static string Duration(double seconds)
        => seconds < 90
            ? Math.Max(1, Math.Round(seconds)).ToString("0", CultureInfo.InvariantCulture) + " s"
            : (seconds / 60).ToString("0.#", CultureInfo.InvariantCulture) + " min";
}
