using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of a get_object_properties batch query.
    /// </summary>
    public sealed record ObjectPropertiesListDto(
        string Message,
        IReadOnlyList<ObjectPropertiesDto> Objects,
        IReadOnlyList<string> NotFound);

    // ========================================================================
    // Geometry primitives
    // ========================================================================

    /// <summary>
    /// A 3D point in Tekla coordinates (mm).
    /// </summary>
    public sealed record PointDto(double X, double Y, double Z)
    {
        /// <summary>
        /// Any JSON property that does not bind to X, Y or Z is collected here on deserialization
        /// and written back out as a top-level property on serialization, so extra keys survive a
        /// round trip. It stays null when no extra keys are present. Record equality compares this
        /// dictionary by reference. Two points with the same coordinates but separately
        /// deserialized extra keys are therefore not equal, and a point with extra keys never
        /// equals one without them.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    /// <summary>
    /// An axis-aligned bounding box in Tekla coordinates (mm).
    /// </summary>
    public sealed record BoundingBoxDto(PointDto MinPoint, PointDto MaxPoint);

    /// <summary>
    /// Result of a selection operation.
    /// </summary>
    public sealed record SelectObjectsResultDto(
        bool Selected,
        int Requested,
        int SelectedCount,
        IReadOnlyList<string> NotFound,
        string Message)
    {
        /// <summary>
        /// Drawing name, if the selection applies to a drawing.
        /// </summary>
        public string? Drawing { get; init; }

        /// <summary>
        /// Number of views, if reported.
        /// </summary>
        public int? ViewCount { get; init; }

        /// <summary>
        /// Number of objects that were not attempted, if reported.
        /// </summary>
        public int? NotAttempted { get; init; }
    }

    // ========================================================================
    // Part outline
    // ========================================================================

    /// <summary>
    /// Polygon outline + bounding box of a structural part's solid geometry.
    /// </summary>
    public sealed record PartOutlineDto(
        string Guid,
        int Id,
        string PartType,
        string Profile,
        string Material,
        int PointCount,
        IReadOnlyList<PointDto> Points,
        PointDto MinPoint,
        PointDto MaxPoint,
        string Message);
}
