using System;
using System.Collections.Concurrent;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// The rebuilds' job targets, measured from the parts' reference lines rather than
    /// read off the name: how the two members are joined, each member's direction role
    /// (column, beam or brace at fixed slope limits), and whether they lie in line.
    /// </summary>
    public static class TargetJointKind
    {
        /// <summary>What two members make at the joint.</summary>
        public const string EndToEnd = "endToEnd", Member = "member", Crossing = "crossing";

        /// <summary>How close two member ends must be, in millimetres, for the members
        /// to meet at their ends.</summary>
        public const double NodeDistance = 300;

        /// <summary>Anything short of this many degrees between the two members' axes
        /// is in line.</summary>
        public const double InLineDegrees = 5;

        /// <summary>How near, in millimetres, the two reference lines must come for one
        /// member to lie across the other.</summary>
        public const double CrossingGap = 300;

        /// <summary>Direction roles beyond the slope split: a rafter is a gently sloping
        /// I-section or channel, a purlin a beam lying across a rafter.</summary>
        public const string Rafter = "rafter", Purlin = "purlin";

        /// <summary>Classifies the joint between two members given by their reference
        /// lines (start and end points). One member's end that stops at a face of the
        /// other, not in line with it, makes a member joint.</summary>
        public static void Classify(RebuildTarget target, double[] primaryStart, double[] primaryEnd, double[] secondaryStart, double[] secondaryEnd)
        {
            Classify(target, primaryStart, primaryEnd, secondaryStart, secondaryEnd, null, null);
        }

        public static void Classify(RebuildTarget target, double[] primaryStart, double[] primaryEnd, double[] secondaryStart, double[] secondaryEnd, double? primaryHalf, double? secondaryHalf)
        {
            Classify(target, primaryStart, primaryEnd, secondaryStart, secondaryEnd, primaryHalf, secondaryHalf, null, null);
        }

        /// <summary>Both target members, each given by its reference line (start and
        /// end points) with its half-section and top rise. A member without a full
        /// reference line is refused.</summary>
        public static void Classify(RebuildTarget target, LearnPart primary, LearnPart secondary)
        {
            if (primary.Start is null || primary.Start.Length != 3 || primary.End is null || primary.End.Length != 3
                || secondary.Start is null || secondary.Start.Length != 3 || secondary.End is null || secondary.End.Length != 3)
            {
                throw new ArgumentException("Both members of the target need a reference line (start and end points).");
            }
            Classify(target, primary.Start, primary.End, secondary.Start, secondary.End,
                     EndAtFace.HalfOf(primary), EndAtFace.HalfOf(secondary),
                     EndAtFace.TopRiseOf(primary), EndAtFace.TopRiseOf(secondary));
        }

        public static void Classify(RebuildTarget target, double[] primaryStart, double[] primaryEnd, double[] secondaryStart, double[] secondaryEnd, double? primaryHalf, double? secondaryHalf, double? primaryTopRise, double? secondaryTopRise)
        {
            target.PrimaryDirection = DirectionRole(primaryStart, primaryEnd);
            target.SecondaryDirection = DirectionRole(secondaryStart, secondaryEnd);
            Name(target, primaryStart, primaryEnd, secondaryStart, secondaryEnd);
            // Any one of the four end pairings within 300 mm counts, so a member's start may meet
            // the other's end regardless of how either line was drawn.
            bool meetsEnds = new[] { (primaryStart, secondaryStart), (primaryStart, secondaryEnd), (primaryEnd, secondaryStart), (primaryEnd, secondaryEnd) }.Any((e) => Dist(e.Item1, e.Item2) <= NodeDistance);
            var pd = Unit(primaryStart, primaryEnd);
            var sd = Unit(secondaryStart, secondaryEnd);
            // The absolute dot product ignores line direction, so opposite-running members are in
            // line too; cos 5° is about 0.9962. A zero-length line gives a zero vector and so is
            // never in line.
            target.InLine = Math.Abs(pd.dx * sd.dx + pd.dy * sd.dy + pd.dz * sd.dz) >= Math.Cos(InLineDegrees * Math.PI / 180);
            // The face test runs before the end-to-end fallback so a tee with ends inside 300 mm
            // is a member joint, not a corner. Without a known half-section, 150 mm is taken for
            // each member.
            if (meetsEnds && !target.InLine && FaceJoint(target, primaryStart, primaryEnd, secondaryStart, secondaryEnd, primaryHalf ?? 150, secondaryHalf ?? 150, primaryTopRise, secondaryTopRise))
            {
                target.Relation = Member;
                return;
            }
            if (meetsEnds)
            {
                target.Relation = EndToEnd;
                return;
            }
            // Away from the ends, only a member that reaches across the other with free
            // length past both of its ends lies across it; anything else is a member joint.
            target.Relation = CrossesAwayFromEnds(secondaryStart, secondaryEnd, primaryStart, primaryEnd) ? Crossing : Member;

            // A brace of a rafter section lying across another member is a rafter, and a
            // beam it lies across is a purlin.
            if (target.Relation == Crossing && target.PrimaryDirection == "brace" && IsRafterSection(target.PrimaryProfile))
            {
                // Name already renamed gently sloping rafter braces; this also catches steeper
                // ones once they lie across another member.
                target.PrimaryDirection = Rafter;
            }
            // Runs after the rafter rename above, so a newly named rafter also makes the beam it
            // crosses a purlin.
            if (target.Relation == Crossing && target.PrimaryDirection == Rafter && target.SecondaryDirection == "beam")
            {
                target.SecondaryDirection = Purlin;
            }
        }

        /// <summary>One member's end against the other's face, the nearer end of each
        /// member taken. When only the primary's end frames into the secondary, a note
        /// asks for the two to be swapped.</summary>
        private static bool FaceJoint(RebuildTarget target, double[] ps, double[] pe, double[] ss, double[] se, double pHalf, double sHalf, double? pRise, double? sRise)
        {
            double[] a1, b1;
            // The secondary end nearer the primary's line is taken as the one framing in; a tie
            // keeps the start.
            if (ToSegment(ss, ps, pe) <= ToSegment(se, ps, pe)) { (a1, b1) = (ss, se); } else { (a1, b1) = (se, ss); }
            if (EndAtFace.FramesIntoFace(a1, b1, sHalf, sRise, ps, pe, pHalf, pRise))
            {
                // Only this branch, where the secondary frames into the primary, sets
                // PrimaryRunsOn, which Describe then reports.
                target.PrimaryRunsOn = EndAtFace.NotedRunOnOf(a1, b1, sHalf, sRise, ps, pe);
                return true;
            }
            double[] a3, b3;
            if (ToSegment(ps, ss, se) <= ToSegment(pe, ss, se)) { (a3, b3) = (ps, pe); } else { (a3, b3) = (pe, ps); }
            if (EndAtFace.FramesIntoFace(a3, b3, pHalf, pRise, ss, se, sHalf, sRise))
            {
                // The joint still counts as a member joint; only the note flags that the roles are
                // reversed.
                target.Notes.Add("The " + target.PrimaryProfile + "'s end frames into the face of the " + target.SecondaryProfile + ", which runs on past it: the " + target.SecondaryProfile + " is the member framed into, so give it as the primary.");
                return true;
            }
            return false;
        }

        /// <summary>The direction stored for a role: a rafter is a brace, a purlin a beam.</summary>
        public static string DirectionOf(string role)
        {
            switch (role)
            {
                case Rafter: return "brace";
                case Purlin: return "beam";
                // A null role falls back to beam, so Rank on an unset direction asks for a beam
                // splice.
                default: return role ?? "beam";
            }
        }

        /// <summary>A brace of a rafter section that slopes no more than 30 degrees
        /// off horizontal is named a rafter.</summary>
        private static void Name(RebuildTarget target, double[] ps, double[] pe, double[] ss, double[] se)
        {
            // Uses the same 30-degree test for both members; a brace steeper than 30 degrees keeps
            // its brace role here.
            if (target.PrimaryDirection == "brace" && IsRafterSection(target.PrimaryProfile) && Slope(ps, pe) <= 30) { target.PrimaryDirection = Rafter; }
            if (target.SecondaryDirection == "brace" && IsRafterSection(target.SecondaryProfile) && Slope(ss, se) <= 30) { target.SecondaryDirection = Rafter; }
        }

        /// <summary>Only an I-section or a channel can be a rafter.</summary>
        private static bool IsRafterSection(string profile)
        {
            string shape = SectionShape.Parse(profile).Shape;
            return shape == "I-section" || shape == "channel";
        }

        /// <summary>The reference lines' slope off horizontal, in degrees.</summary>
        private static double Slope(double[] s, double[] e)
        {
            double horizontal = Math.Sqrt((e[0] - s[0]) * (e[0] - s[0]) + (e[1] - s[1]) * (e[1] - s[1]));
            // The floor on the horizontal run keeps a vertical line at 90 degrees instead of
            // dividing by zero.
            return Math.Atan2(Math.Abs(e[2] - s[2]), Math.Max(horizontal, 1e-9)) * 180 / Math.PI;
        }

        /// <summary>
        /// How well a recipe's joint type suits a target, lower first.
        /// An in-line end-to-end target: 0 for its own splice, 1 for another splice,
        /// 2 for anything else. Other end-to-end targets: 0 for a corner or truss
        /// joint, 1 for a non-splice, 2 for a splice. A crossing: 0 for resting on
        /// or crossing, else 1. A member joint: 1 for a splice, corner, resting on or
        /// crossing, else 0. A target not yet classified ranks everything 0.
        /// </summary>
        public static int Rank(RebuildTarget target, string jointType)
        {
            string relation = target?.Relation;
            if (relation == null) { return 0; }
            bool splice = JointRecipeRoles.IsSplice(jointType);
            if (relation == EndToEnd && target.InLine)
            {
                // Rafter and purlin roles are mapped back first, so a rafter ranks brace splices
                // first and a purlin beam splices.
                string own = DirectionOf(target.PrimaryDirection) == "column" ? "column splice"
                           : DirectionOf(target.PrimaryDirection) == "brace" ? "brace splice" : "beam splice";
                if (jointType == own) { return 0; }
                return splice ? 1 : 2;
            }
            if (relation == EndToEnd && (jointType == "corner" || jointType == "truss node" || jointType == "truss bearing")) { return 0; }
            if (relation == EndToEnd) { return splice ? 2 : 1; }
            if (relation == Crossing && (jointType == "resting on" || jointType == Crossing)) { return 0; }
            if (relation == Crossing) { return 1; }
            // Member joints rank any joint type not listed here first, so unknown types come out
            // ahead.
            return splice || jointType == "corner" || jointType == "resting on" || jointType == Crossing ? 1 : 0;
        }

        /// <summary>Describes a target in one sentence, for the learn reply.</summary>
        public static string Describe(RebuildTarget target)
        {
            switch (target.Relation)
            {
                case EndToEnd:
                    return target.InLine
                        ? "The two members meet end to end in line (a " + target.PrimaryDirection + " splice): recipes of that kind come first."
                        : "The two members meet end to end, not in line (a corner or a truss node): recipes of that kind come first.";
                case Crossing:
                    return "One member lies across the other (resting on or crossing): recipes of that kind come first.";
                default:
                    // The run-on figure is rounded to whole millimetres with the invariant
                    // culture, for example 412.6 reads "413".
                    return target.PrimaryRunsOn is double past
                        ? "One member's end is at the other (a member joint): it frames into the face of the " + target.PrimaryProfile + ", which runs on " + past.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm past it, so it is no corner."
                        : "One member's end is at the other (a member joint).";
            }
        }

        /// <summary>Three directions off the reference line, with fixed limits: a beam
        /// up to 5 degrees, a brace between 5 and 85, a column from 85.</summary>
        private static string DirectionRole(double[] s, double[] e)
        {
            double dx = e[0] - s[0], dy = e[1] - s[1], dz = e[2] - s[2];
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A reference line with no length is taken as a beam rather than divided by.
            if (length < 1e-6)
            {
                return "beam";
            }
            // Clamping to 1 keeps Asin from returning NaN when rounding puts the ratio just above
            // 1.
            double slope = Math.Asin(Math.Min(1, Math.Abs(dz) / length)) * 180 / Math.PI;
            // Exactly 5 degrees is a beam and exactly 85 a column; only the open range between is
            // a brace.
            return slope >= 85 ? "column" : slope <= 5 ? "beam" : "brace";
        }

        /// <summary>
        /// Whether the second member reaches across the first away from both of its
        /// ends: its closest approach to the first, sampled along its length, lies
        /// within the crossing gap and at least CrossingFromEnds from each of its ends.
        /// </summary>
        private static bool CrossesAwayFromEnds(double[] s0, double[] s1, double[] p0, double[] p1)
        {
            double lead = Dist(s0, s1);
            double best = double.MaxValue;
            double bestT = 0;
            const int samples = 128;
            for (int i = 0; i <= samples; i++)
            {
                double t = (double)i / samples;
                double distance = ToSegment(new[] { s0[0] + (s1[0] - s0[0]) * t, s0[1] + (s1[1] - s0[1]) * t, s0[2] + (s1[2] - s0[2]) * t }, p0, p1);
                // bestT is in millimetres along the secondary, so a 3000 mm member closest at t =
                // 0.25 gives 750, far enough from both ends against 600.
                if (distance < best) { best = distance; bestT = t * lead; }
            }
            // With 128 samples on a 3000 mm member the steps are about 23 mm, so a closest point
            // is found only to that precision.
            return best <= CrossingGap && bestT >= CrossingFromEnds && lead - bestT >= CrossingFromEnds;
        }

        /// <summary>How far, in millimetres, from each of its ends a member must cross
        /// the other to lie across it.</summary>
        public const double CrossingFromEnds = 600;

        /// <summary>The distance from a point to a reference line; a line with no
        /// length counts from its start point.</summary>
        private static double ToSegment(double[] p, double[] a, double[] b)
        {
            double[] d = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double lengthSquared = d[0] * d[0] + d[1] * d[1] + d[2] * d[2];
            // The projection is clamped to the segment, so points beyond either end measure to
            // that end rather than the infinite line.
            double t = lengthSquared < 1e-9
                ? 0
                : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * d[0] + (p[1] - a[1]) * d[1] + (p[2] - a[2]) * d[2]) / lengthSquared));
            return Dist(p, new[] { a[0] + d[0] * t, a[1] + d[1] * t, a[2] + d[2] * t });
        }

        private static (double dx, double dy, double dz) Unit(double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return length < 1e-9 ? (0, 0, 0) : (dx / length, dy / length, dz / length);
        }

        private static double Dist(double[] a, double[] b) => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2) + Math.Pow(a[2] - b[2], 2));
    }
}
