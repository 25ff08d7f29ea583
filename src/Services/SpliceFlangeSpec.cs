namespace TeklaMcpServer.Services;

using System.Collections.Generic;
using TeklaMcpServer.Models;

/// <summary>
/// Strongly-typed parameter block for a single splice flange.
/// </summary>
public sealed record SpliceFlangeSpec(
    double Thickness,
    double Length,
    double? Width,
    double InnerThickness,
    double? InnerWidth,
    double? InnerLength,
    IReadOnlyList<double> RowsFirst,
    IReadOnlyList<double> RowsSecond,
    IReadOnlyList<double> Lines,
    double Size,
    string Standard,
    BoltOptionsDto BoltOptions,
    bool Top,
    bool Bottom)
{
    /// <summary>Whether the inner-flange pair is requested.</summary>
    public bool HasInner => InnerThickness > 0;
}
