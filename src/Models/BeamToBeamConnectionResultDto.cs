/*
 * Holds the result of a beam-to-beam connection as a record that can be written to JSON: both
 * members' IDs and profiles, the planned parts and bolt rows, the IDs of created objects, checks,
 * warnings, problems and rollback state. Planned geometry and preview graphic IDs are left out of
 * the JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models
{
    public sealed record BeamToBeamConnectionResultDto(
        EditSummaryDto Summary,
        bool Success,
        string PrimaryGuid,
        string PrimaryProfile,
        string SecondaryGuid,
        string SecondaryProfile,
        string SecondaryEnd,
        string Seat,
        IReadOnlyList<PlannedConnectionPartDto> Parts,
        IReadOnlyList<PlannedBoltRowDto> BoltRows,
        string BoltGroupGuid,
        string FittingGuid,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Problems,
        bool RolledBack,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        PlannedConnectionGeometry PlannedGeometry = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<int> PreviewGraphicIds = null)
    {
        /// <summary>
        /// This is always left out of the JSON, so only in-process code holding the record can read
        /// it.
        /// </summary>
        [JsonIgnore]
        public ConnectionSketchInput SketchInput { get; init; }

        /// <summary>
        /// This is init-only and sits outside the constructor, so set it with an object initializer
        /// or a with-expression.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SketchLegend SketchLegend { get; init; }

        /// <summary>
        /// A null list is dropped from the JSON, but an empty list is written, so the two stay
        /// distinguishable.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> WeldGuids { get; init; }
    }
}
