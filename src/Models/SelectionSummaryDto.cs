using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Selection-side type-count response. <see cref="CountsByType"/> drives the
/// "what's selected" surface; <see cref="Sample"/> retains a limited number of
/// summaries for fast inspection.
/// </summary>
public sealed record SelectionSummaryDto(
    int TotalCount,
    IReadOnlyList<TypeCountDto> CountsByType,
    double TotalWeight,
    IReadOnlyList<ObjectSummaryDto> Sample,
    bool Truncated,
    string? TruncatedReason);
