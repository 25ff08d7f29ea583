using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of a Tekla.Compare run between two saved models.
/// <para>
/// The compare findings are reported verbatim, exactly as the compare engine produces them:
/// elements added, removed or changed between the two models. The result has <b>no</b> editorial
/// summary field – interpreting the findings is left to the caller.
/// </para>
/// <para>
/// Status is one of skipped, ok, missing, error or truncated,
/// identical is true|false|null. MarksA and MarksB carry the begin and end model mark snapshots when
/// the tool asked the engine to produce them.
/// </para>
/// </summary>
/// <param name="Status">skipped, ok, missing, error or truncated.</param>
/// <param name="Message">Human readable status message.</param>
/// <param name="Identical">true, false or null when undetermined (skipped, error or truncated).</param>
/// <param name="Differences">The reported differences.</param>
/// <param name="TotalDifferences">Total number of differences reported, even when the list is truncated.</param>
/// <param name="Truncated">Whether the report was truncated.</param>
/// <param name="TruncatedReason">Why the report was truncated, else empty.</param>
/// <param name="ReadErrors">Per-version read problems that did not stop the compare (for example a CIS/2 read problem), else null.</param>
/// <param name="NumberingNote">
/// Human readable note that the cross-model difference report is the only place where numbering
/// synchronisation is reported.
/// </param>
/// <param name="MarksA">Begin model mark snapshot { markKey -> markNumber } when the caller asked to compare marks via compareMarks, else null.</param>
/// <param name="MarksB">End model mark snapshot { markKey -> markNumber } when the caller asked to compare marks via compareMarks, else null.</param>
public sealed record CompareResultDto(
    string Status,
    string Message,
    bool? Identical,
    IReadOnlyList<CompareDiffDto> Differences,
    int TotalDifferences,
    bool Truncated,
    string TruncatedReason,
    IReadOnlyList<string>? ReadErrors = null,
    string? NumberingNote = null,
    IReadOnlyDictionary<string, string>? MarksA = null,
    IReadOnlyDictionary<string, string>? MarksB = null);
