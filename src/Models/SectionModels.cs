using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Wire-shape input for a vector in input (drawing) coordinate space. Fields
/// are nullable so the caller can omit any axis; <see cref="SectionDefinitionBuilder.BuildDirection"/>
/// substitutes zero for omitted components before normalisation. Zero-magnitude
/// vectors are rejected at the boundary so a section never inherits a degenerate
/// normal. The <see cref="UnknownKeys"/> extension is what keeps typos like
/// <c>"x": 1.0</c> (lowercase) loud instead of silently ignored.
/// </summary>
public sealed record DirectionInputDto(double? X = null, double? Y = null, double? Z = null)
{
    /// <summary>
    /// System.Text.Json collects every property that matches no declared member into this map, so a
    /// misspelled or wrongly cased key lands here instead of vanishing. It stays null when the
    /// payload has no extra keys, so callers must check for null before treating it as empty.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Wire-shape input for a section plane. <see cref="Origin"/> is in input
/// coordinates (and optionally in a specific view), <see cref="Normal"/> is the
/// direction the plane faces; the implied <c>U</c> / <c>V</c> axes are derived
/// by <see cref="SectionDefinitionBuilder"/>.
/// </summary>
public sealed record SectionPlaneInputDto(LocationDto? Origin = null, DirectionInputDto? Normal = null)
{
    /// <summary>
    /// Extra keys land here only for the plane object itself. Keys misspelled inside origin or
    /// normal are caught by those nested types, so the two levels report unknown fields
    /// independently and a checker must walk both to surface every stray key.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>
/// Wire-shape for the resolved plane the section was computed at. The
/// <see cref="U"/> / <see cref="V"/> / <see cref="Normal"/> vectors are unit
/// length and orthonormal. <see cref="Selector"/> describes the strategy used
/// to derive them (prompt, view-plane, plane, explicit) so consumers can tell
/// at a glance whether the result followed a contextual fallback.
/// </summary>
public sealed record SectionPlaneDto(
    string Selector,
    PointDto Origin,
    VectorDto U,
    VectorDto V,
    VectorDto Normal);

/// <summary>
/// Wire-shape for one polygon-region result. <see cref="Perimeter"/> is the
/// overall boundary perimeter when <see cref="Role"/> is <c>outer</c>, or the
/// summed per-loop perimeter (outer + holes) for the <c>all</c> role.
/// <c>UMin</c> / <c>UMax</c> / <c>VMin</c> / <c>VMax</c> bound the in-plane
/// bounding box of every emitted point.
/// When the caller asks for the full point array, <see cref="Points"/> carries
/// one <c>[u, v, bulge, faceText, geometryPointIndex]</c> row per emitted
/// reported point; <c>geometryPointIndex</c> is the zero-based index into
/// <c>PolylinePoints</c> that sourced this row, or <c>-1</c> for synthetic
/// corners (e.g. the bottom-left corner of an Ellipse ring). Otherwise
/// <see cref="Points"/> is omitted from the wire shape.
/// </summary>
public sealed record SectionPolygonDto(
    string Role,
    int Region,
    double Area,
    double Perimeter,
    double UMin,
    double UMax,
    double VMin,
    double VMax,
    int PointCount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<double[]>? Points);
