using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Input shape for set_connection_plate: scalar dimensions, Anchor, Side,
    /// Outline, start-edge alignment, material and part name.
    /// Every field is optional.
    /// </summary>
    public sealed record PlateConnectionPlateDto(
        string? Name = null,
        PlateAnchorDto? Anchor = null,
        double? Thickness = null,
        double? Width = null,
        double? Height = null,
        double? Length = null,
        double? Top = null,
        string? TopFrom = null,
        double? Across = null,
        double? Start = null,
        string? StartFrom = null,
        string? Side = null,
        IReadOnlyList<PlateOutlinePointDto>? Outline = null,
        string? Material = null,
        string? PartName = null)
    {
        /// <summary>
        /// Unknown top-level keys, kept so an error message can name the
        /// offending field.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// Flattened anchor object: a face and an offset.
    /// </summary>
    public sealed record PlateAnchorDto(
        string? Face = null,
        double? Offset = null)
    {
        /// <summary>
        /// Any key not bound to Face or Offset lands here instead of failing deserialization, so
        /// the caller can report the stray name; null when every key matched.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// One outline coordinate in plate-local 2D.
    /// </summary>
    public sealed record PlateOutlinePointDto(
        double? U = null,
        double? V = null)
    {
        /// <summary>
        /// Collects keys other than U and V on this point, for example a mistyped "X", so the
        /// outline error can name the field rather than silently reading a missing coordinate as
        /// null.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }
}
