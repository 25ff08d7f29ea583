using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Describes a radial (polar) grid: its origin, the raw coordinate and label
    /// strings, and optionally the parsed centre, concentric arcs, radial spokes
    /// and levels.
    /// </summary>
    /// <param name="Guid">Grid GUID.</param>
    /// <param name="Origin">Grid origin.</param>
    /// <param name="RadialCoordinates">Radial coordinates string.</param>
    /// <param name="AngularCoordinates">Angular coordinates string.</param>
    /// <param name="CoordinateZ">Z coordinates string.</param>
    /// <param name="RadialLabels">Radial labels string.</param>
    /// <param name="AngularLabels">Angular labels string.</param>
    /// <param name="LabelZ">Z labels string.</param>
    /// <param name="Resolvable">Whether the grid could be resolved.</param>
    /// <param name="Centre">Polar centre.</param>
    /// <param name="Arcs">Concentric rings.</param>
    /// <param name="RadialLines">Radial spokes.</param>
    /// <param name="Levels">Level lines.</param>
    /// <param name="Notes">Informational notes.</param>
    public sealed record RadialGridDto(
        string Guid,
        PointDto Origin,
        string RadialCoordinates,
        string AngularCoordinates,
        string CoordinateZ,
        string RadialLabels,
        string AngularLabels,
        string LabelZ,
        bool Resolvable,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PointDto? Centre = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RadialArcDto>? Arcs = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RadialLineDto>? RadialLines = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<GridLineDto>? Levels = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Notes = null);

    /// <summary>
    /// One concentric ring.
    /// </summary>
    /// <param name="Label">Ring label.</param>
    /// <param name="Radius">Ring radius.</param>
    /// <param name="StartAngleDegrees">Start angle in degrees.</param>
    /// <param name="SweepDegrees">Sweep in degrees.</param>
    public sealed record RadialArcDto(
        string Label,
        double Radius,
        double StartAngleDegrees,
        double SweepDegrees);

    /// <summary>
    /// One radial spoke.
    /// </summary>
    /// <param name="Label">Spoke label.</param>
    /// <param name="AngleDegrees">Angle in degrees, or null when no angle is available.</param>
    /// <param name="ThroughCentre">True when the spoke passes through the centre.</param>
    public sealed record RadialLineDto(
        string Label,
        double? AngleDegrees,
        bool ThroughCentre);
}
