using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One row of frame bolts: <paramref name="Up"/>, the bolt <paramref name="Count"/>, and the
    /// <paramref name="Along"/> and <paramref name="Side"/> offset lists.
    /// </summary>
    public sealed record FrameBoltRowDto(double Up, int Count, IReadOnlyList<double> Along, IReadOnlyList<double> Side);

    /// <summary>The two end cuts of a member: Start and End.</summary>
    public sealed record MemberEndCutsDto(MemberEndCutDto Start, MemberEndCutDto End);

    /// <summary>
    /// One end of a member's cut: <paramref name="Square"/>, <paramref name="UpAngle"/>,
    /// <paramref name="SideAngle"/>, and the finished <paramref name="Text"/>.
    /// </summary>
    public sealed record MemberEndCutDto(bool? Square, double? UpAngle, double? SideAngle, string Text);

    /// <summary>
    /// One of the members joined at a work point, with its axis segment
    /// (<paramref name="LineStart"/>→<paramref name="LineEnd"/>). <paramref name="Note"/> is left out of the JSON when null.
    /// </summary>
    public sealed record WorkPointMemberDto(int Index, string Guid, int Id, string Type, string Profile, PointDto LineStart, PointDto LineEnd, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Note);
}
