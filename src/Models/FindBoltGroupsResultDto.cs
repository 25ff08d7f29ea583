using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of a <c>tekla_find_bolt_groups</c> call. Two modes:
/// <list type="bullet">
/// <item><description>"list" → grouped rows in <see cref="Rows"/>, paged by
/// <c>offset</c> and <c>limit</c>.</description></item>
/// <item><description>"summary" → aggregated <see cref="Histogram"/> buckets keyed by
/// the requested <c>histogram_by</c> dimension.</description></item>
/// </list>
/// </summary>
public sealed record FindBoltGroupsResultDto(
    string? Action,
    string? Scope,
    string? Criteria,
    int GroupsScanned,
    int Matched,
    int MatchedBolts,
    bool ScanComplete,
    string? ScanStoppedReason,
    int? TotalInScope,
    IReadOnlyList<string>? HistogramBy,
    IReadOnlyList<BoltHistogramBucketDto>? Histogram,
    string? HistogramText,
    int? TotalBuckets,
    IReadOnlyList<BoltSearchRowDto>? Rows,
    int? Offset,
    int? Limit,
    int? NextOffset,
    bool RowsTruncated,
    int? Selected,
    int SkippedObjects,
    IReadOnlyList<string>? Notes,
    long ElapsedMs,
    double GroupsPerSecond,
    string? Message);
