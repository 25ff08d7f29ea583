/*
 * Immutable records carrying input shapes and result counts for temporary lines, polylines and
 * labels, serialized with System.Text.Json. Every field of the two input records has a default, so
 * any of them may be left out of the JSON, and unrecognized JSON properties are kept apart from
 * the known ones.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record VisualizationLabelResultDto(
        int Requested,
        int Resolved,
        int Drawn,
        int Skipped,
        IReadOnlyList<string> NotFound,
        IReadOnlyList<VisualizationLabelFailureDto> Failures,
        bool FailuresTruncated,
        string Label,
        string ReportPropertyName,
        int Red, int Green, int Blue,
        string Note);

    public sealed record TemporaryLineDto(
        LocationDto? From = null,
        LocationDto? To = null,
        string? Label = null)
    {
        /// <summary>
        /// During deserialization, System.Text.Json puts any JSON property that matches no member
        /// here, keyed by its name, instead of dropping it; the dictionary stays null when no such
        /// property appears.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    public sealed record TemporaryPolylineDto(
        IReadOnlyList<LocationDto>? Points = null,
        bool Closed = false,
        string? Label = null)
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
    }

    public sealed record TemporaryGeometryResultDto(
        int Requested,
        int Drawn,
        IReadOnlyList<int> GraphicIds,
        int LabelsDrawn,
        IReadOnlyList<string> Failures,
        string? Message);
}
