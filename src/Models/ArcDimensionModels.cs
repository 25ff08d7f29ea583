using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Optional 2D direction vector for a dimension, in the same x/y space as
/// the vertex point. Keys not bound to a property are kept in
/// <see cref="UnknownKeys"/>.
/// </summary>
public sealed record DimensionDirectionDto(
    [property: Description("Direction x component (same space as the vertex point).")]
    double? X = null,
    [property: Description("Direction y component (same space as the vertex point).")]
    double? Y = null)
{
    /// <summary>
    /// System.Text.Json puts every JSON property that matches no declared member into this
    /// dictionary on read and writes them back out on serialize. Misspelled or extra keys, such as
    /// a "z" component, therefore land here instead of being silently dropped. The dictionary stays
    /// null when every key was recognised.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Read-back of a single dimension point: its source, host view and sheet
/// coordinates, and recorded depth.
/// </summary>
public sealed record DimensionPointResultDto(
    string Source,
    DrawingSpacePointDto View,
    DrawingSpacePointDto Sheet,
    double DepthMm);

/// <summary>
/// Result row for one arc dimension authoring request.
/// </summary>
public sealed record ArcDimensionRowDto(
    string Type,
    int? Id,
    bool Created,
    string? Error,
    bool? Tagged,
    string? TagError,
    double? DistanceReadBackPaperMm,
    bool? DistanceHonoured,
    IReadOnlyList<DrawingSpacePointDto>? ReadBackPoints,
    bool? PointsMatch,
    int? DimensionPointCount,
    double? ReadBackValue,
    string? ReadBackValueNote);
