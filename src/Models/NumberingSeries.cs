using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    // Output shapes for the numbering-series health check. These carry plain
    // data that survives the MCP JSON boundary.

    // One numbering series reconstructed from the drawing marks.
    public sealed record NumberingSeriesRowDto(
        string Kind,
        string Prefix,
        int    StartNumber,
        int    Objects,
        int    Numbered,
        int    Unnumbered,
        int    Modified,
        int    Numbers,
        int?   Lowest,
        int?   Highest,
        int    Missing,
        IReadOnlyList<int> MissingNumbers,
        bool   StartsLate);

    // Two series of one kind that share numbers, with the marks involved.
    public sealed record NumberingSeriesOverlapDto(
        string Kind,
        string SeriesA,
        string SeriesB,
        string Type,
        int?   From,
        int?   To,
        IReadOnlyList<string> Marks);

    /// <summary>
    /// Top-level result of one numbering-series check, returned to the assistant tool as JSON.
    /// MarksNote is the only optional member and defaults to null, so callers may omit it.
    /// System.Text.Json still writes it as null unless configured to ignore nulls. LateSeries holds
    /// NumberingSeriesGapDto entries, not full series rows.
    /// </summary>
    public sealed record NumberingSeriesResultDto(
        string Action,
        int    Objects,
        int    SeriesCount,
        IReadOnlyList<NumberingSeriesRowDto> Series,
        IReadOnlyList<NumberingSeriesOverlapDto> Overlaps,
        IReadOnlyList<NumberingSeriesGapDto> LateSeries,
        string Message,
        string? MarksNote = null);
}
