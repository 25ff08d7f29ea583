using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result of create_fin_plate_connection.
    /// Hanger is filled on the hanger path only; WeldGuids holds the GUIDs of created welds.
    /// SketchInput/SketchLegend added for preview.
    /// SketchInput is never serialized; PlannedGeometry, PreviewGraphicIds, SketchLegend,
    /// WeldGuids and Hanger are left out of JSON output when null.
    /// </summary>
    public sealed record FinPlateConnectionResultDto(
        EditSummaryDto Summary,
        bool Success,
        string PrimaryGuid,
        string PrimaryProfile,
        string PrimaryFace,
        string SecondaryGuid,
        string SecondaryProfile,
        string SecondaryEnd,
        string PlateSide,
        IReadOnlyList<PlannedConnectionPartDto> Parts,
        IReadOnlyList<PlannedBoltRowDto> BoltRows,
        IReadOnlyList<FinPlateBoltLineDto> BoltLines,
        IReadOnlyList<FinPlateCopeDto> Copes,
        string BoltGroupGuid,
        string FittingGuid,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Problems,
        bool RolledBack,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        PlannedConnectionGeometry? PlannedGeometry = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<int>? PreviewGraphicIds = null)
    {
        /// <summary>
        /// SketchInput is kept only for drawing the preview and is never written to JSON, so
        /// callers must not expect it in the tool output. Because it is an init property outside
        /// the positional list, it is also left out of the generated constructor and
        /// deconstruction.
        /// </summary>
        [JsonIgnore]
        public ConnectionSketchInput? SketchInput { get; init; }

        /// <summary>
        /// SketchLegend is an init property rather than a positional parameter, so it must be set
        /// with a with-expression or an object initializer. It is dropped from the output whenever
        /// it is null, which happens when no sketch is produced.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SketchLegend? SketchLegend { get; init; }

        /// <summary>Weld object GUIDs for created welds. Omitted from output when null.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? WeldGuids { get; init; }

        /// <summary>
        /// Hanger connection summary. Only non-null on the hanger path.
        /// Omitted from JSON output when null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public HangerFinSummaryDto? Hanger { get; init; }
    }
}
