namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Description-only structural entity: a base plate stiffener given by its position, side,
/// thickness, height, width, chamfer and offset. Unrecognised keys are kept in UnknownKeys.
/// </summary>
public sealed record BasePlateStiffenerDto(
    string Position,
    string? Side = null,
    double Thickness = 0,
    double Height = 0,
    double Width = 0,
    double Chamfer = 0,
    double Offset = 0)
{
    /// <summary>
    /// System.Text.Json fills this with every JSON property that matches no constructor parameter,
    /// and writes them back out on serialisation, so unknown input round-trips. It stays null when
    /// there are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Description-only structural entity: one rod position in the anchor-rod grid, given by row,
/// column, Along/Across offsets, an optional Point, EdgeAlong/EdgeAcross, ClearanceToColumn
/// and Relative.
/// </summary>
public sealed record BasePlateRodDto(
    int Row,
    int Column,
    double Along,
    double Across,
    PointDto? Point,
    double EdgeAlong,
    double EdgeAcross,
    double ClearanceToColumn,
    string? Relative);

/// <summary>
/// Along/Across offsets of a rod position. Unrecognised keys are kept in UnknownKeys.
/// </summary>
public sealed record BasePlateRodPositionDto(
    double Along = 0,
    double Across = 0)
{
    /// <summary>
    /// Same round-trip rule as the stiffener: extra keys beside Along and Across land here instead
    /// of being dropped, and are written back out unchanged.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}
