using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// Aggregated takeoff response — sums of weight, length, area, volume per
/// bucket (group).
/// </summary>
public sealed record QuantityTakeoffDto(
    string ScopeNotice,
    IReadOnlyList<QuantityGroupDto> Groups,
    int TotalGroups,
    bool TruncatedGroups,
    int ObjectsScanned,
    bool Truncated,
    string? TruncatedReason,
    int TotalCount,
    double TotalWeight,
    double TotalLength,
    double TotalArea,
    double TotalVolume,
    int PartsWithMissingProperties = 0,
    string? MissingPropertiesNote = null,
    IReadOnlyList<string>? Notes = null);
