using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <param name="Thickness">Flanged plate thickness in mm.</param>
/// <param name="Length">Flanged plate length in mm.</param>
/// <param name="Width">Flanged plate width in mm.</param>
/// <param name="Inner">Inner plates dimensions: Thickness, Length, Width.</param>
/// <param name="BoltRows">Y positions of bolt rows on the flange plate for outer row.</param>
/// <param name="BoltRowsSecond">Y positions of second bolt rows on the flange plate for inner row.</param>
/// <param name="Gauge">Distance in mm between bolt rows on the flange plate edge. If GaugeLines is not set, Gauge applies between all rows.</param>
/// <param name="GaugeLines">List of gauge distances between consecutive bolt rows (one per gap). Values can differ.</param>
/// <param name="Size">Bolt size (e.g., 20 for M20).</param>
/// <param name="Standard">Bolt standard (e.g., "HV", "A325").</param>
/// <param name="BoltOptions">Bolt options (BoltXFirst, BoltYFirst, Tolerance).</param>
/// <param name="BothFlanges">If true, creates flanged plates on both top and bottom.</param>
/// <param name="Flange">"top" or "bottom" — which flange to apply to (for mixed T/B usage).</param>
public sealed record SpliceFlangePlatesDto(
    double? Thickness = null,
    double? Length = null,
    double? Width = null,
    SpliceInnerPlatesDto? Inner = null,
    IReadOnlyList<double>? BoltRows = null,
    IReadOnlyList<double>? BoltRowsSecond = null,
    double? Gauge = null,
    IReadOnlyList<double>? GaugeLines = null,
    double? Size = null,
    string? Standard = null,
    BoltOptionsDto? BoltOptions = null,
    bool? BothFlanges = null,
    string? Flange = null)
{
    /// <summary>
    /// System.Text.Json puts every JSON key that matches no constructor parameter here instead of
    /// dropping it. The dictionary stays null when there are no such keys. This lets callers detect
    /// misspelled or unsupported fields rather than have them silently ignored.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
}

/// <param name="Thickness">Inner plate thickness in mm.</param>
/// <param name="Width">Inner plate width in mm (typically half of flanged plate width).</param>
/// <param name="Length">Inner plate length in mm.</param>
public sealed record SpliceInnerPlatesDto(
    double? Thickness = null,
    double? Width = null,
    double? Length = null)
{
    /// <summary>
    /// Same rule as the flange plate DTO: keys inside the nested "Inner" object that match no
    /// parameter land here. They are not merged into the parent's UnknownKeys, so both dictionaries
    /// must be checked to catch every stray field.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
}
