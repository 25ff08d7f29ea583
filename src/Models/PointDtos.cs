using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Catalog item rotation / bolt-orientation anchors: up (vector), leg, face, gauge, toes,
    /// toes_toward (vector), web_along and web_angle.
    /// Every member is optional; <c>UnknownKeys</c> stashes unknown top-level properties so validation
    /// can report them.
    /// </summary>
    public sealed record OrientInputDto(
        VectorDto? Up = null,
        string? Leg = null,
        string? Face = null,
        double? Gauge = null,
        string? Toes = null,
        VectorDto? ToesToward = null,
        string? WebAlong = null,
        double? WebAngle = null)
    {
        /// <summary>
        /// JsonExtensionData collects every property that matches no constructor parameter; it
        /// stays null when none are present, so validation should treat null as "no unknown keys".
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// Point offset record carrying <c>dx</c>, <c>dy</c>, <c>dz</c>. Every member is optional;
    /// <c>UnknownKeys</c> stashes unknown keys so validation can report them.
    /// </summary>
    public sealed record PointOffsetInputDto(double? Dx = null, double? Dy = null, double? Dz = null)
    {
        /// <summary>
        /// Offsets left out deserialize as null rather than zero, so a missing dx can be told apart
        /// from an explicit zero.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>A polygon corner chamfer: <c>type</c> plus <c>x</c>/<c>y</c>.</summary>
    public sealed record PointChamferDto(string? Type = null, double? X = null, double? Y = null)
    {
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// A point-bearing input: any subset of <c>x</c>/<c>y</c>/<c>z</c>/<c>grid</c>/<c>level</c>,
    /// offsets <c>dx</c>/<c>dy</c>/<c>dz</c>, a <c>frame</c> and a <c>chamfer</c>. Every member is
    /// optional; <c>UnknownKeys</c> stashes unknown keys so the consumer can report them.
    /// </summary>
    public sealed record PartPointDto(double? X = null, double? Y = null, double? Z = null, string? Grid = null,
        string? Level = null, double? Dx = null, double? Dy = null, double? Dz = null,
        MemberLocationDto? Frame = null, PointChamferDto? Chamfer = null)
    {
        /// <summary>
        /// Keys such as chamfer fields sent at top level land here rather than failing
        /// deserialization, which lets the consumer report them instead.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? UnknownKeys { get; init; }

        /// <summary>The coordinate, grid, level, offset and frame fields as a <see cref="LocationDto"/>,
        /// carrying the unknown keys along.</summary>
        public LocationDto ToLocation()
            => new(X, Y, Z, Grid, Level, Dx, Dy, Dz, Frame) { UnknownKeys = UnknownKeys };
    }
}
