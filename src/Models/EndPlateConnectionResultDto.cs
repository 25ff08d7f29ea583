using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The result of an end plate connection: the column, one row per beam joint, the column stiffeners,
    /// the checks made, the problems that refuse the build, and on a dry run the planned geometry.
    /// </summary>
    public sealed record EndPlateConnectionResultDto(
        EditSummaryDto Summary,
        bool Success,
        string ColumnGuid,
        string ColumnProfile,
        IReadOnlyList<EndPlateJointDto> Joints,
        IReadOnlyList<PlannedConnectionPartDto> Stiffeners,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Problems,
        bool RolledBack,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        PlannedConnectionGeometry PlannedGeometry = null,
        IReadOnlyList<int> PreviewGraphicIds = null)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<int> PreviewGraphicIds { get; init; } = PreviewGraphicIds;

        /// <summary>Parts an earlier run already built, which this run did not build again.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> PartsAlreadyThere { get; init; }

        /// <summary>The welds the build created; null when none.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string> WeldGuids { get; init; }

        [JsonIgnore]
        public ConnectionSketchInput SketchInput { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SketchLegend SketchLegend { get; init; }
    }

    /// <summary>One beam's end plate joint: the beam, the column face, its parts and bolt rows, what was built,
    /// its problems and warnings, and an existing bolt group it is bolted to as well.</summary>
    public sealed record EndPlateJointDto(
        string BeamGuid,
        int BeamId,
        string BeamProfile,
        string Face,
        IReadOnlyList<PlannedConnectionPartDto> Parts,
        IReadOnlyList<PlannedBoltRowDto> Rows,
        string BoltGroupGuid,
        string FittingGuid,
        IReadOnlyList<string> Notes,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ExistingBoltGroup = null);
}
