/*
 * Immutable positional records carry one composed plate-connection request: the top-level spec
 * groups plate, bolt-group and weld lists with an optional fitting and request flags.
 */
using System.Collections.Generic;
using TeklaMcpServer.Models;
namespace TeklaMcpServer.Services;

// Internal service records for the composed plate-connection tool.

internal sealed record BoltGroupItemSpec(
    string Name, IReadOnlyList<string> Through, string LayoutPlate,
    IReadOnlyList<double> Rows, double? Gauge, IReadOnlyList<double> Columns,
    double Size, string Standard, string Type, BoltOptionsDto? Options = null);

internal sealed record WeldItemSpec(
    string Main, string Secondary, double Size, string Type, string TypeName,
    bool Shop, bool BothSides);

/// <summary>
/// Distance is nullable, unlike Gap, so a fitting may omit it.
/// </summary>
internal sealed record FittingItemSpec(string To, double Gap, double? Distance);

/// <summary>
/// Sketch defaults to false so callers may leave it out; Fitting and PlateMaterial may be null.
/// </summary>
internal sealed record PlateConnectionSpec(
    string Primary, string Secondary,
    IReadOnlyList<PlateItemSpec> Plates,
    IReadOnlyList<BoltGroupItemSpec> Bolts,
    IReadOnlyList<WeldItemSpec> Welds,
    FittingItemSpec? Fitting, string? PlateMaterial, bool AllowExisting,
    bool Preview, bool Sketch = false);
