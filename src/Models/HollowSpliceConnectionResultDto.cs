/*
 * Immutable result of a hollow-section splice between two parts, holding both parts' identities
 * and ends, joint geometry values, created parts, bolts and objects, checks, warnings, problems
 * and a rollback flag; planned geometry and preview graphic ids default to null and are left out
 * of the JSON unless supplied.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models;

public sealed record HollowSpliceConnectionResultDto(
    EditSummaryDto Summary,
    bool Success,
    string FirstGuid,
    int FirstId,
    string FirstProfile,
    string FirstEnd,
    string SecondGuid,
    int SecondId,
    string SecondProfile,
    string SecondEnd,
    string JointPlane,
    double AngleDegrees,
    double CurrentGap,
    double Gap,
    double FirstFit,
    double SecondFit,
    string Directions,
    IReadOnlyList<PlannedConnectionPartDto> Parts,
    IReadOnlyList<HollowSpliceBoltDto> Bolts,
    IReadOnlyList<HollowSpliceObjectDto> Objects,
    IReadOnlyList<string> Checks,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Problems,
    bool RolledBack,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PlannedConnectionGeometry PlannedGeometry = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<int> PreviewGraphicIds = null)
{
    /// <summary>
    /// Always excluded from JSON, so this input exists only on the in-memory object.
    /// </summary>
    [JsonIgnore]
    public ConnectionSketchInput SketchInput { get; init; }

    /// <summary>
    /// Unlike SketchInput, the legend is serialized whenever it is set and omitted only when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchLegend SketchLegend { get; init; }
}
