using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Per-subtype cut-part counts, with a breakdown by operative profile.
    /// </summary>
    public sealed record CutPartsCountsDto(
        int Cuts,
        int Adds,
        int WeldPreps,
        int CutPlanes,
        int Fittings,
        IReadOnlyList<CutPartProfileCountDto> ByOperativeProfile);

    /// <summary>One sub-part of a selected object.</summary>
    public sealed record CutPartsPartDto(
        string? Guid,
        int? Id,
        string Name,
        CutPartsCountsDto Counts);

    /// <summary>
    /// The per-selected-object section of <see cref="CutPartsSummaryResultDto"/>.
    /// When <c>Parts</c> is non-null each entry holds the counts of one
    /// sub-part of the object.
    /// </summary>
    public sealed record CutPartsObjectDto(
        string? Guid,
        int? Id,
        string ModelObjectType,
        bool Success,
        string? Error,
        CutPartsCountsDto Counts,
        IReadOnlyList<CutPartsPartDto>? Parts,
        bool Truncated);

    /// <summary>
    /// Result of a cut-parts summary: the selected objects with their
    /// per-object counts, the whole-selection <c>Totals</c> and the
    /// identifiers that were not found.
    /// </summary>
    public sealed record CutPartsSummaryResultDto(
        IReadOnlyList<CutPartsObjectDto> Objects,
        CutPartsCountsDto Totals,
        IReadOnlyList<string> NotFound,
        bool Truncated);

    /// <summary>One field difference between two compared items: the field's path and its value on each side.</summary>
    public sealed record CompareDiffDto(string Path, string? ValueA, string? ValueB);
}
