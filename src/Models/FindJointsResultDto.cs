using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// The answer of <c>obdedor_find_joints</c>: the joints found among the members, the pairs
    /// joined only through plates, the ambiguous pairs, the members left unjoined and the objects
    /// ignored. Lists are paged (JointsListTruncated, NextOffset); JointCount is always the total.
    /// Measuring is set while a large pass is still measuring, Truncated when not every member
    /// could be examined.
    /// </summary>
    public sealed record FindJointsResultDto
    {
        public string Message { get; init; } = string.Empty;
        public int JointCount { get; init; }
        public int FilteredOut { get; init; }
        public int MembersExamined { get; init; }
        public IReadOnlyList<FoundJointDto> Joints { get; init; } = new List<FoundJointDto>();
        public bool JointsListTruncated { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? NextOffset { get; init; }
        /// <summary>Null when the pass did not look for joints through plates.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<ThroughJointDto>? ThroughPlates { get; init; }
        public IReadOnlyList<AmbiguousJointDto> Ambiguous { get; init; } = new List<AmbiguousJointDto>();
        public IReadOnlyList<JointMemberRefDto> Unjoined { get; init; } = new List<JointMemberRefDto>();
        public IReadOnlyList<IgnoredObjectDto> Ignored { get; init; } = new List<IgnoredObjectDto>();
        /// <summary>Every pair of members with an end at each other, for the splice search; never serialized.</summary>
        [JsonIgnore] public IReadOnlyList<AmbiguousJointDto>? EndPairs { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public JointCountsDto? Counts { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool CountsOnly { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public JointMeasuringDto? Measuring { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Truncated { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TruncatedReason { get; init; }
    }

    /// <summary>Two members joined only through plates (no end of one at the other).</summary>
    public sealed record ThroughJointDto(JointMemberRefDto Primary, JointMemberRefDto Secondary);
}
