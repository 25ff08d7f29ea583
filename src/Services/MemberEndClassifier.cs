using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services;

/// <summary>
/// One contact found at a member end; DepthIntoMember is in mm and is compared against
/// PenetrationTolerance.
/// </summary>
internal sealed record MemberEndContact(
    int       Id,
    MemberEndContactKind Kind,
    Vec3      Direction,
    double    DepthIntoMember
);

/// <summary>What touches a member end: another member overlapping it, or a plate.</summary>
internal enum MemberEndContactKind { MemberOverlap, PlateContact }

/// <summary>How a contact bears on the member end.</summary>
internal enum MemberEndContactClass { EndBearing, FaceBearing, EdgeOn, Penetrating }

internal sealed record ClassifiedMemberEndContact(
    MemberEndContact      Contact,
    MemberEndContactClass Class,
    double                AngleToAxisDegrees
);

/// <summary>
/// Flagged is true only when at least one contact is EdgeOn and none is EndBearing or FaceBearing.
/// </summary>
internal sealed record MemberEndVerdict(
    bool                                     Flagged,
    IReadOnlyList<ClassifiedMemberEndContact> Contacts
)
{
    public IEnumerable<ClassifiedMemberEndContact> EdgeOn =>
        Contacts.Where(c => c.Class == MemberEndContactClass.EdgeOn);
    /// <summary>
    /// Penetrating contacts are neither edge-on nor supporting, so they can never cause or prevent
    /// a flag.
    /// </summary>
    public IEnumerable<ClassifiedMemberEndContact> Supporting =>
        Contacts.Where(c => c.Class is MemberEndContactClass.EndBearing or MemberEndContactClass.FaceBearing);
}

/// <summary>
/// Classifies the contacts found on a member end region by their
/// direction relative to the member axis and the end plane normal,
/// and decides whether the member has an edge-on end condition.
///
/// Classification is purely direction + depth based — no swept-length
/// or cutting-plane test, so it does not depend on the section shape.
/// </summary>
internal static class MemberEndClassifier
{
    /// <summary>
    /// Contact that penetrates further into the member body than this
    /// (mm) is an interior intersection rather than a boundary contact —
    /// see <see cref="MemberEndContactClass.Penetrating"/>.
    /// </summary>
    public const double PenetrationTolerance = 2.0;

    /// <summary>
    /// A contact is end-bearing when its direction is within this angle
    /// (degrees) of the member axis or of the end plane normal.
    /// Angles are taken as acos(|cos|) (0–90°), since the sign of a
    /// direction carries no meaning here.
    /// </summary>
    public const double EndBearingMaxAngle = 10.0;

    /// <summary>
    /// A contact that is not a member contact is EdgeOn when its
    /// direction is more than this many degrees away from both the
    /// member axis and the end plane normal; between
    /// <see cref="EndBearingMaxAngle"/> and this value it is FaceBearing.
    /// </summary>
    public const double EdgeOnMinAngle = 60.0;

    /// <summary>Absolute angle (degrees, 0–90) between two lines' directions.</summary>
    public static double LineAngleDegrees(Vec3 a, Vec3 b)
    {
        var la = a.Length;
        var lb = b.Length;
        // A zero-length direction gives 90°, which reads as perpendicular to everything rather
        // than dividing by zero.
        if (la < 1.0e-12 || lb < 1.0e-12)
            return 90.0;

        // Abs makes opposite directions count as parallel; Min clamps rounding above 1 so Acos
        // never returns NaN.
        var cos = Math.Abs(a.Dot(b)) / (la * lb);
        return Math.Acos(Math.Min(1.0, cos)) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Classify one contact against the member axis and the end
    /// plane's normal.
    /// </summary>
    public static ClassifiedMemberEndContact Classify(Vec3 memberAxis, Vec3 endFaceNormal,
        MemberEndContact contact)
    {
        var angleToAxis = LineAngleDegrees(contact.Direction, memberAxis);

        // Depth is tested before kind, so even a member contact deeper than 2 mm is Penetrating,
        // not EndBearing.
        if (contact.DepthIntoMember > PenetrationTolerance)
        {
            return new ClassifiedMemberEndContact(contact,
                MemberEndContactClass.Penetrating, angleToAxis);
        }

        // Member contacts count as end-bearing whatever their direction.
        if (contact.Kind == MemberEndContactKind.MemberOverlap)
        {
            return new ClassifiedMemberEndContact(contact,
                MemberEndContactClass.EndBearing, angleToAxis);
        }

        // Use the smaller of the angles to the member axis and to the
        // end plane normal, so an inclined end cut is not mis-flagged.
        var angleToPlane = LineAngleDegrees(contact.Direction, endFaceNormal);
        // Example: 80° to the axis but 5° to an inclined end normal gives 5°, so EndBearing rather
        // than EdgeOn.
        var angle = Math.Min(angleToAxis, angleToPlane);
        var klass =
            angle <= EndBearingMaxAngle
                ? MemberEndContactClass.EndBearing
                : angle <= EdgeOnMinAngle
                    ? MemberEndContactClass.FaceBearing
                    : MemberEndContactClass.EdgeOn;
        // The stored angle is always the one to the axis, even when the plane angle decided the
        // class.
        return new ClassifiedMemberEndContact(contact, klass, angleToAxis);
    }

    public static MemberEndVerdict Decide(Vec3 memberAxis, Vec3 endFaceNormal,
        IReadOnlyList<MemberEndContact> contacts)
    {
        // ToList evaluates Classify once per contact; an empty list gives no EdgeOn contact, so it
        // is not flagged.
        var classified = contacts
            .Select(c => Classify(memberAxis, endFaceNormal, c))
            .ToList();

        // An edge-on end condition needs BOTH (a) at least one EdgeOn
        // contact and (b) NO supporting contact (EndBearing or
        // FaceBearing).
        var hasEdgeOn = classified.Any(c => c.Class == MemberEndContactClass.EdgeOn);
        var hasSupporting = classified.Any(c =>
            c.Class is MemberEndContactClass.EndBearing or MemberEndContactClass.FaceBearing);

        // Any EndBearing or FaceBearing contact suppresses the flag, however many EdgeOn contacts
        // there are.
        return new MemberEndVerdict(hasEdgeOn && !hasSupporting, classified);
    }
}
