using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>The <c>options.table.bolts</c> wire object of <c>cap_plate</c>.</summary>
/// <param name="Rows">Grid rows (<c>Row1..RowN</c> distances).</param>
/// <param name="Columns">Grid columns (<c>Col1..ColN</c> distances).</param>
/// <param name="PitchAlong">Pitch along the flange (<c>Bolt.Pitch1..4</c>, mm).</param>
/// <param name="PitchAcross">Pitch across the flange (<c>Bolt.Pitch5..8</c>, mm).</param>
/// <param name="Size">Bolt diameter; <c>null</c> leaves the catalog value.</param>
/// <param name="Standard">Bolt standard name; <c>null</c> leaves it.</param>
/// <param name="OffsetAlong">Offset along the flange from the cap edge.</param>
/// <param name="OffsetAcross">Offset across the flange from the cap edge.</param>
/// <param name="Type">Bolt type name; <c>null</c> leaves it.</param>
/// <param name="BoltOptions">Same-key rich options; absent keys leave the property.</param>
public sealed record CapPlateBoltsDto(
    int Rows = 2,
    int Columns = 2,
    double PitchAlong = 0,
    double PitchAcross = 0,
    double? Size = null,
    string? Standard = null,
    double OffsetAlong = 0,
    double OffsetAcross = 0,
    string? Type = null,
    BoltOptionsDto? BoltOptions = null)
{
    /// <summary>Unknown keys captured during deserialization.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}

/// <summary>The <c>options.table.bearingPlate</c> wire object.</summary>
/// <param name="Thickness">Plate thickness (mm).</param>
/// <param name="Length">Extent along the flange; <c>null</c> keeps the catalog value.</param>
/// <param name="Width">Extent across the flange; <c>null</c> keeps the catalog value.</param>
/// <param name="Material">Plate material; <c>null</c> keeps the steel material.</param>
/// <param name="WeldSize">Plate-to-cap weld size; <c>null</c> keeps the default.</param>
public sealed record CapPlateBearingPlateDto(
    double Thickness = 0,
    double? Length = null,
    double? Width = null,
    string? Material = null,
    double? WeldSize = null)
{
    /// <summary>Unknown keys captured during deserialization.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
}
