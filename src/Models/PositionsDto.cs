using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// A single numbering series: a prefix and a start number.
/// </summary>
public sealed record NumberingSeriesDto(string Prefix, int StartNumber);

/// <summary>Per-model-object row in `set_numbering_and_phase` / `get_numbering_and_phase`.</summary>
public sealed record NumberingAndPhaseObjectDto(
    string? Guid,
    int? Id,
    string? ModelObjectType,
    bool Success,
    string? Error,
    string? PositionMark,
    NumberingSeriesDto? PartNumber,
    NumberingSeriesDto? AssemblyNumber,
    int? PhaseNumber,
    string? PhaseName
);

/// <summary>
/// Wrapper returned by `set_numbering_and_phase` / `get_numbering_and_phase`; `Truncated = true` flags overflow.
/// </summary>
public sealed record NumberingAndPhaseResultDto(
    IReadOnlyList<NumberingAndPhaseObjectDto> Objects,
    IReadOnlyList<string> NotFound,
    bool Truncated
);
