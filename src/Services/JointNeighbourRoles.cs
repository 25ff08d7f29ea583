using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The roles members take at a joint, from their section and place rather than their name: a beam resting on a carrier is a purlin, a beam-section brace that a beam rests on is a rafter, and a short light brace between an in-line member and a crossing carrier is a fly brace.
    /// </summary>
    internal static class JointNeighbourRoles
    {
        /// <summary>How far from the joint the meeting of two members may lie for them to count there.</summary>
        public const double Radius = 1000;
        /// <summary>
        /// Meant to cap how many nearby members are read for a joint.
        /// </summary>
        public const int MaxNeighbours = 8;
        /// <summary>
        /// In millimetres: a member whose larger section size is below this cannot carry another.
        /// </summary>
        private const double MinCarrierSection = 60;

        /// <summary>Whether a member of this direction and profile type is read for joint roles: a beam, or a brace with a beam section.</summary>
        public static bool Wants(string direction, string profileType)
            => direction == "beam" || (direction == "brace" && BeamSection(profileType));

        /// <summary>
        /// The role a member carries in the joint at this point, from the members near it. Null where no role holds.
        /// </summary>
        public static string? RoleOf(RoleMember member, Vec3 joint, IEnumerable<RoleMember> near)
            => RoleOfNear(member, new[] { joint }, near);

        /// <summary>As RoleOf at any of the points: "purlin" for a beam resting on a carrying brace (or on any carrier where the beam has a purlin section), "rafter" for a beam-section brace that a beam rests on, null otherwise.</summary>
        public static string? RoleOfNear(RoleMember member, IReadOnlyList<Vec3> points, IEnumerable<RoleMember> near)
        {
            // The member itself may be in the near list, so it is taken out first.
            var others = near.Where(n => n.Id != member.Id).ToList();
            // A beam with a purlin section may rest on a beam as well as on a brace; any other
            // beam counts as a purlin only on a brace.
            if (member.Direction == "beam" && others.Any(n => (n.Direction == "brace" || StructureWording.IsPurlinSection(member.ProfileType))
                && CanCarry(n) && RestsOnNear(member, n, points)))
                return "purlin";
            // The purlin test comes first, so a member that passes both is reported as a purlin.
            if (member.Direction == "brace" && BeamSection(member.ProfileType) && others.Any(n => n.Direction == "beam" && RestsOnNear(n, member, points)))
                return "rafter";
            return null;
        }

        /// <summary>
        /// RestsOnNear at a single point.
        /// </summary>
        internal static bool RestsOn(RoleMember upper, RoleMember lower, Vec3 joint)
            => RestsOnNear(upper, lower, new[] { joint });

        /// <summary>Whether the upper member rests on the lower, meeting it not end on, within Radius of any of the points, not in line with it and with no clear gap between them.</summary>
        internal static bool RestsOnNear(RoleMember upper, RoleMember lower, IReadOnlyList<Vec3> points)
        {
            // The upper axis is stretched by half the lower's larger section size at each end, so
            // an upper member ending at the face of the lower still finds a meeting.
            double halfWidth = Math.Max(lower.Height, lower.Width) / 2;
            // Item1 true is left out because the caller's rule excludes a meeting end on; Item2 is
            // the meeting point, which must lie within Radius of some point.
            if (RestingGeometry.Find(Axis(upper, halfWidth), Axis(lower, 0)) is { } meeting &&
                !meeting.Item1 && points.Any(p => (meeting.Item2 - p).Length <= Radius) && !InLine(upper, lower))
            {
                // A pair with a clear gap between them at the meeting does not rest.
                var clear = JointClearance.Apart(upper, lower, meeting.Item2);
                // Only a pair with no clear gap rests; a gap of any size means the pair only
                // passes.
                if (clear == null)
                    return true;
            }
            return false;
        }

        /// <summary>The longest brace that may be a fly brace.</summary>
        public const double FlyBraceMaxLength = 2500;

        /// <summary>
        /// In millimetres, added beyond half a member's larger section size when finding members at
        /// the brace's far end.
        /// </summary>
        private const double FarEndReach = 200;

        /// <summary>Whether a member could be a fly (stabilising) brace: a brace no longer than FlyBraceMaxLength whose section is at most 120 mm or light.</summary>
        public static bool MayBeFlyBrace(RoleMember m)
            => m.Direction == "brace" && m.Length > 0 && m.Length <= FlyBraceMaxLength
               && (Math.Max(m.Height, m.Width) <= 120
                   || StructureGraphBuilder.IsLightSection(new LearnPart { Id = m.Id, Profile = m.Profile,
                       ProfileType = m.ProfileType, Height = m.Height, Width = m.Width }));

        /// <summary>The role of a possible fly brace: "fly brace" where, between the member at the joint and a member at the brace's far end, one runs with the brace (within 20 degrees in plan, or is the joint's purlin) and the other is a carrier crossing it at 45 degrees or more.</summary>
        public static string? FlyBraceRole(RoleMember brace, RoleMember atJoint, string? atJointRole, Vec3 far, IEnumerable<RoleMember> near)
        {
            // A vertical brace has no bearing to compare, so it cannot be a fly brace.
            if (!MayBeFlyBrace(brace) || PlanAngle(brace) is not { } own)
                return null;
            bool ownerHere(RoleMember m)
                => BeamLike(m) && PlanAngle(m) is { } angle && AngleBetween(own, angle) <= 20;
            // A purlin counts as running with the brace whatever its bearing.
            bool Carrying(RoleMember m, string? role)
                => role == "purlin" || (BeamLike(m) && ownerHere(m));
            // A vertical member is taken at the brace's own bearing, so it is 0 degrees apart and
            // never counts as crossing.
            bool Carried(RoleMember f, string? role)
                => role != "purlin" && CanCarry(f) && AngleBetween(own, PlanAngle(f) ?? own) >= 45;
            // Only members whose centre line passes within reach of the far end are read, the
            // brace and the joint member left out.
            return near.Where(n => n.Id != brace.Id && n.Id != atJoint.Id
                               && (n.Nearest(far) - far).Length <= Math.Max(n.Height, n.Width) / 2 + FarEndReach)
                       .Any(n => (Carrying(atJoint, atJointRole) && Carried(n, null)) || (Carried(atJoint, atJointRole) && Carrying(n, null)))
                ? "fly brace" : null;
        }

        /// <summary>Beam-like: a beam, or a brace with a beam section.</summary>
        private static bool BeamLike(RoleMember n) => n.Direction == "beam" || (n.Direction == "brace" && BeamSection(n.ProfileType));

        /// <summary>The compass bearing a model line runs at, in degrees 0 to 180 (so a line and its reverse agree); null for a vertical line, which has no bearing.</summary>
        private static double? PlanAngle(RoleMember m)
        {
            // Under 0.05 of the line's length in plan, the bearing is taken as vertical.
            if (Math.Sqrt(m.Along.X * m.Along.X + m.Along.Y * m.Along.Y) < 0.05)
                return null;
            double a = Math.Atan2(m.Along.Y, m.Along.X) * 180 / Math.PI;
            // Example: a bearing of -30 degrees becomes 150, the same line run the other way.
            return a < 0 ? a + 180 : (a >= 180 ? a - 180 : a);
        }

        /// <summary>How many degrees apart two plan bearings are, 0 to 90 (a line and its reverse are the same line).</summary>
        private static double AngleBetween(double a, double b)
        {
            // Example: 170 and 10 are 160 apart, which folds to 20.
            double d = Math.Abs(a - b) % 180;
            return Math.Min(d, 180 - d);
        }

        private static bool CanCarry(RoleMember n)
            => Math.Max(n.Height, n.Width) >= MinCarrierSection
               && (n.Direction == "beam" || (n.Direction == "brace" && BeamSection(n.ProfileType)));

        /// <summary>The resting axis of a member, stretched by extend at both ends, reaching half its larger section dimension.</summary>
        private static RestingAxis Axis(RoleMember m, double extend)
            => new(m.Start - m.Along * extend, m.Along, m.Up, m.Side,
                m.Length + 2 * extend, Math.Max(m.Height, m.Width) / 2);

        /// <summary>Whether the two members' plan directions lie within 45 degrees of each other, either way; false where either is near vertical.</summary>
        private static bool InLine(RoleMember a, RoleMember b)
        {
            double la = Math.Sqrt(a.Along.X * a.Along.X + a.Along.Y * a.Along.Y);
            double lb = Math.Sqrt(b.Along.X * b.Along.X + b.Along.Y * b.Along.Y);
            // A near-vertical member counts as not in line, so it can still rest.
            if (la < 0.05 || lb < 0.05) return false;
            // Above cos 45 degrees, about 0.707, the plan directions are within 45 degrees either
            // way; the absolute value lets reversed lines match.
            return Math.Abs(a.Along.X * b.Along.X + a.Along.Y * b.Along.Y) / (la * lb) > Math.Cos(Math.PI / 4);
        }

        private static bool BeamSection(string profileType)
        {
            // A null profile type counts as empty and matches no beam section.
            string type = (profileType ?? string.Empty).Trim().ToUpperInvariant();
            return type == "I" || type == "H" || type == "U";
        }
    }
}
