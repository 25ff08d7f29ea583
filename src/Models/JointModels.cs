/*
 * Immutable positional records that describe a joint between two members: the description record
 * holds a primary and a secondary member record, plus lists of facts, views, drawing references
 * and planes, and some optional extras. When serialized with System.Text.Json, properties marked
 * WhenWritingNull are left out of the output if null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using TeklaMcpServer;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Profile and every dimension field are nullable, so a member can be described even when some
    /// of these values are absent. StructureRole and RoleSource default to null and are then left
    /// out of the JSON.
    /// </summary>
    public sealed record JointMemberDto(
        string Role,
        string Guid,
        int Id,
        string? Profile,
        string? Material,
        double? Height,
        double? Width,
        double? FlangeThickness,
        double? WebThickness,
        double? RootRadius,
        VectorDto? Along,
        double? TopLevel,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StructureRole = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RoleSource = null);

    /// <summary>
    /// When Name, Picture, PictureNote and ThroughPlates are unset, they are still written to the
    /// JSON as null. Components, Details and ClearGap are dropped from the output instead.
    /// </summary>
    public sealed record JointDescriptionDto(
        JointMemberDto Primary,
        JointMemberDto Secondary,
        string SecondaryEnd,
        string JointType,
        double AngleDegrees,
        IReadOnlyList<string> Facts,
        IReadOnlyList<string> Views,
        IReadOnlyList<string> DrawingReferences,
        IReadOnlyList<JointPlaneDto> Planes,
        string Message,
        string? Name = null,
        JointPictureDto? Picture = null,
        string? PictureNote = null,
        IReadOnlyList<ThroughPlateDto>? ThroughPlates = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<JointComponentDto>? Components = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<JointDetailPartDto>? Details = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? ClearGap = null);
}
