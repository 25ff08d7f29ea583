/*
 * Immutable records that carry vectors, axis frames, profile sizes, end distances and bolt rows as
 * plain data for JSON serialization.
 */
namespace TeklaMcpServer.Models;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record VectorDto(
    double X,
    double Y,
    double Z)
{
    /// <summary>
    /// Any JSON properties that match no member are gathered here on deserialization instead of
    /// being dropped, and are written back out as top-level properties on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

public sealed record MemberFrameAxesDto(
    VectorDto Along,
    VectorDto Up,
    VectorDto Side);

public sealed record ProfileDimensionsDto(
    string? ProfileType,
    double? Height,
    double? Width,
    double? FlangeThickness,
    double? WebThickness,
    double? RootRadius,
    double MeasuredHeight,
    double MeasuredWidth,
    string Source);

public sealed record NearEndDto(
    string Part,
    string End,
    double Distance,
    double OtherEndDistance,
    string Message);

public sealed record PlannedBoltRowDto(
    int Row,
    double FromPlateTop,
    double Up,
    string Relative);
