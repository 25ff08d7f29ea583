using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A member's frame as built: its start and end face centres, length, axes (along, up, side) and section,
    /// the flange edge offsets, the end nearer a given part, the centre line, the end cuts, given points and
    /// bolt groups in the frame, and the note on how to use it.
    /// </summary>
    public sealed record MemberFrameResultDto(
        string Guid,
        int Id,
        string PartType,
        string Profile,
        string Material,
        PointDto StartFace,
        PointDto EndFace,
        double Length,
        MemberFrameAxesDto Axes,
        ProfileDimensionsDto Section,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, double> FlangeEdges,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] NearEndDto Towards,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PointDto> CenterLine,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MemberEndCutsDto EndCuts,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<FramePointDto> InFrame,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<FrameBoltGroupDto> BoltGroups,
        string Note)
    {
        /// <summary>The polybeam end (start or end) whose piece this frame is; null for a straight member.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string PolyBeamEnd { get; init; }
    }
}
