using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Result entry for a cope cut on a member.
    /// Diagnostics fields (VerifiedBy, SectionAreaBefore/After, Verification) are
    /// omitted from JSON serialization when they are null.
    /// </summary>
    public sealed record CopeCutResultDto(
        int Entry,
        string Member,
        string MemberGuid,
        int? MemberId,
        string Profile,
        string End,
        string Flange,
        double Depth,
        double Length,
        double Radius,
        string Outcome,
        string TopDirection,
        string CopedFaceDirection,
        IReadOnlyList<PointDto> CutterCorners,
        double? CutterThickness,
        double? ExpectedAreaRemovedMm2,
        double? ExpectedVolumeDropMm3,
        string BooleanGuid,
        int? BooleanId,
        double? VolumeBefore,
        double? VolumeAfter,
        double? VolumeDrop,
        CopeSectionCheckDto SectionCheck,
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Warnings,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string VerifiedBy    = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? SectionAreaBefore = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? SectionAreaAfter  = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Verification       = null
    );
}
