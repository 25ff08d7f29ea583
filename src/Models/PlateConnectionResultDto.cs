using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
/// A freshly created Tekla part referenced back to the caller.
/// </summary>
public sealed record PlateConnectionPlateResultDto(
    string Name,
    string Profile,
    string Material,
    string Anchor,
    string Description,
    IReadOnlyList<PointDto> Points,
    string Guid,
    string? FacePlanes = null);

/// <summary>
/// A freshly created Tekla bolt array referenced back to the caller.
/// </summary>
public sealed record PlateConnectionBoltResultDto(
    string Name,
    IReadOnlyList<string> Through,
    string Standard,
    double Size,
    string Type,
    IReadOnlyList<PlannedBoltRowDto> Rows,
    IReadOnlyList<double> Columns,
    string Description,
    string Guid);

/// <summary>
/// A freshly created Tekla weld referenced back to the caller.
/// </summary>
public sealed record PlateConnectionWeldResultDto(
    string Main,
    string Secondary,
    string Type,
    double Size,
    bool Shop,
    string Contact,
    string Guid);
