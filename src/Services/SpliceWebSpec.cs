namespace TeklaMcpServer.Services;

using System.Collections.Generic;
using TeklaMcpServer.Models;

/// <summary>
/// Strongly-typed parameter block for a single splice web plate.
/// </summary>
public sealed record SpliceWebSpec(
    double Thickness,
    double Length,
    double? Height,
    IReadOnlyList<double> Rows,
    string RowsFrom,
    IReadOnlyList<double> ColumnsFirst,
    IReadOnlyList<double> ColumnsSecond,
    double Size,
    string Standard,
    BoltOptionsDto BoltOptions,
    bool BothSides);
