using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models {
    /// <summary>
    /// Bounding-box DTO for a single part. Bundles the two corners
    /// of an axis-aligned bounding box (model-space).
    /// </summary>
    /// <param name="MinPoint">Lower-left-front corner in model space (millimetres).</param>
    /// <param name="MaxPoint">Upper-right-back corner in model space (millimetres).</param>
    public sealed record PartBoundingBoxDto(
        PointDto MinPoint,
        PointDto MaxPoint,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] OrientedBoxDto? OrientedBox,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Hint) {

        /// <summary>
        /// Left null so the property is dropped from the JSON; a single-part result carries only
        /// the top-level corners and never writes an empty list.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<PartBoundingBoxEntryDto>? Parts { get; init; }

        /// <summary>
        /// Omitted when null; when set it lists the requested ids that matched no part, so one
        /// response can report found and missing parts together.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? NotFound { get; init; }
    }

    /// <summary>
    /// Per-part row for the Parts list. It repeats the corner, oriented-box and hint shape of the
    /// outer record, adding Guid and Id so each row ties back to its part.
    /// </summary>
    public sealed record PartBoundingBoxEntryDto(
        string Guid,
        int Id,
        PointDto MinPoint,
        PointDto MaxPoint,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] OrientedBoxDto? OrientedBox,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Hint);
}
