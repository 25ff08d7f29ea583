using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The answer of <c>obdedor_add_grid_axis_notches</c>: the summary of the call, one row per
    /// planned, cut or skipped notch, and Truncated when the plate, notch or time limit cut the call short.
    /// </summary>
    public sealed record GridAxisNotchResultDto(
        EditSummaryDto Summary,
        IReadOnlyList<GridAxisNotchDto> Notches,
        IReadOnlyList<string> Warnings,
        string Message,
        bool Truncated = false);

    /// <summary>
    /// One notch where a grid line crosses a plate's outline: its crossing point (X, Y, plan),
    /// its outcome (planned, cut, skipped, rolledBack), how it was verified and the reason it was skipped.
    /// </summary>
    public sealed record GridAxisNotchDto(
        string PlateGuid,
        int? PlateId,
        string GridLine,
        double X,
        double Y,
        string Outcome,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string VerifiedBy = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string GeometryCheck = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? AreaDrop = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Reason = null);
}
