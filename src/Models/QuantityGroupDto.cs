using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// One bucket in the takeoff response. <see cref="GroupValues"/> holds the
/// per-attribute pivot coordinates when multi-attribute grouping was used
/// (e.g. <c>{"ADD_OPENING_ON_CUTTING": "yes", "CUTTING_STATUS": "done"}</c>).
/// </summary>
public sealed record QuantityGroupDto(
    string GroupKey,
    IReadOnlyDictionary<string, string> GroupValues,
    int Count,
    double TotalWeight,
    double TotalLength,
    double TotalArea,
    double TotalVolume);
