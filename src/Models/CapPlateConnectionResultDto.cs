using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Positional record: the constructor parameters become the serialized properties. Only
    /// PlannedGeometry and the properties declared below are omitted when null.
    /// </summary>
    public sealed record CapPlateConnectionResultDto(
        EditSummaryDto Summary,
        bool Success,
        string ColumnGuid,
        int ColumnId,
        string ColumnProfile,
        string MemberGuid,
        int MemberId,
        string MemberProfile,
        double PlateBottomLevel,       // world Z of plate bottom
        double PlateTopLevel,          // world Z of plate top (underside of member)
        double FitDistance,            // vertical slot between column face and member bottom
        string MemberAxis,             // "X" or "Y"
        double Eccentricity,           // |member centre - column axis| along member axis (0 if centred)
        string AlongDirection,         // unit world vector as formatted string "1 0 0"
        string AcrossDirection,
        IReadOnlyList<PlannedConnectionPartDto> Parts,
        IReadOnlyList<CapPlateBoltDto> Bolts,
        string BoltGroupGuid,
        string FittingGuid,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Problems,
        bool RolledBack,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        PlannedConnectionGeometry PlannedGeometry = null,
        IReadOnlyList<int> PreviewGraphicIds = null)
    {
        /// <summary>
        /// Declaring this property by hand replaces the one the record would generate, so the
        /// ignore-when-null attribute lands on it and the constructor argument still flows in
        /// through the initializer. Without it a null list would be written as "PreviewGraphicIds":
        /// null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<int> PreviewGraphicIds { get; init; } = PreviewGraphicIds;

        // z of the bearing-plate top. We anchor column.EndPoint to this level before
        // running the component so its cope planes match the plate's actual top face
        // (PlateTopLevel = member bottom Z, which is the right level only for the
        // no-bearing-plate case). Avoids "1.9mm sloped plate" degenerate-plane output.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? BearingPlateTopLevel { get; init; }

        /// <summary>
        /// Init-only and outside the constructor, so it stays null unless set in an object
        /// initializer, and is then dropped from the output.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<BuiltObjectDto> Welds { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<BuiltObjectDto> BoltGroups { get; init; }

        /// <summary>
        /// Always left out of the JSON, whatever its value.
        /// </summary>
        [JsonIgnore]
        public ConnectionSketchInput SketchInput { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SketchLegend SketchLegend { get; init; }
    };
}
