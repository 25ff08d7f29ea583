/*
 * Immutable records for connection JSON: planned parts with their points, built objects with guid
 * and optional id, and plate and stiffener sizes whose numeric defaults apply when keys are
 * absent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record PlannedConnectionPartDto(string Role, string Profile, string Material, IReadOnlyList<PointDto> Points, string Guid, string? FacePlanes = null, int? Id = null);

    /// <summary>
    /// A null PlannedBoltLength is left out of written JSON instead of appearing as null.
    /// </summary>
    public sealed record BuiltObjectDto(string Role, string Guid, int? Id, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? PlannedBoltLength = null);

    public sealed record EndPlateSidePlateDto(double Thickness = 0, double? Width = null, double? Height = null, double? WeldSize = null, double StiffenerThickness = 0, double? StiffenerWidth = null)
    {
        /// <summary>
        /// Properties in incoming JSON that match no parameter are gathered here rather than
        /// dropped, and are written back out on serialization.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    public sealed record SeatStiffenerDto(double Length = 0, double Height = 0, double Thickness = 0, double? WeldSize = null)
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
