using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models;

/// <summary>
/// Result of one plate connection between a primary and a secondary member. The lists are required
/// constructor arguments, not nullable, so they serialize as empty arrays when there is nothing to
/// report. PlannedGeometry and PreviewGraphicIds default to null and are then left out of the JSON.
/// </summary>
public sealed record PlateConnectionResultDto(
    EditSummaryDto Summary,
    bool Success,
    string? PrimaryGuid,
    string? PrimaryProfile,
    string? SecondaryGuid,
    string? SecondaryProfile,
    string? SecondaryEnd,
    string? JointType,
    PlateJointFrameDto? JointFrame,
    IReadOnlyList<string> Faces,
    IReadOnlyList<PlateConnectionPlateResultDto> Plates,
    IReadOnlyList<PlateConnectionBoltResultDto> BoltGroups,
    IReadOnlyList<PlateConnectionWeldResultDto> Welds,
    string? Fitting,
    string? FittingGuid,
    IReadOnlyList<string> Checks,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Problems,
    bool RolledBack,
    string? Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PlannedConnectionGeometry? PlannedGeometry = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<int>? PreviewGraphicIds = null)
{
    /// <summary>
    /// Fabrication-only cleat plates cut into secondary for plate end-connections.
    /// Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PlateCleatResultDto>? Cleats { get; init; }

    /// <summary>
    /// Omitted from JSON when null, like Cleats. Set it together with Cleats when the cleat plates
    /// carry bolts.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlateCleatBoltsResultDto? CleatBolts { get; init; }

    /// <summary>
    /// Typed input for sketch rendering.
    /// NEVER SERIALIZED.
    /// </summary>
    [JsonIgnore]
    public TeklaMcpServer.Services.Sketch.ConnectionSketchInput? SketchInput { get; init; }

    /// <summary>
    /// Structured legend for the sketch (per-face plate thicknesses; picked sizes
    /// when they differ from the assumption). Omitted from JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TeklaMcpServer.Services.Sketch.SketchLegend? SketchLegend { get; init; }
}
