using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>Dimension entity parsed from a DXF drawing.</summary>
public sealed record DxfDimensionDto(
    int Index,
    string Kind,
    string Layer,
    [property: JsonConverter(typeof(DxfNumberJsonConverter))] double? Value,
    string ValueSource,
    string DisplayedText,
    string? TextOverride,
    DxfXYDto From,
    DxfXYDto To,
    DxfXYDto DimensionLine,
    DxfXYDto TextAt,
    [property: JsonConverter(typeof(DxfNumberJsonConverter))] double? Angle,
    string? Handle = null);
