using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// Count-only summary of the open model for a learn scan.
/// </summary>
internal sealed record LearnCounts(
    string Model,
    string ModelFolder,
    int Parts,
    int BoltGroups,
    int Welds,
    int Components,
    IReadOnlyList<LearnPhaseInfo> Phases,
    int SelectionParts,
    IReadOnlyList<string> Filters,
    int? MaxParts,
    int? TimeBudgetSeconds,
    double? EstimateSeconds);

/// <summary>
/// The result of a completed learn scan.
/// </summary>
internal sealed record LearnScanSummary(
    string Model,
    string Scope,
    int PartsScanned,
    double DurationSeconds,
    bool Truncated,
    IReadOnlyList<string> SectionsSkipped,
    IReadOnlyList<string> Summary,
    IReadOnlyList<System.Collections.Generic.KeyValuePair<string, int>> FindingCounts,
    string ProfileFile,
    string LibraryFile,
    int? DrawingsTotal = null,
    IReadOnlyList<string> Notes = null)
{
    /// <summary>A drawing learn reports its total of drawings; a design scan leaves it null.</summary>
    public bool Drawings => DrawingsTotal is not null;
}

/// <summary>
/// The full outcome of a learn-scan invocation.
/// </summary>
internal sealed record LearnOutcome(
    LearnOutcomeKind Kind,
    string Message,
    int ExitCode,
    LearnCounts Counts = null,
    LearnScanSummary Scan = null,
    string StderrTail = null)
{
    /// <summary>
    /// Set with an init accessor instead of a constructor parameter, so existing positional
    /// constructions of the record still compile; stays null unless a caller assigns it.
    /// </summary>
    public int? RefusedParts { get; init; }
}
