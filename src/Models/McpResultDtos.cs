namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using TeklaMcpServer.Learn;

/// <summary>
/// Result of the /learn_design slash command — the drawing-consistency
/// check.
/// </summary>
/// <param name="Success">False when the check did not complete.</param>
/// <param name="Message">Human readable status line returned to the agent.</param>
/// <param name="Model">Model name, or empty when none is open.</param>
/// <param name="Scope">Requested scope descriptor.</param>
/// <param name="PartsScanned">Model objects examined.</param>
/// <param name="DurationSeconds">Wall-clock time of the check.</param>
/// <param name="Truncated">True when the pass stopped early.</param>
/// <param name="TruncatedSection">Which section was cut short, else empty.</param>
/// <param name="SectionsRun">Sections that ran.</param>
/// <param name="SectionsSkipped">Sections that were skipped.</param>
/// <param name="ReadSeconds">Extraction timing per section.</param>
/// <param name="Summary">Chat-ready digest.</param>
/// <param name="FindingCounts">Finding count per category.</param>
/// <param name="Findings">Stored findings.</param>
/// <param name="FindingsTruncated">True when the stored-findings cap was hit.</param>
/// <param name="ProfileFile">Per-model profile path.</param>
/// <param name="LibraryFile">Shared project-library path.</param>
/// <param name="ProfileBytes">Size of the written per-model profile.</param>
/// <param name="Notes">Fallbacks / warnings.</param>
/// <param name="ScopeDetail">Description of what was scanned.</param>
/// <param name="LibraryPart">Part the run was driven from, if any.</param>
/// <param name="Pictures">The picture outputs the call produced, or null when none.</param>
public sealed record LearnDesignResultDto(
    bool Success,
    string Message,
    string Model,
    string Scope,
    int PartsScanned,
    double DurationSeconds,
    bool Truncated,
    string TruncatedSection,
    IReadOnlyList<string> SectionsRun,
    IReadOnlyList<string> SectionsSkipped,
    IReadOnlyDictionary<string, double> ReadSeconds,
    IReadOnlyList<string> Summary,
    IReadOnlyDictionary<string, int> FindingCounts,
    IReadOnlyList<ConsistencyFinding> Findings,
    bool FindingsTruncated,
    string ProfileFile,
    string LibraryFile,
    long? ProfileBytes,
    IReadOnlyList<string> Notes,
    ProfileScope ScopeDetail = null,
    string LibraryPart = null,
    IReadOnlyList<LearnPictureInfoDto> Pictures = null);

/// <summary>
/// One picture output of a <c>/learn_design</c> run.
/// </summary>
public sealed record LearnPictureInfoDto(
    string Kind,
    string Title,
    string Caption,
    int? Joints,
    string File,
    bool Sent);
