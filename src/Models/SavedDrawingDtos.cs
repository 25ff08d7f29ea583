using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One joint detail placed in the drawing. `Primary` is the main member the
    /// placement was made against; `Secondary` is the continuing member and may be
    /// `null` when there is none.
    /// </summary>
    public sealed record SavedFromJointDto(
        AppliedMemberDto Primary,
        AppliedMemberDto Secondary,
        string SecondaryEnd,        // end of the secondary the detail is on
        int Collected,
        IReadOnlyList<string> Steps,
        string Captured,
        IReadOnlyList<string> NotCaptured,
        IReadOnlyList<string> Notes,
        // How the view placement along the primary was derived. Omitted from JSON
        // when null.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string WorkPointRule = null,
        // Along-line coordinate of that view placement.
        double? WorkPointAlong = null,
        // Further secondaries that were collected but not placed. Omitted from JSON
        // when null.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<AppliedMemberDto> OtherSecondaries = null);

    /// <summary>
    /// One reference-component detail placed in the drawing: the component's
    /// identity and attributes, the profiles of the members it joins, and its
    /// placement settings.
    /// </summary>
    public sealed record SavedFromComponentDto(
        string Guid,
        int Id,
        string Type,
        string Name,
        int Number,
        int AttributeCount,
        string PrimaryProfile,
        IReadOnlyList<string> SecondaryProfiles,
        string PositionType,
        string AutoDirectionType,
        PointDto UpVector,
        IReadOnlyList<string> Notes,
        // Optional provenance of the placed detail. Omitted from JSON when null.
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Kind = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string DetailPlacement = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string ReferenceChildren = null);
}
