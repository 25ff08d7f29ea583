using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

// ═════════════════════════════════════════════════════════════════════════════
//  JointTypes — pure data DTOs for the auto-joint computation. No detailing
//  semantics, no ModelObject, no I/O — serializable so a found/ambiguous joint
//  can be handed on as JSON.
// ═════════════════════════════════════════════════════════════════════════════

/// <summary>Stable reference to a member (Guid string + Id + Profile).</summary>
public sealed record JointMemberRefDto(string Guid, int Id, string Profile)
{
    /// <summary>Derived profile type, never serialized.</summary>
    [JsonIgnore]
    public string? ProfileType { get; init; }
}

/// <summary>Reference to a connection component.</summary>
public sealed record JointComponentRefDto(string Guid, int Id, string Type, string Name, int Number);

/// <summary>One found joint between a primary and a secondary member.</summary>
public sealed record FoundJointDto(
    JointMemberRefDto Primary,
    JointMemberRefDto Secondary,
    string End,
    string Approach,
    string TargetFace,
    double Gap,
    double AngleDegrees,
    bool SpansTwoPrimaries,
    int? OtherEndPrimaryId,
    IReadOnlyList<int> OtherCandidatePrimaries,
    IReadOnlyList<JointComponentRefDto> ExistingComponents,
    string? Name = null)
{
    /// <summary>Derived, omitted from JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MainBy { get; init; }

    /// <summary>Derived, never serialized.</summary>
    [JsonIgnore]
    public JointMemberRefDto? InPlanePrimary { get; init; }
}

/// <summary>An ambiguous (un-auto-jointable) pair.</summary>
public sealed record AmbiguousJointDto(
    JointMemberRefDto A,
    JointMemberRefDto B,
    string Reason)
{
    /// <summary>Derived, omitted from JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Kind { get; init; }

    /// <summary>Derived, omitted from JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RuleMainId { get; init; }

    /// <summary>
    /// These four values stay out of the JSON form entirely, even when set; unlike Kind and
    /// RuleMainId they are never written, so a consumer reading the serialized pair sees only A, B,
    /// Reason and the non-null derived fields.
    /// </summary>
    [JsonIgnore] public string? EndOfB { get; init; }
    [JsonIgnore] public string? EndOfA { get; init; }
    /// <summary>
    /// Nullable so an unset angle stays distinct from a real 0-degree meeting of the two members.
    /// </summary>
    [JsonIgnore] public double? AngleDegrees { get; init; }
    /// <summary>
    /// Three states: null means not decided, so code reading it must not treat null as false.
    /// </summary>
    [JsonIgnore] public bool? OneColumn { get; init; }
}
