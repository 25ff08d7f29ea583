/*
 * Holds the result of a base plate connection operation on a column as an immutable record written
 * with System.Text.Json. Positional members are always serialized, while the optional members are
 * omitted whenever null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The property: target applies JsonIgnore to the generated properties rather than the
    /// constructor parameters, and both default to null so they are omitted unless supplied.
    /// </summary>
    public sealed record BasePlateConnectionResultDto(
        EditSummaryDto Summary, bool Success, string ColumnGuid, int ColumnId, string ColumnProfile, double PlateTopLevel,
        double FitDistance, string AlongDirection, string AcrossDirection, IReadOnlyList<PlannedConnectionPartDto> Parts,
        IReadOnlyList<BasePlateRodDto> AnchorRods, string BoltGroupGuid, string FittingGuid,
        IReadOnlyList<string> Checks, IReadOnlyList<string> Warnings, IReadOnlyList<string> Problems, bool RolledBack, string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TeklaMcpServer.Services.PlannedConnectionGeometry PlannedGeometry = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int> PreviewGraphicIds = null)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string PlateGuid { get; init; }

        /// <summary>
        /// Nullable so an unset id is omitted rather than serialized as 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PlateId { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<BuiltObjectDto> Welds { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<BuiltObjectDto> BoltGroups { get; init; }

        /// <summary>
        /// Never serialized, so it travels only in memory with the result.
        /// </summary>
        [JsonIgnore]
        public TeklaMcpServer.Services.Sketch.ConnectionSketchInput SketchInput { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TeklaMcpServer.Services.Sketch.SketchLegend SketchLegend { get; init; }
    }
}
