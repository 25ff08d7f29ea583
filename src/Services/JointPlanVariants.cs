using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The poses of a secondary member that a joint variant may assume: the turns of
    /// its section that reproduce itself. Derived from the section ALONE.
    ///
    ///  * <c>none</c>    any other section (a C, for one): only the as-saved pose.
    ///  * <c>half</c>    an I-like section, or a box that is not square: the as-saved pose
    ///    and the half turn.
    ///  * <c>quarter</c> a square box: all four quarter turns.
    ///  * <c>round</c>   a round section: all four quarter turns about the axis.
    /// </summary>
    internal static class JointPlanVariants
    {
        public const string None = "none";
        public const string Half = "half";
        public const string Quarter = "quarter";
        public const string Round = "round";

        /// <summary>
        /// How close (mm) two profile depths must be to count as the square its name says, so
        /// that rounding between the catalogue fields does not lose it.
        /// </summary>
        const double SquareTolerance = 0.5;

        /// <param name="profileType">Tekla's profile type of the measured member, read together with the profile to tell its shape.</param>
        public static string SectionSymmetry(string profileType, string profile, double? height, double? width)
        {
            // The symmetry comes from the section alone; the member's position in the model plays
            // no part.
            switch (JointPlacement.ShapeOf(profileType, profile))
            {
                case "I":
                    return Half;
                case "box":
                    // A box counts as square only when both depths are known and positive and
                    // differ by at most 0.5 mm, so a 200 by 200.4 box is quarter and a box with a
                    // missing width falls back to half.
                    return height.HasValue && height.Value > 0 && width.HasValue && width.Value > 0
                        && Math.Abs(height.Value - width.Value) <= SquareTolerance
                            ? Quarter
                            : Half;
                // The round case compares against the constant "round", so ShapeOf must return
                // that same string for round sections.
                case Round:
                    return Round;
                default:
                    return None;
            }
        }

        /// <summary>
        /// The secondary poses a symmetry allows, as quarter turns about its own axis, in
        /// preference order: the as-saved pose first, so a tie keeps it.
        /// </summary>
        public static IReadOnlyList<int> Turns(string symmetry)
        {
            switch (symmetry)
            {
                // The as-saved pose always comes first so a tie between candidates keeps it.
                case Half: return new[] { 0, 2 };
                case Quarter:
                // The half turn comes before the quarter turns, so among equal scores the pose
                // closest in shape to the half case wins.
                case Round: return new[] { 0, 2, 1, 3 };
                // Any unknown symmetry string, null included, allows only the as-saved pose.
                default: return new[] { 0 };
            }
        }

        /// <summary>
        /// Every variant the secondary's symmetry allows on the given side, in the order of
        /// <see cref="Turns"/>; the side <c>mirror</c> mirrors each of them.
        /// </summary>
        public static IEnumerable<JointVariant> Candidates(string secondarySymmetry, string side)
        {
            return Turns(secondarySymmetry)
                .Select(q => new JointVariant(q, side == "mirror"));
        }

        /// <summary>
        /// Whether a pose's up direction is one the member's section allows: a round section
        /// fits every pose; a square one the reference up or its quarter turn about the axis,
        /// either sign; a doubly symmetric one the reference up, either sign; any other
        /// section only the reference up itself.
        /// </summary>
        /// <param name="symmetry">The section symmetry to test against.</param>
        public static bool UpFits(string symmetry, Vec3 up, Vec3 referenceUp, Vec3 axis, double tolerance)
        {
            // Signed compares the vectors directly; unsigned also accepts the flipped vector, so
            // an up of -Z matches a reference of +Z.
            bool Same(Vec3 a, Vec3 f, bool signed) => signed
                ? (a - f).Length <= tolerance
                : Math.Min((a - f).Length, (a + f).Length) <= tolerance;

            switch (symmetry)
            {
                case Round: return true;
                case Quarter:
                    // The second candidate is the reference up turned a quarter about the axis,
                    // which is a valid up for a square box. The axis should be a unit vector
                    // perpendicular to the reference up for that product to be meaningful.
                    return Same(up, referenceUp, false)
                        || Same(up, axis.Cross(referenceUp).Normalized(), false);
                case Half: return Same(up, referenceUp, false);
                default: return Same(up, referenceUp, true);
            }
        }

        public static string SectionWords(string symmetry)
        {
            switch (symmetry)
            {
                case Half: return "its doubly symmetric section";
                case Quarter: return "its square section";
                case Round: return "its round section";
                default: return "its section";
            }
        }
    }
}
