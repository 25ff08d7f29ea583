using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Models;

/// <summary>
/// The result of a bolted beam or column splice: the two members and their ends, the gap now and planned,
/// the fit of each member, the splice plates, bolt groups and edge distances, what was built, and the
/// checks, warnings and problems.
/// </summary>
public sealed record SpliceConnectionResultDto(
    EditSummaryDto Summary,
    bool Success,
    string FirstGuid,
    string FirstProfile,
    string FirstEnd,
    string SecondGuid,
    string SecondProfile,
    string SecondEnd,
    string Orientation,
    double CurrentGap,
    double Gap,
    double FirstFit,
    double SecondFit,
    string Directions,
    IReadOnlyList<PlannedConnectionPartDto> Parts,
    IReadOnlyList<SpliceBoltGroupDto> Bolts,
    IReadOnlyList<SpliceEdgeDistanceDto> Edges,
    IReadOnlyList<string> FittingGuids,
    IReadOnlyList<string> Checks,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Problems,
    bool RolledBack,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PlannedConnectionGeometry PlannedGeometry = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<int> PreviewGraphicIds = null)
{
    [JsonIgnore]
    public ConnectionSketchInput SketchInput { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SketchLegend SketchLegend { get; init; }
}
