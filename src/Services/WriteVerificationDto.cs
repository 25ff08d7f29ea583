using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What the read-back after a model write found: verified, drifted or notChecked; the largest offset
    /// against the tolerance (mm); how many objects were measured and how many drifted, missed, came extra
    /// or left a gap; how many were not checked and why; and the first details.
    /// </summary>
    public sealed record WriteVerificationDto(
        string Status,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? MaxOffsetMm,
        double ToleranceMm,
        int Checked,
        int Drifted,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Missing,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Extra,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int Gaps,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int NotChecked,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Details,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NotCheckedReason);
}
