using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Models
{
    /// <summary>Result of <c>add_stiffeners</c> after live mutation and validation.</summary>
    public sealed record AddStiffenersResultDto(
        EditSummaryDto Summary,
        bool Success,
        string MemberGuid,
        int MemberId,
        string MemberProfile,
        MemberFrameAxesDto Axes,
        VectorDto LeftDirection,
        VectorDto RightDirection,
        ProfileDimensionsDto Dimensions,
        IReadOnlyList<StiffenerStationResultDto> Stations,
        IReadOnlyList<StiffenerPlateDto> Plates,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<string> Problems,
        bool RolledBack,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        PlannedConnectionGeometry PlannedGeometry = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<int> PreviewGraphicIds = null);
}
