using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>The clear gap between two members that come close without being joined, and the words that report it.</summary>
    internal static class JointClearance
    {
        /// <summary>
        /// In millimetres: members closer than this are counted as touching, and the reason words
        /// quote it.
        /// </summary>
        public const double Tolerance = 10.0;

        /// <summary>The clearance between two members that come close at a point: the upper and the lower member, the clear gap between them, and whether they sit side by side. Null where StructureGraphBuilder finds no clear gap. Where neither member is bowed, the gap is at least the distance from the upper member's underside to the lower member's top.</summary>
        public static ValueTuple<RoleMember,RoleMember,double,bool>? Clear(RoleMember a, RoleMember b, Vec3 at,
            Box? boxA, Box? boxB, IReadOnlyList<Vec3>? endAxes)
        {
            // StructureGraphBuilder takes plain arrays, so each end axis is copied into one.
            var ends = endAxes?.Select(v => new double[] { v.X, v.Y, v.Z }).ToList();
            var partA = PartOf(a, boxA);
            var partB = PartOf(b, boxB);
            var outcome = TeklaMcpServer.Structure.StructureGraphBuilder.ClearGap(partA, partB,
                new[] { at.X, at.Y, at.Z }, ends);
            if (!outcome.HasValue)
                return null;
            var (gap, side) = outcome.Value;
            // Side by side there is no upper or lower; b is reported first.
            if (side)
                return (b, a, gap, true);
            // The upper member is the one whose centre line is higher at the meeting; a tie makes
            // a upper.
            var (upper, lower) = a.Nearest(at).Z >= b.Nearest(at).Z ? (a, b) : (b, a);
            // A bowed member's centre line does not give its underside, so the gap from
            // StructureGraphBuilder stands as it is.
            if (TeklaMcpServer.Structure.StructureGraphBuilder.IsBowed(partA) || TeklaMcpServer.Structure.StructureGraphBuilder.IsBowed(partB))
                return (upper, lower, gap, false);
            // The upper member's own underside against the top of the lower, and the larger of the two answers.
            double underside = upper.Nearest(at).Z - HalfDepthZ(upper) - (lower.Nearest(at).Z + HalfDepthZ(lower));
            return (upper, lower, Math.Max(gap, underside), false);
        }

        /// <summary>Clear with no boxes and no end axes.</summary>
        public static ValueTuple<RoleMember,RoleMember,double,bool>? Apart(RoleMember a, RoleMember b, Vec3 at)
            => Clear(a, b, at, null, null, null);

        /// <summary>Clear, unless the pair is joined or a cut has been read between them.</summary>
        public static ValueTuple<RoleMember,RoleMember,double,bool>? NotAJointAt(bool joined, bool linkReadCut, RoleMember primary,
            RoleMember secondary, Vec3 at, Box? boxPrimary, Box? boxSecondary, IReadOnlyList<Vec3>? endAxes)
            => joined || linkReadCut ? null : Clear(primary, secondary, at, boxPrimary, boxSecondary, endAxes);

        /// <summary>NotAJointAt with no boxes and no end axes.</summary>
        public static ValueTuple<RoleMember,RoleMember,double,bool>? NotAJoint(bool joined, bool linkReadCut, RoleMember primary,
            RoleMember secondary, Vec3 at) => NotAJointAt(joined, linkReadCut, primary, secondary, at, null, null, null);

        /// <summary>Words for a pair where one lies above the other.</summary>
        public static string Fact(RoleMember upper, RoleMember lower, double gap, bool crossing)
            => Words(upper, lower, gap, crossing, false);

        /// <summary>The fact that a pair sits clear of each other and nothing joins them. side says beside, for members running side by side, where above would be wrong.</summary>
        public static string Words(RoleMember upper, RoleMember lower, double gap, bool crossing, bool side)
            => $"The {upper.Profile.Trim()} (id {upper.Id.ToString(CultureInfo.InvariantCulture)}) is {Mm(gap)} mm clear {(side ? "beside" : "above")} the {lower.Profile.Trim()} (id {lower.Id.ToString(CultureInfo.InvariantCulture)}) where they {(crossing ? "cross" : "meet")}; nothing joins them (not a joint).";

        /// <summary>
        /// As Words, but with no cross or meet clause.
        /// </summary>
        public static string ApartWords(RoleMember upper, RoleMember lower, double gap, bool side)
            => $"The {upper.Profile.Trim()} (id {upper.Id.ToString(CultureInfo.InvariantCulture)}) is {Mm(gap)} mm clear {(side ? "beside" : "above")} the {lower.Profile.Trim()} (id {lower.Id.ToString(CultureInfo.InvariantCulture)}); nothing joins them (not a joint).";

        /// <summary>The head line where neither member's end is at the other: secondary names the member whose end is quoted, endWords qualifies that end.</summary>
        public static string FarHead(string secondary, string endWords, double distance, string primary, bool nothingJoins)
        {
            // The distance is shown to at most one decimal place.
            string point = $"neither member's end is at the other (nearest end, the {secondary.Trim()} {endWords}, " +
                $"{distance.ToString("0.#", CultureInfo.InvariantCulture)} mm from the {primary.Trim()})";
            // Whether anything joins the pair picks between the two head lines.
            return (nothingJoins ? "Not a joint: " + point + "; nothing joins them." : "Not end to end: " + point + ".");
        }

        /// <summary>The closing remark where neither member's end is at the other: nothing joins them, or what does is listed above.</summary>
        public static string FarRest(bool nothingJoins) => nothingJoins
            ? "Each member is carried where its end is fixed to a part (a cleat, a column): describe that joint with that part's member, or check the selection."
            : "What joins them is listed above; neither frames into the other at an end, so check the selection.";

        /// <summary>Why a clearance is not a joint; side words it for members side by side.</summary>
        public static string Why(bool side) => side
            ? $"Members side by side touch within {Mm(Tolerance)} mm; across a larger gap a real joint has a part between them (a packing plate, a cleat, a fin plate) welded or bolted to both, and none is. obdedor_describe_structure leaves this pair out too."
            : $"A member truly lying on another touches it (within {Mm(Tolerance)} mm); across a larger gap a real joint has a part between them (a raised cleat, a packing or bearing plate) welded or bolted to both, and none is. obdedor_describe_structure leaves this pair out too.";

        /// <summary>The part StructureGraphBuilder reads for a member: its ends, section, box and bend.</summary>
        internal static TeklaMcpServer.Learn.LearnPart PartOf(RoleMember m, Box? box = null)
        {
            // A section size of zero or less goes out as null, so StructureGraphBuilder reads it
            // as not known.
            var end = m.End;
            return new TeklaMcpServer.Learn.LearnPart
            {
                Id = m.Id,
                Profile = m.Profile,
                Start = new[] { m.Start.X, m.Start.Y, m.Start.Z },
                End = new[] { end.X, end.Y, end.Z },
                Height = m.Height > 0 ? m.Height : (double?)null,
                Width = m.Width > 0 ? m.Width : (double?)null,
                TopZ = m.TopZ,
                PlanBox = box is { } b ? new[] { b.MinX, b.MinY, b.MaxX, b.MaxY } : null,
                BottomZ = box is { } c ? c.MinZ : m.BottomZ,
                CurveRadius = m.CurveRadius,
                Camber = m.Camber,
                Warped = m.Warped
            };
        }

        /// <summary>How far a member's section reaches above its centre line.</summary>
        private static double HalfDepthZ(RoleMember m)
            => (Math.Abs(m.Up.Z) * m.Height + Math.Abs(m.Side.Z) * m.Width) / 2;

        /// <summary>
        /// Rounded to whole millimetres with no group separator, whatever the culture.
        /// </summary>
        private static string Mm(double v) => v.ToString("0", CultureInfo.InvariantCulture);
    }
}
